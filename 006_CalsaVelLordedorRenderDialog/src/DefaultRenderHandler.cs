/*
 * Starts an output from the dialog's settings in a fixed order. Automatic reframing runs first, if
 * it applies. Next comes an optional proxy swap. A second swap through Project.SwapProxyFiles then
 * waits for RenderFinished and runs only on a Complete status. After that the render begins, and
 * the target folder is stored as the project's render path.
 */
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;

namespace CalsaVel.Lordedor.RenderDialog
{
    internal class DefaultRenderHandler
    {
        private ILordedor _lordedor;

        // Constructor.

        public DefaultRenderHandler(ILordedor lordedor)
        {
            this._lordedor = lordedor;
        }

        // Public methods.

        public void Render(RenderSettings settings)
        {
            HandleAIAutoReframe(settings);

            if (settings.RenderOptions.SwapFiles) {
                DomainManager.LordedorDomainManager.InvokeCustomCmdByName("Edit.SwapProxy");
                // OnRenderFinished removes this subscription, so each render triggers the second
                // swap at most once.
                _lordedor.RenderFinished += OnRenderFinished;
            }

            RenderArgs renderArgs = settings.Project.CreateRenderArgsFrom();
            settings.FillRenderArgs(renderArgs);
            _lordedor.BeginRender(renderArgs);

            // Stored after the render starts, so ResetTargetDirectory in RenderSettings offers
            // this folder the next time.
            if (_lordedor.Project.RenderPath != settings.TargetDirectory) {
                _lordedor.Project.RenderPath = settings.TargetDirectory;
            }
        }

        // Private methods.

        private void HandleAIAutoReframe(RenderSettings settings) {
            IRenderTemplateItem item = settings.RenderTemplateItem;
            // Skipped when the template's aspect ratio already matches the project or the option
            // is off.
            if (item.PropertyMatch.Ratio || !settings.RenderOptions.UseAutoReframe) 
                return;

            _lordedor.ApplyAutoReframe(item.Resolution.Width, item.Resolution.Height);
        }

        private void OnRenderFinished(object sender, RenderStatusEventArgs args) {
            _lordedor.RenderFinished -= OnRenderFinished;
            SwapProxyFiles(args.Status);
        }

        private void SwapProxyFiles(RenderStatus renderStatus) {
            if (renderStatus != RenderStatus.Complete)
                return;

            _lordedor.Project.SwapProxyFiles();
        }
    }
}
