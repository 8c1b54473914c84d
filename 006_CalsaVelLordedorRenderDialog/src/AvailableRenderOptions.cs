/*
 * Which render options the dialog may offer. RenderSettings hides the auto-reframe option when it
 * is not available.
 */
namespace CalsaVel.Lordedor.RenderDialog {
    public class AvailableRenderOptions {
        public bool UseAutoReframe { get; set; } = true;
    }
}
