// The voice service stand-in. SR-7's voice service is another program's server that cannot be had here: this small
// ASP.NET Core program takes its place so that the engine can connect, talk and listen. It serves the wire protocol of
// shared/DESIGN.md (control WebSocket at /control, media WebSocket at /media) for the tickets in directory.json, or in
// the .json file given as an argument, and routes the audio for real: grants, one talker a net, frequency keys.
//   dotnet run --project stubs/voice-server -- --urls http://127.0.0.1:5081
using System.Net.WebSockets;
using System.Text.Json;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var directory = args.FirstOrDefault(a => a.EndsWith(".json")) ?? Path.Combine(AppContext.BaseDirectory, "directory.json");
var service = new VoiceService(JsonSerializer.Deserialize<TicketDirectory>(File.ReadAllText(directory), json)!.Tickets, json);
var app = WebApplication.Create(args.Where(a => !a.EndsWith(".json")).ToArray());
app.UseWebSockets();
app.Map("/control", context => service.AcceptAsync(context, service.ControlAsync));
app.Map("/media", context => service.AcceptAsync(context, service.MediaAsync));
app.Run();

record NetGrant(Guid Id, string Name, string Scope, bool CanTransmit);
record PeerPresence(Guid OrgId, Guid ProfileId, string Name, Guid[] NetIds);
record ServerControl(Guid SessionId, long ExpiresAt, NetGrant[] Nets, PeerPresence[] Peers, Guid? BusyNetId);
record ChannelRoster(Guid NetId, PeerPresence[] Members, int Page, int Total);
record Identity(string Ticket, string MediaToken, Guid OrgId, Guid ProfileId, string Name, int TtlSeconds, NetGrant[] Nets);
record TicketDirectory(Identity[] Tickets);
sealed class Denied() : Exception("The voice service refused this access.");

sealed class Session(WebSocket control, Identity identity)
{
    public readonly Guid Id = Guid.NewGuid();
    public readonly WebSocket Control = control;
    public readonly SemaphoreSlim ControlSend = new(1), MediaSend = new(1);
    public Identity Identity = identity;
    public long ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(identity.TtlSeconds).ToUnixTimeMilliseconds();
    public WebSocket? Media;
    public Guid? KeyNet;
    public string? Key;

    public bool Holds(Guid net) => Identity.Nets.Any(n => n.Id == net);
    public string? KeyOn(Guid net) => KeyNet == net ? Key : null;

    public void Take(Identity identity)
    {
        (Identity, ExpiresAt) = (identity, DateTimeOffset.UtcNow.AddSeconds(identity.TtlSeconds).ToUnixTimeMilliseconds());
        if (KeyNet is Guid net && !Holds(net)) (KeyNet, Key) = (null, null);
    }
}

sealed class VoiceService(Identity[] tickets, JsonSerializerOptions json)
{
    readonly object _sync = new();
    readonly List<Session> _sessions = [];
    readonly Dictionary<Guid, (Session Talker, long At)> _talkers = [];

