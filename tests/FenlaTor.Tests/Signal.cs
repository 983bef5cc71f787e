namespace FenlaTor.Tests;

/// <summary>16 kHz test audio: a 440 Hz tone stands in for speech, zeros for silence.</summary>
internal static class Signal
{
    public static float[] Tone(double seconds, float amplitude = 0.5f) =>
        Enumerable.Range(0, (int)(seconds * 16000)).Select(i => amplitude * MathF.Sin(2 * MathF.PI * 440 * i / 16000)).ToArray();

    public static float[] Silence(double seconds) => new float[(int)(seconds * 16000)];

    public static float[] Join(params float[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>Feeds audio in 0.1 s chunks, as the page's audio messages arrive.</summary>
    public static void Feed(float[] audio, Action<float[]> add)
    {
        for (var i = 0; i < audio.Length; i += 1600) add(audio[i..Math.Min(i + 1600, audio.Length)]);
    }
}
