/*
 * Keeps the shared-feature consent settings in one per-user file encrypted with Windows DPAPI,
 * with an in-memory cache guarded by a single-entry semaphore. LoadAsync reads, decrypts and
 * validates the file once, and falls back to disabled defaults on any read, decrypt or parse
 * failure. SaveAsync validates, encrypts, writes a temporary file and moves it over the target,
 * leaving the cache disabled if anything fails. SuspendAsync and GetSnapshotAsync build on
 * LoadAsync, and ExcludedPaths arrays are copied on the way in and out.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services.SharedKnowledge;

/// <summary>
/// All defaults describe a disabled, never-consented state, which is what both new() and a failed
/// load produce.
/// </summary>
public sealed record SharedPreferences(bool Enabled = false,
    string AgreementVersion = "", bool ShareHistory = false, DateTimeOffset EnabledAt = default,
    long Epoch = 0, string PolicyRevision = "", string[]? ExcludedPaths = null,
    string LastOfferedVersion = "", SharedInstallation? Installation = null)
{
    /// <summary>
    /// Takes its own copy of ExcludedPaths and turns null into an empty array, so the snapshot
    /// never shares the cached array.
    /// </summary>
    public SharedConsentSnapshot Snapshot() => new(
        Enabled, AgreementVersion, ShareHistory, EnabledAt, Epoch, PolicyRevision,
        (ExcludedPaths ?? []).ToArray(), Installation);
}

public sealed class SharedPreferenceStore : ISharedConsentSource
{
    private readonly string _path;
    internal string StorageDirectory => Path.GetDirectoryName(_path)!;
    public string? LastError { get; private set; }
    /// <summary>
    /// Serializes LoadAsync and SaveAsync, so the cache fields and the file are touched by one call
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set after the first load or any save; from then on the cache, not the file, answers
    /// LoadAsync.
    /// </summary>
    private bool _loaded;
    private SharedPreferences _current = new();
    public SharedPreferenceStore(string? directory = null)
    {
        _path = Path.Combine(directory ?? AppDataDirectory.GetPath(), "shared-experience.bin");
    }

    public async Task<SharedPreferences> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_loaded) return Copy(_current);
            _loaded = true;
            // A missing file is not an error: the disabled defaults stay and LastError is
            // untouched.
            if (!File.Exists(_path)) return Copy(_current);
            try
            {
                const int maxFileBytes = 1024 * 1024;
                // Files over 1 MiB (1,048,576 bytes) are rejected before reading and handled by
                // the catch below like corrupt data.
                if (new FileInfo(_path).Length > maxFileBytes) throw new InvalidDataException();
                byte[] encrypted = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
                byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                try
                {
                    var decoded = JsonSerializer.Deserialize<SharedPreferences>(plain) ?? new();
                    // Validate throws InvalidDataException, so out-of-range content also lands in
                    // the catch and resets to defaults.
                    Validate(decoded);
                    _current = Copy(decoded);
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
                // 旧版本协议的同意记录不能沿用为开启状态。
                if (_current.AgreementVersion != SharedConsentSnapshot.CurrentAgreementVersion)
                    _current = _current with { Enabled = false };
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                or CryptographicException or JsonException)
            {
                // 启动必须容错：共享密文无法读取时安全地恢复为关闭状态。
                _current = new();
                LastError = Localization.L.T("共享设置无法读取，功能已保持关闭。");
            }
            return Copy(_current);
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(SharedPreferences preferences, CancellationToken cancellationToken = default)
    {
        // Invalid input throws here, before the gate is taken, so the cache, LastError and the
        // file stay unchanged.
        Validate(preferences);
        preferences = Copy(preferences);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Unique per save; writing here first and then moving means the target is only replaced by
        // a fully written file.
        string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Until the move succeeds, the cache holds the new values with sharing off.
            _current = preferences with { Enabled = false };
            _loaded = true;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(preferences);
            byte[] encrypted;
            try
            {
                const int maxPlainBytes = 1024 * 1024;
                if (plain.Length > maxPlainBytes) throw new InvalidDataException();
                encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
            await File.WriteAllBytesAsync(temporary, encrypted, cancellationToken).ConfigureAwait(false);
            // Cancellation after the write still skips the move, so the old file stays in place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, _path, overwrite: true);
            _current = preferences; _loaded = true; LastError = null;
        }
        catch (Exception)
        {
            // 落盘失败时也必须进入可恢复的关闭状态，不能保留已取消或未保存的开启状态。
            _current = preferences with { Enabled = false };
            _loaded = true;
            LastError = Localization.L.T("本次共享已暂停，但设置未能保存到磁盘；重新启动后请再次确认共享状态。");
            throw;
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } finally { _gate.Release(); } }
    }

    /// <summary>
    /// If the save fails, SaveAsync has already left the cache disabled before rethrowing.
    /// </summary>
    public async Task SuspendAsync(CancellationToken cancellationToken = default)
    {
        var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // 只改变 Enabled，保留同意记录；否则会留下“开启但协议版本为空”的自相矛盾状态。
        await SaveAsync(current with { Enabled = false }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SharedConsentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => (await LoadAsync(cancellationToken).ConfigureAwait(false)).Snapshot();

    /// <summary>
    /// Only the ExcludedPaths array is duplicated; Installation and the other members are shared
    /// with the source record.
    /// </summary>
    private static SharedPreferences Copy(SharedPreferences preferences) =>
        preferences with { ExcludedPaths = preferences.ExcludedPaths?.ToArray() };

    /// <summary>
    /// Rejects, for example, an Epoch of -1, 501 excluded paths, a relative path such as "docs\a",
    /// a version string that is null or over 100 characters, or an Installation with a blank id or
    /// a token over 200 characters.
    /// </summary>
    private static void Validate(SharedPreferences preferences)
    {
        if (preferences.Epoch < 0 || (preferences.ExcludedPaths?.Length ?? 0) > 500
            || preferences.AgreementVersion is null || preferences.PolicyRevision is null
            || preferences.LastOfferedVersion is null || preferences.AgreementVersion.Length > 100
            || preferences.PolicyRevision.Length > 100 || preferences.LastOfferedVersion.Length > 100
            || preferences.ExcludedPaths?.Any(path =>
                string.IsNullOrWhiteSpace(path) || path.Length > 32_767
                || !Path.IsPathFullyQualified(path)) == true
            || preferences.Installation is { } installation
               && (installation.Epoch < 0
                   || string.IsNullOrWhiteSpace(installation.InstallationId)
                   || string.IsNullOrWhiteSpace(installation.ManagementToken)
                   || installation.InstallationId.Length > 100
                   || installation.ManagementToken.Length > 200))
        {
            throw new InvalidDataException(Localization.L.T("共享设置无效，未启用共享。"));
        }
    }
}