    public async Task AcceptAsync(HttpContext context, Func<WebSocket, Task> serve)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        try { await serve(socket); }
        catch (Exception ex) when (ex is WebSocketException or JsonException or OperationCanceledException) { }
    }

    public async Task ControlAsync(WebSocket socket)
    {
        var hello = await ReceiveAsync(socket);
        var identity = hello is null ? null : Find(Text(Parse(hello), "ticket"));
        if (identity is null)
        {
            await SendAsync(socket, new SemaphoreSlim(1), new { Type = "reply", Ok = false, Denied = true, Error = new Denied().Message });
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "denied", CancellationToken.None);
            return;
        }
        var session = new Session(socket, identity);
        lock (_sync) _sessions.Add(session);
        try
        {
            await BroadcastAsync();
            while (await ReceiveAsync(socket) is { } message)
            {
                var request = Parse(message);
                var id = request.GetProperty("id").GetInt64();
                object reply;
                try { reply = new { Type = "reply", Id = id, Ok = true, Value = await HandleAsync(session, request) }; }
                catch (Exception ex) when (ex is Denied or InvalidOperationException or FormatException or KeyNotFoundException)
                {
                    reply = new { Type = "reply", Id = id, Ok = false, Denied = ex is Denied, Error = ex.Message };
                }
                await SendAsync(socket, session.ControlSend, reply);
            }
        }
        finally
        {
            lock (_sync) _sessions.Remove(session);
            await BroadcastAsync();
        }
    }

    async Task<object?> HandleAsync(Session session, JsonElement request)
    {
        Guid? net = request.TryGetProperty("netId", out var netId) && netId.ValueKind == JsonValueKind.String ? netId.GetGuid() : null;
        switch (Text(request, "type"))
        {
            case "ping":
                return null;
            case "roster":
            {
                var query = Text(request, "query") ?? "";
                var page = request.TryGetProperty("page", out var number) ? number.GetInt32() : 0;
                PeerPresence[] members;
                lock (_sync)
                    members = _sessions.Where(s => s.Holds(net!.Value) && s.Identity.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                        .Select(s => Presence(s, s.Identity.Nets.Select(n => n.Id))).OrderBy(m => m.Name).ToArray();
                return new ChannelRoster(net!.Value, members.Skip(page * 20).Take(20).ToArray(), page, members.Length);
            }
            case "renew":
            {
                var identity = Find(Text(request, "ticket"));
                if (identity is null || identity.OrgId != session.Identity.OrgId || identity.ProfileId != session.Identity.ProfileId) throw new Denied();
                lock (_sync) session.Take(identity);
                await BroadcastAsync();
                return null;
            }
            case "participant":
            {
                var identity = Find(Text(request, "ticket"));
                if (identity is null || net is Guid wanted && !identity.Nets.Any(n => n.Id == wanted)) throw new Denied();
                lock (_sync) session.Take(identity);
                await BroadcastAsync();
                return null;
            }
            case "frequency-key":
            {
                var key = Text(request, "key");
                if (key?.Length > 64) throw new InvalidOperationException("A frequency key has at most 64 characters.");
                if (net is Guid held ? !session.Holds(held) : key is not null) throw new InvalidOperationException("Choose a net of this session.");
                lock (_sync) (session.KeyNet, session.Key) = key is null ? (null, null) : (net, key);
                return null;
            }
            default:
                throw new InvalidOperationException("Unknown request.");
        }
    }

    public async Task MediaAsync(WebSocket socket)
    {
        var hello = await ReceiveAsync(socket);
        var token = hello is null ? null : Text(Parse(hello), "token");
        Session? session;
        lock (_sync)
        {
            var holders = _sessions.Where(s => s.Identity.MediaToken == token).ToArray();
            session = holders.LastOrDefault(s => s.Media is null) ?? holders.LastOrDefault();
            if (session is not null) session.Media = socket;
        }
        if (session is null)
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "denied", CancellationToken.None);
            return;
        }
        try
        {
            while (await ReceiveAsync(socket) is { } data)
            {
                if (data.Length == 9 && data[0] == 2) await SendAsync(socket, session.MediaSend, data);
                else if (data.Length > 25 && data[0] == 1) await RouteAsync(session, data);
            }
        }
        finally { lock (_sync) if (session.Media == socket) session.Media = null; }
    }

    async Task RouteAsync(Session sender, byte[] up)
    {
        var net = new Guid(up.AsSpan(1, 16));
        var now = Environment.TickCount64;
        (WebSocket Socket, SemaphoreSlim Gate)[] listeners = [];
        bool busy;
        byte[] down;
        lock (_sync)
        {
            if (!sender.Identity.Nets.Any(n => n.Id == net && n.CanTransmit)) return;
            busy = _talkers.TryGetValue(net, out var talker) && talker.Talker != sender && now - talker.At < 300 && _sessions.Contains(talker.Talker);
            if (!busy)
            {
                _talkers[net] = (sender, now);
                listeners = _sessions.Where(s => s != sender && s.Media is not null && s.Holds(net) && s.KeyOn(net) == sender.KeyOn(net))
                    .Select(s => (s.Media!, s.MediaSend)).ToArray();
            }
            down = new byte[up.Length + 32];
            down[0] = 1;
            sender.Identity.OrgId.TryWriteBytes(down.AsSpan(1, 16));
            sender.Identity.ProfileId.TryWriteBytes(down.AsSpan(17, 16));
            up.AsSpan(1).CopyTo(down.AsSpan(33));
        }
        if (busy) await SendStateAsync(sender, net);
        foreach (var (socket, gate) in listeners)
            try { await SendAsync(socket, gate, down); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
    }

    async Task BroadcastAsync()
    {
        Session[] sessions;
        lock (_sync) sessions = _sessions.ToArray();
        foreach (var session in sessions) await SendStateAsync(session, null);
    }

    async Task SendStateAsync(Session session, Guid? busyNet)
    {
        ServerControl state;
        lock (_sync)
        {
            var nets = session.Identity.Nets.Select(n => n.Id).ToHashSet();
            var peers = _sessions.Where(s => s != session && s.Identity.Nets.Any(n => nets.Contains(n.Id)))
                .Select(s => Presence(s, s.Identity.Nets.Select(n => n.Id).Where(nets.Contains))).ToArray();
            state = new(session.Id, session.ExpiresAt, session.Identity.Nets, peers, busyNet);
        }
        try { await SendAsync(session.Control, session.ControlSend, new { Type = "state", State = state }); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
    }

    static PeerPresence Presence(Session session, IEnumerable<Guid> nets) =>
        new(session.Identity.OrgId, session.Identity.ProfileId, session.Identity.Name, nets.ToArray());

    Identity? Find(string? ticket) => tickets.FirstOrDefault(t => t.Ticket == ticket);

    static JsonElement Parse(byte[] message) => JsonSerializer.Deserialize<JsonElement>(message);

    static string? Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    Task SendAsync(WebSocket socket, SemaphoreSlim gate, object message) =>
        SendAsync(socket, gate, JsonSerializer.SerializeToUtf8Bytes(message, json), WebSocketMessageType.Text);

    static async Task SendAsync(WebSocket socket, SemaphoreSlim gate, byte[] message, WebSocketMessageType type = WebSocketMessageType.Binary)
    {
        await gate.WaitAsync();
        try { await socket.SendAsync(message, type, true, CancellationToken.None); }
        finally { gate.Release(); }
    }

    static async Task<byte[]?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var data = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            data.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return data.ToArray();
        }
    }
}
