/*
 * Writes a synthetic model file with one BinaryWriter in a single forward pass: a magic number and
 * hyperparameters, a float table, the text vocabulary, then each encoder and decoder tensor as a
 * header followed by its values. The helpers nest, with Block calling Attention and Norm, and all
 * append to the same writer, so the file layout is exactly the call order. All random values come
 * from one Random seeded by the caller, so one seed always yields the same weights.
 */
using System.Text;

namespace CalsaVel.Tests.SoldaRia.SpeechToText;

/// <summary>
/// Writes a whisper.cpp ggml model with seeded random weights and the smallest dimensions its loader takes
/// (one layer, state 16, multilingual vocabulary, f16 matrices), so that the real Whisper.net loading and decoding code runs.
/// </summary>
internal static class TinyWhisperModel
{
    /// <summary>
    /// Only the first TextVocabSize ids get token strings; the 1,608 ids from 50257 to 51864 appear
    /// only in the token embedding, which spans VocabSize.
    /// </summary>
    private const int VocabSize = 51865;
    private const int TextVocabSize = 50257;
    private const int AudioContext = 1500;
    private const int TextContext = 64;
    private const int State = 16;
    private const int Heads = 1;
    private const int Layers = 1;
    private const int Mels = 80;
    private const int FftBins = 201;

    public static void Write(string path, int seed = 3)
    {
        var random = new Random(seed);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new BinaryWriter(File.Create(path));

        writer.Write(0x67676d6c);
        // Eleven little-endian ints in the order of this array; the audio and text sides reuse
        // State, Heads and Layers.
        foreach (int value in new[] { VocabSize, AudioContext, State, Heads, Layers, TextContext, State, Heads, Layers, Mels, 1 })
        {
            writer.Write(value);
        }

        writer.Write(Mels);
        writer.Write(FftBins);
        // 80 × 201 = 16,080 floats in [0, 0.01).
        for (int i = 0; i < Mels * FftBins; i++)
        {
            writer.Write((float)(random.NextDouble() * 0.01));
        }

        writer.Write(TextVocabSize);
        for (int i = 0; i < TextVocabSize; i++)
        {
            // Token 0 is the blank " " that the decoder suppresses at the start; the last text token is empty as in Whisper's own vocabulary.
            byte[] word = i == TextVocabSize - 1 ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(i == 0 ? " " : " " + Word(i));
            writer.Write(word.Length);
            writer.Write(word);
        }

        Tensor(writer, random, "encoder.positional_embedding", false, State, AudioContext);
        Tensor(writer, random, "encoder.conv1.weight", true, 3, Mels, State);
        Tensor(writer, random, "encoder.conv1.bias", false, 1, State);
        Tensor(writer, random, "encoder.conv2.weight", true, 3, State, State);
        Tensor(writer, random, "encoder.conv2.bias", false, 1, State);
        Norm(writer, "encoder.ln_post");
        for (int layer = 0; layer < Layers; layer++)
        {
            Block(writer, random, $"encoder.blocks.{layer}", cross: false);
        }

        Tensor(writer, random, "decoder.positional_embedding", false, State, TextContext);
        // The largest tensor: 16 × 51,865 = 829,840 half values, or 1,659,680 bytes.
        Tensor(writer, random, "decoder.token_embedding.weight", true, State, VocabSize);
        Norm(writer, "decoder.ln");
        for (int layer = 0; layer < Layers; layer++)
        {
            Block(writer, random, $"decoder.blocks.{layer}", cross: true);
        }
    }

    /// <summary>
    /// Turns an index into base-26 letters, least significant first: 1 gives "b", 26 gives "ab" and
    /// 27 gives "bb".
    /// </summary>
    private static string Word(int index)
    {
        var builder = new StringBuilder();
        do
        {
            builder.Append((char)('a' + index % 26));
            index /= 26;
        }
        while (index > 0);
        return builder.ToString();
    }

    /// <summary>
    /// An encoder block writes 14 tensors, the MLP norm pair, four MLP tensors and eight for
    /// self-attention; a decoder block adds eight for cross-attention, 22 in all.
    /// </summary>
    private static void Block(BinaryWriter writer, Random random, string prefix, bool cross)
    {
        Norm(writer, prefix + ".mlp_ln");
        Tensor(writer, random, prefix + ".mlp.0.weight", true, State, 4 * State);
        Tensor(writer, random, prefix + ".mlp.0.bias", false, 4 * State);
        Tensor(writer, random, prefix + ".mlp.2.weight", true, 4 * State, State);
        Tensor(writer, random, prefix + ".mlp.2.bias", false, State);
        Attention(writer, random, prefix + ".attn");
        if (cross)
        {
            Attention(writer, random, prefix + ".cross_attn");
        }
    }

    private static void Attention(BinaryWriter writer, Random random, string prefix)
    {
        Norm(writer, prefix + "_ln");
        Tensor(writer, random, prefix + ".query.weight", true, State, State);
        Tensor(writer, random, prefix + ".query.bias", false, State);
        Tensor(writer, random, prefix + ".key.weight", true, State, State);
        // The key projection is written as a weight only, with no bias tensor.
        Tensor(writer, random, prefix + ".value.weight", true, State, State);
        Tensor(writer, random, prefix + ".value.bias", false, State);
        Tensor(writer, random, prefix + ".out.weight", true, State, State);
        Tensor(writer, random, prefix + ".out.bias", false, State);
    }

    /// <summary>
    /// Unit weights and zero biases, drawing nothing from random, so the tensors after a norm get
    /// the same random values however many norms come before.
    /// </summary>
    private static void Norm(BinaryWriter writer, string prefix)
    {
        Header(writer, prefix + ".weight", false, State);
        for (int i = 0; i < State; i++)
        {
            writer.Write(1f);
        }
        Header(writer, prefix + ".bias", false, State);
        for (int i = 0; i < State; i++)
        {
            writer.Write(0f);
        }
    }

    // Dimensions in ggml order (innermost first); matrices as f16 like whisper.cpp's own models, the rest as f32.
    private static void Tensor(BinaryWriter writer, Random random, string name, bool half, params int[] dims)
    {
        Header(writer, name, half, dims);
        // The element count is the product of the dimensions as a long, e.g. 3 × 80 × 16 = 3,840
        // for encoder.conv1.weight.
        long count = dims.Aggregate(1L, (total, dim) => total * dim);
        for (long i = 0; i < count; i++)
        {
            // Values are uniform in [-0.5, 0.5); f16 tensors narrow each value to Half before
            // writing.
            float value = (float)((random.NextDouble() * 2 - 1) * 0.5);
            if (half)
            {
                writer.Write((Half)value);
            }
            else
            {
                writer.Write(value);
            }
        }
    }

    /// <summary>
    /// Writes the dimension count, the name length and a type flag of 1 for f16 or 0 for f32, then
    /// each dimension and the ASCII name; the values follow after it.
    /// </summary>
    private static void Header(BinaryWriter writer, string name, bool half, params int[] dims)
    {
        byte[] nameBytes = Encoding.ASCII.GetBytes(name);
        writer.Write(dims.Length);
        writer.Write(nameBytes.Length);
        writer.Write(half ? 1 : 0);
        foreach (int dim in dims)
        {
            writer.Write(dim);
        }
        writer.Write(nameBytes);
    }
}
