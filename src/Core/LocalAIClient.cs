using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenlaTor.Core;

/// <summary>
/// Sends the page's prompt to a model server the user runs themselves, over the OpenAI-compatible
/// chat-completions API that Ollama, LM Studio, llama.cpp's server and others offer. The app makes
/// the call rather than the page so the key stays out of the page and no CORS or private-network
/// rule stands between a web page and a server on the user's machine.
/// </summary>
public sealed class LocalAIClient : IDisposable
{
    private const string Endpoint = "/v1/chat/completions";

    /// <summary>Keys longer than this are not keys a header should carry.</summary>
    private const int MaxKeyLength = 4096;

    // The timeout is per call, so the client's own is off.
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Told each failure's reason; never the prompt or the key.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// The first choice's message content for one user message, or <see cref="LocalAIFailure"/>
    /// with a short reason the page can show or branch on.
    /// </summary>
    public async Task<string> CompleteAsync(string url, string model, string prompt, int maxTokens,
        TimeSpan timeout, string? apiKey)
    {
        var endpoint = EndpointOf(url) ?? throw Fail("bad_url");
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = prompt }),
            ["max_tokens"] = maxTokens,
            ["stream"] = false,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        // The page's timeoutSeconds arrives unchecked: a span at or below zero has run out already,
        // and one past what a timer holds is as good as none.
        using var cts = new CancellationTokenSource(
            TimeSpan.FromMilliseconds(Math.Clamp(timeout.TotalMilliseconds, 0, int.MaxValue)));
        string json;
        try
        {
            using var response = await _http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
                throw Fail(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "key_rejected" : "http_" + (int)response.StatusCode);
            json = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw Fail("timeout");
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw Fail("unreachable");
        }

        string? text;
        try
        {
            text = JsonNode.Parse(json) is JsonObject root
                && root["choices"] is JsonArray { Count: > 0 } choices
                && choices[0]?["message"] is JsonObject message
                && message["content"] is JsonValue content
                && content.TryGetValue<string>(out var s) ? s : null;
        }
        // A choice that is not an object throws InvalidOperationException when it is indexed.
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            throw Fail("bad_response");
        }
        return string.IsNullOrWhiteSpace(text) ? throw Fail("empty_answer") : text;
    }

    /// <summary>
    /// "" passes (it means delete); otherwise visible ASCII without spaces, so the key fits a
    /// header as it is.
    /// </summary>
    public static bool IsAcceptableKey(string key) =>
        key.Length <= MaxKeyLength && key.All(c => c is > ' ' and <= '~');

    /// <summary>
    /// The url itself when it already names the chat-completions endpoint, otherwise that endpoint
    /// under its path, where a path that ends in /v1 (the form local servers give) names its v1
    /// part itself; null unless it is an absolute http or https url.
    /// </summary>
    private static Uri? EndpointOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return null;
        var path = uri.AbsolutePath.TrimEnd('/');
        return path.EndsWith("/chat/completions", StringComparison.Ordinal)
            ? uri
            : new UriBuilder(uri)
            {
                Path = (path.EndsWith("/v1", StringComparison.Ordinal) ? path[..^3] : path) + Endpoint,
            }.Uri;
    }

    private LocalAIFailure Fail(string reason)
    {
        Log?.Invoke("Local AI request failed: " + reason);
        return new LocalAIFailure(reason);
    }

    public void Dispose() => _http.Dispose();
}
