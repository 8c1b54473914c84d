/*
 * Checks language codes against a fixed set and downloads per-language alignment model files into
 * a folder. DownloadLanguage trims and lowercases the code, skips blank or unsupported input, then
 * fetches four files in turn from a per-language URL. Errors are caught and ignored per file and
 * overall, so one failed file does not stop the rest and the caller gets no result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;

namespace SoldaRia.Utilities;

public static class Wav2Vec2Languages
{
    private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "ar", "de", "el", "en", "es", "fr", "hi", "it", "ja", "ko", "nl", "pl", "pt", "ru", "th", "zh"
    };
    public static bool IsLanguageSupported(string languageCode)
    {
        // Trimming lets " EN " match "en"; null or blank input returns false before the set lookup
        // runs.
        return !string.IsNullOrWhiteSpace(languageCode) && SupportedLanguages.Contains(languageCode.Trim().ToLowerInvariant());
    }
    public static void DownloadLanguage(string language, string wav2Vec2ModelPath)
    {
        if (string.IsNullOrWhiteSpace(language))
            return;
        if (string.IsNullOrWhiteSpace(wav2Vec2ModelPath))
            return;
        string lower = language.Trim().ToLowerInvariant();
        if (!IsLanguageSupported(lower))
            return;
        try
        {
            Directory.CreateDirectory(wav2Vec2ModelPath);
            string baseUrl = $"https://huggingface.co/example-org/MultilingualWav2Vec2CTCAlignmentModels/resolve/main/{lower}/";
            var files = new List<string> { "model-int8.onnx", "vocab.json", "LICENSE-2.0.txt", "THIRD_PARTY_NOTICES.txt" };
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(10);
            foreach (var fname in files)
            {
                var url = baseUrl + fname;
                var dest = Path.Combine(wav2Vec2ModelPath, fname);
                try
                {
                    // Blocks the calling thread until the whole file is in memory, then writes it,
                    // replacing any file of that name.
                    var bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    File.WriteAllBytes(dest, bytes);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }
}
