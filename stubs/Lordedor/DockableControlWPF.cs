// Stand-in for the video editor's scripting API: a dockable panel that shows a WPF control.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace CalsaVel.Lordedor
{
    /// <summary>
    /// A WinForms panel that the host docks by name; its content is a WPF element.
    /// </summary>
    public class DockableControlWPF : UserControl
    {
        private ElementHost _elementHost;

        protected Lordedor myLordedor;

        public DockableControlWPF(string name)
        {
            DisplayName = name;
        }

        public string DisplayName { get; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Drawing.Size DefaultFloatingSize { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual uint DockWindowID { get; set; }

        public void SetWPFChild(System.Windows.UIElement child)
        {
            if (_elementHost == null)
            {
                _elementHost = new ElementHost { Dock = DockStyle.Fill };
                Controls.Add(_elementHost);
            }
            _elementHost.Child = child;
        }

        internal void AttachTo(Lordedor lordedor)
        {
            myLordedor = lordedor;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                myLordedor?.RemoveDockView(DisplayName);
            }
            base.Dispose(disposing);
        }
    }
}
