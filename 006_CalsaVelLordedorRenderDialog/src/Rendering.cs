/*
 * Static entry points that either run a render through DefaultRenderHandler or copy the dialog
 * settings into render arguments.
 */
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;

namespace CalsaVel.Lordedor.RenderDialog {
    public static class Rendering {
        public static void RenderDefault(ILordedor lordedor, RenderSettings settings) {
            // A fresh handler per call keeps each RenderFinished subscription separate.
            DefaultRenderHandler handler = new DefaultRenderHandler(lordedor);
            handler.Render(settings);
        }

        public static void FillLordedorRenderArgs(RenderSettings settings) {
            IRenderArgs args = null;
            Lordedor.COM.GetRenderArgs(out args);
            settings.FillRenderArgs((RenderArgs) (object) args);
        }
    }

}
