/*
 * Lists SDL recording and playback devices under string ids that can be stored, and opens a 16 kHz
 * float stream on the device a stored id names. Enumerate builds the id list. Resolve runs
 * Enumerate again and maps an id back to the current SDL instance number. The LinuxAudioStream
 * constructor calls Resolve before it opens and resumes the device. Reads, writes and queue
 * queries all share one handle, and Dispose clears that handle atomically.
 */
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
namespace ZenlaTec.Native;

internal sealed record AudioDevice(uint Instance, DeviceChoice Choice);

internal static class LinuxAudioDevices
{
    /// <summary>
    /// Random per-process value, so session-scoped ids from an earlier run never match again.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N");

    internal static AudioDevice[] Enumerate()
    {
        Sdl.Ensure(0x10u);
        var devices = new List<AudioDevice>();
        foreach (var flow in new[] { "input", "output" })
        {
            var raw = Sdl.Ids(flow == "input" ? Sdl.SDL_GetAudioRecordingDevices(out var count)
                : Sdl.SDL_GetAudioPlaybackDevices(out count), count).Select(id => (id, name: Sdl.Text(Sdl.SDL_GetAudioDeviceName(id)))).Where(d => d.name.Length > 0).ToArray();
            foreach (var (id, name) in raw)
            {
                // Devices that share a name can't be told apart by a name hash, so each gets an id
                // tied to Session and its SDL instance number.
                var duplicate = raw.Count(d => d.name == name) > 1;
                // Hashing the flow together with the name keeps the id stable across runs and
                // keeps directions apart: an input named Mic hashes "input:Mic", which differs
                // from an output with the same name.
                var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(flow + ":" + name))).ToLowerInvariant();
                var idValue = duplicate ? $"sdl-session:{Session}:{flow}:{id}" : "sdl-name:" + flow + ":" + fingerprint;
                // Control characters are removed and the label is capped at 180 characters.
                var label = new string(name.Where(c => !char.IsControl(c)).Take(180).ToArray());
                devices.Add(new(id, new(idValue, duplicate ? $"{label} · device {id} (this session)" : label, flow)));
            }
        }
        return devices.ToArray();
    }

    internal static uint Resolve(string? id, bool capture)
    {
        // A null id needs no lookup and returns a fixed instance value, a different one for
        // capture and for playback.
        if (id is null) return capture ? 0xFFFFFFFEu : 0xFFFFFFFFu;
        var matches = Enumerate()
            .Where(d => d.Choice.Flow == (capture ? "input" : "output") && d.Choice.Id == id).ToArray();
        // No match and several matches both throw, so a session id saved in an earlier run fails
        // here.
        if (matches.Length != 1)
            throw new InvalidOperationException("The selected audio device is no longer available. Choose it again.");
        return matches[0].Instance;
    }
}

internal sealed class LinuxAudioStream : IDisposable
{
    private IntPtr _stream;
    internal readonly int Channels;

    internal LinuxAudioStream(string? device, bool capture)
    {
        Sdl.Ensure(0x10u);
        // Capture is mono and playback stereo; Read and Write count single floats, so interleaved
        // frames span Channels samples.
        Channels = capture ? 1 : 2;
        var spec = new Sdl.AudioSpec { Format = 0x8120u, Channels = Channels, Frequency = 16000 };
        _stream = Sdl.SDL_OpenAudioDeviceStream(LinuxAudioDevices.Resolve(device, capture), in spec, IntPtr.Zero, IntPtr.Zero);
        if (_stream == IntPtr.Zero)
            throw new InvalidOperationException("The selected audio device could not be opened.");
        // The constructor never returns an object when it throws, so it disposes the opened stream
        // itself before throwing.
        if (!Sdl.SDL_ResumeAudioStreamDevice(_stream))
        {
            Dispose();
            throw new InvalidOperationException("The audio device could not be started.");
        }
    }

    /// <summary>
    /// Both counts are in bytes, and Checked turns a negative SDL result into an exception.
    /// </summary>
    internal int QueuedBytes => Checked(Sdl.SDL_GetAudioStreamQueued(_stream));
    internal int AvailableBytes => Checked(Sdl.SDL_GetAudioStreamAvailable(_stream));

    internal unsafe int Read(Span<float> samples)
    {
        fixed (float* p = &samples.GetPinnableReference())
            return Checked(Sdl.SDL_GetAudioStreamData(_stream, p, samples.Length * sizeof(float))) / sizeof(float);
    }

    internal unsafe void Write(ReadOnlySpan<float> samples)
    {
        fixed (float* p = &samples.GetPinnableReference())
            if (!Sdl.SDL_PutAudioStreamData(_stream, p, samples.Length * sizeof(float)))
                throw new InvalidOperationException("Audio output stopped.");
    }

    internal void Clear()
    {
        if (!Sdl.SDL_ClearAudioStream(_stream))
            throw new InvalidOperationException("Audio stream stopped.");
    }

    private static int Checked(int value)
    {
        if (value < 0)
            throw new InvalidOperationException("Audio stream stopped.");
        return value;
    }

    public void Dispose()
    {
        // Exchange lets only the first of repeated or concurrent Dispose calls see the handle, so
        // the stream is destroyed once.
        var stream = Interlocked.Exchange(ref _stream, IntPtr.Zero);
        if (stream != IntPtr.Zero) Sdl.SDL_DestroyAudioStream(stream);
    }
}
