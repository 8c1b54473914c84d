// Stand-in for KokoroSharp's tokenizer: espeak-ng (Debian's package, run as a process) turns the
// text into IPA phonemes, and each phoneme symbol maps to its index in the vocabulary below.
using System.Diagnostics;

namespace KokoroSharp.Processing;

public static class Tokenizer
{
    private const string Silent = " ;:,.!?¡¿—…\"«»“”()";
    private const string Vocabulary = Silent
        + "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ"
        + "ɑɐɒæβɔɕçðʤəɚɛɜɟɡɦħɥɨɪʝɭɬɯɰŋɳɲɴøɵɸθœɹɾɻʁɽʂʃʈʧʉʊʋʌɣɤχʎʒʔˈˌːʰʲ↓↑→↗↘ᵻ";

    public static int[] Tokenize(string text, string langCode = "en-us")
    {
        var phonemes = Phonemize(text, langCode);
        return phonemes
            .Select(symbol => char.IsWhiteSpace(symbol) ? ' ' : symbol)
            .Select(symbol => Vocabulary.IndexOf(symbol) + 1)
            .Where(token => token > 0)
            .ToArray();
    }

    internal static bool IsSilent(int token) => token >= 1 && token <= Silent.Length;

    private static string Phonemize(string text, string langCode)
    {
        var startInfo = new ProcessStartInfo("espeak-ng")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        foreach (var argument in new[] { "-q", "--ipa", "-v", langCode, "--stdin" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("espeak-ng did not start.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new InvalidOperationException("espeak-ng is not installed.", exception);
        }

        using (process)
        {
            process.StandardInput.Write(text);
            process.StandardInput.Close();
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"espeak-ng failed: {errors.Result}");
            }

            return output.Trim();
        }
    }
}
