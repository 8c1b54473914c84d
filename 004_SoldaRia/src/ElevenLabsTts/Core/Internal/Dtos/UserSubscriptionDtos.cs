/*
 * Shapes for the account response: UserDto holds account-level fields and nests a SubscriptionDto,
 * which carries usage counters, limits, billing fields and InvoiceDto entries. All properties are
 * nullable with public setters, so a partial payload still deserializes and absent fields are left
 * null. All three types keep unmapped JSON properties in an ExtensionData dictionary, so fields
 * added to the response survive deserialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElevenLabsTts.Core.Internal.Dtos;

internal sealed class UserDto
{
    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }

    [JsonPropertyName("subscription")]
    public SubscriptionDto? Subscription { get; set; }

    [JsonPropertyName("is_onboarding_completed")]
    public bool? IsOnboardingCompleted { get; set; }

    [JsonPropertyName("is_onboarding_checklist_completed")]
    public bool? IsOnboardingChecklistCompleted { get; set; }

    /// <summary>
    /// Stored as the raw integer from JSON, and no conversion to a date happens here; reading it as
    /// a point in time is up to the consumer.
    /// </summary>
    [JsonPropertyName("created_at")]
    public long? CreatedAt { get; set; }

    [JsonPropertyName("seat_type")]
    public string? SeatType { get; set; }

    [JsonPropertyName("is_new_user")]
    public bool? IsNewUser { get; set; }

    [JsonPropertyName("can_use_delayed_payment_methods")]
    public bool? CanUseDelayedPaymentMethods { get; set; }

    [JsonPropertyName("xi_api_key")]
    public string? XiApiKey { get; set; }

    [JsonPropertyName("show_compliance_terms")]
    public bool? ShowComplianceTerms { get; set; }

    [JsonPropertyName("first_name")]
    public string? FirstName { get; set; }

    [JsonPropertyName("is_api_key_hashed")]
    public bool? IsApiKeyHashed { get; set; }

    [JsonPropertyName("xi_api_key_preview")]
    public string? XiApiKeyPreview { get; set; }

    [JsonPropertyName("referral_link_code")]
    public string? ReferralLinkCode { get; set; }

    [JsonPropertyName("partnerstack_partner_default_link")]
    public string? PartnerstackPartnerDefaultLink { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

internal sealed class SubscriptionDto
{
    [JsonPropertyName("tier")]
    public string? Tier { get; set; }

    /// <summary>
    /// Count and limit are separate values, and nothing here works out what remains. For example, a
    /// count of 9000 against a limit of 10000 leaves 1000 only once a consumer subtracts, and
    /// either value may be null.
    /// </summary>
    [JsonPropertyName("character_count")]
    public long? CharacterCount { get; set; }

    [JsonPropertyName("character_limit")]
    public long? CharacterLimit { get; set; }

    [JsonPropertyName("max_character_limit_extension")]
    public long? MaxCharacterLimitExtension { get; set; }

    /// <summary>
    /// Typed as JsonElement so that whatever JSON shape arrives is kept as-is without a fixed C#
    /// type; PendingChange below works the same way.
    /// </summary>
    [JsonPropertyName("max_credit_limit_extension")]
    public JsonElement? MaxCreditLimitExtension { get; set; }

    [JsonPropertyName("can_extend_character_limit")]
    public bool? CanExtendCharacterLimit { get; set; }

    [JsonPropertyName("allowed_to_extend_character_limit")]
    public bool? AllowedToExtendCharacterLimit { get; set; }

    [JsonPropertyName("voice_slots_used")]
    public int? VoiceSlotsUsed { get; set; }

    [JsonPropertyName("professional_voice_slots_used")]
    public int? ProfessionalVoiceSlotsUsed { get; set; }

    [JsonPropertyName("voice_limit")]
    public int? VoiceLimit { get; set; }

    [JsonPropertyName("voice_add_edit_counter")]
    public int? VoiceAddEditCounter { get; set; }

    [JsonPropertyName("professional_voice_limit")]
    public int? ProfessionalVoiceLimit { get; set; }

    [JsonPropertyName("can_extend_voice_limit")]
    public bool? CanExtendVoiceLimit { get; set; }

    [JsonPropertyName("can_use_instant_voice_cloning")]
    public bool? CanUseInstantVoiceCloning { get; set; }

    [JsonPropertyName("can_use_professional_voice_cloning")]
    public bool? CanUseProfessionalVoiceCloning { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// OpenInvoices and NextInvoice reuse InvoiceDto. The list and HasOpenInvoices bind separately,
    /// so nothing here keeps them consistent with each other.
    /// </summary>
    [JsonPropertyName("open_invoices")]
    public List<InvoiceDto>? OpenInvoices { get; set; }

    [JsonPropertyName("has_open_invoices")]
    public bool? HasOpenInvoices { get; set; }

    /// <summary>
    /// The raw integer is kept as sent, like the other fields ending in Unix; turning it into a
    /// time is left to consumers.
    /// </summary>
    [JsonPropertyName("next_character_count_reset_unix")]
    public long? NextCharacterCountResetUnix { get; set; }

    [JsonPropertyName("max_voice_add_edits")]
    public int? MaxVoiceAddEdits { get; set; }

    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    [JsonPropertyName("billing_period")]
    public string? BillingPeriod { get; set; }

    [JsonPropertyName("character_refresh_period")]
    public string? CharacterRefreshPeriod { get; set; }

    [JsonPropertyName("next_invoice")]
    public InvoiceDto? NextInvoice { get; set; }

    [JsonPropertyName("pending_change")]
    public JsonElement? PendingChange { get; set; }

    [JsonPropertyName("has_used_starter_coupon_on_account")]
    public bool? HasUsedStarterCouponOnAccount { get; set; }

    [JsonPropertyName("has_used_creator_coupon_on_account")]
    public bool? HasUsedCreatorCouponOnAccount { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

internal sealed class InvoiceDto
{
    /// <summary>
    /// Amounts are integer counts named in cents, so a value of 1999 reads as 19.99 only after a
    /// consumer divides by 100. No division or rounding happens in this type.
    /// </summary>
    [JsonPropertyName("amount_due_cents")]
    public long? AmountDueCents { get; set; }

    [JsonPropertyName("subtotal_cents")]
    public long? SubtotalCents { get; set; }

    [JsonPropertyName("tax_cents")]
    public long? TaxCents { get; set; }

    [JsonPropertyName("next_payment_attempt_unix")]
    public long? NextPaymentAttemptUnix { get; set; }

    [JsonPropertyName("payment_intent_status")]
    public string? PaymentIntentStatus { get; set; }

    /// <summary>
    /// Binding follows the attribute's JSON name exactly, not the property name, so renaming the
    /// property does not change which field is read.
    /// </summary>
    [JsonPropertyName("payment_intent_statusses")]
    public List<string>? PaymentIntentStatuses { get; set; }

    /// <summary>
    /// Element shape comes from InvoiceDiscountDto; null when the field is absent.
    /// </summary>
    [JsonPropertyName("discounts")]
    public List<InvoiceDiscountDto>? Discounts { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
