/*
 * Decides whether a candidate path lies under a registered Windows software installation and, when
 * the files there carry matching signed product metadata, returns a verified identity with a major
 * version. Registrations come from two environment variables and from per-user and per-machine
 * registry keys in both registry views. They are cached for a minute behind a single semaphore.
 * Each candidate is matched to the one registered root that contains it, provided no other
 * registered root is nested inside. Verification checks Authenticode signatures through
 * WinVerifyTrust, reads file version resources, and memoizes per-file evidence keyed on size and
 * write time. A lookup snapshot freezes the registration list into a path-segment tree so registry
 * refreshes do not affect it, and it memoizes one verification task per root.
 */
using DiskLens.Core.Models;
using DiskLens.Core.SharedKnowledge;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using CoreFingerprintExtractor = DiskLens.Core.SharedKnowledge.SharedFingerprintExtractor;

namespace DiskLens.App.Services.SharedKnowledge;

public sealed partial class WindowsSoftwareIdentityResolver : ISoftwareIdentityResolver
{
    /// <summary>
    /// Upper bound, in characters, for registry strings and for name or version metadata; longer
    /// values are treated as absent or invalid.
    /// </summary>
    private const int MaximumMetadataLength = 256;
    /// <summary>
    /// Roots with more top-level executables than this are skipped; enumeration reads one extra
    /// file so overflow is detected without listing the whole directory.
    /// </summary>
    private const int MaximumExecutables = 12;
    /// <summary>
    /// Serializes every read and write of _registrations, _refreshedAt and _productCache, none of
    /// which is synchronized on its own.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Per-file evidence keyed by path without case sensitivity. An entry is reused only while the
    /// file's length and last write time still match. A null Evidence is cached too, so an unsigned
    /// file is not re-verified until it changes.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Write, ProductEvidence? Evidence)> _productCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until the first refresh; afterwards an array ordered longest root first.
    /// </summary>
    private IReadOnlyList<Registration>? _registrations;
    /// <summary>
    /// UTC time of the last registry read, compared against a one-minute window.
    /// </summary>
    private DateTimeOffset _refreshedAt;

    /// <summary>
    /// Offloads the blocking registry, file and signature work to the thread pool; the token both
    /// cancels scheduling and is observed inside.
    /// </summary>
    public Task<VerifiedSoftwareInstallation?> ResolveAsync(AiCandidateRecord candidate, CancellationToken cancellationToken = default) =>
        Task.Run(() => ResolveCoreAsync(candidate, cancellationToken), cancellationToken);

    /// <summary>
    /// Copies the current registration list under the gate, refreshing it first if it is stale; on
    /// non-Windows hosts the snapshot is empty and resolves nothing.
    /// </summary>
    public async Task<ISoftwareIdentityResolver> CreateLookupSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
            return new LookupSnapshot(this, Array.Empty<Registration>());
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RefreshRegistrationsIfNeeded();
            return new LookupSnapshot(this, _registrations!.ToArray());
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<string>> GetRegisteredRootsAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<string>();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RefreshRegistrationsIfNeeded();
            cancellationToken.ThrowIfCancellationRequested();
            // Returns each registered root once, compared without case, in the longest-first order
            // set by ReadRegistrations.
            return _registrations!.Select(registration => registration.Root)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Caller must hold _gate. Reloads when nothing is loaded or the last load is over a minute
    /// old, and empties the product cache at the same time so evidence never outlives the
    /// registration set it was read under.
    /// </summary>
    private void RefreshRegistrationsIfNeeded()
    {
        if (_registrations == null || _refreshedAt < DateTimeOffset.UtcNow.AddMinutes(-1))
        {
            _registrations = ReadRegistrations();
            _refreshedAt = DateTimeOffset.UtcNow;
            _productCache.Clear();
        }
    }

