namespace SoldaRia.Models;

/// <summary>
/// Error types for categorized error handling
/// </summary>
public enum ErrorType
{
    /// <summary>No error</summary>
    None = 0,
        
    /// <summary>Unsupported file format</summary>
    UnsupportedFileFormat = 1,
        
    /// <summary>File not found</summary>
    FileNotFound = 2,
        
    /// <summary>Corrupted or invalid file</summary>
    CorruptedFile = 3,
        
    /// <summary>File too large</summary>
    FileTooLarge = 4,
        
    /// <summary>File too short (&lt;1 second)</summary>
    FileTooShort = 5,
        
    /// <summary>Insufficient memory</summary>
    InsufficientMemory = 6,
        
    /// <summary>Model load error</summary>
    ModelLoadError = 7,
        
    /// <summary>Network error (gRPC)</summary>
    NetworkError = 8,
        
    /// <summary>No speech detected in audio</summary>
    NoSpeechDetected = 9,
        
    /// <summary>Audio quality too low</summary>
    AudioQualityTooLow = 10,
        
    /// <summary>Insufficient disk space</summary>
    InsufficientDiskSpace = 11,
        
    /// <summary>Service unavailable</summary>
    ServiceUnavailable = 12,
        
    /// <summary>Operation cancelled</summary>
    OperationCancelled = 13,
        
    /// <summary>Unknown error</summary>
    Unknown = 14
}
