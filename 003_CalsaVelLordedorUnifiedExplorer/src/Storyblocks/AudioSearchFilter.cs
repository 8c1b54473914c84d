/*
 * Holds the audio search filter, which has only the media type for now, as a bindable object. A
 * property setter raises PropertyChanged only when the value actually differs. The class listens
 * to its own event so that a MediaType change also raises IsDefault.
 */
using CalsaVel.Lordedor.Storyblocks.Request;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class AudioSearchFilter : INotifyPropertyChanged
    {
        private AudioContentType _mediaType;
        public AudioSearchFilter()
        {
            PropertyChanged += ForwardPropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetAndNotifyProptery<T>(ref T prop, T value, [CallerMemberName] string propertyName = "")
        {
            if (!EqualityComparer<T>.Default.Equals(prop, value))
            {
                prop = value;
                NotifyPropertyChanged(propertyName);
            }
        }
        private void ForwardPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MediaType):
                    NotifyPropertyChanged(nameof(IsDefault));
                    break;
            }
        }

        /// <summary>
        /// True while MediaType holds the enum's default value.
        /// </summary>
        public bool IsDefault => MediaType == default;

        public AudioContentType MediaType { get => _mediaType; set => SetAndNotifyProptery(ref _mediaType, value); }
    }
}
