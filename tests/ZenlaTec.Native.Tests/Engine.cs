/*
 * Runs the native engine as a child process in `--stdio` mode and exchanges JSON lines with it.
 * SDL's disk audio driver points at raw files in a temporary folder owned by this instance. A
 * background reader parses each stdout line and completes the entry in `_pending` whose key
 * matches the line's requestId, or its type for the startup line. Lines with no waiting entry go
 * to `Events`. The constructor blocks until the ready line arrives, so `Send` works at once. The
 * speaker helpers measure the raw output file, `Talk` and `Transmits` act out push-to-talk, and
 * `Close`/`Dispose` end the process and delete the folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenlaTec.Core;

namespace ZenlaTec.Native.Tests;

/// <summary>The engine as the front end runs it: `ZenlaTec.Native --stdio`, JSON lines both ways, SDL's disk audio driver.</summary>
sealed class Engine : IDisposable
{
    /// <summary>
    /// The engine binary is expected beside the test assembly; `EngineTests` also launches it
    /// directly with other arguments.
    /// </summary>
    public static readonly string Program = Path.Combine(AppContext.BaseDirectory, "ZenlaTec.Native");
    readonly Process _process;
    /// <summary>
    /// Keys are request ids, or "ready" for the startup line; the reader removes an entry when its
    /// reply arrives, so each key is completed once.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// `WaitEvent` only reads this queue, so an event stays queued and can match again until a test
    /// calls `Clear`.
    /// </summary>
    public readonly ConcurrentQueue<JsonObject> Events = new();
    /// <summary>
    /// Holds the microphone and speaker files and the default runtime directory; `Dispose` deletes
    /// it recursively.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("sr7-").FullName;
    public string Speaker => Path.Combine(Folder, "speaker.raw");
    public JsonObject Ready { get; }

    public Engine(float[]? microphone = null, Dictionary<string, string>? environment = null, string? runtime = null)
    {
        var start = new ProcessStartInfo(Program, "--stdio") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // With both display variables removed, the engine sees no desktop unless a test passes
        // them back through `environment`, as `InputTests` does.
        start.Environment.Remove("DISPLAY");
        start.Environment.Remove("WAYLAND_DISPLAY");
        start.Environment["SDL_AUDIO_DRIVER"] = "disk";
        start.Environment["SDL_AUDIO_DISK_INPUT_FILE"] = Path.Combine(Folder, "microphone.raw");
        start.Environment["SDL_AUDIO_DISK_OUTPUT_FILE"] = Speaker;
        // The default runtime directory is private to this engine with owner-only permissions;
        // passing another engine's folder makes two engines share one, which the second-radio test
        // relies on.
        start.Environment["XDG_RUNTIME_DIR"] = runtime ?? Directory.CreateDirectory(Path.Combine(Folder, "xdg"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName;
        // Caller values are applied last, so they override every default set above.
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        // The disk driver's microphone: raw float32 mono at 44.1 kHz.
        File.WriteAllBytes(start.Environment["SDL_AUDIO_DISK_INPUT_FILE"]!, MemoryMarshal.AsBytes((microphone ?? new float[44100 * 20]).AsSpan()).ToArray());
        // Registered before the process starts so the ready line always finds an entry to
        // complete.
        var ready = _pending["ready"] = new();
        _process = Process.Start(start)!;
        // Stderr is drained asynchronously so the engine can't stall on a full pipe; with no
        // handler attached the lines are dropped.
        _process.BeginErrorReadLine();
        // `LongRunning` gives this loop its own thread, since it blocks on `ReadLine` until the
        // engine closes stdout.
        Task.Factory.StartNew(() =>
        {
            while (_process.StandardOutput.ReadLine() is { } line)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                // A line without requestId is looked up by its type, which is how "ready" is
                // matched; any line whose key isn't pending becomes an event.
                if (_pending.TryRemove((string?)message["requestId"] ?? (string)message["type"]!, out var waiting)) waiting.SetResult(message);
                else Events.Enqueue(message);
            }
        }, TaskCreationOptions.LongRunning);
        // Waits up to 30 seconds; on timeout `.Result` throws an `AggregateException` wrapping a
        // `TimeoutException`.
        Ready = ready.Task.WaitAsync(TimeSpan.FromSeconds(30)).Result;
    }

    /// <summary>Sends one command (or, with a null kind, the raw line) and returns its result.</summary>
    public JsonObject Send(string? kind, object? fields = null)
    {
        // Fields are serialized with the protocol's JSON options into an object, and kind and
        // requestId are then set on that object.
        var command = kind is null ? new JsonObject() : JsonSerializer.SerializeToNode(fields ?? new(), VoiceProtocol.Json)!.AsObject();
        // Raw lines all share one fixed id, so only one raw send can be waiting at a time.
        var id = kind is null ? Guid.Empty.ToString() : Guid.NewGuid().ToString();
        (command["kind"], command["requestId"]) = (kind, id);
        // Registered before the line is written so a fast reply can't arrive ahead of its entry.
        var result = _pending[id] = new();
        // The lock stops lines from concurrent senders, such as a `Talk` thread, from
        // interleaving. With a null kind, `fields` itself is written as the raw text.
        lock (_pending) _process.StandardInput.WriteLine(kind is null ? fields : command.ToJsonString());
        return result.Task.WaitAsync(TimeSpan.FromSeconds(30)).Result;
    }

    public JsonObject State() => Send("state")["value"]!.AsObject();

    public JsonObject WaitEvent(Func<JsonObject, bool> match)
    {
        // Polls every 20 ms for up to 10 seconds. Events queued before the call count too, so
        // tests clear `Events` when an older event could match.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(20))
            if (Events.FirstOrDefault(match) is { } found) return found;
        throw new TimeoutException("The engine sent no such event.");
    }

    /// <summary>The loudest speaker sample written after the given byte; SDL's disk driver writes raw float32.</summary>
    public float SpeakerPeak(long from = 0)
    {
        // `from` is a byte offset, usually an earlier `SpeakerLength`, so only output written
        // since then is measured.
        var bytes = File.ReadAllBytes(Speaker).AsSpan((int)from);
        // A trailing partial float is cut off; an empty range yields 0 through `DefaultIfEmpty`.
        return MemoryMarshal.Cast<byte, float>(bytes[..(bytes.Length / 4 * 4)]).ToArray().Select(Math.Abs).DefaultIfEmpty().Max();
    }

    /// <summary>
    /// Reads 0 until the disk driver has created the file.
    /// </summary>
    public long SpeakerLength => File.Exists(Speaker) ? new FileInfo(Speaker).Length : 0;

    /// <summary>Holds the front end's push-to-talk on a thread of its own: `ptt` true repeated while the button is down.</summary>
    public Task Talk(int milliseconds = 1500) => Task.Factory.StartNew(() =>
    {
        Thread.Sleep(100);
        // Sends `ptt` roughly every 100 ms while the hold lasts, so 1500 ms gives about 15
        // commands. The final 450 ms sleep means waiting on the task also covers time after the
        // last one.
        for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(100))
            Send("ptt", new { Enabled = true });
        Thread.Sleep(450);
    }, TaskCreationOptions.LongRunning);

    public bool Transmits()
    {
        // State is read 500 ms into an 800 ms hold, while `ptt` is still being repeated. The
        // method waits for the hold to end before returning.
        var talking = Talk(800);
        Thread.Sleep(500);
        var transmitting = (bool)State()["transmitting"]!;
        talking.Wait();
        return transmitting;
    }

    /// <summary>
    /// 440 Hz sine at amplitude 0.5, 44,100 samples per second. The audio check expects a recorded
    /// peak near that 0.5.
    /// </summary>
    public static float[] Tone(double seconds) => Enumerable.Range(0, (int)(seconds * 44100)).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 44100)).ToArray();

    public int Close()
    {
        // Closing stdin is how the engine is told to exit; it gets 20 seconds before being killed.
        _process.StandardInput.Close();
        if (!_process.WaitForExit(20_000)) _process.Kill();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Skips `Close` when the process has already exited, so calling `Dispose` after `Close` is
        // fine.
        if (!_process.HasExited) Close();
        Directory.Delete(Folder, true);
    }
}
