/*
 * Registers the radio-control key bindings with the desktop portal's shortcut interface over the
 * session D-Bus, then tracks which approved shortcuts are held down. BindAsync creates a portal
 * session and binds one shortcut per distinct binding. It then maps the shortcut ids the portal
 * returns back to binding keys, which Available and Pressed check. Activated and Deactivated
 * signals update the held set through Changed. State shared with signal callbacks is guarded by
 * _sync, and Lose clears approval and held keys when the connection, the service owner or the
 * session goes away.
 */
using Tmds.DBus;

namespace ZenlaTec.Native;

internal sealed class WaylandShortcuts : IDisposable
{
    private const string Service = "org.freedesktop.portal.Desktop";
    /// <summary>
    /// The connection is opened only in BindAsync.
    /// </summary>
    private readonly Connection _connection = new(Address.Session);
    private readonly List<IDisposable> _watches = [];
    private readonly object _sync = new();
    /// <summary>
    /// Binding keys currently pressed, filled only by Changed.
    /// </summary>
    private readonly HashSet<string> _held = [];
    /// <summary>
    /// Maps portal shortcut ids to binding keys.
    /// </summary>
    private readonly Dictionary<string, string> _actions = [];
    private readonly HashSet<string> _approved = [];
    private IPortalSession? _session;
    private string _sender = "";
    private bool _active;
    private bool _disposed;
    /// <summary>
    /// Stays true until BindAsync finishes, fails or Lose runs.
    /// </summary>
    internal bool Pending { get; private set; } = true;
    internal string Message { get; private set; } =
        "Approve radio shortcuts in your desktop's shortcut dialog.";
    internal bool Active { get { lock (_sync) return _active; } }

    /// <summary>
    /// Identity string for a binding; VirtualKey 65 with Control alone gives "65:True:False:False",
    /// so bindings with the same key and modifiers collapse to one shortcut.
    /// </summary>
    internal static string Key(InputBinding binding) =>
        $"{binding.VirtualKey}:{binding.Control}:{binding.Alt}:{binding.Shift}";
    internal bool Available(InputBinding binding) { lock (_sync) return _active && _approved.Contains(Key(binding)); }
    internal bool Pressed(InputBinding binding)
    {
        // A key counts as pressed only while the session is active, the key is approved and an
        // Activated signal has arrived without a matching Deactivated.
        lock (_sync) return _active && _approved.Contains(Key(binding)) && _held.Contains(Key(binding));
    }

