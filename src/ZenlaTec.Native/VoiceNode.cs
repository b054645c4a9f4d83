/*
 * Defines a command record with a required kind and request id plus many optional fields, the
 * process entry that runs the async main routine, line reading from standard input, and an
 * exclusive per-user radio audio lease. Replies go out as single JSON lines through a shared lock.
 * When the only argument is --stdio, SDL is bootstrapped before the main routine and shut down
 * afterwards, even if it throws. The lease holds a kernel file lock in the user's private runtime
 * directory, so a second holder on the same desktop fails at once with RadioInUseException.
 */
using ZenlaTec.Audio;
using ZenlaTec.Core;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ZenlaTec.Native;

/// <summary>
/// Only Kind and RequestId are required; every other field defaults to null or false, so a command
/// can leave unset whatever it does not use.
/// </summary>
public sealed record EngineCommand(
    string Kind,
    Guid RequestId,
    string? Endpoint = null,
    string? Ticket = null,
    Guid? NetId = null,
    Guid[]? NetIds = null,
    bool? Enabled = null,
    AudioSettings? Settings = null,
    NetAudio? Audio = null,
    MediaBundle? Media = null,
    ReceivePreset? Preset = null,
    string? Action = null,
    bool Dry = false,
    Guid? OrgId = null,
    Guid? ProfileId = null,
    string? Query = null,
    int? Page = null,
    ParticipantWorkerSettings? Participant = null,
    string? Text = null,
    string? Fingerprint = null,
    ParticipantAccount? Account = null,
    long? Revision = null,
    FrequencyKeySelection? FrequencyKey = null);

public static partial class Program
{
    /// <summary>
    /// Lock target for Emit; any other code writing to standard output must take it too, or JSON
    /// lines could interleave.
    /// </summary>
    static readonly object Output = new();

    static void Emit(object value)
    {
        lock (Output) Console.WriteLine(JsonSerializer.Serialize(value, VoiceProtocol.Json));
    }

    public static void Main(string[] args)
    {
        // Exact match: --stdio must be the sole argument, so any extra argument skips both SDL
        // bootstrap and shutdown.
        var stdio = args.SequenceEqual(["--stdio"]);
        try
        {
            if (stdio) Sdl.Bootstrap();
            MainAsync(args).GetAwaiter().GetResult();
        }
        finally
        {
            // This runs inside finally even when Bootstrap itself threw, so Shutdown must tolerate
            // a partial start.
            if (stdio) Sdl.Shutdown();
        }
    }

    static async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var buffer = new StringBuilder();
        // Reading one character per call lets the size check stop an oversized request as soon as
        // it passes 32,768 characters instead of after the whole line arrives.
        var one = new char[1];
        while (await Console.In.ReadAsync(one.AsMemory(), ct) != 0)
        {
            if (one[0] == '\n') return buffer.ToString();
            // Carriage returns are dropped anywhere in the line, so CRLF and LF input give the
            // same text.
            if (one[0] != '\r') buffer.Append(one[0]);
            if (buffer.Length > 32_768) throw new InvalidDataException("Radio request too large.");
        }
        // At end of input an unterminated final line is still returned; null comes back only when
        // nothing is pending, as with an empty stream or input ending right after a newline.
        return buffer.Length == 0 ? null : buffer.ToString();
    }
}

public sealed class RadioInUseException() : InvalidOperationException("Another radio client is using audio on this desktop.");

public sealed class RadioAudioOwnership : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);
    [DllImport("libc", SetLastError = true)] static extern int flock(int fd, int operation);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern uint getuid();
    int _fd = -1;
    RadioAudioOwnership(int fd) { _fd = fd; }

    /// <summary>Takes an advisory user-session lease; the operating system releases it on normal or crash exit.</summary>
    public static RadioAudioOwnership Acquire()
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        var user = getuid();
        var runtimeDirectory = System.Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? $"/run/user/{user}";
        if (!Path.IsPathFullyQualified(runtimeDirectory) || !Directory.Exists(runtimeDirectory)) throw new InvalidOperationException("Your desktop runtime directory is unavailable.");
        // Any group or other permission bit fails the check: mode 0700 passes, while 0750 throws.
        if ((File.GetUnixFileMode(runtimeDirectory) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            throw new InvalidOperationException("Your desktop runtime directory is not private.");
        var descriptor = open(Path.Combine(runtimeDirectory, "zalterel-sr7-audio.lock"), 0x80000 | 0x20000 | 0x40 | 0x2, 0x180);
        if (descriptor < 0) throw new InvalidOperationException("The radio audio lease could not be opened.");
        // Operation 2|4 asks for an exclusive, non-blocking lock, so a lease held elsewhere fails
        // immediately; the descriptor is closed before throwing so it does not leak.
        if (flock(descriptor, 2 | 4) != 0) { close(descriptor); throw new RadioInUseException(); }
        return new(descriptor);
    }

    public void Dispose()
    {
        // Swapping in -1 makes Dispose idempotent: only the first call sees the descriptor, and
        // later calls unlock and close nothing.
        var descriptor = Interlocked.Exchange(ref _fd, -1);
        if (descriptor >= 0) { flock(descriptor, 8); close(descriptor); }
    }
}
