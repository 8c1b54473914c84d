/*
 * Mutable settings class with a single stability value, left null unless assigned.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed class DialogueSettings
{
    public double? Stability { get; set; }
}
