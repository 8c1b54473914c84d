/*
 * Predicates that pick the templates suited to a use case. The demo version renders at most Full HD
 * (1920x1080) video and at most stereo audio.
 */
namespace CalsaVel.Lordedor.RenderDialog {
    public static class UsecaseFilters {
        private static readonly Resolution DemoMaxResolution = new Resolution(1920, 1080);

        public static bool FilterForDemo(IRenderTemplateItem item) {
            if (item == null)
                return false;
            Resolution resolution = item.Resolution;
            bool videoAllowed = !resolution.IsValid
                || (resolution.Width <= DemoMaxResolution.Width && resolution.Height <= DemoMaxResolution.Height);
            return videoAllowed && (item.Channels ?? 0) <= 2;
        }
    }
}
