using Concentus;
using Concentus.Enums;

namespace ZenlaTec.Audio;

/// <summary>How received and auditioned voices are made to sound like a radio. Mode "auto" levels the voice first.</summary>
public sealed record RadioProcessing(bool Enabled = true, string Mode = "auto", float Intensity = 0.65f, float Noise = 0f, float Squelch = 0f)
{
    public void Validate()
    {
        if (Mode is not ("auto" or "manual") || Intensity is not (>= 0f and <= 1f) || Noise is not (>= 0f and <= 1f)
            || Squelch is not (>= 0f and <= 1f))
            throw new ArgumentException("Choose valid radio processing.");
    }
}

public sealed record RadioCueSettings(bool Transmit = true, bool Receive = true, string Style = "relay", float Volume = 0.35f)
{
    public void Validate()
    {
        if (Style is not ("relay" or "tone") || Volume is not (>= 0f and <= 1f))
            throw new ArgumentException("Choose valid radio cues.");
    }
}

/// <summary>A listener's settings for one net: volume 0 to 2, pan -1 (left) to 1 (right).</summary>
public sealed record NetAudio(float Volume = 1f, float Pan = 0f, bool Priority = false);

public sealed record ReceivePreset(RadioProcessing Processing, IReadOnlyDictionary<Guid, NetAudio>? Nets = null);

public sealed record MutedSpeaker(Guid OrgId, Guid ProfileId);

/// <summary>The radio sound of one voice at 16 kHz: band-pass, drive, hiss and squelch.</summary>
public sealed class RadioProcessor
{
    const float Rate = 16000f;
    static readonly float[] HighPass = Biquad(300f, true), LowPass = Biquad(3000f, false);
    readonly float[] _high = new float[4], _low = new float[4];
    float _level, _envelope;
    uint _noise = 0x9E3779B9;

    public float Process(float sample, RadioProcessing settings, bool reset)
    {
        if (reset)
        {
            Array.Clear(_high);
            Array.Clear(_low);
            _level = _envelope = 0f;
        }
        if (!float.IsFinite(sample)) return 0f;
        if (!settings.Enabled) return Math.Clamp(sample, -1f, 1f);
        var x = Filter(Filter(sample, HighPass, _high), LowPass, _low);
        _envelope = Math.Max(Math.Abs(x), _envelope * 0.999f);
        if (settings.Mode == "auto")
        {
            _level += (Math.Abs(x) - _level) * 0.0005f;
            x *= Math.Clamp(0.1f / Math.Max(_level, 1e-4f), 0.25f, 8f);
        }
        var drive = 1f + settings.Intensity * 9f;
        var y = MathF.Tanh(x * drive) / MathF.Tanh(drive);
        _noise ^= _noise << 13;
        _noise ^= _noise >> 17;
        _noise ^= _noise << 5;
        y += settings.Noise * 0.08f * (_noise / (float)uint.MaxValue * 2f - 1f);
        return _envelope < settings.Squelch * 0.1f ? 0f : Math.Clamp(y, -1f, 1f);
    }

    static float Filter(float x, float[] c, float[] s)
    {
        var y = c[0] * x + c[1] * s[0] + c[2] * s[1] - c[3] * s[2] - c[4] * s[3];
        (s[1], s[0], s[3], s[2]) = (s[0], x, s[2], y);
        return y;
    }

    static float[] Biquad(float frequency, bool high)
    {
        var w = 2 * MathF.PI * frequency / Rate;
        var (cos, alpha) = (MathF.Cos(w), MathF.Sin(w) / (2 * MathF.Sqrt(0.5f)));
        var a0 = 1 + alpha;
        var b = high ? (1 + cos) / 2 : (1 - cos) / 2;
        return [b / a0, (high ? -2 * b : 2 * b) / a0, b / a0, -2 * cos / a0, (1 - alpha) / a0];
    }
}

public static class MicrophoneGain
{
    /// <summary>Scales by percent/100 and clamps to -1..1 (non-finite samples become 0); returns the peak.</summary>
    public static float Apply(Span<float> samples, int percent)
    {
        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = float.IsFinite(samples[i]) ? Math.Clamp(samples[i] * percent / 100f, -1f, 1f) : 0f;
            peak = Math.Max(peak, Math.Abs(samples[i]));
        }
        return peak;
    }
}

/// <summary>Push-to-talk to transmission: a press held over a Reset waits for its release; a 150 ms tail keeps the last word.</summary>
public sealed class TransmitGate
{
    bool _needsRelease, _open;
    long _until;

    public bool Update(bool pressed, bool ready, long now)
    {
        if (_needsRelease && pressed) return _open = false;
        _needsRelease = false;
        if (!ready) return _open = false;
        if (pressed) _until = now + 150;
        return _open = pressed || _open && now < _until;
    }

    public void Reset() => (_needsRelease, _open) = (true, false);
}

/// <summary>Whether the power-on cue plays (once) and the power-off cue after it.</summary>
public sealed class RadioPowerSounds
{
    bool _on;

    public bool Ready(bool enabled, bool deafened)
    {
        if (_on || !enabled || deafened) return false;
        return _on = true;
    }

    public bool Off(bool enabled, bool deafened) => _on && enabled && !deafened;
}

/// <summary>20 ms of 16 kHz mono to one Opus packet.</summary>
public sealed class RadioEncoder
{
    readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(16000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
    readonly byte[] _packet = new byte[1275];

    public byte[] Encode(float[] pcm) => _packet[.._encoder.Encode(pcm, 320, _packet, _packet.Length)];

    public void Reset() => _encoder.ResetState();
}
