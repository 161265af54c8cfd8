/*
 * Decides whether a SharedFingerprint is well formed and whether it may be reused, by dispatching
 * on its RoleId prefix. "path3:" roles follow the purpose-path rules, "path2:" roles follow the
 * tree rules, and any other role is accepted only in a few fixed software/role/shape combinations.
 * The text after the six-character prefix is split on '/' into segments drawn from the token
 * vocabularies below, and a file role ends with "file-" plus an extension token of the kind
 * ExtensionToken produces. CanReuse, IsOwnObservation and IsSharedPath all call IsValid first, so
 * the validity rules also bound what they accept.
 */
using System.Text.RegularExpressions;

namespace DiskLens.Core.SharedKnowledge;

public static class SharedFingerprintProtocol
{
    /// <summary>
    /// Comparison is ordinal and case-sensitive, so segments must already be lowercase to match.
    /// The set also holds volume, root, mask and the user-* tokens, which the purpose-path rules
    /// filter out again.
    /// </summary>
    private static readonly HashSet<string> Paths = new(
        "volume user-downloads user-documents user-desktop user-pictures user-videos user-music user-local user-roaming user-temp root mask cache caches temp tmp logs log crash crashes crashdumps reports backup backups downloads download updates update packages package data userdata user-data profiles profile config configuration settings preferences storage localstorage databases database db history cookies sessions session bin bin64 lib lib64 libexec runtime runtimes resources assets plugins extensions drivers include licenses license qemu emulator platform-tools build-tools platforms system-images tools cmdline-tools sdk ndk gradle build builds dist target obj node_modules vendor site-packages models weights checkpoints media music videos pictures documents projects project workspace workspaces src source tests test output outputs results"
            .Split(' '), StringComparer.Ordinal);

    private static readonly HashSet<string> Extensions = new(
        "tmp temp log cache part download lock exe dll so dylib sys msi msix zip 7z rar tar gz iso img vhd vhdx mp4 mkv mov avi mp3 wav flac jpg jpeg png gif webp pdf docx xlsx pptx txt json xml ini yaml yml toml db sqlite bin dat pak py js ts cs cpp h java onnx pt safetensors gguf other none"
            .Split(' '), StringComparer.Ordinal);

    /// <summary>
    /// These public strings repeat the vocabularies of the private sets as separate literals, so
    /// editing one does not change the other.
    /// </summary>
    public const string PathTokens = "volume user-downloads user-documents user-desktop user-pictures user-videos user-music user-local user-roaming user-temp root mask cache caches temp tmp logs log crash crashes crashdumps reports backup backups downloads download updates update packages package data userdata user-data profiles profile config configuration settings preferences storage localstorage databases database db history cookies sessions session bin bin64 lib lib64 libexec runtime runtimes resources assets plugins extensions drivers include licenses license qemu emulator platform-tools build-tools platforms system-images tools cmdline-tools sdk ndk gradle build builds dist target obj node_modules vendor site-packages models weights checkpoints media music videos pictures documents projects project workspace workspaces src source tests test output outputs results";
    public const string ExtensionTokens = "tmp temp log cache part download lock exe dll so dylib sys msi msix zip 7z rar tar gz iso img vhd vhdx mp4 mkv mov avi mp3 wav flac jpg jpeg png gif webp pdf docx xlsx pptx txt json xml ini yaml yml toml db sqlite bin dat pak py js ts cs cpp h java onnx pt safetensors gguf other none";
    public const string PurposeRootTokens = "os-users os-profile os-appdata os-local os-roaming os-locallow os-temp os-programdata os-programfiles os-programfiles-x86 os-downloads os-documents os-desktop os-pictures os-videos os-music os-windows os-windows-system32 os-windows-syswow64 os-windows-winsxs os-windows-assembly os-windows-fonts os-windows-installer os-windows-dotnet os-windows-systemapps os-windows-softwaredistribution os-windows-systemresources os-windows-serviceprofiles os-windows-speech-onecore os-windows-speech os-windows-boot os-windows-prefetch os-windows-uus os-windows-cursors os-windows-apppatch os-windows-rescache os-windows-inf os-windows-inputmethod os-windows-panther os-windows-globalization os-windows-servicing os-windows-appcompat os-windows-web os-windows-containers os-windows-ime os-windows-media os-windows-immersivecontrolpanel os-windows-shellexperiences os-windows-logs os-windows-inboxapps os-windows-diagnostics os-windows-provisioning os-windows-shellcomponents os-windows-ocr os-windows-diagtrack os-windows-security os-windows-pla os-windows-printdialog os-windows-help os-windows-resources os-profile-tool-cache os-profile-tool-nuget os-profile-tool-gradle os-profile-tool-codex os-profile-tool-vscode os-profile-tool-docker os-profile-tool-cargo os-profile-tool-rustup os-profile-tool-npm os-profile-tool-m2 os-profile-tool-p2 os-profile-tool-virtualenvs os-profile-tool-insightface os-profile-tool-android os-profile-tool-claude os-profile-tool-cursor";
    /// <summary>
    /// ValidConclusion only accepts a purpose that appears in this list.
    /// </summary>
    public static readonly string[] Purposes = ["cache", "runtime", "application", "configuration", "logs", "downloads", "user-data", "unknown"];

