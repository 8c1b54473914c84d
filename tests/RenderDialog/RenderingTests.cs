/*
 * Renders one second of audio through the host fixture with a PCM template. It then checks the
 * RenderFinished event, the size of the output file, and that the project's render path is the
 * target folder.
 */
using System.IO;
using CalsaVel.Lordedor.RenderDialog;
using Xunit;
using Host = CalsaVel.Lordedor;

namespace CalsaVel.Tests.RenderDialog;

[Collection(HostCollection.Name)]
public sealed class RenderingTests : System.IDisposable
{
    private readonly HostFixture _host = new HostFixture();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void RenderDefaultRendersThroughTheHostAndKeepsTheTargetFolder()
    {
        // One second from time zero fixes the length: at 48 kHz, 16-bit stereo that is 48,000 × 2
        // × 2 = 192,000 bytes of samples, the floor asserted below.
        _host.Project.AddAudioTrack().AddAudioEvent(new Host.Timecode(0), Host.Timecode.FromSeconds(1));
        var settings = new RenderSettings(_host.Lordedor, new RenderDialogSettings());
        settings.RenderTemplateItem = _host.Item("48 kHz, 16 Bit, Stereo, PCM");
        settings.TargetDirectory = _host.Root;
        settings.TargetFileName = "mix";

        // The assertions read this right after RenderDefault returns, so the event must have fired
        // by then; if it never fires, finished.Status throws a NullReferenceException.
        Host.RenderStatusEventArgs finished = null;
        _host.App.RenderFinished += (sender, args) => finished = args;

        Rendering.RenderDefault(_host.Lordedor, settings);

        Assert.Equal(Host.RenderStatus.Complete, finished.Status);
        Assert.Equal(settings.ResultingFilePath, finished.RenderArgs.OutputFile);
        // 48 kHz 16 bit stereo for one second, after the header.
        Assert.True(new FileInfo(settings.ResultingFilePath).Length >= 192000);
        Assert.Equal(_host.Root, _host.Project.RenderPath);
    }
}
