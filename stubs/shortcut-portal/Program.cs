// The desktop's shortcut portal stand-in. On Wayland the engine takes its global shortcuts from the desktop's
// org.freedesktop.portal.Desktop GlobalShortcuts portal, a part of the desktop that cannot be had here. This small
// console program owns that name on the session bus, approves every shortcut it is asked to bind (its trigger is the
// preferred one), answers through the Request object path the caller names, and emits Activated / Deactivated for
// the lines `press ID` / `release ID` on its stdin. Run it and the engine under one `dbus-run-session`.
using Tmds.DBus.Protocol;

var connection = new DBusConnection(DBusAddress.Session!);
// Synchronous on purpose: the main thread, not a pool thread, waits on stdin while the bus is served.
connection.ConnectAsync().AsTask().GetAwaiter().GetResult();
var portal = new ShortcutPortal(connection);
connection.AddMethodHandler(portal);
connection.RequestNameAsync("org.freedesktop.portal.Desktop", RequestNameOptions.Default).GetAwaiter().GetResult();
Console.WriteLine("ready");
while (Console.ReadLine()?.Split(' ') is { } line)
    if (line is ["press" or "release", var id]) portal.Emit(line[0] == "press" ? "Activated" : "Deactivated", id);

sealed class ShortcutPortal(DBusConnection connection) : IPathMethodHandler
{
    const string Root = "/org/freedesktop/portal/desktop";
    string? _session;

    public string Path => Root;
    public bool HandlesChildPaths => true;

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        var reader = request.GetBodyReader();
        var sender = request.SenderAsString!.TrimStart(':').Replace('.', '_');
        switch (request.MemberAsString)
        {
            case "CreateSession":
            {
                var options = reader.ReadDictionaryOfStringToVariantValue();
                var session = $"{Root}/session/{sender}/{options["session_handle_token"].GetString()}";
                var writer = Respond(context, options);
                var results = writer.WriteDictionaryStart();
                writer.WriteDictionaryEntryStart();
                writer.WriteString("session_handle");
                writer.WriteVariantString(session);
                Send(ref writer, results);
                break;
            }
            case "BindShortcuts":
            {
                _session = reader.ReadObjectPathAsString();
                var shortcuts = new List<(string Id, Dictionary<string, VariantValue> Options)>();
                var end = reader.ReadArrayStart(DBusType.Struct);
                while (reader.HasNext(end))
                {
                    reader.AlignStruct();
                    shortcuts.Add((reader.ReadString(), reader.ReadDictionaryOfStringToVariantValue()));
                }
                reader.ReadString();
                var writer = Respond(context, reader.ReadDictionaryOfStringToVariantValue());
                var results = writer.WriteDictionaryStart();
                writer.WriteDictionaryEntryStart();
                writer.WriteString("shortcuts");
                writer.WriteSignature("a(sa{sv})");
                var list = writer.WriteArrayStart(DBusType.Struct);
                foreach (var (id, options) in shortcuts)
                {
                    writer.WriteStructureStart();
                    writer.WriteString(id);
                    var approved = new Dictionary<string, VariantValue> { ["description"] = options["description"] };
                    if (options.TryGetValue("preferred_trigger", out var trigger)) approved["trigger_description"] = trigger;
                    writer.WriteDictionary(approved);
                }
                writer.WriteArrayEnd(list);
                Send(ref writer, results);
                break;
            }
            case "Close":
                if (request.PathAsString == _session) _session = null;
                using (var reply = context.CreateReplyWriter(null)) context.Reply(reply.CreateMessage());
                break;
            default:
                context.ReplyUnknownMethodError();
                break;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Replies with the Request object's path and starts its Response signal: approved (0), then the results.</summary>
    MessageWriter Respond(MethodContext context, Dictionary<string, VariantValue> options)
    {
        var sender = context.Request.SenderAsString!;
        var path = $"{Root}/request/{sender.TrimStart(':').Replace('.', '_')}/{options["handle_token"].GetString()}";
        using (var reply = context.CreateReplyWriter("o"))
        {
            reply.WriteObjectPath(path);
            context.Reply(reply.CreateMessage());
        }
        var signal = connection.GetMessageWriter();
        signal.WriteSignalHeader(sender, path, "org.freedesktop.portal.Request", "Response", "ua{sv}");
        signal.WriteUInt32(0);
        return signal;
    }

    void Send(ref MessageWriter signal, ArrayStart results)
    {
        signal.WriteDictionaryEnd(results);
        connection.TrySendMessage(signal.CreateMessage());
        signal.Dispose();
    }

    public void Emit(string member, string id)
    {
        if (_session is null) return;
        using var signal = connection.GetMessageWriter();
        signal.WriteSignalHeader(null, Root, "org.freedesktop.portal.GlobalShortcuts", member, "osta{sv}");
        signal.WriteObjectPath(_session);
        signal.WriteString(id);
        signal.WriteUInt64((ulong)Environment.TickCount64);
        signal.WriteDictionary(new Dictionary<string, VariantValue>());
        connection.TrySendMessage(signal.CreateMessage());
    }
}