    public static bool IsPathToken(string value) => Paths.Contains(value);
    /// <summary>
    /// Normalises an extension to a token: leading dots are trimmed and the text is lowercased. An
    /// empty result gives "none", a known token is returned as is, and anything else gives "other".
    /// For example ".PNG" gives "png", ".xyz" gives "other" and "" gives "none".
    /// </summary>
    public static string ExtensionToken(string extension)
    {
        var value = extension.TrimStart('.').ToLowerInvariant();
        return value.Length == 0 ? "none" : Extensions.Contains(value) ? value : "other";
    }

    /// <summary>
    /// A null RoleId yields false through the null-conditional comparison.
    /// </summary>
    public static bool IsV2(SharedFingerprint f) =>
        f.RoleId?.StartsWith("path2:", StringComparison.Ordinal) == true;
    private static readonly HashSet<string> PurposeRoots = new(
        "os-users os-profile os-appdata os-local os-roaming os-locallow os-temp os-programdata os-programfiles os-programfiles-x86 os-downloads os-documents os-desktop os-pictures os-videos os-music os-windows os-windows-system32 os-windows-syswow64 os-windows-winsxs os-windows-assembly os-windows-fonts os-windows-installer os-windows-dotnet os-windows-systemapps os-windows-softwaredistribution os-windows-systemresources os-windows-serviceprofiles os-windows-speech-onecore os-windows-speech os-windows-boot os-windows-prefetch os-windows-uus os-windows-cursors os-windows-apppatch os-windows-rescache os-windows-inf os-windows-inputmethod os-windows-panther os-windows-globalization os-windows-servicing os-windows-appcompat os-windows-web os-windows-containers os-windows-ime os-windows-media os-windows-immersivecontrolpanel os-windows-shellexperiences os-windows-logs os-windows-inboxapps os-windows-diagnostics os-windows-provisioning os-windows-shellcomponents os-windows-ocr os-windows-diagtrack os-windows-security os-windows-pla os-windows-printdialog os-windows-help os-windows-resources os-profile-tool-cache os-profile-tool-nuget os-profile-tool-gradle os-profile-tool-codex os-profile-tool-vscode os-profile-tool-docker os-profile-tool-cargo os-profile-tool-rustup os-profile-tool-npm os-profile-tool-m2 os-profile-tool-p2 os-profile-tool-virtualenvs os-profile-tool-insightface os-profile-tool-android os-profile-tool-claude os-profile-tool-cursor"
            .Split(' '), StringComparer.Ordinal);

    /// <summary>
    /// Holds the same tokens as PurposeRoots minus its first sixteen, the user, profile, appdata,
    /// temp, program and known-folder roots.
    /// </summary>
    private static readonly HashSet<string> StandardPurposeRoots = new(
        "os-windows os-windows-system32 os-windows-syswow64 os-windows-winsxs os-windows-assembly os-windows-fonts os-windows-installer os-windows-dotnet os-windows-systemapps os-windows-softwaredistribution os-windows-systemresources os-windows-serviceprofiles os-windows-speech-onecore os-windows-speech os-windows-boot os-windows-prefetch os-windows-uus os-windows-cursors os-windows-apppatch os-windows-rescache os-windows-inf os-windows-inputmethod os-windows-panther os-windows-globalization os-windows-servicing os-windows-appcompat os-windows-web os-windows-containers os-windows-ime os-windows-media os-windows-immersivecontrolpanel os-windows-shellexperiences os-windows-logs os-windows-inboxapps os-windows-diagnostics os-windows-provisioning os-windows-shellcomponents os-windows-ocr os-windows-diagtrack os-windows-security os-windows-pla os-windows-printdialog os-windows-help os-windows-resources os-profile-tool-cache os-profile-tool-nuget os-profile-tool-gradle os-profile-tool-codex os-profile-tool-vscode os-profile-tool-docker os-profile-tool-cargo os-profile-tool-rustup os-profile-tool-npm os-profile-tool-m2 os-profile-tool-p2 os-profile-tool-virtualenvs os-profile-tool-insightface os-profile-tool-android os-profile-tool-claude os-profile-tool-cursor"
            .Split(' '), StringComparer.Ordinal);

