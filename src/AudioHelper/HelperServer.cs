using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace FenlaTor.AudioHelper;

/// <summary>
/// Listens on loopback and talks the audio-helper WebSocket protocol over
/// whatever capture source it is given.
///
/// Only one page may capture at a time: a newer request takes over and the
/// previous client is told it was stopped. When the client disconnects the
/// device is released — nobody holds it "just in case".
/// </summary>
public sealed class HelperServer : IDisposable
{
    private readonly IAudioCapture _capture;
    private readonly HelperHost _host;
    private readonly object _gate = new();
    /// <summary>
    /// Serialises every start and stop of the device. Wherever both locks are held, this one is
    /// taken first and _gate second, so that order must be kept to avoid deadlock.
    /// </summary>
    private readonly object _captureGate = new();
    private readonly List<Client> _clients = new();
    private Client? _active;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private HelperStatus _status = new(false, null, 0, null, null);

    private const int MaxHeaderBytes = 16 * 1024;
    private const string WsGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public event Action<HelperStatus>? StatusChanged;

    public HelperStatus Status { get { lock (_gate) return _status; } }

    /// <summary>Watches which apps are using the mic while a recording is running.</summary>
    public CallEndWatch CallWatch { get; } = new(Path.GetFileName(Environment.ProcessPath ?? "FenlaTorAudioHelper.exe"), 15d, 10d);

    /// <summary>How often the microphone users are checked while recording (a test overrides this).</summary>
    public TimeSpan CallPollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Baseline for the elapsed seconds passed to CallWatch.Update.
    /// </summary>
    private readonly long _startedTicks = Environment.TickCount64;

    public HelperServer(IAudioCapture capture, HelperHost? host = null)
    {
        _capture = capture;
        _host = host ?? HelperHost.Standalone;
        _capture.FrameReady += OnFrame;
        // Runs on the capture's thread. The error is sent after both locks are released.
        _capture.Failed += msg =>
        {
            Client? toDrop;
            lock (_captureGate)
            {
                // A recovery or a fresh start may have already replaced the
                // capture by the time this runs; only react if we're really off.
                if (_capture.IsRunning) return;
                lock (_gate) { toDrop = _active; _active = null; }
                WatchCalls(false);
                Update(s => s with { CapturingFor = null, LastError = msg });
            }
            toDrop?.SendJson(new { type = "error", code = "device_error", message = "System audio capture failed: " + msg });
        };
    }

