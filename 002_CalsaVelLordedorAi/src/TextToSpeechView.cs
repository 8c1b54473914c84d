/*
 * Hosts the text-to-speech WPF control in a dockable panel. The control receives the host, the
 * connection flag and the service port from the holder. Disposing the panel releases the shared AI
 * service when the holder acquired it before creating the panel.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CalsaVel.Lordedor;
using LordedorUtilities;

namespace CalsaVel.Lordedor.Ai;

  [System.ComponentModel.DesignerCategory("Code")]
  public class TextToSpeechView : DockableControlWPF
  {
    protected const uint IDW_Text2Speech = 38;
    private readonly IContainer? components = (IContainer?) null;
    private readonly Lordedor _lordedorInstance;
    private readonly bool _ttsFound;

    public TextToSpeechView( Lordedor lordedor, bool ttsFound, int port )
    : base( TextToSpeechHolder._viewName )
    {
      _lordedorInstance = myLordedor = lordedor;
      _ttsFound = ttsFound;
      try
      {
          // -- Create the text-to-speech control.
          var ctrl = new TextToSpeechControl(myLordedor, ttsFound, port);

          // The floating size is scaled for the display, while Width and Height below are set
          // unscaled.
          DefaultFloatingSize = new System.Drawing.Size(myLordedor.UIScale(800), myLordedor.UIScale(560));

          SetWPFChild(ctrl);
          SuspendLayout();
              this.Width = 800;
              this.Height = 560;
          ResumeLayout( false );
      }
      catch ( Exception ex )
      {
          myLordedor?.LogEvent( TextToSpeechHolder._viewName + " Init Failed: " + ex.Message );
          // The failure is logged here and rethrown, so the holder's own catch logs it a second
          // time.
          throw ex;
      }
    }

    public override uint DockWindowID
    {
      get
      {
        // A fixed window ID of 38; the setter throws, so the ID cannot be changed.
        return TextToSpeechView.IDW_Text2Speech;
      }
      set
      {
        throw (new NotSupportedException());
      }
    }

    protected override void Dispose( bool disposing )
    {
        if (disposing)
        {
            // Balances the AcquireService call made before this view was created; a panel opened
            // without the service holds no reference to give back.
            if (_ttsFound)
                SoltaVelHelper.ReleaseService(_lordedorInstance);
            components?.Dispose();
        }
        base.Dispose( disposing );
    }
}
