/*
 * Exception outside the API hierarchy that keeps the raw message as DiagnosticMessage, while
 * Message and UserMessage prefer userMessage when it is supplied.
 */
namespace ElevenLabsTts.Core.Exceptions;

public sealed class ElevenLabsPersistenceException : Exception
{
    public ElevenLabsPersistenceException(
        string message,
        Exception? innerException = null,
        string? userMessage = null)
        : base(userMessage ?? message, innerException)
    {
        DiagnosticMessage = message;
        UserMessage = userMessage ?? message;
    }

    public string DiagnosticMessage { get; }

    public string UserMessage { get; }
}
