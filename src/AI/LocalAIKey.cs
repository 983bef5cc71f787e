using System.Security.Cryptography;
using System.Text;

namespace FenlaTor.AI;

/// <summary>
/// The self-hosted model server's key. It lives in a file of its own, encrypted with DPAPI for the
/// current user, so it never lands in settings.json, never reaches the page, and another user of
/// the machine can't read it.
/// </summary>
internal static class LocalAIKey
{
    static string FilePath => Path.Combine(AppConfig.DataDirectory, "local-ai-key.bin");

    /// <summary>Null when there is no key or it can't be read back; never throws (the self-test relies on it).</summary>
    public static string? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            Log.Write("Local AI key unreadable: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>Throws when the key can't be stored, so the page isn't told it was.</summary>
    public static void Write(string key)
    {
        Directory.CreateDirectory(AppConfig.DataDirectory);
        // Through a side file and a move, as Preferences saves, so a crash mid-write leaves the
        // previous key intact.
        File.WriteAllBytes(FilePath + ".tmp",
            ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        File.Move(FilePath + ".tmp", FilePath, overwrite: true);
    }

    public static void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
