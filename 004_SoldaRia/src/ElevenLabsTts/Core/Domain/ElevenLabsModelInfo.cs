/*
 * Holds an immutable description of a text-to-speech model: a required identifier, optional
 * capability flags, cost factors, per-request character limits, supported languages and rates. The
 * constructor sets every value once, and each one is then exposed read-only. Nullable flags and
 * numbers let "not provided" stay distinct from false or zero. The two records pair a language id
 * with a name and carry an optional cost multiplier, and raw JSON values are kept by string key
 * alongside the typed fields.
 */
using System.Text.Json;

namespace ElevenLabsTts.Core.Domain;

public sealed record ElevenLabsModelLanguage(string LanguageId, string Name);

public sealed record ElevenLabsModelRates(double? CharacterCostMultiplier);

public sealed class ElevenLabsModelInfo
{
    public ElevenLabsModelInfo(
        string modelId,
        string? name,
        string? description,
        bool? canBeFinetuned,
        bool? canDoTextToSpeech,
        bool? canDoVoiceConversion,
        bool? canUseStyle,
        bool? canUseSpeakerBoost,
        bool? servesProVoices,
        bool? requiresAlphaAccess,
        double? tokenCostFactor,
        int? maxCharactersRequestFreeUser,
        int? maxCharactersRequestSubscribedUser,
        int? maximumTextLengthPerRequest,
        IReadOnlyList<ElevenLabsModelLanguage> languages,
        ElevenLabsModelRates? modelRates,
        string? concurrencyGroup,
        IReadOnlyDictionary<string, JsonElement> additionalProperties)
    {
        // Only the model id is validated: null, empty or whitespace-only text throws
        // ArgumentException, so every instance has a usable key. Every other argument, including
        // the list and the dictionary, is stored as given without a null check.
        ModelId = !string.IsNullOrWhiteSpace(modelId)
            ? modelId
            : throw new ArgumentException("Model ID is required.", nameof(modelId));
        Name = name;
        Description = description;
        CanBeFinetuned = canBeFinetuned;
        CanDoTextToSpeech = canDoTextToSpeech;
        CanDoVoiceConversion = canDoVoiceConversion;
        CanUseStyle = canUseStyle;
        CanUseSpeakerBoost = canUseSpeakerBoost;
        ServesProVoices = servesProVoices;
        RequiresAlphaAccess = requiresAlphaAccess;
        TokenCostFactor = tokenCostFactor;
        MaxCharactersRequestFreeUser = maxCharactersRequestFreeUser;
        MaxCharactersRequestSubscribedUser = maxCharactersRequestSubscribedUser;
        MaximumTextLengthPerRequest = maximumTextLengthPerRequest;
        // The list and dictionary references are stored directly, so the instance shows whatever
        // the passed collections hold.
        Languages = languages;
        ModelRates = modelRates;
        ConcurrencyGroup = concurrencyGroup;
        AdditionalProperties = additionalProperties;
    }

    public string ModelId { get; }

    public string? Name { get; }

    public string? Description { get; }

    public bool? CanBeFinetuned { get; }

    public bool? CanDoTextToSpeech { get; }

    public bool? CanDoVoiceConversion { get; }

    public bool? CanUseStyle { get; }

    public bool? CanUseSpeakerBoost { get; }

    public bool? ServesProVoices { get; }

    public bool? RequiresAlphaAccess { get; }

    public double? TokenCostFactor { get; }

    public int? MaxCharactersRequestFreeUser { get; }

    public int? MaxCharactersRequestSubscribedUser { get; }

    public int? MaximumTextLengthPerRequest { get; }

    public IReadOnlyList<ElevenLabsModelLanguage> Languages { get; }

    public ElevenLabsModelRates? ModelRates { get; }

    public string? ConcurrencyGroup { get; }

    public IReadOnlyDictionary<string, JsonElement> AdditionalProperties { get; }
}
