using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenlaTor.Core;

/// <summary>
/// A call into the Moonshine library (resolved from the directory
/// <see cref="MoonshineNative.UseDirectory"/> pointed at) failed: the message
/// and the engine's own result code.
/// </summary>
public sealed class MoonshineException : Exception
{
    public MoonshineException(string message, int code = -1)
        : base(message) => Code = code;

    /// <summary>Moonshine's own result code (-1 when none was attached).</summary>
    public int Code { get; }
}

/// <summary>
/// The Moonshine speech engine's native API. Every struct passed across the
/// boundary is sequential-layout, so the runtime's layout is what the header says.
/// </summary>
public static partial class MoonshineNative
{
    // The header version this code was built against, passed with every load.
    public const int HeaderVersion = 30000;

    private const string Lib = "moonshine";

    private static string? _dir;

    private static int _resolverSet;

    /// <summary>The native library's version.</summary>
    [LibraryImport(Lib)]
    public static partial int moonshine_get_version();

    /// <summary>The engine's text for a result code, as a pointer to UTF-8.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint moonshine_error_to_string(int code);

    /// <summary>
    /// Loads a transcriber from a model directory, with name/value options; the
    /// path and the options are NUL-terminated UTF-8. Returns the transcriber's
    /// handle, or a negative result code.
    /// </summary>
    [LibraryImport(Lib)]
    public static unsafe partial int moonshine_load_transcriber_from_files(
        byte* path,
        uint arch,
        MoonshineNative.Option* options,
        ulong count,
        int headerVersion
    );

    /// <summary>Frees a transcriber.</summary>
    [LibraryImport(Lib)]
    public static partial void moonshine_free_transcriber(int transcriber);

    /// <summary>Creates a stream on a transcriber: its handle, or a negative result code.</summary>
    [LibraryImport(Lib)]
    public static partial int moonshine_create_stream(int transcriber, uint flags);

    /// <summary>Frees a stream.</summary>
    [LibraryImport(Lib)]
    public static partial int moonshine_free_stream(int transcriber, int stream);

    [LibraryImport(Lib)]
    public static partial int moonshine_start_stream(int transcriber, int stream);

    [LibraryImport(Lib)]
    public static partial int moonshine_stop_stream(int transcriber, int stream);

    /// <summary>Adds mono float samples at the given sample rate to a stream.</summary>
    [LibraryImport(Lib)]
    public static unsafe partial int moonshine_transcribe_add_audio_to_stream(
        int transcriber,
        int stream,
        float* data,
        ulong length,
        int sampleRate,
        uint flags
    );

    /// <summary>
    /// Transcribes what a stream has been given so far; the transcript stays
    /// the engine's and is read before the next call.
    /// </summary>
    [LibraryImport(Lib)]
    public static unsafe partial int moonshine_transcribe_stream(int transcriber, int stream, uint flags, MoonshineNative.Transcript** transcript);

    /// <summary>
    /// The engine's text for <paramref name="code"/>, or "error" and the code
    /// when it has none.
    /// </summary>
    public static string ErrorText(int code)
    {
        try
        {
            // A null pointer from the engine becomes "error" and the code, and so does any failure
            // to read the text.
            return Marshal.PtrToStringUTF8(moonshine_error_to_string(code)) ?? $"error {code}";
        }
        catch
        {
            return $"error {code}";
        }
    }

    /// <summary>
    /// Maps a negative result to its own text (moonshine_error_to_string) and throws.
    /// </summary>
    private static void Check(int code)
    {
        if (code < 0)
        {
            throw new MoonshineException(ErrorText(code), code);
        }
    }

