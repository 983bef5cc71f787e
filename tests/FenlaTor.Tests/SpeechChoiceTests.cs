using System.Text.Json.Nodes;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>
/// Which speech model Settings shows as chosen and a meeting uses, over options shaped like
/// ModelStore.Options: More Accurate (preferred, downloaded) then Smaller (may be built in).
/// </summary>
public sealed class SpeechChoiceTests
{
    private const string Accurate = SpeechModels.ParakeetId, Smaller = SpeechModels.SmallerId;

    /// <summary>
    /// The sixth and seventh arguments are installed and available. The last flag is set only on
    /// More Accurate.
    /// </summary>
    private static List<SpeechOption> Options(bool accurate, bool smaller, bool smallerBuiltIn = false, bool smallerLoads = true) =>
    [
        new(Accurate, "More Accurate", "NVIDIA Parakeet TDT 0.6B v2", 100, false, accurate, true, null, true),
        new(Smaller, "Smaller", "Moonshine small", 50, smallerBuiltIn, smaller, smallerLoads,
            smallerLoads ? null : "Needs a PC with an x64 processor.", false),
    ];

    [Theory]
    [InlineData(true, true, false, true, Accurate)]
    [InlineData(false, true, true, true, Smaller)]
    [InlineData(false, false, false, true, Accurate)]
    [InlineData(false, true, true, false, Accurate)]
    public void DefaultPrefersInstalledPreferredThenBuiltInThenAnyAvailable(
        bool accurate, bool smaller, bool builtIn, bool loads, string expected) =>
        Assert.Equal(expected, SpeechChoice.DefaultId(Options(accurate, smaller, builtIn, loads)));

    [Fact]
    public void NothingAvailableHasNoDefault()
    {
        List<SpeechOption> none = [new(Smaller, "Smaller", "", 1, true, true, Available: false)];

        Assert.Null(SpeechChoice.DefaultId(none));
        // With no available option, every choice is null.
        Assert.Null(SpeechChoice.Resolve(Smaller, none));
        Assert.Null(SpeechChoice.MeetingModel(null, Smaller, none));
    }

    [Theory]
    [InlineData(Smaller, true, Smaller)]
    [InlineData(Smaller, false, Accurate)]
    [InlineData("gone", true, Accurate)]
    [InlineData(null, true, Accurate)]
    public void ResolveKeepsAnAvailableSavedChoice(string? saved, bool smallerLoads, string expected) =>
        Assert.Equal(expected, SpeechChoice.Resolve(saved, Options(true, true, smallerLoads: smallerLoads)));

    [Fact]
    public void FallbackIsAnotherInstalledModelPreferringTheDefault()
    {
        List<SpeechOption> three =
        [
            new("a", "A", "", 1, false, true),
            new("b", "B", "", 1, true, true),
            new("c", "C", "", 1, false, false),
        ];

        // The fallback must be installed and must not be the failing id: from "c" the built-in "b"
        // wins, and from "b" only "a" is left.
        Assert.Equal("b", SpeechChoice.Fallback("c", three));
        Assert.Equal("a", SpeechChoice.Fallback("b", three));
        // With nothing else installed, or the other one unable to load, there is no fallback.
        Assert.Null(SpeechChoice.Fallback(Accurate, Options(true, false)));
        Assert.Null(SpeechChoice.Fallback(Accurate, Options(false, true, smallerLoads: false)));
    }

    [Theory]
    [InlineData(null, null, true, true, Accurate, false, false)]
    [InlineData(Smaller, Accurate, true, true, Smaller, false, false)]
    [InlineData("gone", Smaller, true, true, Smaller, false, false)]
    [InlineData(null, Accurate, false, true, Smaller, true, false)]
    [InlineData(null, Accurate, false, false, Accurate, false, true)]
    public void MeetingModelUsesThePickOrAnInstalledStandIn(
        string? requested, string? saved, bool accurate, bool smaller, string model, bool substituted, bool wait) =>
        Assert.Equal((model, substituted, wait), SpeechChoice.MeetingModel(requested, saved, Options(accurate, smaller)));

    [Fact]
    public void PayloadListsEveryModelWithItsStateAndTheChoice()
    {
        var body = SpeechChoice.Payload(Options(false, true, smallerBuiltIn: true), Accurate,
            new Dictionary<string, double> { [Accurate] = 0.25 });

        var models = body["models"]!.AsArray();
        Assert.Equal(
            """{"id":"parakeet_tdt_v2","label":"More Accurate","detail":"NVIDIA Parakeet TDT 0.6B v2","bytes":100,"builtIn":false,"installed":false,"available":true,"default":false,"downloading":0.25}""",
            models[0]!.ToJsonString());
        Assert.Equal(true, (bool?)models[1]!["default"]);
        // A model with no progress entry has no "downloading" key at all.
        Assert.False(models[1]!.AsObject().ContainsKey("downloading"));
        // The saved id is the choice while it is available, even though it is not installed.
        Assert.Equal(Accurate, (string?)body["choice"]);
    }

    [Fact]
    public void PayloadGivesTheReasonAModelCantRunAndNoChoiceWhenNoneCan()
    {
        List<SpeechOption> options = [new(Smaller, "Smaller", "", 1, false, false, false, "Moonshine didn't load on this PC.")];

        var body = SpeechChoice.Payload(options, Smaller, new Dictionary<string, double>());

        Assert.Equal("Moonshine didn't load on this PC.", (string?)body["models"]![0]!["reason"]);
        // When no model can run, "choice" is left out entirely.
        Assert.False(body.ContainsKey("choice"));
    }
}
