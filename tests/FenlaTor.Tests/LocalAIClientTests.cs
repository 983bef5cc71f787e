/*
 * Drives LocalAIClient against an in-process HttpListener that builds each reply from the request,
 * so assertions read back what the client actually sent. The model name picks the server's
 * behaviour, one name per failure kind. Every failure must surface as LocalAIFailure whose message
 * is a short reason code, and that reason is logged once through the client's Log callback. Key
 * rules are checked directly through the static IsAcceptableKey.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>Completions through a self-hosted model server, the way LocalAIBridge asks for them.</summary>
public sealed class LocalAIClientTests : IDisposable
{
    private readonly ModelServer _server = new();
    private readonly List<string> _log = [];
    private readonly LocalAIClient _client;

    /// <summary>
    /// Log appends messages in order, so failure tests can require exactly one line.
    /// </summary>
    public LocalAIClientTests() => _client = new() { Log = _log.Add };

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Every call sends the prompt Summarise this with 42 as max_tokens; path is appended to the
    /// server's base URL.
    /// </summary>
    private Task<string> Complete(string model, string? key = null, string path = "", double seconds = 5) =>
        _client.CompleteAsync(_server.Url + path, model, "Summarise this", 42, TimeSpan.FromSeconds(seconds), key);

    [Fact]
    public async Task TheFirstChoicesContentComesBack() =>
        Assert.Equal("echo|Summarise this|42|-|/v1/chat/completions", await Complete("echo"));

    [Fact]
    public async Task TheKeyGoesAsBearerOnlyWhenThereIsOne()
    {
        Assert.EndsWith("|Bearer sk-test|/v1/chat/completions", await Complete("echo", "sk-test"));
        // An empty key is treated as no key, so no header is sent.
        Assert.Contains("|-|", await Complete("echo", ""));
    }

    /// <summary>
    /// A URL already ending in the chat-completions endpoint is used as it is; otherwise the
    /// missing part is added without doubling a trailing slash or an existing /v1.
    /// </summary>
    [Theory]
    [InlineData("/proxy/v1/chat/completions", "/proxy/v1/chat/completions")]
    [InlineData("/base/", "/base/v1/chat/completions")]
    [InlineData("/v1", "/v1/chat/completions")]
    public async Task TheEndpointIsAddedUnlessTheUrlNamesIt(string path, string expected) =>
        Assert.EndsWith("|" + expected, await Complete("echo", path: path));

    [Theory]
    [InlineData("401", "key_rejected")]
    [InlineData("500", "http_500")]
    [InlineData("not-json", "bad_response")]
    [InlineData("not-object", "bad_response")]
    [InlineData("no-choices", "empty_answer")]
    [InlineData("blank", "empty_answer")]
    public async Task ServerFailuresBecomeLocalAIFailure(string model, string reason)
    {
        // Each failing call carries the key sk-secret, and the log must equal the reason line
        // alone, so the key never reaches the log.
        var failure = await Assert.ThrowsAsync<LocalAIFailure>(() => Complete(model, "sk-secret"));

        Assert.Equal(reason, failure.Message);
        Assert.Equal(["Local AI request failed: " + reason], _log);
    }

    /// <summary>
    /// 0.2 s runs out before the server's 5 s delay, and a negative timeout counts as already
    /// spent; both give timeout.
    /// </summary>
    [Theory]
    [InlineData(0.2)]
    [InlineData(-5)]
    public async Task ASlowServerOrASpentTimeoutIsATimeout(double seconds) =>
        Assert.Equal("timeout",
            (await Assert.ThrowsAsync<LocalAIFailure>(() => Complete("slow", seconds: seconds))).Message);

    [Fact]
    public async Task ARefusedConnectionIsUnreachable()
    {
        // A port that was free moments ago with nothing listening on it, so the connection is
        // refused.
        var url = "http://127.0.0.1:" + Loopback.FreePort();

        var failure = await Assert.ThrowsAsync<LocalAIFailure>(() =>
            _client.CompleteAsync(url, "echo", "hi", 1, TimeSpan.FromSeconds(5), null));

        Assert.Equal("unreachable", failure.Message);
    }

    /// <summary>
    /// Another scheme, host and port without a scheme, and a relative path all give bad_url.
    /// </summary>
    [Theory]
    [InlineData("ftp://127.0.0.1/")]
    [InlineData("127.0.0.1:11434")]
    [InlineData("/v1/chat/completions")]
    public async Task OnlyAbsoluteHttpUrlsAreAsked(string url) =>
        Assert.Equal("bad_url", (await Assert.ThrowsAsync<LocalAIFailure>(() =>
            _client.CompleteAsync(url, "echo", "hi", 1, TimeSpan.FromSeconds(5), null))).Message);

    /// <summary>
    /// Only printable ASCII passes: a space or a non-ASCII letter fails, while the empty key is
    /// acceptable.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("sk-Ab1_~!", true)]
    [InlineData("sk 1", false)]
    [InlineData("clé", false)]
    public void KeysAreVisibleAscii(string key, bool acceptable) =>
        Assert.Equal(acceptable, LocalAIClient.IsAcceptableKey(key));

    [Fact]
    public void KeysHaveABoundedLength()
    {
        // 4096 characters is the longest key accepted.
        Assert.True(LocalAIClient.IsAcceptableKey(new string('k', 4096)));
        Assert.False(LocalAIClient.IsAcceptableKey(new string('k', 4097)));
    }

    /// <summary>
    /// A chat-completions server on 127.0.0.1 whose answer is computed from the request: the model
    /// name picks a failure, and "echo" answers with model, prompt, max_tokens, the Authorization
    /// header and the path, joined by '|'.
    /// </summary>
    private sealed class ModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly CancellationTokenSource _stop = new();

        public string Url { get; } = "http://127.0.0.1:" + Loopback.FreePort();

        public ModelServer()
        {
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends this loop.
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request gets its own task, so the slow model does not hold up other
                // requests.
                _ = AnswerAsync(context);
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            var request = JsonNode.Parse(context.Request.InputStream)!;
            var model = (string)request["model"]!;
            // 401 and 500 become that HTTP status; the other failure names return 200 with a body
            // that is not JSON, an empty choices array, a choice that is not an object, or content
            // of one space.
            var (status, body) = model switch
            {
                "401" or "500" => (int.Parse(model), """{"error":"no"}"""),
                "not-json" => (200, "<html>model server</html>"),
                "no-choices" => (200, """{"choices":[]}"""),
                "not-object" => (200, """{"choices":[42]}"""),
                "blank" => (200, Reply(" ")),
                _ => (200, Reply(string.Join('|', model, request["messages"]![0]!["content"],
                    request["max_tokens"], context.Request.Headers["Authorization"] ?? "-",
                    context.Request.Url!.AbsolutePath))),
            };
            try
            {
                // Dispose cancels this delay, which lands in the catch that aborts the response.
                if (model == "slow") await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes, _stop.Token);
                context.Response.Close();
            }
            catch (Exception) { context.Response.Abort(); }
        }

        private static string Reply(string content) =>
            new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                }),
            }.ToJsonString();

        public void Dispose()
        {
            // Cancelling first releases any slow reply before the listener closes.
            _stop.Cancel();
            _listener.Close();
        }
    }
}