    internal async Task BindAsync(AudioSettings settings, CancellationToken ct)
    {
        try
        {
            // DistinctBy keeps the first control for each key, so two actions on the same keys
            // register one shortcut with the first description.
            var bindings = settings.RadioControls
                .Select(c => (c.Binding, Description: c.Action.Replace('-', ' ')))
                .DistinctBy(c => Key(c.Binding)).ToArray();
            // With nothing to register, the bus is never contacted.
            if (bindings.Length == 0)
                return;
            var bus = await _connection.ConnectAsync();
            _connection.StateChanged += Lost;
            _watches.Add(await _connection.ResolveServiceOwnerAsync(Service, ServiceChanged,
                error => Lose("Desktop shortcuts are unavailable.")));
            // Turns the unique bus name into the sender segment of request paths, so ":1.42"
            // becomes "1_42".
            _sender = (bus.LocalName ?? ":1").TrimStart(':').Replace('.', '_');
            lock (_sync)
                _approved.Clear();
            var sessionToken = "sr7_" + Guid.NewGuid().ToString("N");
            var portal = _connection.CreateProxy<IShortcutPortal>(
                Service, new ObjectPath("/org/freedesktop/portal/desktop"));
            var created = await RequestAsync(options =>
            {
                options["session_handle_token"] = sessionToken;
                return portal.CreateSessionAsync(options);
            }, ct);
            // The session object path comes from the CreateSession response results.
            var sessionPath = new ObjectPath(created["session_handle"].ToString() ?? "");
            _session = _connection.CreateProxy<IPortalSession>(Service, sessionPath);
            _watches.Add(await _session.WatchClosedAsync(SessionClosed,
                error => Lose("Desktop shortcuts are unavailable.")));
            var expected = new Dictionary<string, (string Key, string? Trigger)>();
            var shortcuts = new List<(string, IDictionary<string, object>)>();
            for (var index = 0; index < bindings.Length; index++)
            {
                // Ids are the index padded to two digits: "radioControl00", "radioControl01" and
                // so on.
                var id = "radioControl" + index.ToString("D2");
                var preferred = Trigger(bindings[index].Binding);
                var options = new Dictionary<string, object> { ["description"] = bindings[index].Description };
                // Keys that Trigger cannot name are sent without a preferred trigger.
                if (preferred != null)
                    options["preferred_trigger"] = preferred;
                shortcuts.Add((id, options));
                // Remembers each id's binding key and requested trigger, so the returned list can
                // be checked against them.
                expected[id] = (Key(bindings[index].Binding), preferred);
            }
            // Watches are subscribed before the bind request, so signals sent right after it
            // completes still reach Changed, which ignores them until _active is set.
            _watches.Add(await portal.WatchActivatedAsync(signal =>
            {
                Changed(sessionPath, signal.session_handle, signal.shortcut_id, true);
            }, error => Lose("Desktop shortcuts are unavailable.")));
            _watches.Add(await portal.WatchDeactivatedAsync(signal =>
            {
                Changed(sessionPath, signal.session_handle, signal.shortcut_id, false);
            }, error => Lose("Desktop shortcuts are unavailable.")));
            var response = await RequestAsync(options => portal.BindShortcutsAsync(
                sessionPath, shortcuts.ToArray(), "", options), ct);
            // If the results do not have this shape, the list is empty and nothing is approved.
            var listed = response["shortcuts"] as IReadOnlyList<(string id, IDictionary<string, object> Options)>
                ?? [];
            var actions = new Dictionary<string, string>();
            bool approved = false, mappingChanged = false;
            foreach (var (id, options) in listed)
            {
                if (!expected.TryGetValue(id, out var wanted))
                    continue;
                actions[id] = wanted.Key;
                approved = true;
                // Flags a change when the desktop reports no trigger description or one that
                // differs from the requested trigger, ignoring case; a binding sent with no
                // preferred trigger always counts as changed.
                if (!options.TryGetValue("trigger_description", out var trigger) ||
                    !string.Equals(trigger.ToString(), wanted.Trigger, StringComparison.OrdinalIgnoreCase))
                    mappingChanged = true;
            }
            lock (_sync)
            {
                // Dispose may have run during the awaits above; returning keeps the object from
                // being reactivated.
                if (_disposed)
                    return;
                _actions.Clear();
                foreach (var action in actions)
                    _actions[action.Key] = action.Value;
                // Active once at least one expected id came back.
                _active = approved;
                _approved.Clear();
                if (approved)
                    foreach (var action in actions)
                        _approved.Add(action.Value);
                Pending = false;
                if (!approved)
                    Message = "No selected radio shortcut was approved.";
                else if (mappingChanged)
                    Message = "Approved radio shortcuts, but your compositor manages the keys. If a key conflicts, remove it from the other program and reconnect.";
                else if (listed.Count < bindings.Length)
                    Message = "Some radio shortcuts were not approved. Reconnect to retry them.";
                else Message = "Radio shortcuts are approved by your desktop.";
            }
        }
        catch (Exception error)
        {
            // Any failure, including cancellation and the 60-second request timeout, leaves
            // shortcuts inactive with the error text.
            lock (_sync) { _active = false; Pending = false; Message = "System shortcuts unavailable: " + error.Message; }
        }
    }

