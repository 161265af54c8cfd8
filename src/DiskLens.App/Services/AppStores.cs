/*
 * Resolves the app's data folder and stores two things in it: user settings as indented JSON, and
 * an API key encrypted with Windows DPAPI for the current user. Settings are normalized both when
 * loaded and when saved. Any load failure falls back to defaults, or to an empty key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiskLens.App.Models;
using DiskLens.App.Localization;
using DiskLens.Core.Models;

namespace DiskLens.App.Services;

internal static class AppDataDirectory
{
    public static string GetPath()
    {
        var overridden = Environment.GetEnvironmentVariable("DISKLENS_DATA_DIRECTORY");
        // A blank override falls back to the roaming AppData "DiskLens" folder. A relative
        // override is resolved against the current directory.
        return string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DiskLens")
            : Path.GetFullPath(overridden);
    }
}

public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;

    public AppSettingsStore()
    {
        _settingsPath = Path.Combine(AppDataDirectory.GetPath(), "settings.json");
    }

    public async Task<AppSettings> LoadAsync()
    {
        // A missing file, a JSON null or any exception while reading returns the default settings.
        if (!File.Exists(_settingsPath)) return AppSettings.Default();
        try
        {
            await using var stream = File.OpenRead(_settingsPath);
            var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions).ConfigureAwait(false)
                ?? AppSettings.Default();
            // Legacy values are cleared before the profile is resolved, so ResolveProfile sees the
            // emptied endpoint and model.
            loaded = NormalizeLegacyAiDefaults(loaded);
            return loaded with
            {
                AiConnectionProfileId = AiConnectionOption.ResolveProfile(loaded),
                MaxAiBatchSize = AppSettings.NormalizeAiBatchSize(loaded.MaxAiBatchSize),
                ThemeId = ThemeCatalog.Normalize(loaded.ThemeId),
                Language = L.Normalize(loaded.Language)
            };
        }
        catch { return AppSettings.Default(); }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        var directory = Path.GetDirectoryName(_settingsPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // File.Create truncates an existing settings file. The profile id is resolved only on
        // load, not here.
        await using var stream = File.Create(_settingsPath);
        var normalized = settings with
        {
            MaxAiBatchSize = AppSettings.NormalizeAiBatchSize(settings.MaxAiBatchSize),
            ThemeId = ThemeCatalog.Normalize(settings.ThemeId),
            Language = L.Normalize(settings.Language)
        };
        await JsonSerializer.SerializeAsync(stream, normalized, SerializerOptions).ConfigureAwait(false);
    }

    private static AppSettings NormalizeLegacyAiDefaults(AppSettings settings)
    {
        // Only OpenAI-compatible settings carry the old local defaults that need clearing.
        if (settings.ProviderKind != AiProviderKind.OpenAiCompatible)
            return settings;
        var legacyEndpoint = string.Equals(settings.AiEndpoint, "http://localhost:11434", StringComparison.OrdinalIgnoreCase);
        var legacyModel = string.Equals(settings.AiModel, "qwen2.5:7b", StringComparison.OrdinalIgnoreCase);
        return legacyEndpoint || legacyModel
            ? settings with { AiEndpoint = string.Empty, AiModel = string.Empty }
            : settings;
    }
}

public sealed class AppSecretStore
{
    private readonly string _apiKeyPath;

    public AppSecretStore()
    {
        _apiKeyPath = Path.Combine(AppDataDirectory.GetPath(), "api-key.bin");
    }

    public async Task<string> LoadApiKeyAsync()
    {
        if (!File.Exists(_apiKeyPath)) return string.Empty;
        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(_apiKeyPath).ConfigureAwait(false);
            // CurrentUser scope with no extra entropy means only the same Windows user can decrypt
            // the key. Any failure yields an empty key.
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return string.Empty; }
    }

    public async Task SaveApiKeyAsync(string? apiKey)
    {
        var directory = Path.GetDirectoryName(_apiKeyPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // A blank key deletes the stored file instead of encrypting an empty value.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            if (File.Exists(_apiKeyPath)) File.Delete(_apiKeyPath);
            return;
        }
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(_apiKeyPath, bytes).ConfigureAwait(false);
    }
}
