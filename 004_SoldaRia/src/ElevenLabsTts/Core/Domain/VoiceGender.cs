/*
 * Voice gender categories, with Unknown as a third value.
 */
namespace ElevenLabsTts.Core.Domain;

public enum VoiceGender
{
    Male,
    Female,
    Unknown
}
