namespace DiskLens.Core.SharedKnowledge;

/// <summary>
/// Words that may appear in shared purpose texts even when a local path holds them: the standard
/// folder names of the purpose catalog and common English purpose words.
/// </summary>
public static class SharedPublicPurposeTerms
{
    private static readonly HashSet<string> PathNames = new(
        SharedStandardPurposeCatalog.WindowsDirectories.Concat(SharedStandardPurposeCatalog.ProfileDirectories)
            .SelectMany(item => new[] { item.Name, item.Name.TrimStart('.') })
            .Concat(["Temp", "Downloads", "Desktop", "Pictures", "Videos", "Music", "Documents",
                "Program Files", "Programs", "Packages", "Application Data", "Local Settings"]),
        StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> EnglishPurposeWords = new(
        ("application applications app apps asset assets backup backups binaries binary browser build builds " +
         "cache caches cached component components config configuration configurations crash crashes " +
         "data database databases dependencies dependency developer development document documents download " +
         "downloaded downloads driver drivers dump dumps emulator emulators engine extension extensions file " +
         "files folder folders font fonts game games generated history image images index install installed " +
         "installer installers installation language library libraries local log logs media model models " +
         "module modules music output package packages picture pictures platform plugin plugins preference " +
         "preferences profile profiles program programs project projects recycle report reports resource " +
         "resources runtime runtimes sdk service services session sessions setting settings shared source " +
         "sources storage support system temporary temp thumbnail thumbnails tool toolchain tools update " +
         "updates user users video videos workspace").Split(' '),
        StringComparer.OrdinalIgnoreCase);

    public static bool IsPublicPathName(string value) => PathNames.Contains(value);

    public static bool IsPublicEnglishPurposeWord(string value) => EnglishPurposeWords.Contains(value);
}
