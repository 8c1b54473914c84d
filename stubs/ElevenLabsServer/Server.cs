/*
 * Stand-in for the ElevenLabs web API on loopback. Every request must carry the configured key in
 * the xi-api-key header, else it gets 401. The account, the models and the voices come from the
 * embedded data file (a free-tier account); voices are paged by page_size and next_page_token.
 * Speech is spoken by espeak-ng (Debian's package) in the voice's language and returned as WAV, raw
 * PCM or MP3 (encoded by Debian's lame) at the rate and bit rate the output_format asks for; formats
 * it cannot encode (Opus, u-law, a-law) get 422.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElevenLabsServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly JsonElement _user;
        private readonly JsonElement _models;
        private readonly List<JsonElement> _voices;

        public Server(int port, string apiKey)
        {
            BaseUrl = $"http://localhost:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _apiKey = apiKey;

            using (var stream = typeof(Server).Assembly.GetManifestResourceStream("elevenlabs-data.json"))
            {
                var data = JsonDocument.Parse(stream).RootElement.Clone();
                _user = data.GetProperty("user");
                _models = data.GetProperty("models");
                _voices = data.GetProperty("voices").EnumerateArray().ToList();
            }
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.Headers["xi-api-key"] != _apiKey)
                {
                    WriteError(response, 401, "invalid_api_key", "Invalid API key");
                    return;
                }

                var path = request.Url.AbsolutePath.TrimEnd('/');
                var method = request.HttpMethod;
                if (method == "GET" && path == "/v1/user")
                    WriteJson(response, 200, _user);
                else if (method == "GET" && path == "/v1/user/subscription")
                    WriteJson(response, 200, _user.GetProperty("subscription"));
                else if (method == "GET" && path == "/v1/models")
                    WriteJson(response, 200, _models);
                else if (method == "GET" && path == "/v2/voices")
                    WriteJson(response, 200, VoicePage(request.QueryString));
                else if (method == "POST" && path.StartsWith("/v1/text-to-speech/"))
                    Speak(request, response, path.Substring("/v1/text-to-speech/".Length));
                else
                    WriteError(response, 404, "not_found", "Not found: " + path);
            }
            catch (Exception ex)
            {
                WriteError(response, 500, "internal_error", ex.Message);
            }
        }

        private object VoicePage(System.Collections.Specialized.NameValueCollection query)
        {
            int pageSize = int.TryParse(query["page_size"], out var size) && size > 0 ? Math.Min(size, 100) : 10;
            int start = int.TryParse(query["next_page_token"], out var token) && token > 0 ? token : 0;
            var page = _voices.Skip(start).Take(pageSize).ToList();
            bool hasMore = start + page.Count < _voices.Count;
            return new
            {
                voices = page,
                has_more = hasMore,
                total_count = _voices.Count,
                next_page_token = hasMore ? (start + page.Count).ToString() : null
            };
        }

        private void Speak(HttpListenerRequest request, HttpListenerResponse response, string voiceId)
        {
            JsonElement body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone();

            var outputFormat = request.QueryString["output_format"] ?? "mp3_44100_128";
            var parts = outputFormat.Split('_');
            int bitRate = 0;
            if (parts.Length < 2 || (parts[0] != "wav" && parts[0] != "pcm" && parts[0] != "mp3") || !int.TryParse(parts[1], out var sampleRate)
                || (parts[0] == "mp3" && (parts.Length < 3 || !int.TryParse(parts[2], out bitRate))))
            {
                WriteError(response, 422, "unsupported_output_format", $"This server makes mp3_*, wav_* and pcm_* audio only, not {outputFormat}.");
                return;
            }

            var text = StringProperty(body, "text");
            if (string.IsNullOrWhiteSpace(text))
            {
                WriteError(response, 422, "invalid_text", "Text is required.");
                return;
            }

            voiceId = Uri.UnescapeDataString(voiceId);
            var voice = _voices.FirstOrDefault(v => v.GetProperty("voice_id").GetString() == voiceId);
            if (voice.ValueKind == JsonValueKind.Undefined)
            {
                WriteError(response, 404, "voice_not_found", $"A voice with the voice_id {voiceId} was not found.");
                return;
            }

            var language = StringProperty(body, "language_code") ?? VoiceLanguage(voice);
            var samples = Resample(Espeak(text, language, out var espeakRate), espeakRate, sampleRate);
            var pcm = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
            var audio = parts[0] == "wav" ? Wav(pcm, sampleRate) : parts[0] == "mp3" ? Mp3(pcm, sampleRate, bitRate) : pcm;

            response.StatusCode = 200;
            response.ContentType = parts[0] == "wav" ? "audio/wav" : parts[0] == "mp3" ? "audio/mpeg" : "audio/pcm";
            response.Headers["request-id"] = Guid.NewGuid().ToString("N");
            response.Headers["x-character-count"] = text.Length.ToString();
            response.ContentLength64 = audio.Length;
            response.OutputStream.Write(audio, 0, audio.Length);
            response.Close();
        }

        private static string VoiceLanguage(JsonElement voice)
        {
            if (voice.TryGetProperty("verified_languages", out var languages) && languages.GetArrayLength() > 0)
                return StringProperty(languages[0], "language") ?? "en";
            return voice.TryGetProperty("labels", out var labels) ? StringProperty(labels, "language") ?? "en" : "en";
        }

        private static string StringProperty(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// Speaks the text with espeak-ng and returns its 16-bit mono samples.
        /// </summary>
        private static short[] Espeak(string text, string language, out int sampleRate)
        {
            var wav = Pipe("espeak-ng", Encoding.UTF8.GetBytes(text), "-v", language, "--stdout", "--stdin");

            // Walk the RIFF chunks: "fmt " holds the rate, "data" the samples (its size may be unset on a pipe).
            sampleRate = 22050;
            for (int offset = 12; offset + 8 <= wav.Length;)
            {
                var id = Encoding.ASCII.GetString(wav, offset, 4);
                var size = BitConverter.ToInt32(wav, offset + 4);
                if (id == "fmt ")
                    sampleRate = BitConverter.ToInt32(wav, offset + 12);
                if (id == "data")
                {
                    var available = wav.Length - offset - 8;
                    var samples = new short[(size > 0 && size <= available ? size : available) / 2];
                    Buffer.BlockCopy(wav, offset + 8, samples, 0, samples.Length * 2);
                    return samples;
                }
                if (size < 0)
                    break;
                offset += 8 + size;
            }
            throw new InvalidOperationException("espeak-ng returned no audio.");
        }

        private static short[] Resample(short[] input, int fromRate, int toRate)
        {
            if (fromRate == toRate || input.Length == 0)
                return input;
            var output = new short[(int)((long)input.Length * toRate / fromRate)];
            for (int i = 0; i < output.Length; i++)
            {
                double position = (double)i * fromRate / toRate;
                int index = Math.Min((int)position, input.Length - 1);
                int next = Math.Min(index + 1, input.Length - 1);
                output[i] = (short)(input[index] + (position - index) * (input[next] - input[index]));
            }
            return output;
        }

        /// <summary>
        /// Encodes 16-bit mono samples as MP3 with lame at the given rate and bit rate (kbps).
        /// </summary>
        private static byte[] Mp3(byte[] pcm, int sampleRate, int bitRate)
        {
            var kiloHertz = (sampleRate / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Pipe("lame", pcm, "--quiet", "-r", "-s", kiloHertz, "--bitwidth", "16", "--signed", "--little-endian",
                "-m", "m", "-b", bitRate.ToString(), "--resample", kiloHertz, "-", "-");
        }

        /// <summary>
        /// Runs a program with the input on its standard input and returns what it writes to its
        /// standard output.
        /// </summary>
        private static byte[] Pipe(string program, byte[] input, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(program)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);

            using (var process = Process.Start(startInfo))
            using (var buffer = new MemoryStream())
            {
                var writing = Task.Run(() =>
                {
                    process.StandardInput.BaseStream.Write(input, 0, input.Length);
                    process.StandardInput.Close();
                });
                process.StandardOutput.BaseStream.CopyTo(buffer);
                writing.Wait();
                process.WaitForExit();
                return buffer.ToArray();
            }
        }

        private static byte[] Wav(byte[] pcm, int sampleRate)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + pcm.Length);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(pcm.Length);
                writer.Write(pcm);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static void WriteError(HttpListenerResponse response, int status, string code, string message)
        {
            WriteJson(response, status, new { detail = new { status = code, message } });
        }

        private static void WriteJson(HttpListenerResponse response, int status, object value)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
