using System.Text;
using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>
/// The page's PCM: base64 float32 frames both ways (transcribe.audio in, audio.frame out) and the
/// 16-bit WAV the self-test reads.
/// </summary>
public sealed class PcmTests
{
    [Fact]
    public void FramesRoundTripThroughBase64()
    {
        float[] samples = [0f, 0.5f, -1f, 1e-7f, -0.123456f, float.MaxValue];
        // wire holds the same floats as raw bytes in machine order. Encoding those bytes must
        // match encoding the floats.
        var wire = new byte[samples.Length * 4];
        for (var i = 0; i < samples.Length; i++)
        {
            BitConverter.TryWriteBytes(wire.AsSpan(i * 4), samples[i]);
        }

        // 1e-7 and float.MaxValue come back exactly, which shows the round trip is bit for bit.
        Assert.Equal(samples, Pcm.Decode(Pcm.Encode(samples)));
        Assert.Equal(Pcm.Encode(samples), Pcm.Encode(wire));
        Assert.Equal(samples, Pcm.Floats(wire));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not base64!")]
    [InlineData("AAAAAAAAAAAAAA==")]
    public void MalformedFramesDecodeToNull(string? b64) => Assert.Null(Pcm.Decode(b64));

    [Fact]
    public void AnEmptyFrameIsNoSamples() => Assert.Empty(Pcm.Decode("")!);

    /// <summary>A RIFF/WAVE file of the given chunks, each padded to an even length.</summary>
    private static byte[] Wav(params (string Id, byte[] Body, int Size)[] chunks)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is written as 0, so the reader must not depend on it.
        w.Write(0);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        foreach (var (id, body, size) in chunks)
        {
            w.Write(Encoding.ASCII.GetBytes(id));
            // The size is written exactly as given, so a test can claim a size different from the
            // body.
            w.Write(size);
            w.Write(body);
            // The pad byte is written only when an odd body matches its stated size. Mismatched
            // chunks are written unpadded.
            if (body.Length % 2 == 1 && body.Length == size)
            {
                w.Write((byte)0);
            }
        }
        w.Flush();
        return stream.ToArray();
    }

    private static byte[] Shorts(params short[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>
    /// PCM, mono, 16000 Hz, 32000 bytes per second, 2-byte blocks, 16 bits. Each 32-bit field is
    /// written as two shorts, low half first.
    /// </summary>
    private static readonly (string, byte[], int) Format = ("fmt ", Shorts(1, 1, 16000, 0, 32000, 0, 2, 16), 16);

    [Fact]
    public void ReadWav16WalksPastOtherChunksToData()
    {
        var data = Shorts(0, 16384, -32768, 32767);
        // The 5-byte LIST body is followed by a pad byte, which the reader must skip to land on
        // "data".
        var wav = Wav(Format, ("LIST", Encoding.ASCII.GetBytes("INFOx"), 5), ("data", data, data.Length));

        // Samples are divided by 32768: 16384 gives 0.5, -32768 gives -1, and 32767 stays just
        // under 1.
        Assert.Equal(new[] { 0f, 0.5f, -1f, 32767f / 32768f }, Pcm.ReadWav16(wav));
    }

    [Fact]
    public void ReadWav16KeepsWhatATruncatedDataChunkHasAndNothingWithoutOne()
    {
        var data = Shorts(100, 200, 300);

        // The chunk claims 1000 bytes but only 6 are present, so 3 samples are kept.
        Assert.Equal(3, Pcm.ReadWav16(Wav(Format, ("data", data, 1000))).Length);
        // A file with no data chunk gives an empty array, not null or an exception.
        Assert.Empty(Pcm.ReadWav16(Wav(Format)));
    }

    [Fact]
    public void ReadWav16TakesChunkSizesOf2To31AndUpAsUnsigned()
    {
        var data = Shorts(100, 200, 300);

        // Read as unsigned, -1 is 4294967295, far past the end, so only the 3 samples present are
        // kept.
        Assert.Equal(3, Pcm.ReadWav16(Wav(Format, ("data", data, -1))).Length);
        // Read as unsigned, int.MinValue is 2^31, so the skip runs past the end and the data chunk
        // is never reached.
        Assert.Empty(Pcm.ReadWav16(Wav(Format, ("LIST", data, int.MinValue), ("data", data, data.Length))));
    }
}
