/*
 * Exercises the engine's global input paths with real outside processes. X11 keys go through Xvfb
 * and xdotool, and Wayland shortcuts through a private session bus and the shortcut-portal
 * project. Controllers are tested in-process through an SDL virtual joystick. The input tests join
 * the "voice" collection for the shared voice server and connect with two radio controls: F2 as
 * push-to-talk on Logistics and F3 as next-net. `Transmitting` waits 300 ms before reading state
 * so the engine has seen the latest key change.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenlaTec.Core;

namespace ZenlaTec.Native.Tests;

[Collection("voice")]
public class InputTests(VoiceServer server)
{
    /// <summary>
    /// Reuses the net ids served by the voice server, so the ptt-net control points at a net the
    /// session has.
    /// </summary>
    const string Ops = VoiceServiceTests.Ops, Logistics = VoiceServiceTests.Logistics;
    /// <summary>
    /// 113 is the virtual-key code for F2, one above F1's 112 in `RadioRulesTests`.
    /// </summary>
    static readonly object F2 = new { VirtualKey = 113, Control = false, Alt = false, Shift = false };
    static readonly object[] Controls =
    [
        new { Id = Guid.NewGuid(), Action = "ptt-net", NetId = Logistics, Binding = F2 },
        new { Id = Guid.NewGuid(), Action = "next-net", Binding = new { VirtualKey = 114, Control = false, Alt = false, Shift = false } },
    ];

    static Process Start(string program, string arguments, Dictionary<string, string> environment)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    static bool Transmitting(Engine engine) { Thread.Sleep(300); return (bool)engine.State()["transmitting"]!; }

    [Fact]
    public void X11KeysDrivePushToTalkRadioControlsAndCapture()
    {
        // A random display number from 100 to 899 makes a clash with a running X server unlikely.
        var display = new Dictionary<string, string> { ["DISPLAY"] = $":{Random.Shared.Next(100, 900)}" };
        using var xvfb = Start("Xvfb", $"{display["DISPLAY"]} -nolisten tcp", []);
        void Key(string action, string keys) => Start("xdotool", $"{action} {keys}", display).WaitForExit();
        // Gives Xvfb time to start accepting clients before the engine opens the display.
        Thread.Sleep(1000);
        // Passing the display in `environment` restores the `DISPLAY` that `Engine` removes.
        using var engine = new Engine(Engine.Tone(40), display);
        Assert.Equal("Global X11 keyboard controls are ready.", (string?)engine.Ready["input"]!["message"]);
        Assert.True((bool)engine.Send("connect", server.Connect("alpha-ticket", "alpha-media", new { Controls }))["ok"]!);
        Thread.Sleep(500);

        Key("keydown", "ctrl+alt+space");
        Assert.True(Transmitting(engine));
        Key("keyup", "ctrl+alt+space");
        Assert.False(Transmitting(engine));
        Key("keydown", "F2");
        Assert.True(Transmitting(engine));
        Assert.Equal(Logistics, (string?)engine.State()["transmitNetId"]);
        // Holding the primary key and F2 together makes neither transmit, and state flags
        // `controlConflict`.
        Key("keydown", "ctrl+alt+space");
        Assert.False(Transmitting(engine));
        Assert.True((bool)engine.State()["controlConflict"]!);
        Key("keyup", "F2 ctrl+alt+space");
        // F3 (next-net) doesn't key transmission; afterwards the transmit net is Community.
        Key("keydown", "F3");
        Assert.False(Transmitting(engine));
        Assert.Equal(VoiceServiceTests.Community, (string?)engine.State()["transmitNetId"]);
        Key("keyup", "F3");

        // The primary key goes down while primary push-to-talk is disabled. Re-enabling it with
        // the key still held must not start a transmission.
        engine.Send("configure", new { Settings = new { Controls, PrimaryPttEnabled = false } });
        Key("keydown", "ctrl+alt+space");
        engine.Send("configure", new { Settings = new { Controls } });
        Assert.False(Transmitting(engine));
        Key("keyup", "ctrl+alt+space");

        Key("keydown", "ctrl+alt+space");
        Assert.True(Transmitting(engine));
        // `capture-binding` only replies once a key is captured, so it runs on a task while keys
        // are sent.
        var capture = Task.Run(() => engine.Send("capture-binding")["value"]);
        Thread.Sleep(200);
        // Clearing after capture has started means the check below sees only events from the
        // capture period. Releasing the primary key there must not report transmitting.
        engine.Events.Clear();
        Thread.Sleep(500);
        Key("keyup", "ctrl+alt+space");
        Key("keydown", "shift+k");
        Key("keyup", "shift+k");
        var binding = capture.Result!;
        Assert.DoesNotContain(engine.Events, e => e["state"]?["transmitting"]?.GetValue<bool>() == true);
        // Shift+K is captured as virtual key 75 with shift set and control clear.
        Assert.Equal((75, true, false), ((int)binding["virtualKey"]!, (bool)binding["shift"]!, (bool)binding["control"]!));
        capture = Task.Run(() => engine.Send("capture-binding")["value"]);
        Thread.Sleep(500);
        // Escape cancels capture, so the reply's value is null.
        Key("key", "Escape");
        Assert.Null(capture.Result);
        xvfb.Kill();
    }

    [Fact]
    public void WaylandPortalShortcutsDrivePushToTalkAndControls()
    {
        // A private session bus; `--print-address` writes its address as the first stdout line.
        using var bus = Start("dbus-daemon", "--session --nofork --print-address", []);
        var environment = new Dictionary<string, string> { ["DBUS_SESSION_BUS_ADDRESS"] = bus.StandardOutput.ReadLine()!, ["WAYLAND_DISPLAY"] = "wayland-sr7" };
        // With no portal on the bus, this engine must report system shortcuts as unavailable.
        using (var unavailable = new Engine(environment: environment))
        {
            unavailable.Send("connect", server.Connect("bravo-ticket", "bravo-media", new { Controls }));
            Thread.Sleep(1000);
            Assert.StartsWith("System shortcuts unavailable", (string?)unavailable.State()["inputStatus"]!["message"]);
        }
        // The portal project prints "ready" once it is serving on the bus.
        using var portal = Start("dotnet", $"run --project {VoiceServer.Stubs}/shortcut-portal", environment);
        Assert.Equal("ready", portal.StandardOutput.ReadLine());
        using var engine = new Engine(Engine.Tone(40), environment);
        engine.Send("connect", server.Connect("alpha-ticket", "alpha-media", new { Controls }));
        Thread.Sleep(1000);
        var input = engine.State()["inputStatus"]!;
        Assert.Equal((true, "Radio shortcuts are approved by your desktop."), ((bool)input["available"]!, (string?)input["message"]));

        void Portal(string line) { portal.StandardInput.WriteLine(line); portal.StandardInput.Flush(); }
        // Pressing radioControl00 keys transmission. Pressing radioControl02 moves the transmit
        // net to Logistics without transmitting.
        Portal("press radioControl00");
        Assert.True(Transmitting(engine));
        Portal("release radioControl00");
        Assert.False(Transmitting(engine));
        Portal("press radioControl02");
        Assert.False(Transmitting(engine));
        Assert.Equal(Logistics, (string?)engine.State()["transmitNetId"]);
        Portal("release radioControl02");
        // `Kill(true)` also ends the process that `dotnet run` started.
        portal.Kill(true);
        bus.Kill();
    }
}

public class ControllerTests
{
    /// <summary>
    /// Loaded from the system library path by P/Invoke.
    /// </summary>
    const string Sdl3 = "libSDL3.so.0";
    [DllImport(Sdl3)] static extern uint SDL_AttachVirtualJoystick(in VirtualJoystick description);
    [DllImport(Sdl3)] static extern IntPtr SDL_OpenJoystick(uint id);
    [DllImport(Sdl3)] static extern byte SDL_SetJoystickVirtualButton(IntPtr joystick, int button, byte down);
    [DllImport(Sdl3)] static extern byte SDL_SetJoystickVirtualHat(IntPtr joystick, int hat, byte value);

    // SDL_VirtualJoystickDesc, callbacks left null
    [StructLayout(LayoutKind.Sequential)]
    struct VirtualJoystick
    {
        /// <summary>
        /// Field order and sizes must match SDL's native struct, since it is passed by reference as
        /// is; `Version` is set to the struct's size.
        /// </summary>
        public uint Version;
        public ushort Type, Padding, Vendor, Product, Axes, Buttons, Balls, Hats, Touchpads, Sensors, Padding2, Padding3;
        public uint ButtonMask, AxisMask;
        public IntPtr Name, TouchpadList, SensorList, UserData, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLed, SendEffect, SetSensorsEnabled, Cleanup;
    }

    [Fact]
    public void VirtualControllerIsListedCapturedAndPushesToTalk()
    {
        Sdl.Bootstrap();
        var pad = SDL_OpenJoystick(SDL_AttachVirtualJoystick(new VirtualJoystick
        {
            Version = (uint)Marshal.SizeOf<VirtualJoystick>(), Type = 1, Buttons = 4, Hats = 1, Name = Marshal.StringToCoTaskMemUTF8("SR-7 Test Pad"),
        }));
        // Gives SDL time to report the new device before it is listed.
        Thread.Sleep(1200);
        var choice = Assert.Single(InputDevices.Choices());
        Assert.Equal(("SR-7 Test Pad", 4, 1, true), (choice.Name, choice.Buttons, choice.Hats, choice.Available));

        InputBinding Capture(Action press)
        {
            var capture = InputDevices.CaptureAsync(CancellationToken.None);
            Thread.Sleep(200);
            press();
            var binding = capture.Result!;
            binding.Validate();
            return binding;
        }
        // SDL button index 2 is captured as button 3 on the pad's device id.
        var button = Capture(() => SDL_SetJoystickVirtualButton(pad, 2, 1));
        Assert.Equal((choice.Id, 3), (button.DeviceId, button.Button));
        Assert.True(button.Pressed());
        SDL_SetJoystickVirtualButton(pad, 2, 0);
        var hat = Capture(() => SDL_SetJoystickVirtualHat(pad, 0, 0x02));
        // Hat 0 pressed with value 0x02 is captured as hat 0, direction 2.
        Assert.Equal((0, 2), (hat.Hat, hat.Direction));

        var net = Guid.NewGuid();
        var router = new ControlRouter();
        var settings = new AudioSettings(Controls: [new RadioControl(Guid.NewGuid(), "ptt-net", button, net)]);
        // The router reads the real pad through the binding's `Pressed` and `Available`, with one
        // transmit-capable net.
        ControlDecision Poll(long now) => router.Update(settings, [new NetGrant(net, "Pad", "tenant", true)], null, false, false, false, now, (b, e) => b.Pressed(e), b => b.Available());
        Assert.False(Poll(0).Pressed);
        SDL_SetJoystickVirtualButton(pad, 2, 1);
        Thread.Sleep(100);
        // The first poll after the press reports pressed, and the next still routes to the
        // control's net.
        Assert.Equal((true, net), (Poll(100).Pressed, Poll(110).NetId));
        InputDevices.Shutdown();
    }
}
