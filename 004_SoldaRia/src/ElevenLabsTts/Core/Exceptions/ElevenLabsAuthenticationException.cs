/*
 * Authentication-specific subtype of ElevenLabsApiException that adds no members and forwards
 * every argument unchanged, so callers can catch it on its own.
 */
using System.Net;

namespace ElevenLabsTts.Core.Exceptions;

public sealed class ElevenLabsAuthenticationException(
    string message,
    HttpStatusCode? statusCode = null,
    string? errorCode = null,
    string? responseBody = null,
    Exception? innerException = null,
    string? userMessage = null,
    string? providerMessage = null)
    : ElevenLabsApiException(message, statusCode, errorCode, responseBody, innerException, userMessage, providerMessage);
