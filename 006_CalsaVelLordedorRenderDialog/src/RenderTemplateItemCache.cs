/*
 * Creates one RenderTemplateItem per renderer and template pair and reuses it afterwards, keyed by
 * the renderer class ID and template GUID. RequestFor either returns the stored item or builds a
 * new one. A new item gets its tab type, its demo-filter enabled state and its project property
 * match before it is stored and announced through ItemCreated.
 */
using System;
using System.Collections.Generic;
using CalsaVel.Lordedor.RenderDialog.Localization;
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;

namespace CalsaVel.Lordedor.RenderDialog {
    public class RenderTemplateItemCache {
        public event Action<IRenderTemplateItem> ItemCreated;

        private static String DetermineRendererTypeName(Renderer renderer) {
            // Video with audio goes to the video tab, and audio-only goes to the audio tab. Any
            // other renderer uses its own name.
            if (renderer.SupportsVideo && renderer.SupportsAudio)
                return Localization.RenderDialog.VideoTabTitle;
            if (!renderer.SupportsVideo && renderer.SupportsAudio)
                return Localization.RenderDialog.AudioTabTitle;
            return renderer.Name;
        }

        private IProject _project;

        public RenderTemplateItemCache(IProject project) {
            _project = project;
        }

        private Dictionary<(Guid, Guid), IRenderTemplateItem> _cachedItems =
            new Dictionary<(Guid, Guid), IRenderTemplateItem>();

        public IEnumerable<IRenderTemplateItem> CachedItems() {
            return _cachedItems.Values;
        }

        private (Guid, Guid) KeyFor(Renderer renderer, RenderTemplate template) {
            return (renderer.ClassID, template.TemplateGuid);
        }

        private IRenderTemplateItem CreateFor(Renderer renderer, RenderTemplate template) {
            String type = DetermineRendererTypeName(renderer);
            var item = new RenderTemplateItem(renderer, template) {Type = type};
            item.IsEnabled = RenderTemplateItemFilter.DemoFilter.Evaluate(item);
            // The match against the project is computed once here, and later requests return the
            // stored result.
            item.PropertyMatch = PropertyMatcher.Evaluate(_project, item);
            _cachedItems[KeyFor(renderer, template)] = item;
            // Raised only for newly created items, never for cache hits.
            ItemCreated?.Invoke(item);
            return item;
        }

        public IRenderTemplateItem RequestFor(Renderer renderer, RenderTemplate template) {
            if (_cachedItems.ContainsKey(KeyFor(renderer, template)))
                return _cachedItems[KeyFor(renderer, template)];
            return CreateFor(renderer, template);
        }
    }
}
