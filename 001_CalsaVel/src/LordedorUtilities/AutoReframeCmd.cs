/*
 * Sets up automatic reframing. In RenderProject mode it puts the auto-reframe effect on the
 * project's video bus (or reuses the one there), aimed at the target frame size, so that the
 * next render of the project comes out reframed to that size. One undo block covers the change.
 */
using CalsaVel.Lordedor;
using System.Linq;

namespace LordedorUtilities
{
	public class AutoReframeCmd
	{
		public enum Mode
		{
			RenderProject
		}

		/// <summary>
		/// Plug-in unique ID of the auto-reframe effect.
		/// </summary>
		public const string fxId = "{Svfx:AutoReframe}";

		private readonly Lordedor _lordedor;
		private Mode _mode = Mode.RenderProject;

		public AutoReframeCmd(Lordedor lordedor)
		{
			_lordedor = lordedor;
		}

		public void SetMode(Mode mode)
		{
			_mode = mode;
		}

		/// <summary>
		/// Aims the effect at targetWidth x targetHeight; smoothing damps the following of the
		/// subject, and the offsets shift the frame in pixels.
		/// </summary>
		public void Do(int targetWidth, int targetHeight, double smoothing, int offsetX, int offsetY)
		{
			if (_mode != Mode.RenderProject)
				return;

			Project project = _lordedor.Project;
			using (new UndoBlock(project, "Auto Reframe"))
			{
				Effect fx = project.VideoBus.Effects.FirstOrDefault(e => e.PlugIn?.UniqueID == fxId);
				if (fx == null)
				{
					fx = new Effect(new PlugInNode("Auto Reframe", fxId));
					project.VideoBus.Effects.Add(fx);
				}
				SetParameter(fx, new OFXDouble2DParameter("Target Size") { Value = new OFXDouble2D { X = targetWidth, Y = targetHeight } });
				SetParameter(fx, new OFXDoubleParameter("Smoothing") { Value = smoothing });
				SetParameter(fx, new OFXDouble2DParameter("Offset") { Value = new OFXDouble2D { X = offsetX, Y = offsetY } });
			}
		}

		private static void SetParameter(Effect fx, OFXParameter parameter)
		{
			OFXParameter old = fx.OFXEffect.FindParameterByName(parameter.Name);
			if (old != null)
				fx.OFXEffect.Parameters.Remove(old);
			fx.OFXEffect.Parameters.Add(parameter);
		}
	}
}
