/*
 * Runs the native engine as a line-based JSON service over standard input and output. MainAsync
 * reads one command per line and hands it to RunAsync, which either calls the single current
 * AudioSession or, for devices, controllers, binding capture and audio checks, works without one.
 * Every command is answered with a "result" message carrying its RequestId, and session events are
 * forwarded as "state", "levels" and "receiving" messages. ConnectAsync and CloseAsync keep the
 * static session and its RadioAudioOwnership paired: they are set together and cleared together.
 */
using ZenlaTec.Core;
using System.Text.Json;

namespace ZenlaTec.Native;

public static partial class Program
{
    static readonly LocalAudioCheck Check = new();
    static AudioSession? _session;
    static RadioAudioOwnership? _ownership;

    /// <summary>
    /// Commands that need a connection go through this property, so they fail with "Connect first."
    /// while no session exists.
    /// </summary>
    static AudioSession Session => _session ?? throw new InvalidOperationException("Connect first.");

    static async Task MainAsync(string[] args)
    {
        // Only the exact argument list ["--stdio"] is accepted; no arguments or any extra argument
        // prints the usage line and exits with code 2.
        if (!args.SequenceEqual(["--stdio"]))
        {
            Console.Error.WriteLine("Usage: ZenlaTec.Native --stdio");
            Environment.ExitCode = 2;
            return;
        }
        // The "ready" message is sent before the first command is read, so a client can wait for
        // it.
        Emit(new { Type = "ready", Features = EngineState.SupportedFeatures, Input = LinuxKeyboard.Status });
        try
        {
            // The loop ends when ReadLineAsync returns null, which is taken as the end of input.
            while (await ReadLineAsync(CancellationToken.None) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // RequestId stays Guid.Empty until the line parses, so a malformed or "null" line
                // is still answered, under the empty id.
                var requestId = Guid.Empty;
                try
                {
                    var command = JsonSerializer.Deserialize<EngineCommand>(line, VoiceProtocol.Json)
                        ?? throw new JsonException("Send one radio request a line.");
                    requestId = command.RequestId;
                    Emit(new { Type = "result", RequestId = requestId, Ok = true, Value = await RunAsync(command) });
                }
                catch (Exception error)
                {
                    // Any failure, including a parse error or an unknown command, becomes an
                    // Ok=false result and the loop continues with the next line.
                    Emit(new { Type = "result", RequestId = requestId, Ok = false, Error = error.Message });
                }
            }
        }
        finally
        {
            // Runs on exit even after an unexpected error, closing the session without the
            // power-off path before the shared audio and input services are shut down.
            await CloseAsync(false);
            Check.Dispose();
            LinuxKeyboard.Shutdown();
            InputDevices.Shutdown();
        }
    }

