using System;
using System.IO;
using System.Linq;
using CalsaVel.Lordedor.RenderDialog;
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;
using Xunit;
using Host = CalsaVel.Lordedor;

namespace CalsaVel.Tests.RenderDialog;

/// <summary>
/// The host stand-in keeps the open project in a static, so the render dialog tests run one at a
/// time, each with a fresh host in a temporary folder.
/// </summary>
[CollectionDefinition(Name)]
public class HostCollection
{
    public const string Name = "RenderDialog host";
}

public sealed class HostFixture : IDisposable
{
    public HostFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "renderdialog-" + Guid.NewGuid().ToString("N"));
        App = new Host.Lordedor(Root);
        Lordedor = new LordedorAdapter(App);
        RenderTemplateItemFilter.DemoFilter.IsActive = true;
    }

    public string Root { get; }

    public Host.Lordedor App { get; }

    public ILordedor Lordedor { get; }

    public Host.Project Project => App.Project;

    /// <summary>
    /// The item of the host template of that name.
    /// </summary>
    public IRenderTemplateItem Item(string templateName)
    {
        Host.RenderTemplate template = App.Renderers.SelectMany(renderer => renderer.Templates).Single(t => t.Name == templateName);
        return new RenderTemplateItemCache(Lordedor.Project).RequestFor(template.Renderer, template);
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}