    public void Start()
    {
        // Each start gets its own token. Restart cancels the previous one before calling this.
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ListenLoop(_cts.Token));
    }

    /// <summary>
    /// Stop listening and reconnect on the same port. Existing connections drop —
    /// they reconnect on their own, and every choice waiting for the port clears.
    /// This is what makes trusting a new FenlaTor address take effect without
    /// closing the helper window.
    /// </summary>
    public void Restart()
    {
        StopListener();
        Start();
    }

    private void StopListener()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;

        Client[] all;
        lock (_captureGate)
        {
            lock (_gate) { all = _clients.ToArray(); _active = null; }
            WatchCalls(false);
            _capture.Stop();
        }
        foreach (var c in all) c.Abort();

        Update(s => s with { Listening = false, CapturingFor = null });
    }

    private async Task ListenLoop(CancellationToken ct)
    {
        // Resolved once per start, so a restart picks up a port chosen after launch.
        var port = _host.Port();
        while (!ct.IsCancellationRequested)
        {
            // Retried forever, not once, so the port is taken as soon as it is free.
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                // Makes a second copy fail with AddressAlreadyInUse rather than share the port.
                listener.ExclusiveAddressUse = true;
                listener.Start();
                // Kept so StopListener can stop the socket that is currently bound.
                _listener = listener;
                Log.Write($"Listening on ws://127.0.0.1:{port}/");
                Update(s => s with { Listening = true, ServerError = null });

                while (!ct.IsCancellationRequested)
                {
                    var tcp = await listener.AcceptTcpClientAsync(ct);
                    // Each connection gets its own task so a slow handshake never delays the next
                    // accept.
                    _ = Task.Run(() => HandleConnection(tcp, ct));
                }
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                var msg = $"Port {port} is already in use (is another copy running?)";
                Log.Write(msg);
                Update(s => s with { Listening = false, ServerError = msg });
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                var msg = $"Could not listen on port {port}: {ex.Message}";
                Log.Write(msg);
                Update(s => s with { Listening = false, ServerError = msg });
            }
            // Releases a failed listener before waiting 5 s and trying the same port again.
            try { _listener?.Stop(); } catch { }
            try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    private async Task HandleConnection(TcpClient tcp, CancellationToken ct)
    {
        using var stream = tcp.GetStream();
        var headers = await ReadHeaders(stream, ct);
        if (headers == null) { tcp.Close(); return; }

        var (request, map) = headers.Value;
        // Any missing Host, Origin or key header, a non-GET request, or an origin refused by
        // either check gets a 403. The origin must pass both HelperLimits and the host's own
        // store.
        if (!map.TryGetValue("host", out var host) || !HelperLimits.HostAllowed(host)
            || !map.TryGetValue("origin", out _)
            || !HelperLimits.OriginAllowed(map["origin"])
            || !_host.IsOriginAllowed(map["origin"])
            || !map.TryGetValue("sec-websocket-key", out var key)
            || !request.StartsWith("GET "))
        {
            await WriteAscii(stream, "HTTP/1.1 403 Forbidden\r\nConnection: close\r\n\r\n", ct);
            tcp.Close(); return;
        }

        // RFC 6455 handshake: base64 of SHA-1 over the client key followed by the fixed GUID.
        var accept = Convert.ToBase64String(
            SHA1.HashData(Encoding.ASCII.GetBytes(key + WsGuid)));
        await WriteAscii(stream,
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            "Sec-WebSocket-Accept: " + accept + "\r\n\r\n", ct);

        // Text (control) and binary (audio) share one in-order queue so a "started"
        // can never arrive after the first audio frame. Audio is dropped when a slow
        // page backs up rather than growing memory unbounded.
        var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
        var client = new Client(socket, map["origin"]);
        // Counted only once the handshake has succeeded, so refused requests never show in
        // Clients.
        lock (_gate) _clients.Add(client);
        UpdateClientCount();
        Log.Write("Client connected (" + client.Origin + ")");
        client.StartSender();
        client.SendJson(new { type = "hello", product = _host.Product, version = _host.Version });

        try
        {
            await ReceiveLoop(client, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Write("Connection error: " + ex.Message);
        }
        finally
        {
            // Runs on every exit, including close, error and cancellation, so an active client
            // always releases the device.
            Drop(client);
        }
    }

    /// <summary>Read the HTTP request line + headers. Returns null on a malformed/oversized request.</summary>
    private static async Task<(string, Dictionary<string, string>)?> ReadHeaders(NetworkStream stream, CancellationToken ct)
    {
        // Reads one byte at a time so nothing past the blank line is consumed. The WebSocket
        // frames that follow must still be in the stream for CreateFromStream.
        var buf = new List<byte>(1024);
        var one = new byte[1];
        while (buf.Count < MaxHeaderBytes)
        {
            if (await stream.ReadAsync(one, ct) == 0) return null;
            buf.Add(one[0]);
            int n = buf.Count;
            if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
            {
                break;
            }
        }
        // Also rejects a request whose terminator lands exactly on byte 16384, because the count
        // then equals the limit.
        if (buf.Count >= MaxHeaderBytes) return null;

        // Blank lines are dropped and lines without a colon are skipped. A repeated header keeps
        // its last value, except Origin.
        var lines = Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int i = line.IndexOf(':');
            if (i > 0)
            {
                // Lower-cased so the "origin" comparison below matches whatever case the browser
                // sent.
                var name = line[..i].Trim().ToLowerInvariant();
                var value = line[(i + 1)..].Trim();
                // Any second Origin header voids both: the browser's own value
                // must not be able to hide behind another one we approved.
                if (name == "origin" && headers.ContainsKey(name)) value = "null";
                headers[name] = value;
            }
        }
        return (lines[0], headers);
    }

    private static Task WriteAscii(Stream s, string text, CancellationToken ct) =>
        s.WriteAsync(Encoding.ASCII.GetBytes(text), ct).AsTask();

    private async Task ReceiveLoop(Client client, CancellationToken ct)
    {
        // A message may be up to 65536 bytes. One that fills the buffer without ending is closed
        // as MessageTooBig.
        var buffer = new byte[64 * 1024];   // 100 ms of stereo s16 at 48 kHz is 19.2 KB
        while (client.Socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // A message may arrive in pieces; text commands do too once they stop being tiny.
            int total = 0;
            WebSocketReceiveResult result;
            do
            {
                if (total >= buffer.Length)
                {
                    await client.Socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big", ct);
                    return;
                }
                result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, total, buffer.Length - total), ct);
                total += result.Count;
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                try { await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct); } catch { }
                return;
            }
            // Binary messages are still read to their end so the next message starts on a frame
            // boundary.
            if (result.MessageType != WebSocketMessageType.Text) continue; // audio from page is ignored
            HandleText(client, Encoding.UTF8.GetString(buffer, 0, total));
        }
    }

    private void HandleText(Client client, string text)
    {
        // Invalid JSON, a non-object root or a non-string type all leave type null and get
        // bad_request.
        string? type = null, pass = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("type", out var t))
                    type = t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                if (doc.RootElement.TryGetProperty("pass", out var pv)
                    && pv.ValueKind == JsonValueKind.String)
                    pass = pv.GetString();
            }
        }
        catch (JsonException) { }

        switch (type)
        {
            case "ping":
                client.SendJson(new { type = "pong" });
                break;
            case "start":
                // Only the page the helper was launched for may start, and only
                // with its token — see HelperPass.
                if (HelperPass.Required(client.Origin))
                {
                    var refused = HelperPass.Check(pass, client.Origin);
                    if (refused != null)
                    {
                        Log.Write("Start refused for " + client.Origin + ": pass " + refused);
                        client.SendJson(refused == "missing"
                            ? new { type = "error", code = "pass_required", message = "This page needs updating to use FenlaTor Audio Helper. Reload FenlaTor and try again." }
                            : new { type = "error", code = "pass_invalid", message = "FenlaTor Audio Helper couldn't confirm this FenlaTor page. Check that your computer's clock is right, then reload FenlaTor and try again." });
                        break;
                    }
                }
                HandleStart(client);
                break;
            case "stop":
                // Only the active client stops the device. Any other client still gets "stopped"
                // back.
                lock (_captureGate)
                {
                    bool wasActive;
                    lock (_gate)
                    {
                        wasActive = ReferenceEquals(_active, client);
                        if (wasActive) _active = null;
                    }
                    if (wasActive)
                    {
                        WatchCalls(false);
                        _capture.Stop();
                        Update(s => s with { CapturingFor = null });
                    }
                }
                client.SendJson(new { type = "stopped" });
                break;
            case null:
                client.SendJson(new { type = "error", code = "bad_request", message = "Expected a JSON message with a type" });
                break;
            default:
                client.SendJson(new { type = "error", code = "bad_request", message = "Unknown message type " + type });
                break;
        }
    }

    private void HandleStart(Client client)
    {
        lock (_captureGate)
        {
            StartLocked(client);
        }
    }

    private void StartLocked(Client client)
    {
        Client? previous;
        lock (_gate) { previous = _active; _active = client; }

        // A client that sends start again while already active is not told it was stopped.
        if (previous != null && !ReferenceEquals(previous, client))
            previous.SendJson(new { type = "stopped", reason = "taken_over" });
        try
        {
            _capture.Start();
            Log.Write("Start requested by " + client.Origin);
            client.SendJson(new { type = "started" });
            Update(s => s with { CapturingFor = client.Origin, LastError = null });
            WatchCalls(true);
        }
        catch (CaptureException ce)
        {
            // Leave the device released — reporting a start that failed must not
            // hold it hostage.
            lock (_gate) { if (ReferenceEquals(_active, client)) _active = null; }
            Log.Write("Start failed: " + ce.Code + " — " + ce.Message);
            client.SendJson(new { type = "error", code = ce.Code, message = ce.Message });
            Update(s => s with { LastError = ce.Message });
        }
        catch (Exception ex)
        {
            // The previous client was already told it was taken over and is not reinstated.
            lock (_gate) { if (ReferenceEquals(_active, client)) _active = null; }
            Log.Write($"Start failed: {ex}");
            client.SendJson(new { type = "error", code = "device_error", message = "Could not start system audio capture (" + ex.Message + ")." });
            Update(s => s with { LastError = ex.Message });
        }
    }

    // Frames go to whichever client is active; no notice is sent when the
    // stream pauses.
    private void OnFrame(byte[] frame)
    {
        Client? active;
        // Read under the lock but sent outside it, so a slow queue never holds _gate.
        lock (_gate) active = _active;
        active?.SendBinary(frame);
    }

    private void Drop(Client client)
    {
        lock (_captureGate)
        {
            bool wasActive;
            lock (_gate)
            {
                // A second Drop of the same client returns here, so the device is stopped and the
                // disconnect logged only once.
                if (!_clients.Remove(client)) return;
                wasActive = ReferenceEquals(_active, client);
                if (wasActive) _active = null;
            }
            if (wasActive)
            {
                WatchCalls(false);
                _capture.Stop();
                Update(s => s with { CapturingFor = null });
            }
        }
        // Done outside the locks. It completes the outbox, which also ends the sender task.
        client.Abort();
        Log.Write("Client disconnected (" + client.Origin + ")");
        UpdateClientCount();
    }

    // ── Call detection ─────────────────────────────────────────────────

    /// <summary>
    /// Starts or stops the mic-user poll. A short-lived timer rather than a loop,
    /// so a disposed <see cref="HelperServer"/> simply never fires again.
    /// </summary>
    private void WatchCalls(bool on)
    {
        lock (_gate)
        {
            // Every call disposes the old timer and resets CallWatch, so each recording starts
            // detection fresh.
            _callTimer?.Dispose();
            _callTimer = null;
            CallWatch.Reset();
            if (!on || _host.MicrophoneUsers == null) return;
            // Fires at once, then every CallPollInterval. A changed interval takes effect at the
            // next WatchCalls.
            _callTimer = new Timer(_ => PollCalls(), null, TimeSpan.Zero, CallPollInterval);
        }
    }

    private void PollCalls()
    {
        var read = _host.MicrophoneUsers;
        if (read == null) return;
        IReadOnlyList<string> apps;
        // A failing read just skips this tick. The timer keeps running.
        try { apps = read(); } catch (Exception) { return; }

        Client? client;
        List<MeetingApp> ended;
        lock (_gate)
        {
            client = _active;
            if (client == null || _callTimer == null) return;   // stopped under us
            // Seconds since this server was created, e.g. 2500 ms elapsed gives 2.5.
            ended = CallWatch.Update(apps, (Environment.TickCount64 - _startedTicks) / 1000.0);
        }
        foreach (var app in ended)
        {
            Log.Write("Call ended: " + app.Name);
            // Sent after _gate is released, so queuing a message never runs under the lock.
            client.SendJson(new { type = "call_ended", key = app.Key, name = app.Name, pid = app.Id });
        }
    }

    private Timer? _callTimer;

    private void UpdateClientCount()
    {
        int n;
        lock (_gate) n = _clients.Count;
        Update(s => s with { Clients = n });
    }

    private void Update(Func<HelperStatus, HelperStatus> change)
    {
        HelperStatus next;
        lock (_gate)
        {
            next = change(_status);
            // Records compare by value, so a change that alters nothing raises no event.
            if (next == _status) return;
            _status = next;
        }
        // Raised outside the lock so handlers can read Status without deadlocking.
        StatusChanged?.Invoke(next);
    }

    public void Dispose()
    {
        StopListener();
        _capture.Dispose();
    }

    /// <summary>One connected page. Outbound frames are queued so a slow page can't block capture.</summary>
    private sealed class Client
    {
        public WebSocket Socket { get; }
        public string Origin { get; }
        private readonly Channel<(WebSocketMessageType type, byte[] data)> _outbox =
            Channel.CreateBounded<(WebSocketMessageType, byte[])>(new BoundedChannelOptions(200)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,        // one sender — sends must not interleave
            });

        public Client(WebSocket socket, string origin) { Socket = socket; Origin = origin; }

        public void StartSender() => _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var (type, data) in _outbox.Reader.ReadAllAsync())
                {
                    // Once the socket is no longer open, the remaining queued messages are
                    // abandoned.
                    if (Socket.State != WebSocketState.Open) break;
                    // No token is passed here. A pending send ends when Abort tears the socket
                    // down.
                    await Socket.SendAsync(data, type, true, CancellationToken.None);
                }
            }
            catch { }
        });

        /// <summary>
        /// TryWrite returns false after Abort, so later sends are silently dropped.
        /// </summary>
        public void SendJson(object payload) =>
            _outbox.Writer.TryWrite((WebSocketMessageType.Text,
                JsonSerializer.SerializeToUtf8Bytes(payload)));

        public void SendBinary(byte[] data) =>
            _outbox.Writer.TryWrite((WebSocketMessageType.Binary, data));

        public void Abort()
        {
            _outbox.Writer.TryComplete();
            try { Socket.Abort(); } catch { }
        }
    }
}
