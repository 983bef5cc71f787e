namespace FenlaTor.Core;

/// <summary>
/// How the tray spells the app's install locations. Core, so the rule has a headless test.
/// </summary>
public static class TrayIconEntry
{
	/// <summary>
	/// explorer records a notification-area icon's executable twice: NATIVELY, where the
	/// per-user install's executable lives under %LocalAppData%, and PACKAGED with that
	/// prefix written as the package guid — which only this Shell32 token expands back to a
	/// path. The tray dialog shows the guid spelling unresolved (so a correct entry looked
	/// wrong), and comparing raw paths calls it "another process".
	/// </summary>
	public const string LocalAppDataGuid = "{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}";

	/// <summary>
	/// Whether an IconStreams entry points at <paramref name="exePath"/>: an entry that carries
	/// a UID must carry <paramref name="uid"/>, and the guid spelling of the path is expanded
	/// against <paramref name="localAppData"/> before the comparison.
	/// </summary>
	public static bool Matches(string? entryPath, int? entryUid, string exePath, string localAppData, int uid)
	{
		// A blank path never matches; an entry without a UID matches on path alone.
		if (string.IsNullOrWhiteSpace(entryPath) || (entryUid != null && entryUid != uid)) return false;
		var path = entryPath.Trim();
		// Only a leading guid is expanded, matched without regard to case.
		if (path.StartsWith(LocalAppDataGuid, StringComparison.OrdinalIgnoreCase))
			path = localAppData.TrimEnd('\\') + path[LocalAppDataGuid.Length..];
		return string.Equals(Normalize(path), Normalize(exePath), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Slashes become backslashes and trailing separators drop, so "C:/x/app.exe\" and
	/// "C:\x\app.exe" compare equal.
	/// </summary>
	private static string Normalize(string p) => p.Replace('/', '\\').TrimEnd('\\');
}
