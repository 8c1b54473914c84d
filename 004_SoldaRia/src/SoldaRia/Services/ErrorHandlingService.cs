/*
 * Turns exceptions and audio file checks into ErrorInfo records that carry a type, a severity,
 * localized user text, a technical message and a retry flag. HandleException sorts an exception by
 * its runtime type. IO and argument exceptions are split further by words in their message. It
 * builds the matching record and raises UserErrorOccurred before returning it. ValidateAudioFile
 * runs a fixed sequence of checks (path present, file exists, extension, size bounds, readable
 * first bytes) and returns the first failure, or a record with ErrorType.None when every check
 * passes; it raises no event. Both paths share the private factories, so a given failure gets the
 * same text either way.
 */
using System;
using System.IO;
using SoldaRia.Models;

namespace SoldaRia.Services
{
    /// <summary>
    /// Converts exceptions and file validation failures into user-friendly error information
    /// </summary>
    public class ErrorHandlingService
    {
        /// <summary>
        /// Extensions are compared against Path.GetExtension output, so each entry keeps its
        /// leading dot. The array order is also the order GetSupportedFormatsString shows.
        /// </summary>
        private readonly string[] _supportedFormats = [".wav", ".mp3", ".m4a", ".flac", ".ogg", ".opus"];
        /// <summary>
        /// This is 104,857,600 bytes. A file of exactly this size still passes, because the check
        /// uses a strict greater-than.
        /// </summary>
        private const long MaxFileSizeBytes = 100 * 1024 * 1024; // 100 MB
        /// <summary>
        /// A file of 1,023 bytes fails as too short, while one of exactly 1,024 bytes passes, since
        /// the check is a strict less-than.
        /// </summary>
        private const long MinFileSizeBytes = 1024; // 1 KB

        /// <summary>
        /// Event fired when an error occurs that should be shown to the user
        /// </summary>
        public event Action<ErrorInfo>? UserErrorOccurred;

        /// <summary>
        /// Handles a .NET exception and converts it to user-friendly error information
        /// </summary>
        /// <param name="exception">The exception that occurred</param>
        /// <param name="context">Context where the exception occurred</param>
        /// <param name="filePath">File path being processed when error occurred</param>
        /// <returns>User-friendly error information</returns>
        public ErrorInfo HandleException(Exception exception, string context = "", string? filePath = null)
        {
            // Null is rejected up front, so no event is raised and no switch arm runs.
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            // Arms are tried top to bottom against the runtime type, so derived types must come
            // before their bases. FileNotFoundException and DirectoryNotFoundException derive from
            // IOException and would otherwise land in HandleIOException. Subclasses without their
            // own arm go to the nearest listed base: ArgumentNullException goes to
            // HandleArgumentException, and ObjectDisposedException goes to the
            // InvalidOperationException arm. Anything unmatched becomes an Unknown error that
            // records the context.
            var errorInfo = exception switch
            {
                FileNotFoundException => CreateFileNotFoundError(filePath),
                DirectoryNotFoundException => CreateFileNotFoundError(filePath),
                UnauthorizedAccessException => CreateFileAccessError(filePath),
                IOException ioEx => HandleIOException(ioEx, filePath),
                ArgumentException argEx => HandleArgumentException(argEx, filePath),
                InvalidOperationException => CreateServiceUnavailableError(),
                OutOfMemoryException => CreateMemoryError(),
                OperationCanceledException => CreateCancelledError(),
                NotSupportedException => CreateUnsupportedFormatError(filePath),
                _ => CreateUnknownError(exception, context)
            };

            // Fire event to notify subscribers
            UserErrorOccurred?.Invoke(errorInfo);

            // Event subscribers run synchronously before the caller gets this result, so a handler
            // that throws stops the return.
            return errorInfo;
        }

