using System.Globalization;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FenlaTor.Core;

/// <summary>NVIDIA Parakeet TDT 0.6B v3 (int8) through ONNX Runtime: the nemo128 log-mel frontend, the FastConformer
/// encoder, then a frame-synchronous token-and-duration decode where the token loop runs here in C#, with one
/// decoder call per step.</summary>
public sealed class ParakeetRecognizer : IDisposable
{
    private const double FrameSeconds = 0.08;    // an encoder frame covers 8x the frontend's 10 ms hop
    private const int MaxTokensPerStep = 10;     // guard against emitting forever at one encoder column

    private readonly InferenceSession _preprocessor, _encoder, _decoder;
    private readonly string[] _vocab;
    private readonly int _blank;

    /// <summary>Vocab lines are "piece id", with '▁' marking a word start; pieces missing from the file render as empty.</summary>
    public static string[] ParseVocab(string text)
    {
        var pairs = new Dictionary<int, string>();
        foreach (var line in text.Split('\n'))
        {
            var row = line.TrimEnd('\r');
            if (row.Length == 0) continue;
            var sep = row.LastIndexOf(' ');
            // The id is split at the last space so pieces that contain spaces keep them; lines
            // without a parsable unsigned id are skipped, and a repeated id keeps the later line.
            if (sep >= 0 && int.TryParse(row.AsSpan(sep + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                pairs[id] = row.Substring(0, sep).Replace('▁', ' ');
        }
        // The array is sized by the highest id, not the count, so ids are used as indexes even
        // when some are skipped; gaps are filled with empty strings below.
        var vocab = new string[pairs.Count == 0 ? 0 : pairs.Keys.Max() + 1];
        foreach (var (i, piece) in pairs) vocab[i] = piece;
        for (var i = 0; i < vocab.Length; i++) vocab[i] ??= "";
        return vocab;
    }

    public static ParakeetRecognizer Load(string dir, SessionOptions? options = null)
    {
        // Options made here are disposed on leaving, once the sessions hold their own copy.
        using var defaults = options is null ? new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL } : null;
        options ??= defaults!;
        var vocab = ParseVocab(File.ReadAllText(Path.Combine(dir, "vocab.txt")));
        var preprocessor = new InferenceSession(Path.Combine(dir, "nemo128.onnx"), options);
        try
        {
            var decoder = new InferenceSession(Path.Combine(dir, "decoder_joint-model.int8.onnx"), options);
            // Each session built so far is disposed if a later one fails to load, so a failed Load
            // holds no native resources.
            try
            { return new ParakeetRecognizer(preprocessor, new InferenceSession(Path.Combine(dir, "encoder-model.int8.onnx"), options), decoder, vocab); }
            catch { decoder.Dispose(); throw; }
        }
        catch { preprocessor.Dispose(); throw; }
    }

    private ParakeetRecognizer(InferenceSession preprocessor, InferenceSession encoder, InferenceSession decoder, string[] vocab)
    {
        _preprocessor = preprocessor; _encoder = encoder; _decoder = decoder;
        _vocab = vocab;
        _blank = Array.IndexOf(vocab, "<blk>");
        // An empty vocabulary leaves the blank at -1.
        if (_blank < 0) _blank = vocab.Length - 1; // otherwise the blank is the vocabulary's last entry
    }

    /// <summary>Speech clips: 16 kHz mono float samples in, transcription out.</summary>
    public ParakeetResult Transcribe(float[] samples)
    {
        // Below 1600 samples the models are never run and the result is empty.
        if (samples.Length < 1600) return new ParakeetResult("", Array.Empty<SpeechToken>()); // a tenth of a second of audio

        using var frontend = _preprocessor.Run(
        [
            NamedOnnxValue.CreateFromTensor("waveforms",
                new DenseTensor<float>(samples.AsMemory(), [1, samples.Length])),
            NamedOnnxValue.CreateFromTensor("waveforms_lens", new DenseTensor<long>(new[] { (long)samples.Length }, [1])),
        ]);
        var features = frontend.First(v => v.Name == "features").AsTensor<float>();
        var lens = frontend.First(v => v.Name == "features_lens").AsTensor<long>();

        using var enc = _encoder.Run(
        [
            NamedOnnxValue.CreateFromTensor("audio_signal", features),
            NamedOnnxValue.CreateFromTensor("length", lens),
        ]);
        var encOut = enc.First(v => v.Name == "outputs").AsTensor<float>(); // [1, D, T]
        var encLen = enc.First(v => v.Name == "encoded_lengths").AsTensor<long>();
        var dim = encOut.Dimensions[1];
        var width = encOut.Dimensions[2];
        // Columns past the encoded length are padding and are never decoded.
        var frames = (int)Math.Min(width, encLen.GetValue(0));
        // A copy is taken so the data outlives the encoder results disposed when Transcribe
        // returns.
        var data = encOut is DenseTensor<float> dense ? dense.Buffer.ToArray() : encOut.ToArray();

        var tokens = Decode(frames, dim, t =>
        {
            var column = new float[dim];
            // Output is laid out [1, D, T] row-major, so feature d of column t sits at d * width +
            // t; with width 50, d 2 and t 7 that is index 107.
            for (var d = 0; d < dim; d++) column[d] = data[d * width + t];
            return column;
        }).Select(x => new SpeechToken(x.Token < _vocab.Length ? _vocab[x.Token] : "", x.Frame * FrameSeconds)).ToList();

        return new ParakeetResult(SpeechText.Join(tokens.Select(t => t.Text)), tokens);
    }

    // Greedy TDT search: at each encoder column the joint network emits scores for both symbol and duration, a
    // non-blank symbol is emitted and advances the prediction state, and the time cursor jumps by the chosen
    // duration; with a zero duration a blank or too many tokens at one column move it on by one.
    private List<(int Token, int Frame)> Decode(int frames, int dim, Func<int, float[]> column)
    {
        // The predictor's LSTM state: two layers, batch of one, 640 wide, starting at zero; it is
        // replaced only when a non-blank piece is emitted.
        var state1 = new DenseTensor<float>(new float[2 * 1 * 640], [2, 1, 640]);
        var state2 = new DenseTensor<float>(new float[2 * 1 * 640], [2, 1, 640]);
        var length = new DenseTensor<int>(new[] { 1 }, [1]);

        var pieceCount = _vocab.Length;
        var emitted = new List<(int Token, int Frame)>();
        var label = _blank;             // the piece last emitted — the predictor's current input symbol
        var t = 0;                      // encoder column under the cursor
        var repeats = 0;                // tokens emitted at this column since it last moved

        DenseTensor<float>? step = null;
        var stepAt = -1;                // the column the step tensor was built for; -1 forces a build
        while (t < frames)
        {
            // The column is rebuilt only when the cursor moved, so several emissions at one column
            // reuse the same step tensor.
            if (stepAt != t)
                step = new DenseTensor<float>(column(t).AsMemory(), [1, dim, 1]);
            stepAt = t;
            using var outputs = _decoder.Run(
            [
                NamedOnnxValue.CreateFromTensor("encoder_outputs", step!),
                NamedOnnxValue.CreateFromTensor("targets", new DenseTensor<int>(new[] { label }, [1, 1])),
                NamedOnnxValue.CreateFromTensor("target_length", length),
                NamedOnnxValue.CreateFromTensor("input_states_1", state1),
                NamedOnnxValue.CreateFromTensor("input_states_2", state2),
            ]);
            var joint = outputs.First(v => v.Name == "outputs").AsTensor<float>().ToArray();
            // Map the head: first the pieces, then the durations the joint can jump by.
            var pick = 0;
            for (var i = 1; i < pieceCount; i++) if (joint[i] > joint[pick]) pick = i;
            var duration = 0;
            // Duration scores follow the piece scores in the same row, so index pieceCount + i
            // scores a jump of Durations[i] columns.
            for (var i = 1; i < Durations.Length; i++) if (joint[pieceCount + i] > joint[pieceCount + duration]) duration = i;
            var jump = Durations[duration];

            if (pick != _blank)
            {
                // Copied out of the run's results because those buffers are released when outputs
                // is disposed at the end of the iteration; a blank leaves the state and label
                // untouched.
                state1 = Copy(outputs.First(v => v.Name == "output_states_1").AsTensor<float>());
                state2 = Copy(outputs.First(v => v.Name == "output_states_2").AsTensor<float>());
                emitted.Add((pick, t));
                label = pick;
                repeats++;
            }

            if (jump > 0) { t += jump; repeats = 0; continue; }
            // Zero-duration non-blank emissions stay on the same column; after MaxTokensPerStep of
            // them the cursor is forced forward so the loop always ends.
            if (pick == _blank || repeats >= MaxTokensPerStep) { t++; repeats = 0; }
        }
        return emitted;
    }

    private static DenseTensor<float> Copy(Tensor<float> t) => new(t.ToArray(), t.Dimensions.ToArray());

    public void Dispose() { _preprocessor.Dispose(); _encoder.Dispose(); _decoder.Dispose(); }

    private static readonly int[] Durations = { 0, 1, 2, 3, 4 };
}
