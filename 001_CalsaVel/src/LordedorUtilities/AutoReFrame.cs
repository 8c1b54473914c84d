/*
 * Starts an automatic reframing render of the project at a given size and checks whether the video
 * bus holds that effect.
 */
using CalsaVel.Lordedor;
using System.Linq;

namespace LordedorUtilities
{
	public static class AutoReFrame
	{
		public static void RenderProject(Lordedor lordedor, int targetWidth, int targetHeight)
		{
			var cmd = new AutoReframeCmd(lordedor);
			cmd.SetMode(AutoReframeCmd.Mode.RenderProject);
			cmd.Do(targetWidth, targetHeight, 0.0, 0, 0);
		}

		public static bool HasAutoReFrameFx(Lordedor lordedor)
		{
			// Any null along the chain counts as no effect; the plug-in IDs are compared
			// ordinally.
			return lordedor?.Project?.VideoBus?.Effects?
				.Any(fx => string.Equals(fx?.PlugIn?.UniqueID, AutoReframeCmd.fxId, System.StringComparison.Ordinal)) ?? false;
		}

	}
}
