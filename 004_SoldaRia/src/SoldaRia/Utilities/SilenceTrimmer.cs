/*
 * Shortens over-long pauses in a float sample buffer and returns a new array rather than the input
 * itself. Trim splits the signal into overlapping frames and marks a frame silent when both its
 * RMS level and its peak are below the configured thresholds. It then joins consecutive silent
 * frames into sample regions and merges regions separated by small gaps. Each region within the
 * length limits gets a cut span that leaves the target pause length, with its ends moved toward
 * zero crossings, and the spans are spliced out with zeros inserted where needed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldaRia.Utilities;

public sealed class SilenceTrimmer
{
    private readonly SilenceTrimmerOptions _options;

    public SilenceTrimmer(SilenceTrimmerOptions? options = null)
    {
        // Validation runs once here, so every later Trim call relies on these settings being
        // consistent.
        _options = options ?? new SilenceTrimmerOptions();
        _options.Validate();
    }

    public float[] Trim(float[] samples)
    {
        if (samples == null) throw new ArgumentNullException(nameof(samples));
        if (samples.Length == 0) return Array.Empty<float>();
        // Each early return yields a copy, so the caller never gets back its own array.
        if (samples.Length < 4) return (float[])samples.Clone();

        var frameSize = Math.Max(16, MillisecondsToSamples(_options.AnalysisFrameMs, _options.SampleRate));
        var hopSize = Math.Max(8, MillisecondsToSamples(_options.AnalysisHopMs, _options.SampleRate));
        // Without this guard the frame count formula could produce a frame that reads past the end
        // of the array.
        if (frameSize > samples.Length) return (float[])samples.Clone();

        // Converts the dB threshold to amplitude, e.g. -40 dB gives 0.01.
        var silenceThresholdLinear = DbToLinear(_options.SilenceThresholdDb);
        var silentFrames = AnalyzeSilentFramesParallel(
            samples,
            frameSize,
            hopSize,
            silenceThresholdLinear,
            _options.PeakThreshold,
            _options.MaxDegreeOfParallelism);

        var detectedRegions = BuildSilenceRegions(silentFrames, samples.Length, frameSize, hopSize);
        if (detectedRegions.Count == 0) return (float[])samples.Clone();

        var mergedRegions = MergeNearbyRegions(detectedRegions, MillisecondsToSamples(_options.MergeGapMs, _options.SampleRate));
        var trimInstructions = BuildTrimInstructions(samples, mergedRegions);
        if (trimInstructions.Count == 0) return (float[])samples.Clone();

        return ApplyTrimInstructions(samples, trimInstructions);
    }


    private static bool[] AnalyzeSilentFramesParallel(
        float[] samples,
        int frameSize,
        int hopSize,
        float silenceThresholdLinear,
        float peakThreshold,
        int maxDegreeOfParallelism)
    {
        // Only whole frames are analysed: 100 samples with frame 16 and hop 8 give 1 + 84 / 8 = 11
        // frames, ending at sample 96, so samples 96 to 99 are never classified.
        var frameCount = 1 + ((samples.Length - frameSize) / hopSize);
        var silentFrames = new bool[frameCount];
        var parallelOptions = new ParallelOptions();
        // A value of zero or less keeps the library's default scheduling.
        if (maxDegreeOfParallelism > 0) parallelOptions.MaxDegreeOfParallelism = maxDegreeOfParallelism;

        // Each iteration writes only its own slot, so the frames need no locking.
        Parallel.For(0, frameCount, parallelOptions, frameIndex =>
        {
            var start = frameIndex * hopSize;
            var end = start + frameSize;
            double sumSquares = 0d;
            float peak = 0f;

            for (var i = start; i < end; i++)
            {
                var magnitude = Math.Abs(samples[i]);
                sumSquares += magnitude * magnitude;
                if (magnitude > peak) peak = magnitude;
            }

            var rms = (float)Math.Sqrt(sumSquares / frameSize);
            // A frame counts as silent only if both the average level and the single loudest
            // sample stay under their limits.
            silentFrames[frameIndex] = rms < silenceThresholdLinear && peak < peakThreshold;
        });

        return silentFrames;
    }

    private static List<SampleRegion> BuildSilenceRegions(bool[] silentFrames, int sampleCount, int frameSize, int hopSize)
    {
        var result = new List<SampleRegion>();
        var index = 0;

        while (index < silentFrames.Length)
        {
            if (!silentFrames[index]) { index++; continue; }

            var startFrame = index;
            while (index < silentFrames.Length && silentFrames[index]) index++;
            var endFrameExclusive = index;

            // Frames overlap, so a run reaches from the first silent frame's start to the last
            // silent frame's end.
            var startSample = startFrame * hopSize;
            var endSample = Math.Min(sampleCount, ((endFrameExclusive - 1) * hopSize) + frameSize);
            if (endSample > startSample) result.Add(new SampleRegion(startSample, endSample));
        }

        return result;
    }

    /// <summary>
    /// This relies on the regions being in ascending order, which BuildSilenceRegions produces. A
    /// gap counts as small when it is at most maxGapSamples, including touching regions, and a
    /// merged region also takes in the non-silent samples of the gap.
    /// </summary>
    private static List<SampleRegion> MergeNearbyRegions(List<SampleRegion> regions, int maxGapSamples)
    {
        if (regions.Count <= 1) return regions;

        var merged = new List<SampleRegion>(regions.Count);
        var current = regions[0];

        for (var i = 1; i < regions.Count; i++)
        {
            var next = regions[i];
            if (next.StartSample - current.EndSample <= maxGapSamples)
            {
                current = new SampleRegion(current.StartSample, Math.Max(current.EndSample, next.EndSample));
                continue;
            }

            merged.Add(current);
            current = next;
        }

        merged.Add(current);
        return merged;
    }

    private List<TrimInstruction> BuildTrimInstructions(float[] samples, List<SampleRegion> regions)
    {
        var minSilenceSamples = MillisecondsToSamples(_options.MinSilenceMs, _options.SampleRate);
        var maxSilenceSamples = MillisecondsToSamples(_options.MaxSilenceMs, _options.SampleRate);
        var longPauseBoundarySamples = MillisecondsToSamples(_options.LongPauseBoundaryMs, _options.SampleRate);
        var targetShortPauseSamples = MillisecondsToSamples(_options.TargetShortPauseMs, _options.SampleRate);
        var targetLongPauseSamples = MillisecondsToSamples(_options.TargetLongPauseMs, _options.SampleRate);
        var edgeKeepSamples = MillisecondsToSamples(_options.EdgeKeepMs, _options.SampleRate);
        var zeroSearchSamples = Math.Max(1, MillisecondsToSamples(_options.ZeroCrossSearchMs, _options.SampleRate));
        var result = new List<TrimInstruction>(regions.Count);

        foreach (var region in regions)
        {
            var detectedSilenceSamples = region.Length;
            // Regions too short or too long are left untouched.
            if (detectedSilenceSamples < minSilenceSamples || detectedSilenceSamples > maxSilenceSamples) continue;

            var targetSilenceSamples = detectedSilenceSamples >= longPauseBoundarySamples
                ? targetLongPauseSamples
                : targetShortPauseSamples;

            if (detectedSilenceSamples <= targetSilenceSamples) continue;

            var desiredCutSamples = detectedSilenceSamples - targetSilenceSamples;
            // Each kept edge is limited to a third of the region, so the two edges never take more
            // than two thirds of it.
            var proposedStart = Math.Min(edgeKeepSamples, detectedSilenceSamples / 3);
            var proposedEnd = Math.Min(edgeKeepSamples, detectedSilenceSamples / 3);

            // This is the middle part of the region, between the two kept edges.
            var cutEnd = detectedSilenceSamples - proposedStart - proposedEnd;
            var maxCutSamples = Math.Max(0, targetSilenceSamples - proposedStart - proposedEnd);
            if (cutEnd <= maxCutSamples) continue;

            var cutStart = region.StartSample + proposedStart;
            // Example: region 1000, target 300, edge keep 100. The middle is 800 and maxCut is
            // 100, so the span from start+100 to start+800 (700 samples) is removed, keeping 100 +
            // 200 = 300.
            var cutEndSnapped = cutStart + (cutEnd - maxCutSamples);

            var safeStart = FindNearestZeroCrossing(samples, cutStart, zeroSearchSamples);
            var safeEnd = FindNearestZeroCrossing(samples, cutEndSnapped, zeroSearchSamples);

            // The clamps keep both ends inside the middle area and keep the end from coming before
            // the start, whatever the zero-crossing search returned.
            safeStart = Clamp(safeStart, region.StartSample + proposedStart, region.EndSample - proposedEnd);
            safeEnd = Clamp(safeEnd, safeStart, region.EndSample - proposedEnd);

            // Adds up the silence kept before safeStart and after safeEnd. Zeros are inserted only
            // to raise that total to the target, e.g. 0 in the example above when the cut ends
            // stay put.
            var actualCutSamples = (safeStart - region.StartSample) + (region.EndSample - safeEnd);
            var actualInsertedSilenceSamples = Math.Max(0, targetSilenceSamples - actualCutSamples);

            result.Add(new TrimInstruction(safeStart, safeEnd, actualInsertedSilenceSamples));
        }

        return result;
    }

    private static float[] ApplyTrimInstructions(float[] samples, List<TrimInstruction> instructions)
    {
        // The output is built from left to right, so the spans must be ordered by where they
        // start.
        instructions.Sort((left, right) => left.CutStartSample.CompareTo(right.CutStartSample));

        var totalCutSamples = 0;
        var totalInsertedSilenceSamples = 0;
        foreach (var instruction in instructions)
        {
            totalCutSamples += instruction.CutEndSample - instruction.CutStartSample;
            totalInsertedSilenceSamples += instruction.InsertedSilenceSamples;
        }

        // The length is computed from every instruction. If any are skipped below, the buffer is
        // shortened at the end.
        var outputLength = samples.Length - totalCutSamples + totalInsertedSilenceSamples;
        if (outputLength <= 0) return Array.Empty<float>();

        var output = new float[outputLength];
        var sourceIndex = 0;
        var outputIndex = 0;

        foreach (var instruction in instructions)
        {
            // An instruction that starts inside a span already removed is dropped whole.
            if (instruction.CutStartSample < sourceIndex) continue;

            var copyLength = instruction.CutStartSample - sourceIndex;
            if (copyLength > 0)
            {
                Array.Copy(samples, sourceIndex, output, outputIndex, copyLength);
                outputIndex += copyLength;
            }

            if (instruction.InsertedSilenceSamples > 0)
            {
                // A new array is already zero-filled, but clearing makes the inserted silence
                // explicit.
                Array.Clear(output, outputIndex, instruction.InsertedSilenceSamples);
                outputIndex += instruction.InsertedSilenceSamples;
            }

            sourceIndex = instruction.CutEndSample;
        }

        var remaining = samples.Length - sourceIndex;
        if (remaining > 0)
        {
            Array.Copy(samples, sourceIndex, output, outputIndex, remaining);
            outputIndex += remaining;
        }

        if (outputIndex == output.Length) return output;

        var trimmed = new float[outputIndex];
        Array.Copy(output, trimmed, outputIndex);
        return trimmed;
    }

    /// <summary>
    /// Scans left to right across the window, not outward from the target. At first, any crossing
    /// or any quieter sample replaces the target. After that, only a crossing quieter than the
    /// current best does.
    /// </summary>
    private static int FindNearestZeroCrossing(float[] samples, int targetSampleIndex, int searchRadius)
    {
        if (samples.Length < 3) return Clamp(targetSampleIndex, 0, Math.Max(0, samples.Length - 1));

        // Indices 0 and the last one are excluded so that index - 1 and later reads stay in
        // bounds.
        var normalizedTarget = Clamp(targetSampleIndex, 1, samples.Length - 2);
        var start = Math.Max(1, normalizedTarget - searchRadius);
        var end = Math.Min(samples.Length - 2, normalizedTarget + searchRadius);
        var bestIndex = normalizedTarget;
        var bestDistance = Math.Abs(samples[normalizedTarget]);

        for (var index = start; index <= end; index++)
        {
            var previous = samples[index - 1];
            var current = samples[index];
            // A sample of exactly zero counts as a crossing in either direction.
            var crossesZero = (previous <= 0f && current >= 0f) || (previous >= 0f && current <= 0f);
            var candidateDistance = Math.Abs(current);

            if (crossesZero)
            {
                if (candidateDistance < bestDistance || bestIndex == normalizedTarget)
                {
                    bestIndex = index;
                    bestDistance = candidateDistance;
                }
                continue;
            }

            if (bestIndex == normalizedTarget && candidateDistance < bestDistance)
            {
                bestIndex = index;
                bestDistance = candidateDistance;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// For example, 20 ms at 48000 Hz gives 960 samples.
    /// </summary>
    private static int MillisecondsToSamples(float milliseconds, int sampleRate) =>
        (int)Math.Round(milliseconds * sampleRate / 1000.0);

    private static float DbToLinear(float decibels) =>
        (float)Math.Pow(10.0, decibels / 20.0);

    private static int Clamp(int value, int minimum, int maximum)
    {
        if (value < minimum) return minimum;
        if (value > maximum) return maximum;
        return value;
    }

    /// <summary>
    /// Half-open range: StartSample is included and EndSample is not.
    /// </summary>
    private readonly record struct SampleRegion(int StartSample, int EndSample)
    {
        public int Length => EndSample - StartSample;
    }

    /// <summary>
    /// Source samples from CutStartSample up to CutEndSample are replaced by this many zero
    /// samples.
    /// </summary>
    private readonly record struct TrimInstruction(int CutStartSample, int CutEndSample, int InsertedSilenceSamples);
}
