/*
 * Tests the video filter against render template items built from every template of every host
 * renderer. One test switches the filter and its sub-filters on and off and compares the matching
 * titles. The other checks the three-valued sum of sub-filter states and which FilterChanged and
 * PropertyChanged notices each change raises.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalsaVel.Lordedor.RenderDialog;
using CalsaVel.Lordedor.RenderDialog.RenderTemplateItemFilters;
using Xunit;

namespace CalsaVel.Tests.RenderDialog;

[Collection(HostCollection.Name)]
public sealed class VideoFilterTests : System.IDisposable
{
    private readonly HostFixture _host = new HostFixture();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Requests one item per template of each renderer through a single cache for the host project,
    /// so the list has one entry per template across all renderers.
    /// </summary>
    private List<IRenderTemplateItem> BuildAll()
    {
        var cache = new RenderTemplateItemCache(_host.Lordedor.Project);
        return _host.App.Renderers
            .SelectMany(renderer => renderer.Templates.Select(template => cache.RequestFor(renderer, template)))
            .ToList();
    }

    private static string[] Titles(IEnumerable<IRenderTemplateItem> items, VideoFilter filter)
    {
        // filter.Evaluate serves as the predicate and titles keep the item order, which the
        // exact-sequence assertion below depends on.
        return items.Where(filter.Evaluate).Select(item => item.Title).ToArray();
    }

    [Fact]
    public void ActiveSubFiltersNarrowTheTemplatesToThoseMatchingTheProject()
    {
        List<IRenderTemplateItem> items = BuildAll();
        var filter = new VideoFilter();

        filter.Resolution.IsActive = true;
        // A sub-filter alone narrows nothing while the filter itself is off, so all 8 titles still
        // pass.
        Assert.Equal(8, Titles(items, filter).Length);

        // Templates without a picture match any resolution.
        filter.IsActive = true;
        Assert.Equal(new[]
        {
            "16 kHz, 16 Bit, Mono, PCM", "44.1 kHz, 16 Bit, Stereo, PCM", "48 kHz, 16 Bit, Stereo, PCM",
            "48 kHz, 24 Bit, Stereo, PCM", "1080p 29.97 fps", "PNG 1920x1080"
        }, Titles(items, filter));

        // 29.97 fps is not the project's 30 fps.
        filter.FrameRate.IsActive = true;
        Assert.DoesNotContain("1080p 29.97 fps", Titles(items, filter));
        Assert.Contains("PNG 1920x1080", Titles(items, filter));

        // Setting the sum to false switches every sub-filter off; with none active, all 8 titles
        // pass again although IsActive is still true.
        filter.AreSubFiltersActive = false;
        Assert.Equal(8, Titles(items, filter).Length);
    }

    [Fact]
    public void SubFilterStatesSumUpAndChangesAreAnnouncedWhileActive()
    {
        var filter = new VideoFilter();
        int filterChanges = 0;
        var properties = new List<string>();
        filter.FilterChanged += () => filterChanges++;
        filter.PropertyChanged += (sender, args) =>
        {
            Assert.Same(filter, sender);
            properties.Add(args.PropertyName);
        };

        // AreSubFiltersActive is a bool?: false with every sub-filter off, null when only some are
        // on, true when all are.
        Assert.False(filter.AreSubFiltersActive);
        filter.Ratio.IsActive = true;
        Assert.Null(filter.AreSubFiltersActive);
        // No FilterChanged yet because the filter itself is off; only the PropertyChanged for the
        // sum is raised.
        Assert.Equal(0, filterChanges);
        Assert.Equal(new[] { nameof(VideoFilter.AreSubFiltersActive) }, properties);

        filter.IsActive = true;
        Assert.Equal(1, filterChanges);
        Assert.Equal(nameof(VideoFilter.IsActive), properties.Last());

        // Setting null over mixed states changes nothing; true turns on the other seven, with one
        // notice for the sum.
        filter.AreSubFiltersActive = null;
        Assert.Equal(1, filterChanges);
        properties.Clear();
        filter.AreSubFiltersActive = true;
        Assert.True(filter.AreSubFiltersActive);
        // 8 is the earlier 1 plus one FilterChanged for each of the seven sub-filters switched on.
        Assert.Equal(8, filterChanges);
        Assert.Equal(new[] { nameof(VideoFilter.AreSubFiltersActive) }, properties);
    }
}
