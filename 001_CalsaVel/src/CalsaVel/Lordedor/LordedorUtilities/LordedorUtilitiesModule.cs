/*
 * Registers the LordedorUtilities commands with the host: adjusting the length of a slow-motion
 * event and the auto-save settings dialog.
 */
using System;
using System.Collections;
using CalsaVel.Lordedor;

namespace CalsaVel.Lordedor.LordedorUtilities
{
    public class LordedorUtilitiesModule : ICustomCommandModule
    {
        private readonly CustomCommand adjustSlowMotionCmd = new CustomCommand(CommandCategory.Edit, "AdjustLengthOfSlowMotion");
        private readonly CustomCommand autoSaveCmd = new CustomCommand(CommandCategory.Options, "AutoSaveSettings");
        private Lordedor _lordedor;

        public void InitializeModule(Lordedor lordedor)
        {
            _lordedor = lordedor;
        }

        public ICollection GetCustomCommands()
        {
            adjustSlowMotionCmd.DisplayName = Lordedor.LRZ("LordedorUtilities.SlowMotion.Title");
            adjustSlowMotionCmd.Invoked += (sender, e) => new AdjustLengthOfSlowMotionPluginCmd(_lordedor);
            autoSaveCmd.DisplayName = MxAutoSaveDialog.LRZ("LORDEDORBackupUtility");
            autoSaveCmd.Invoked += (sender, e) => new MxAutoSaveDialog(_lordedor).ShowDialog();

            return new CustomCommand[] { adjustSlowMotionCmd, autoSaveCmd };
        }
    }
}
