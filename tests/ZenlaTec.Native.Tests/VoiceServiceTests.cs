/*
 * Connects real engines to the voice-server project in the stubs folder over loopback and checks
 * talk, listening controls, frequency keys and session upkeep. `VoiceServer` is started once per
 * collection and waits for the server's startup line. Tests that connect share it through the
 * "voice" collection. `Pair` connects A, with a 40-second tone as microphone, as alpha and a
 * silent B as bravo. Reception is judged from "receiving" events and speaker peaks.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenlaTec.Native.Tests;

/// <summary>The voice-service stand-in on a loopback port, once for the tests that connect.</summary>
public sealed class VoiceServer : IDisposable
{
    readonly Process _process;
    public readonly string Url;

    public VoiceServer()
    {
        // Picks a random loopback port from 20000 to 59999.
        Url = $"127.0.0.1:{Random.Shared.Next(20000, 60000)}";
        _process = Process.Start(new ProcessStartInfo("dotnet", $"run --project {Stubs}/voice-server -- --urls http://{Url}")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Blocks until the server logs "Application started"; if stdout ends first the loop exits
        // and the constructor returns anyway.
        while (_process.StandardOutput.ReadLine() is { } line && !line.Contains("Application started")) { }
        // The rest of both streams is drained so the server can't stall on full pipes.
        _ = _process.StandardOutput.ReadToEndAsync();
        _ = _process.StandardError.ReadToEndAsync();
    }

    /// <summary>
    /// Climbs five levels from the test output folder to the stubs folder.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    /// <summary>
    /// The shape of a connect command: control websocket, ticket, media block and optional
    /// settings, serialized by `Engine.Send`.
    /// </summary>
    public object Connect(string ticket, string media, object? settings = null) => new
    {
        Endpoint = $"ws://{Url}/control", Ticket = ticket, Media = Media(media), Settings = settings,
    };

    public object Media(string token) => new { Endpoint = $"ws://{Url}/media", Token = token };

    /// <summary>
    /// Kills the whole tree, including the server that `dotnet run` started.
    /// </summary>
    public void Dispose() { _process.Kill(true); _process.WaitForExit(); }
}

[CollectionDefinition("voice")]
public class VoiceCollection : ICollectionFixture<VoiceServer>;

[Collection("voice")]
public class VoiceServiceTests(VoiceServer server)
{
    /// <summary>
    /// Fixed net ids served by the voice server; `InputTests` reuses them.
    /// </summary>
    public const string Ops = "1e000000-0000-0000-0000-000000000001", Logistics = "1e000000-0000-0000-0000-000000000002",
        Community = "c0000000-0000-0000-0000-000000000001", Emergency = "e0000000-0000-0000-0000-000000000001";
    const string AlphaProfile = "0a000000-0000-0000-0000-0000000000a1", Org = "0a000000-0000-0000-0000-00000000000a";

    (Engine A, Engine B) Pair()
    {
        var (a, b) = (new Engine(Engine.Tone(40)), new Engine());
        Assert.True((bool)a.Send("connect", server.Connect("alpha-ticket", "alpha-media"))["ok"]!);
        Assert.True((bool)b.Send("connect", server.Connect("bravo-ticket", "bravo-media"))["ok"]!);
        Thread.Sleep(500);
        return (a, b);
    }

    /// <summary>
    /// Counts every "receiving" event queued so far; the count grows until `Events` is cleared.
    /// </summary>
    static int Heard(Engine engine) => engine.Events.Count(e => (string?)e["type"] == "receiving");

    [Fact]
    public void ConnectRefusesBadTicketsAndASecondRadioOnTheDesktop()
    {
        using var a = new Engine();
        var state = a.Send("connect", server.Connect("alpha-ticket", "alpha-media"))["value"]!;
        Assert.True((bool)state["connected"]!);
        // The alpha ticket grants four nets.
        Assert.Equal(4, state["nets"]!.AsArray().Count);
        Assert.Equal("ready", (string?)state["health"]);

        // `second` shares a's runtime directory, so its connect is refused while a holds audio
        // there.
        using var second = new Engine(runtime: Path.Combine(a.Folder, "xdg"));
        Assert.Equal("Another radio client is using audio on this desktop.", (string?)second.Send("connect", server.Connect("bravo-ticket", "bravo-media"))["error"]);
        using var b = new Engine();
        Assert.Equal("The voice service refused this radio access.", (string?)b.Send("connect", server.Connect("stolen", "bravo-media"))["error"]);
        var peers = b.Send("connect", server.Connect("bravo-ticket", "bravo-media"))["value"]!["peers"]!.AsArray();
        Assert.Equal("Alpha Dispatch", (string?)Assert.Single(peers)!["name"]);

        Thread.Sleep(600);
        // Only speaker output written after power-off is measured.
        var before = a.SpeakerLength;
        Assert.True((bool)a.Send("power-off")["ok"]!);
        Thread.Sleep(300);
        Assert.True(a.SpeakerPeak(before) > 0.2f, "the power-off cue plays");
        // Once a has powered off, `second` can connect in the shared directory. Its disconnect
        // then frees it again for a.
        Assert.True((bool)second.Send("connect", server.Connect("alpha-ticket", "alpha-media"))["ok"]!);
        Assert.True((bool)second.Send("disconnect")["ok"]!);
        Assert.True((bool)a.Send("connect", server.Connect("alpha-ticket", "alpha-media"))["ok"]!);
    }

    [Fact]
    public void TalkReachesTheListenerAndBusiesTheNet()
    {
        var (a, b) = Pair();
        using (a) using (b)
        {
            var (spokenFrom, heardFrom) = (a.SpeakerLength, b.SpeakerLength);
            // A holds for 2.5 seconds so it is still on air when B tries to talk.
            var talking = a.Talk(2500);
            a.WaitEvent(e => e["state"]?["transmitting"]?.GetValue<bool>() == true);
            var receiving = b.WaitEvent(e => (string?)e["type"] == "receiving");
            Assert.Equal((Org, AlphaProfile, Ops), ((string?)receiving["orgId"], (string?)receiving["profileId"], (string?)receiving["netId"]));

            // B's push-to-talk during A's transmission reports `channelBusy` and doesn't transmit.
            b.Talk(500).Wait();
            b.WaitEvent(e => e["state"]?["channelBusy"]?.GetValue<bool>() == true);
            Assert.False((bool)b.State()["transmitting"]!);
            talking.Wait();
            Thread.Sleep(500);
            Assert.True(b.SpeakerPeak(heardFrom) > 0.2f, "A's voice and the receive cue play on B");
            Assert.True(a.SpeakerPeak(spokenFrom) > 0.1f, "A hears its transmit cue");
        }
    }

    [Fact]
    public void SelectMuteDeafenAndListenerControls()
    {
        var (a, b) = Pair();
        using (a) using (b)
        {
            // At volume 0, B still raises "receiving" events but its speaker stays near silent.
            b.Send("net-audio", new { NetId = Ops, Audio = new { Volume = 0 } });
            var from = b.SpeakerLength;
            a.Talk(800).Wait();
            Assert.True(Heard(b) > 0);
            Assert.True(b.SpeakerPeak(from) < 0.05f, "silent but for the resampler flushing the last cue");
            b.Send("net-audio", new { NetId = Ops, Audio = new { Volume = 1 } });

            // Muting Alpha's profile stops "receiving" events altogether, so the count must not
            // change.
            b.Send("mute-speaker", new { OrgId = Org, ProfileId = AlphaProfile, Enabled = true });
            var heard = Heard(b);
            Assert.True(a.Transmits());
            Assert.Equal(heard, Heard(b));
            Assert.Equal(AlphaProfile, (string?)Assert.Single(b.State()["mutedSpeakers"]!.AsArray())!["profileId"]);
            b.Send("mute-speaker", new { OrgId = Org, ProfileId = AlphaProfile, Enabled = false });

            b.Send("preset", new { Preset = new { Processing = new { Mode = "manual", Intensity = 0.2 } } });
            Assert.Equal("manual", (string?)b.State()["settings"]!["processing"]!["mode"]);

            // While deafened, B's speaker stays near silent during A's transmission.
            b.Send("deafen", new { Enabled = true });
            from = b.SpeakerLength;
            Assert.True(a.Transmits());
            Thread.Sleep(300);
            Assert.True(b.SpeakerPeak(from) < 0.05f, "silent but for the resampler flushing the last cue");

            Assert.True((bool)a.Send("select", new { NetId = Logistics })["ok"]!);
            Assert.Equal(Logistics, (string?)a.State()["transmitNetId"]);
            // The service refuses Emergency for alpha.
            Assert.Equal("The voice service refused this radio access.", (string?)a.Send("select", new { NetId = Emergency })["error"]);
            a.Send("select", new { NetId = Ops });

            // Cleared so `WaitEvent` can't match a transmitting event from an earlier hold.
            a.Events.Clear();
            var talking = a.Talk(1500);
            a.WaitEvent(e => e["state"]?["transmitting"]?.GetValue<bool>() == true);
            // Muting during a hold ends the transmission at once.
            a.Send("mute", new { Enabled = true });
            Assert.False((bool)a.State()["transmitting"]!);
            talking.Wait();

            var speaker = a.Send("devices")["value"]!.AsArray().First(d => (string?)d!["flow"] == "output")!["id"];
            // Changes the output device while muted; after unmuting and a 2.5-second wait,
            // transmission must work again.
            a.Send("configure", new { Settings = new { OutputDevice = (string?)speaker } });
            a.Send("mute", new { Enabled = false });
            Thread.Sleep(2500);
            Assert.True(a.Transmits(), "devices reopened while muted capture once unmuted");
        }
    }

    [Fact]
    public void FrequencyKeysSeparateListenersOnANet()
    {
        var (a, b) = Pair();
        using (a) using (b)
        {
            // Different keys on the same net keep B from hearing A; once B switches to the same
            // key it hears A.
            a.Send("frequency-key", new { FrequencyKey = new { NetId = Ops, Key = "harbor" } });
            b.Send("frequency-key", new { FrequencyKey = new { NetId = Ops, Key = "airfield" } });
            Assert.Equal(Ops, (string?)a.State()["frequencyKeyNetId"]);
            Assert.True(a.Transmits());
            Thread.Sleep(300);
            Assert.Equal(0, Heard(b));

            b.Send("frequency-key", new { FrequencyKey = new { NetId = Ops, Key = "harbor" } });
            a.Talk(800).Wait();
            b.WaitEvent(e => (string?)e["type"] == "receiving");
        }
    }

    [Fact]
    public void SessionUpkeepProbesSearchesRenewsAndPauses()
    {
        var (a, b) = Pair();
        using (a) using (b)
        {
            Assert.True((long)a.Send("probe")["value"]! >= 0);
            Assert.True((long)a.Send("probe-media")["value"]! >= 0);
            // "PATROL" finds Bravo Patrol with a total of 1; page 1 of a search for "patrol" is
            // empty.
            var roster = a.Send("roster", new { NetId = Ops, Query = "PATROL", Page = 0 })["value"]!;
            Assert.Equal(("Bravo Patrol", 1), ((string?)Assert.Single(roster["members"]!.AsArray())!["name"], (int)roster["total"]!));
            Assert.Empty(a.Send("roster", new { NetId = Ops, Query = "patrol", Page = 1 })["value"]!["members"]!.AsArray());

            var expires = (long)a.State()["expiresAt"]!;
            // Bravo's ticket can't renew alpha's session. Alpha's renewal pushes `expiresAt` out
            // by more than 3,000,000 and leaves three nets.
            Assert.Equal("The voice service refused this radio access.", (string?)a.Send("renew", new { Ticket = "bravo-ticket" })["error"]);
            Assert.True((bool)a.Send("renew", new { Ticket = "alpha-renewal", Media = server.Media("alpha-media-2") })["ok"]!);
            var renewed = a.State();
            Assert.True((long)renewed["expiresAt"]! > expires + 3_000_000);
            Assert.Equal(3, renewed["nets"]!.AsArray().Count);
            a.Talk(800).Wait();
            b.WaitEvent(e => (string?)e["type"] == "receiving");

            const string Event = "1e000000-0000-0000-0000-000000000003";
            // The participant ticket moves A onto the event net, leaving only that net and
            // Community.
            Assert.True((bool)a.Send("select-participant", new { NetId = Event, Ticket = "event-participant", Media = server.Media("event-media") })["ok"]!);
            var moved = a.State();
            Assert.Equal(Event, (string?)moved["transmitNetId"]);
            Assert.Equal([Event, Community], moved["nets"]!.AsArray().Select(n => (string?)n!["id"]));

            // Once Community is revoked, A doesn't transmit. Turning input capture off lets it
            // transmit again, and scope-change stops it. Toggling capture off and on afterwards
            // doesn't bring it back.
            Assert.True((bool)a.Send("revoke", new { NetIds = new[] { Community } })["value"]!);
            Assert.False(a.Transmits());
            a.Send("input-capture", new { Enabled = false });
            Assert.True(a.Transmits());
            a.Send("scope-change");
            Assert.False(a.Transmits());
            a.Send("input-capture", new { Enabled = false });
            a.Send("input-capture", new { Enabled = true });
            Assert.False(a.Transmits());
        }
    }
}
