/*
 * Answers global keyboard and mouse push-to-talk queries on Linux by one of two paths, chosen on
 * each call by IsWayland. Under X11 it opens a single display connection on first use, guarded by
 * Sync. Each time Pressed or Down is asked, it polls the live keymap or pointer state, turning
 * virtual-key numbers into X keysyms. Under Wayland it hands the query to a WaylandShortcuts
 * portal, which ConfigureAsync rebuilds whenever the set of keyboard bindings changes. Shutdown
 * tears down both paths and lets the display be reopened later.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;
using ZenlaTec.Audio;
using ZenlaTec.Core;
using Tmds.DBus;

namespace ZenlaTec.Native;

internal static class LinuxKeyboard
{
    /// <summary>
    /// Guards _display and _opened; every X11 call in this class runs while this lock is held.
    /// </summary>
    static readonly object Sync = new();
    static IntPtr _display;
    /// <summary>
    /// Set on the first open attempt, so a failed XOpenDisplay is not retried on every poll;
    /// Shutdown clears it.
    /// </summary>
    static bool _opened;
    static WaylandShortcuts? _portal;
    /// <summary>
    /// Serialises ConfigureAsync so two concurrent reconfigurations cannot each dispose and replace
    /// _portal.
    /// </summary>
    static readonly SemaphoreSlim ConfigureLock = new(1);
    /// <summary>
    /// Sorted, de-duplicated key list of the bindings the current portal was built for;
    /// ConfigureAsync compares against it to skip a redundant rebind.
    /// </summary>
    static string? _signature;

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] static extern int XQueryKeymap(IntPtr display, [Out] byte[] keys);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, nuint symbol);
    [DllImport("libX11.so.6")] static extern nuint XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] static extern int XQueryPointer(IntPtr display, nuint window, out nuint root, out nuint child, out int rootX, out int rootY, out int x, out int y, out uint mask);

    [DllImport("libX11.so.6")] static extern int XFree(IntPtr pointer);
    /// <summary>
    /// These XInput2 entry points are used only for pointer buttons that the core pointer mask
    /// cannot report.
    /// </summary>
    [DllImport("libXi.so.6")] static extern int XIGetClientPointer(IntPtr display, nuint window, out int device);
    [DllImport("libXi.so.6")] static extern int XIQueryPointer(IntPtr display, int device, nuint window,
        out nuint root, out nuint child, out double rootX, out double rootY, out double x, out double y,
        out ButtonState buttons, out ModifierState modifiers, out ModifierState group);

    /// <summary>
    /// Builds a fresh snapshot on every read; ExtraMouseButtons lists the virtual-key numbers that
    /// Read maps to pointer buttons, offered only under X11.
    /// </summary>
    internal static object Status => new
    {
        Kind = IsWayland ? "wayland-portal" : "x11",
        Available,
        Pending = IsWayland && _portal?.Pending == true,
        Message = IsWayland
            ? _portal?.Message ?? "Configure and approve radio shortcuts to enable global keyboard push-to-talk."
            : Available ? "Global X11 keyboard controls are ready." : "Your X11 display is unavailable.",
        ExtraMouseButtons = IsWayland ? Array.Empty<int>() : [1, 2, 4, 5, 6],
    };

    internal static async Task ConfigureAsync(AudioSettings settings, CancellationToken ct, bool retry = false)
    {
        if (!IsWayland) return;
        // Only keyboard bindings reach the portal: entries with a DeviceId or Joystick are
        // dropped, and the primary binding is included only when enabled, falling back to a new
        // InputBinding when it is null.
        var bindings = (settings.PrimaryPttEnabled ? new InputBinding[] { settings.Binding ?? new() } : [])
            .Concat((settings.Controls ?? []).Select(c => c.Binding))
            .Where(b => b.DeviceId is null && b.Joystick is null);
        // Ordering after Distinct means the same set of keys gives the same signature whatever
        // order the bindings arrive in.
        var signature = string.Join('|', bindings.Select(WaylandShortcuts.Key).Distinct().Order());
        // A cancellation while waiting for the lock is swallowed and leaves the current portal in
        // place.
        try { await ConfigureLock.WaitAsync(ct); }
        catch (OperationCanceledException) { return; }
        try
        {
            // Unless retry is forced, an unchanged signature with a live portal means there is
            // nothing to do.
            if (!retry && _signature == signature && _portal is not null) return;
            // The old portal is disposed before the new one is created and bound.
            _portal?.Dispose();
            _portal = null;
            _signature = signature;
            _portal = new();
            await _portal.BindAsync(settings, ct);
        }
        finally { ConfigureLock.Release(); }
    }

    /// <summary>
    /// Either a WAYLAND_DISPLAY value or an XDG_SESSION_TYPE of wayland selects the portal path,
    /// even if an X server is also reachable.
    /// </summary>
    internal static bool IsWayland => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) || Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland";
    /// <summary>
    /// Reading this property under X11 opens the display on first use.
    /// </summary>
    internal static bool Available { get { if (IsWayland) return _portal?.Active == true; lock (Sync) return Open(); } }

    /// <summary>
    /// Under X11, the mouse-button and modifier virtual keys are accepted whenever the display is
    /// open; any other key needs a nonzero keysym from KeySym.
    /// </summary>
    internal static bool BindingAvailable(InputBinding binding) =>
        IsWayland ? _portal?.Available(binding) == true
        : Available && (binding.VirtualKey is 1 or 2 or 4 or >= 5 and <= 6 or >= 16 and <= 18 || KeySym(binding.VirtualKey) != 0);

    static bool Open()
    {
        // Returns false without touching libX11 on non-Linux systems or in Wayland sessions.
        if (!OperatingSystem.IsLinux() || IsWayland) return false;
        if (!_opened)
        {
            _opened = true;
            // A missing libX11 leaves _display at zero, so later calls return false until Shutdown
            // resets _opened.
            try { _display = XOpenDisplay(IntPtr.Zero); }
            catch (DllNotFoundException) { }
        }
        return _display != IntPtr.Zero;
    }

    internal static bool Pressed(InputBinding binding, bool exact)
    {
        if (IsWayland) return _portal?.Pressed(binding) == true;
        lock (Sync)
        {
            if (!Open()) return false;
            // XQueryKeymap fills 32 bytes, one bit for each of 256 keycodes.
            var keys = new byte[32];
            bool down(int vk) => Read(vk, keys);
            if (XQueryKeymap(_display, keys) == 0) return false;
            // Exact mode requires each modifier's state to match the binding. Otherwise only the
            // modifiers the binding asks for must be held, so Ctrl+A still fires while Shift is
            // also down.
            return down(binding.VirtualKey) && (exact
                ? binding.Control == down(17) && binding.Alt == down(18) && binding.Shift == down(16)
                : (!binding.Control || down(17)) && (!binding.Alt || down(18)) && (!binding.Shift || down(16)));
        }
    }

    /// <summary>
    /// Checks a single key or button with no modifier logic, reading the same kind of keymap
    /// snapshot as Pressed.
    /// </summary>
    internal static bool Down(int vk) { lock (Sync) { if (!Open()) return false; var keys = new byte[32]; return XQueryKeymap(_display, keys) != 0 && Read(vk, keys); } }

    static bool Read(int vk, byte[] keys)
    {
        if (vk is 1 or 2 or 4 or >= 5 and <= 6)
        {
            // Maps virtual keys to X pointer buttons: 1 to 1, 2 to 3, 4 to 2, 5 to 8 and 6 to 9.
            var button = vk switch { 1 => 1, 2 => 3, 4 => 2, 5 => 8, _ => 9 };
            var root = XDefaultRootWindow(_display);
            // Buttons 8 and 9 have no bit in the core pointer mask, so their state comes from the
            // client pointer's XInput2 button mask.
            if (button > 5)
            {
                ButtonState buttons = default;
                try
                {
                    if (XIGetClientPointer(_display, 0, out var device) == 0) return false;
                    if (XIQueryPointer(_display, device, root, out _, out _, out _, out _, out _, out _, out buttons, out _, out _) == 0) return false;
                    // The mask holds one bit per button, so button 8 is byte 1, bit 0; the length
                    // check keeps the read inside the returned buffer, and the finally block frees
                    // the Xlib-allocated mask on every exit path.
                    return buttons.Mask != IntPtr.Zero && buttons.Length > button / 8 && ((Marshal.ReadByte(buttons.Mask, button / 8) & (1 << button % 8)) != 0);
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
                finally { if (buttons.Mask != IntPtr.Zero) XFree(buttons.Mask); }
            }
            // Core button states start at bit 8 of the mask, so button b is bit 7+b; for example,
            // vk 2 maps to button 3 and tests bit 10.
            return XQueryPointer(_display, root, out _, out _, out _, out _, out _, out _, out var mask) != 0 && (mask & (1u << (7 + button))) != 0;
        }
        if (vk is 16 or 17 or 18)
        {
            // Each modifier checks its keysym and the keysym after it, so pressing either key of
            // the pair counts as held.
            var symbol = (uint)(vk == 17 ? 0xFFE3 : vk == 16 ? 0xFFE1 : 0xFFE9);
            return Symbol(symbol, keys) || Symbol(symbol + 1, keys);
        }
        return Symbol(KeySym(vk), keys);
    }

    static bool Symbol(uint symbol, byte[] keys)
    {
        // Zero means KeySym had no mapping, so the key is reported as up.
        if (symbol == 0) return false;
        var code = XKeysymToKeycode(_display, symbol);
        // A keycode of zero means no physical key produces the keysym; otherwise the keycode
        // indexes the keymap bitfield, so keycode 38 is byte 4, bit 6.
        return code != 0 && (keys[code / 8] & (1 << code % 8)) != 0;
    }

    /// <summary>
    /// Maps virtual-key numbers to X keysyms and returns 0 for anything unmapped. Letters become
    /// lowercase ASCII keysyms (65 gives 97), and the function-key and numpad ranges are offset
    /// linearly, so 113 gives 0xffbf.
    /// </summary>
    internal static uint KeySym(int vk) => vk switch
    {
        >= 48 and <= 57 => (uint)vk,
        >= 65 and <= 90 => (uint)(vk + 32),
        8 => 0xff08,
        9 => 0xff09,
        13 => 0xff0d,
        19 => 0xff13,
        20 => 0xffe5,
        27 => 0xff1b,
        32 => 0x20,
        33 => 0xff55,
        34 => 0xff56,
        35 => 0xff57,
        36 => 0xff50,
        37 => 0xff51,
        38 => 0xff52,
        39 => 0xff53,
        40 => 0xff54,
        45 => 0xff63,
        46 => 0xffff,
        >= 112 and <= 135 => (uint)(0xffbe + vk - 112),
        >= 96 and <= 105 => (uint)(0xffb0 + vk - 96),
        186 => 0x3b,
        187 => 0x3d,
        188 => 0x2c,
        189 => 0x2d,
        190 => 0x2e,
        191 => 0x2f,
        192 => 0x60,
        219 => 0x5b,
        220 => 0x5c,
        221 => 0x5d,
        222 => 0x27,
        _ => 0
    };

    /// <summary>
    /// Clears the signature so the next ConfigureAsync builds a new portal, and resets _opened so
    /// the display can be reopened.
    /// </summary>
    internal static void Shutdown()
    {
        _portal?.Dispose();
        _portal = null;
        _signature = null;
        lock (Sync) { if (_display != IntPtr.Zero) XCloseDisplay(_display); _display = IntPtr.Zero; _opened = false; }
    }

    /// <summary>
    /// The field order follows the native XInput2 structures that XIQueryPointer fills, so it must
    /// not change.
    /// </summary>
    struct ButtonState { public int Length; public IntPtr Mask; }
    struct ModifierState { public int Base, Latched, Locked, Effective; }
}
