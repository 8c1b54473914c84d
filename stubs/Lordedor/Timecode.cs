// Stand-in for the video editor's scripting API: a time position or length on the timeline.
using System;
using System.Globalization;

namespace CalsaVel.Lordedor
{
    /// <summary>
    /// How a time is shown on the ruler.
    /// </summary>
    public enum RulerFormat
    {
        Time,
        Seconds,
        AbsoluteFrames
    }

    /// <summary>
    /// A time held in Nanos, which count 10-nanosecond units (100,000 per millisecond). Frames are
    /// counted at the frame rate of the active project.
    /// </summary>
    public class Timecode : IComparable<Timecode>
    {
        public const long NanosPerMillisecond = 100000;
        public const long NanosPerSecond = NanosPerMillisecond * 1000;
        public const double DefaultFrameRate = 30.0;

        public Timecode()
        {
        }

        public Timecode(double milliseconds)
        {
            Nanos = (long)Math.Round(milliseconds * NanosPerMillisecond);
        }

        public long Nanos { get; private set; }

        /// <summary>
        /// The active project's frame rate, or 30 fps when no project is open.
        /// </summary>
        public double FrameRate
        {
            get { return CurrentFrameRate; }
        }

        public long FrameCount
        {
            get { return (long)Math.Floor(ToMilliseconds() * FrameRate / 1000.0 + 1e-6); }
        }

        internal static double CurrentFrameRate
        {
            get
            {
                double rate = Project.ActiveProject?.Video.FrameRate ?? 0;
                return rate > 0 ? rate : DefaultFrameRate;
            }
        }

        public static Timecode FromNanos(long nanos)
        {
            return new Timecode { Nanos = nanos };
        }

        public static Timecode FromMilliseconds(double milliseconds)
        {
            return new Timecode(milliseconds);
        }

        public static Timecode FromSeconds(double seconds)
        {
            return new Timecode(seconds * 1000.0);
        }

        public static Timecode FromFrames(long frames)
        {
            return new Timecode(frames * 1000.0 / CurrentFrameRate);
        }

        public double ToMilliseconds()
        {
            return Nanos / (double)NanosPerMillisecond;
        }

        /// <summary>
        /// Moves the time to the nearest frame boundary at the given frame rate.
        /// </summary>
        public Timecode SnapToFrame(double frameRate)
        {
            if (frameRate <= 0)
            {
                return FromNanos(Nanos);
            }
            double frames = Math.Round(ToMilliseconds() * frameRate / 1000.0);
            return new Timecode(frames * 1000.0 / frameRate);
        }

        public string ToPositionString(RulerFormat format)
        {
            switch (format)
            {
                case RulerFormat.Seconds:
                    return (ToMilliseconds() / 1000.0).ToString("0.000", CultureInfo.CurrentCulture);
                case RulerFormat.AbsoluteFrames:
                    return FrameCount.ToString(CultureInfo.CurrentCulture);
                default:
                    TimeSpan span = TimeSpan.FromTicks(Math.Abs(Nanos) / (NanosPerMillisecond / TimeSpan.TicksPerMillisecond));
                    string sign = Nanos < 0 ? "-" : "";
                    return string.Format(CultureInfo.CurrentCulture, "{0}{1:00}:{2:00}:{3:00}{4}{5:000}",
                        sign, (int)span.TotalHours, span.Minutes, span.Seconds,
                        CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, span.Milliseconds);
            }
        }

        public override string ToString()
        {
            return ToPositionString(RulerFormat.Time);
        }

        public string ToString(RulerFormat format)
        {
            return ToPositionString(format);
        }

        public int CompareTo(Timecode other)
        {
            return other is null ? 1 : Nanos.CompareTo(other.Nanos);
        }

        public override bool Equals(object obj)
        {
            return obj is Timecode other && other.Nanos == Nanos;
        }

        public override int GetHashCode()
        {
            return Nanos.GetHashCode();
        }

        public static Timecode operator +(Timecode a, Timecode b)
        {
            return FromNanos(a.Nanos + b.Nanos);
        }

        public static Timecode operator -(Timecode a, Timecode b)
        {
            return FromNanos(a.Nanos - b.Nanos);
        }

        public static bool operator ==(Timecode a, Timecode b)
        {
            if (a is null || b is null)
            {
                return a is null && b is null;
            }
            return a.Nanos == b.Nanos;
        }

        public static bool operator !=(Timecode a, Timecode b)
        {
            return !(a == b);
        }

        public static bool operator <(Timecode a, Timecode b)
        {
            return a.Nanos < b.Nanos;
        }

        public static bool operator >(Timecode a, Timecode b)
        {
            return a.Nanos > b.Nanos;
        }

        public static bool operator <=(Timecode a, Timecode b)
        {
            return a.Nanos <= b.Nanos;
        }

        public static bool operator >=(Timecode a, Timecode b)
        {
            return a.Nanos >= b.Nanos;
        }
    }
}
