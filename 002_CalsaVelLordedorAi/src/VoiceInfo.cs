/*
 * Holds one voice choice; Id is what TtsCmd sends to the service as VoiceId.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.Ai;

/// <summary>
/// Voice information model
/// </summary>
internal class VoiceInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
}
