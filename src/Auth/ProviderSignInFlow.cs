using FenlaTor.Bridge;
using FenlaTor.Core;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FenlaTor.Auth;

// On desktop the provider's page opens in the browser. Its return link (fenlator://) is handed
// by the OS to a new copy, which passes it to the running copy through a file and a named
// event; the bridge request that was waiting is then answered with the link.
internal sealed class ProviderSignInFlow {
    readonly DispatcherQueue ui;
    public const string ReturnEventName = @"Local\FenlaTor.Desktop.SignIn";
    private const string LinkKey = @"Software\Classes\fenlator";
    static string ReturnFile => Path.Combine(AppConfig.DataDirectory, "sign-in-return.txt");

    public ProviderSignInFlow(DispatcherQueue ui) => this.ui = ui;

    // Unpackaged, a registration is what makes the browser offer a landing back in FenlaTor —
    // unregistered, the return link finds nothing to open.
    public static void RegisterLinks() {
        try {
            using var root = Registry.CurrentUser.CreateSubKey(LinkKey)!;
            root.SetValue("", "URL:FenlaTor");
            root.SetValue("URL Protocol", "");
            using var open = root.CreateSubKey(@"shell\open\command")!;
            // %1 is quoted so a link with spaces reaches the app as one argument.
            open.SetValue("", $"\"{AppConfig.LaunchPath}\" \"%1\"");
        } catch (Exception ex) {
            Log.Write("fenlator: links not registered: " + ex.GetType().Name);
        }
    }

    public static string? RegisteredCommand() {
        try {
            using var key = Registry.CurrentUser.OpenSubKey(LinkKey + @"\shell\open\command");
            return key?.GetValue("") as string;
        } catch { return null; }
    }

    // Removes the whole fenlator:// registration; a failure is ignored.
    public static void RemoveLinks() {
        try { Registry.CurrentUser.DeleteSubKeyTree(LinkKey, throwOnMissingSubKey: false); } catch { }
    }

    // Writes the return link to the hand-over file and signals the running copy's event.
    // True whenever a return link was among the arguments.
    public static bool PassToRunningCopy(string[] args) {
        // Only the first return link among the arguments is handed over.
        var link = args.FirstOrDefault(ProviderSignIn.IsReturn);
        if (link == null) return false;
        try {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            File.WriteAllText(ReturnFile, link);
            using var ev = EventWaitHandle.OpenExisting(ReturnEventName);
            ev.Set();
        } catch (Exception ex) {
            Log.Write("Sign-in link not handed over: " + ex.GetType().Name);
        }
        // Returns true even when the hand-over failed, so the caller treats this copy as done with
        // the link.
        return true;
    }

    // Each signal reads and deletes the hand-over file and delivers its link on the UI thread.
    public void Listen(EventWaitHandle returned) {
        new Thread(() => {
            while (returned.WaitOne()) {
                string? link = null;
                // Signals that find no file, or a file that can't be read, deliver nothing; the
                // file is removed so a stale link isn't redelivered.
                try { link = File.ReadAllText(ReturnFile).Trim(); File.Delete(ReturnFile); } catch { }
                if (link != null) ui.TryEnqueue(() => Deliver(link));
            }
        }) { IsBackground = true, Name = "FenlaTor sign-in link listener" }.Start();
    }

    /// <summary>
    /// At most one sign-in waits at a time; a new request cancels the previous one, and a link
    /// arriving with nothing pending is dropped.
    /// </summary>
    TaskCompletionSource<JsonObject>? pending;
    DateTime startedAt;
    int activations;

    public Task<JsonObject>? HandleRequest(BridgeMessage m) {
        if (m.Type != "signIn.provider") return null;
        if (ProviderSignIn.StartUrl(m.String("url"), m.String("provider"), AppConfig.AppOrigin) is not { } start)
            return Task.FromException<JsonObject>(new BridgeFailure("invalid"));
        // Cancelling first means the earlier bridge caller gets "cancelled" instead of waiting
        // forever.
        pending?.TrySetException(new BridgeFailure("cancelled"));
        // Continuations run asynchronously so completing the task on the UI thread doesn't run the
        // bridge reply inline.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending = tcs;
        // Activations within 3 s of this moment are ignored, so the focus change from opening the
        // browser isn't taken as abandonment.
        startedAt = DateTime.UtcNow;
        try { Process.Start(new ProcessStartInfo(start.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) {
            Log.Write("Sign-in page not opened: " + ex.GetType().Name);
            // Cleared so a failed launch leaves nothing for WindowActivated or Deliver to act on.
            pending = null;
            return Task.FromException<JsonObject>(new BridgeFailure("failed"));
        }
        return tcs.Task;
    }

    void Deliver(string link) {
        var tcs = pending;
        // A non-return link leaves the request pending rather than answering it with something
        // else.
        if (tcs == null || !ProviderSignIn.IsReturn(link)) return;
        pending = null;
        tcs.TrySetResult(new JsonObject { ["url"] = link });
    }

    // Coming back to this window while a sign-in is pending reads as an abandoned sign-in,
    // unless the link arrives or the window is left again before the check ends.
    public void WindowActivated() {
        if (pending is not { } tcs || DateTime.UtcNow - startedAt < TimeSpan.FromSeconds(3)) return;
        // Each activation and deactivation bumps the counter, so a check only ends the sign-in if
        // no focus change happened since it began.
        var activation = ++activations;
        _ = EndIfAbandonedAsync(tcs, activation);
    }

    public void WindowDeactivated() => activations++;

    async Task EndIfAbandonedAsync(TaskCompletionSource<JsonObject> pending, int activation) {
        // The wait is capped: at most 5 s plus polling until 30 s from the start, after which the
        // check proceeds even if another copy is still alive.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        // A second copy activates this window too, and its link arrives through the file a
        // little later — so the check waits, and keeps waiting while another copy is running.
        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        while (SecondCopyStarting() && DateTime.UtcNow < deadline)
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        ui.TryEnqueue(() => {
            // Both must still match: a newer request or a later focus change makes this check
            // stale.
            if (!ReferenceEquals(pending, this.pending) || activations != activation) return;
            this.pending = null;
            pending.TrySetException(new BridgeFailure("cancelled"));
        });
    }

    static bool SecondCopyStarting() {
        try {
            using var self = Process.GetCurrentProcess();
            var others = Process.GetProcessesByName(self.ProcessName);
            // Only copies in the same session count, so another user's running instance doesn't
            // keep the check waiting.
            bool any = others.Any(p => p.Id != self.Id && p.SessionId == self.SessionId);
            foreach (var p in others) p.Dispose();
            return any;
        } catch { return false; }
    }
}
