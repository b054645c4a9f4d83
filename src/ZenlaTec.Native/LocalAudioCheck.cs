/*
 * Holds one short test clip, either recorded from the microphone or decoded from a built-in PCM
 * resource, and plays it back through the radio processing chain or dry. The clip, the current
 * output stream and its cancellation source are shared state guarded by _sync. An ownership token
 * from RadioAudioOwnership is held while a clip is loaded. Play renders the whole clip up front,
 * then a background task feeds it to the output stream in small stereo chunks until the clip ends,
 * playback is cancelled or a newer stream replaces it. Clear stops playback, wipes the clip and
 * releases ownership.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Native;

public sealed class LocalAudioCheck : IDisposable
{
    /// <summary>
    /// Caps both the built-in resource and Render input at 30 seconds of 16 kHz samples, which is
    /// 480,000 floats.
    /// </summary>
    public const int MaxClipSeconds = 30;
    readonly object _sync = new();
    float[] _clip = Array.Empty<float>();
    bool _microphoneClip;
    RadioAudioOwnership? _ownership;

    LinuxAudioStream? _player;
    CancellationTokenSource? _playback;

    public async Task<float> RecordAsync(AudioSettings settings, CancellationToken stop)
    {
        // Clearing first stops any playback and releases a previously held ownership token before
        // a new one is acquired.
        Clear();
        _ownership = RadioAudioOwnership.Acquire();
        using var capture = new LinuxAudioStream(settings.InputDevice, true);
        // Recording ends at 64,000 samples or after 4.5 seconds, whichever comes first.
        const int maxSamples = 64_000;
        var samples = new float[maxSamples];
        var count = 0;
        var deadline = Environment.TickCount64 + 4500;
        while (count < maxSamples && Environment.TickCount64 < deadline)
        {
            stop.ThrowIfCancellationRequested();
            // Reads only what the capture stream already holds, and sleeps 10 ms when nothing is
            // ready.
            var read = Math.Min(capture.AvailableBytes / sizeof(float), maxSamples - count);
            if (read > 0) count += capture.Read(samples.AsSpan(count, read));
            else await Task.Delay(10, stop);
        }
        // Fewer than 4,000 captured samples counts as a failed recording.
        if (count < 4000) throw new InvalidOperationException();
        // Gain is applied in place to the captured samples before they are stored; the returned
        // peak comes from MicrophoneGain.
        var peak = MicrophoneGain.Apply(samples.AsSpan(0, count), settings.InputVolumePercent);
        // Marks the clip as microphone audio so that a dry Play skips normalisation.
        lock (_sync){ _clip = samples[..count]; _microphoneClip = true; }
        return peak;
    }

    public static float[] BuiltInSample()
    {
        using var stream = typeof(LocalAudioCheck).Assembly.GetManifestResourceStream("ZenlaTec.Native.Assets.arcoffate.pcm")
            ?? throw new InvalidDataException();
        // The resource must be non-empty, have an even byte count and be at most 960,000 bytes,
        // which is 30 seconds of 16-bit samples at 16 kHz.
        if (stream.Length <= 0 || stream.Length % sizeof(short) != 0 || stream.Length > MaxClipSeconds * 16000 * sizeof(short)) throw new InvalidDataException();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        var samples = new float[bytes.Length / sizeof(short)];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * 2, 2)) / 32768f;
        return samples;
    }

    /// <summary>
    /// The sample is decoded before ownership is acquired, so a bad resource throws without holding
    /// a token. _microphoneClip stays false after Clear, so dry playback of this clip is still
    /// normalised.
    /// </summary>
    public void LoadBuiltInSample() { Clear(); var sample = BuiltInSample(); var ownership = RadioAudioOwnership.Acquire(); lock (_sync) { _ownership = ownership; _clip = sample; } }

    public int Play(AudioSettings settings, bool dry)
    {
        var processing = settings.Processing ?? new RadioProcessing();
        processing.Validate();
        float[] samples;
        CancellationToken token;
        LinuxAudioStream player;
        lock (_sync)
        {
            // Any earlier playback is stopped first, so only one background feeder is current at a
            // time.
            StopPlayback();
            if (_clip.Length == 0) throw new InvalidOperationException();
            // Normalisation is skipped only for a dry microphone clip.
            samples = Render(_clip, processing, dry, !dry || !_microphoneClip);
            try
            {
                _player = new LinuxAudioStream(settings.OutputDevice, false);
                // Returns the clip length in milliseconds, at least 1; for example, 48,000 samples
                // give 3000.
                var delay = Math.Max(1, samples.Length * 1000 / 16000);
                _playback = new CancellationTokenSource();
                token = _playback.Token;
                player = _player;
                _ = Task.Run(async () =>
                {
                    // One chunk holds 320 frames, interleaved left and right.
                    var stereo = new float[320 * 2];
                    var at = 0;
                    try
                    {
                        while (at < samples.Length)
                        {
                            token.ThrowIfCancellationRequested();
                            lock (_sync)
                            {
                                // Exits if a later Play or Clear has replaced this stream.
                                if (!ReferenceEquals(_player, player)) return;
                                // Writes a new chunk only while fewer than two chunks' worth of
                                // bytes (5,120) are queued, and the 10 ms poll tops the queue up.
                                if (player.QueuedBytes < stereo.Length * sizeof(float) * 2)
                                {
                                    var frames = Math.Min(stereo.Length / 2, samples.Length - at);
                                    // Each mono sample is copied to both channels.
                                    for (var i = 0; i < frames; i++) { var value = samples[at++]; stereo[i * 2] = stereo[i * 2 + 1] = value; }
                                    player.Write(stereo.AsSpan(0, frames * 2));
                                }
                            }
                            await Task.Delay(10, token);
                        }
                        // A short wait lets the last queued audio play before the finally block
                        // disposes the stream.
                        await Task.Delay(150, token);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException) { }
                    finally { lock (_sync) if (ReferenceEquals(_player, player)) StopPlayback(); }
                });
                return delay;
            }
            catch
            {
                // If creating the stream fails, the partial playback state is cleared before the
                // error propagates.
                StopPlayback();
                throw;
            }
        }
    }

    public static float[] Render(float[] clip, RadioProcessing settings, bool dry, bool normalize = true)
    {
        settings.Validate();
        if (clip.Length > MaxClipSeconds * 16000) throw new ArgumentException();
        var processor = new RadioProcessor();
        // Dry rendering only clamps samples to [-1, 1] and replaces non-finite values with 0.
        // Otherwise every sample runs through one fresh RadioProcessor, so its state carries
        // across the whole clip.
        var output = clip.Select(sample => dry ? (float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f) : processor.Process(sample, settings, false)).ToArray();
        var gain = 0.85;
        if (normalize)
        {
            var rms = output.Length == 0 ? 0 : Math.Sqrt(output.Sum(sample => (double)sample * sample) / output.Length);
            var peak = output.Length == 0 ? 0 : output.Max(Math.Abs);
            // Aims for an RMS of 0.12 without letting the peak pass 0.85, capped at 4x; for RMS
            // 0.06 and peak 0.5 the gain is min(4, 2, 1.7) = 1.7. Near-silent output below RMS
            // 0.003 keeps a gain of 1.
            gain = rms < 0.003 || peak == 0 ? 1 : Math.Min(4, Math.Min(0.12 / rms, .85 / peak));
        }
        // Without normalisation the gain is a fixed 0.85; every sample is then clamped to plus or
        // minus 0.85.
        for (var i = 0; i < output.Length; i++) output[i] = (float)Math.Clamp(output[i] * gain, -.85, .85);
        return output;
    }

    // lock(_sync) held
    void StopPlayback()
    {
        // Cancelling signals the feeder task to stop at its next check or delay.
        _playback?.Cancel();
        _playback?.Dispose();
        _playback = null;
        _player?.Dispose();
        _player = null;
    }

    public void Clear()
    {
        lock (_sync)
        {
            StopPlayback();
            // The old samples are zeroed before the reference is dropped.
            Array.Clear(_clip);
            _clip = [];
            _microphoneClip = false;
            // Releases the audio ownership taken when the clip was recorded or loaded.
            _ownership?.Dispose();
            _ownership = null;
        }
    }
    public void Dispose() => Clear();

    sealed class ClipProvider(float[] samples) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(16000, 2);
        int _at;
        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public int Read(Span<float> buffer)
        {
            var frames = Math.Min(buffer.Length / 2, samples.Length - _at);
            for (var i = 0; i < frames; i++) buffer[i * 2] = buffer[i * 2 + 1] = samples[_at++];
            return frames * 2;
        }
    }
}
