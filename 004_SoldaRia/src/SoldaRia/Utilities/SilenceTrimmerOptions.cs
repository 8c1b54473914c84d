using SoldaRia.Models;
using KokoroSharp;
using NAudio.Wave;
using System;

namespace SoldaRia.Utilities;
public sealed class SilenceTrimmerOptions
{
    public int SampleRate { get; init; } = 24000;
    public float AnalysisFrameMs { get; init; } = 5f;
    public float AnalysisHopMs { get; init; } = 2.5f;

    // RMS threshold for silence (dBFS). Lower value removes more aggressively.
    public float SilenceThresholdDb { get; init; } = -42f;

    // Hard peak threshold to avoid cutting low-level consonants that are still speech.
    public float PeakThreshold { get; init; } = 0.02f;

    // Only trim silence runs longer than this value.
    public float MinSilenceMs { get; init; } = 45f;

    // Any silence run longer than this is treated as an intentional long rest.
    public float MaxSilenceMs { get; init; } = 1200f;

    // Silence runs longer than this become candidates for boundary long pauses.
    public float LongPauseBoundaryMs { get; init; } = 180f;

    // Inside-phrase pause target (between words in the same phrase).
    public float TargetShortPauseMs { get; init; } = 20f;

    // Between-phrase pause target (sentence/phrase breaks).
    public float TargetLongPauseMs { get; init; } = 120f;

    // Extra padding around speech edges before clipping invalid silence.
    public float EdgeKeepMs { get; init; } = 8f;

    // Zero-crossing refinement helps avoid audible discontinuities when concatenating across cuts.
    public float ZeroCrossSearchMs { get; init; } = 4f;

    // Merge speech segments when only tiny silence remains between them.
    public float MergeGapMs { get; init; } = 15f;

    public int MaxDegreeOfParallelism { get; init; } = 0;

    public void Validate()
    {
        if (SampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(SampleRate), "SampleRate must be greater than 0.");

        if (AnalysisFrameMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(AnalysisFrameMs), "AnalysisFrameMs must be greater than 0.");

        if (AnalysisHopMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(AnalysisHopMs), "AnalysisHopMs must be greater than 0.");

        if (MinSilenceMs < 0)
            throw new ArgumentOutOfRangeException(nameof(MinSilenceMs), "MinSilenceMs must be >= 0.");

        if (MaxSilenceMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaxSilenceMs), "MaxSilenceMs must be greater than 0.");

        if (MaxSilenceMs < MinSilenceMs)
            throw new ArgumentException("MaxSilenceMs must be greater than or equal to MinSilenceMs.");

        if (LongPauseBoundaryMs < 0)
            throw new ArgumentOutOfRangeException(nameof(LongPauseBoundaryMs), "LongPauseBoundaryMs must be >= 0.");

        if (TargetShortPauseMs < 0)
            throw new ArgumentOutOfRangeException(nameof(TargetShortPauseMs), "TargetShortPauseMs must be >= 0.");

        if (TargetLongPauseMs < 0)
            throw new ArgumentOutOfRangeException(nameof(TargetLongPauseMs), "TargetLongPauseMs must be >= 0.");

        if (EdgeKeepMs < 0)
            throw new ArgumentOutOfRangeException(nameof(EdgeKeepMs), "EdgeKeepMs must be >= 0.");

        if (ZeroCrossSearchMs < 0)
            throw new ArgumentOutOfRangeException(nameof(ZeroCrossSearchMs), "ZeroCrossSearchMs must be >= 0.");

        if (MergeGapMs < 0)
            throw new ArgumentOutOfRangeException(nameof(MergeGapMs), "MergeGapMs must be >= 0.");

        if (PeakThreshold < 0)
            throw new ArgumentOutOfRangeException(nameof(PeakThreshold), "PeakThreshold must be >= 0.");
    }
}
