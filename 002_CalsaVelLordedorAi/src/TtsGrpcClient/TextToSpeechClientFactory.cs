/*
 * Opens a gRPC channel to SoldaRia's text-to-speech service and gives back its client.
 */
using Grpc.Net.Client;
using TTS;

namespace TtsGrpcClient;

public static class TextToSpeechClientFactory
{
    public static TextToSpeech.TextToSpeechClient Create(string host, int port)
    {
        var channel = GrpcChannel.ForAddress($"http://{host}:{port}");
        return new TextToSpeech.TextToSpeechClient(channel);
    }
}
