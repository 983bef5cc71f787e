namespace FenlaTor.Core;

/// <summary>
/// One contiguous stretch of speech cut by the phrase segmenter. Samples are 16 kHz
/// mono float32 and include a short lead-in before the first voiced frame and a short
/// stretch of trailing silence. Start is the stream position (seconds) of the first sample.
/// </summary>
public sealed record SpeechPhrase(float[] Samples, double Start)
{
    /// <summary>
    /// Duration follows from sample count at 16 kHz, so 16000 samples starting at 2.0 give End 3.0.
    /// </summary>
    public double End => Start + Samples.Length / (double)PhraseSegmenter.Rate;
}

/// <summary>
/// Energy-based voice-activity detection with pre-roll, an adaptive noise floor and
/// end-of-phrase hysteresis that turns a 16 kHz mono stream into SpeechPhrases.
/// </summary>
public sealed class PhraseSegmenter
{
    /// <summary>Pipeline sample rate.</summary>
    public const int Rate = 16000;
    /// <summary>
    /// Frame is 480 samples at 16 kHz; every other frame count below is in these 30 ms units.
    /// </summary>
    private const int Frame = 480;          // 30 ms
    private const int PrerollFrames = 10;   // 300 ms keeps the first word onset
    private const int EndSilenceFrames = 27; // 810 ms ends a phrase at ordinary pauses
    private const double LongSeconds = 15;  // long phrases become cuttable sooner
    private const int LongEndSilenceFrames = 10; // 300 ms
    private const double MaxSeconds = 30;   // a phrase is cut at 30 s
    private const double MinSpeechSeconds = 0.6; // phrases with less voiced speech are dropped

    private readonly System.Action<SpeechPhrase> _onPhrase;
    /// <summary>
    /// Samples that do not yet fill a frame wait here until the next Push or Flush.
    /// </summary>
    private readonly List<float> _pending; // sub-frame remainder across Push calls
    /// <summary>
    /// Holds at most PrerollFrames recent frames while no phrase is open; it is emptied when a
    /// phrase starts.
    /// </summary>
    private readonly Queue<float[]> _preroll;
    private int _frameIndex;
    private float _noiseFloor;

    private Speech? _speech;

    public PhraseSegmenter(System.Action<SpeechPhrase> onPhrase)
    {
        _onPhrase = onPhrase;
        _pending = [];
        _preroll = new Queue<float[]>();
        // Starting noise floor; with the ×3.2 factor the threshold starts at the 0.01 minimum.
        _noiseFloor = 0.004f;
    }

    /// <summary>Stream position, in seconds, of everything pushed so far.</summary>
    public double Seconds => (_frameIndex * Frame + _pending.Count) / (double)Rate;

    /// <summary>Feed capture audio in any chunk size; phrases arrive through the callback, possibly several per call.</summary>
    public void Push(ReadOnlySpan<float> chunk)
    {
        foreach (var sample in chunk) _pending.Add(sample);
        int done = 0;
        while (done + Frame <= _pending.Count)
        {
            var frame = new float[Frame];
            _pending.CopyTo(done, frame, 0, Frame);
            OnFrame(frame);
            done += Frame;
        }
        // Only whole frames are removed, so frame boundaries stay aligned across chunk sizes.
        _pending.RemoveRange(0, done);
    }

    /// <summary>Capture ended: close any open phrase so the last words are not lost.</summary>
    public void Flush()
    {
        // A partial last frame is zero-padded to a full 480 samples so its audio is still seen.
        if (_pending.Count > 0)
        {
            var frame = new float[Frame];
            _pending.CopyTo(frame);
            _pending.Clear();
            OnFrame(frame);
        }
        // Close drops the open phrase without a callback when it has too little voiced speech, and
        // does nothing when none is open.
        Close();
    }

    private void OnFrame(float[] frame)
    {
        float rms = Pcm.Rms(frame);
        // The threshold never drops below 0.01, so a very quiet floor cannot make faint hiss count
        // as voiced.
        float threshold = Math.Max(0.01f, _noiseFloor * 3.2f);
        bool voiced = rms > threshold;

        // The floor adapts only on unvoiced frames, so speech cannot raise it; rms is clamped at
        // 0.05 so one loud silent frame moves it at most 0.00025.
        if (!voiced)
            _noiseFloor = _noiseFloor * 0.995f + Math.Min(rms, 0.05f) * 0.005f;

        if (_speech is null)
        {
            _preroll.Enqueue(frame);
            // Keeps the lead-in capped at 10 frames (300 ms).
            if (_preroll.Count > PrerollFrames) _preroll.Dequeue();
            if (voiced)
            {
                _speech = new Speech
                {
                    StartFrame = _frameIndex - (_preroll.Count - 1),
                    Frames = [.. _preroll],
                    Voiced = 1,
                };
                // Preroll frames now belong to the phrase and must not be reused for the next one.
                _preroll.Clear();
            }
        }
        else
        {
            var speech = _speech;
            speech.Frames.Add(frame);
            if (voiced) { speech.Voiced++; speech.SilentRun = 0; }
            else speech.SilentRun++;

            double seconds = speech.Frames.Count * (double)Frame / Rate;
            // After 15 s a 300 ms pause ends the phrase instead of 810 ms, so long speech breaks
            // at shorter gaps.
            int neededSilence = seconds >= LongSeconds
                ? LongEndSilenceFrames
                : EndSilenceFrames;
            // The 30 s cap closes the phrase even mid-speech, and the next voiced frame opens a
            // new phrase.
            if (speech.SilentRun >= neededSilence || seconds >= MaxSeconds)
                Close();
        }
        // Counted for every frame, voiced or not, so StartFrame and Seconds stay in stream time.
        _frameIndex++;
    }

