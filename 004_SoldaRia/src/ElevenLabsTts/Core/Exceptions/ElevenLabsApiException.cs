/*
 * Base exception holding an optional HTTP status, error code, response body and provider message
 * alongside a user-facing message.
 */
using System.Net;

namespace ElevenLabsTts.Core.Exceptions;

public class ElevenLabsApiException(
    string message,
    HttpStatusCode? statusCode = null,
    string? errorCode = null,
    string? responseBody = null,
    Exception? innerException = null,
    string? userMessage = null,
    string? providerMessage = null) : Exception(userMessage ?? message, innerException)
{
    /// <summary>
    /// Both Message and UserMessage use userMessage when it is given, and message otherwise; when
    /// userMessage is supplied, message is not stored anywhere.
    /// </summary>
    public string UserMessage { get; } = userMessage ?? message;

    public string? ProviderMessage { get; } = providerMessage;

    public HttpStatusCode? StatusCode { get; } = statusCode;

    public string? ErrorCode { get; } = errorCode;

    public string? ResponseBody { get; } = responseBody;
}
