/*
 * Carries the elapsed time, total time and percentage that TtsCmd's playback timer reports on each
 * tick.
 */
using System;

namespace CalsaVel.Lordedor.Ai;

/// <summary>
/// Event args for playback progress updates
/// </summary>
public class PlaybackProgressEventArgs : EventArgs
{
    public double CurrentSeconds { get; set; }
    public double TotalSeconds { get; set; }
    public double ProgressPercent { get; set; }  // 0-100
}
