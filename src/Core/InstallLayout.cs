namespace FenlaTor.Core;

/// <summary>
/// Where this build lives on disk - pure path logic, no I/O of its own, so
/// the installed and portable layouts are testable from every platform.
/// </summary>
public static class InstallLayout
{
    /// <summary>
    /// Velopack's PackId - one identifier, never retyped.
    /// </summary>
    public const string PackId = "FenlaTorApp";

    /// <summary>
    /// Runtime data folder under %LocalAppData%.
    /// </summary>
    public const string DataFolder = "FenlaTor";

    /// <summary>
    /// The host's executable name.
    /// </summary>
    public const string ExeName = "FenlaTor.exe";

    /// <summary>
    /// This is where runtime data lives for installed and portable runs alike.
    /// </summary>
    public static string DataDirectory(string localAppData) =>
        Path.Combine(localAppData, DataFolder);

    /// <summary>
    /// The install root this executable runs from, or null (portable build,
    /// dev run, or any other non-installed case).
    ///
    /// Detection is STRUCTURAL - the executable's folder is named "current"
    /// (matched case-insensitively) and Update.exe sits in the folder above -
    /// rather than an environment toggle.
    /// </summary>
    public static string? InstallRoot(string baseDirectory, Func<string, bool> fileExists)
    {
        // Both separators are trimmed so that "...\current\" and ".../current/" are recognised the
        // same way.
        var normalized = baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Path.GetFileName(normalized).Equals("current", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A root-level "current" has no parent and returns null.
        if (Path.GetDirectoryName(normalized) is not { } root
            || !fileExists(Path.Combine(root, "Update.exe")))
        {
            return null;
        }
        return root;
    }

    /// <summary>
    /// The executable to launch: the copy at the install root when this runs
    /// installed and that file exists, otherwise exePath unchanged.
    /// </summary>
    public static string LaunchPath(string baseDirectory, string exePath, Func<string, bool> fileExists)
    {
        // Outside an install, or when the installed copy is missing, the path the caller passed is
        // returned as given.
        if (InstallRoot(baseDirectory, fileExists) is not { } root)
        {
            return exePath;
        }
        var installed = Path.Combine(root, ExeName);
        return fileExists(installed) ? installed : exePath;
    }
}
