/*
 * Routes WebView2 web messages between the page and a native handler, after filtering each one by
 * source origin and size. Shortcut notices raise an event, replies complete waiting requests, a
 * hello negotiates the version and capabilities and marks the bridge connected, and other messages
 * go to the handler as requests (with an id, answered) or events (without one). RequestAsync runs
 * a script that calls the page's receive function and posts its result back, so the answer returns
 * through OnWebMessage and is matched by id in the shared pending map. Reset fails whatever is
 * still waiting and drops the connection.
 */
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using FenlaTor.Core;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace FenlaTor.Bridge;

/// <summary>
/// The native side of the page bridge, carried over WebView2 web messages. It handles the
/// hello handshake, version negotiation, requests, events and correlated replies.
/// </summary>
internal sealed class BridgeHost
{
    private readonly CoreWebView2 _core;
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Waiting requests keyed by id. Entries leave on a matching reply, a script failure, a timeout
    /// or Reset, so each completes at most once.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<BridgeReply>> _pending = new();
    /// <summary>
    /// Incremented before use, so the first request id is "a1", then "a2".
    /// </summary>
    private int _seq;

    public IBridgeHandler? Handler { get; set; }
    public bool Connected { get; private set; }
    public string? WebVersion { get; private set; }
    public int NegotiatedVersion { get; private set; } = 1;
    /// <summary>
    /// Called afresh at every hello, and duplicates are removed there.
    /// </summary>
    public Func<IEnumerable<string>> CapabilityProvider { get; set; } = () => BaseCapabilities;
    public IReadOnlyList<string> Capabilities { get; private set; } = BaseCapabilities;
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? ShortcutPressed;

    public BridgeHost(CoreWebView2 core, DispatcherQueue ui)
    {
        _core = core;
        _ui = ui;
        _core.WebMessageReceived += OnWebMessage;
    }

    public void Reset()
    {
        foreach (var pending in _pending.Values)
        {
            // A failed reply coded page_gone makes each awaiting RequestAsync throw
            // BridgeFailure("page_gone").
            pending.TrySetResult(new BridgeReply(string.Empty, false, new JsonObject(), "page_gone"));
        }
        _pending.Clear();
        WebVersion = null;
        // ConnectionChanged fires only on a real transition, so a repeated Reset stays silent.
        if (Connected)
        {
            Connected = false;
            ConnectionChanged?.Invoke(false);
        }
    }

