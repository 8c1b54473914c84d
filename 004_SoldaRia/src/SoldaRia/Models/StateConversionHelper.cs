namespace SoldaRia.Models;

/// <summary>
/// Converter utility to bridge between legacy state models and UnifiedOperationState
/// Provides seamless conversion methods for backward compatibility during transition
/// </summary>
public static class StateConversionHelper
{
    /// <summary>
    /// Converts ApplicationState to UnifiedOperationState
    /// Handles all current ApplicationState enum values
    /// </summary>
    /// <param name="applicationState">The ApplicationState to convert</param>
    /// <returns>Corresponding UnifiedOperationState</returns>
    public static UnifiedOperationState ToUnifiedState(this ApplicationState applicationState)
    {
        return applicationState switch
        {
            ApplicationState.Default => UnifiedOperationState.Ready,
            ApplicationState.Ready => UnifiedOperationState.Ready,
            ApplicationState.FileLoaded => UnifiedOperationState.FileLoaded,
            ApplicationState.Processing => UnifiedOperationState.Processing,
            ApplicationState.Finished => UnifiedOperationState.Complete,
            ApplicationState.Error => UnifiedOperationState.Error,
            ApplicationState.Translating => UnifiedOperationState.Translating,
            ApplicationState.TranslationFinished => UnifiedOperationState.Complete,
            ApplicationState.ShowAll => UnifiedOperationState.ShowAll,
            _ => UnifiedOperationState.Ready // Default fallback
        };
    }

    /// <summary>
    /// Converts UnifiedOperationState back to ApplicationState for backward compatibility
    /// </summary>
    /// <param name="unifiedState">The UnifiedOperationState to convert</param>
    /// <param name="operationType">The current operation type for context</param>
    /// <returns>Corresponding ApplicationState</returns>
    public static ApplicationState ToApplicationState(this UnifiedOperationState unifiedState, OperationType operationType = OperationType.None)
    {
        return unifiedState switch
        {
            UnifiedOperationState.Ready => ApplicationState.Ready,
            UnifiedOperationState.FileLoaded => ApplicationState.FileLoaded,
            UnifiedOperationState.Processing => ApplicationState.Processing,
            UnifiedOperationState.Complete => operationType == OperationType.Translation ? ApplicationState.TranslationFinished : ApplicationState.Finished,
            UnifiedOperationState.Error => ApplicationState.Error,
            UnifiedOperationState.Translating => ApplicationState.Translating,
            UnifiedOperationState.Cancelled => ApplicationState.Error, // Map cancelled to error for compatibility
            UnifiedOperationState.ShowAll => ApplicationState.ShowAll,
            _ => ApplicationState.Ready // Default fallback
        };
    }

    /// <summary>
    /// Converts TextToSpeechState to UnifiedOperationState
    /// Handles all current TextToSpeechState enum values
    /// </summary>
    /// <param name="ttsState">The TextToSpeechState to convert</param>
    /// <returns>Corresponding UnifiedOperationState</returns>
    public static UnifiedOperationState ToUnifiedState(this TextToSpeechState ttsState)
    {
        return ttsState switch
        {
            TextToSpeechState.Ready => UnifiedOperationState.Ready,
            TextToSpeechState.Validating => UnifiedOperationState.Validating,
            TextToSpeechState.Initializing => UnifiedOperationState.Initializing,
            TextToSpeechState.Processing => UnifiedOperationState.Processing,
            TextToSpeechState.Complete => UnifiedOperationState.Complete,
            TextToSpeechState.Error => UnifiedOperationState.Error,
            TextToSpeechState.Cancelled => UnifiedOperationState.Cancelled,
            _ => UnifiedOperationState.Ready // Default fallback
        };
    }

    /// <summary>
    /// Converts UnifiedOperationState back to TextToSpeechState for TTS operations
    /// </summary>
    /// <param name="unifiedState">The UnifiedOperationState to convert</param>
    /// <returns>Corresponding TextToSpeechState</returns>
    public static TextToSpeechState ToTextToSpeechState(this UnifiedOperationState unifiedState)
    {
        return unifiedState switch
        {
            UnifiedOperationState.Ready => TextToSpeechState.Ready,
            UnifiedOperationState.Validating => TextToSpeechState.Validating,
            UnifiedOperationState.Initializing => TextToSpeechState.Initializing,
            UnifiedOperationState.Processing => TextToSpeechState.Processing,
            UnifiedOperationState.Complete => TextToSpeechState.Complete,
            UnifiedOperationState.Error => TextToSpeechState.Error,
            UnifiedOperationState.Cancelled => TextToSpeechState.Cancelled,
            UnifiedOperationState.Translating => TextToSpeechState.Processing, // Map translating to processing for TTS
            _ => TextToSpeechState.Ready // Default fallback
        };
    }

