/*
 * Polls SDL joysticks on one background thread and publishes their button and hat state for other
 * threads to read. A capture routine waits for a newly pressed key or controller input. Every
 * public entry point starts the thread lazily, and Choices waits for the first poll pass. The
 * thread rescans devices once a second, samples the open ones about every 10 ms, and replaces
 * Readings entries and _choices. Once Shutdown cancels Stop, Start never launches the thread
 * again, and the thread's finally block closes the handles and empties the shared state.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
namespace ZenlaTec.Native;

public static class InputDevices
{
    /// <summary>
    /// Latest state per controller Guid. Each poll stores a new Reading instead of changing arrays
    /// in place, so a reader holds a consistent snapshot.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Reading> Readings = new();
    /// <summary>
    /// Swapped whole by the poll thread with Volatile.Write; readers copy it.
    /// </summary>
    private static ControllerChoice[] _choices = [];
    private static readonly object Sync = new();
    private static readonly CancellationTokenSource Stop = new();
    /// <summary>
    /// Set after every poll pass and in finally, so Choices stops waiting even when SDL fails to
    /// load.
    /// </summary>
    private static readonly ManualResetEventSlim Started = new();
    /// <summary>
    /// Identity source for controllers that report no serial, valid only in this process.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N");
    private static Thread? _thread;

    private sealed record Reading(bool[] Buttons, int[] Hats, bool Available);
    private sealed record Slot(IntPtr Handle, ControllerChoice Choice);

    private static void Start()
    {
        lock (Sync)
        {
            // A thread that ended on an SDL error is started again on the next call, but never
            // after Shutdown.
            if (_thread?.IsAlive == true || Stop.IsCancellationRequested) return;
            _thread = new(Run) { IsBackground = true, Name = "SR-7 Linux controllers" };
            _thread.Start();
        }
    }

    public static ControllerChoice[] Choices()
    {
        Start();
        // Waits at most 2000 ms; on timeout it returns the list as published so far, which may be
        // empty.
        Started.Wait(2000);
        return Volatile.Read(ref _choices).ToArray();
    }

    public static bool Pressed(Guid id, int? button, int? hat, int? direction)
    {
        Start();
        // Unknown or unavailable ids count as not pressed.
        return Readings.TryGetValue(id, out var reading) && reading.Available &&
               InputBinding.Matches(reading.Buttons, reading.Hats, button, hat, direction);
    }

    public static bool Available(Guid id)
    {
        Start();
        return Readings.TryGetValue(id, out var reading) && reading.Available;
    }

    public static void Shutdown()
    {
        Stop.Cancel();
        // The bounded Join lets Shutdown return after 2 seconds even if the thread is still
        // running.
        _thread?.Join(2000);
    }

    /// <summary>
    /// Single bits 1, 2, 4 and 8 map to 0, 9000, 18000 and 27000, and two adjacent bits map to the
    /// value between them: 3 (1|2) gives 4500 and 9 (8|1) gives 31500. Zero or any other mask gives
    /// -1.
    /// </summary>
    internal static int HatAngle(byte mask) => mask switch
    {
        1 => 0, 3 => 4500, 2 => 9000, 6 => 13500, 4 => 18000, 12 => 22500, 8 => 27000, 9 => 31500, _ => -1
    };

    private static void Run()
    {
        var slots = new Dictionary<uint, Slot>();
        try
        {
            Sdl.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            Sdl.Ensure(0x200u);
            var nextTopology = 0L;

            while (!Stop.IsCancellationRequested)
            {
                // Device rescans are limited to one per second; sampling runs on every loop.
                if (Environment.TickCount64 >= nextTopology)
                {
                    nextTopology = Environment.TickCount64 + 1000;
                    var pointer = Sdl.SDL_GetJoysticks(out var count);
                    // At most 64 joysticks are tracked.
                    var ids = Sdl.Ids(pointer, count).Take(64).ToHashSet();

                    // Closes and forgets joysticks SDL no longer lists; ToArray stops slots from
                    // being changed while its keys are enumerated.
                    foreach (var id in slots.Keys.Where(id => !ids.Contains(id)).ToArray())
                    {
                        Sdl.SDL_CloseJoystick(slots[id].Handle);
                        Readings.TryRemove(slots[id].Choice.Id, out _);
                        slots.Remove(id);
                    }

                    foreach (var id in ids.Where(id => !slots.ContainsKey(id)))
                    {
                        var handle = Sdl.SDL_OpenJoystick(id);
                        // A joystick that fails to open stays out of slots, so the next rescan
                        // tries it again.
                        if (handle == IntPtr.Zero) continue;
                        var serial = Sdl.Text(Sdl.SDL_GetJoystickSerial(handle));
                        var cleanName = new string(Sdl.Text(Sdl.SDL_GetJoystickName(handle)).Where(c => !char.IsControl(c)).Take(120).ToArray());
                        // With a serial, vendor, product and serial give the same Guid on every
                        // run; without one, the Guid depends on this process and the SDL instance.
                        var identity = serial.Length == 0
                            ? $"{Session}:{id}"
                            : $"{Sdl.SDL_GetJoystickVendor(handle)}:{Sdl.SDL_GetJoystickProduct(handle)}:{serial}";
                        // The first 16 bytes of the SHA-256 become the Guid.
                        var guid = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(identity)).AsSpan(0, 16));
                        slots[id] = new(handle, new(guid, cleanName,
                            Math.Clamp(Sdl.SDL_GetNumJoystickButtons(handle), 0, 128),
                            Math.Clamp(Sdl.SDL_GetNumJoystickHats(handle), 0, 4), false));
                    }
                }

                Sdl.SDL_UpdateJoysticks();
                // Two devices with equal vendor, product and serial share a Guid; both are then
                // reported unavailable with empty state, so neither hides the other.
                var duplicate = slots.Values.GroupBy(s => s.Choice.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
                foreach (var slot in slots.Values)
                {
                    var active = !duplicate.Contains(slot.Choice.Id) && Sdl.SDL_JoystickConnected(slot.Handle);
                    // New arrays on every pass: an inactive device reports all buttons released
                    // and every hat -1.
                    var buttons = new bool[slot.Choice.Buttons];
                    var hats = Enumerable.Repeat(-1, slot.Choice.Hats).ToArray();
                    if (active)
                    {
                        for (var i = 0; i < buttons.Length; i++) buttons[i] = Sdl.SDL_GetJoystickButton(slot.Handle, i);
                        for (var h = 0; h < hats.Length; h++) hats[h] = HatAngle(Sdl.SDL_GetJoystickHat(slot.Handle, h));
                    }
                    Readings[slot.Choice.Id] = new(buttons, hats, active);
                }
                // DistinctBy keeps one entry per shared Guid, and the list is sorted by name.
                Volatile.Write(ref _choices, slots.Values.Select(s => s.Choice with { Available = Readings.TryGetValue(s.Choice.Id, out var r) && r.Available })
                    .DistinctBy(c => c.Id).OrderBy(c => c.Name).ToArray());
                Started.Set();
                // Sleeps 10 ms, or returns at once when Stop is cancelled.
                Stop.Token.WaitHandle.WaitOne(10);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException) { }
        finally
        {
            // Runs however the loop ends, so after a failure every query reports unavailable and
            // Choices returns an empty list.
            foreach (var slot in slots.Values) Sdl.SDL_CloseJoystick(slot.Handle);
            Readings.Clear();
            Volatile.Write(ref _choices, []);
            Started.Set();
        }
    }

    /// <summary>
    /// Builds a snapshot of every input held right now, keyed so one physical input gets the same
    /// key on every call. It covers keyboard codes 1 to 254 and each held button and hat direction
    /// of available controllers. Keys that fail Validate are skipped.
    /// </summary>
    private static Dictionary<string, InputBinding> Held()
    {
        var result = new Dictionary<string, InputBinding>();
        for (var key = 1; key < 255; key++)
        {
            // These codes are never captured as keys on their own; three of them are read below as
            // the binding's three modifier flags.
            if (key is 0x03 or 0x07 or 0x10 or 0x11 or 0x12 or 0x1B or 0x5B or 0x5C or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5) continue;
            if (!InputBinding.Down(key)) continue;
            var binding = new InputBinding(key, InputBinding.Down(0x11), InputBinding.Down(0x12), InputBinding.Down(0x10),
                null, null, null, null, null, null);
            try
            {
                binding.Validate();
                result["key:" + key] = binding;
            }
            catch (ArgumentException) { }
        }
        foreach (var choice in Volatile.Read(ref _choices))
        {
            if (!Readings.TryGetValue(choice.Id, out var reading) || !reading.Available) continue;
            // Buttons are numbered from 1, while hat indexes and the eight directions start at 0.
            for (var button = 1; button <= choice.Buttons; button++)
                if (InputBinding.Matches(reading.Buttons, reading.Hats, button, null, null))
                    result[$"{choice.Id}:b:{button}"] = new(0, false, false, false, null, button, choice.Id, null, null, choice.Name);
            for (var hatIndex = 0; hatIndex < choice.Hats; hatIndex++)
                for (var direction = 0; direction < 8; direction++)
                    if (InputBinding.Matches(reading.Buttons, reading.Hats, null, hatIndex, direction))
                        result[$"{choice.Id}:h:{hatIndex}:{direction}"] = new(0, false, false, false, null, null, choice.Id, hatIndex, direction, choice.Name);
        }
        return result;
    }

    public static async Task<InputBinding?> CaptureAsync(CancellationToken cancellation)
    {
        // Starts the poll thread and waits for its first pass, so controller state exists before
        // the baseline is taken.
        Choices();
        // Inputs already held when capture begins form the baseline and are ignored.
        var previous = Held();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Ends after 6 seconds or when the caller's token cancels; either way the catch below
        // swallows the cancellation and null is returned.
        timeout.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
            while (await timer.WaitForNextTickAsync(timeout.Token))
            {
                if (InputBinding.Down(0x1B)) return null;
                var current = Held();
                // The first key in current that is absent from previous is a new press.
                var candidate = current.FirstOrDefault(pair => !previous.ContainsKey(pair.Key)).Value;
                if (candidate is not null) return candidate;
                // The baseline moves forward each tick, so an input released and pressed again
                // counts as new.
                previous = current;
            }
        }
        catch (OperationCanceledException) { }
        return null;
    }
}
