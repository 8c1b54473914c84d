/*
 * What the render dialog needs from the host: the project, the renderers, the loop region, demo
 * mode, the info dialog, automatic reframing and rendering. Lengths are in milliseconds.
 */
using System;

namespace CalsaVel.Lordedor.RenderDialog.LordedorWrapper
{
    public interface ILordedor
    {
        IProject Project { get; }

        Renderers Renderers { get; }

        int MaxNumberOfRecentDirectories { get; }

        bool IsDemoMode { get; }

        bool HasLoopRegion { get; }

        double LoopRegionLength { get; }

        bool HasAutoReframeFx();

        void ApplyAutoReframe(int width, int height);

        /// <summary>
        /// Shows the host's information dialog; false when the user cancelled it.
        /// </summary>
        bool OpenInfoDialog(string caption, string message, bool showCancel, bool yesNo);

        event EventHandler<RenderStatusEventArgs> RenderFinished;

        void BeginRender(RenderArgs renderArgs);
    }
}
