/*
 * Persistence contract for voice catalogs and account snapshots. Catalogs are cached under a scope
 * and key, and the nullable load result signals a miss. The maxAge argument bounds how old a
 * cached catalog may be. A listing call reports what is cached, and user and subscription
 * snapshots are saved with a label.
 */
using ElevenLabsTts.Core.Domain;

namespace ElevenLabsTts.Core.Persistence;

public interface IElevenLabsTtsDatabase
{
    Task<VoiceCatalog?> TryLoadVoiceCatalogAsync(
        string scope,
        string key,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default);

    Task SaveVoiceCatalogAsync(
        string scope,
        string key,
        VoiceCatalog catalog,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CachedVoiceCatalogInfo>> GetCachedVoiceCatalogsAsync(
        CancellationToken cancellationToken = default);

    Task SaveUserSnapshotAsync(ElevenLabsUserInfo user, string label, CancellationToken cancellationToken = default);

    Task SaveSubscriptionSnapshotAsync(
        ElevenLabsSubscriptionInfo subscription,
        string label,
        CancellationToken cancellationToken = default);
}
