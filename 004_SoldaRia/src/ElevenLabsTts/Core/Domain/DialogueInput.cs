/*
 * Immutable record holding one piece of dialogue text and its voice id.
 */
namespace ElevenLabsTts.Core.Domain;

public sealed record DialogueInput(string Text, string VoiceId);
