using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The page bridge's envelope, read and written the way BridgeHost does.</summary>
public sealed class BridgeMessageTests
{
    [Fact]
    public void HelloIsParsedAndItsBridgeVersionNegotiated()
    {
        var hello = BridgeMessage.Parse("""{"v":1,"type":"hello","id":"h1","payload":{"bridge":3,"webVersion":"2.9.0"}}""");

        Assert.Equal(("hello", "h1", 1), (hello.Type, hello.Id, hello.V));
        Assert.Equal("2.9.0", hello.String("webVersion"));
        Assert.Equal(1, Bridge.Negotiate(hello.Int("bridge")));
    }

    [Theory]
    [InlineData(null, 1)]
    [InlineData(0, 1)]
    public void NegotiateNeverLeavesVersionOne(int? page, int expected) =>
        Assert.Equal(expected, Bridge.Negotiate(page));

    [Theory]
    [InlineData("[1,2]", BridgeParseError.NotAnObject)]
    [InlineData("{not json", BridgeParseError.NotAnObject)]
    [InlineData("""{"v":1}""", BridgeParseError.MissingType)]
    [InlineData("""{"v":1,"type":""}""", BridgeParseError.MissingType)]
    [InlineData("""{"v":1,"type":7}""", BridgeParseError.MissingType)]
    [InlineData("""{"type":"x"}""", BridgeParseError.BadVersion)]
    [InlineData("""{"v":"2","type":"x"}""", BridgeParseError.BadVersion)]
    [InlineData("""{"v":1.5,"type":"x"}""", BridgeParseError.BadVersion)]
    [InlineData("""{"v":0,"type":"x"}""", BridgeParseError.BadVersion)]
    [InlineData("""{"v":1,"type":"x","id":""}""", BridgeParseError.BadPayload)]
    [InlineData("""{"v":1,"type":"x","id":5}""", BridgeParseError.BadPayload)]
    [InlineData("""{"v":1,"type":"x","payload":[1]}""", BridgeParseError.BadPayload)]
    public void RefusedShapesKeepTheirReason(string json, BridgeParseError reason) =>
        Assert.Equal(reason, Assert.Throws<BridgeParseException>(() => BridgeMessage.Parse(json)).Error);

    [Fact]
    public void OverlongTypeAndOversizeMessagesAreRefused()
    {
        var longType = $$"""{"v":1,"type":"{{new string('t', 65)}}"}""";
        Assert.Equal(BridgeParseError.MissingType,
            Assert.Throws<BridgeParseException>(() => BridgeMessage.Parse(longType)).Error);

        var huge = $$$"""{"v":1,"type":"x","payload":{"b":"{{{new string('a', 256 * 1024)}}}"}}""";
        Assert.Equal(BridgeParseError.TooLarge,
            Assert.Throws<BridgeParseException>(() => BridgeMessage.Parse(huge)).Error);
    }

    [Fact]
    public void WholeNumberVersionAndNullIdAndPayloadAreAccepted()
    {
        var m = BridgeMessage.Parse("""{"v":1.0,"type":"state","id":null,"payload":null}""");

        Assert.Equal((1, (string?)null), (m.V, m.Id));
        Assert.Empty(m.Payload);
    }

    [Fact]
    public void ToJsonRoundTripsThroughParse()
    {
        var sent = new BridgeMessage("recording", new JsonObject { ["state"] = "recording", ["n"] = 3 }, "r9", 1);

        var back = BridgeMessage.Parse(sent.ToJson());

        Assert.Equal(("recording", "r9", "recording", 3), (back.Type, back.Id, back.String("state"), back.Int("n")));
        Assert.Equal("recording", sent.String("state"));
    }

    [Fact]
    public void RepliesAreReadBackByBridgeReply()
    {
        var ok = BridgeReply.From(JsonNode.Parse(BridgeMessage.Reply("a1", new JsonObject { ["text"] = "hi" }))!.AsObject());
        var failed = BridgeReply.From(JsonNode.Parse(BridgeMessage.ErrorReply("a2", "ai_failed:timeout"))!.AsObject());

        Assert.NotNull(ok);
        Assert.Equal(("a1", true, "hi"), (ok.Id, ok.Ok, ok.Payload!.Str("text")));
        Assert.NotNull(failed);
        Assert.Equal(("a2", false, "ai_failed:timeout"), (failed.Id, failed.Ok, failed.Error));
        Assert.Empty(failed.Payload!);
        Assert.Null(BridgeReply.From(new JsonObject { ["type"] = "state", ["id"] = "x" }));
    }

    [Fact]
    public void AReplyMayCarryAnObjectTakenFromTheRequest()
    {
        var request = BridgeMessage.Parse("""{"v":1,"type":"echo","id":"e1","payload":{"data":{"k":"v"}}}""");

        var reply = BridgeReply.From(JsonNode.Parse(BridgeMessage.Reply("e1", request.Object("data")))!.AsObject());

        Assert.Equal("v", reply!.Payload!.Str("k"));
        Assert.Equal("v", request.Object("data")!.Str("k"));
    }
}
