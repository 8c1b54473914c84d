using NAudio.Wave; // Used for creating the float WAV header
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SoldaRia.Utilities;
public static class AudioWaveWithMarkers
{
    /// <summary>
    /// Writes a standard "IEEE float" WAV file with optional sample accurate markers.
    /// The markers are embedded as a "cue " chunk and a LIST-adtl chunk with one "labl" entry per marker.
    ///
    /// sampleFrameOffset = (timeSeconds * sampleRate). 
    /// 
    /// Example usage:
    /// <code>
    /// int sampleRate = 24000;
    /// int channels = 1;
    /// var markers = new List<WaveMarker>
    /// {
    ///     new WaveMarker(0u, "Hello"),
    ///     new WaveMarker((uint)(0.25 * sampleRate), "World")
    /// };
    ///
    /// var samplesInterleaved = new float[sampleRate * channels]; // one-second of silence, as an example
    /// AudioWaveWithMarkers.SaveFloatWaveWithMarkers("test.wav", samplesInterleaved, sampleRate, channels, markers);
    /// </code>
    /// </summary>
    /// <param name="path">The file path where the WAV file will be saved.</param>
    /// <param name="samplesInterleaved">
    /// An array of floating-point audio samples in interleaved format. 
    /// For mono audio: [sample1, sample2, sample3, ...]
    /// For stereo audio: [L1, R1, L2, R2, L3, R3, ...]
    /// </param>
    /// <param name="sampleRate">The sample rate in Hz (e.g., 44100, 48000, 96000).</param>
    /// <param name="channels">The number of audio channels (e.g., 1 for mono, 2 for stereo).</param>
    /// <param name="markers">
    /// Optional list of cue point markers to embed in the WAV file. 
    /// Set to null or empty list if no markers are needed.
    /// </param>
    public static void SaveFloatWaveWithMarkers(string path, float[] samplesInterleaved, int sampleRate, int channels, List<WaveMarker> markers)
    {

        // Create an IEEE FLOAT WAV header
        var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

        using (var writer = new WaveFileWriter(path, waveFormat))
        {
            // Write the float samples
            writer.WriteSamples(samplesInterleaved, 0, samplesInterleaved.Length);
        }

        // If no markers needed, we're done
        if (markers == null || markers.Count == 0) return;

        // Now append the markers by reopening the file with FileStream
        // This avoids issues with WaveFileWriter's internal position management
        using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // Seek to the end of the file
            fileStream.Seek(0, SeekOrigin.End);

            uint fileSize;
            using (var binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true))
            {
                WriteCueChunk(binaryWriter, markers);
                WriteListAdtlChunk(binaryWriter, markers);
            }

            // Update the RIFF chunk size (at file position 4)
            fileSize = (uint)(fileStream.Length - 8);
            fileStream.Seek(4, SeekOrigin.Begin);

