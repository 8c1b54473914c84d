/*
 * Registers a hidden "TextToSpeech" view command with the host and opens the text-to-speech dock
 * panel when it is invoked. Clicks are ignored until the host raises AppInitialized. An already
 * open panel is only brought forward. Otherwise, on the WPF dispatcher, the code checks for a
 * subscription license, makes sure the tray service is running on a port, and builds a
 * TextToSpeechView with the port and the connection result. The port and tray path are kept
 * between invocations, so a later open can reuse them.
 */
using System;
using System.Collections;
using CalsaVel.Lordedor;
using LordedorUtilities;

namespace CalsaVel.Lordedor.Ai;

public class TextToSpeechHolder : ICustomCommandModule
{
    #region Variables
    
    /// <summary>
    /// The command is returned from GetCustomCommands, and its Invoked event drives HandleInvoked.
    /// </summary>
    private readonly CustomCommand openTextToSpeechCmd = new (CommandCategory.View, "TextToSpeech");
    /// <summary>
    /// Set only by Handle_LordedorAppInitialized; HandleInvoked does nothing while it is false.
    /// </summary>
    internal bool _isLordedorAppInitialized;
    internal TextToSpeechView? _ttsView;
    internal Lordedor _lordedor = null!;
    /// <summary>
    /// Overwritten by EnsureTrayAppIsRunning before each panel is created; 5001 is only the
    /// starting value.
    /// </summary>
    private int _port = 5001;
    private string _trayAppPath = "";

    #endregion

    #region ICustomCommandModule

    public void InitializeModule( Lordedor lordedor )
    {
        _lordedor = lordedor;
        _lordedor.AppInitialized += Handle_LordedorAppInitialized;
    }

    /// <summary>
    /// The command is flagged so it cannot be placed on a toolbar, a menu or a key binding.
    /// </summary>
    public System.Collections.ICollection GetCustomCommands()
    {
        openTextToSpeechCmd.DisplayName = L.RZ("Title");
        openTextToSpeechCmd.Invoked += HandleInvoked;
        openTextToSpeechCmd.MenuPopup += HandleMenuPopup;
        openTextToSpeechCmd.CanAddToToolbar = false;
        openTextToSpeechCmd.CanAddToMenu = false;
        openTextToSpeechCmd.CanAddToKeybindings = false;

        return new CustomCommand[] { openTextToSpeechCmd };
    }


    private void Handle_LordedorAppInitialized( object? sender, EventArgs e )
    {
        _isLordedorAppInitialized = true;
    }

    #endregion

    ~TextToSpeechHolder()
    {
        var view = _ttsView;
        _ttsView = null;
        if (view != null)
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => view.Dispose());
    }


    /// <summary>
    /// The same localized title is the dock view's name, so ActivateDockView and FindDockView can
    /// find a panel created with it.
    /// </summary>
    static internal string _viewName = L.RZ("Title");

    private void HandleInvoked( object? sender, EventArgs args )
    {
        if (!_isLordedorAppInitialized)
            return;
        // A true result means a panel with this name already exists and was activated, so a second
        // one is never created.
        if (_lordedor.ActivateDockView(_viewName))
            return;

        // Creating the view and showing the license dialog are queued on the WPF application
        // dispatcher rather than run inside the command handler.
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // -- Check subscription license.
            if (!_lordedor.IsSubscriptionLicense)
            {
                LordedorUtilities.InformationDialog.ShowDialogOk(
                    Lordedor.LRZ("Text2Speech.Title", null),
                    Lordedor.LRZ("NeedSubscription", null)
                );
                return;
            };

            try
            {
                // Try to connect to existing TTS service
                var connected = EnsureTrayAppIsRunning();

                // `connected` is false when no port, no tray path or no service could be obtained;
                // the view is still created and is told the result.
                _ttsView = new TextToSpeechView(_lordedor, connected, _port);
                _lordedor.LoadDockView( _ttsView );
            }
            catch( Exception ex )
            {
                _lordedor?.LogEvent( _viewName + " Init Failed: " + ex );
            }            
        });
    }

    /// <summary>
    /// Ensures the AI tray app is running with -tts flag and connects to gRPC server
    /// </summary>
    private bool EnsureTrayAppIsRunning()
    {
        // -- Find an available port if needed.
        //    Reuse existing port if there's an active/reference-counted instance...
        if (SoltaVelHelper.ReferenceCount > 0 && SoltaVelHelper.ActivePort > 0)
        {
            // While other users hold the service (reference count above zero), the port it already
            // listens on is shared rather than starting another instance.
            _port = SoltaVelHelper.ActivePort;
        }
        else
        {
            _port = SoltaVelHelper.FindAvailablePort(5001, 5100, _lordedor);
            // Any result below 5000 counts as "no free port in 5001–5100", and the panel then
            // opens unconnected.
            if (_port < 5000) return false;
        }

        // -- Check if we have the tray app path.
        if (string.IsNullOrEmpty(_trayAppPath))
        {
           _trayAppPath = SoltaVelHelper.ResolveTrayAppPath(_lordedor);
        }
        // The resolved path is cached in _trayAppPath, so it is looked up only until a non-empty
        // value is found.
        if (string.IsNullOrEmpty(_trayAppPath)) return false;

        string appArgs = $"-m -tts -grpc -port {_port}";
        return SoltaVelHelper.AcquireService(_trayAppPath, appArgs, _port, _lordedor);
    }

    #region Menu Popup Handling

    private void HandleMenuPopup( object? sender, EventArgs args )
    {  
        openTextToSpeechCmd.Checked = _lordedor.FindDockView(TextToSpeechHolder._viewName );
    }

    #endregion
}