    public static bool IsOwnObservation(SharedFingerprint fingerprint) =>
        IsValid(fingerprint) && fingerprint.Shape.StartsWith("purpose3-observation-", StringComparison.Ordinal);
    public static bool IsSharedPath(SharedFingerprint fingerprint) =>
        IsValid(fingerprint) && Regex.IsMatch(fingerprint.Shape,
            @"\Apurpose3-shared-(directory|file)-[a-f0-9]{64}\z");
    /// <summary>
    /// The whole remainder after "path3:" must be a set member, so only a single-segment role such
    /// as "path3:os-windows" qualifies, while "path3:os-windows/logs" does not.
    /// </summary>
    public static bool IsStandardPurposeRootRole(string roleId) =>
        roleId.StartsWith("path3:", StringComparison.Ordinal) && StandardPurposeRoots.Contains(roleId[6..]);
    public static bool IsPathPurpose(SharedFingerprint f) => f.RoleId?.StartsWith("path3:", StringComparison.Ordinal) == true;
    /// <summary>
    /// Accepts folder-type tokens only: anchors (volume, root, mask) and the user-* placeholders
    /// are excluded even though Paths contains them.
    /// </summary>
    public static bool IsPurposePathToken(string value) => Paths.Contains(value) && value != "volume" &&
        value != "root" && value != "mask" && !value.StartsWith("user-", StringComparison.Ordinal);
    private static bool ValidPathPurpose(SharedFingerprint f)
    {
        // Three shape forms are recognised per kind: the bare name, an observation shape with a
        // 32-hex suffix, and a shared shape with a 64-hex suffix, all lowercase hex.
        var isDirectory =
            f.Shape == "purpose3-directory" ||
            Regex.IsMatch(f.Shape ?? "", @"\Apurpose3-observation-directory-[a-f0-9]{32}\z") ||
            Regex.IsMatch(f.Shape ?? "", @"\Apurpose3-shared-directory-[a-f0-9]{64}\z");
        var isFile = f.Shape == "purpose3-file" ||
            Regex.IsMatch(f.Shape ?? "", @"\Apurpose3-observation-file-[a-f0-9]{32}\z") ||
            Regex.IsMatch(f.Shape ?? "", @"\Apurpose3-shared-file-[a-f0-9]{64}\z");
        // Operator precedence groups this as (!isDirectory && !isFile) || too long, so either an
        // unknown shape or a role over 256 characters is rejected. RoleId is non-null here because
        // IsPathPurpose already matched it.
        if (!isDirectory && !isFile || f.RoleId.Length > 256) return false;
        // For example "path3:os-local/cache/file-log" gives the segments [os-local, cache,
        // file-log].
        var segments = f.RoleId![6..].Split('/');
        if (segments.Length is < 1 or > 12) return false;
        // For a file role the final segment must be "file-" followed by a known extension, e.g.
        // "file-log"; "file-xyz" fails here.
        if (isFile && !(segments[^1].StartsWith("file-", StringComparison.Ordinal) && Extensions.Contains(segments[^1][5..]))) return false;
        // The index i counts from the start of the tail, so the file exception applies only to the
        // tail's last element. An empty tail passes because All over no items is true.
        bool Tail(IEnumerable<string> tail)
        {
            var values = tail.ToArray();
            return values.Select((part, i) => IsPurposePathToken(part) || part == "mask" ||
                (isFile && i == values.Length - 1 && part.StartsWith("file-", StringComparison.Ordinal) && Extensions.Contains(part[5..]))).All(x => x);
        }
        // For a generic role the first segment must be an OS purpose root or "volume" and
        // VersionMajor must be "0". The example above passes: os-local is a root, cache is a
        // purpose token, and file-log is the last segment of a file role.
        if (f.SoftwareId == "generic-v3")
            return f.VersionMajor == "0" && (PurposeRoots.Contains(segments[0]) || segments[0] == "volume") && Tail(segments.Skip(1));
        // App-specific roles need a 64-hex app id. "root" is not a purpose path token, so it is
        // allowed only as the single segment of a directory role.
        return Regex.IsMatch(f.SoftwareId ?? "", "^app-[a-f0-9]{64}$") && (segments.Length == 1 && segments[0] == "root" && isDirectory || Tail(segments));
    }

