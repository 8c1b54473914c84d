using System.Text.Json;

namespace ElevenLabsTts.Core.Domain;

/// <summary>
/// Represents account information returned by the ElevenLabs user endpoint.
/// </summary>
public sealed class ElevenLabsUserInfo
{
    /// <summary>
    /// Initializes a new <see cref="ElevenLabsUserInfo"/> instance.
    /// </summary>
    public ElevenLabsUserInfo(
        string userId,
        ElevenLabsSubscriptionInfo subscription,
        bool? isOnboardingCompleted,
        bool? isOnboardingChecklistCompleted,
        long? createdAtUnix,
        string? seatType,
        bool? isNewUser,
        bool? canUseDelayedPaymentMethods,
        string? xiApiKey,
        bool showComplianceTerms,
        string? firstName,
        bool isApiKeyHashed,
        string? xiApiKeyPreview,
        string? referralLinkCode,
        string? partnerstackPartnerDefaultLink,
        IReadOnlyDictionary<string, JsonElement>? additionalProperties)
    {
        UserId = string.IsNullOrWhiteSpace(userId)
            ? throw new ArgumentException("User ID is required.", nameof(userId))
            : userId;
        Subscription = subscription;
        IsOnboardingCompleted = isOnboardingCompleted;
        IsOnboardingChecklistCompleted = isOnboardingChecklistCompleted;
        CreatedAtUnix = createdAtUnix;
        SeatType = seatType;
        IsNewUser = isNewUser;
        CanUseDelayedPaymentMethods = canUseDelayedPaymentMethods;
        XiApiKey = xiApiKey;
        ShowComplianceTerms = showComplianceTerms;
        FirstName = firstName;
        IsApiKeyHashed = isApiKeyHashed;
        XiApiKeyPreview = xiApiKeyPreview;
        ReferralLinkCode = referralLinkCode;
        PartnerstackPartnerDefaultLink = partnerstackPartnerDefaultLink;
        AdditionalProperties = additionalProperties;
    }

    /// <summary>
    /// Gets the account user ID.
    /// </summary>
    public string UserId { get; }

    /// <summary>
    /// Gets subscription information for the account.
    /// </summary>
    public ElevenLabsSubscriptionInfo Subscription { get; }

    /// <summary>
    /// Gets a value indicating whether onboarding is completed.
    /// </summary>
    public bool? IsOnboardingCompleted { get; }

    /// <summary>
    /// Gets a value indicating whether the onboarding checklist is completed.
    /// </summary>
    public bool? IsOnboardingChecklistCompleted { get; }

    /// <summary>
    /// Gets the account creation timestamp in Unix seconds.
    /// </summary>
    public long? CreatedAtUnix { get; }

    /// <summary>
    /// Gets the account creation time when the API returns a valid timestamp.
    /// </summary>
    /// <remarks>
    /// This is date-time metadata, not audio playback duration.
    /// </remarks>
    public DateTimeOffset? CreatedAt => CreatedAtUnix is > 0
        ? TryFromUnixTimeSeconds(CreatedAtUnix.Value)
        : null;

    /// <summary>
    /// Gets the account seat type.
    /// </summary>
    public string? SeatType { get; }

    /// <summary>
    /// Gets a value indicating whether the account is new.
    /// </summary>
    public bool? IsNewUser { get; }

    /// <summary>
    /// Gets a value indicating whether delayed payment methods can be used.
    /// </summary>
    public bool? CanUseDelayedPaymentMethods { get; }

    /// <summary>
    /// Gets the current or preview API key value returned by the account endpoint.
    /// </summary>
    public string? XiApiKey { get; }

    /// <summary>
    /// Gets a value indicating whether compliance terms should be shown.
    /// </summary>
    public bool ShowComplianceTerms { get; }

    /// <summary>
    /// Gets the account first name.
    /// </summary>
    public string? FirstName { get; }

    /// <summary>
    /// Gets a value indicating whether the returned API key value is hashed.
    /// </summary>
    public bool IsApiKeyHashed { get; }

    /// <summary>
    /// Gets a possibly non-secret API key preview returned by the account endpoint.
    /// </summary>
    public string? XiApiKeyPreview { get; }

    /// <summary>
    /// Gets a referral-link code returned by the account endpoint.
    /// </summary>
    public string? ReferralLinkCode { get; }

    /// <summary>
    /// Gets a PartnerStack default link returned by the account endpoint.
    /// </summary>
    public string? PartnerstackPartnerDefaultLink { get; }

    /// <summary>
    /// Gets top-level properties not explicitly modeled by this API client version.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? AdditionalProperties { get; }

    private static DateTimeOffset? TryFromUnixTimeSeconds(long unixTimeSeconds)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
