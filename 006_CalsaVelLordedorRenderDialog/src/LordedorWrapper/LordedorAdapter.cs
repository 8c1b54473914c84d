/*
 * ILordedor over the host: the loop region comes from the transport, automatic reframing from
 * AutoReFrame and the info dialog is the host-skinned InformationDialog.
 */
using System;
using CalsaVel.Lordedor.LordedorUtilities;
using LordedorUtilities;

namespace CalsaVel.Lordedor.RenderDialog.LordedorWrapper
{
    /// <summary>
    /// Gives the render dialog the host through ILordedor, keeping only the host reference; apart
    /// from the fixed limit of ten recent directories, each member reads or calls the host when
    /// used, and host time is converted to milliseconds.
    /// </summary>
    public class LordedorAdapter : ILordedor
    {
        private readonly Lordedor _lordedor;

        public LordedorAdapter(Lordedor lordedor)
        {
            _lordedor = lordedor;
        }

        /// <summary>
        /// Builds a new wrapper on every read, so two reads give distinct objects over the same
        /// host project.
        /// </summary>
        public IProject Project => new ProjectAdapter(_lordedor.Project);

        public Renderers Renderers => _lordedor.Renderers;

        public int MaxNumberOfRecentDirectories => 10;

        public bool IsDemoMode => _lordedor.IsDemoMode;

        /// <summary>
        /// A region counts only when its length is above zero.
        /// </summary>
        public bool HasLoopRegion => _lordedor.Transport.LoopRegionLength.Nanos > 0;

        public double LoopRegionLength => _lordedor.Transport.LoopRegionLength.ToMilliseconds();

        public bool HasAutoReframeFx()
        {
            return AutoReFrame.HasAutoReFrameFx(_lordedor);
        }

        public void ApplyAutoReframe(int width, int height)
        {
            AutoReFrame.RenderProject(_lordedor, width, height);
        }

        public bool OpenInfoDialog(string caption, string message, bool showCancel, bool yesNo)
        {
            var infoDialog = new InformationDialog(_lordedor, showCancel, yesNo);
            infoDialog.m_dlgArgs.WasCancelled = false;
            infoDialog.m_dlgArgs.Title = caption;
            infoDialog.m_dlgArgs.Description = message;
            infoDialog.SetupDialogStrings();
            infoDialog.ShowDialog();
            // True unless the dialog set WasCancelled while shown; the flag is cleared first so it
            // carries only this showing's answer.
            return !infoDialog.m_dlgArgs.WasCancelled;
        }

        /// <summary>
        /// Handlers go straight onto the host's event, so a handler is removed by passing the same
        /// delegate it was added with.
        /// </summary>
        public event EventHandler<RenderStatusEventArgs> RenderFinished
        {
            add { _lordedor.RenderFinished += value; }
            remove { _lordedor.RenderFinished -= value; }
        }

        public void BeginRender(RenderArgs renderArgs)
        {
            _lordedor.BeginRender(renderArgs);
        }
    }
}