    /// <summary>
    /// Holds the gate for the whole run, so registry reads, cache use and signature checks never
    /// overlap between calls. Snapshot callers pass their own registration list and a pre-selected
    /// root; direct callers use the live list and SelectUncontestedRoot. Verification failures,
    /// including the listed I/O, access, argument and cryptographic exceptions, yield null rather
    /// than an exception.
    /// </summary>
    private async Task<VerifiedSoftwareInstallation?> ResolveCoreAsync(AiCandidateRecord candidate, CancellationToken cancellationToken,
        IReadOnlyList<Registration>? lookupRegistrations = null, string? lookupRoot = null)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The snapshot path has already acquired the complete immutable registration list and
            // selected the exact root through its local subtree containing no other registration.
            // Do not refresh against a later registry state.
            if (lookupRegistrations == null)
                RefreshRegistrationsIfNeeded();
            if (!SafePath(candidate.Path))
                return null;
            var registered = lookupRegistrations ?? _registrations!;
            var selectedRoot = lookupRoot ?? SelectUncontestedRoot(candidate.Path, registered.Select(x => x.Root).ToArray());
            if (selectedRoot == null)
                return null;
            var rootRegistrations = registered.Where(x => string.Equals(x.Root, selectedRoot, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Registrations were deduplicated by Identity, so more than one distinct Identity here
            // means conflicting entries for the same folder, differing in kind, name, publisher or
            // version; the root is then rejected.
            if (rootRegistrations.Select(x => x.Identity).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                return null;
            // After the check above a single identity remains, so only the first registration is
            // examined.
            foreach (var registration in rootRegistrations.Take(1))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // In the snapshot path the candidate path was replaced with the root itself, so
                // this check passes there.
                if (!CoreFingerprintExtractor.IsSameOrDescendant(candidate.Path, registration.Root))
                    continue;
                try
                {
                    if (!SafePath(registration.Root))
                        continue;
                    // Kind "android-sdk" comes only from the environment variables or the
                    // dedicated registry key, always with version "0", so the major version is
                    // taken from the emulator package file instead of the registration.
                    if (registration.Software == "android-sdk")
                    {
                        var emulatorPath = Path.Combine(registration.Root, "emulator", "emulator.exe");
                        var adbPath = Path.Combine(registration.Root, "platform-tools", "adb.exe");
                        var emulatorProperties = ReadProperties(Path.Combine(registration.Root, "emulator", "source.properties"));
                        var adbProperties = ReadProperties(Path.Combine(registration.Root, "platform-tools", "source.properties"));
                        // Every test must pass. The emulator package file must name the expected
                        // path and description, and both package revisions must yield a major. The
                        // two emulator subfolders must exist and pass the path check, and both
                        // executables must be signed with the expected signer name, compared
                        // without case. For example, Pkg.Revision "35.1.4" gives major "35".
                        if (emulatorProperties.GetValueOrDefault("Pkg.Path") != "emulator" ||
                            emulatorProperties.GetValueOrDefault("Pkg.Desc") != "Android Emulator" ||
                            !TryMajor(emulatorProperties.GetValueOrDefault("Pkg.Revision"), out var major) ||
                            !TryMajor(adbProperties.GetValueOrDefault("Pkg.Revision"), out var adbMajor) ||
                            !Directory.Exists(Path.Combine(registration.Root, "emulator", "qemu")) ||
                            !SafePath(Path.Combine(registration.Root, "emulator", "qemu")) ||
                            !Directory.Exists(Path.Combine(registration.Root, "emulator", "lib64")) ||
                            !SafePath(Path.Combine(registration.Root, "emulator", "lib64")) ||
                            !TrustedFile(emulatorPath, "Google LLC") ||
                            !TrustedFile(adbPath, "Google LLC"))
                            continue;
                        return new VerifiedSoftwareInstallation("android-sdk", major, registration.Root, true, true, true);
                    }

                    // Kind "wegame" is assigned in ReadRegistrations only when the display name
                    // normalizes to "wegame" and the publisher passes the same publisher check
                    // used here.
                    if (registration.Software == "wegame")
                    {
                        var executable = Path.Combine(registration.Root, "wegame.exe");
                        // WeGame's stable signed file model is intentionally launcher-only. Other
                        // scoped files may legitimately use their own product metadata, and game engine
                        // files remain content rather than distribution-controlled executables.
                        var evidence = ReadProductEvidence(executable);
                        // The launcher must be signed, and both its signer and company must pass
                        // the publisher check. Its product name must normalize to "wegame", and
                        // its product version major must equal the registration's DisplayVersion
                        // major; for example, "5.2.1" against "5.0" passes with major "5".
                        if (evidence == null || !IsKnownTencent(evidence.SignerName) ||
                            !TryNormalizePublicMetadata(evidence.ProductName, out var product) || product != "wegame" ||
                            !IsKnownTencent(evidence.CompanyName) || !TryMajor(evidence.ProductVersion, out var productMajor) ||
                            !TryMajor(registration.Version, out var registrationMajor) || productMajor != registrationMajor)
                            continue;
                        return new VerifiedSoftwareInstallation("wegame", productMajor, registration.Root, true, true, true);
                    }

                    var topLevelExecutables = Directory.EnumerateFiles(registration.Root, "*.exe", SearchOption.TopDirectoryOnly)
                        .Take(MaximumExecutables + 1).ToArray();
                    // A scoped installation root does not imply that it contains only one
                    // product. Inspect the ordinary top-level executable identities, but require every
                    // parsed independent identity to be identical before trusting the registration.
                    // This rejects a root that contains multiple different products
                    // without copying disjoint files into a false multi-product summary.
                    if (topLevelExecutables.Length > MaximumExecutables)
                        continue;
                    // Holds the distinct key and major pairs from signed executables whose
                    // metadata agrees with the registration; executables that fail the checks add
                    // nothing instead of causing rejection.
                    var identities = new HashSet<(string SoftwareKey, string VersionMajor)>();
                    foreach (var executable in topLevelExecutables)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var evidence = ReadProductEvidence(executable);
                        if (evidence == null || !TryCreatePublicIdentity(
                            registration.Name, registration.Publisher, registration.Version,
                            evidence.ProductName, evidence.CompanyName, evidence.ProductVersion, evidence.SignerName,
                            out var key, out var major))
                            continue;
                        identities.Add((key, major));
                    }
                    // Exactly one distinct pair is required. No match, or two products or two
                    // majors under one root, falls through to null.
                    if (identities.Count == 1)
                    {
                        var identity = identities.Single();
                        return new VerifiedSoftwareInstallation(identity.SoftwareKey, identity.VersionMajor,
                            registration.Root, true, true, true);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
                    or ArgumentException or CryptographicException)
                {
                }
            }
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Gathers environment roots first. Then, for each hive and view, it reads the dedicated SDK
    /// key and every uninstall entry with a usable InstallLocation. An access failure on one entry
    /// skips that entry, and one on a hive or view skips that view.
    /// </summary>
    private static IReadOnlyList<Registration> ReadRegistrations()
    {
        var values = new List<Registration>();
        foreach (var variable in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
            if (TryRoot(Environment.GetEnvironmentVariable(variable), out var environmentRoot))
                values.Add(new Registration(Software: "android-sdk", Root: environmentRoot,
                    Name: "Android SDK Tools", Publisher: "Google LLC", Version: "0"));
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var appKey = baseKey.OpenSubKey(@"SOFTWARE\Android SDK Tools");
                if (TryRoot(appKey?.GetValue("Path") as string, out var appRoot))
                    values.Add(new Registration(Software: "android-sdk", Root: appRoot,
                        Name: "Android SDK Tools", Publisher: "Google LLC", Version: "0"));

                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null)
                    continue;
                var subKeyNames = uninstall.GetSubKeyNames();
                // More than 5000 entries discards everything collected so far, including
                // environment roots, not just this view.
                if (subKeyNames.Length > 5000)
                    return Array.Empty<Registration>();
                foreach (var subKeyName in subKeyNames)
                {
                    try
                    {
                        using var entryKey = uninstall.OpenSubKey(subKeyName);
                        var displayName = BoundedRegistrationValue(entryKey, "DisplayName");
                        var publisher = BoundedRegistrationValue(entryKey, "Publisher");
                        // Entries without an existing, fully qualified install folder are ignored;
                        // a name, publisher or version that is missing or too long becomes an
                        // empty string.
                        if (!TryRoot(entryKey?.GetValue("InstallLocation") as string, out var installLocation))
                            continue;
                        // Entries not recognized as the launcher become kind "app" and go through
                        // the generic executable comparison in ResolveCoreAsync.
                        var software = TryNormalizePublicMetadata(displayName, out var normalizedName)
                            && normalizedName == "wegame" && IsKnownTencent(publisher) ? "wegame" : "app";
                        values.Add(new Registration(Software: software, Root: installLocation,
                            Name: displayName, Publisher: publisher, Version: BoundedRegistrationValue(entryKey, "DisplayVersion")));
                    }
                    catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                    }
                }
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
            }
        }