            using (var binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true))
            {
                binaryWriter.Write(fileSize);
            }
        }
    }

    /// <summary>
    /// Adds cue and marker chunks to an existing WAV file by modifying it in place.
    /// The file must already contain valid WAV data (created with WaveFileWriter or similar).
    /// </summary>
    /// <param name="inputPath">Path to the existing WAV file</param>
    /// <param name="markers">List of cue point markers to add to the file</param>
    /// <returns>True if markers were successfully added, false otherwise</returns>
    /// <exception cref="ArgumentException">Thrown when inputPath is null or empty</exception>
    /// <exception cref="FileNotFoundException">Thrown when the input file doesn't exist</exception>
    public static bool AddMarkersToExistingWave(string inputPath, List<WaveMarker> markers)
    {
        if (string.IsNullOrEmpty(inputPath))
            throw new ArgumentException("inputPath must not be null or empty.", nameof(inputPath));
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("Input WAV file not found.", inputPath);

        // If no markers needed, we're done
        if (markers == null || markers.Count == 0) return true;

        try
        {
            // Open the file with FileStream to append the markers
            using (var fileStream = new FileStream(inputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // Seek to the end of the file
                fileStream.Seek(0, SeekOrigin.End);

                // Write the markers to the end of the file
                uint fileSize;
                using (var binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true))
                {
                    WriteCueChunk(binaryWriter, markers);
                    WriteListAdtlChunk(binaryWriter, markers);
                }

                // Update the RIFF chunk size (at file position 4)
                fileSize = (uint)(fileStream.Length - 8);
                fileStream.Seek(4, SeekOrigin.Begin);

                using (var binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true))
                {
                    binaryWriter.Write(fileSize);
                }
            }
            return true;
        }
        catch (IOException)
        {
            return false; // Return false on IO errors
        }
        catch (UnauthorizedAccessException)
        {
            return false; // Return false on access errors
        }
    }

    /// <summary>
    /// Adds cue and marker chunks to an existing WAV file and saves it to a new path.
    /// This method copies the input file and then adds markers to the copy, leaving the original file unchanged.
    /// </summary>
    /// <param name="inputPath">Path to the existing WAV file</param>
    /// <param name="outputPath">Path where the modified WAV file will be saved</param>
    /// <param name="markers">List of cue point markers to add to the file</param>
    /// <returns>True if markers were successfully added, false otherwise</returns>
    /// <exception cref="ArgumentException">Thrown when inputPath or outputPath is null or empty</exception>
    /// <exception cref="FileNotFoundException">Thrown when the input file doesn't exist</exception>
    public static bool AddMarkersToWaveWithOutput(string inputPath, string outputPath, List<WaveMarker> markers)
    {
        if (string.IsNullOrEmpty(inputPath))
            throw new ArgumentException("inputPath must not be null or empty.", nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath))
            throw new ArgumentException("outputPath must not be null or empty.", nameof(outputPath));
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("Input WAV file not found.", inputPath);

        try
        {
            // First, copy the input file to the output location
            File.Copy(inputPath, outputPath, overwrite: true);

            // If no markers needed, we're done
            if (markers == null || markers.Count == 0) return true;

            // Open the copied file to add the markers
            using (var fileStream = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // Seek to the end of the file
                fileStream.Seek(0, SeekOrigin.End);

                // Write the markers to the end of the file
                uint fileSize;
                using (var binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true))
                {
                    WriteCueChunk(binaryWriter, markers);
                    WriteListAdtlChunk(binaryWriter, markers);
                }

                // Update the RIFF chunk size (at file position 4)
                fileSize = (uint)(fileStream.Length - 8);
                fileStream.Seek(4, SeekOrigin.Begin);

                using (var binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true))
                {
                    binaryWriter.Write(fileSize);
                }
            }
            return true;
        }
        catch (IOException)
        {
            return false; // Return false on IO errors
        }
        catch (UnauthorizedAccessException)
        {
            return false; // Return false on access errors
        }
    }

    static void WriteCueChunk(BinaryWriter binaryWriter, List<WaveMarker> markers)
    {
        int markerCount = markers.Count;

        // "cue " chunk (FourCC + 4-byte size)
        WriteFourCharacters(binaryWriter, "cue ");

        // --- Cue chunk size ---
        // 4 (for number of cues) + (24 bytes per cue) = 4 + (24 * markerCount)
        uint cueChunkSize = (uint)(4 + (24 * markerCount));
        binaryWriter.Write(cueChunkSize);

        // Number of cue points
        binaryWriter.Write((uint)markerCount);

        // Write each cue entry
        for (int i = 0; i < markerCount; i++)
        {
            var marker = markers[i];

            // dwIdentifier (4 bytes)
            uint identifier = (uint)(i + 1);
            binaryWriter.Write(identifier);

            // dwPosition (4 bytes) – typically 0
            binaryWriter.Write(0u);

            // FourCC "data" (4 bytes)
            WriteFourCharacters(binaryWriter, "data");

            // dwChunkStart (4 bytes), dwBlockStart (4 bytes) – typically 0
            binaryWriter.Write(0u);
            binaryWriter.Write(0u);

            // dwSampleOffset (4 bytes)
            binaryWriter.Write((uint)marker.SampleFrameOffset);
        }

    }

    static void WriteListAdtlChunk(BinaryWriter binaryWriter, List<WaveMarker> markers)
    {
        int markerCount = markers.Count;

        // LIST chunk (FourCC + 4-byte size)
        // We must first compute the total size of this LIST chunk ("adtl" data + all sub-chunks)
        // because the LIST chunk structure requires the size to be known in the header.

        // Approximately: 'adtl' + sum of (each label sub-chunk: FourCC + 4-byte size + data + pad)
        // Let’s compute precisely.

        // Start with 4 for 'adtl'
        int listDataSize = 4;

        var encoding = Encoding.ASCII; // Typically Windows uses ASCII/ANSI for these strings
        for (int i = 0; i < markerCount; i++)
        {
            byte[] labelBytes = encoding.GetBytes(markers[i].Label ?? "");
            int labelLenWithNull = labelBytes.Length + 1; // for the trailing null
            // Pad to even length
            if ((labelLenWithNull % 2) != 0) labelLenWithNull++;

            // The labl chunk is: FourCC(4) + chunkSize(4) + labelLenWithNull
            int labelChunkSize = 4 + labelLenWithNull; // 4-byte ID "labl" + chunkSize32 + text
            int roundedTotal = 8 + labelChunkSize;     // 8 = size of "labl"+size (the chunk header itself)
                                                       // plus labelChunkSize for the chunk body
            listDataSize += roundedTotal;
        }

        // Now we have the size of the LIST chunk “data” portion:
        // i.e. 4 for 'adtl' + the sum of all label subchunks
        // The total LIST chunk size *in the header* is that sum. 
        // Because the chunk header itself is "LIST" + (4-byte size).

        // Write LIST chunk
        WriteFourCharacters(binaryWriter, "LIST");
        // The LIST chunk size = listDataSize
        binaryWriter.Write((uint)listDataSize);
        // Then the FourCC "adtl"
        WriteFourCharacters(binaryWriter, "adtl");

        // Write each labl child
        for (int i = 0; i < markerCount; i++)
        {
            var marker = markers[i];

            // We'll use a 'dwName' that matches the 'dwIdentifier' from 'cue ' chunk
            uint name = (uint)(i + 1);

            byte[] labelBytes = encoding.GetBytes(marker.Label ?? "");
            int labelLenWithNull = labelBytes.Length + 1; // +1 for trailing 0

            bool isOddLength = (labelLenWithNull % 2) != 0;
            if (isOddLength) labelLenWithNull++;

            // The labl chunk itself: "labl"(4) + chunkSize(4) + dwName(4) + text + pad
            int labelChunkSize = 4 /* dwName */ + labelLenWithNull;

            // Write labl
            WriteFourCharacters(binaryWriter, "labl");
            binaryWriter.Write((uint)labelChunkSize);
            binaryWriter.Write(name);
            binaryWriter.Write(labelBytes);
            // trailing null
            binaryWriter.Write((byte)0);
            // optional padding
            if (isOddLength)
                binaryWriter.Write((byte)0);
        }
    }

    static void WriteFourCharacters(BinaryWriter binaryWriter, string fourCharacters)
    {
        if (fourCharacters.Length != 4)
            throw new ArgumentException("FourCC must be exactly 4 characters long.");

        // WAV uses ASCII for FourCC
        byte[] bytes = Encoding.ASCII.GetBytes(fourCharacters);
        binaryWriter.Write(bytes);
    }
}
