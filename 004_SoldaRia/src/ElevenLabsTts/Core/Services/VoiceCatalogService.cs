/*
 * Returns voice catalogs, serving them from a database cache when caching is enabled and a stored
 * entry is found, and otherwise fetching the full voice list from the remote client. The public
 * methods cover three scopes: every voice, voices for one language, and voices for one locale.
 * Each cache entry is identified by a scope name plus a key. On a cache miss the result is built,
 * saved under that scope and key, and returned. Options are read from the monitor on every call,
 * so changes to caching settings apply to the next request.
 */
using ElevenLabsTts.Core.Configuration;
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Persistence;
using Microsoft.Extensions.Options;

namespace ElevenLabsTts.Core.Services;

public sealed class VoiceCatalogService : IVoiceCatalogService
{
    /// <summary>
    /// Scope names stored alongside each key; the unfiltered catalog uses AllScope as both its
    /// scope and its key.
    /// </summary>
    private const string AllScope = "all";
    private const string LanguageScope = "language";
    private const string LocaleScope = "locale";

    private readonly IElevenLabsClient _client;
    private readonly IElevenLabsTtsDatabase _database;
    private readonly IOptionsMonitor<ElevenLabsOptions> _optionsMonitor;

    public VoiceCatalogService(
        IElevenLabsClient client,
        IElevenLabsTtsDatabase database,
        IOptionsMonitor<ElevenLabsOptions> optionsMonitor)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(optionsMonitor);

        _client = client;
        _database = database;
        _optionsMonitor = optionsMonitor;
    }

    public async Task<VoiceCatalog> LoadCatalogAsync(CancellationToken cancellationToken = default)
    {
        VoiceCatalog? cached = await TryLoadCachedCatalogAsync(AllScope, AllScope, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            return cached;
        }

        IReadOnlyList<VoiceInfo> remoteVoices = await _client.GetVoicesAsync(cancellationToken).ConfigureAwait(false);
        VoiceCatalog catalog = new(remoteVoices);
        await SaveCatalogAsync(AllScope, AllScope, catalog, cancellationToken).ConfigureAwait(false);
        return catalog;
    }

    public async Task<VoiceCatalog> LoadLanguageCatalogAsync(string languageCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            throw new ArgumentException("Language code is required.", nameof(languageCode));
        }

        // The same normalized key is used for the cache lookup, the filter and the save, so " EN "
        // and "en" share one cache entry.
        string key = NormalizeKey(languageCode);
        VoiceCatalog? cached = await TryLoadCachedCatalogAsync(LanguageScope, key, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            return cached;
        }

        IReadOnlyList<VoiceInfo> remoteVoices = await _client.GetVoicesAsync(cancellationToken).ConfigureAwait(false);
        // A miss always fetches the whole remote list and filters it locally; if no voice matches,
        // an empty catalog is still saved and returned.
        VoiceCatalog catalog = new(remoteVoices.Where(voice => voice.SupportsLanguage(key)));
        await SaveCatalogAsync(LanguageScope, key, catalog, cancellationToken).ConfigureAwait(false);
        return catalog;
    }

    public async Task<VoiceCatalog> LoadLocaleCatalogAsync(string locale, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            throw new ArgumentException("Locale is required.", nameof(locale));
        }

        string key = NormalizeKey(locale);
        VoiceCatalog? cached = await TryLoadCachedCatalogAsync(LocaleScope, key, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            return cached;
        }

        IReadOnlyList<VoiceInfo> remoteVoices = await _client.GetVoicesAsync(cancellationToken).ConfigureAwait(false);
        VoiceCatalog catalog = new(remoteVoices.Where(voice => voice.SupportsLocale(key)));
        await SaveCatalogAsync(LocaleScope, key, catalog, cancellationToken).ConfigureAwait(false);
        return catalog;
    }

    private async Task<VoiceCatalog?> TryLoadCachedCatalogAsync(string scope, string key, CancellationToken cancellationToken)
    {
        // Taking one snapshot means the enabled check and the refresh interval passed to the
        // database come from the same options value.
        ElevenLabsOptions options = _optionsMonitor.CurrentValue;
        if (!options.EnableDatabaseCache)
        {
            return null;
        }

        return await _database
            .TryLoadVoiceCatalogAsync(scope, key, options.DatabaseRefreshInterval, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task SaveCatalogAsync(
        string scope,
        string key,
        VoiceCatalog catalog,
        CancellationToken cancellationToken)
    {
        // The flag is read again here rather than carried over from the lookup, so the setting in
        // effect at save time decides whether the save happens.
        if (!_optionsMonitor.CurrentValue.EnableDatabaseCache)
        {
            return;
        }

        await _database.SaveVoiceCatalogAsync(scope, key, catalog, cancellationToken).ConfigureAwait(false);
    }

    private static string NormalizeKey(string value)
    {
        // Example: "  en-US " becomes "en-us".
        return value.Trim().ToLowerInvariant();
    }
}