        // Duplicates arise, for example, when both environment variables name the same folder; the
        // first occurrence is kept.
        return values.DistinctBy(x => x.Identity, StringComparer.OrdinalIgnoreCase)
            // Order the longest roots first, independently from operating-system enumeration order.
            .OrderByDescending(x => x.Root.Length).ThenBy(x => x.Root, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns an empty string for a missing, non-string or over-long value, so Registration fields
    /// are never null.
    /// </summary>
    private static string BoundedRegistrationValue(RegistryKey? key, string name)
    {
        var value = key?.GetValue(name) as string;
        return value != null && value.Length <= MaximumMetadataLength ? value : "";
    }

    /// <summary>
    /// Accepts only a fully qualified path of up to 4096 characters that still exists as a
    /// directory after normalization. Trailing separators are removed, so "C:\Tools\App\" becomes
    /// "C:\Tools\App". A drive root such as "C:\" trims to "C:" and fails the length test, as does
    /// any result of three characters or fewer.
    /// </summary>
    private static bool TryRoot(string? value, out string root)
    {
        root = "";
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || !Path.IsPathFullyQualified(value)) return false;
        try
        {
            var normalized = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (normalized.Length <= 3 || !SafePath(normalized) || !Directory.Exists(normalized)) return false;
            root = normalized;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Extracts the leading number of a dotted version with one to four parts and an optional - or
    /// + suffix, dropping leading zeros. "10.0.19041.1" gives "10" and "007.2-beta" gives "7",
    /// while "1.2.3.4.5" or "v1.0" fail and leave major empty.
    /// </summary>
    private static bool TryMajor(string? value, out string major)
    {
        major = "";
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumMetadataLength || value.Any(char.IsControl)) return false;
        var match = Regex.Match(value.Trim(), @"^([0-9]{1,4})(?:\.[0-9]{1,9}){0,3}(?:[-+][A-Za-z0-9.-]{1,64})?$", RegexOptions.CultureInvariant);
        if (match.Success)
            major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        return match.Success;
    }

    /// <summary>
    /// Chooses a root only if exactly one distinct registered root satisfies
    /// IsSameOrDescendant(candidate, root). Two nested roots that both match give two results and
    /// null, so the outer root cannot claim files of the inner installation.
    /// </summary>
    private static string? SelectUncontestedRoot(string candidate, IReadOnlyList<string> roots)
    {
        var matches = roots.Where(root => CoreFingerprintExtractor.IsSameOrDescendant(candidate, root))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(root => root.Length).ToArray();
        if (matches.Length != 1)
            return null;
        var selected = matches[0];
        // If another registered root is also a descendant of the candidate, the deepest local object
        // is ambiguous. Never trust a branch around a concealed deeper supplier root.
        return roots.Any(root => !string.Equals(root, selected, StringComparison.OrdinalIgnoreCase)
            && CoreFingerprintExtractor.IsSameOrDescendant(root, candidate))
            ? null
            : selected;
    }

    /// <summary>
    /// Builds a stable key for one signed executable that agrees with its registration. The
    /// registry publisher, file company and signer must normalize to the same company once legal
    /// suffixes are dropped, and the registration and file versions must share a major. For
    /// example, "Example Corp.", "Example Corporation" and "Example Corp" all become "example".
    /// </summary>
    private static bool TryCreatePublicIdentity(string registrationName, string registrationPublisher, string registrationVersion,
        string? productName, string? companyName, string? productVersion, string? signerName, out string softwareKey, out string versionMajor)
    {
        versionMajor = softwareKey = "";
        if (!TryNormalizeCompany(registrationPublisher, out var normalizedRegistrationCompany)
            || !TryNormalizeCompany(companyName, out var normalizedCompany)
            || normalizedRegistrationCompany != normalizedCompany
            || !TryNormalizeCompany(signerName, out var normalizedSigner) || normalizedSigner != normalizedCompany
            || !TryNormalizePublicMetadata(productName, out var normalizedProduct)
            || !TryNormalizePublicMetadata(registrationName, out var normalizedRegistrationName)
            || !TryMajor(registrationVersion, out var registrationMajor)
            || !TryMajor(productVersion, out var productMajor) || registrationMajor != productMajor)
            return false;

        // Windows-defined installer scope/architecture suffixes are not separate publishers and
        // must not make clean, per-machine, and user-scoped installers of one signed product disagree.
        var displayName = registrationName.Trim();
        // Removes up to three trailing scope tags, one per pass; "Example Editor (x64) (user)"
        // becomes "Example Editor".
        for (var i = 0; i < 3; i++)
            displayName = Regex.Replace(displayName,
                @"\s+\((?:x64|x86|arm64|64-bit|32-bit|user|system|machine|per-user|per-machine)\)\s*$", "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!TryNormalizePublicMetadata(displayName, out var strippedDisplayName))
            return false;

        // A trailing registration version is not part of the product name.
        if (TryNormalizePublicMetadata(registrationVersion, out var normalizedRegistrationVersion)
            && strippedDisplayName.EndsWith(" " + normalizedRegistrationVersion, StringComparison.Ordinal))
        {
            normalizedRegistrationName = strippedDisplayName;
            // With version "2.1", normalized to "2 1", the name "example editor 2 1" becomes
            // "example editor".
            strippedDisplayName = normalizedRegistrationName[..^(normalizedRegistrationVersion.Length + 1)];
        }
        // A publisher's space-delimited marketing token may be prepended to a separately registered
        // marketing name. Accept only a whole-token publisher prefix that leaves the other
        // marketing token intact.
        var registrationProductSuffix = WithoutPublisherPrefix(strippedDisplayName, normalizedCompany);
        // Both sides lose a leading company token before comparing. With company "example", the
        // registration "example editor" and the product "Editor" both reduce to "editor" and
        // match.
        var productSuffix = WithoutPublisherPrefix(normalizedProduct, normalizedCompany);
        if (registrationProductSuffix != productSuffix) return false;

        // Hashes the company and the file's full normalized product name, not the prefix-stripped
        // form, joined by NUL so the two parts cannot run together. The key is "app-" followed by
        // 64 lowercase hex characters.
        var seed = Encoding.UTF8.GetBytes(normalizedCompany + "\0" + normalizedProduct);
        softwareKey = "app-" + Convert.ToHexString(SHA256.HashData(seed)).ToLowerInvariant();
        versionMajor = productMajor;
        return true;
    }

    /// <summary>
    /// Removes the publisher only as a whole leading token followed by a space; "examplesoft
    /// editor" is unchanged for publisher "example".
    /// </summary>
    private static string WithoutPublisherPrefix(string product, string publisher)
    {
        if (!product.StartsWith(publisher + " ", StringComparison.Ordinal))
            return product;
        return product[(publisher.Length + 1)..];
    }

    /// <summary>
    /// Drops trailing legal-form tokens while more than one token remains: "example co ltd" becomes
    /// "example", but a lone "inc" is kept.
    /// </summary>
    private static bool TryNormalizeCompany(string? value, out string normalized)
    {
        if (!TryNormalizePublicMetadata(value, out normalized))
            return false;
        var tokens = normalized.Split(' ').ToList();
        while (tokens.Count > 1 && tokens[^1] is "inc" or "llc" or "ltd" or "incorporated" or "limited" or "company" or "corp" or "corporation" or "co")
            tokens.RemoveAt(tokens.Count - 1);
        normalized = string.Join(' ', tokens);
        return normalized.Length > 0;
    }

    /// <summary>
    /// Rejects empty or over-long values, control, format, surrogate or private-use characters, and
    /// slashes, backslashes or colons. It then applies NFKC and invariant lowercase. Letters,
    /// digits, '#' and '+' are kept, and every other run collapses to one space before the ends are
    /// trimmed, so "Example Editor, Pro!" becomes "example editor pro".
    /// </summary>
    private static bool TryNormalizePublicMetadata(string? value, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumMetadataLength
            || value.Any(character => char.IsControl(character)
                || char.GetUnicodeCategory(character) is UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse)
            || value.IndexOfAny(new[] { '\\', '/', ':', '\0' }) >= 0)
            return false;
        string text;
        try { text = value.Normalize(NormalizationForm.FormKC).ToLowerInvariant(); }
        catch (ArgumentException) { return false; }
        // Checked again because compatibility normalization can map other characters, such as
        // fullwidth forms, onto these.
        if (text.IndexOfAny(new[] { '\\', '/', ':', '\0' }) >= 0) return false;
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (char.IsLetterOrDigit(character) || character is '#' or '+') builder.Append(character);
            else if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
        }
        normalized = builder.ToString().Trim();
        // NFKC can lengthen text, so the length bound is applied again to the result.
        return normalized.Length is > 0 and <= MaximumMetadataLength;
    }