    private async Task<IDictionary<string, object>> RequestAsync(
        Func<IDictionary<string, object>, Task<ObjectPath>> call, CancellationToken ct)
    {
        // The request path is built from the sender and handle_token before the call, so the
        // Response watch exists before the portal can emit it.
        var token = "sr7_" + Guid.NewGuid().ToString("N");
        var request = _connection.CreateProxy<IPortalRequest>(Service,
            new ObjectPath("/org/freedesktop/portal/desktop/request/" + _sender + "/" + token));
        // Continuations run asynchronously, so the awaiting code does not run inside the D-Bus
        // signal handler.
        var completion = new TaskCompletionSource<IDictionary<string, object>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using var watch = await request.WatchResponseAsync(response =>
        {
            // Response code 0 is success; any other code fails the request.
            if (response.response == 0)
                completion.TrySetResult(response.results);
            else
                completion.TrySetException(
                    new InvalidOperationException("Shortcut request was not approved."));
        }, error => completion.TrySetException(error));
        try
        {
            var handle = await call(new Dictionary<string, object>
            {
                ["handle_token"] = token
            }).WaitAsync(ct);
            // A handle other than the predicted path would have no Response watch, so it is
            // treated as an error.
            if (handle != request.ObjectPath)
                throw new InvalidOperationException("Unexpected shortcut request handle.");
            // Waits up to 60 seconds for the user's choice; a timeout or cancellation throws.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
        }
        catch
        {
            // Closes the request as a best effort within one second, ignoring errors, then
            // rethrows the original failure.
            try { await request.CloseAsync().WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
            throw;
        }
    }

    private void Changed(ObjectPath expected, ObjectPath session, string action, bool pressed)
    {
        lock (_sync)
        {
            // Signals for other sessions, unknown shortcut ids or keys that are not approved are
            // dropped.
            if (!_active || session != expected || !_actions.TryGetValue(action, out var binding) ||
                !_approved.Contains(binding))
                return;
            if (pressed)
                _held.Add(binding);
            else
                _held.Remove(binding);
        }
    }

    /// <summary>
    /// _actions is kept, but Changed rejects every signal once _active is false.
    /// </summary>
    private void Lose(string message)
    {
        lock (_sync)
        {
            _active = false;
            Pending = false;
            _held.Clear();
            _approved.Clear();
            Message = message;
        }
    }

    private void Lost(object? sender, ConnectionStateChangedEventArgs state)
    {
        // Any state other than Connected counts as lost.
        if (state.State != ConnectionState.Connected)
            Lose("Desktop shortcut connection was lost. Reconnect to enable push-to-talk.");
    }

    private void ServiceChanged(ServiceOwnerChangedEventArgs change)
    {
        // An empty old owner means the service has just appeared; only a replaced or vanished
        // owner counts as a restart.
        if (!string.IsNullOrEmpty(change.OldOwner))
            Lose("Desktop shortcut service restarted. Approve the radio shortcuts again.");
    }

    private void SessionClosed(IDictionary<string, object> values) =>
        Lose("Desktop shortcut access was closed. Reconnect to enable push-to-talk.");

    internal static string? Trigger(InputBinding binding)
    {
        // Codes 65..90 and 48..57 map straight to their characters, and 112..135 map to
        // "F1".."F24" (112 gives F1); the listed codes get named keys, and any other code gives
        // null.
        string? core = binding.VirtualKey is >= 65 and <= 90 or >= 48 and <= 57
            ? ((char)binding.VirtualKey).ToString()
            : binding.VirtualKey is >= 112 and <= 135 ? "F" + (binding.VirtualKey - 111)
            : binding.VirtualKey switch
            {
                13 => "Return", 32 => "space", 9 => "Tab", 36 => "Home", 35 => "End",
                33 => "Prior", 34 => "Next", 38 => "Up", 40 => "Down", 37 => "Left",
                39 => "Right", 45 => "Insert", 46 => "Delete", _ => null
            };
        // Modifiers always come in the order CTRL, ALT, SHIFT; Control+Shift with code 65 gives
        // "CTRL+SHIFT+A".
        return core == null
            ? null : (binding.Control ? "CTRL+" : "") + (binding.Alt ? "ALT+" : "") +
                (binding.Shift ? "SHIFT+" : "") + core;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Setting _disposed first stops an in-flight BindAsync from restoring state.
            _disposed = true;
            _active = false;
            _held.Clear();
            _approved.Clear();
        }
        if (_session != null)
            try { _session.CloseAsync().Wait(1000); } catch { }
        foreach (var watch in _watches)
            watch.Dispose();
        _watches.Clear();
        // The connection is disposed last, after its watches.
        _connection.Dispose();
    }
}
