/*
 * Dialog state kept between openings of the render dialog: the output options, the list zoom level
 * and the recently used target folders.
 */
using System.Collections.ObjectModel;

namespace CalsaVel.Lordedor.RenderDialog {
    public class RenderDialogSettings {
        public RenderOptions RenderOptions { get; } = new RenderOptions();

        public int ZoomLevel { get; set; } = 1;

        public ObservableCollection<string> RecentDirectories { get; } = new ObservableCollection<string>();
    }
}
