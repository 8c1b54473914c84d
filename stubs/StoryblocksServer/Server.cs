/*
 * Stand-in for the Storyblocks web API on loopback. API requests must carry the account's public
 * key, an unexpired EXPIRES time and the HMAC of the resource path keyed with private key and
 * EXPIRES, else they get 401. Searches match every keyword against title and keywords of the
 * embedded catalogue, apply the release, editorial and content-type filters and page the result.
 * Download requests answer with links to /files/, where the server makes the files it serves:
 * downloads and previews of the size it announced, and small bitmap thumbnails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StoryblocksServer
{
    public class Server : IDisposable
    {
        private static readonly (string Format, int Resolution)[] VideoFormats = { ("MP4", 720), ("MP4", 1080), ("MOV", 1080) };
        private static readonly (string Format, long Size)[] AudioFormats = { ("MP3", 30000), ("WAV", 90000) };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _publicKey;
        private readonly string _privateKey;
        private readonly List<JsonElement> _videos;
        private readonly List<JsonElement> _audio;
        private int _downloadRequests;

        public Server(int port, string publicKey, string privateKey)
        {
            BaseUrl = $"http://localhost:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _publicKey = publicKey;
            _privateKey = privateKey;

            using (var stream = typeof(Server).Assembly.GetManifestResourceStream("catalogue.json"))
            {
                var catalogue = JsonDocument.Parse(stream).RootElement.Clone();
                _videos = catalogue.GetProperty("videos").EnumerateArray().ToList();
                _audio = catalogue.GetProperty("audio").EnumerateArray().ToList();
            }
        }

        public string BaseUrl { get; }

        /// <summary>
        /// How many download-link requests were answered so far.
        /// </summary>
        public int DownloadRequests => _downloadRequests;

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
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/files/"))
                {
                    ServeFile(response, path.Substring("/files/".Length));
                    return;
                }

                var error = CheckSignature(context.Request.QueryString, path);
                if (error != null)
                {
                    WriteJson(response, 401, new { success = false, message = error });
                    return;
                }

                var query = context.Request.QueryString;
                var segments = path.Trim('/').Split('/');
                if (path == "/api/v2/videos/search")
                    WriteJson(response, 200, Search(_videos, query, VideoMatches, VideoJson));
                else if (path == "/api/v2/audio/search")
                    WriteJson(response, 200, Search(_audio, query, AudioMatches, AudioJson));
                else if (segments.Length == 6 && path.StartsWith("/api/v2/videos/stock-item/download/") && TryFind(_videos, segments[5], out var video))
                    WriteJson(response, 200, VideoDownloadLinks(video));
                else if (segments.Length == 6 && path.StartsWith("/api/v2/audio/stock-item/download/") && TryFind(_audio, segments[5], out var audio))
                    WriteJson(response, 200, AudioDownloadLinks(audio));
                else
                    WriteJson(response, 404, new { success = false, message = "Not found: " + path });
            }
            catch (Exception ex)
            {
                WriteJson(response, 500, new { success = false, message = ex.Message });
            }
        }

        private string CheckSignature(System.Collections.Specialized.NameValueCollection query, string resource)
        {
            if (query["APIKEY"] != _publicKey)
                return "Invalid APIKEY";
            if (!long.TryParse(query["EXPIRES"], out var expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return "Request expired";
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_privateKey + expires)))
            {
                var expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource)));
                if (!string.Equals(expected, query["HMAC"], StringComparison.OrdinalIgnoreCase))
                    return "Invalid HMAC";
            }
            return null;
        }

        private object Search(List<JsonElement> items, System.Collections.Specialized.NameValueCollection query,
            Func<JsonElement, System.Collections.Specialized.NameValueCollection, bool> filter,
            Func<JsonElement, bool, object> toJson)
        {
            var words = (query["keywords"] ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var found = items.Where(item =>
            {
                var text = (item.GetProperty("title").GetString() + " " + item.GetProperty("keywords").GetString()).ToLowerInvariant();
                return words.All(text.Contains) && filter(item, query);
            }).ToList();

            int page = int.TryParse(query["page"], out var p) && p > 0 ? p : 1;
            int perPage = int.TryParse(query["results_per_page"], out var r) && r > 0 ? r : 20;
            bool withFormats = (query["extended"] ?? "").Contains("download_formats");
            return new
            {
                total_results = found.Count,
                results = found.Skip((page - 1) * perPage).Take(perPage).Select(item => toJson(item, withFormats)).ToList()
            };
        }

        private static bool VideoMatches(JsonElement item, System.Collections.Specialized.NameValueCollection query)
        {
            if (query["has_model_release"] == "true" && !item.GetProperty("model_release").GetBoolean())
                return false;
            if (query["has_property_release"] == "true" && !item.GetProperty("property_release").GetBoolean())
                return false;
            if (bool.TryParse(query["is_editorial"], out var editorial) && item.GetProperty("editorial").GetBoolean() != editorial)
                return false;
            return true;
        }

        private static bool AudioMatches(JsonElement item, System.Collections.Specialized.NameValueCollection query)
        {
            var contentType = query["content_type"];
            return string.IsNullOrEmpty(contentType) || item.GetProperty("type").GetString() == contentType;
        }

        private object VideoJson(JsonElement item, bool withFormats)
        {
            var id = item.GetProperty("id").GetInt64();
            var json = new Dictionary<string, object>
            {
                ["id"] = id,
                ["title"] = item.GetProperty("title").GetString(),
                ["thumbnail_url"] = $"{BaseUrl}/files/thumb_{id}.bmp",
                ["preview_urls"] = new Dictionary<string, string>
                {
                    ["_180p"] = $"{BaseUrl}/files/preview_{id}_180p.mp4",
                    ["_360p"] = $"{BaseUrl}/files/preview_{id}_360p.mp4",
                },
            };
            if (withFormats)
            {
                json["download_formats"] = VideoFormats.GroupBy(f => f.Format).ToDictionary(g => g.Key,
                    g => g.ToDictionary(f => $"_{f.Resolution}p", f => new { resolution = f.Resolution, file_size_bytes = VideoSize(f.Resolution) }));
            }
            return json;
        }

        private object AudioJson(JsonElement item, bool withFormats)
        {
            var id = item.GetProperty("id").GetInt64();
            var json = new Dictionary<string, object>
            {
                ["id"] = id,
                ["title"] = item.GetProperty("title").GetString(),
                ["thumbnail_url"] = $"{BaseUrl}/files/thumb_{id}.bmp",
                ["preview_url"] = $"{BaseUrl}/files/preview_{id}.mp3",
            };
            if (withFormats)
            {
                json["download_formats"] = AudioFormats.ToDictionary(f => f.Format, f => new { file_size_bytes = f.Size });
            }
            return json;
        }

        private object VideoDownloadLinks(JsonElement item)
        {
            Interlocked.Increment(ref _downloadRequests);
            var id = item.GetProperty("id").GetInt64();
            return VideoFormats.GroupBy(f => f.Format).ToDictionary(g => g.Key,
                g => g.ToDictionary(f => $"_{f.Resolution}p", f => $"{BaseUrl}/files/video_{id}_{f.Resolution}.{f.Format.ToLowerInvariant()}"));
        }

        private object AudioDownloadLinks(JsonElement item)
        {
            Interlocked.Increment(ref _downloadRequests);
            var id = item.GetProperty("id").GetInt64();
            return AudioFormats.ToDictionary(f => f.Format, f => $"{BaseUrl}/files/audio_{id}.{f.Format.ToLowerInvariant()}");
        }

        /// <summary>
        /// Announced sizes depend only on the resolution and are the same for every clip: 1080p
        /// gives 1080 * 100 = 108000 bytes. Real clips differ in size.
        /// </summary>
        private static long VideoSize(int resolution) => resolution * 100L;

        private static bool TryFind(List<JsonElement> items, string id, out JsonElement item)
        {
            item = items.FirstOrDefault(i => i.GetProperty("id").GetInt64().ToString() == id);
            return item.ValueKind != JsonValueKind.Undefined;
        }

        /// <summary>
        /// Names: video_{id}_{resolution}.{ext}, audio_{id}.{ext}, preview_{id}[_{size}].{ext} and
        /// thumb_{id}.bmp.
        /// </summary>
        private void ServeFile(HttpListenerResponse response, string name)
        {
            var parts = Path.GetFileNameWithoutExtension(name).Split('_');
            var extension = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
            byte[] content;
            if (parts[0] == "thumb")
                content = MakeBitmap(16, 9);
            else if (parts[0] == "video" && parts.Length == 3 && int.TryParse(parts[2], out var resolution))
                content = MakeContent(VideoSize(resolution));
            else if (parts[0] == "audio" && AudioFormats.Any(f => f.Format == extension))
                content = MakeContent(AudioFormats.First(f => f.Format == extension).Size);
            else if (parts[0] == "preview")
                content = MakeContent(20000);
            else
            {
                WriteJson(response, 404, new { success = false, message = "No such file" });
                return;
            }

            response.StatusCode = 200;
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.Close();
        }

        /// <summary>
        /// Downloads and previews are filler bytes that count from 0 to 250 and repeat, in the
        /// announced length. They are not the playable media the real service returns.
        /// </summary>
        private static byte[] MakeContent(long size)
        {
            var content = new byte[size];
            for (long i = 0; i < size; i++)
                content[i] = (byte)(i % 251);
            return content;
        }

        /// <summary>
        /// A 24-bit bitmap in one colour.
        /// </summary>
        private static byte[] MakeBitmap(int width, int height)
        {
            // Every thumbnail is this same 16 by 9 single-colour bitmap, whatever the id, where
            // the real service gives an image of the item.
            int stride = (width * 3 + 3) & ~3;
            int size = 54 + stride * height;
            var bmp = new byte[size];
            var writer = new BinaryWriter(new MemoryStream(bmp));
            writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(size); writer.Write(0); writer.Write(54);
            writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
            writer.Write(0); writer.Write(stride * height); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
            for (int i = 54; i < size; i += 3)
            {
                if (i + 2 < size) { bmp[i] = 0x40; bmp[i + 1] = 0xA0; bmp[i + 2] = 0x30; }
            }
            return bmp;
        }

        private static void WriteJson(HttpListenerResponse response, int status, object body)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
