namespace SoldaRia.Models;

[Obsolete("Use UnifiedOperationState and UnifiedOperationStatus instead. This will be removed in a future version.")]
public enum ApplicationState
{
    Default,
    Ready,
    FileLoaded,
    Processing,
    /// <summary>
    /// Legacy state for history playback/Activity view.
    /// </summary>
    Finished,
    /// <summary>
    /// Processing completed successfully.
    /// </summary>
    Complete = Finished,
    Error,
    Translating,
    TranslationFinished,
    ShowAll
}
