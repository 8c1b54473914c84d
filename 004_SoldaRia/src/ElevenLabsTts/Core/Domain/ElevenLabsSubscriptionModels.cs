/*
 * Models an account's subscription snapshot: usage counters, voice and cloning limits, billing
 * details, open and next invoices, and a three-state credit limit extension. Each class takes all
 * its values through a constructor and exposes them read-only, keeping nullable numbers and flags
 * so that absence stays distinct from zero or false. Invoice and subscription data carry
 * Unix-second timestamps, which are turned into DateTimeOffset values only when their properties
 * are read; an out-of-range value yields null instead of an exception. The subscription also
 * derives the remaining characters and a usage ratio from its count and limit.
 */
using System.Text.Json;
using System.Globalization;

namespace ElevenLabsTts.Core.Domain;

/// <summary>
/// The private constructor makes the three factories the only way to build one, which keeps
/// combinations consistent: a Value is present only for FromValue, IsUnlimited is true only for
/// Unlimited, and Unknown carries neither.
/// </summary>
public sealed class CreditLimitExtension
{
    private CreditLimitExtension(long? value, bool isUnlimited, string rawValue)
    {
        Value = value;
        IsUnlimited = isUnlimited;
        RawValue = rawValue;
    }

    public long? Value { get; }

    public bool IsUnlimited { get; }

    /// <summary>
    /// Always holds text: the invariant-formatted number for FromValue, "unlimited" for Unlimited,
    /// and whatever the caller passed for Unknown.
    /// </summary>
    public string RawValue { get; }

    /// <summary>
    /// True for Unlimited or a positive Value; FromValue(500) gives true, while FromValue(0), a
    /// negative value and Unknown all give false.
    /// </summary>
    public bool IsUsageBasedBillingEnabled => IsUnlimited || (Value ?? 0) > 0;

    public static CreditLimitExtension FromValue(long value)
    {
        return new CreditLimitExtension(
            value,
            isUnlimited: false,
            value.ToString(CultureInfo.InvariantCulture));
    }

    public static CreditLimitExtension Unlimited()
    {
        return new CreditLimitExtension(null, isUnlimited: true, "unlimited");
    }

    /// <summary>
    /// Leaves Value null and IsUnlimited false, so such an extension counts as not enabled while
    /// its original text is still available.
    /// </summary>
    public static CreditLimitExtension Unknown(string rawValue)
    {
        return new CreditLimitExtension(null, isUnlimited: false, rawValue);
    }
}

public sealed class ElevenLabsInvoiceDiscount
{
    public ElevenLabsInvoiceDiscount(
        double? discountPercentOff,
        IReadOnlyDictionary<string, JsonElement> additionalProperties)
    {
        DiscountPercentOff = discountPercentOff;
        AdditionalProperties = additionalProperties;
    }

    public double? DiscountPercentOff { get; }

    public IReadOnlyDictionary<string, JsonElement> AdditionalProperties { get; }
}

public sealed class ElevenLabsInvoiceInfo
{
    public ElevenLabsInvoiceInfo(
        long? amountDueCents,
        long? subtotalCents,
        long? taxCents,
        long? nextPaymentAttemptUnix,
        string? paymentIntentStatus,
        IReadOnlyList<string> paymentIntentStatuses,
        IReadOnlyList<ElevenLabsInvoiceDiscount> discounts,
        IReadOnlyDictionary<string, JsonElement> additionalProperties)
    {
        AmountDueCents = amountDueCents;
        SubtotalCents = subtotalCents;
        TaxCents = taxCents;
        NextPaymentAttemptUnix = nextPaymentAttemptUnix;
        PaymentIntentStatus = paymentIntentStatus;
        PaymentIntentStatuses = paymentIntentStatuses;
        Discounts = discounts;
        AdditionalProperties = additionalProperties;
    }

    public long? AmountDueCents { get; }

    public long? SubtotalCents { get; }

    public long? TaxCents { get; }

    public long? NextPaymentAttemptUnix { get; }

    /// <summary>
    /// Recomputed on each read, and null both when the timestamp is absent and when it falls
    /// outside DateTimeOffset's range.
    /// </summary>
    public DateTimeOffset? NextPaymentAttempt =>
        NextPaymentAttemptUnix is null
            ? null
            : TryFromUnixTimeSeconds(NextPaymentAttemptUnix.Value);

    public string? PaymentIntentStatus { get; }

    public IReadOnlyList<string> PaymentIntentStatuses { get; }

    public IReadOnlyList<ElevenLabsInvoiceDiscount> Discounts { get; }

    public IReadOnlyDictionary<string, JsonElement> AdditionalProperties { get; }

