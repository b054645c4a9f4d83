/*
 * Turns received Opus voice frames into 16 kHz interleaved stereo for playback, and mixes in
 * synthesized receive, transmit and power cues. Add decodes each frame into a per-speaker-per-net
 * Voice, runs it through that voice's RadioProcessor and queues the mono samples. Read drains
 * every voice queue, the stereo cue queue and the power sweep into the caller's buffer with net
 * volume, pan and priority ducking applied. Every method that touches the shared dictionaries,
 * queues and settings does so under _sync, so Add and Read may run on different threads.
 */
using Concentus;
using ZenlaTec.Core;

namespace ZenlaTec.Audio;

/// <summary>
/// Decodes, processes and mixes the received voices into 16 kHz stereo, with the synthesized radio cues.
/// </summary>
public sealed class RadioMixer
{
    const int Rate = 16000;
    readonly object _sync = new();
    /// <summary>
    /// One Voice per (org, profile, net), so the same speaker on two nets gets separate decoders,
    /// filters and queues.
    /// </summary>
    readonly Dictionary<(Guid Org, Guid Profile, Guid Net), Voice> _voices = [];
    readonly Dictionary<Guid, NetAudio> _nets = [];
    readonly HashSet<Guid> _held = [];
    readonly HashSet<MutedSpeaker> _muted = [];
    /// <summary>
    /// Interleaved stereo samples (left, right, left, ...) for transmit cues, unlike the mono Voice
    /// queues.
    /// </summary>
    readonly Queue<float> _cues = new();
    RadioProcessing _processing = new();
    RadioCueSettings _cueSettings = new();
    /// <summary>
    /// Interleaved stereo power sweep, played from _powerAt onward; an empty array means no sweep
    /// is pending.
    /// </summary>
    float[] _power = [];
    int _powerAt;

    public event Action<Guid, Guid, Guid, float>? Receiving;
    public float Peak { get; private set; }
    /// <summary>
    /// Reports only the first net flagged Priority; Dictionary enumeration order decides which one
    /// when several are flagged.
    /// </summary>
    public Guid? PriorityNet { get { lock (_sync) return _nets.Where(n => n.Value.Priority).Select(n => (Guid?)n.Key).FirstOrDefault(); } }

    sealed class Voice
    {
        public readonly IOpusDecoder Decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
        public readonly RadioProcessor Processor = new();
        public readonly Queue<float> Samples = new();
        /// <summary>
        /// Half of long.MinValue means the first frame's gap to now exceeds 300 ms and counts as a
        /// new transmission, without the subtraction overflowing.
        /// </summary>
        public long LastFrame = long.MinValue / 2;
    }

    public void SetProcessing(RadioProcessing? processing) { lock (_sync) _processing = processing ?? new(); }

    public void SetCues(RadioCueSettings? cues) { lock (_sync) _cueSettings = cues ?? new(); }

    public void SetNets(NetGrant[] nets)
    {
        lock (_sync)
        {
            _held.Clear();
            _held.UnionWith(nets.Select(n => n.Id));
            // Voices on nets no longer granted are dropped along with their buffered audio.
            foreach (var key in _voices.Keys.Where(k => !_held.Contains(k.Net)).ToArray()) _voices.Remove(key);
        }
    }

    public void Configure(Guid net, NetAudio audio)
    {
        // Validated before taking the lock, so a bad value leaves the stored settings unchanged.
        Check(audio);
        lock (_sync) _nets[net] = audio;
    }

    public IReadOnlyDictionary<Guid, NetAudio> Settings() { lock (_sync) return new Dictionary<Guid, NetAudio>(_nets); }

    public void ApplyPreset(ReceivePreset preset)
    {
        preset.Processing.Validate();
        // Every net is checked before any state changes, so a rejected preset applies nothing; a
        // preset with null Nets replaces only the processing.
        foreach (var audio in preset.Nets?.Values ?? []) Check(audio);
        lock (_sync)
        {
            _processing = preset.Processing;
            if (preset.Nets is null) return;
            _nets.Clear();
            foreach (var (net, audio) in preset.Nets) _nets[net] = audio;
        }
    }

