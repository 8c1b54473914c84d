/*
 * Registers a hidden "TextBasedEditing" view command with the host and opens the transcript panel
 * in a dock view when it is invoked. Clicks are ignored until the host raises AppInitialized, and
 * an already open panel is only brought forward. Otherwise, on the WPF dispatcher, the code makes
 * sure SoldaRia runs with its speech-to-text gRPC server on a port, and builds the view; the
 * speech analysis then finds SoldaRia on that port.
 */
using System;
using CalsaVel.Lordedor;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers;
using LordedorUtilities;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing
{
    public class TextBasedEditingHolder : ICustomCommandModule
    {
        private readonly CustomCommand openTextBasedEditingCmd = new CustomCommand(CommandCategory.View, "TextBasedEditing");
        internal bool _isLordedorAppInitialized;
        internal TextBasedEditingView _view;
        internal Lordedor _lordedor;
        private int _port = 5001;
        private string _trayAppPath = "";

        /// <summary>
        /// The dock view's name, by which ActivateDockView finds an open panel.
        /// </summary>
        internal static string _viewName = ArrangersUserControl.LRZ("Title");

        public void InitializeModule(Lordedor lordedor)
        {
            _lordedor = lordedor;
            _lordedor.AppInitialized += Handle_LordedorAppInitialized;
        }

        public System.Collections.ICollection GetCustomCommands()
        {
            openTextBasedEditingCmd.DisplayName = _viewName;
            openTextBasedEditingCmd.Invoked += HandleInvoked;
            openTextBasedEditingCmd.CanAddToToolbar = false;
            openTextBasedEditingCmd.CanAddToMenu = false;
            openTextBasedEditingCmd.CanAddToKeybindings = false;

            return new CustomCommand[] { openTextBasedEditingCmd };
        }

        private void Handle_LordedorAppInitialized(object sender, EventArgs e)
        {
            _isLordedorAppInitialized = true;
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            if (!_isLordedorAppInitialized)
            {
                return;
            }
            if (_lordedor.ActivateDockView(_viewName))
            {
                return;
            }

            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    bool started = EnsureTrayAppIsRunning();
                    if (!started)
                    {
                        _lordedor.LogEvent(_viewName + ": speech recognition service not started");
                    }

                    _view = new TextBasedEditingView(_lordedor, started);
                    _lordedor.LoadDockView(_view);
                }
                catch (Exception ex)
                {
                    _lordedor.LogEvent(_viewName + " Init Failed: " + ex);
                }
            });
        }

        /// <summary>
        /// Joins a SoldaRia that other modules already hold, or starts one with its speech-to-text
        /// gRPC server on a free port between 5001 and 5100.
        /// </summary>
        private bool EnsureTrayAppIsRunning()
        {
            if (SoltaVelHelper.ReferenceCount > 0 && SoltaVelHelper.ActivePort > 0)
            {
                _port = SoltaVelHelper.ActivePort;
            }
            else
            {
                _port = SoltaVelHelper.FindAvailablePort(5001, 5100, _lordedor);
                if (_port < 5000) return false;
            }

            if (string.IsNullOrEmpty(_trayAppPath))
            {
                _trayAppPath = SoltaVelHelper.ResolveTrayAppPath(_lordedor);
            }
            if (string.IsNullOrEmpty(_trayAppPath)) return false;

            string appArgs = $"-m -stt -grpc -port {_port}";
            return SoltaVelHelper.AcquireService(_trayAppPath, appArgs, _port, _lordedor);
        }
    }
}
