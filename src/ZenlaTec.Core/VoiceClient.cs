/*
 * Connects to the voice service over two WebSockets: a JSON control socket for session state and
 * request/reply, and a binary media socket for Opus frames and media pings. ConnectAsync sends
 * hello with the ticket, reads the first state, opens the media socket and only then starts the
 * control loop, so the hello reply is read directly. Requests carry an id and wait for a "reply"
 * with the same id, which ControlLoopAsync completes; state pushes replace State and raise
 * StateChanged. MediaLoopAsync parses incoming frames into a bounded channel and completes media
 * pings. Sends on each socket are serialized by their own semaphore, and the media socket can be
 * swapped for a new one while the client runs.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace ZenlaTec.Core;

/// <summary>
/// The voice service's client: session control on one WebSocket (JSON), Opus audio on the media WebSocket (binary).
/// </summary>
public sealed class VoiceClient : IAsyncDisposable
{
    const string Lost = "The voice service connection was lost.";
    readonly ClientWebSocket _control = new();
    /// <summary>
    /// ClientWebSocket allows only one send in flight, so each socket has its own gate.
    /// </summary>
    readonly SemaphoreSlim _controlSend = new(1), _mediaSend = new(1);
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Pending requests keyed by id; entries are removed when the request finishes, so late replies
    /// find nothing and are ignored.
    /// </summary>
    readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _replies = new();
    readonly ConcurrentDictionary<long, TaskCompletionSource> _mediaPings = new();
    readonly Channel<VoiceFrame> _frames;
    /// <summary>
    /// Replaced by OpenMediaAsync on renew or participant change; read only while holding
    /// _mediaSend.
    /// </summary>
    ClientWebSocket _media = new();
    Task _controlLoop = Task.CompletedTask, _mediaLoop = Task.CompletedTask;
    /// <summary>
    /// _nextId numbers both control requests and media pings, so ids never collide between the two
    /// maps.
    /// </summary>
    long _nextId, _lateFrames;
    volatile bool _connected;

    public bool Connected => _connected;
    public string Transport => "websocket";
    public ServerControl State { get; private set; } = new(Guid.Empty, 0, [], []);
    public event Action<ServerControl>? StateChanged;
    public ChannelReader<VoiceFrame> Frames => _frames.Reader;
    public long LateFrames => Interlocked.Read(ref _lateFrames);
    public long? RoundTripMs { get; private set; }
    public Guid? FrequencyKeyNetId { get; private set; }

    VoiceClient()
    {
        // Holds 64 frames; when full, the oldest frame is evicted and the callback counts it in
        // LateFrames.
        _frames = Channel.CreateBounded<VoiceFrame>(
            new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true },
            _ => Interlocked.Increment(ref _lateFrames));
    }

    public static async Task<VoiceClient> ConnectAsync(string endpoint, string ticket, MediaBundle media, CancellationToken ct)
    {
        var client = new VoiceClient();
        try
        {
            await client._control.ConnectAsync(new Uri(endpoint), ct);
            await client.SendJsonAsync(new { Type = "hello", Ticket = ticket }, ct);
            // A close before any reply is reported as a lost connection.
            var hello = await ReceiveAsync(client._control, ct) ?? throw new InvalidOperationException(Lost);
            var root = JsonSerializer.Deserialize<JsonElement>(hello.Data);
            // A first message that is not a state is run through Check, so a refusal surfaces as
            // VoiceAuthException or InvalidOperationException.
            if (root.GetProperty("type").GetString() != "state") Check(root);
            client.State = root.GetProperty("state").Deserialize<ServerControl>(VoiceProtocol.Json)!;
            client._connected = true;
            await client.OpenMediaAsync(media, ct);
            // The control loop starts only after the handshake, so the hello reply is not consumed
            // by it.
            client._controlLoop = client.ControlLoopAsync();
            return client;
        }
        catch
        {
            // Any failure disposes the partly built client before rethrowing, so its sockets and
            // loops do not outlive the call.
            await client.DisposeAsync();
            throw;
        }
    }

    public Task SendOpusAsync(Guid net, byte[] opus, long time, CancellationToken ct)
    {
        // Header is 25 bytes: type 1, the net Guid in 16 bytes, then the time as little-endian
        // Int64; a 40-byte packet makes a 65-byte message.
        var message = new byte[25 + opus.Length];
        message[0] = 1;
        net.TryWriteBytes(message.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(17, 8), time);
        opus.CopyTo(message, 25);
        return SendMediaAsync(message, ct);
    }

    public async Task SetFrequencyKeyAsync(Guid? netId, string? key, CancellationToken ct)
    {
        await RequestAsync(new { Type = "frequency-key", NetId = netId, Key = key }, ct);
        // Recorded only after the service accepts; a null key clears the selection.
        FrequencyKeyNetId = key is null ? null : netId;
    }

    public async Task<long> ProbeAsync(CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        await RequestAsync(new { Type = "ping" }, ct);
        // RoundTripMs is shared with ProbeMediaAsync, so it holds whichever probe finished last.
        return (RoundTripMs = watch.ElapsedMilliseconds).Value;
    }

    public async Task<long> ProbeMediaAsync(CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Registered before sending so an echo that arrives at once is still matched.
        var echo = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _mediaPings[id] = echo;
        var message = new byte[9];
        message[0] = 2;
        BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(1), id);
        var watch = Stopwatch.StartNew();
        try
        {
            await SendMediaAsync(message, ct);
            // Send failures are swallowed by SendMediaAsync, so a dead media socket shows up here
            // as a TimeoutException after 10 seconds.
            await echo.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
        }
        finally { _mediaPings.TryRemove(id, out _); }
        return (RoundTripMs = watch.ElapsedMilliseconds).Value;
    }

    public async Task<ChannelRoster> RosterAsync(Guid netId, string? query, int page, CancellationToken ct) =>
        (await RequestAsync(new { Type = "roster", NetId = netId, Query = query, Page = page }, ct))
            .Deserialize<ChannelRoster>(VoiceProtocol.Json)!;

    public async Task RenewAsync(string ticket, CancellationToken ct, MediaBundle? media = null)
    {
        await RequestAsync(new { Type = "renew", Ticket = ticket, Media = media }, ct);
        // The media socket is reopened only when a new bundle is given.
        if (media is not null) await OpenMediaAsync(media, ct);
    }

    public async Task SelectParticipantAsync(Guid? netId, string ticket, MediaBundle media, CancellationToken ct)
    {
        await RequestAsync(new { Type = "participant", NetId = netId, Ticket = ticket, Media = media }, ct);
        await OpenMediaAsync(media, ct);
    }

    async Task<JsonElement> RequestAsync(object request, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var message = JsonSerializer.SerializeToNode(request, VoiceProtocol.Json)!.AsObject();
        message["id"] = id;
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reply slot exists before the connected check and send, so a fast reply, or the
        // control loop failing all pending replies when it ends, always reaches this request.
        _replies[id] = reply;
        try
        {
            if (!_connected) throw new InvalidOperationException(Lost);
            await SendJsonAsync(message, ct);
            // WaitAsync gives up after 10 seconds with a TimeoutException.
            return Check(await reply.Task.WaitAsync(TimeSpan.FromSeconds(10), ct));
        }
        finally { _replies.TryRemove(id, out _); }
    }

    static JsonElement Check(JsonElement reply)
    {
        // A success without a "value" yields a default JsonElement, which callers that deserialize
        // it cannot use.
        if (reply.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            return reply.TryGetProperty("value", out var value) ? value : default;
        // "denied" maps to VoiceAuthException; any other failure uses the server's "error" text or
        // a generic message.
        if (reply.TryGetProperty("denied", out var denied) && denied.GetBoolean()) throw new VoiceAuthException();
        throw new InvalidOperationException(reply.TryGetProperty("error", out var error) ? error.GetString() : "The voice service refused the request.");
    }

    async Task OpenMediaAsync(MediaBundle media, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        try
        {
            // The new socket is connected and greeted before the swap, so a failure disposes only
            // it and leaves the old media socket in use.
            await socket.ConnectAsync(new Uri(media.Endpoint), ct);
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { Type = "hello", media.Token }, VoiceProtocol.Json),
                WebSocketMessageType.Text, true, ct);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        ClientWebSocket old;
        await _mediaSend.WaitAsync(ct);
        // Swapping under _mediaSend guarantees no send is halfway through on the old socket.
        try { (old, _media) = (_media, socket); }
        finally { _mediaSend.Release(); }
        // Aborting makes the old loop's receive throw, so awaiting it ends promptly; the new loop
        // starts only after the old one has stopped.
        old.Abort();
        await _mediaLoop;
        old.Dispose();
        _mediaLoop = MediaLoopAsync(socket);
    }

    async Task ControlLoopAsync()
    {
        try
        {
            while (await ReceiveAsync(_control, _stop.Token) is { } message)
            {
                var root = JsonSerializer.Deserialize<JsonElement>(message.Data);
                var type = root.GetProperty("type").GetString();
                if (type == "state")
                {
                    State = root.GetProperty("state").Deserialize<ServerControl>(VoiceProtocol.Json)!;
                    StateChanged?.Invoke(State);
                }
                else if (type == "reply" && root.TryGetProperty("id", out var id) && _replies.TryGetValue(id.GetInt64(), out var reply))
                    reply.TrySetResult(root);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or JsonException or InvalidDataException) { }
        finally
        {
            // Clearing the flag, failing every waiting request and raising StateChanged with the
            // last state together tell callers the session is gone.
            _connected = false;
            foreach (var reply in _replies.Values) reply.TrySetException(new InvalidOperationException(Lost));
            StateChanged?.Invoke(State);
        }
    }

    async Task MediaLoopAsync(ClientWebSocket socket)
    {
        try
        {
            while (await ReceiveAsync(socket, _stop.Token) is { } message)
            {
                var data = message.Data;
                // Frame layout: type 1, org, profile and net Guids at 1, 17 and 33, time at 49,
                // Opus from 57; the length test demands at least one Opus byte.
                if (data.Length > 57 && data[0] == 1)
                    _frames.Writer.TryWrite(new VoiceFrame(new Guid(data.AsSpan(1, 16)), new Guid(data.AsSpan(17, 16)),
                        new Guid(data.AsSpan(33, 16)), data[57..], BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(49, 8))));
                else if (data.Length == 9 && data[0] == 2 && _mediaPings.TryGetValue(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(1)), out var echo))
                    echo.TrySetResult();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException or InvalidDataException) { }
    }

    Task SendJsonAsync(object message, CancellationToken ct) =>
        SendAsync(false, JsonSerializer.SerializeToUtf8Bytes(message, VoiceProtocol.Json), ct);

    async Task SendMediaAsync(byte[] message, CancellationToken ct)
    {
        // Real-time audio: a frame or probe on a dropped media socket is lost, not an error of the sender.
        try { await SendAsync(true, message, ct); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
    }

    async Task SendAsync(bool media, byte[] message, CancellationToken ct)
    {
        // The socket is read inside the gate, so a concurrent media swap cannot change it
        // mid-send.
        var gate = media ? _mediaSend : _controlSend;
        await gate.WaitAsync(ct);
        try { await (media ? _media : _control).SendAsync(message, media ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, ct); }
        finally { gate.Release(); }
    }

    static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        // Fragments are gathered until EndOfMessage; a Close frame yields null, which ends the
        // calling loop.
        var buffer = new byte[8192];
        using var data = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            data.Write(buffer, 0, result.Count);
            // 1 << 20 is 1,048,576 bytes; larger messages end the loop through
            // InvalidDataException.
            if (data.Length > 1 << 20) throw new InvalidDataException("Voice message too large.");
            if (result.EndOfMessage) return (result.MessageType, data.ToArray());
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once because _stop is already cancelled by then.
        if (_stop.IsCancellationRequested) return;
        _connected = false;
        foreach (var socket in new[] { _control, _media })
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1)); }
            catch { }
        // Cancelling ends both receive loops; they are awaited before the sockets are disposed.
        _stop.Cancel();
        await Task.WhenAll(_controlLoop, _mediaLoop);
        _control.Dispose();
        _media.Dispose();
        // Completing the writer lets a Frames reader finish once the buffered frames are drained.
        _frames.Writer.TryComplete();
    }
}