    private void Close()
    {
        var speech = _speech;
        // Cleared before the callback, so the segmenter is already idle when _onPhrase runs.
        _speech = null;
        if (speech is null) return;
        // Counts only voiced frames, so 0.6 s means at least 20 voiced frames; any less and the
        // phrase is discarded.
        if (speech.Voiced * (double)Frame / Rate < MinSpeechSeconds) return;

        // Keep a short stretch of trailing silence with the phrase.
        int keep = Math.Max(1, speech.Frames.Count - Math.Max(0, speech.SilentRun - 7));
        var samples = new float[keep * Frame];
        for (int i = 0; i < keep; i++)
            speech.Frames[i].CopyTo(samples, i * Frame);
        // Clamped at zero as a guard against a negative StartFrame.
        double start = Math.Max(0, speech.StartFrame) * (double)Frame / Rate;
        _onPhrase(new SpeechPhrase(samples, start));
    }

    private sealed class Speech
    {
        public int StartFrame, Voiced, SilentRun;
        public List<float[]> Frames = [];
    }
}

/// <summary>
/// One recognized token, time-stamped in seconds. Pieces that begin a word carry a
/// leading space.
/// </summary>
public sealed record SpeechToken(string Text, double Time)
{
    /// <summary>
    /// True only when the token begins with whitespace; an empty token never starts a word.
    /// </summary>
    public bool StartsWord => Text.Length > 0 && char.IsWhiteSpace(Text[0]);
}

/// <summary>
/// Joins recognized pieces into caption text: runs of whitespace collapse to one
/// space, and no space is left before closing punctuation or brackets.
/// </summary>
public static partial class SpeechText
{
    /// <summary>
    /// Whitespace is collapsed first, so BeforeClosing only needs to match one plain space.
    /// </summary>
    public static string Join(IEnumerable<string> pieces) =>
        BeforeClosing()
            .Replace(Spaces().Replace(string.Concat(pieces), " "), "")
            .Trim();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();

    // A space may not stand before closing punctuation or a closing bracket.
    [System.Text.RegularExpressions.GeneratedRegex(@" (?=[.,!?;:%)\]}…])")]
    private static partial System.Text.RegularExpressions.Regex BeforeClosing();
}

/// <summary>
/// 80-D log mel filterbank features (utterance-mean-normalized): 25 ms frames every
/// 10 ms, per-frame mean removal, preemphasis 0.97, Hamming window, 512-point power
/// FFT, 80 triangular mel bins over 20 Hz–8 kHz, log floor 1.1920929e-07, then
/// per-utterance mean subtraction. Output is row-major [frames, 80].
/// </summary>
public static class Fbank
{
    public const int Bins = 80;
    private const int Rate = 16000;
    private const int FrameLen = 400;
    private const int Shift = 160;
    private const int Nfft = 512;
    private const double Preemph = 0.97;
    /// <summary>
    /// Log floor so that silent bins, whose power is zero, give a finite value instead of −∞.
    /// </summary>
    private const double Eps = 1.1920928955078125e-07;
    private static double Mel(double f) => 1127.0 * Math.Log(1.0 + f / 700.0);

    private static readonly Lazy<(double[] Window, Bank[] Banks, int[] Rev, double[] Cos, double[] Sin)> Tables = new(() =>
    {
        // Hamming window length 400: 0.54 − 0.46·cos(2πn/399).
        var window = new double[FrameLen];
        for (int i = 0; i < FrameLen; i++)
            window[i] = 0.54 - 0.46 * Math.Cos(2.0 * Math.PI * i / (FrameLen - 1));

        const int rfLen = Nfft / 2;
        // 81 equal mel steps give 80 triangles, each spanning two steps and overlapping its
        // neighbours by half.
        double low = Mel(20), delta = (Mel(8000) - low) / (Bins + 1);
        var banks = new Bank[Bins];
        for (int m = 0; m < Bins; m++)
        {
            double l = low + m * delta, c = l + delta, h = c + delta;
            int first = -1;
            var weights = new List<double>();
            // Only bins below 256 are scanned, so the Nyquist bin is never weighted.
            for (int k = 0; k < rfLen; k++)
            {
                double mel = Mel(Rate / (double)Nfft * k);
                if (mel > l && mel < h)
                {
                    if (first < 0) first = k;
                    // Rises from 0 at l to 1 at c, then falls back to 0 at h.
                    weights.Add(mel <= c ? (mel - l) / (c - l) : (h - mel) / (h - c));
                }
                else if (first >= 0) break;
            }
            banks[m] = new Bank(first, [.. weights]);
        }

        // Bit-reversal permutation and twiddle factors for an iterative Cooley-Tukey FFT.
        var rev = new int[Nfft];
        int bits = (int)Math.Log2(Nfft);
        for (int i = 0; i < Nfft; i++)
        {
            int r = 0;
            for (int b = 0; b < bits; b++) r |= ((i >> b) & 1) << (bits - 1 - b);
            rev[i] = r;
        }
        var cos = new double[Nfft / 2];
        var sin = new double[Nfft / 2];
        for (int k = 0; k < Nfft / 2; k++)
        {
            cos[k] = Math.Cos(2.0 * Math.PI * k / Nfft);
            // Negative sine gives the forward transform's exp(−2πik/N) twiddle.
            sin[k] = -Math.Sin(2.0 * Math.PI * k / Nfft);
        }

        return (window, banks, rev, cos, sin);
    });

