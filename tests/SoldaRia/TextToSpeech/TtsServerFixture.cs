using System.Net;
using System.Net.Sockets;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging.Abstractions;
using SoldaRia.Configuration;
using SoldaRia.Services;
using Xunit;

namespace CalsaVel.Tests.SoldaRia.TextToSpeech;

/// <summary>
/// SoldaRia's models directory and ELEVENLABS_BASE_URL are process-wide, so the tests that set them run apart
/// from every other collection.
/// </summary>
[CollectionDefinition("SoldaRia speech to text", DisableParallelization = true)]
public sealed class SoldaRiaSettingsCollection
{
}

/// <summary>
/// SoldaRia's gRPC server started through GrpcServerManager on a free loopback port, with a Kokoro model and
/// one voice file in a temporary models folder, and the ElevenLabs stand-in as the ElevenLabs API.
/// </summary>
public sealed class TtsServerFixture : IAsyncLifetime
{
    public const string ApiKey = "test-elevenlabs-key";

    private readonly string _modelsDirectory = Path.Combine(Path.GetTempPath(), "soldaria-tts-" + Guid.NewGuid().ToString("N"));
    private string _voiceFile;
    private GrpcServerManager _manager;
    private GrpcChannel _channel;

    public ElevenLabsServer.Server ElevenLabs { get; private set; }

    public global::TTS.TextToSpeech.TextToSpeechClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("SOLDARIA_MODELS_DIRECTORY", _modelsDirectory);
        AppConfig.Load(_modelsDirectory);
        Directory.CreateDirectory(AppConfig.Paths.KokoroDirectory);
        File.WriteAllBytes(AppConfig.Paths.KokoroModelPath, new byte[64]);
        Directory.CreateDirectory(AppConfig.Paths.KokoroVoicesPath);
        _voiceFile = Path.Combine(AppConfig.Paths.KokoroVoicesPath, "af_bella.npy");
        File.WriteAllBytes(_voiceFile, NpyFloat32(256));

        ElevenLabs = new ElevenLabsServer.Server(FreePort(), ApiKey);
        ElevenLabs.Start();
        Environment.SetEnvironmentVariable("ELEVENLABS_BASE_URL", ElevenLabs.BaseUrl);

        _manager = new GrpcServerManager(NullLogger<GrpcServerManager>.Instance) { ServerPort = FreePort() };
        await _manager.StartServerAsync();
        _channel = GrpcChannel.ForAddress(_manager.ServerAddress);
        Client = new global::TTS.TextToSpeech.TextToSpeechClient(_channel);
    }

    public async Task DisposeAsync()
    {
        _channel?.Dispose();
        await _manager.StopServerAsync();
        _manager.Dispose();
        ElevenLabs.Dispose();
        Environment.SetEnvironmentVariable("ELEVENLABS_BASE_URL", null);
        File.Delete(_voiceFile);
        Directory.Delete(_modelsDirectory, true);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A NumPy file holding `count` float32 zeros, the form of a Kokoro voice style file.
    private static byte[] NpyFloat32(int count)
    {
        string header = $"{{'descr': '<f4', 'fortran_order': False, 'shape': ({count},), }}".PadRight(117) + "\n";
        var bytes = new List<byte> { 0x93 };
        bytes.AddRange("NUMPY"u8.ToArray());
        bytes.AddRange(new byte[] { 1, 0, (byte)header.Length, 0 });
        bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(header));
        bytes.AddRange(new byte[count * 4]);
        return bytes.ToArray();
    }
}