    public static bool IsValid(SharedFingerprint f)
    {
        // VersionMajor must be one to four ASCII digits for every kind of fingerprint, including
        // legacy ones.
        if (!Regex.IsMatch(f.VersionMajor ?? "", "^[0-9]{1,4}$")) return false;
        if (IsPathPurpose(f)) return ValidPathPurpose(f);
        // A role without the path2 or path3 prefix is valid only as one of three exact
        // software/role/shape triples.
        if (!IsV2(f))
            return (f.SoftwareId == "android-sdk" && ((f.RoleId == "sdk-temp" && f.Shape == "cache-only-v1") ||
                (f.RoleId == "sdk-emulator" && f.Shape == "runtime-v1"))) ||
                   (f.SoftwareId == "wegame" && f.RoleId == "wegame-temp" && f.Shape == "cache-only-v1");
        // A v2 role belongs either to the generic-v2 software at version "0" or to a 64-hex app
        // id.
        if (!(f.SoftwareId == "generic-v2" && f.VersionMajor == "0") && !Regex.IsMatch(f.SoftwareId ?? "", "^app-[a-f0-9]{64}$")) return false;
        if (!Regex.IsMatch(f.Shape ?? "", "^(tree2|partial2)-[a-f0-9]{64}$")) return false;
        // RoleId is non-null here because IsV2 matched its prefix.
        var segments = f.RoleId![6..].Split('/');
        if (segments.Length is < 1 or > 12) return false;
        for (var index = 0; index < segments.Length; index++)
        {
            var part = segments[index];
            // Unlike the path3 rules, any Paths token is allowed, including volume, mask and
            // user-*. Only the last segment may instead be "file-" plus a known extension.
            if (!Paths.Contains(part))
            {
                if (index != segments.Length - 1 || !part.StartsWith("file-", StringComparison.Ordinal) ||
                    !Extensions.Contains(part[5..])) return false;
            }
        }
        // "root" may appear only as the sole segment, so "path2:root" is valid but
        // "path2:root/cache" is not.
        return !segments.Contains("root") || segments.Length == 1;
    }

    /// <summary>
    /// Reuse is stricter than validity and is always refused for an invalid fingerprint.
    /// </summary>
    public static bool CanReuse(SharedFingerprint f)
    {
        if (!IsValid(f)) return false;
        if (IsPathPurpose(f))
        {
            var v3Segments = f.RoleId![6..].Split('/');
            // Path3 fingerprints are reusable only with a shared shape, or as a bare
            // "purpose3-directory" with no mask or volume segment. Observation shapes and a bare
            // "purpose3-file" are refused.
            return IsSharedPath(f) || (f.Shape == "purpose3-directory" &&
                                       !v3Segments.Any(x => x == "mask" || x == "volume"));
        }
        // Valid legacy fingerprints are reusable without further checks.
        if (!IsV2(f)) return true;
        var segments = f.RoleId![6..].Split('/');
        // Only "tree2-" shapes qualify, and roles containing a mask or an unrecognised or missing
        // extension (file-other, file-none) are refused.
        if (!f.Shape.StartsWith("tree2-", StringComparison.Ordinal) || segments.Contains("mask") ||
            segments.Contains("file-other") || segments.Contains("file-none")) return false;
        // App-specific v2 roles pass at this point. Generic ones must contain no file segment and
        // at least one token besides volume and root, so "path2:volume" is refused and
        // "path2:volume/cache" is accepted.
        return f.SoftwareId != "generic-v2" || (!segments.Any(x => x.StartsWith("file-", StringComparison.Ordinal)) &&
               segments.Any(x => x is not "volume" and not "root" && !x.StartsWith("file-", StringComparison.Ordinal)));
    }

    /// <summary>
    /// RecycleCandidate is allowed only for cache, logs and downloads. Review, Keep and DoNotDelete
    /// suit any listed purpose except runtime with Review. For example ("runtime", "Keep") is true,
    /// while ("runtime", "Review") and ("unknown", "RecycleCandidate") are false.
    /// </summary>
    public static bool ValidConclusion(string purpose, string action) =>
        Purposes.Contains(purpose) && (
            (action == "RecycleCandidate" && purpose is "cache" or "logs" or "downloads") ||
            (action is "Review" or "Keep" or "DoNotDelete" && !(purpose == "runtime" && action == "Review")));
}
