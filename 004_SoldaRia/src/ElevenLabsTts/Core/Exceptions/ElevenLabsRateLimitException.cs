/*
 * Rate-limit subtype of ElevenLabsApiException that adds an optional RetryAfter delay; its status
 * code defaults to 429 Too Many Requests unless the caller passes another value, including null.
 */
using System.Net;

namespace ElevenLabsTts.Core.Exceptions;

public sealed class ElevenLabsRateLimitException(
    string message,
    TimeSpan? retryAfter = null,
    HttpStatusCode? statusCode = HttpStatusCode.TooManyRequests,
    string? errorCode = null,
    string? responseBody = null,
    Exception? innerException = null,
    string? userMessage = null,
    string? providerMessage = null)
    : ElevenLabsApiException(message, statusCode, errorCode, responseBody, innerException, userMessage, providerMessage)
{
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
