using System;
using System.IO;

namespace FenlaTor;

/// <summary>
/// A small rolling log for diagnostics: one file, plus one previous file once
/// it grows too large.
/// </summary>
internal static class Log
{
    public static string FilePath => Path.Combine(AppConfig.LogDirectory, "FenlaTor.log");

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
        // The lock keeps rotation and appends from different threads from interleaving.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AppConfig.LogDirectory);
                var file = new FileInfo(FilePath);
                // Past 2,000,000 bytes the file moves to ".1", replacing the previous one, so the
                // log stays under about 4 MB.
                if (file.Exists && file.Length > 2_000_000) // keep one small previous file, then start again
                {
                    File.Copy(FilePath, FilePath + ".1", overwrite: true);
                    file.Delete();
                }
                File.AppendAllText(FilePath, line);
            }
            catch { /* logging must never be the thing that breaks the app */ }
        }
    }

    private static readonly object Gate = new();
}
