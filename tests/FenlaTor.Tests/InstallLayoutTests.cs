/*
 * Checks InstallLayout's path rules without a real install: each test passes an exists predicate
 * that reports only listed paths. An install is recognised from a folder named current with
 * Update.exe in its parent, and a launch then prefers the exe at that install root over the
 * running copy.
 */
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>Where data lives and which executable a login item or restart launches.</summary>
public sealed class InstallLayoutTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "Local", InstallLayout.PackId);
    private static readonly string Current = Path.Combine(Root, "current");
    private static readonly string Running = Path.Combine(Current, InstallLayout.ExeName);
    private static readonly string Installed = Path.Combine(Root, InstallLayout.ExeName);

    /// <summary>
    /// Turns a fixed list of paths into the exists predicate the layout methods take; a path counts
    /// as existing only if it matches a listed one exactly.
    /// </summary>
    private static Func<string, bool> Files(params string[] present) => present.Contains;

    [Fact]
    public void InstalledRunLaunchesTheCopyAtTheInstallRoot()
    {
        var exists = Files(Path.Combine(Root, "Update.exe"), Installed);

        // A trailing separator on the folder path still resolves to the same root.
        Assert.Equal(Root, InstallLayout.InstallRoot(Current + Path.DirectorySeparatorChar, exists));
        Assert.Equal(Installed, InstallLayout.LaunchPath(Current, Running, exists));
    }

    [Fact]
    public void MissingInstalledCopyLaunchesTheRunningExe() =>
        Assert.Equal(Running, InstallLayout.LaunchPath(Current, Running, Files(Path.Combine(Root, "Update.exe"))));

    [Fact]
    public void FolderNameIsMatchedWithoutCase()
    {
        var upper = Path.Combine(Root, "CURRENT");
        Assert.Equal(Root, InstallLayout.InstallRoot(upper, Files(Path.Combine(Root, "Update.exe"))));
    }

    /// <summary>
    /// Without Update.exe in the parent, or from a folder not named current, the run is not
    /// installed, and the running exe is launched even when every path exists.
    /// </summary>
    [Fact]
    public void PortableAndLooseRunsAreNotInstalled()
    {
        var bin = Path.Combine(Root, "bin");

        Assert.Null(InstallLayout.InstallRoot(Current, Files(Installed)));
        Assert.Null(InstallLayout.InstallRoot(bin, Files(Path.Combine(Root, "Update.exe"))));
        Assert.Equal(Path.Combine(bin, "FenlaTor.exe"), InstallLayout.LaunchPath(bin, Path.Combine(bin, "FenlaTor.exe"), _ => true));
    }

    [Fact]
    public void DataLivesUnderLocalAppData() =>
        Assert.Equal(Path.Combine("local", "FenlaTor"), InstallLayout.DataDirectory("local"));
}
