/*
 * Tests radio rules in-process with no engine. `ControlRouter` is polled with explicit timestamps
 * and a callback that says which bindings are held. The tests also cover settings and binding
 * validation, `TransmitGate` hang time and reset, and microphone gain scaling.
 */
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Native.Tests;

public class RadioRulesTests
{
    static readonly Guid Ops = Guid.NewGuid(), Logistics = Guid.NewGuid(), Listen = Guid.NewGuid(), Emergency = Guid.NewGuid();
    /// <summary>
    /// Listen is the only net whose last flag is false; Emergency is the only one with the
    /// "emergency" scope.
    /// </summary>
    static readonly NetGrant[] Nets =
    [
        new(Ops, "Operations", "tenant", true), new(Listen, "Listen", "tenant", false),
        new(Emergency, "Emergency", "emergency", true), new(Logistics, "Logistics", "community", true),
    ];
    static readonly InputBinding F1 = new(112, false, false, false), F2 = new(113, false, false, false);

    [Fact]
    public void RouterLatchesPrimaryAndRefusesTwoPushToTalkInputs()
    {
        var router = new ControlRouter();
        var settings = new AudioSettings(Controls: [new RadioControl(Guid.NewGuid(), "ptt-net", F1, Logistics)]);
        bool primary = true, control = false;
        // The callback reports `control` for F1 and `primary` for any other binding, which stands
        // for primary push-to-talk.
        ControlDecision Poll(long now, bool manual = false) =>
            router.Update(settings, Nets, Ops, false, manual, false, now, (binding, _) => binding == F1 ? control : primary);

        // Primary held at the first poll doesn't press; only after a release at 10 does holding it
        // at 20 press on Ops.
        Assert.False(Poll(0).Pressed);
        primary = false;
        Assert.False(Poll(10).Pressed);
        primary = true;
        Assert.Equal(new ControlDecision(true, Ops, false, false, false), Poll(20));

        // Both inputs held at 30 refuse transmission and set `Conflicted`; releasing both at 40
        // clears it.
        control = true;
        Assert.False(Poll(30).Pressed);
        Assert.True(router.Conflicted);
        primary = control = false;
        Poll(40);
        Assert.False(router.Conflicted);

        control = true;
        var decision = Poll(50);
        Assert.True(decision.Pressed);
        Assert.Equal(Logistics, decision.NetId);

        (control, primary) = (false, true);
        // Moving straight from the control to primary still presses at 60 but not at 400. Manual
        // still presses at 410, and the sixth argument set at 420 blocks it even with everything
        // held.
        Assert.True(Poll(60).Pressed);
        Assert.False(Poll(400).Pressed);
        Assert.True(Poll(410, manual: true).Pressed);
        Assert.False(router.Update(settings, Nets, Ops, false, true, true, 420, (_, _) => true).Pressed);
    }

    [Fact]
    public void RouterControlsActOncePerPressOverTransmitNets()
    {
        var router = new ControlRouter();
        var next = new RadioControl(Guid.NewGuid(), "next-net", F1);
        var mute = new RadioControl(Guid.NewGuid(), "mute", F2);
        var settings = new AudioSettings(Controls: [next, mute], PrimaryPttEnabled: false);
        var held = new HashSet<InputBinding>();
        ControlDecision Poll(long now, Guid? current) => router.Update(settings, Nets, current, false, false, false, now, (b, _) => held.Contains(b));

        Poll(0, Ops);
        held.Add(F1);
        var decision = Poll(10, Ops);
        // next-net from Ops skips Listen and Emergency to reach Logistics and asks for a gate
        // reset; from Logistics it wraps back to Ops.
        Assert.Equal(Logistics, decision.NetId);
        Assert.True(decision.ResetGate);
        held.Clear();
        Poll(30, Logistics);
        held.Add(F1);
        Assert.Equal(Ops, Poll(40, Logistics).NetId);

        held.Add(F2);
        // Mute toggles once per press: holding F2 through the next poll doesn't toggle again.
        Assert.True(Poll(50, Ops).ToggleMute);
        Assert.False(Poll(60, Ops).ToggleMute);
    }

    [Fact]
    public void SettingsValidationRefusesClashingAndInvalidBindings()
    {
        RadioControls.Validate(new AudioSettings());
        RadioControl Control(string action, InputBinding binding, Guid? net = null) => new(Guid.NewGuid(), action, binding, net);

        void Refused(string message, AudioSettings settings) =>
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => RadioControls.Validate(settings)).Message);
        // F1 and Shift+F1 clash when one is a ptt-net, though mute and deafen may use the same
        // pair.
        Refused("Two radio actions use the same input.", new(Controls: [Control("mute", F1), Control("ptt-net", F1 with { Shift = true }, Ops)]));
        // Space (32) clashes with primary push-to-talk only while that is enabled.
        Refused("A radio binding conflicts with push-to-talk.", new(Controls: [Control("ptt-net", new InputBinding(32, false, false, false), Ops)]));
        Refused("Choose a valid radio control.", new(Controls: [Control("select-net", F1)]));
        Refused("Choose valid radio processing.", new(Processing: new RadioProcessing(Intensity: float.NaN)));
        Refused("Choose valid radio cues.", new(Cues: new RadioCueSettings(Style: "beep")));
        RadioControls.Validate(new(Controls: [Control("mute", F1), Control("deafen", F1 with { Shift = true })]));
        RadioControls.Validate(new(Controls: [Control("ptt-net", new InputBinding(32, false, false, false), Ops)], PrimaryPttEnabled: false));

        Assert.Throws<ArgumentException>(() => new InputBinding(0x49, true, true, false).Validate());
        Assert.Throws<ArgumentException>(() => new InputBinding(0, false, false, false, null, 3, Guid.NewGuid(), 0, 2).Validate());
        new InputBinding(0, false, false, false, null, null, Guid.NewGuid(), 1, 4).Validate();
    }

    [Fact]
    public void TransmitGateWaitsForReleaseAfterResetAndKeepsTheLastWord()
    {
        var gate = new TransmitGate();
        Assert.True(gate.Update(true, true, 0));
        Assert.True(gate.Update(false, true, 100));
        Assert.True(gate.Update(false, true, 149));
        // After release at 100 the gate stays open through 149 and is shut by 151, about 50 ms of
        // hang. A false second argument keeps it shut even while pressed.
        Assert.False(gate.Update(false, true, 151));
        Assert.False(gate.Update(true, false, 200));

        gate.Update(true, true, 300);
        gate.Reset();
        // After `Reset` a held input stays off until it is released at 320 and pressed again at
        // 330.
        Assert.False(gate.Update(true, true, 310));
        Assert.False(gate.Update(false, true, 320));
        Assert.True(gate.Update(true, true, 330));
    }

    [Fact]
    public void MicrophoneGainScalesClampsAndReportsThePeak()
    {
        float[] samples = [0.25f, -0.8f, float.NaN, float.PositiveInfinity];
        // Gain 200 doubles each sample and clamps to ±1, NaN and infinity become 0, and the peak
        // is 1. Then gain 50 halves -1 to -0.5, so the peak is 0.5.
        Assert.Equal(1f, MicrophoneGain.Apply(samples, 200));
        Assert.Equal([0.5f, -1f, 0f, 0f], samples);
        Assert.Equal(0.5f, MicrophoneGain.Apply(samples, 50));
    }
}
