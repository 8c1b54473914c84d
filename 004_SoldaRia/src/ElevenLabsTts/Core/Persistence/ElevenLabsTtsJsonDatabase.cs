/*
 * Caches voice catalogs and account snapshots in a single JSON file on local disk. Every public
 * operation takes an in-process semaphore, then an exclusive lock file beside the database, then
 * reads the whole document. Writers change the document in memory and write it back through a
 * temporary file that replaces the original, so one operation's read-modify-write never overlaps
 * another's. Unreadable JSON is replaced by an empty document, and the bad file may first be moved
 * aside as a backup. I/O, access, JSON and unsupported-format failures become
 * ElevenLabsPersistenceException. Cancellation passes through unwrapped.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElevenLabsTts.Core.Configuration;
using ElevenLabsTts.Core.Domain;
using ElevenLabsTts.Core.Exceptions;
using Microsoft.Extensions.Options;

namespace ElevenLabsTts.Core.Persistence;

public sealed class ElevenLabsTtsJsonDatabase : IElevenLabsTtsDatabase, IDisposable
{
    /// <summary>
    /// Stamped onto the document on every write, just before serializing.
    /// </summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// Web defaults give camelCase property names. Null properties are omitted when writing, and
    /// reads match property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// Reads the monitor's current value on each call, so changes to the path, lock timeout or
    /// backup flag take effect on the next operation.
    /// </summary>
    private readonly Func<ElevenLabsOptions> _getOptions;
    /// <summary>
    /// Serializes operations within this process. The lock file handles other processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ElevenLabsTtsJsonDatabase(IOptionsMonitor<ElevenLabsOptions> optionsMonitor)
    {
        ArgumentNullException.ThrowIfNull(optionsMonitor);
        _getOptions = () => optionsMonitor.CurrentValue;
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    /// <summary>
    /// Returns null when there is no entry for the normalized scope and key, or when the entry is
    /// older than maxAge.
    /// </summary>
    public async Task<VoiceCatalog?> TryLoadVoiceCatalogAsync(
        string scope,
        string key,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default)
    {
        var normalizedScope = NormalizeScope(scope);
        var normalizedKey = NormalizeKey(key);

        // Order matters: semaphore first, then lock file, then read. The lock stream is disposed
        // before the finally block releases the semaphore.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = GetDatabasePath();
            await using var fileLock = await AcquireDatabaseFileLockAsync(path, cancellationToken).ConfigureAwait(false);
            var database = await ReadDatabaseAsync(path, cancellationToken).ConfigureAwait(false);
            var entryKey = BuildEntryKey(normalizedScope, normalizedKey);
            // Keys are built from normalized parts, so a scope of " EN " with a null key looks up
            // "en:all".
            if (!database.VoiceCatalogs.TryGetValue(entryKey, out var entry))
            {
                return null;
            }

            // An age exactly equal to maxAge still counts as fresh. Example: an entry saved 10
            // minutes ago with a maxAge of 5 minutes returns null.
            if (DateTimeOffset.UtcNow - entry.UpdatedAtUtc > maxAge)
            {
                return null;
            }

            // Cached voices with no usable id are dropped here rather than failing the whole load.
            return new VoiceCatalog(
                OrEmpty(entry.Voices)
                    .Select(TryToDomain)
                    .Where(voice => voice is not null)
                    .Cast<VoiceInfo>()
                    .ToArray());
        }
        catch (Exception ex) when (ShouldWrapPersistenceException(ex, cancellationToken))
        {
            // Only exception types accepted by ShouldWrapPersistenceException reach here. Anything
            // else, including cancellation, propagates unchanged.
            throw CreatePersistenceException(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces any existing entry for the same normalized scope and key. Other entries in the file
    /// are preserved because the whole document is read first.
    /// </summary>
    public async Task SaveVoiceCatalogAsync(
        string scope,
        string key,
        VoiceCatalog catalog,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var normalizedScope = NormalizeScope(scope);
        var normalizedKey = NormalizeKey(key);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = GetDatabasePath();
            await using var fileLock = await AcquireDatabaseFileLockAsync(path, cancellationToken).ConfigureAwait(false);
            var database = await ReadDatabaseAsync(path, cancellationToken).ConfigureAwait(false);
            var entryKey = BuildEntryKey(normalizedScope, normalizedKey);

            // The timestamp set here is what TryLoadVoiceCatalogAsync later compares with maxAge.
            database.VoiceCatalogs[entryKey] = new CachedVoiceCatalogEntry
            {
                Scope = normalizedScope,
                Key = normalizedKey,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Voices = catalog.Voices
                    .Select(FromDomain)
                    .ToList(),
            };
            database.UpdatedAtUtc = DateTimeOffset.UtcNow;

            // The write happens while the lock file is still held, so no other process can read a
            // half-updated state.
            await WriteDatabaseAsync(path, database, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ShouldWrapPersistenceException(ex, cancellationToken))
        {
            throw CreatePersistenceException(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Read-only listing: nothing is written back, even if the file was missing or corrupt.
    /// </summary>
    public async Task<IReadOnlyList<CachedVoiceCatalogInfo>> GetCachedVoiceCatalogsAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = GetDatabasePath();
            await using var fileLock = await AcquireDatabaseFileLockAsync(path, cancellationToken).ConfigureAwait(false);
            var database = await ReadDatabaseAsync(path, cancellationToken).ConfigureAwait(false);
            // Sorted by scope, then key, case-insensitively. A null voice list counts as zero
            // voices.
            return database.VoiceCatalogs.Values
                .OrderBy(entry => entry.Scope, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .Select(entry => new CachedVoiceCatalogInfo(
                    entry.Scope,
                    entry.Key,
                    entry.UpdatedAtUtc,
                    entry.Voices?.Count ?? 0))
                .ToArray();
        }
        catch (Exception ex) when (ShouldWrapPersistenceException(ex, cancellationToken))
        {
            throw CreatePersistenceException(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Appends a snapshot rather than replacing one, so the file keeps a history capped by
    /// TrimSnapshots.
    /// </summary>
    public async Task SaveUserSnapshotAsync(
        ElevenLabsUserInfo user,
        string label,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = GetDatabasePath();
            await using var fileLock = await AcquireDatabaseFileLockAsync(path, cancellationToken).ConfigureAwait(false);
            var database = await ReadDatabaseAsync(path, cancellationToken).ConfigureAwait(false);
            // A blank label is stored as "snapshot". Other labels are trimmed.
            database.UserSnapshots.Add(new CachedUserSnapshot
            {
                Label = NormalizeLabel(label),
                CapturedAtUtc = DateTimeOffset.UtcNow,
                User = FromDomain(user),
            });
            // Trimming runs after the append, so the new snapshot always survives and the oldest
            // ones are discarded first.
            TrimSnapshots(database.UserSnapshots);
            database.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await WriteDatabaseAsync(path, database, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ShouldWrapPersistenceException(ex, cancellationToken))
        {
            throw CreatePersistenceException(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Same flow as SaveUserSnapshotAsync, applied to the subscription snapshot list.
    /// </summary>
    public async Task SaveSubscriptionSnapshotAsync(
        ElevenLabsSubscriptionInfo subscription,
        string label,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(subscription);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = GetDatabasePath();
            await using var fileLock = await AcquireDatabaseFileLockAsync(path, cancellationToken).ConfigureAwait(false);
            var database = await ReadDatabaseAsync(path, cancellationToken).ConfigureAwait(false);
            database.SubscriptionSnapshots.Add(new CachedSubscriptionSnapshot
            {
                Label = NormalizeLabel(label),
                CapturedAtUtc = DateTimeOffset.UtcNow,
                Subscription = FromDomain(subscription),
            });
            // Keeps only the newest 200 subscription snapshots.
            TrimSnapshots(database.SubscriptionSnapshots);
            database.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await WriteDatabaseAsync(path, database, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ShouldWrapPersistenceException(ex, cancellationToken))
        {
            throw CreatePersistenceException(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file yields an empty document, so the first save creates the database from
    /// scratch.
    /// </summary>
    private async Task<DatabaseDocument> ReadDatabaseAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new DatabaseDocument();
        }

        // The stream is declared inside the try, so it is closed before the catch blocks try to
        // move the file away.
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true);

            // A literal JSON null deserializes to null, which NormalizeDatabase turns into an
            // empty document.
            var database = await JsonSerializer.DeserializeAsync<DatabaseDocument>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return NormalizeDatabase(database);
        }
        catch (JsonException)
        {
            // Malformed JSON is not treated as an error: the caller continues with an empty
            // document, and the next save overwrites the original path.
            TryBackupCorruptDatabase(path);
            return new DatabaseDocument();
        }
        catch (NotSupportedException)
        {
            TryBackupCorruptDatabase(path);
            return new DatabaseDocument();
        }
    }

    /// <summary>
    /// Serializes to a uniquely named temporary file in the same directory, then moves it over the
    /// target. Readers therefore see either the old file or the complete new one.
    /// </summary>
    private async Task WriteDatabaseAsync(string path, DatabaseDocument database, CancellationToken cancellationToken)
    {
        // Created here as well as when taking the lock, so a configured path in a new folder works
        // on first save.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        database.SchemaVersion = SchemaVersion;
        // Example: for "cache.json" the temp name is "cache.json.<32 hex digits>.tmp". CreateNew
        // fails rather than overwriting if that name somehow exists.
        var tempPath = Path.Combine(
            directory ?? string.Empty,
            $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        try
        {
            await using (var stream = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 81920,
                             useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, database, JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
                // The flush happens before the stream closes, so the data is on its way to disk
                // before the move.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // A cancellation after serialization still stops the move, leaving the old database in
            // place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // Runs on both success and failure. After a successful move the temp file no longer
            // exists, so only leftovers from failed writes are deleted. Delete errors are ignored
            // so they cannot hide the original exception.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// A configured DatabasePath wins. Otherwise the file goes under LocalApplicationData, or under
    /// the application base directory when that folder cannot be resolved.
    /// </summary>
    private string GetDatabasePath()
    {
        var configuredPath = _getOptions().DatabasePath;
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath!;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(
            string.IsNullOrWhiteSpace(localAppData) ? AppContext.BaseDirectory : localAppData,
            "ElevenLabsTts",
            "elevenlabs-tts-cache.json");
    }

    /// <summary>
    /// Only runs when enabled in options. The backup name carries a UTC timestamp to the
    /// millisecond so repeated failures get distinct files.
    /// </summary>
    private void TryBackupCorruptDatabase(string path)
    {
        if (!_getOptions().BackupCorruptDatabase || !File.Exists(path))
        {
            return;
        }

        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var fileName = Path.GetFileName(path);
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        var backupPath = Path.Combine(directory, $"{fileName}.corrupt-{stamp}.bak");

        try
        {
            // Move and access failures are swallowed. The caller still proceeds with an empty
            // document either way.
            File.Move(path, backupPath, overwrite: false);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Cross-process lock: an open FileStream on "&lt;db&gt;.lock" with FileShare.None. Disposing
    /// the returned stream releases the lock. The lock file itself is left on disk.
    /// </summary>
    private async Task<FileStream> AcquireDatabaseFileLockAsync(
        string databasePath,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var lockPath = $"{databasePath}.lock";
        var timeout = NormalizeLockTimeout(_getOptions().DatabaseLockTimeout);
        // The timeout is measured from the first attempt. A negative timeout is treated as zero.
        var deadline = DateTimeOffset.UtcNow + timeout;
        IOException? lastIoException = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Returns on success. An IOException, typically a sharing violation while another
                // process holds the lock, leads to a retry.
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    options: FileOptions.Asynchronous);
            }
            catch (IOException ex) when (DateTimeOffset.UtcNow < deadline)
            {
                // Retries every 50 ms until the deadline. Cancellation can interrupt the delay or
                // the next loop check.
                lastIoException = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // Past the deadline the loop stops. With a zero timeout this happens after the
                // first failed attempt.
                lastIoException = ex;
                break;
            }
        }

        // The last IOException is kept as the inner exception so the underlying sharing error
        // stays visible.
        throw new ElevenLabsPersistenceException(
            $"Timed out waiting for the ElevenLabs TTS database lock '{lockPath}' after {timeout}.",
            lastIoException,
            "The local cache is currently locked by another process. Close other running instances or try again in a moment.");
    }

    private static TimeSpan NormalizeLockTimeout(TimeSpan timeout)
    {
        return timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout;
    }

    /// <summary>
    /// Decides which failures become ElevenLabsPersistenceException. Cancellation caused by the
    /// caller's own token is excluded so it surfaces as cancellation.
    /// </summary>
    private static bool ShouldWrapPersistenceException(
        Exception exception,
        CancellationToken cancellationToken)
    {
        if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Other exception types are not wrapped and reach the caller as thrown.
        return exception is IOException
            or UnauthorizedAccessException
            or JsonException
            or NotSupportedException;
    }

    /// <summary>
    /// The message shows the path from the current options, read again at throw time.
    /// </summary>
    private ElevenLabsPersistenceException CreatePersistenceException(Exception exception)
    {
        return new ElevenLabsPersistenceException(
            $"The local ElevenLabs TTS database '{GetDatabasePath()}' could not be accessed.",
            exception,
            "The local cache database could not be read or written. Check file permissions, disk availability, or disable database caching.");
    }

    /// <summary>
    /// Keeps the last 200 items and removes from the front. Example: with 203 items, indexes 0
    /// through 2 are removed.
    /// </summary>
    private static void TrimSnapshots<T>(List<T> snapshots)
    {
        if (snapshots.Count <= 200)
        {
            return;
        }

        snapshots.RemoveRange(0, snapshots.Count - 200);
    }

    /// <summary>
    /// Blank scopes become "all". Others are trimmed and lower-cased so lookups ignore case and
    /// surrounding spaces.
    /// </summary>
    private static string NormalizeScope(string? scope)
    {
        return string.IsNullOrWhiteSpace(scope) ? "all" : scope.Trim().ToLowerInvariant();
    }

    private static string NormalizeKey(string? key)
    {
        return string.IsNullOrWhiteSpace(key) ? "all" : key.Trim().ToLowerInvariant();
    }

    private static string NormalizeLabel(string? label)
    {
        return string.IsNullOrWhiteSpace(label) ? "snapshot" : label.Trim();
    }

    /// <summary>
    /// Example: scope "en" and key "all" give the dictionary key "en:all".
    /// </summary>
    private static string BuildEntryKey(string scope, string key)
    {
        return $"{scope}:{key}";
    }

    /// <summary>
    /// Copies the voice into its stored form. Labels are copied into a case-insensitive dictionary,
    /// and the lists are copied too.
    /// </summary>
    private static CachedVoiceInfo FromDomain(VoiceInfo voice)
    {
        return new CachedVoiceInfo
        {
            VoiceId = voice.VoiceId,
            Name = voice.Name,
            Gender = voice.Gender,
            Accent = voice.Accent,
            Category = voice.Category,
            Description = voice.Description,
            PreviewUrl = voice.PreviewUrl,
            Labels = voice.Labels.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase),
            SupportedModelIds = voice.SupportedModelIds.ToList(),
            VerifiedLanguages = voice.VerifiedLanguages
                .Select(FromDomain)
                .ToList(),
        };
    }

    /// <summary>
    /// Repairs what deserialization left null, so callers can use the collections without null
    /// checks.
    /// </summary>
    private static DatabaseDocument NormalizeDatabase(DatabaseDocument? database)
    {
        if (database is null)
        {
            return new DatabaseDocument();
        }

        // Rebuilds the catalog map with a case-insensitive comparer, which a deserialized
        // dictionary would not have. Null entries are dropped. Each entry's Scope and Key fields
        // are normalized, but the dictionary keys themselves are kept as stored.
        database.VoiceCatalogs = database.VoiceCatalogs is null
            ? new Dictionary<string, CachedVoiceCatalogEntry>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, CachedVoiceCatalogEntry>(
                database.VoiceCatalogs
                    .Where(pair => pair.Value is not null)
                    .Select(pair => new KeyValuePair<string, CachedVoiceCatalogEntry>(pair.Key, NormalizeEntry(pair.Value!))),
                StringComparer.OrdinalIgnoreCase);
        // Missing snapshot arrays become empty lists so Add and TrimSnapshots can run.
        database.UserSnapshots ??= [];
        database.SubscriptionSnapshots ??= [];
        return database;
    }

    /// <summary>
    /// Mutates and returns the same entry instance.
    /// </summary>
    private static CachedVoiceCatalogEntry NormalizeEntry(CachedVoiceCatalogEntry entry)
    {
        entry.Scope = NormalizeScope(entry.Scope);
        entry.Key = NormalizeKey(entry.Key);
        entry.Voices ??= [];
        return entry;
    }

    /// <summary>
    /// Returns null when the id is missing or blank, which signals the caller to skip the voice.
    /// The id is trimmed.
    /// </summary>
    private static VoiceInfo? TryToDomain(CachedVoiceInfo voice)
    {
        var voiceId = NullIfWhiteSpace(voice.VoiceId);
        if (voiceId is null)
        {
            return null;
        }

        // A blank name falls back to the voice id. Missing labels, model ids and languages become
        // empty collections.
        return new VoiceInfo(
            voiceId,
            NullIfWhiteSpace(voice.Name) ?? voiceId,
            voice.Gender,
            voice.Accent,
            voice.Category,
            voice.Description,
            voice.PreviewUrl,
            voice.Labels ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            voice.SupportedModelIds ?? [],
            OrEmpty(voice.VerifiedLanguages)
                .Select(ToDomain)
                .ToArray());
    }

    private static CachedVoiceLanguageSupport FromDomain(VoiceLanguageSupport support)
    {
        return new CachedVoiceLanguageSupport
        {
            LanguageCode = support.LanguageCode,
            Locale = support.Locale,
            ModelId = support.ModelId,
            Accent = support.Accent,
            PreviewUrl = support.PreviewUrl,
        };
    }

    /// <summary>
    /// A missing language code becomes an empty string. The other fields pass through as stored.
    /// </summary>
    private static VoiceLanguageSupport ToDomain(CachedVoiceLanguageSupport support)
    {
        return new VoiceLanguageSupport(
            support.LanguageCode ?? string.Empty,
            support.Locale,
            support.ModelId,
            support.Accent,
            support.PreviewUrl);
    }

    /// <summary>
    /// Trims surviving values, so "  abc " becomes "abc".
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Lets LINQ chains run over collections that may be null after deserialization.
    /// </summary>
    private static IEnumerable<T> OrEmpty<T>(IEnumerable<T>? source)
    {
        return source ?? Array.Empty<T>();
    }

    /// <summary>
    /// Copies the user fields one by one into the stored form. A nested subscription goes through
    /// the subscription overload, and null stays null.
    /// </summary>
    private static CachedUserInfo FromDomain(ElevenLabsUserInfo user)
    {
        return new CachedUserInfo
        {
            UserId = user.UserId,
            Subscription = user.Subscription is null ? null : FromDomain(user.Subscription),
            IsOnboardingCompleted = user.IsOnboardingCompleted,
            IsOnboardingChecklistCompleted = user.IsOnboardingChecklistCompleted,
            CreatedAtUnix = user.CreatedAtUnix,
            SeatType = user.SeatType,
            IsNewUser = user.IsNewUser,
            CanUseDelayedPaymentMethods = user.CanUseDelayedPaymentMethods,
            XiApiKeyPreview = user.XiApiKeyPreview,
            ShowComplianceTerms = user.ShowComplianceTerms,
            FirstName = user.FirstName,
            IsApiKeyHashed = user.IsApiKeyHashed,
            ReferralLinkCode = user.ReferralLinkCode,
            PartnerstackPartnerDefaultLink = user.PartnerstackPartnerDefaultLink,
        };
    }

    /// <summary>
    /// A null credit limit extension is stored as null. Otherwise its value, unlimited flag and raw
    /// value are copied.
    /// </summary>
    private static CachedSubscriptionInfo FromDomain(ElevenLabsSubscriptionInfo subscription)
    {
        return new CachedSubscriptionInfo
        {
            Tier = subscription.Tier,
            CharacterCount = subscription.CharacterCount,
            CharacterLimit = subscription.CharacterLimit,
            MaxCharacterLimitExtension = subscription.MaxCharacterLimitExtension,
            MaxCreditLimitExtension = subscription.MaxCreditLimitExtension is null
                ? null
                : new CachedCreditLimitExtension
                {
                    Value = subscription.MaxCreditLimitExtension.Value,
                    IsUnlimited = subscription.MaxCreditLimitExtension.IsUnlimited,
                    RawValue = subscription.MaxCreditLimitExtension.RawValue,
                },
            CanExtendCharacterLimit = subscription.CanExtendCharacterLimit,
            AllowedToExtendCharacterLimit = subscription.AllowedToExtendCharacterLimit,
            VoiceSlotsUsed = subscription.VoiceSlotsUsed,
            ProfessionalVoiceSlotsUsed = subscription.ProfessionalVoiceSlotsUsed,
            VoiceLimit = subscription.VoiceLimit,
            VoiceAddEditCounter = subscription.VoiceAddEditCounter,
            ProfessionalVoiceLimit = subscription.ProfessionalVoiceLimit,
            CanExtendVoiceLimit = subscription.CanExtendVoiceLimit,
            CanUseInstantVoiceCloning = subscription.CanUseInstantVoiceCloning,
            CanUseProfessionalVoiceCloning = subscription.CanUseProfessionalVoiceCloning,
            Status = subscription.Status,
            HasOpenInvoices = subscription.HasOpenInvoices,
            NextCharacterCountResetUnix = subscription.NextCharacterCountResetUnix,
            MaxVoiceAddEdits = subscription.MaxVoiceAddEdits,
            Currency = subscription.Currency,
            BillingPeriod = subscription.BillingPeriod,
            CharacterRefreshPeriod = subscription.CharacterRefreshPeriod,
            PendingChangeJson = subscription.PendingChangeJson,
            HasUsedStarterCouponOnAccount = subscription.HasUsedStarterCouponOnAccount,
            HasUsedCreatorCouponOnAccount = subscription.HasUsedCreatorCouponOnAccount,
        };
    }
}
