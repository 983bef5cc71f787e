/*
 * Exercises HelperServer end to end: each test starts a server on a fresh loopback port over an
 * audio source, connects as a page with a trusted Origin, and checks the JSON control messages and
 * binary audio frames it sends back. The server opens with a hello, then answers start, stop and
 * ping with started, stopped, pong or an error code, and a later client's start takes the capture
 * from the earlier one. Text and binary messages interleave, so the read helpers skip whichever
 * kind a test is not waiting for. Each socket await shares one ten-second token, so a stalled
 * server fails the test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FenlaTor.AudioHelper;
using FenlaTor.Stubs;

namespace FenlaTor.Tests;

/// <summary>
/// The browsers' system-audio socket, served on a real loopback port over the stand-in source,
/// and spoken to as a page would.
/// </summary>
public sealed class HelperServerTests : IDisposable
{
    private const string Page = "https://note.fenlator.com";
    /// <summary>
    /// A port the system had free just before the server binds it; each test instance gets its own.
    /// </summary>
    private readonly int _port = Loopback.FreePort();
    private readonly SystemAudioStandIn _source = new();
    private readonly HelperServer _server;
    /// <summary>
    /// Created per test instance, so the ten seconds run from construction and cover the whole
    /// test.
    /// </summary>
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Serve returns only once the server reports Listening, so tests can connect at once.
    /// </summary>
    public HelperServerTests() => _server = Serve(_source, _port);

    public void Dispose()
    {
        _server.Dispose();
        _timeout.Dispose();
    }

    [Fact]
    public async Task FirstMessageIsTheHelloNamingTheProduct()
    {
        using var ws = await Open();
        using var hello = JsonDocument.Parse(await NextText(ws));
        Assert.Equal("hello", hello.RootElement.GetProperty("type").GetString());
        Assert.Equal("desktop", hello.RootElement.GetProperty("product").GetString());
        Assert.Equal("1.2.3", hello.RootElement.GetProperty("version").GetString());
    }

    /// <summary>
    /// Sends a raw HTTP upgrade request so a wrong Host, an untrusted Origin or a repeated Origin
    /// header can be written exactly; {0} in each row is filled with the test port, and the server
    /// must reply 403 instead of switching protocols.
    /// </summary>
    [Theory]
    [InlineData("Host: evil.example:{0}\r\nOrigin: " + Page)]
    [InlineData("Host: 127.0.0.1:{0}\r\nOrigin: https://evil.example")]
    [InlineData("Host: 127.0.0.1:{0}\r\nOrigin: " + Page + "\r\nOrigin: " + Page)]
    public async Task ForeignHostOrOriginIsRefusedBeforeTheHandshake(string headers)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, _port, _timeout.Token);
        var stream = tcp.GetStream();
        var request = "GET / HTTP/1.1\r\n" + string.Format(headers, _port) +
            "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\n" +
            "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request), _timeout.Token);
        // 64 bytes hold more than the status line, and only its start is checked.
        var reply = new byte[64];
        var n = await stream.ReadAsync(reply, _timeout.Token);
        Assert.StartsWith("HTTP/1.1 403", Encoding.ASCII.GetString(reply, 0, n));
    }

    [Fact]
    public async Task PingIsAnsweredWithPong()
    {
        using var ws = await OpenPastHello();
        await Say(ws, """{"type":"ping"}""");
        Assert.Contains("\"pong\"", await NextText(ws));
    }

    [Fact]
    public async Task StartSendsStartedThenAudioFrames()
    {
        using var ws = await OpenPastHello();
        await Say(ws, """{"type":"start"}""");

        Assert.Contains("\"started\"", await NextText(ws));
        var frame = await NextBinary(ws);
        // A frame must be non-empty and a whole multiple of four bytes.
        Assert.True(frame.Length > 0 && frame.Length % 4 == 0);
        // The status names the origin of the page that owns the capture.
        Assert.Equal(Page, _server.Status.CapturingFor);
    }

    [Fact]
    public async Task ANewerPageTakesOverAndTheOlderIsToldSo()
    {
        using var first = await OpenPastHello();
        await Say(first, """{"type":"start"}""");
        Assert.Contains("\"started\"", await NextText(first));

        using var second = await OpenPastHello();
        await Say(second, """{"type":"start"}""");

        // The first client learns of the takeover through a stopped message with reason
        // taken_over, while the source keeps running for the second.
        using var told = JsonDocument.Parse(await NextText(first));
        Assert.Equal("stopped", told.RootElement.GetProperty("type").GetString());
        Assert.Equal("taken_over", told.RootElement.GetProperty("reason").GetString());
        Assert.Contains("\"started\"", await NextText(second));
        Assert.True(_source.IsRunning);
    }

    [Fact]
    public async Task StopAnswersStoppedAndStopsTheSource()
    {
        using var ws = await OpenPastHello();
        await Say(ws, """{"type":"start"}""");
        Assert.Contains("\"started\"", await NextText(ws));

        await Say(ws, """{"type":"stop"}""");

        Assert.Contains("\"stopped\"", await NextText(ws));
        Assert.False(_source.IsRunning);
        Assert.Null(_server.Status.CapturingFor);
    }

    [Fact]
    public async Task ADisconnectReleasesTheSource()
    {
        var ws = await OpenPastHello();
        await Say(ws, """{"type":"start"}""");
        Assert.Contains("\"started\"", await NextText(ws));

        // Abort drops the connection with no close handshake, so the server must notice by itself;
        // the state is therefore polled rather than awaited.
        ws.Abort();
        ws.Dispose();

        Until(() => !_source.IsRunning && _server.Status.Clients == 0);
        Assert.Null(_server.Status.CapturingFor);
    }

    [Fact]
    public async Task AFailedStartReportsTheCodeAndHoldsNothing()
    {
        var port = Loopback.FreePort();
        // The source points at a file that does not exist, so starting fails; the server must
        // report device_error and record no owner.
        using var server = Serve(new SystemAudioStandIn(Path.Combine(Path.GetTempPath(), "no-such.wav")), port);
        using var ws = await OpenPastHello(port);
        await Say(ws, """{"type":"start"}""");

        using var error = JsonDocument.Parse(await NextText(ws));
        Assert.Equal("device_error", error.RootElement.GetProperty("code").GetString());
        Assert.Null(server.Status.CapturingFor);
    }

    /// <summary>
    /// A JSON object without a type property and text that is not JSON both draw bad_request, and
    /// the source stays stopped.
    /// </summary>
    [Theory]
    [InlineData("""{"kind":"start"}""")]
    [InlineData("not json")]
    public async Task AMessageWithoutATypeIsABadRequest(string message)
    {
        using var ws = await OpenPastHello();
        await Say(ws, message);
        using var error = JsonDocument.Parse(await NextText(ws));
        Assert.Equal("bad_request", error.RootElement.GetProperty("code").GetString());
        Assert.False(_source.IsRunning);
    }

    /// <summary>
    /// The host is given product desktop, version 1.2.3, the chosen port and trust by the built-in
    /// origin list, which are the values the hello test expects.
    /// </summary>
    private static HelperServer Serve(IAudioCapture source, int port)
    {
        var server = new HelperServer(source, new HelperHost("desktop", "1.2.3", () => port,
            o => OriginPolicy.IsAllowed(o, HelperInfo.BuiltInOrigins)));
        server.Start();
        Until(() => server.Status.Listening);
        return server;
    }

    private async Task<ClientWebSocket> Open(int? port = null)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", Page);
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port ?? _port}/"), _timeout.Token);
        return ws;
    }

    /// <summary>
    /// Consumes the hello so later reads see only replies to the test's own messages.
    /// </summary>
    private async Task<ClientWebSocket> OpenPastHello(int? port = null)
    {
        var ws = await Open(port);
        Assert.Contains("\"hello\"", await NextText(ws));
        return ws;
    }

    private Task Say(ClientWebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, _timeout.Token);

    /// <summary>The next text message; audio frames in between are skipped.</summary>
    private async Task<string> NextText(ClientWebSocket ws)
    {
        while (true)
        {
            var (type, data) = await Next(ws);
            if (type == WebSocketMessageType.Text) return Encoding.UTF8.GetString(data);
        }
    }

    private async Task<byte[]> NextBinary(ClientWebSocket ws)
    {
        while (true)
        {
            var (type, data) = await Next(ws);
            if (type == WebSocketMessageType.Binary) return data;
        }
    }

    /// <summary>
    /// Reassembles one whole message, which can span several receives into the 16 KiB buffer; a
    /// close frame fails the test at once.
    /// </summary>
    private async Task<(WebSocketMessageType, byte[])> Next(ClientWebSocket ws)
    {
        var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, _timeout.Token);
            Assert.NotEqual(WebSocketMessageType.Close, result.MessageType);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, message.ToArray());
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, then asserts once more so a condition
    /// never met fails as an assertion.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }
}