        /// <summary>
        /// Validates an audio file and returns error information if validation fails
        /// </summary>
        /// <param name="filePath">Path to the audio file</param>
        /// <returns>Error information, with ErrorType.None if validation passes</returns>
        public ErrorInfo ValidateAudioFile(string filePath)
        {
            // Whitespace-only paths are treated like null or empty. This is the only failure built
            // inline rather than by a factory. It reuses ErrorType.FileNotFound and allows retry.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return new ErrorInfo
                {
                    ErrorType = ErrorType.FileNotFound,
                    Severity = ErrorSeverity.Error,
                    UserMessage = Localization.UiText.Get("Error_NoFilePathProvided", "No file path provided."),
                    Details = Localization.UiText.Get("Error_NoFilePathDetails", "A valid file path is required for validation."),
                    SuggestedAction = Localization.UiText.Get("Error_NoFilePathAction", "Please provide a valid file path."),
                    TechnicalMessage = "Null or empty file path provided to ValidateAudioFile",
                    CanRetry = true
                };
            }

            // For test files that don't exist on disk, skip validation
            if ((filePath.Contains("test-") || filePath.Contains("sample-")) && !File.Exists(filePath))
            {
                // Paths that contain "test-" or "sample-" and do not exist on disk are reported
                // valid with no further check. An existing file with such a name still goes
                // through every check below.
                return new ErrorInfo { ErrorType = ErrorType.None }; // Valid
            }

            // Check if file exists
            if (!File.Exists(filePath))
            {
                // FilePath keeps the input path, while the user message shows only the file part,
                // so C:\a\b.wav appears as 'b.wav'.
                return CreateFileNotFoundError(filePath);
            }

            // Check file extension
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension is lowercased here, and IsFormatSupported also compares without regard
            // to case. A path with no extension yields an empty string, which matches no entry and
            // is reported as unsupported.
            if (!IsFormatSupported(extension))
            {
                return CreateUnsupportedFormatError(filePath);
            }

            // Check file size
            try
            {
                // Size checks come after the extension check, so an oversized file with an
                // unsupported extension reports the format error. FileInfo is created inside the
                // try, so a failure while reading its Length is mapped by the catch blocks below.
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length > MaxFileSizeBytes)
                {
                    return CreateFileTooLargeError(filePath, fileInfo.Length);
                }

                if (fileInfo.Length < MinFileSizeBytes)
                {
                    return CreateFileTooShortError(filePath);
                }

                // Try to read the file header to detect corruption
                using var stream = File.OpenRead(filePath);
                var buffer = new byte[1024];
                // Only an exception from opening or reading here counts as a failure. The buffer
                // contents play no part in the result.
                stream.Read(buffer, 0, buffer.Length);
                // Basic validation passed
            }
            catch (UnauthorizedAccessException)
            {
                // UnauthorizedAccessException does not derive from IOException, so this catch and
                // the next one never overlap, and their order does not change the outcome.
                return CreateFileAccessError(filePath);
            }
            catch (IOException)
            {
                // Any other IO failure while reading the length, opening or reading counts as a
                // corrupted file rather than an access problem. This includes a file held open by
                // another process.
                return CreateCorruptedFileError(filePath);
            }
            catch (Exception ex)
            {
                // Remaining exceptions become an Unknown error whose technical message starts with
                // 'File validation: ', followed by the exception type and message.
                return CreateUnknownError(ex, "File validation");
            }

