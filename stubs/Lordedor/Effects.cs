// Stand-in for the video editor's scripting API: effects, plug-ins, presets and OFX parameters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CalsaVel.Lordedor
{
    /// <summary>
    /// A plug-in, or a folder of plug-ins, with its presets.
    /// </summary>
    public class PlugInNode
    {
        internal const string TitlesAndTextID = "{Svfx:com.vegascreativesoftware:titlesandtext}";

        public PlugInNode(string name, string uniqueId)
        {
            Name = name;
            UniqueID = uniqueId;
        }

        public string Name { get; }

        public string UniqueID { get; }

        public List<EffectPreset> Presets { get; } = new List<EffectPreset>();

        public List<PlugInNode> Children { get; } = new List<PlugInNode>();

        /// <summary>
        /// The parameters an effect of this plug-in starts with.
        /// </summary>
        internal Func<IEnumerable<OFXParameter>> CreateParameters { get; set; } = Enumerable.Empty<OFXParameter>;

        public PlugInNode FindChildByUniqueID(string uniqueId)
        {
            foreach (PlugInNode child in Children)
            {
                if (child.UniqueID == uniqueId)
                {
                    return child;
                }
                PlugInNode found = child.FindChildByUniqueID(uniqueId);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The media generators this host offers: titles and text.
        /// </summary>
        internal static PlugInNode CreateGenerators()
        {
            var root = new PlugInNode("Generators", null);
            var titles = new PlugInNode("Titles & Text", TitlesAndTextID)
            {
                CreateParameters = () => new OFXParameter[]
                {
                    new OFXStringParameter("Text") { Value = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs48 Sample Text}" },
                    new OFXDouble2DParameter("Location") { Value = new OFXDouble2D { X = 0.5, Y = 0.5 } },
                    new OFXChoiceParameter("Alignment", "Top Left", "Top Center", "Top Right", "Center Left", "Center", "Center Right", "Bottom Left", "Bottom Center", "Bottom Right"),
                    new OFXRGBAParameter("TextColor") { Value = new OFXColor(1, 1, 1, 1) },
                    new OFXRGBAParameter("OutlineColor") { Value = new OFXColor(0, 0, 0, 1) },
                    new OFXDoubleParameter("OutlineWidth") { Value = 0 },
                    new OFXRGBAParameter("Background") { Value = new OFXColor(0, 0, 0, 0) }
                }
            };
            titles.Presets.Add(new EffectPreset("Default"));
            titles.Presets.Add(new EffectPreset("Lower Third"));
            root.Children.Add(titles);
            return root;
        }
    }

    public class EffectPreset
    {
        public EffectPreset(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An effect of a plug-in, with its OFX parameters.
    /// </summary>
    public class Effect
    {
        public Effect(PlugInNode plugIn)
        {
            PlugIn = plugIn;
            OFXEffect = new OFXEffect(this, plugIn.CreateParameters());
        }

        public PlugInNode PlugIn { get; }

        public OFXEffect OFXEffect { get; }

        /// <summary>
        /// The owner: the event, the medium or the bus the effect was added to.
        /// </summary>
        internal object Owner { get; set; }
    }

    public class Effects : Collection<Effect>
    {
        internal object Owner { get; set; }

        protected override void InsertItem(int index, Effect item)
        {
            base.InsertItem(index, item);
            item.Owner = Owner;
        }
    }

    public class OFXEffect
    {
        internal OFXEffect(Effect effect, IEnumerable<OFXParameter> parameters)
        {
            Effect = effect;
            foreach (OFXParameter parameter in parameters)
            {
                parameter.Effect = effect;
                Parameters.Add(parameter);
            }
        }

        public Effect Effect { get; }

        public OFXParameters Parameters { get; } = new OFXParameters();

        public OFXParameter FindParameterByName(string name)
        {
            return Parameters.FirstOrDefault(p => p.Name == name);
        }
    }

    public class OFXParameters : Collection<OFXParameter>
    {
    }

    public abstract class OFXParameter
    {
        protected OFXParameter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsAnimated { get; set; }

        internal Effect Effect { get; set; }
    }

    public class OFXKeyframe<T>
    {
        public Timecode Time { get; set; }

        public T Value { get; set; }
    }

    /// <summary>
    /// A parameter with one value, or keyframes once it is animated. An animated parameter's
    /// Value is its value at the edit cursor, counted from the start of the event it sits on.
    /// </summary>
    public class OFXParameter<T, K> : OFXParameter where K : OFXKeyframe<T>, new()
    {
        private T _value;

        protected OFXParameter(string name) : base(name)
        {
        }

        public List<K> Keyframes { get; } = new List<K>();

        public T Value
        {
            get
            {
                if (!IsAnimated || Keyframes.Count == 0)
                {
                    return _value;
                }
                Lordedor lordedor = Lordedor.Current;
                Timecode time = lordedor?.Cursor ?? new Timecode();
                if (Effect?.Owner is TrackEvent trackEvent)
                {
                    time = time - trackEvent.Start;
                }
                return GetValueAtTime(time);
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// The value of the last keyframe at or before the time (the first keyframe before it);
        /// the plain value when there are no keyframes.
        /// </summary>
        public virtual T GetValueAtTime(Timecode time)
        {
            if (Keyframes.Count == 0)
            {
                return _value;
            }
            K found = Keyframes[0];
            foreach (K keyframe in Keyframes)
            {
                if (keyframe.Time <= time)
                {
                    found = keyframe;
                }
            }
            return found.Value;
        }

        public void SetValueAtTime(Timecode time, T value)
        {
            K keyframe = Keyframes.FirstOrDefault(k => k.Time == time);
            if (keyframe == null)
            {
                keyframe = new K { Time = time };
                Keyframes.Add(keyframe);
                Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            keyframe.Value = value;
        }
    }

    public class OFXDoubleKeyframe : OFXKeyframe<double>
    {
    }

    public class OFXDoubleParameter : OFXParameter<double, OFXDoubleKeyframe>
    {
        public OFXDoubleParameter(string name) : base(name)
        {
        }
    }

    public struct OFXDouble2D
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    public class OFXDouble2DKeyframe : OFXKeyframe<OFXDouble2D>
    {
    }

    public class OFXDouble2DParameter : OFXParameter<OFXDouble2D, OFXDouble2DKeyframe>
    {
        public OFXDouble2DParameter(string name) : base(name)
        {
        }
    }

    public class OFXStringKeyframe : OFXKeyframe<string>
    {
    }

    public class OFXStringParameter : OFXParameter<string, OFXStringKeyframe>
    {
        public OFXStringParameter(string name) : base(name)
        {
        }
    }

    public class OFXCustomKeyframe : OFXKeyframe<string>
    {
    }

    public class OFXCustomParameter : OFXParameter<string, OFXCustomKeyframe>
    {
        public OFXCustomParameter(string name) : base(name)
        {
        }
    }

    public struct OFXColor
    {
        public OFXColor(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; set; }

        public double G { get; set; }

        public double B { get; set; }

        public double A { get; set; }
    }

    public class OFXRGBAKeyframe : OFXKeyframe<OFXColor>
    {
    }

    public class OFXRGBAParameter : OFXParameter<OFXColor, OFXRGBAKeyframe>
    {
        public OFXRGBAParameter(string name) : base(name)
        {
        }
    }

    public class OFXChoice
    {
        public OFXChoice(int index, string name)
        {
            Index = index;
            Name = name;
        }

        public int Index { get; }

        public string Name { get; }
    }

    public class OFXChoiceKeyframe : OFXKeyframe<OFXChoice>
    {
    }

    /// <summary>
    /// A choice among fixed values; it starts on the first.
    /// </summary>
    public class OFXChoiceParameter : OFXParameter<OFXChoice, OFXChoiceKeyframe>
    {
        public OFXChoiceParameter(string name, params string[] choices) : base(name)
        {
            Choices = choices.Select((choice, index) => new OFXChoice(index, choice)).ToArray();
            Value = Choices.FirstOrDefault();
        }

        public OFXChoice[] Choices { get; }
    }
}
