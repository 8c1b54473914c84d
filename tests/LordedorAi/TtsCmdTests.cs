using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CalsaVel.Lordedor.Ai;
using Xunit;
using Host = CalsaVel.Lordedor;

namespace CalsaVel.Tests.LordedorAi;

/// <summary>
/// The host stand-in keeps the open project in a static, so these tests share the collection of
/// the other tests that use it.
/// </summary>
[Collection("RenderDialog host")]
public sealed class TtsCmdTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tts-" + Guid.NewGuid().ToString("N"));
    private readonly Host.Lordedor _lordedor;

    public TtsCmdTests()
    {
        _lordedor = new Host.Lordedor(_root);
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }

    private string TtsFolder => Path.Combine(_root, "Lordedor TTS");

    [Fact]
    public async Task SynthesisWithSoldaRiaDownLeavesNoAudio()
    {
        var cmd = new TtsCmd(_lordedor, FreePort());

        await cmd.SynthesizeAsync("Nobody is listening.");

        Assert.False(cmd.HasAudioData);
        cmd.InsertVoiceToTimeline();
        Assert.Empty(Directory.GetFiles(TtsFolder));
        Assert.Empty(_lordedor.Project.Tracks);
        Assert.Equal(0, _lordedor.Project.MediaPool.Count);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