    private bool SourceAllowed(string source)
    {
        var url = WebOrigin.From(source);
        // Both incoming messages and outgoing posts are checked as main-frame traffic.
        return AppConfig.OriginRules.BridgeAllowed(url, isMainFrame: true);
    }

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!SourceAllowed(e.Source))
        {
            return;
        }
        string json;
        try
        {
            // If the payload can't be read as JSON, the message is dropped.
            json = e.WebMessageAsJson;
        }
        catch
        {
            return;
        }
        // Anything over 262,144 characters is dropped unparsed.
        if (json.Length > 256 * 1024)
        {
            return;
        }
        // A cheap prefix test on the raw text. The name must be 1 to 16 characters, malformed
        // input is swallowed, and the message never reaches the handler.
        if (json.StartsWith("{\"fenlatorShortcut\":", StringComparison.Ordinal))
        {
            try
            {
                var name = JsonNode.Parse(json)?["fenlatorShortcut"]?.GetValue<string>();
                if (name is { Length: > 0 and <= 16 })
                {
                    ShortcutPressed?.Invoke(name);
                }
            }
            catch (Exception)
            {
            }
            return;
        }

        // A substring test only. Text that merely contains "reply" but doesn't form a BridgeReply
        // falls through to general parsing.
        if (json.Contains("\"reply\"", StringComparison.Ordinal))
        {
            try
            {
                if (JsonNode.Parse(json) is JsonObject obj &&
                    BridgeReply.From(obj) is { } reply)
                {
                    // Removing before completing means a duplicate reply finds nothing. A reply
                    // that arrives after its timeout is consumed and discarded.
                    if (_pending.Remove(reply.Id, out var pending))
                    {
                        pending.TrySetResult(reply);
                    }
                    return;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                return;
            }
        }

        BridgeMessage message;
        try { message = BridgeMessage.Parse(json); }
        catch (BridgeParseException) { return; }
        // A hello is accepted at any time. Before one arrives, requests get a not_connected error
        // and events are dropped.
        if (message.Type == "hello") { HandleHello(message); return; }
        if (!Connected) { if (message.Id is not null) { Post(BridgeMessage.ErrorReply(message.Id, "not_connected")); } return; }
        if (message.Id is { } id)
        {
            // The task is discarded. AnswerAsync catches every exception itself and always posts
            // some reply.
            _ = AnswerAsync(message, id);
            return;
        }

        try
        {
            Handler?.HandleEvent(this, message);
        }
        catch (Exception ex)
        {
            Log.Write($"Bridge {message.Type} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task AnswerAsync(BridgeMessage msg, string id)
    {
        // Handler faults map to codes: a BridgeFailure keeps its own code, and anything else
        // becomes "failed".
        if (Handler is null) { Post(BridgeMessage.ErrorReply(id, "unavailable")); return; }
        try
        {
            Post(BridgeMessage.Reply(id, await Handler.HandleRequestAsync(this, msg)));
        }
        catch (BridgeFailure failure)
        {
            Post(BridgeMessage.ErrorReply(id, failure.Code));
        }
        catch (Exception ex)
        {
            Log.Write($"Bridge request {msg.Type} failed: {ex.GetType().Name}: {ex.Message}");
            Post(BridgeMessage.ErrorReply(id, "failed"));
        }
    }

    private void HandleHello(BridgeMessage msg)
    {
        // The page's advertised bridge number is negotiated against what the native side supports.
        NegotiatedVersion = FenlaTor.Core.Bridge.Negotiate(msg.Int("bridge"));
        WebVersion = msg.String("webVersion");
        var caps = new List<string>();
        caps.AddRange(CapabilityProvider().Distinct());
        Capabilities = caps.AsReadOnly();
        var capabilityArray = new System.Text.Json.Nodes.JsonArray();
        foreach (var capability in Capabilities)
        {
            capabilityArray.Add(capability);
        }
        var data = new JsonObject
        {
            ["bridge"] = NegotiatedVersion,
            ["appVersion"] = AppConfig.Version,
            ["platform"] = "windows",
            ["role"] = "main",
            ["capabilities"] = capabilityArray,
        };
        // A hello without an id still connects but gets no answer.
        if (msg.Id is not null)
        {
            Post(BridgeMessage.Reply(msg.Id, data));
        }
        // A repeated hello renegotiates, but ConnectionChanged fires only on the first one since
        // the last Reset.
        var was = Connected;
        Connected = true;
        Log.Write($"Bridge connected (web {WebVersion ?? "?"}, bridge v{NegotiatedVersion})");
        if (!was) { ConnectionChanged?.Invoke(true); }
        // The handler sees the hello too, after the connection state is updated.
        Handler?.HandleEvent(this, msg);
    }

    private void Post(string json)
    {
        // Off the UI thread, the post is re-queued onto it. The origin is then rechecked at send
        // time, so a message is dropped if the page has since moved to a disallowed source.
        if (!_ui.HasThreadAccess)
        {
            _ui.TryEnqueue(() => Post(json));
            return;
        }
        if (!SourceAllowed(_core.Source))
        {
            return;
        }
        try
        {
            _core.PostWebMessageAsJson(json);
        }
        catch (Exception ex)
        {
            Log.Write("Bridge post failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// No id and no acknowledgement: the legacy one-way message, delivered best-effort.
    /// </summary>
    public void Send(string type, JsonObject? payload = null)
    {
        // Not connected means silently dropped, unlike RequestAsync, which throws.
        if (!Connected)
        {
            return;
        }
        Post(new BridgeMessage(type, payload, null, NegotiatedVersion).ToJson());
    }

    /// <summary>
    /// Sends a request to the page and awaits its correlated reply. Error replies, a missing
    /// page bridge, script failures and timeouts throw <see cref="BridgeFailure"/>.
    /// </summary>
    public async Task<JsonObject?> RequestAsync(string type, JsonObject? payload = null, TimeSpan? timeout = null)
    {
        if (!Connected)
        {
            throw new BridgeFailure("not_connected");
        }
        var id = $"a{++_seq}";
        var message = new BridgeMessage(type, payload, id, NegotiatedVersion).ToJson();
        // Asynchronous continuations keep OnWebMessage's TrySetResult from running the rest of
        // RequestAsync inline inside the message event.
        var pending = new TaskCompletionSource<BridgeReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = pending;
        // The JSON is embedded as a script literal. Every outcome, including no_bridge, no_reply
        // and failed, posts a message of type reply that carries this id.
        var script = $@"(() => {{
  const m = {message};
  const post = (r) => window.chrome.webview.postMessage(r);
  const fail = (code) => post({{ v: m.v, type: 'reply', id: m.id, ok: false, error: code }});
  const d = window.fenlatorDesktop;
  if (!d || typeof d.receive !== 'function') {{ fail('no_bridge'); return; }}
  Promise.resolve(d.receive(m)).then((r) => r ? post(r) : fail('no_reply'), () => fail('failed'));
}})();";
        try
        {
            // This completes when the script has run, not when the page's promise settles, hence
            // the separate wait below.
            await _core.ExecuteScriptAsync(script);
        }
        catch (Exception)
        {
            _pending.Remove(id);
            throw new BridgeFailure("script_error");
        }
        // The default is 10 seconds. The losing delay is not cancelled.
        var winner = await Task.WhenAny(pending.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(10)));
        if (winner != pending.Task)
        {
            // After removal, a late reply is discarded in OnWebMessage.
            _pending.Remove(id);
            throw new BridgeFailure("timeout");
        }
        var reply = await pending.Task;
        if (!reply.Ok)
        {
            // An error reply with no code surfaces as "failed".
            throw new BridgeFailure(reply.Error ?? "failed");
        }
        return reply.Payload;
    }

    /// <summary>
    /// Repeated keys overwrite, so the last value given for a key wins.
    /// </summary>
    public static JsonObject Json(params (string Key, JsonNode? Value)[] fields)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in fields)
        {
            obj[key] = value;
        }
        return obj;
    }

    /// <summary>
    /// The capabilities advertised to the page unless a provider supplies others.
    /// </summary>
    public static IReadOnlyList<string> BaseCapabilities { get; } =
        new[] { "titlebar", "dialogs", "contextMenu" };
}

internal sealed class BridgeFailure : Exception
{
    /// <summary>
    /// The code doubles as the exception message.
    /// </summary>
    public BridgeFailure(string code) : base(code) => Code = code;
    public string Code { get; }
}

/// <summary>
/// What the bridge hands page requests and events to; MainWindow implements it, so the bridge
/// needs no knowledge of windows. TrayIconRect is part of it because MainWindow implements it
/// explicitly (the notification-area icon's place, the carp's home).
/// </summary>
internal interface IBridgeHandler
{
    /// <summary>The result is the reply's payload.</summary>
    Task<JsonObject> HandleRequestAsync(BridgeHost host, BridgeMessage message);
    /// <summary>
    /// Receives events and each hello.
    /// </summary>
    void HandleEvent(BridgeHost host, BridgeMessage message);
    FenlaTor.Native.Win32.RECT? TrayIconRect { get; }
}