    /// <summary>
    /// Enhanced ProcessingStatus conversion with full backward compatibility
    /// Extends existing ProcessingStatus.ToUnifiedStatus() method
    /// </summary>
    /// <param name="processingStatus">The ProcessingStatus to convert</param>
    /// <param name="operationType">Optional operation type override (defaults to SpeechToText)</param>
    /// <returns>Corresponding UnifiedOperationStatus</returns>
    public static UnifiedOperationStatus ToUnifiedStatus(this ProcessingStatus processingStatus, OperationType operationType = OperationType.SpeechToText)
    {
        UnifiedOperationStatus unifiedStatus = new()
        {
            OperationType = operationType,
            ProgressPercentage = processingStatus.ProgressPercentage,
            StatusText = processingStatus.StatusText,
            FileName = processingStatus.FileName,
            
            // STT-specific properties
            DetectedLanguage = processingStatus.DetectedLanguage,
            OriginalText = processingStatus.TranscribedText,
            TranslatedText = processingStatus.TranslatedText,
            
            // Error handling
            HasError = processingStatus.HasError,
            ErrorMessage = processingStatus.ErrorMessage,
            
            // Feature flags
            CanTranslate = processingStatus.CanTranslate
        };

        // Determine unified state based on processing status flags
        if (processingStatus.HasError)
        {
            unifiedStatus.State = UnifiedOperationState.Error;
        }
        else if (processingStatus.IsTranslating)
        {
            unifiedStatus.State = UnifiedOperationState.Translating;
        }
        else if (processingStatus.IsComplete)
        {
            unifiedStatus.State = UnifiedOperationState.Complete;
        }
        else if (processingStatus.ProgressPercentage > 0)
        {
            unifiedStatus.State = UnifiedOperationState.Processing;
        }
        else
        {
            unifiedStatus.State = UnifiedOperationState.Ready;
        }

        return unifiedStatus;
    }

    /// <summary>
    /// Converts UnifiedOperationStatus back to ProcessingStatus for backward compatibility
    /// </summary>
    /// <param name="unifiedStatus">The UnifiedOperationStatus to convert</param>
    /// <returns>Corresponding ProcessingStatus</returns>
    public static ProcessingStatus ToProcessingStatus(this UnifiedOperationStatus unifiedStatus)
    {
        return new ProcessingStatus
        {
            FileName = unifiedStatus.FileName,
            ProgressPercentage = unifiedStatus.ProgressPercentage,
            StatusText = unifiedStatus.GetFormattedStatusText(),
            IsComplete = unifiedStatus.IsComplete,
            HasError = unifiedStatus.HasError,
            ErrorMessage = unifiedStatus.ErrorMessage,
            TranscribedText = unifiedStatus.OriginalText,
            DetectedLanguage = unifiedStatus.DetectedLanguage,
            CanTranslate = unifiedStatus.CanTranslate,
            TranslatedText = unifiedStatus.TranslatedText,
            IsTranslating = unifiedStatus.State == UnifiedOperationState.Translating
        };
    }

    /// <summary>
    /// Creates a UnifiedOperationStatus from various input types with proper context
    /// </summary>
    /// <param name="state">The unified operation state</param>
    /// <param name="fileName">The filename involved in the operation</param>
    /// <param name="progressPercentage">The progress percentage</param>
    /// <returns>UnifiedOperationStatus instance</returns>
    public static UnifiedOperationStatus CreateSpeechToTextStatus(UnifiedOperationState state, string fileName = "", int progressPercentage = 0)
    {
        return new UnifiedOperationStatus
        {
            State = state,
            OperationType = OperationType.SpeechToText,
            FileName = fileName,
            ProgressPercentage = progressPercentage
        };
    }

    /// <summary>
    /// Creates a UnifiedOperationStatus for TextToSpeech operations
    /// </summary>
    /// <param name="state">The unified operation state</param>
    /// <param name="progressPercentage">The progress percentage</param>
    /// <returns>UnifiedOperationStatus instance</returns>
    public static UnifiedOperationStatus CreateTextToSpeechStatus(UnifiedOperationState state, int progressPercentage = 0)
    {
        return new UnifiedOperationStatus
        {
            State = state,
            OperationType = OperationType.TextToSpeech,
            ProgressPercentage = progressPercentage
        };
    }

    /// <summary>
    /// Creates a UnifiedOperationStatus for Translation operations
    /// </summary>
    /// <param name="state">The unified operation state</param>
    /// <param name="originalText">The original text to translate</param>
    /// <param name="progressPercentage">The progress percentage</param>
    /// <returns>UnifiedOperationStatus instance</returns>
    public static UnifiedOperationStatus CreateTranslationStatus(UnifiedOperationState state, string originalText = "", int progressPercentage = 0)
    {
        return new UnifiedOperationStatus
        {
            State = state,
            OperationType = OperationType.Translation,
            OriginalText = originalText,
            ProgressPercentage = progressPercentage
        };
    }

    /// <summary>
    /// Creates a UnifiedOperationStatus for error conditions
    /// </summary>
    /// <param name="errorMessage">The error message</param>
    /// <param name="errorType">The error type for intelligent handling</param>
    /// <param name="operationType">The operation type when error occurred</param>
    /// <returns>UnifiedOperationStatus instance</returns>
    public static UnifiedOperationStatus CreateErrorStatus(string errorMessage, ErrorType errorType = ErrorType.Unknown, OperationType operationType = OperationType.None)
    {
        return new UnifiedOperationStatus
        {
            State = UnifiedOperationState.Error,
            OperationType = operationType,
            HasError = true,
            ErrorMessage = errorMessage,
            ErrorType = errorType,
            CanRetry = errorType != ErrorType.UnsupportedFileFormat && errorType != ErrorType.CorruptedFile
        };
    }
}
