/*
 * Routes three bridge request types: completion requests go to the local AI client with the stored
 * key and clamped limits, and its failures become bridge failures; the key requests report, save
 * or remove the stored key. Unknown types yield null instead of a task.
 */
using System.Text.Json.Nodes;
using FenlaTor.Bridge;
using FenlaTor.Core;

namespace FenlaTor.AI;

internal sealed class LocalAIBridge : IDisposable
{
    private readonly LocalAIClient _client = new() { Log = Log.Write };

    public Task<JsonObject>? HandleRequest(BridgeMessage m) => m.Type switch
    {
        "localAI.complete" => Complete(m),
        "localAI.keyState" => Task.FromResult(new JsonObject { ["hasKey"] = LocalAIKey.Read() is not null }),
        "localAI.setKey" => Task.FromResult(SetKey(m)),
        _ => null
    };

    private async Task<JsonObject> Complete(BridgeMessage m)
    {
        if (m.String("url") is not { } url
            || m.String("model") is not { Length: > 0 } model
            || m.String("prompt") is not { Length: > 0 } prompt)
            throw new BridgeFailure("bad_request");
        // An absent value gives 2000, and out-of-range values are clamped: 50000 becomes 32000 and
        // 0 becomes 1.
        var maxTokens = Math.Clamp(m.Int("maxTokens") ?? 2000, 1, 32000);
        var timeout = TimeSpan.FromSeconds(m.Int("timeoutSeconds") ?? 120);
        try
        {
            var text = await _client.CompleteAsync(url, model, prompt, maxTokens, timeout,
                LocalAIKey.Read());
            return new JsonObject { ["text"] = text };
        }
        catch (LocalAIFailure e)
        {
            throw new BridgeFailure("ai_failed:" + e.Message);
        }
    }

    private static JsonObject SetKey(BridgeMessage m)
    {
        var key = (m.String("key") ?? "").Trim();
        if (!LocalAIClient.IsAcceptableKey(key)) throw new BridgeFailure("bad_key");
        // A missing or blank key, once IsAcceptableKey accepts it, removes the stored key instead
        // of saving one.
        if (key.Length == 0) LocalAIKey.Delete();
        else LocalAIKey.Write(key);
        // Reports the outcome of this call without reading the key back.
        return new JsonObject { ["hasKey"] = key.Length > 0 };
    }

    public void Dispose() => _client.Dispose();
}
