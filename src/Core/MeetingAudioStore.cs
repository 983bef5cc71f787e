using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenlaTor.Core;

/// <summary>
/// The meeting's audio, kept whole. Three mono 16 kHz streams, one per audio
/// source: "me", "them" and "room".
///
/// Kept as raw 16-bit little-endian PCM in an append-only file per stream per
/// meeting, flushed as the captures deliver. A crash mid-meeting costs the tail
/// being written, never what was already written.
///
/// <para>Only a folder whose name is a meeting id (a lowercase GUID) is one of
/// these folders, and validating a client-supplied id with
/// <see cref="ValidMeeting"/> is what keeps a request from reaching outside the
/// meetings folder.</para>
///
/// Only one meeting is recorded at a time, so exactly one meeting's stream
/// files are open at a time.
/// </summary>
public sealed partial class MeetingAudioStore
{
    public MeetingAudioStore(string root)
    {
        _root = root;
        _gate = new object();
        _files = new Dictionary<string, FileStream>();
        this.Log = _ => { };
    }

    /// <summary>Where failures to keep or read the audio are reported; a no-op until assigned.</summary>
    public Action<string> Log { get; set; }

    private string _root;

    // The sample rate of every stream here.
    public const int Rate = 16000;

    // Days counted from the last write into a meeting's folder before
    // Sweep discards it.
    public const int KeepDays = 30;

    // The streams a meeting's audio is kept in.
    private static readonly HashSet<string> Streams = new()
    {
        "me",
        "them",
        "room",
    };

    /// <summary>
    /// A meeting's id as it arrives from outside this process: the exact
    /// 8-4-4-4-12 shape of a GUID, lowercase (the only shape any folder here was
    /// ever created with). This is what keeps a request from reaching past this
    /// folder with <c>..</c> or an absolute path.
    /// </summary>
    public static bool ValidMeeting(string? id) =>
        id is { Length: 36 } && Guid.TryParseExact(id, "D", out _) && id == id.ToLowerInvariant();

    // One lock guards the current meeting, its open files and the failure
    // flag: Append runs on the capture threads.
    private readonly object _gate;

    private readonly Dictionary<string, FileStream> _files;

    private string? _meeting;

    /// <summary>The meeting being recorded right now, or null.</summary>
    public string? Current
    {
        get
        {
            lock (_gate)
            {
                return _meeting;
            }
        }
    }

    private string Folder(string meeting) => Path.Combine(_root, meeting);

    private string FileFor(string meeting, string stream) =>
        Path.Combine(Folder(meeting), stream + ".pcm");

    /// <summary>
    /// Begins keeping a meeting's audio: from now until <see cref="End"/>, every
    /// sample Append is given belongs to this meeting. Nothing is written for a
    /// meeting that never gets any audio; its folder is created when the first
    /// sample for it arrives. An id that isn't a valid meeting (<see
    /// cref="ValidMeeting"/>) starts nothing at all.
    /// </summary>
    public void Begin(string id)
    {
        if (!ValidMeeting(id))
        {
            return;
        }
        lock (_gate)
        {
            // Files left open by a meeting that was never ended are closed before the new id takes
            // over, so no stream of the old meeting gets the new meeting's samples.
            CloseFiles();
            _meeting = id;
            // Each meeting gets a fresh try at writing even if the previous one failed.
            _failed = false;
        }
    }

    private bool _failed;

    /// <summary>
    /// Stops keeping the current meeting's audio and closes what's open. Nothing
    /// else to do: the PCM files are already whole, samples having been appended
    /// as they arrived. The meeting itself is kept until <see cref="Sweep"/>
    /// discards it.
    /// </summary>
    public void End()
    {
        lock (_gate)
        {
            CloseFiles();
            _meeting = null;
        }
    }

