/*
 * Hosts the transcript panel in a dockable view. Disposing the view unhooks the panel from the
 * host's events and releases the SoldaRia service when the holder acquired it before creating the view.
 */
using System;
using CalsaVel.Lordedor;
using CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers;
using LordedorUtilities;

namespace CalsaVel.Lordedor.Ai.TextBasedEditing
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class TextBasedEditingView : DockableControlWPF
    {
        protected const uint IDW_TextBasedEditing = 39;
        private readonly Lordedor _lordedorInstance;
        private readonly ArrangersUserControl _arrangers;
        private readonly bool _serviceAcquired;

        public TextBasedEditingView(Lordedor lordedor, bool serviceAcquired)
            : base(TextBasedEditingHolder._viewName)
        {
            _lordedorInstance = lordedor;
            _serviceAcquired = serviceAcquired;
            _arrangers = new ArrangersUserControl();
            DefaultFloatingSize = new System.Drawing.Size(lordedor.UIScale(800), lordedor.UIScale(560));
            SetWPFChild(_arrangers);
        }

        public override uint DockWindowID
        {
            get { return IDW_TextBasedEditing; }
            set { throw new NotSupportedException(); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _arrangers.Dispose();
                if (_serviceAcquired)
                    SoltaVelHelper.ReleaseService(_lordedorInstance);
            }
            base.Dispose(disposing);
        }
    }
}