    /// <summary>
    /// Points this assembly's native library resolver at <paramref name="directory" />,
    /// where the native sits under its file name for the OS. Anything but the
    /// Moonshine library falls through to the default resolution. Only the first
    /// call installs the resolver; later calls change the directory it looks in.
    /// </summary>
    /// <param name="directory">The directory the native sits in.</param>
    public static void UseDirectory(string directory)
    {
        _dir = directory;
        // Only the first caller installs the resolver, because a second install on the same
        // assembly throws; later calls only change _dir, which the resolver reads each time it
        // runs.
        if (Interlocked.Exchange(ref _resolverSet, 1) == 1)
        {
            return;
        }
        NativeLibrary.SetDllImportResolver(
            typeof(MoonshineNative).Assembly,
            delegate (
                string name,
                Assembly assembly,
                DllImportSearchPath? path
            ) {
                // Returning zero hands any other library, or a call made before a directory is
                // set, back to the default search.
                if (name != Lib || _dir is null)
                {
                    return nint.Zero;
                }
                // The library's file name on Windows, macOS and Linux.
                foreach (var candidate in new[] { "moonshine.dll", "libmoonshine.dylib", "libmoonshine.so" })
                {
                    var candidatePath = Path.Combine(_dir, candidate);
                    // The first candidate that exists and loads wins; a file built for another
                    // platform fails TryLoad and the next name is tried.
                    if (File.Exists(candidatePath) && NativeLibrary.TryLoad(candidatePath, out nint handle))
                    {
                        return handle;
                    }
                }
                return nint.Zero;
            }
        );
    }

    /// <summary>
    /// Resolves the native library and asks it for its version: a library that
    /// can't be loaded (missing, or built for another platform) is a null version
    /// and the exception's type name.
    /// </summary>
    /// <returns><c>Version</c> null and <c>Failure</c> the exception's name when unresolved; otherwise the version and a null failure.</returns>
    public static (int? Version, string? Failure) Probe()
    {
        try
        {
            return (moonshine_get_version(), null);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return (null, e.GetType().Name);
        }
    }

    /// <summary>
    /// Loads a transcriber, throwing a <see cref="MoonshineException"/> with the
    /// engine's own words (<see cref="ErrorText"/>) when it refuses.
    /// </summary>
    /// <param name="dir">The model directory.</param>
    /// <param name="arch">Moonshine's model architecture for the model.</param>
    /// <param name="options">Name/value pairs, UTF-8 marshalled and pinned for the call.</param>
    internal static unsafe int LoadTranscriber(
        string dir,
        uint arch,
        IReadOnlyList<(string Name, string Value)> options
    )
    {
        var handles = new List<GCHandle>();
        try
        {
            var pathBytes = ToUtf8z(dir);
            var nativeOptions = new Option[options.Count];
            for (var i = 0; i < options.Count; i++)
            {
                // Each name and value is pinned so the pointers stored in Option stay valid while
                // the engine reads them during the load call.
                GCHandle n = GCHandle.Alloc(ToUtf8z(options[i].Name), GCHandleType.Pinned);
                GCHandle v = GCHandle.Alloc(ToUtf8z(options[i].Value), GCHandleType.Pinned);
                handles.Add(n);
                handles.Add(v);
                nativeOptions[i] = new Option { Name = n.AddrOfPinnedObject(), Value = v.AddrOfPinnedObject() };
            }
            fixed (byte* pathP = pathBytes)
            {
                fixed (Option* opts = nativeOptions)
                {
                    var code = moonshine_load_transcriber_from_files(
                        pathP, arch, nativeOptions.Length == 0 ? null : opts, (ulong)nativeOptions.Length, HeaderVersion
                    );
                    // A non-negative result is the transcriber's handle; a negative one is an
                    // error code.
                    if (code < 0)
                    {
                        throw new MoonshineException("Failed to load the speech model: " + ErrorText(code), code);
                    }
                    return code;
                }
            }
        }
        finally
        {
            // The handles are freed whether or not the load throws, so no pinned buffer is left
            // behind.
            foreach (GCHandle h in handles)
            {
                h.Free();
            }
        }
    }

    /// <summary>
    /// Creates a stream, with the result checked here so a failure surfaces as a
    /// clean exception with the engine's text.
    /// </summary>
    internal static int CreateStream(int transcriber)
    {
        var s = moonshine_create_stream(transcriber, 0);
        Check(s);
        return s;
    }

