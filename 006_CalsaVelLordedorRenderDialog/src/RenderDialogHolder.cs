/*
 * Registers the "RenderDialog" command with the host and opens the render dialog when it is
 * invoked. Clicks are ignored until the host raises AppInitialized. The dialog settings (options,
 * zoom level, recent folders) are kept between openings.
 */
using System;
using System.Collections;
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;

namespace CalsaVel.Lordedor.RenderDialog
{
    public class RenderDialogHolder : ICustomCommandModule
    {
        private readonly CustomCommand openRenderDialogCmd = new CustomCommand(CommandCategory.File, "RenderDialog");
        private readonly RenderDialogSettings _dialogSettings = new RenderDialogSettings();
        private bool _isLordedorAppInitialized;
        private Lordedor _lordedor;

        public void InitializeModule(Lordedor lordedor)
        {
            _lordedor = lordedor;
            _lordedor.AppInitialized += Handle_LordedorAppInitialized;
        }

        public ICollection GetCustomCommands()
        {
            openRenderDialogCmd.DisplayName = Localization.RenderDialog.Title;
            openRenderDialogCmd.Invoked += HandleInvoked;
            return new CustomCommand[] { openRenderDialogCmd };
        }

        private void Handle_LordedorAppInitialized(object sender, EventArgs e)
        {
            _isLordedorAppInitialized = true;
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            if (!_isLordedorAppInitialized)
                return;
            new RenderDialogController(new LordedorAdapter(_lordedor), _dialogSettings).ShowDialog();
        }
    }
}
