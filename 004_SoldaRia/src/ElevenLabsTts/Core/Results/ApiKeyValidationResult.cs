using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Results;

/// <summary>
/// Represents the outcome of validating an API key.
/// </summary>
public sealed class ApiKeyValidationResult
{
    private ApiKeyValidationResult(
        bool isValid,
        ElevenLabsUserInfo user,
        string failureReason)
    {
        IsValid = isValid;
        User = user;
        FailureReason = failureReason;
    }

    public bool IsValid { get; }

    /// <summary>
    /// Gets the user info when the key is valid.
    /// </summary>
    public ElevenLabsUserInfo User { get; }

    public string FailureReason { get; }

    public static ApiKeyValidationResult Valid(ElevenLabsUserInfo user)
    {
        return new ApiKeyValidationResult(true, user, null);
    }

    public static ApiKeyValidationResult Invalid(string failureReason)
    {
        return new ApiKeyValidationResult(false, null, failureReason);
    }
}
