/*
 * Filters shared by all template lists. DemoFilter starts active, so only the demo set is enabled
 * until the dialog learns that the host is not in demo mode.
 */
using CalsaVel.Lordedor.RenderDialog.Filters;

namespace CalsaVel.Lordedor.RenderDialog {
    public static class RenderTemplateItemFilter {
        public static Filter<IRenderTemplateItem> DemoFilter { get; } =
            new Filter<IRenderTemplateItem>(UsecaseFilters.FilterForDemo) { IsActive = true };
    }
}
