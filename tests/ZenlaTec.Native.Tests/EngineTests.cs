/*
 * Runs a single engine with no voice service. The tests check the ready line, the replies to
 * requests made before connecting, and the usage error for unknown arguments. They also check the
 * audio check's sample, play, record and clear steps against the disk driver's files.
 */
namespace ZenlaTec.Native.Tests;

public class EngineTests
{
    [Fact]
    public void StartsWithReadyLineAndAnswersEachLine()
    {
        using var engine = new Engine();
        // `Engine` removes `DISPLAY` and `WAYLAND_DISPLAY`, so the input report must say X11 is
        // unavailable.
        Assert.Contains("frequency-key-v1", engine.Ready["features"]!.AsArray().Select(f => (string?)f));
        Assert.Equal("Your X11 display is unavailable.", (string?)engine.Ready["input"]!["message"]);

        var devices = engine.Send("devices")["value"]!.AsArray();
        // The disk driver should expose exactly one input and one output; sorting makes the check
        // independent of order.
        Assert.Equal(["input", "output"], devices.Select(d => (string?)d!["flow"]).Order());

        Assert.Empty(engine.Send("controllers")["value"]!.AsArray());
        // The malformed line still gets a reply carrying the fixed raw id, which lets `Send` match
        // it.
        Assert.False((bool)engine.Send(null, "{not json")["ok"]!);
        Assert.Equal("Unknown radio request.", (string?)engine.Send("warp")["error"]);
        foreach (var kind in new[] { "state", "ptt", "probe", "disconnect" })
            Assert.Equal("Connect first.", (string?)engine.Send(kind)["error"]);
        // Closing stdin with no session must end the engine with exit code 0.
        Assert.Equal(0, engine.Close());
    }

    [Fact]
    public void OtherArgumentsPrintUsageAndExitTwo()
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Engine.Program, "--gui") { RedirectStandardError = true })!;
        Assert.StartsWith("Usage:", process.StandardError.ReadToEnd());
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
    }

    [Fact]
    public void AudioCheckRecordsAndPlaysTheBuiltInSample()
    {
        // Eight seconds of 0.5-amplitude tone serve as the microphone for the record step.
        using var engine = new Engine(Engine.Tone(8));
        Assert.Null(engine.Send("audio-check", new { Action = "sample" })["value"]);
        Assert.Equal(1000, (int)engine.Send("audio-check", new { Action = "play", Dry = true })["value"]!);
        Assert.Equal(1000, (int)engine.Send("audio-check", new { Action = "play" })["value"]!);
        Thread.Sleep(1500);
        // Requires more than 352,800 bytes of speaker output after the 1.5-second wait.
        Assert.True(engine.SpeakerLength > 44100 * 8, "the played sample reaches the speaker");

        var peak = (float)engine.Send("audio-check", new { Action = "record" })["value"]!;
        Assert.InRange(peak, 0.45f, 0.55f);
        Assert.Null(engine.Send("audio-check", new { Action = "clear" })["value"]);
        // Once cleared there is nothing to play, so play reports failure.
        Assert.False((bool)engine.Send("audio-check", new { Action = "play" })["ok"]!);
    }
}
