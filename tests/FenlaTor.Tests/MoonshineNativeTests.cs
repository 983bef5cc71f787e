using System.Runtime.Loader;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>Whether the Smaller engine's library resolves, as ModelStore probes it at startup.</summary>
public sealed class MoonshineNativeTests
{
    /// <summary>
    /// Where .ci/run builds the stand-in library (stubs/moonshine/bin), found by walking up from
    /// the test output to the repository root.
    /// </summary>
    internal static string StandInDirectory
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var bin = Path.Combine(dir.FullName, "stubs", "moonshine", "bin");
                if (File.Exists(Path.Combine(bin, "libmoonshine.so")))
                {
                    return bin;
                }
            }
            throw new InvalidOperationException("stubs/moonshine/bin/libmoonshine.so is missing: build it as .ci/run does");
        }
    }

    [Fact]
    public void ProbeReportsTheLibraryAbsentFromADirectoryWithoutIt()
    {
        // The runtime binds a library once per process, so the absent case runs on its own copy of
        // FenlaTor.Core: its own resolver and bindings, whatever the other tests loaded.
        var context = new AssemblyLoadContext(nameof(ProbeReportsTheLibraryAbsentFromADirectoryWithoutIt), isCollectible: true);
        var empty = Directory.CreateTempSubdirectory("moonshine-absent-");
        try
        {
            var native = context.LoadFromAssemblyPath(typeof(MoonshineNative).Assembly.Location)
                .GetType(typeof(MoonshineNative).FullName!)!;
            native.GetMethod(nameof(MoonshineNative.UseDirectory))!.Invoke(null, [empty.FullName]);

            var probe = ((int?, string?))native.GetMethod(nameof(MoonshineNative.Probe))!.Invoke(null, null)!;

            Assert.Equal((null, nameof(DllNotFoundException)), probe);
        }
        finally
        {
            context.Unload();
            empty.Delete();
        }
    }

    [Fact]
    public void ProbeReportsTheStandInsVersion()
    {
        MoonshineNative.UseDirectory(StandInDirectory);

        Assert.Equal((30000, null), MoonshineNative.Probe());
    }
}
