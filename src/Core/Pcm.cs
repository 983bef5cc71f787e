using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FenlaTor.Core;

/// <summary>Float32 little-endian, base64-encoded: the shape the engine boundary speaks (16 kHz mono).</summary>
public static class Pcm
{
    public const int SampleRate = 16_000;

    /// <summary>
    /// The floats are reinterpreted in host byte order, which gives little-endian only on
    /// little-endian machines.
    /// </summary>
    public static string Encode(ReadOnlySpan<float> samples) => Convert.ToBase64String(MemoryMarshal.AsBytes(samples));

    /// <summary>Straight pass-through when the bytes are already float32-LE wire format.</summary>
    public static string Encode(byte[] f32le) => Convert.ToBase64String(f32le);

    /// <summary>Null on malformed input (not valid base64, or not a multiple of 4 bytes).</summary>
    public static float[]? Decode(string? b64)
    {
        if (b64 is null) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); } catch (FormatException) { return null; }
        // Whole samples only: 12 bytes decode to 3 floats, while 10 bytes return null.
        return bytes.Length % 4 != 0 ? null : Floats(bytes);
    }

    /// <summary>Raw float32-LE bytes → floats. Truncates a partial trailing sample rather than reading past it.</summary>
    public static float[] Floats(byte[] f32le)
    {
        var n = f32le.Length / 4;
        var result = new float[n];
        // This copies raw memory, so the bytes are read in host byte order.
        Buffer.BlockCopy(f32le, 0, result, 0, n * 4);
        return result;
    }

    public static float Rms(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return 0;
        double sum = 0;
        // The sum is accumulated in double so long buffers of small values don't lose precision.
        foreach (var s in samples) sum += s * s;
        return (float)Math.Sqrt(sum / samples.Length);
    }

    /// <summary>Walk RIFF chunks to <c>data</c> rather than assuming a fixed 44-byte header — writers can place <c>LIST INFO</c> or <c>fact</c> chunks between.</summary>
    public static float[] ReadWav16(byte[] wav)
    {
        // Parsing starts at 12 to skip the "RIFF", size and "WAVE" fields. The format chunk isn't
        // checked, so the data is assumed to be 16-bit mono.
        var i = 12;
        while (i + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, i, 4);
            var size = (long)BitConverter.ToUInt32(wav, i + 4);
            if (id == "data")
            {
                // Clamped to the bytes actually present, so a truncated file yields fewer samples
                // instead of reading past the end.
                var avail = (int)Math.Min(size, wav.Length - i - 8) / 2;
                var result = new float[avail];
                // Dividing by 32768 maps the range -32768..32767 onto -1..about 0.99997.
                for (var k = 0; k < avail; k++) result[k] = BitConverter.ToInt16(wav, i + 8 + k * 2) / 32768f;
                return result;
            }
            // RIFF pads odd-length chunks to the next word boundary; size+8 alone would misalign the walk if a writer ever emits one.
            i = (int)Math.Min(wav.Length, i + 8 + size + (size & 1));
        }
        // With no data chunk, the result is empty rather than null.
        return [];
    }
}
