/*
 * Tmds.DBus proxy interfaces for the desktop portal's GlobalShortcuts API and its Request and
 * Session objects. Portal calls return a Request object path whose Response signal carries the
 * real result. A caller watches that Request to learn the created session or the bound shortcuts.
 */
using Tmds.DBus;

namespace ZenlaTec.Native {
[DBusInterface("org.freedesktop.portal.Request")]
public interface IPortalRequest : IDBusObject {
    Task<IDisposable> WatchResponseAsync(Action<(uint response, IDictionary<string, object> results)> handler, Action<Exception> onError);
    Task CloseAsync();
}

[DBusInterface("org.freedesktop.portal.Session")]
public interface IPortalSession : IDBusObject {
    Task<IDisposable> WatchClosedAsync(Action<IDictionary<string, object> > handler, Action<Exception> onError);
    Task CloseAsync();
}

[DBusInterface("org.freedesktop.portal.GlobalShortcuts")]
public interface IShortcutPortal : IDBusObject {
    Task<ObjectPath> CreateSessionAsync(IDictionary<string, object> options);
    Task<ObjectPath> BindShortcutsAsync(ObjectPath session, (string, IDictionary<string, object>)[] shortcuts, string parent, IDictionary<string, object> options);
    /// <summary>
    /// Activated and Deactivated carry the session path and the shortcut id, so a caller can track
    /// both press and release of a bound shortcut.
    /// </summary>
    Task<IDisposable> WatchActivatedAsync(Action<(ObjectPath session_handle, string shortcut_id, ulong timestamp, IDictionary<string, object> options)> handler, Action<Exception> onError);
    Task<IDisposable> WatchDeactivatedAsync(Action<(ObjectPath session_handle, string shortcut_id, ulong timestamp, IDictionary<string, object> options)> handler, Action<Exception> onError);
}
}