    static async Task<object?> RunAsync(EngineCommand command)
    {
        var ct = CancellationToken.None;
        switch (command.Kind)
        {
            case "connect": return await ConnectAsync(command);
            // Reading Session first makes disconnect and power-off fail with "Connect first." when
            // nothing is connected, rather than succeeding silently.
            case "disconnect": _ = Session; await CloseAsync(false); return null;
            case "power-off": _ = Session; await CloseAsync(true); return null;
            case "state": return Session.Snapshot();
            case "devices": return AudioSession.Devices();
            case "controllers": return InputDevices.Choices();
            case "capture-binding":
                // Uses _session?. because a binding can be captured without a connection; capture
                // is switched back off in the finally even if CaptureAsync throws.
                _session?.InputCapture(true);
                try { return await InputDevices.CaptureAsync(ct); }
                finally { _session?.InputCapture(false); }
            // A missing NetId throws InvalidOperationException from Nullable.Value and is reported
            // as a failed result.
            case "select": Session.Select(command.NetId!.Value); return null;
            // Enabled == true treats a missing Enabled as false.
            case "mute": Session.Mute(command.Enabled == true); return null;
            case "deafen": Session.Deafen(command.Enabled == true); return null;
            case "ptt": Session.ManualPtt(command.Enabled == true); return null;
            case "configure": await Session.ConfigureAsync(command.Settings!); return null;
            case "net-audio": Session.NetAudio(command.NetId!.Value, command.Audio!); return null;
            case "preset": Session.ApplyPreset(command.Preset!); return null;
            case "mute-speaker": Session.MuteSpeaker(command.OrgId!.Value, command.ProfileId!.Value, command.Enabled == true); return null;
            case "frequency-key": await Session.SetFrequencyKeyAsync(command.FrequencyKey, ct); return null;
            case "probe": return await Session.ProbeAsync(ct);
            case "probe-media": return await Session.ProbeMediaAsync(ct);
            case "roster": return await Session.RosterAsync(command.NetId!.Value, command.Query, command.Page ?? 0, ct);
            case "renew": await Session.RenewAsync(command.Ticket!, ct, command.Media); return null;
            case "select-participant": await Session.SelectParticipantAsync(command.NetId, command.Ticket!, command.Media!, ct); return null;
            case "scope-change": Session.PauseForScopeChange(); return null;
            // A revoke without NetIds passes an empty array.
            case "revoke": return Session.PauseForRevocation(command.NetIds ?? []);
            case "input-capture": Session.InputCapture(command.Enabled == true); return null;
            case "audio-check": return await AudioCheckAsync(command);
            default: throw new InvalidOperationException("Unknown radio request.");
        }
    }

    static async Task<object?> ConnectAsync(EngineCommand command)
    {
        // Connecting always tears down any existing session first, so a second connect replaces
        // the first.
        await CloseAsync(false);
        Check.Clear();
        var settings = command.Settings ?? new();
        // Audio ownership is taken before the network connect and must be released on every
        // failure path below.
        var ownership = RadioAudioOwnership.Acquire();
        VoiceClient? client = null;
        try
        {
            client = await VoiceClient.ConnectAsync(command.Endpoint!, command.Ticket!, command.Media!, CancellationToken.None);
            var session = new AudioSession(client, settings);
            (_session, _ownership) = (session, ownership);
            session.Changed += state => Emit(new { Type = "state", State = state });
            session.Levels += (input, output) => Emit(new { Type = "levels", Input = input, Output = output });
            session.Receiving += (org, profile, net, peak) =>
                Emit(new { Type = "receiving", OrgId = org, ProfileId = profile, NetId = net, Peak = peak });
            await session.ConfigureAsync(settings);
            return session.Snapshot();
        }
        catch
        {
            // If the failure came after assignment (for example in ConfigureAsync), CloseAsync
            // disposes the session and ownership; before assignment only the local client and
            // ownership exist and are released here.
            if (_session is not null) await CloseAsync(false);
            else
            {
                if (client is not null) await client.DisposeAsync();
                ownership.Dispose();
            }
            throw;
        }
    }

    static async Task CloseAsync(bool powerOff)
    {
        // The fields are cleared before awaiting disposal, so later commands see no session even
        // if disposal throws.
        var (session, ownership) = (_session, _ownership);
        (_session, _ownership) = (null, null);
        // Ownership is released in the finally, so it is freed even when PowerOffAsync or
        // DisposeAsync fails.
        try { if (session is not null) await (powerOff ? session.PowerOffAsync() : session.DisposeAsync()); }
        finally { ownership?.Dispose(); }
    }

    static async Task<object?> AudioCheckAsync(EngineCommand command)
    {
        // Missing settings fall back to a default instance; the Action string picks the operation
        // and anything else throws.
        var settings = command.Settings ?? new();
        switch (command.Action)
        {
            case "record": return await Check.RecordAsync(settings, CancellationToken.None);
            case "sample": Check.LoadBuiltInSample(); return null;
            case "play": return Check.Play(settings, command.Dry);
            case "clear": Check.Clear(); return null;
            default: throw new ArgumentException("Choose record, sample, play or clear.");
        }
    }
}
