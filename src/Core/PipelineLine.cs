namespace FenlaTor.Core;

/// <summary>
/// One transcript line: source stream, id, text, start and end times, and an
/// optional speaker index.
/// </summary>
public sealed record PipelineLine(string Stream, long Id, string Text, double Start, double End, int? Speaker);

/// <summary>Adapts ParakeetRecognizer to IPhraseRecognizer.</summary>
internal sealed class RecognizerAdapter(ParakeetRecognizer r) : IPhraseRecognizer
{
    /// <summary>
    /// Passes the samples through to the recognizer unchanged.
    /// </summary>
    public ParakeetResult Transcribe(float[] samples) => r.Transcribe(samples);
}

/// <summary>Adapts SpeakerModels to IPhraseSpeakers.</summary>
internal sealed class SpeakersAdapter(SpeakerModels s) : IPhraseSpeakers
{
    /// <summary>
    /// Passes the samples through to the speaker models unchanged.
    /// </summary>
    public List<PhraseTurn> Turns(float[] samples) => s.Turns(samples);
}
