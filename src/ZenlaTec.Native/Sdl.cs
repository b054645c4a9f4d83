/*
 * Loads SDL3 from the application's base directory through a resolver registered in the static
 * constructor, and exposes source-generated bindings for audio devices and streams and for
 * joysticks. Subsystem startup is tracked under a lock as a bit mask of initialized flags, so each
 * subsystem is started at most once until Shutdown clears the mask. Bootstrap must run first: it
 * records the calling thread, which Ensure then requires for any subsystem not yet started, and it
 * tries two subsystems while ignoring failures. Device and joystick lists returned by SDL are
 * copied and freed through Ids.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZenlaTec.Native;

internal static partial class Sdl
{
    /// <summary>
    /// Resolve matches this name, and every import below uses it.
    /// </summary>
    internal const string Library = "SDL3";
    private static readonly object Sync = new();
    /// <summary>
    /// Bit mask of subsystem flags that SDL_InitSubSystem accepted; read and written only under
    /// Sync.
    /// </summary>
    private static uint _initialized;
    /// <summary>
    /// Managed thread id stored by Bootstrap; Ensure compares against it.
    /// </summary>
    private static int _mainThread;

    /// <summary>
    /// An explicit static constructor runs before any member of this class is used, so the resolver
    /// is registered before the first native call goes through it.
    /// </summary>
    static Sdl() { NativeLibrary.SetDllImportResolver(typeof(Sdl).Assembly, Resolve); }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? search)
    {
        // Returning IntPtr.Zero makes the runtime fall back to its default probing for any other
        // library name.
        if (name is not Library)
            return IntPtr.Zero;
        // NativeLibrary.Load throws if the file is missing from the base directory.
        return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libSDL3.so.0"));
    }

    internal static void Ensure(uint flags)
    {
        lock (Sync)
        {
            // Only flags not yet initialized are requested; for example, flags 0b11 with
            // _initialized 0b01 gives needed 0b10.
            var needed = flags & ~_initialized;
            if (needed == 0)
                return;
            // The thread check runs only when something new must start, so subsystems that are
            // already up can be ensured from any thread.
            if (Environment.CurrentManagedThreadId != _mainThread)
                throw new InvalidOperationException("Linux audio or controller initialization failed.");
            if (!SDL_InitSubSystem(needed))
                throw new InvalidOperationException("Linux audio or controller service is unavailable.");
            // Bits are recorded only after success, so a failed subsystem is attempted again on
            // the next call.
            _initialized |= needed;
        }
    }

    internal static void Bootstrap()
    {
        // Must run before any Ensure that starts a subsystem, because Ensure rejects other
        // threads.
        _mainThread = Environment.CurrentManagedThreadId;
        // The hint is set before the initializations below, so it is already in place when they
        // start.
        SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        // Each flag is started on its own, so one unavailable subsystem does not block the other;
        // failures are swallowed and a later Ensure can retry.
        foreach (uint flag in new uint[] { 16, 512 })
        {
            try
            {
                Ensure(flag);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    internal static void Shutdown()
    {
        lock (Sync)
        {
            // SDL_Quit is skipped when nothing was started; clearing the mask lets Ensure
            // initialize again afterwards.
            if (_initialized != 0)
                SDL_Quit();
            _initialized = 0;
        }
    }

    /// <summary>
    /// A null pointer yields an empty string.
    /// </summary>
    internal static string Text(IntPtr value) =>
        Marshal.PtrToStringUTF8(value) ?? "";

    /// <summary>
    /// Copies count 32-bit ids out of an SDL-allocated array and always frees that array in the
    /// finally block, even when validation throws. A count outside 0..1024, or a nonzero count with
    /// a null pointer, is rejected; a count of 0 returns an empty array. The pointer must not be
    /// used after this call.
    /// </summary>
    internal static uint[] Ids(IntPtr pointer, int count)
    {
        try
        {
            if (count < 0 || count > 1024 || count != 0 && pointer == IntPtr.Zero)
                throw new InvalidOperationException();
            var values = new uint[count];
            for (var i = 0; i < count; i++)
                values[i] = unchecked((uint)Marshal.ReadInt32(pointer, i * 4));
            return values;
        }
        finally
        {
            if (pointer != IntPtr.Zero)
                SDL_free(pointer);
        }
    }

    /// <summary>
    /// Field order must match SDL's native audio spec, since the struct is passed by reference to
    /// SDL_OpenAudioDeviceStream.
    /// </summary>
    internal struct AudioSpec
    {
        public uint Format;
        public int Channels;
        public int Frequency;
    }

    /// <summary>
    /// I1 marshals SDL's one-byte C bool result.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "SDL_InitSubSystem")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_InitSubSystem(uint flags);

    [LibraryImport(Library, EntryPoint = "SDL_free")]
    internal static partial void SDL_free(IntPtr data);

    [LibraryImport(Library, EntryPoint = "SDL_Quit")]
    internal static partial void SDL_Quit();

    [LibraryImport(Library, EntryPoint = "SDL_GetAudioPlaybackDevices")]
    internal static partial IntPtr SDL_GetAudioPlaybackDevices(out int count);

    [LibraryImport(Library, EntryPoint = "SDL_GetAudioRecordingDevices")]
    internal static partial IntPtr SDL_GetAudioRecordingDevices(out int count);

    [LibraryImport(Library, EntryPoint = "SDL_GetAudioDeviceName")]
    internal static partial IntPtr SDL_GetAudioDeviceName(uint id);

    [LibraryImport(Library, EntryPoint = "SDL_OpenAudioDeviceStream")]
    internal static partial IntPtr SDL_OpenAudioDeviceStream(
        uint id, in AudioSpec spec, IntPtr callback, IntPtr userdata);

    [LibraryImport(Library, EntryPoint = "SDL_ResumeAudioStreamDevice")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_ResumeAudioStreamDevice(IntPtr stream);

    [LibraryImport(Library, EntryPoint = "SDL_DestroyAudioStream")]
    internal static partial void SDL_DestroyAudioStream(IntPtr stream);

    /// <summary>
    /// SDL counts length in bytes, not in floats.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "SDL_PutAudioStreamData")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static unsafe partial bool SDL_PutAudioStreamData(
        IntPtr stream, float* data, int length);

    [LibraryImport(Library, EntryPoint = "SDL_GetAudioStreamData")]
    internal static unsafe partial int SDL_GetAudioStreamData(
        IntPtr stream, float* data, int length);

    [LibraryImport(Library, EntryPoint = "SDL_GetAudioStreamAvailable")]
    internal static partial int SDL_GetAudioStreamAvailable(IntPtr stream);

    [LibraryImport(Library, EntryPoint = "SDL_GetAudioStreamQueued")]
    internal static partial int SDL_GetAudioStreamQueued(IntPtr stream);

    [LibraryImport(Library, EntryPoint = "SDL_ClearAudioStream")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_ClearAudioStream(IntPtr stream);

    [LibraryImport(Library, EntryPoint = "SDL_SetHint", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_SetHint(string name, string value);

    /// <summary>
    /// The returned array is SDL-allocated; pass it with its count to Ids, which frees it.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "SDL_GetJoysticks")]
    internal static partial IntPtr SDL_GetJoysticks(out int count);

    [LibraryImport(Library, EntryPoint = "SDL_OpenJoystick")]
    internal static partial IntPtr SDL_OpenJoystick(uint id);

    [LibraryImport(Library, EntryPoint = "SDL_CloseJoystick")]
    internal static partial void SDL_CloseJoystick(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_UpdateJoysticks")]
    internal static partial void SDL_UpdateJoysticks();

    [LibraryImport(Library, EntryPoint = "SDL_GetJoystickName")]
    internal static partial IntPtr SDL_GetJoystickName(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_GetJoystickSerial")]
    internal static partial IntPtr SDL_GetJoystickSerial(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_GetJoystickVendor")]
    internal static partial ushort SDL_GetJoystickVendor(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_GetJoystickProduct")]
    internal static partial ushort SDL_GetJoystickProduct(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_GetNumJoystickButtons")]
    internal static partial int SDL_GetNumJoystickButtons(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_GetNumJoystickHats")]
    internal static partial int SDL_GetNumJoystickHats(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_JoystickConnected")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_JoystickConnected(IntPtr joystick);

    [LibraryImport(Library, EntryPoint = "SDL_GetJoystickButton")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static partial bool SDL_GetJoystickButton(IntPtr joystick, int button);

    [LibraryImport(Library, EntryPoint = "SDL_GetJoystickHat")]
    internal static partial byte SDL_GetJoystickHat(IntPtr joystick, int hat);
}
