/*
 * Defines loading of a voice catalog, either whole or narrowed to a language code or a locale
 * string, each call cancellable.
 */
using System.Text.Json;
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Services;

public interface IVoiceCatalogService
{
    Task<VoiceCatalog> LoadCatalogAsync(CancellationToken cancellationToken = default);
    Task<VoiceCatalog> LoadLanguageCatalogAsync(string languageCode, CancellationToken cancellationToken = default);
    Task<VoiceCatalog> LoadLocaleCatalogAsync(string locale, CancellationToken cancellationToken = default);
}