    /// <summary>
    /// Deletes a kept meeting's audio. The meeting being kept is closed first,
    /// or an open handle would block the delete and the next Append would make
    /// the folder again. Failures are logged, not thrown: Sweep runs in a task
    /// nobody awaits.
    /// </summary>
    public void Discard(string id)
    {
        if (!ValidMeeting(id))
        {
            return;
        }
        lock (_gate)
        {
            if (id == _meeting)
            {
                CloseFiles();
                _meeting = null;
            }
            try
            {
                if (Directory.Exists(Folder(id)))
                {
                    Directory.Delete(Folder(id), recursive: true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log($"Discarding the meeting's audio failed: {e.Message}");
            }
        }
    }

    private void CloseFiles()
    {
        foreach (var f in _files.Values)
        {
            try
            {
                f.Dispose();
            }
            catch (IOException)
            {
                // nothing reasonable to do
            }
        }
        _files.Clear();
    }

    /// <summary>
    /// Appends samples (the capture format, 16 kHz mono) to the current
    /// meeting's file for one of "me", "them" or "room". Called from the capture
    /// threads, so this stays cheap: a buffered write and a flush. Dropped (and
    /// logged once) if the folder can't be written: keeping the audio never
    /// comes at the cost of the meeting itself.
    /// </summary>
    public void Append(string stream, float[] samples)
    {
        if (samples.Length == 0 || !Streams.Contains(stream))
        {
            return;
        }
        lock (_gate)
        {
            var meeting = _meeting;
            if (meeting is null || _failed)
            {
                return;
            }
            try
            {
                if (!_files.TryGetValue(stream, out var f))
                {
                    // The folder is created on the first sample, so a meeting that never gets
                    // audio leaves nothing on disk.
                    _ = Directory.CreateDirectory(Folder(meeting));
                    f = new FileStream(
                        FileFor(meeting, stream),
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read,
                        bufferSize: 64 * 1024);
                    _files[stream] = f;
                }
                f.Write(Encode(samples));
                // Flushing after every buffer is what limits a crash to losing only the buffer
                // being written.
                f.Flush();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // After one failure the meeting's remaining audio is dropped instead of retried,
                // so a folder that can't be written is logged once rather than on every capture
                // buffer.
                _failed = true;
                Log($"Keeping the meeting's audio stopped: {e.Message}");
            }
        }
    }

    /// <summary>The number of samples kept for a meeting's stream, 0 when there are none.</summary>
    public long Samples(string id, string stream)
    {
        if (!ValidMeeting(id) || !Streams.Contains(stream))
        {
            return 0;
        }
        var info = new FileInfo(FileFor(id, stream));
        if (!info.Exists)
        {
            return 0;
        }
        // Two bytes per sample; an odd trailing byte from a torn write is not counted.
        return info.Length / 2;
    }

    /// <summary>
    /// Reads a meeting's kept stream from sample <paramref name="from"/> on,
    /// handing <paramref name="body"/> chunks of up to <paramref name="chunk"/>
    /// samples until it returns false or the file ends. Returns the number of
    /// samples handed over.
    /// </summary>
    public long Read(string id, string stream, long from, Func<float[], bool> body, int chunk = Rate)
    {
        if (!ValidMeeting(id) || !Streams.Contains(stream) || !File.Exists(FileFor(id, stream)))
        {
            return 0;
        }
        long total = 0;
        try
        {
            // ReadWrite sharing lets this open a stream that Append still holds for writing, so
            // playback works while the meeting is being recorded.
            using var file = new FileStream(
                FileFor(id, stream),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Offsets are in samples and each sample is two bytes; a negative start reads from the
            // beginning, and a start past the end reads nothing and returns 0.
            _ = file.Seek(Math.Max(0L, from) * 2, SeekOrigin.Begin);
            var buffer = new byte[Math.Max(1, chunk) * 2];
            while (true)
            {
                // Reading at least a full buffer means only the final chunk comes back short;
                // masking off the low bit drops a trailing odd byte, so a half-written sample at
                // the file's tail is never decoded.
                var got = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) & ~1;
                if (got == 0)
                {
                    break;
                }
                var samples = Decode(buffer.AsSpan(0, got));
                total += samples.Length;
                // A short read means the end of the file, so the loop stops without another read
                // that would only return 0.
                if (!body(samples) || got < buffer.Length)
                {
                    break;
                }
            }
        }
        catch (IOException e)
        {
            Log($"Reading the meeting's kept audio failed: {e.Message}");
        }
        return total;
    }

    /// <summary>The ids of the meetings whose audio is kept, in ordinal order.</summary>
    public List<string> Kept()
    {
        if (!Directory.Exists(_root))
        {
            return new List<string>();
        }
        // Only folders whose names pass ValidMeeting are listed, so Sweep never deletes any other
        // folder under the root.
        return Directory.GetDirectories(_root)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(ValidMeeting)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Discards every kept meeting but the one being recorded whose last write
    /// is more than <see cref="KeepDays"/> days old, returning their ids.
    /// </summary>
    public List<string> Sweep(DateTime? nowUtc = null)
    {
        var cutoff = (nowUtc ?? DateTime.UtcNow).AddDays(-KeepDays);
        var current = Current;
        var discarded = new List<string>();
        foreach (var id in Kept())
        {
            // The meeting being recorded is skipped even when old, since its files are open for
            // appending.
            if (id == current)
            {
                continue;
            }
            var dir = new DirectoryInfo(Folder(id));
            // A folder's own timestamp doesn't change when an existing file is appended to, so the
            // newest of its files and the folder itself stands for the meeting's last write.
            var lastWrite = dir.EnumerateFiles()
                .Select(f => f.LastWriteTimeUtc)
                .Append(dir.LastWriteTimeUtc)
                .Max();
            if (lastWrite < cutoff)
            {
                Discard(id);
                discarded.Add(id);
            }
        }
        return discarded;
    }

    /// <summary>
    /// Samples as 16-bit little-endian PCM: clamped to [-1, 1], with anything
    /// that isn't a finite number written as silence.
    /// </summary>
    public static byte[] Encode(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            var sample = samples[i];
            var clamped = float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f;
            // Negatives scale by 32768 and positives by 32767 so both -1 and 1 fit in a short: -1
            // gives -32768, 1 gives 32767, 0.5 gives 16383.
            var pcm = (short)(clamped < 0f ? clamped * 32768f : clamped * 32767f);
            bytes[i * 2] = (byte)pcm;
            bytes[i * 2 + 1] = (byte)(pcm >> 8);
        }
        return bytes;
    }

    /// <summary>16-bit little-endian PCM back to samples (the inverse of <see cref="Encode"/>).</summary>
    public static float[] Decode(ReadOnlySpan<byte> bytes)
    {
        var count = bytes.Length / 2;
        var samples = new float[count];
        for (var i = 0; i < count; i++)
        {
            // The low byte comes first; casting to short makes the high bit the sign, so bytes
            // 0x00 0x80 decode to -32768.
            var pcm = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
            // This mirrors the two scales in Encode, so -32768 reads back as exactly -1 and 32767
            // as exactly 1.
            samples[i] = pcm / (pcm < 0 ? 32768f : 32767f);
        }
        return samples;
    }
}
