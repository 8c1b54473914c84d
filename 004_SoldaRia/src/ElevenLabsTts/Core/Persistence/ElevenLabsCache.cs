/*
 * Defines the serializable shapes of the local cache store: one root document holding voice
 * catalogs and timestamped user and subscription snapshots. Only the small public record exposes
 * catalog metadata outside the assembly. Every collection and label has a non-null initializer, so
 * an instance built with no values, or populated by a serializer that leaves a property unset, is
 * still usable. The cached user and subscription types flatten the domain info into nullable
 * primitives. They carry no invoices or extension data.
 */
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Persistence;

public sealed record CachedVoiceCatalogInfo(
    string Scope,
    string Key,
    DateTimeOffset UpdatedAtUtc,
    int VoiceCount);

/// <summary>
/// Root object of the cache store. SchemaVersion starts at 1, and UpdatedAtUtc is stamped with the
/// current UTC time when the object is constructed, not when it is saved.
/// </summary>
internal sealed class DatabaseDocument
{
    public int SchemaVersion { get; set; } = 1;

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Catalog names are matched without regard to case, so "All" and "all" address the same entry.
    /// </summary>
    public Dictionary<string, CachedVoiceCatalogEntry> VoiceCatalogs { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<CachedUserSnapshot> UserSnapshots { get; set; } = [];

    public List<CachedSubscriptionSnapshot> SubscriptionSnapshots { get; set; } = [];
}

/// <summary>
/// One cached voice list for a scope and key pair. Both default to "all", and the timestamp records
/// when the entry object was created unless it is overwritten.
/// </summary>
internal sealed class CachedVoiceCatalogEntry
{
    public string Scope { get; set; } = "all";

    public string Key { get; set; } = "all";

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public List<CachedVoiceInfo> Voices { get; set; } = [];
}

internal sealed class CachedVoiceInfo
{
    public string? VoiceId { get; set; }

    public string? Name { get; set; }

    public string? Accent { get; set; }

    public string? Category { get; set; }

    public string? Description { get; set; }

    public string? PreviewUrl { get; set; }

    public VoiceGender Gender { get; set; } = VoiceGender.Unknown;

    /// <summary>
    /// Label lookups ignore case, matching the comparer used by the other cached dictionaries.
    /// </summary>
    public Dictionary<string, string> Labels { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> SupportedModelIds { get; set; } = [];

    public List<CachedVoiceLanguageSupport> VerifiedLanguages { get; set; } = [];
}

internal sealed class CachedVoiceLanguageSupport
{
    public string? LanguageCode { get; set; }

    public string? Locale { get; set; }

    public string? ModelId { get; set; }

    public string? Accent { get; set; }

    public string? PreviewUrl { get; set; }
}

/// <summary>
/// A labelled, timestamped capture of user info; the list in DatabaseDocument can hold several
/// snapshots over time.
/// </summary>
internal sealed class CachedUserSnapshot
{
    public CachedUserInfo? User { get; set; }

    public string Label { get; set; } = "snapshot";

    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

internal sealed class CachedSubscriptionSnapshot
{
    public CachedSubscriptionInfo? Subscription { get; set; }

    public string Label { get; set; } = "snapshot";

    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

internal sealed class CachedUserInfo
{
    public string? UserId { get; set; }

    public CachedSubscriptionInfo? Subscription { get; set; }

    public bool? IsOnboardingCompleted { get; set; }

    public bool? IsOnboardingChecklistCompleted { get; set; }

    public long? CreatedAtUnix { get; set; }

    public string? SeatType { get; set; }

    public bool? IsNewUser { get; set; }

    public bool? CanUseDelayedPaymentMethods { get; set; }

    /// <summary>
    /// Only the key preview has a field here; CachedUserInfo has no property for the full XiApiKey
    /// that the domain user carries.
    /// </summary>
    public string? XiApiKeyPreview { get; set; }

    public bool ShowComplianceTerms { get; set; }

    public string? FirstName { get; set; }

    public bool IsApiKeyHashed { get; set; }

    public string? ReferralLinkCode { get; set; }

    public string? PartnerstackPartnerDefaultLink { get; set; }
}

internal sealed class CachedSubscriptionInfo
{
    public string? Tier { get; set; }

    public long? CharacterCount { get; set; }

    public long? CharacterLimit { get; set; }

    public long? MaxCharacterLimitExtension { get; set; }

    public CachedCreditLimitExtension? MaxCreditLimitExtension { get; set; }

    public bool? CanExtendCharacterLimit { get; set; }

    public bool? AllowedToExtendCharacterLimit { get; set; }

    public int? VoiceSlotsUsed { get; set; }

    public int? ProfessionalVoiceSlotsUsed { get; set; }

    public int? VoiceLimit { get; set; }

    public int? VoiceAddEditCounter { get; set; }

    public int? ProfessionalVoiceLimit { get; set; }

    public bool? CanExtendVoiceLimit { get; set; }

    public bool? CanUseInstantVoiceCloning { get; set; }

    public bool? CanUseProfessionalVoiceCloning { get; set; }

    public string? Status { get; set; }

    public bool? HasOpenInvoices { get; set; }

    public long? NextCharacterCountResetUnix { get; set; }

    public int? MaxVoiceAddEdits { get; set; }

    public string? Currency { get; set; }

    public string? BillingPeriod { get; set; }

    public string? CharacterRefreshPeriod { get; set; }

    /// <summary>
    /// Holds the raw JSON text that MapPendingChange produces, unparsed.
    /// </summary>
    public string? PendingChangeJson { get; set; }

    public bool HasUsedStarterCouponOnAccount { get; set; }

    public bool HasUsedCreatorCouponOnAccount { get; set; }
}

/// <summary>
/// Stores the three outcomes of MapCreditLimitExtension: a numeric Value, the IsUnlimited flag, or
/// the unrecognized RawValue text.
/// </summary>
internal sealed class CachedCreditLimitExtension
{
    public long? Value { get; set; }

    public bool IsUnlimited { get; set; }

    public string? RawValue { get; set; }
}