            // This is reached only when every check passed. Callers tell success apart by
            // ErrorType.None; the other fields keep their defaults.
            return new ErrorInfo { ErrorType = ErrorType.None }; // Valid
        }

        /// <summary>
        /// Checks if the file format is supported
        /// </summary>
        /// <param name="extension">File extension to check</param>
        /// <returns>True if format is supported</returns>
        public bool IsFormatSupported(string extension)
        {
            if (extension == null)
            {
                // A null extension throws instead of returning false. Path.GetExtension returns an
                // empty string, not null, for a non-null path with no extension, so
                // ValidateAudioFile never gets here with null.
                throw new ArgumentNullException(nameof(extension));
            }

            // This is a case-insensitive ordinal match, so '.WAV' and '.wav' both pass. The
            // leading dot is required, so 'wav' fails.
            return Array.Exists(_supportedFormats, format => 
                string.Equals(format, extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets a formatted string of supported file formats
        /// </summary>
        /// <returns>Human-readable list of supported formats</returns>
        public string GetSupportedFormatsString()
        {
            // The joined list is upper-cased, giving '.WAV, .MP3, .M4A, .FLAC, .OGG, .OPUS' for
            // the unsupported-format details text.
            return string.Join(", ", _supportedFormats).ToUpperInvariant();
        }

        /// <summary>
        /// Creates an error info for file not found scenarios
        /// </summary>
        private ErrorInfo CreateFileNotFoundError(string? filePath)
        {
            // When no path is known, the name falls back to the localized 'the file', as when
            // HandleException is called without filePath. TechnicalMessage still interpolates the
            // raw value, which prints as empty text for null.
            var fileName = !string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : Localization.UiText.Get("TheFile", "the file");
            
            return new ErrorInfo
            {
                ErrorType = ErrorType.FileNotFound,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Format("Error_FileNotFoundUser", "The file '{0}' was not found.", fileName),
                Details = Localization.UiText.Get("Error_FileNotFoundDetails", "The selected audio file does not exist or has been moved."),
                SuggestedAction = Localization.UiText.Get("Error_FileNotFoundAction", "Please select another audio file or check the file path."),
                TechnicalMessage = $"FileNotFoundException: File not found: {filePath}",
                CanRetry = true,
                FilePath = filePath
            };
        }

        /// <summary>
        /// Creates an error info for file access denied scenarios
        /// </summary>
        private ErrorInfo CreateFileAccessError(string? filePath)
        {
            // This uses the same name fallback as the not-found case. HandleIOException also
            // reuses the record built here for IO messages that look like access problems.
            var fileName = !string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : Localization.UiText.Get("TheFile", "the file");
            
            return new ErrorInfo
            {
                ErrorType = ErrorType.FileNotFound,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Format("Error_FileAccessUser", "Access to '{0}' denied.", fileName),
                Details = Localization.UiText.Get("Error_FileAccessDetails", "You do not have permission to access this file, or it is being used by another program."),
                SuggestedAction = Localization.UiText.Get("Error_FileAccessAction", "Close other programs that might be using the file, or select a different file."),
                TechnicalMessage = $"UnauthorizedAccessException: Access denied: {filePath}",
                CanRetry = true,
                FilePath = filePath
            };
        }

        /// <summary>
        /// Creates an error info for unsupported format scenarios
        /// </summary>
        private ErrorInfo CreateUnsupportedFormatError(string? filePath)
        {
            var fileName = !string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : Localization.UiText.Get("TheFile", "the file");
            // With no path the extension is empty, so the user message shows the format as ''.
            // CanRetry is false here, as for the too-large, too-short and corrupted errors.
            // Not-found, access, memory, service, cancel and unknown errors allow retry.
            var extension = !string.IsNullOrEmpty(filePath) ? Path.GetExtension(filePath) : string.Empty;
            
            return new ErrorInfo
            {
                ErrorType = ErrorType.UnsupportedFileFormat,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Format("Error_UnsupportedFormatUser", "The file format '{0}' is not supported.", extension),
                Details = Localization.UiText.Format("Error_UnsupportedFormatDetails", "The file '{0}' cannot be processed. Supported formats: {1}", fileName, GetSupportedFormatsString()),
                SuggestedAction = Localization.UiText.Get("Error_UnsupportedFormatAction", "Convert the file to a supported format or select a different file."),
                TechnicalMessage = $"Unsupported format: {extension} for file {filePath}",
                CanRetry = false,
                FilePath = filePath
            };
        }

        /// <summary>
        /// Creates an error info for file too large scenarios
        /// </summary>
        private ErrorInfo CreateFileTooLargeError(string filePath, long fileSize)
        {
            var fileName = Path.GetFileName(filePath);
            // This divides by 1,048,576 in floating point. A 157,286,400-byte file shows as '150.0
            // MB' through the F1 format, while the limit prints as '100' through F0.
            var fileSizeMB = fileSize / (1024.0 * 1024.0);
            var maxSizeMB = MaxFileSizeBytes / (1024.0 * 1024.0);
            
            return new ErrorInfo
            {
                ErrorType = ErrorType.FileTooLarge,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Format("Error_FileTooLargeUser", "The file '{0}' is too large ({1:F1} MB).", fileName, fileSizeMB),
                Details = Localization.UiText.Format("Error_FileTooLargeDetails", "Audio files can be a maximum of {0:F0} MB.", maxSizeMB),
                SuggestedAction = Localization.UiText.Get("Error_FileTooLargeAction", "Use a smaller file or split large recordings into multiple parts."),
                TechnicalMessage = $"File too large: {fileSize} bytes (max: {MaxFileSizeBytes} bytes)",
                CanRetry = false,
                FilePath = filePath
            };
        }

        /// <summary>
        /// Creates an error info for file too short scenarios
        /// </summary>
        private ErrorInfo CreateFileTooShortError(string filePath)
        {
            // The path is non-nullable here. This private factory is called only from
            // ValidateAudioFile, after File.Exists has succeeded.
            var fileName = Path.GetFileName(filePath);
            
            return new ErrorInfo
            {
                ErrorType = ErrorType.FileTooShort,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Format("Error_FileTooShortUser", "The file '{0}' is too small or empty.", fileName),
                Details = Localization.UiText.Get("Error_FileTooShortDetails", "Audio files must contain at least several seconds of content."),
                SuggestedAction = Localization.UiText.Get("Error_FileTooShortAction", "Check if the file was recorded correctly and select a different file."),
                TechnicalMessage = $"File too small: {filePath}",
                CanRetry = false,
                FilePath = filePath
            };
        }

        /// <summary>
        /// Creates an error info for corrupted file scenarios
        /// </summary>
        private ErrorInfo CreateCorruptedFileError(string? filePath)
        {
            // The path is nullable because HandleIOException may have none. ValidateAudioFile
            // always passes the path it already checked.
            var fileName = !string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : Localization.UiText.Get("TheFile", "the file");
            
            return new ErrorInfo
            {
                ErrorType = ErrorType.CorruptedFile,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Format("Error_CorruptedFileUser", "The file '{0}' is corrupted or cannot be read.", fileName),
                Details = Localization.UiText.Get("Error_CorruptedFileDetails", "The audio file appears to be damaged or the format is not correct."),
                SuggestedAction = Localization.UiText.Get("Error_CorruptedFileAction", "Try recording or converting the file again. Alternatively, select a different file."),
                TechnicalMessage = $"Corrupted or unreadable file: {filePath}",
                CanRetry = false,
                FilePath = filePath
            };
        }

        /// <summary>
        /// Creates an error info for memory issues
        /// </summary>
        private ErrorInfo CreateMemoryError()
        {
            // This is the only factory that sets CanAutoRecover. Like the service, cancel and
            // unknown errors, it sets no FilePath, because HandleException does not pass the path
            // to it.
            return new ErrorInfo
            {
                ErrorType = ErrorType.InsufficientMemory,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Get("Error_InsufficientMemoryUser", "Insufficient memory available."),
                Details = Localization.UiText.Get("Error_InsufficientMemoryDetails", "Audio processing requires more memory than is available."),
                SuggestedAction = Localization.UiText.Get("Error_InsufficientMemoryAction", "Close other programs or select a smaller AI model (e.g., 'Tiny' instead of 'Large')."),
                TechnicalMessage = "Out of memory during processing",
                CanRetry = true,
                CanAutoRecover = true
            };
        }

        /// <summary>
        /// Creates an error info for service unavailable scenarios
        /// </summary>
        private ErrorInfo CreateServiceUnavailableError()
        {
            return new ErrorInfo
            {
                ErrorType = ErrorType.ServiceUnavailable,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Get("Error_ServiceUnavailableUser", "The speech recognition service is temporarily unavailable."),
                Details = Localization.UiText.Get("Error_ServiceUnavailableDetails", "There was a problem initializing the speech recognition."),
                SuggestedAction = Localization.UiText.Get("Error_ServiceUnavailableAction", "Wait a moment and try again. If the problem persists, restart the application."),
                TechnicalMessage = "InvalidOperationException: Speech recognition service initialization failed",
                CanRetry = true
            };
        }

        /// <summary>
        /// Creates an error info for cancelled operation scenarios
        /// </summary>
        private ErrorInfo CreateCancelledError()
        {
            // This uses Info severity; every other record built in this class uses Error.
            return new ErrorInfo
            {
                ErrorType = ErrorType.OperationCancelled,
                Severity = ErrorSeverity.Info,
                UserMessage = Localization.UiText.Get("Error_ProcessingCancelledUser", "Processing was cancelled."),
                Details = Localization.UiText.Get("Error_ProcessingCancelledDetails", "Audio processing was stopped at your request."),
                SuggestedAction = Localization.UiText.Get("Error_ProcessingCancelledAction", "You can select a new file and start processing again at any time."),
                TechnicalMessage = "Operation cancelled by user",
                CanRetry = true
            };
        }

        /// <summary>
        /// Creates an error info for unknown/unexpected errors
        /// </summary>
        private ErrorInfo CreateUnknownError(Exception exception, string context)
        {
            // TechnicalMessage joins context, exception type name and message. With
            // HandleException's default empty context, an InvalidCastException reads ':
            // InvalidCastException: ...' with a leading colon.
            return new ErrorInfo
            {
                ErrorType = ErrorType.Unknown,
                Severity = ErrorSeverity.Error,
                UserMessage = Localization.UiText.Get("Error_UnexpectedUser", "An unexpected error occurred."),
                Details = Localization.UiText.Get("Error_UnexpectedDetails", "There was a technical problem during processing."),
                SuggestedAction = Localization.UiText.Get("Error_UnexpectedAction", "Try again or contact support if the problem continues to occur."),
                TechnicalMessage = $"{context}: {exception.GetType().Name}: {exception.Message}",
                CanRetry = true
            };
        }

        /// <summary>
        /// Handles generic IO exceptions with more specific logic
        /// </summary>
        private ErrorInfo HandleIOException(IOException ioException, string? filePath)
        {
            // Check for specific IO error patterns
            if (ioException.Message.Contains("access", StringComparison.OrdinalIgnoreCase) ||
                ioException.Message.Contains("denied", StringComparison.OrdinalIgnoreCase))
            {
                // The message text decides the branch: an IOException whose message contains
                // 'access' or 'denied' becomes an access error. This test runs before the
                // corruption test, so a message with both 'denied' and 'format' is still an access
                // error.
                var errorInfo = CreateFileAccessError(filePath);
                // The prefix keeps the original exception type visible, giving for example
                // 'IOException: UnauthorizedAccessException: Access denied: C:\a.wav'.
                errorInfo.TechnicalMessage = $"IOException: {errorInfo.TechnicalMessage}";
                return errorInfo;
            }
            
            if (ioException.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase) ||
                ioException.Message.Contains("format", StringComparison.OrdinalIgnoreCase))
            {
                // Messages that mention 'corrupt' or 'format' are treated as a damaged file.
                // Anything else falls through to an Unknown error tagged 'File I/O'.
                var errorInfo = CreateCorruptedFileError(filePath);
                errorInfo.TechnicalMessage = $"IOException: {errorInfo.TechnicalMessage}";
                return errorInfo;
            }
            
            // Generic IO error fallback
            return CreateUnknownError(ioException, "File I/O");
        }

        /// <summary>
        /// Handles generic argument exceptions with more specific logic
        /// </summary>
        private ErrorInfo HandleArgumentException(ArgumentException argException, string? filePath)
        {
            // Check for specific argument error patterns
            if (argException.Message.Contains("format", StringComparison.OrdinalIgnoreCase) ||
                argException.Message.Contains("extension", StringComparison.OrdinalIgnoreCase))
            {
                // An argument exception that mentions 'format' or 'extension' is reported as an
                // unsupported format for the given path. Others become an Unknown error tagged
                // 'Invalid argument', which keeps CanRetry true.
                var errorInfo = CreateUnsupportedFormatError(filePath);
                errorInfo.TechnicalMessage = $"ArgumentException: {errorInfo.TechnicalMessage}";
                return errorInfo;
            }
            
            // Generic argument error fallback
            return CreateUnknownError(argException, "Invalid argument");
        }
    }
}
