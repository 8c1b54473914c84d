/*
 * Combines eight video-property checks into one filter for render templates. Each sub-filter
 * passes a template when the matching flag in its PropertyMatch is true, and passes everything
 * while it is inactive. A FilterList ANDs the sub-filters and adds a master IsActive switch plus a
 * three-state AreSubFiltersActive. Notifications from the list are re-raised with this object as
 * the sender.
 */
using CalsaVel.Lordedor.RenderDialog.Filters;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CalsaVel.Lordedor.RenderDialog.RenderTemplateItemFilters
{
    public class VideoFilter : IFilter<IRenderTemplateItem>, INotifyPropertyChanged
    {
        private FilterList<IRenderTemplateItem> _filterList;

        /// <summary>
        /// Each sub-filter starts inactive, so a new VideoFilter passes every template until
        /// something turns it on. Activating Resolution, for instance, hides templates whose
        /// PropertyMatch.Resolution is false.
        /// </summary>
        public IFilter<IRenderTemplateItem> Resolution { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.Resolution);

        public IFilter<IRenderTemplateItem> FrameRate { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.FrameRate);

        public IFilter<IRenderTemplateItem> Ratio { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.Ratio);

        public IFilter<IRenderTemplateItem> HDRMode { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.HDRMode);

        public IFilter<IRenderTemplateItem> ColorSpace { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.ColorSpace);

        public IFilter<IRenderTemplateItem> PixelRatio { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.PixelRatio);

        public IFilter<IRenderTemplateItem> FieldOrder { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.FieldOrder);

        public IFilter<IRenderTemplateItem> ColorDepth { get; } = new Filter<IRenderTemplateItem>(template => template.PropertyMatch.ColorDepth);

        public VideoFilter()
        {
            // The list keeps this collection and enumerates it on each evaluation. Sub-filters
            // exposed as properties are therefore the same objects the list checks.
            _filterList = new FilterList<IRenderTemplateItem>(new List<IFilter<IRenderTemplateItem>>
            {
                Resolution,
                FrameRate,
                Ratio,
                HDRMode,
                ColorSpace,
                PixelRatio,
                FieldOrder,
                ColorDepth
            });

            // The sender is replaced with this, so bindings see VideoFilter as the source of
            // IsActive and AreSubFiltersActive changes.
            _filterList.PropertyChanged += ForwardPropertyChanged;
        }

        public bool? AreSubFiltersActive
        {
            get
            {
                return _filterList.AreSubFiltersActive;
            }
            set
            {
                _filterList.AreSubFiltersActive = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void ForwardPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        public bool IsActive
        {
            get
            {
                return _filterList.IsActive;
            }
            set
            {
                _filterList.IsActive = value;
            }
        }

        /// <summary>
        /// Handlers are attached directly to the list's event. They fire on master-switch changes,
        /// and on sub-filter changes only while the list is active.
        /// </summary>
        public event Action FilterChanged
        {
            add
            {
                _filterList.FilterChanged += value;
            }
            remove
            {
                _filterList.FilterChanged -= value;
            }
        }

        public bool Evaluate(IRenderTemplateItem c)
        {
            return _filterList.Evaluate(c);
        }
    }
}