    internal static void StartStream(int t, int s)
    {
        Check(moonshine_start_stream(t, s));
    }

    internal static void StopStream(int t, int s)
    {
        Check(moonshine_stop_stream(t, s));
    }

    /// <summary>Releases a stream's resources; its result is ignored.</summary>
    internal static void FreeStream(int t, int s)
    {
        // A free is not checked, so cleaning up after an earlier failure can't throw a second
        // time.
        moonshine_free_stream(t, s);
    }

    /// <summary>
    /// 16 kHz mono floats: <paramref name="samples"/> must be in that format
    /// already; nothing is resampled here.
    /// </summary>
    internal static unsafe void AddAudio(int t, int s, ReadOnlySpan<float> samples)
    {
        // GetPinnableReference on an empty span gives a null pointer, which is passed along with a
        // length of zero.
        fixed (float* p = &samples.GetPinnableReference())
        {
            // The rate is fixed at 16000 to match the store's Rate and the capture format.
            Check(moonshine_transcribe_add_audio_to_stream(t, s, p, (ulong)samples.Length, Pcm.SampleRate, 0));
        }
    }

    /// <summary>
    /// One transcription's snapshot of a stream's lines, copied out of the
    /// engine's transcript; a line's speaker is its first speaker span's index.
    /// </summary>
    internal static unsafe List<MoonshineLine> Transcribe(int t, int s)
    {
        Transcript* tp = null;
        // The transcript belongs to the engine and may change on the next call, so every line's
        // text and fields are copied out before returning.
        Check(moonshine_transcribe_stream(t, s, 0, &tp));
        var lines = new List<MoonshineLine>();
        // A successful call that returns no transcript yields an empty list.
        if (tp == null)
        {
            return lines;
        }
        for (ulong i = 0; i < tp->LineCount; i++)
        {
            Line* l = &tp->Lines[i];
            var spk =
                l->SpeakerSpanCount > 0 && l->SpeakerSpans != null
                    ? (int?)l->SpeakerSpans[0].SpeakerIndex
                    : null;
            lines.Add(
                new MoonshineLine(
                    l->Id,
                    l->Text != null ? Marshal.PtrToStringUTF8((nint)l->Text) ?? "" : "",
                    l->StartTime,
                    l->Duration,
                    l->IsComplete != 0,
                    l->IsUpdated != 0,
                    l->IsNew != 0,
                    l->HasTextChanged != 0,
                    l->HaveSpeakersChanged != 0,
                    spk
                )
            );
        }
        return lines;
    }

    // UTF-8 plus a NUL terminator, for the strings passed to the engine.
    internal static byte[] ToUtf8z(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");

    // ABI structs (all sequential here).
    public struct Line
    {
        public unsafe byte* Text;

        public unsafe float* AudioData;

        public nuint AudioDataCount;

        public float StartTime;

        public float Duration;

        public ulong Id;

        /// <summary>
        /// The flags are one-byte values that are nonzero when true.
        /// </summary>
        public sbyte IsComplete;

        public sbyte IsUpdated;

        public sbyte IsNew;

        public sbyte HasTextChanged;

        public sbyte HaveSpeakersChanged;

        public unsafe SpeakerSpan* SpeakerSpans;

        public ulong SpeakerSpanCount;

        public uint LastTranscriptionLatencyMs;

        /// <summary>Opaque to the host: the engine's own type, nothing to copy out.</summary>
        public unsafe void* Words;

        public ulong WordCount;
    }

    /// <summary>
    /// A load option: pointers to its name and value, both NUL-terminated UTF-8.
    /// </summary>
    public struct Option
    {
        public nint Name;

        public nint Value;
    }

    public struct SpeakerSpan
    {
        public float StartTime;

        public float Duration;

        public ulong SpeakerId;

        public uint SpeakerIndex;

        public ulong StartChar;

        public ulong EndChar;
    }

    public struct Transcript
    {
        public unsafe Line* Lines;

        public ulong LineCount;
    }
}
