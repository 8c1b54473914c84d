/*
 * Lists the speech engines; OriginalName attributes keep each member's protobuf enum name.
 */
namespace TTS {

  public enum TtsEngineType {
    [global::Google.Protobuf.Reflection.OriginalName("OFFLINE")]
    Offline = 0,
    [global::Google.Protobuf.Reflection.OriginalName("ELEVEN_LABS_ONLINE")]
    ElevenLabsOnline = 1,
  }
}