    /// <summary>
    /// True when the name, after company normalization, equals one of two fixed forms; a trailing
    /// legal suffix such as "Limited" does not matter.
    /// </summary>
    private static bool IsKnownTencent(string? value) =>
        TryNormalizeCompany(value, out var normalized) && normalized is "tencent" or "tencent technology shenzhen";

    /// <summary>
    /// Reads key=value pairs whose key starts with "Pkg.", splitting at the first '=' and trimming
    /// only the value; the first of any duplicate keys wins. A missing, rejected or oversized file
    /// (over 16384 bytes) yields an empty dictionary, which makes the caller's checks fail.
    /// </summary>
    private static Dictionary<string, string> ReadProperties(string path)
    {
        if (!SafePath(path) || !File.Exists(path) || new FileInfo(path).Length > 16384)
            return new Dictionary<string, string>();
        return File.ReadAllLines(path).Where(line => line.StartsWith("Pkg.", StringComparison.Ordinal) && line.Contains('='))
            .Select(line => line.Split('=', 2)).GroupBy(parts => parts[0]).ToDictionary(group => group.Key, group => group.First()[1].Trim());
    }

    /// <summary>
    /// Passes only when the file has verified signature evidence and its certificate simple name
    /// equals the expected publisher, ignoring case.
    /// </summary>
    private bool TrustedFile(string path, string expectedPublisher)
    {
        var evidence = ReadProductEvidence(path);
        return evidence != null && string.Equals(evidence.SignerName, expectedPublisher, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caller must hold _gate, since _productCache is a plain dictionary. Returns signed version
    /// metadata or null. The file's length and write time are sampled before and after
    /// verification, and only an unchanged file is cached.
    /// </summary>
    private ProductEvidence? ReadProductEvidence(string path)
    {
        try
        {
            if (!SafePath(path) || !File.Exists(path)) return null;
            var before = new FileInfo(path);
            var length = before.Length;
            var modified = before.LastWriteTimeUtc;
            if (_productCache.TryGetValue(path, out var cached)
                && cached.Length == length && cached.Write == modified)
                return cached.Evidence;
            // Version resources are read only for files whose signature verifies, so metadata from
            // an unsigned file never becomes evidence.
            var signedIdentity = VerifyAuthenticode(path);
            ProductEvidence? evidence = null;
            if (signedIdentity != null)
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                evidence = new ProductEvidence(info.ProductName, info.CompanyName, info.ProductVersion, signedIdentity);
            }
            // Unsigned scoped metadata is informational only. If the independently observed file
            // changes while identity is read, return no product evidence for this snapshot and do
            // not publish a cache entry that describes neither before nor after state.
            before.Refresh();
            if (!before.Exists || before.Length != length || before.LastWriteTimeUtc != modified || !SafePath(path))
                return null;
            _productCache[path] = (length, modified, evidence);
            return evidence;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or System.Security.SecurityException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the signer's simple name when WinVerifyTrust returns zero and the name passes
    /// metadata normalization; otherwise it returns null. The file-info structure is copied into
    /// unmanaged memory because the trust data refers to it by pointer.
    /// </summary>
    private static string? VerifyAuthenticode(string path)
    {
        var fileInfo = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), Path = path };
        var unmanagedFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, unmanagedFileInfo, false);
            var trustData = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,
                UnionChoice = 1,
                FileInfo = unmanagedFileInfo,
                ProviderFlags = 4112u
            };
            var actionId = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            if (WinVerifyTrust(new IntPtr(-1), ref actionId, ref trustData) != 0) return null;
            using var rawCertificate = X509Certificate.CreateFromSignedFile(path);
            using var certificate = new X509Certificate2(rawCertificate);
            var signer = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return TryNormalizePublicMetadata(signer, out _) ? signer : null;
        }
        finally
        {
            // DestroyStructure frees the path string marshaled by StructureToPtr before the block
            // itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(unmanagedFileInfo);
            Marshal.FreeHGlobal(unmanagedFileInfo);
        }
    }

    // Use the immutable root list captured before the async extraction boundary; scans may refresh
    // the resolver's private registration set concurrently, but must not change this artifact.
    private sealed class LookupSnapshot : ISoftwareIdentityLookupSnapshot, ISoftwareIdentityResolver
    {
        private readonly WindowsSoftwareIdentityResolver _owner;
        /// <summary>
        /// Tree keyed by path segment without case. A node carries Registrations when a root ends
        /// there, and RegisteredSubtreeCount counts the roots at or below it.
        /// </summary>
        private readonly LookupRootNode _roots = new();
        /// <summary>
        /// One verification task per selected root, shared by every candidate that maps to that
        /// root; guarded by lock(_verified).
        /// </summary>
        private readonly Dictionary<string, Task<VerifiedSoftwareInstallation?>> _verified = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Splits each distinct root on backslashes and increments the count on every node along
        /// its path, including the top node. Roots C:\A and C:\A\B give A a count of 2 and B a
        /// count of 1.
        /// </summary>
        internal LookupSnapshot(WindowsSoftwareIdentityResolver owner, IReadOnlyList<Registration> registrations)
        {
            _owner = owner;
            foreach (var group in registrations.GroupBy(value => value.Root, StringComparer.OrdinalIgnoreCase))
            {
                var current = _roots;
                var path = new List<LookupRootNode> { current };
                foreach (var part in group.Key.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!current.Children.TryGetValue(part, out var next))
                        current.Children[part] = next = new LookupRootNode();
                    current = next;
                    path.Add(current);
                }
                current.Registrations = group.ToArray();
                foreach (var node in path)
                    node.RegisteredSubtreeCount++;
            }
        }

        /// <summary>
        /// Candidates resolve to their root, not their own path: the candidate is rewritten to the
        /// root before verification, so all files under one root share one result.
        /// </summary>
        public Task<VerifiedSoftwareInstallation?> ResolveAsync(AiCandidateRecord candidate, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var registrations = SelectRoot(candidate.Path)?.Registrations;
            if (registrations == null || registrations.Length != 1)
                return Task.FromResult<VerifiedSoftwareInstallation?>(null);
            var selectedRoot = registrations[0].Root;
            lock (_verified)
            {
                // The lookup snapshot never reads the resolver's mutable registration cache. Memoize
                // by the selected root once exactly one registration has been selected for that root.
                if (_verified.TryGetValue(selectedRoot, out var existing)) return existing;
                // Later callers for the same root receive this same task, so the verification
                // observes the token passed by the first caller.
                var task = _owner.ResolveCoreAsync(candidate with { Path = selectedRoot },
                    cancellationToken, registrations, selectedRoot);
                _verified[selectedRoot] = task;
                return task;
            }
        }

        public Task<ISoftwareIdentityResolver> CreateLookupSnapshotAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<ISoftwareIdentityResolver>(this);
        }

        /// <summary>
        /// Tree-only check with no file or registry access; true means ResolveAsync will reach
        /// verification, not that verification will succeed.
        /// </summary>
        public bool MayResolvePath(string normalizedLocalPath) =>
            SelectRoot(normalizedLocalPath) != null;

        /// <summary>
        /// Walks the path's segments down the tree, counting the registered nodes it passes, and
        /// stops at the first segment with no child. With roots C:\A and C:\A\B, the path C:\A\C\f
        /// passes only A and returns it. C:\A\B\f passes two and returns null, and C:\A itself ends
        /// on A with a subtree count of 2 and returns null.
        /// </summary>
        private LookupRootNode? SelectRoot(string path)
        {
            var current = _roots;
            LookupRootNode? selected = null;
            var selectedCount = 0;
            var pathComplete = true;
            foreach (var part in path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!current.Children.TryGetValue(part, out var next))
                {
                    pathComplete = false;
                    break;
                }
                current = next;
                if (current.Registrations != null)
                {
                    selectedCount++;
                    selected = current;
                }
            }
            if (selectedCount != 1 || selected?.Registrations?.Length != 1)
                return null;
            // If the path ends at a node whose subtree holds another registration, never pair the
            // registration with it.
            return pathComplete && current.RegisteredSubtreeCount > (current.Registrations == null ? 0 : 1)
                ? null : selected;
        }

        private sealed class LookupRootNode
        {
            internal Registration[]? Registrations;
            /// <summary>
            /// Registered roots at this node or below; used to refuse a path that ends on or above
            /// a root with other roots beneath it.
            /// </summary>
            internal int RegisteredSubtreeCount;
            internal readonly Dictionary<string, LookupRootNode> Children = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed record Registration(string Software, string Root, string Name, string Publisher, string Version)
    {
        /// <summary>
        /// NUL-joined key used for deduplication and conflict detection; Name, Publisher and
        /// Version are trimmed, but Root and Software are compared as stored.
        /// </summary>
        public string Identity => string.Join('\0', Root, Software, Name.Trim(), Publisher.Trim(), Version.Trim());
    }
    /// <summary>
    /// Version-resource fields plus the verified signer's simple name; created only for files whose
    /// signature verified.
    /// </summary>
    private sealed record ProductEvidence(string? ProductName, string? CompanyName, string? ProductVersion, string? SignerName);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layouts mirror the native structures passed to WinVerifyTrust, so field order and
    /// sizes must stay as they are; Size is filled from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr Policy;
        public IntPtr Sip;
        public uint UiChoice;
        public uint Revocation;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr Url;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
