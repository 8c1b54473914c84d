/*
 * Registers the "UnifiedExplorer" view command with the host and opens the explorer dock panel
 * with the disk and the Storyblocks roots when it is invoked. Clicks are ignored until the host
 * raises AppInitialized; an already open panel is only brought forward. The Storyblocks part reads
 * its settings (API address, account keys, content folder) from StoryblocksSettings.DefaultPath.
 */
using System;
using System.Collections;
using System.Windows.Threading;
using CalsaVel.Lordedor.LibraryContentProvider;
using CalsaVel.Lordedor.UnifiedExplorer.ExplorerItemImpls;
using CalsaVel.Lordedor.UnifiedExplorer.Storyblocks;
using CalsaVel.MediaSoftware.FileExplorer;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public class UnifiedExplorerModule : ICustomCommandModule
    {
        private readonly CustomCommand openExplorerCmd = new CustomCommand(CommandCategory.View, "UnifiedExplorer");
        private bool _isLordedorAppInitialized;
        private Lordedor _lordedor;

        static internal string _viewName = Lordedor.LRZ("UnifiedExplorer.Title.Explorer");

        public void InitializeModule(Lordedor lordedor)
        {
            _lordedor = lordedor;
            _lordedor.AppInitialized += (sender, e) => _isLordedorAppInitialized = true;
        }

        public ICollection GetCustomCommands()
        {
            openExplorerCmd.DisplayName = _viewName;
            openExplorerCmd.Invoked += HandleInvoked;
            return new CustomCommand[] { openExplorerCmd };
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            if (!_isLordedorAppInitialized)
                return;
            if (_lordedor.ActivateDockView(_viewName))
                return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var config = new StoryblocksIntegrationConfig(_lordedor, StoryblocksSettings.DefaultPath)
                    {
                        Dispatcher = dispatcher,
                        ResourceDictionary = new StoryblocksResourceDictionary(),
                        FileIconsLoader = new FileIconsLoader(),
                        FileSystem = new MediaSoftware.FileExplorer.FileSystem(),
                    };
                    LordedorControls.Localize.Source = id => Storyblocks.Localize.Self[id];

                    var explorer = new ExplorerUserControl.Windows.Explorer(
                        new FileSystemRoot(config.FileIconsLoader, config.FileSystem),
                        new Root(config));
                    var view = new DockableControlWPF(_viewName);
                    view.SetWPFChild(explorer);
                    _lordedor.LoadDockView(view);
                }
                catch (Exception ex)
                {
                    _lordedor.LogEvent(_viewName + " Init Failed: " + ex);
                }
            });
        }
    }
}
