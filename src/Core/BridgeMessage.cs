using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenlaTor.Core;

/// <summary>
/// One envelope of the page&lt;->host bridge.
///
/// Header fields are read STRICTLY at the top level only:
/// - V must be a whole number; a missing V, or the string "2", must not
///   coerce to a wrong version.
/// - Type must be a non-empty string of at most 64 characters.
/// - Id is optional, but when present it must be a non-empty JSON string of
///   at most 64 characters.
///
/// The payload is NOT broken down in here: the bridge stays unknowing about
/// what is in it. Only the host may touch it.
/// </summary>
public sealed class BridgeMessage
{
    public BridgeMessage(string type, JsonObject? payload = null, string? id = null, int v = 1)
    {
        V = v;
        Type = type;
        Id = id;
        Payload = payload ?? new JsonObject();
    }

    public int V { get; }
    public string Type { get; }
    public string? Id { get; }
    public JsonObject Payload { get; }

    /// <summary>
    /// Parse one message, or throw <see cref="BridgeParseException"/> with the
    /// reason. Every failure gets a reason on purpose: a boolean here would
    /// throw away the only thing anyone would want to log when a port starts
    /// dropping messages.
    /// </summary>
    public static BridgeMessage Parse(string json)
    {
        // The limit counts UTF-16 chars, not bytes: 262,144 chars is the most accepted; longer
        // input is refused before any parsing.
        if (json.Length > 256 * 1024)
        {
            throw new BridgeParseException(BridgeParseError.TooLarge);
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Malformed JSON reports the same reason as valid JSON whose root is not an object.
            throw new BridgeParseException(BridgeParseError.NotAnObject);
        }

        if (root is not JsonObject doc)
        {
            throw new BridgeParseException(BridgeParseError.NotAnObject);
        }

        // Only a JSON string passes; a number or bool under "type" fails here rather than being
        // turned into text.
        if (doc["type"] is not JsonValue { } typed || !typed.TryGetValue<string>(out var type)
            || string.IsNullOrEmpty(type) || type.Length > 64)
        {
            throw new BridgeParseException(BridgeParseError.MissingType);
        }

        // Strict: the member must BE a number, not merely decode as one.
        var v = doc["v"] is JsonValue { } raw && raw.GetValueKind() == JsonValueKind.Number
            && raw.TryGetValue<double>(out var number) && number == Math.Floor(number) && number >= 1
            && number < int.MaxValue
            ? (int)number : (int?)null;
        // Accepted versions are whole numbers from 1 up to int.MaxValue - 1, so 1.0 gives 1 while
        // 1.5, 0, "2", true and a missing v all fail.
        if (v is not { } version)
        {
            throw new BridgeParseException(BridgeParseError.BadVersion);
        }

        // A missing Id stays legal: fire-and-forget events need none.
        string? id = null;
        // An explicit "id":null is treated like a missing id.
        if (doc.TryGetPropertyValue("id", out var idNode) && idNode is not null)
        {
            if (idNode is not JsonValue { } idValue || !idValue.TryGetValue<string>(out var idText)
                || string.IsNullOrEmpty(idText) || idText.Length > 64)
            {
                // A bad id is reported as BadPayload, since there is no id-specific error.
                throw new BridgeParseException(BridgeParseError.BadPayload);
            }
            id = idText;
        }

        // "payload":null means the same as the key not being there. Anything
        // that is not an object is rejected: no coercing.
        JsonObject payload;
        if (!doc.TryGetPropertyValue("payload", out var payloadNode) || payloadNode is null)
        {
            payload = [];
        }
        else if (payloadNode is JsonObject resolved)
        {
            // Taken out of the header before it becomes the payload: a node
            // can only have one parent.
            doc.Remove("payload");
            payload = resolved;
        }
        else
        {
            throw new BridgeParseException(BridgeParseError.BadPayload);
        }

        return new BridgeMessage(type, payload, id, version);
    }

    public string ToJson()
    {
        // The payload is cloned because a node can belong to only one parent, and Payload must
        // stay attached to this message.
        var doc = new JsonObject
        {
            ["v"] = V,
            ["type"] = Type,
            ["payload"] = Payload.DeepClone(),
        };
        if (Id is not null)
        {
            doc["id"] = Id;
        }
        return doc.ToJsonString();
    }

    // --- Factories, so call sites cannot mistype the envelope shape. -------