    /// <summary>
    /// FromUnixTimeSeconds accepts only -62135596800 through 253402300799 and throws
    /// ArgumentOutOfRangeException beyond that; catching it means a bad timestamp reads as null
    /// instead of breaking a property getter.
    /// </summary>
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

public sealed class ElevenLabsSubscriptionInfo
{
    public ElevenLabsSubscriptionInfo(
        string tier,
        long? characterCount,
        long? characterLimit,
        long? maxCharacterLimitExtension,
        CreditLimitExtension maxCreditLimitExtension,
        bool? canExtendCharacterLimit,
        bool? allowedToExtendCharacterLimit,
        int? voiceSlotsUsed,
        int? professionalVoiceSlotsUsed,
        int? voiceLimit,
        int? voiceAddEditCounter,
        int? professionalVoiceLimit,
        bool? canExtendVoiceLimit,
        bool? canUseInstantVoiceCloning,
        bool? canUseProfessionalVoiceCloning,
        string? status,
        IReadOnlyList<ElevenLabsInvoiceInfo> openInvoices,
        bool? hasOpenInvoices,
        long? nextCharacterCountResetUnix,
        int? maxVoiceAddEdits,
        string? currency,
        string? billingPeriod,
        string? characterRefreshPeriod,
        ElevenLabsInvoiceInfo? nextInvoice,
        string? pendingChangeJson,
        bool hasUsedStarterCouponOnAccount,
        bool hasUsedCreatorCouponOnAccount,
        IReadOnlyDictionary<string, JsonElement> additionalProperties)
    {
        Tier = tier;
        CharacterCount = characterCount;
        CharacterLimit = characterLimit;
        MaxCharacterLimitExtension = maxCharacterLimitExtension;
        MaxCreditLimitExtension = maxCreditLimitExtension;
        CanExtendCharacterLimit = canExtendCharacterLimit;
        AllowedToExtendCharacterLimit = allowedToExtendCharacterLimit;
        VoiceSlotsUsed = voiceSlotsUsed;
        ProfessionalVoiceSlotsUsed = professionalVoiceSlotsUsed;
        VoiceLimit = voiceLimit;
        VoiceAddEditCounter = voiceAddEditCounter;
        ProfessionalVoiceLimit = professionalVoiceLimit;
        CanExtendVoiceLimit = canExtendVoiceLimit;
        CanUseInstantVoiceCloning = canUseInstantVoiceCloning;
        CanUseProfessionalVoiceCloning = canUseProfessionalVoiceCloning;
        Status = status;
        OpenInvoices = openInvoices;
        HasOpenInvoices = hasOpenInvoices;
        NextCharacterCountResetUnix = nextCharacterCountResetUnix;
        MaxVoiceAddEdits = maxVoiceAddEdits;
        Currency = currency;
        BillingPeriod = billingPeriod;
        CharacterRefreshPeriod = characterRefreshPeriod;
        NextInvoice = nextInvoice;
        PendingChangeJson = pendingChangeJson;
        HasUsedStarterCouponOnAccount = hasUsedStarterCouponOnAccount;
        HasUsedCreatorCouponOnAccount = hasUsedCreatorCouponOnAccount;
        AdditionalProperties = additionalProperties;
    }

    public string Tier { get; }

    public long? CharacterCount { get; }

    public long? CharacterLimit { get; }

    public long? MaxCharacterLimitExtension { get; }

    public CreditLimitExtension MaxCreditLimitExtension { get; }

    public bool? CanExtendCharacterLimit { get; }

    public bool? AllowedToExtendCharacterLimit { get; }

    public int? VoiceSlotsUsed { get; }

    public int? ProfessionalVoiceSlotsUsed { get; }

    public int? VoiceLimit { get; }

    public int? VoiceAddEditCounter { get; }

    public int? ProfessionalVoiceLimit { get; }

    public bool? CanExtendVoiceLimit { get; }

    public bool? CanUseInstantVoiceCloning { get; }

    public bool? CanUseProfessionalVoiceCloning { get; }

    public string? Status { get; }

    public IReadOnlyList<ElevenLabsInvoiceInfo> OpenInvoices { get; }

    public bool? HasOpenInvoices { get; }

    public long? NextCharacterCountResetUnix { get; }

    /// <summary>
    /// Uses the same lazy conversion as the invoice date: absent or out-of-range seconds give null.
    /// </summary>
    public DateTimeOffset? NextCharacterCountReset =>
        NextCharacterCountResetUnix is null
            ? null
            : TryFromUnixTimeSeconds(NextCharacterCountResetUnix.Value);

    public int? MaxVoiceAddEdits { get; }

    public string? Currency { get; }

    public string? BillingPeriod { get; }

    public string? CharacterRefreshPeriod { get; }

    public ElevenLabsInvoiceInfo? NextInvoice { get; }

    public string? PendingChangeJson { get; }

    public bool HasUsedStarterCouponOnAccount { get; }

    public bool HasUsedCreatorCouponOnAccount { get; }

    public IReadOnlyDictionary<string, JsonElement> AdditionalProperties { get; }

    /// <summary>
    /// Needs both count and limit. Math.Max clamps overuse to zero: a count of 2,500 against a
    /// limit of 10,000 gives 7,500, while 12,000 against 10,000 gives 0 rather than -2,000.
    /// </summary>
    public long? RemainingCharacters =>
        CharacterCount is not null && CharacterLimit is not null
            ? Math.Max(0, CharacterLimit.Value - CharacterCount.Value)
            : null;

    /// <summary>
    /// A limit of zero or null gives null, which avoids dividing by zero. The ratio is not clamped:
    /// 2,500 of 10,000 gives 0.25, and 12,000 of 10,000 gives 1.2.
    /// </summary>
    public double? CharacterUsageRatio =>
        CharacterCount is not null && CharacterLimit is > 0
            ? (double)CharacterCount.Value / CharacterLimit.Value
            : null;

    /// <summary>
    /// Duplicates the invoice helper because that one is private to its class; both map
    /// out-of-range seconds to null.
    /// </summary>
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
