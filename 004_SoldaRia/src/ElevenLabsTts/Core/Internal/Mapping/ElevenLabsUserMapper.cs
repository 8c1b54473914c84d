/*
 * Converts user and subscription DTOs, including their invoices, discounts and credit-limit JSON,
 * into the ElevenLabs domain records. Text fields are trimmed and blank ones become null. Nullable
 * flags that have a plain bool slot in the domain default to false, and null lists become empty
 * arrays. The subscription overload runs inside the user overload and can also be called on its
 * own. Every level copies its unmapped JSON properties through CloneExtensionData.
 */
using System.Globalization;
using System.Text.Json;
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Internal.Dtos;

namespace ElevenLabsTts.Core.Internal.Mapping;

internal static class ElevenLabsUserMapper
{
    public static ElevenLabsUserInfo ToDomain(UserDto dto)
    {
        // The user id is the only required field: a missing or blank user_id throws
        // InvalidOperationException instead of producing a user without an identity.
        return new ElevenLabsUserInfo(
            NullIfWhiteSpace(dto.UserId) ?? throw new InvalidOperationException("ElevenLabs user response did not contain user_id."),
            dto.Subscription is null ? null : ToDomain(dto.Subscription),
            dto.IsOnboardingCompleted,
            dto.IsOnboardingChecklistCompleted,
            dto.CreatedAt,
            NullIfWhiteSpace(dto.SeatType),
            dto.IsNewUser,
            dto.CanUseDelayedPaymentMethods,
            NullIfWhiteSpace(dto.XiApiKey),
            dto.ShowComplianceTerms ?? false,
            NullIfWhiteSpace(dto.FirstName),
            dto.IsApiKeyHashed ?? false,
            NullIfWhiteSpace(dto.XiApiKeyPreview),
            NullIfWhiteSpace(dto.ReferralLinkCode),
            NullIfWhiteSpace(dto.PartnerstackPartnerDefaultLink),
            CloneExtensionData(dto.ExtensionData));
    }

    public static ElevenLabsSubscriptionInfo ToDomain(SubscriptionDto dto)
    {
        return new ElevenLabsSubscriptionInfo(
            NullIfWhiteSpace(dto.Tier),
            dto.CharacterCount,
            dto.CharacterLimit,
            dto.MaxCharacterLimitExtension,
            MapCreditLimitExtension(dto.MaxCreditLimitExtension),
            dto.CanExtendCharacterLimit,
            dto.AllowedToExtendCharacterLimit,
            dto.VoiceSlotsUsed,
            dto.ProfessionalVoiceSlotsUsed,
            dto.VoiceLimit,
            dto.VoiceAddEditCounter,
            dto.ProfessionalVoiceLimit,
            dto.CanExtendVoiceLimit,
            dto.CanUseInstantVoiceCloning,
            dto.CanUseProfessionalVoiceCloning,
            NullIfWhiteSpace(dto.Status),
            MapInvoices(dto.OpenInvoices),
            dto.HasOpenInvoices,
            dto.NextCharacterCountResetUnix,
            dto.MaxVoiceAddEdits,
            NullIfWhiteSpace(dto.Currency),
            NullIfWhiteSpace(dto.BillingPeriod),
            NullIfWhiteSpace(dto.CharacterRefreshPeriod),
            dto.NextInvoice is null ? null : MapInvoice(dto.NextInvoice),
            MapPendingChange(dto.PendingChange),
            dto.HasUsedStarterCouponOnAccount ?? false,
            dto.HasUsedCreatorCouponOnAccount ?? false,
            CloneExtensionData(dto.ExtensionData));
    }

    /// <summary>
    /// Null list entries are dropped, so the result never holds null invoices; a null list maps to
    /// an empty array.
    /// </summary>
    private static IReadOnlyList<ElevenLabsInvoiceInfo> MapInvoices(IReadOnlyList<InvoiceDto>? invoices)
    {
        return invoices?
            .Where(invoice => invoice is not null)
            .Select(invoice => MapInvoice(invoice))
            .ToArray() ?? [];
    }

    private static ElevenLabsInvoiceInfo MapInvoice(InvoiceDto dto)
    {
        return new ElevenLabsInvoiceInfo(
            dto.AmountDueCents,
            dto.SubtotalCents,
            dto.TaxCents,
            dto.NextPaymentAttemptUnix,
            NullIfWhiteSpace(dto.PaymentIntentStatus),
            dto.PaymentIntentStatuses?
                .Where(status => !string.IsNullOrWhiteSpace(status))
                .Select(status => status.Trim())
                .ToArray() ?? [],
            dto.Discounts?
                .Where(discount => discount is not null)
                .Select(discount => MapDiscount(discount))
                .ToArray() ?? [],
            CloneExtensionData(dto.ExtensionData));
    }

    private static ElevenLabsInvoiceDiscount MapDiscount(InvoiceDiscountDto dto)
    {
        return new ElevenLabsInvoiceDiscount(dto.DiscountPercentOff, CloneExtensionData(dto.ExtensionData));
    }

    /// <summary>
    /// The JSON value can be a number, a string or another kind, and each case maps to a different
    /// outcome. For example, 500 maps to FromValue(500) and "unlimited" maps to Unlimited(). "42"
    /// parses to FromValue(42), "abc" maps to Unknown("abc"), and 1.5 fails TryGetInt64 and ends as
    /// Unknown("1.5").
    /// </summary>
    private static CreditLimitExtension? MapCreditLimitExtension(JsonElement? value)
    {
        if (value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        var element = value.Value;
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var number))
        {
            return CreditLimitExtension.FromValue(number);
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            var raw = element.GetString();
            // This comparison ignores case but does not trim, so " unlimited" falls through to the
            // parse attempt and then to Unknown.
            if (string.Equals(raw, "unlimited", StringComparison.OrdinalIgnoreCase))
            {
                return CreditLimitExtension.Unlimited();
            }

            // InvariantCulture with NumberStyles.Integer accepts an optional sign and surrounding
            // whitespace, but no thousands separators or decimals.
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return CreditLimitExtension.FromValue(parsed);
            }

            return CreditLimitExtension.Unknown(raw);
        }

        // Booleans, objects and arrays keep their raw JSON text, so the original value is not
        // lost.
        return CreditLimitExtension.Unknown(element.GetRawText());
    }

    /// <summary>
    /// The pending change is not interpreted. Any non-null JSON, such as an object, is kept as its
    /// raw text, and JSON null becomes a C# null.
    /// </summary>
    private static string? MapPendingChange(JsonElement? value)
    {
        return value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? null
            : value.Value.GetRawText();
    }

    private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> CloneExtensionData(
        Dictionary<string, System.Text.Json.JsonElement>? extensionData)
    {
        if (extensionData is null || extensionData.Count == 0)
        {
            return new Dictionary<string, System.Text.Json.JsonElement>();
        }

        return extensionData.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone(),
            StringComparer.OrdinalIgnoreCase);
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