    public static string Reply(string id, JsonObject? payload = null) =>
        new JsonObject
        {
            ["v"] = 1, ["type"] = "reply",
            ["id"] = id, ["ok"] = true, ["payload"] = payload?.DeepClone() ?? new JsonObject(),
        }.ToJsonString();

    /// <summary>
    /// Failure replies carry no payload key; BridgeReply.From reads the missing payload as an empty
    /// object.
    /// </summary>
    public static string ErrorReply(string id, string code) =>
        new JsonObject
        {
            ["v"] = 1, ["type"] = "reply",
            ["id"] = id, ["ok"] = false, ["error"] = code,
        }.ToJsonString();

    // --- Typed accessors, strict: no coercing a string number in. ----------

    public string? String(string key) => Payload.Str(key);

    /// <summary>
    /// These lookups only match exact JSON kinds: "true" as a string yields null, not true.
    /// </summary>
    public bool? Bool(string key) => Payload.Bool(key);

    public int? Int(string key) => Payload.Int(key);

    public double? Double(string key) => Payload.Dbl(key);

    /// <summary>
    /// A missing key and a value of the wrong kind both come back as null.
    /// </summary>
    public JsonObject? Object(string key) => Payload[key] as JsonObject;

    public JsonArray? Array(string key) => Payload[key] as JsonArray;
}

/// <summary>
/// A reply's outcome without the schema: the id the reply echoes, whether it
/// was a success, what it carried, and its failure code. A missing payload
/// reads as an empty object.
/// </summary>
public sealed record BridgeReply(string Id, bool Ok, JsonObject? Payload, string? Error)
{
    /// <summary>The reply in o, or null when o is not a reply with an id.</summary>
    public static BridgeReply? From(JsonObject o) =>
        o.Str("type") != "reply" || o.Str("id") is not { } id
            ? null
            : new BridgeReply(id, o.Bool("ok") ?? false, o["payload"] as JsonObject ?? [], o.Str("error"));
}

/// <summary>
/// Schema lookups for JsonObjects, strict by design: no coercing strings into
/// numbers here. Shared so the payload accessors (BridgeMessage) and the reply
/// parser (BridgeReply) say the same thing about the same JSON.
/// </summary>
public static class JsonObjectExtensions
{
    /// <summary>
    /// The kind check runs first so GetValue&lt;string&gt; cannot throw on a number or bool.
    /// </summary>
    public static string? Str(this JsonObject o, string key) =>
        o[key] is JsonValue { } value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;

    public static bool? Bool(this JsonObject o, string key) =>
        o[key] is JsonValue { } value
        && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? value.GetValue<bool>()
            : null;

    /// <summary>
    /// Only JSON number kinds get through; the fallback tries run on values whose backing type is
    /// not double.
    /// </summary>
    public static double? Dbl(this JsonObject o, string key)
    {
        if (o[key] is not JsonValue { } value || value.GetValueKind() != JsonValueKind.Number)
        {
            return null;
        }
        if (value.TryGetValue<double>(out var d))
        {
            return d;
        }
        if (value.TryGetValue<int>(out var i))
        {
            return i;
        }
        if (value.TryGetValue<long>(out var l))
        {
            return l;
        }
        return value.TryGetValue<float>(out var f) ? f : null;
    }

    /// <summary>
    /// Fractions and anything of magnitude 1,000,000,000 or more give null, so the int cast cannot
    /// overflow; 3.0 gives 3.
    /// </summary>
    public static int? Int(this JsonObject o, string key) =>
        o.Dbl(key) is { } d && d == Math.Floor(d) && Math.Abs(d) < 1_000_000_000
            ? (int)d
            : null;
}

/// <summary>Why a message was refused; kept so a dropped message can be logged with its cause.</summary>
public enum BridgeParseError
{
    TooLarge,
    NotAnObject,
    MissingType,
    BadVersion,
    BadPayload,
}

/// <summary>Thrown by <see cref="BridgeMessage.Parse"/> with the reason the message was refused.</summary>
public sealed class BridgeParseException(BridgeParseError error) : Exception($"Bridge message refused: {error}")
{
    public BridgeParseError Error { get; } = error;
}

/// <summary>
/// The bridge version both sides speak. This host speaks version 1 only: replies are written as
/// v 1 and nothing branches on a higher one, so a newer page is brought down to 1.
/// </summary>
public static class Bridge
{
    public const int HostVersion = 1;

    public static int Negotiate(int? pageVersion) =>
        pageVersion is { } v && v >= 1 ? Math.Min(v, HostVersion) : HostVersion;
}
