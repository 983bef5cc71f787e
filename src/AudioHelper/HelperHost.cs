using System;
using System.Collections.Generic;

namespace FenlaTor.AudioHelper;

/// <summary>The few things that vary between the standalone build and the in-app one.</summary>
/// <param name="Port">Read each time the server starts listening, so it can change after launch.</param>
/// <param name="IsOriginAllowed">Whether a page's origin is trusted by this process's own store.</param>
/// <param name="MicrophoneUsers">Lists the apps using the microphone; null turns call detection off.</param>
public sealed record HelperHost(
    string? Product,
    string Version,
    Func<int> Port,
    Func<string, bool> IsOriginAllowed,
    Func<IReadOnlyList<string>>? MicrophoneUsers = null)
{
    /// <summary>The standalone build: the shared profile's port and trust store.</summary>
    public static HelperHost Standalone { get; } = new(
        null, HelperInfo.Version,
        () => HelperSettings.Current.Port,
        o => HelperSettings.Current.IsOriginAllowed(o),
        FenlaTor.AudioHelper.MicrophoneUsers.TryRead);
}
