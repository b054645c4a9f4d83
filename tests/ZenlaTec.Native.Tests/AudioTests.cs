/*
 * Exercises the receive mixer and the local audio check with synthetic 16 kHz sine tones. Voice
 * frames are built by encoding tone slices with RadioEncoder, fed to a RadioMixer whose radio
 * effect and receive cues are switched off, and read back as interleaved stereo to measure left
 * and right peaks.
 */
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Native.Tests;

public class AudioTests
{
    static readonly Guid Org = Guid.NewGuid(), Alpha = Guid.NewGuid(), Bravo = Guid.NewGuid(), Ops = Guid.NewGuid(), Logistics = Guid.NewGuid();

    /// <summary>
    /// Sample i is amplitude·sin(2π·f·i/16000); the default 320 samples match one 20 ms frame.
    /// </summary>
    static float[] Tone(float frequency, int samples = 320, float amplitude = 0.5f) =>
        Enumerable.Range(0, samples).Select(i => amplitude * MathF.Sin(2 * MathF.PI * frequency * i / 16000)).ToArray();

    /// <summary>
    /// Encodes one continuous 1 kHz tone as consecutive 320-sample slices, one Opus packet each;
    /// frames=5 gives 1600 samples and five packets.
    /// </summary>
    static byte[][] Speech(int frames = 5)
    {
        var encoder = new RadioEncoder();
        var tone = Tone(1000, 320 * frames);
        return Enumerable.Range(0, frames).Select(i => encoder.Encode(tone[(i * 320)..((i + 1) * 320)])).ToArray();
    }

    static RadioMixer Mixer()
    {
        var mixer = new RadioMixer();
        mixer.SetNets([new(Ops, "Operations", "tenant", true), new(Logistics, "Logistics", "tenant", true)]);
        // Disabling processing and receive cues leaves only the decoded voice in the output, so
        // the peak assertions measure level and pan alone.
        mixer.SetProcessing(new RadioProcessing(Enabled: false));
        mixer.SetCues(new RadioCueSettings(Receive: false));
        return mixer;
    }

    static (float Left, float Right) Drain(RadioMixer mixer)
    {
        var (left, right, buffer) = (0f, 0f, new float[640]);
        // Reads until Read returns 0, taking even indices as left and odd indices as right.
        for (int n; (n = mixer.Read(buffer, 0, buffer.Length)) > 0;)
            for (var i = 0; i < n; i += 2) (left, right) = (Math.Max(left, Math.Abs(buffer[i])), Math.Max(right, Math.Abs(buffer[i + 1])));
        return (left, right);
    }

    [Fact]
    public void OpusFramesAreDecodedMixedAndReported()
    {
        var mixer = Mixer();
        var heard = new List<(Guid Profile, Guid Net, float Peak)>();
        mixer.Receiving += (_, profile, net, peak) => heard.Add((profile, net, peak));
        foreach (var opus in Speech()) mixer.Add(new VoiceFrame(Org, Alpha, Ops, opus, 0));
        // A frame on a net not given to SetNets is expected to be neither reported nor counted, so
        // the total stays at the five Ops frames.
        mixer.Add(new VoiceFrame(Org, Alpha, Guid.NewGuid(), Speech(1)[0], 0));

        Assert.Equal(5, heard.Count);
        Assert.All(heard, h => Assert.Equal((Alpha, Ops), (h.Profile, h.Net)));
        Assert.InRange(heard[^1].Peak, 0.3f, 0.7f);
        var buffer = new float[640];
        Assert.Equal(640, mixer.Read(buffer, 0, buffer.Length));
        Assert.True(mixer.Peak > 0.2f);
        // With the default pan of 0, the left and right samples of one stereo pair are expected to
        // be equal.
        Assert.Equal(buffer[100], buffer[101]);
        mixer.Clear();
        // After Clear the mixer is expected to have nothing left to read and a peak of zero.
        Assert.Equal(0, mixer.Read(buffer, 0, buffer.Length));
        Assert.Equal(0f, mixer.Peak);
    }

    [Fact]
    public void PriorityNetDucksTheOthersAndNetAudioIsBounded()
    {
        var mixer = Mixer();
        // Ops is panned hard left and Logistics hard right, so the left and right peaks measure
        // each net separately.
        mixer.Configure(Ops, new NetAudio(1f, -1f));
        mixer.Configure(Logistics, new NetAudio(1f, 1f));
        void Talk()
        {
            foreach (var opus in Speech())
            {
                mixer.Add(new VoiceFrame(Org, Alpha, Ops, opus, 0));
                mixer.Add(new VoiceFrame(Org, Bravo, Logistics, opus, 0));
            }
        }
        Talk();
        var (left, right) = Drain(mixer);
        Assert.InRange(right / left, 0.9f, 1.1f);

        mixer.Configure(Ops, new NetAudio(1f, -1f, true));
        Assert.Equal(Ops, mixer.PriorityNet);
        Talk();
        var ducked = Drain(mixer);
        // With Ops as the priority net, the right channel (Logistics) should drop to 20–30% of the
        // left channel.
        Assert.InRange(ducked.Right / ducked.Left, 0.2f, 0.3f);

        // A volume of 2.5 is above the 0 to 2 range and a pan of -2 is below -1; both must be
        // rejected.
        Assert.Throws<ArgumentException>(() => mixer.Configure(Ops, new NetAudio(2.5f)));
        Assert.Throws<ArgumentException>(() => mixer.ApplyPreset(new ReceivePreset(new RadioProcessing(), new Dictionary<Guid, NetAudio> { [Ops] = new(Pan: -2f) })));
    }

    [Fact]
    public void LocalAudioCheckRendersDryOrProcessedWithinLimits()
    {
        var clip = Tone(1000, 16000, 2f);
        var dry = LocalAudioCheck.Render(clip, new RadioProcessing(), true, false);
        // The clip peaks at 2.0, yet the dry render is expected to peak at 0.85 within three
        // decimal places.
        Assert.Equal(0.85f, dry.Max(), 3);
        var processed = LocalAudioCheck.Render(clip, new RadioProcessing(), false);
        Assert.NotEqual(dry, processed);
        Assert.InRange(processed.Max(Math.Abs), 0.05f, 0.85f);
        // 31 seconds of 16 kHz samples (496000) is expected to be rejected as too long.
        Assert.Throws<ArgumentException>(() => LocalAudioCheck.Render(new float[16000 * 31], new RadioProcessing(), true));
    }
}