    /// <summary>In-place iterative radix-2 Cooley-Tukey FFT of length 512.</summary>
    private static void Fft(double[] re, double[] im)
    {
        var (_, _, rev, cos, sin) = Tables.Value;

        // Bit-reversal permutation.
        for (int i = 0; i < Nfft; i++)
            if (rev[i] > i)
                (re[i], re[rev[i]], im[i], im[rev[i]]) = (re[rev[i]], re[i], im[rev[i]], im[i]);

        // Butterflies with twiddle exp(−2πik/n), stage by stage.
        for (int size = 2; size <= Nfft; size <<= 1)
        {
            // div picks every div-th entry of the 512-point twiddle table for this stage size.
            int div = Nfft / size, half = size >> 1;
            for (int start = 0; start < Nfft; start += size)
                for (int j = 0; j < half; j++)
                {
                    double wr = cos[j * div], wi = sin[j * div];
                    int lo = start + j, hi = lo + half;
                    double tr = re[hi] * wr - im[hi] * wi;
                    double ti = re[hi] * wi + im[hi] * wr;
                    re[hi] = re[lo] - tr;
                    im[hi] = im[lo] - ti;
                    re[lo] += tr;
                    im[lo] += ti;
                }
        }
    }

    /// <summary>Frames produced for a stream: none under one frame, otherwise a
    /// frame every 10 ms with a partial trailing frame dropped.</summary>
    public static int Frames(int n) => n >= FrameLen ? 1 + (n - FrameLen) / Shift : 0;

    /// <summary>Row-major [frames, 80] filterbank for unit-scaled mono audio
    /// (scaled ×32768, mean removed per utterance). Returns the flattened
    /// features and writes the frame count.</summary>
    public static float[] Compute(
        ReadOnlySpan<float> samples,
        out int frames)
    {
        var (window, banks, rev, cos, sin) = Tables.Value;
        frames = Frames(samples.Length);
        var output = new float[frames * Bins];

        var re = new double[Nfft];
        var im = new double[Nfft];
        var signal = new double[FrameLen];
        for (int f = 0; f < frames; f++)
        {
            int start = f * Shift;
            // Frame conditioning: ×32768, remove the frame's own mean, then
            // apply the preemphasis filter in place from the last sample
            // backwards (signal[i] -= 0.97·signal[i-1]).
            double mean = 0;
            for (int i = 0; i < FrameLen; i++)
            {
                // Scales to the 16-bit integer range the features are defined over.
                signal[i] = samples[start + i] * 32768.0;
                mean += signal[i];
            }
            mean /= FrameLen;
            for (int i = 0; i < FrameLen; i++) signal[i] -= mean;
            // Runs backwards so each step still reads the unfiltered previous sample.
            for (int i = FrameLen - 1; i > 0; i--) signal[i] -= Preemph * signal[i - 1];
            // The first sample has no predecessor and is filtered against itself, leaving 0.03 of
            // it.
            signal[0] -= Preemph * signal[0];

            Array.Clear(re);
            Array.Clear(im);
            // The 400 windowed samples are zero-padded to 512 for the FFT.
            for (int i = 0; i < FrameLen; i++) re[i] = signal[i] * window[i];
            Fft(re, im);

            int row = f * Bins;
            for (int m = 0; m < Bins; m++)
            {
                var bank = banks[m];
                double sum = 0;
                for (int i = 0; i < bank.Weights.Length; i++)
                {
                    int k = bank.First + i;
                    sum += bank.Weights[i] * (re[k] * re[k] + im[k] * im[k]);
                }
                output[row + m] = (float)Math.Log(Math.Max(sum, Eps));
            }
        }

        // Utterance mean normalization.
        for (int m = 0; m < Bins; m++)
        {
            double mean = 0;
            for (int f = 0; f < frames; f++) mean += output[f * Bins + m];
            // With zero frames there is nothing to average, so the division is skipped.
            double avg = frames > 0 ? mean / frames : 0;
            for (int f = 0; f < frames; f++) output[f * Bins + m] -= (float)avg;
        }
        return output;
    }

    private sealed record Bank(int First, double[] Weights);
}