    public void MuteSpeaker(Guid orgId, Guid profileId, bool muted)
    {
        lock (_sync)
        {
            if (!muted) { _muted.Remove(new(orgId, profileId)); return; }
            _muted.Add(new(orgId, profileId));
            // Muting also discards that speaker's queued audio on every net; unmuting affects only
            // frames that arrive later.
            foreach (var key in _voices.Keys.Where(k => k.Org == orgId && k.Profile == profileId).ToArray()) _voices.Remove(key);
        }
    }

    public MutedSpeaker[] MutedSpeakers() { lock (_sync) return _muted.ToArray(); }

    public void Add(VoiceFrame frame)
    {
        var peak = 0f;
        lock (_sync)
        {
            // Frames for nets not held, or from muted speakers, are ignored without creating a
            // Voice.
            if (!_held.Contains(frame.NetId) || _muted.Contains(new(frame.OrgId, frame.ProfileId))) return;
            var key = (frame.OrgId, frame.ProfileId, frame.NetId);
            if (!_voices.TryGetValue(key, out var voice)) _voices[key] = voice = new();
            var now = Environment.TickCount64;
            // A gap of more than 300 ms starts a new transmission: the receive cue is queued first
            // and the processor's filter state is reset on the first sample.
            var start = now - voice.LastFrame > 300;
            voice.LastFrame = now;
            // 960 samples is 60 ms at 16 kHz.
            var pcm = new float[960];
            int count;
            // A frame that fails to decode is dropped, but LastFrame has already been updated, so
            // it still counts as activity.
            try { count = voice.Decoder.Decode(frame.Opus, pcm, pcm.Length, false); }
            catch (Exception ex) when (ex is OpusException or ArgumentException) { return; }
            if (start && _cueSettings.Receive)
                foreach (var sample in Cue(_cueSettings, false)) voice.Samples.Enqueue(sample);
            for (var i = 0; i < count; i++)
            {
                var sample = voice.Processor.Process(pcm[i], _processing, start && i == 0);
                voice.Samples.Enqueue(sample);
                peak = Math.Max(peak, Math.Abs(sample));
            }
            while (voice.Samples.Count > Rate) voice.Samples.Dequeue();
        }
        // Raised after the lock is released, so handlers never run while _sync is held.
        Receiving?.Invoke(frame.OrgId, frame.ProfileId, frame.NetId, peak);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_sync)
        {
            // Cue and power queues hold stereo pairs and are halved to frames; voice queues are
            // mono, so their counts are already frames.
            var frames = Math.Max(_cues.Count, _power.Length - _powerAt) / 2;
            foreach (var voice in _voices.Values) frames = Math.Max(frames, voice.Samples.Count);
            // count is in floats, so count / 2 frames fit; for example, count 640 allows at most
            // 320 frames.
            frames = Math.Min(frames, count / 2);
            Array.Clear(buffer, offset, frames * 2);
            var now = Environment.TickCount64;
            // Priority ducking applies only while some voice on the priority net has had a frame
            // within 300 ms; every other net then plays at a quarter of its volume.
            var priority = PriorityNet is Guid first && _voices.Any(v => v.Key.Net == first && now - v.Value.LastFrame <= 300) ? first : (Guid?)null;
            foreach (var ((_, _, net), voice) in _voices)
            {
                var audio = _nets.GetValueOrDefault(net) ?? new();
                var volume = audio.Volume * (priority is null || priority == net ? 1f : 0.25f);
                var (left, right) = Pan(audio.Pan);
                for (var i = 0; i < frames && voice.Samples.Count > 0; i++)
                {
                    var sample = voice.Samples.Dequeue() * volume;
                    buffer[offset + i * 2] += sample * left;
                    buffer[offset + i * 2 + 1] += sample * right;
                }
            }
            for (var i = 0; i < frames * 2 && _cues.Count > 0; i++) buffer[offset + i] += _cues.Dequeue();
            for (var i = 0; i < frames * 2 && _powerAt < _power.Length; i++) buffer[offset + i] += _power[_powerAt++];
            var peak = 0f;
            for (var i = offset; i < offset + frames * 2; i++)
            {
                // Clamping happens after all sources are summed, so overlapping voices and cues
                // saturate rather than wrap.
                buffer[i] = Math.Clamp(buffer[i], -1f, 1f);
                peak = Math.Max(peak, Math.Abs(buffer[i]));
            }
            Peak = peak;
            // Returns floats written, always even; 0 when nothing is queued.
            return frames * 2;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _voices.Clear();
            // Net settings, mutes and the held nets are kept; only queued audio is dropped.
            _cues.Clear();
            (_power, _powerAt) = ([], 0);
        }
    }

    public void TransmitCue(Guid net, bool end)
    {
        lock (_sync)
        {
            if (!_cueSettings.Transmit) return;
            // The mono cue is panned to the net's pan, so a net panned to -1 puts the cue only on
            // the left channel.
            var (left, right) = Pan((_nets.GetValueOrDefault(net) ?? new()).Pan);
            foreach (var sample in Cue(_cueSettings, end))
            {
                _cues.Enqueue(sample * left);
                _cues.Enqueue(sample * right);
            }
        }
    }

    /// <summary>About 250 ms, a rising sweep for on and a falling one for off.</summary>
    public void PowerCue(bool on = true)
    {
        lock (_sync)
        {
            // 4000 samples, 250 ms; phase is accumulated per sample so the sweep from 400 Hz to
            // 1200 Hz (or back) has no clicks.
            var length = Rate / 4;
            var power = new float[length * 2];
            var phase = 0f;
            for (var i = 0; i < length; i++)
            {
                var progress = (float)i / length;
                phase += 2 * MathF.PI * (on ? 400f + 800f * progress : 1200f - 800f * progress) / Rate;
                power[i * 2] = power[i * 2 + 1] = _cueSettings.Volume * Fade(i, length) * MathF.Sin(phase);
            }
            (_power, _powerAt) = (power, 0);
        }
    }

    public void CancelPowerCue() { lock (_sync) (_power, _powerAt) = ([], 0); }

    static void Check(NetAudio audio)
    {
        // A NaN volume or pan fails these ranges too, since NaN matches neither bound.
        if (audio.Volume is not (>= 0f and <= 2f) || audio.Pan is not (>= -1f and <= 1f))
            throw new ArgumentException("Choose a net volume from 0 to 2 and a pan from -1 to 1.");
    }

    /// <summary>A mono cue: "tone" beeps, "relay" is a burst of static (a short one to start, a squelch tail to end).</summary>
    static float[] Cue(RadioCueSettings settings, bool end)
    {
        // 70 ms is 1120 samples and 150 ms is 2400; the fixed Random seeds make every static burst
        // of a kind identical.
        var length = Rate * (end ? 150 : 70) / 1000;
        var cue = new float[length];
        var random = new Random(end ? 2 : 1);
        for (var i = 0; i < length; i++)
        {
            var t = (float)i / Rate;
            // Any style other than "tone" produces the decaying static burst.
            var sound = settings.Style == "tone"
                ? MathF.Sin(2 * MathF.PI * (end ? 660f : 880f) * t)
                : (random.NextSingle() * 2f - 1f) * MathF.Exp(-t * (end ? 15f : 30f));
            cue[i] = settings.Volume * Fade(i, length) * sound;
        }
        return cue;
    }

    /// <summary>
    /// Only the far side is attenuated: pan 0 gives (1, 1), pan 0.5 gives (0.5, 1), pan -1 gives
    /// (1, 0).
    /// </summary>
    static (float Left, float Right) Pan(float pan) => (Math.Min(1f, 1f - pan), Math.Min(1f, 1f + pan));

    /// <summary>
    /// Ramps over 80 samples (5 ms) at each end; in a 4000-sample cue, index 40 gets a gain of 0.5.
    /// </summary>
    static float Fade(int index, int length) => Math.Min(1f, Math.Min(index, length - index) / 80f);
}
