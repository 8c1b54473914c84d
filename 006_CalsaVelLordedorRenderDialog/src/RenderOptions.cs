/*
 * Holds the user's output checkboxes as bindable properties and copies them onto RenderArgs. Every
 * setter goes through SetField, which raises PropertyChanged only on a real change. RenderSettings
 * relies on this to forward UseLoopRegion and UseChannelMapping changes to its own derived values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.ComponentModel;

namespace CalsaVel.Lordedor.RenderDialog {
    [Serializable]
    public class RenderOptions : INotifyPropertyChanged {
        // Events.

        public event PropertyChangedEventHandler PropertyChanged;

        // Helper methods.

        private void NotifyPropertyChanged([CallerMemberName] String name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with the default equality for T, so setting true over true changes nothing and
        /// raises no event.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] String name = null) {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            NotifyPropertyChanged(name);
        }

        // Properties.

        private bool _useLoopRegion;
        private bool _stretchToFill;
        private bool _useProjectRotation;
        private bool _useChannelMapping;
        private bool _includeMarkers;
        private bool _saveProjectPathLink;
        private bool _generateLoudnessLog;
        private bool _swapFiles;
        private bool _useAutoReframe;

        public bool UseLoopRegion {
            get { return _useLoopRegion; }
            set { SetField(ref _useLoopRegion, value); }
        }

        public bool StretchToFill {
            get { return _stretchToFill; }
            set { SetField(ref _stretchToFill, value); }
        }

        public bool UseProjectRotation {
            get { return _useProjectRotation; }
            set { SetField(ref _useProjectRotation, value); }
        }

        public bool UseChannelMapping {
            get { return _useChannelMapping; }
            set { SetField(ref _useChannelMapping, value); }
        }

        public bool IncludeMarkers {
            get { return _includeMarkers; }
            set { SetField(ref _includeMarkers, value); }
        }

        public bool SaveProjectPathLink {
            get { return _saveProjectPathLink; }
            set { SetField(ref _saveProjectPathLink, value); }
        }

        public bool GenerateLoudnessLog {
            get { return _generateLoudnessLog; }
            set { SetField(ref _generateLoudnessLog, value); }
        }

        /// <summary>
        /// Not copied by FillRenderArgs. DefaultRenderHandler reads it directly to swap proxies
        /// before the render and again after it completes.
        /// </summary>
        public bool SwapFiles {
            get { return _swapFiles; }
            set { SetField(ref _swapFiles, value); }
        }

        /// <summary>
        /// Also not copied into RenderArgs; DefaultRenderHandler.HandleAIAutoReframe reads it
        /// directly.
        /// </summary>
        public bool UseAutoReframe {
            get { return _useAutoReframe; }
            set { SetField(ref _useAutoReframe, value); }
        }

        // Public methods.

        public void FillRenderArgs(RenderArgs renderArgs) {
            renderArgs.UseSelection = UseLoopRegion;
            renderArgs.StretchToFill = StretchToFill;
            renderArgs.UseProjectRotation = UseProjectRotation;
            renderArgs.UseChannelMapping = UseChannelMapping;
            renderArgs.IncludeMarkers = IncludeMarkers;
            renderArgs.SaveProjectPathLink = SaveProjectPathLink;
            renderArgs.GenerateLoudnessLog = GenerateLoudnessLog;
        }
    }
}
