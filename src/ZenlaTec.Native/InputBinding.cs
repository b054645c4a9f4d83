/*
 * Describes one hotkey as a keyboard key with Ctrl/Alt/Shift, a numbered joystick button, or a
 * button or hat direction on a controller identified by a Guid. Validate enforces which field
 * combinations each form allows. Pressed and Available send Guid bindings to InputDevices and
 * other bindings to LinuxKeyboard, returning false when Joystick is set.
 */
using System.Linq;
using System.Runtime.InteropServices;
namespace ZenlaTec.Native;

public sealed record InputBinding(
    int VirtualKey = 0x20,
    bool Control = true,
    bool Alt = true,
    bool Shift = false,
    int? Joystick = null,
    int? Button = null,
    Guid? DeviceId = null,
    int? Hat = null,
    int? Direction = null,
    string? DeviceName = null)
{
    public void Validate()
    {
        if (DeviceName?.Length > 120 || DeviceName?.Any(char.IsControl) == true) throw new ArgumentException("Choose a valid controller.");
        // A Guid binding needs exactly one of Button (1–128) or a Hat (0–3) paired with a
        // Direction (0–7), and no Joystick.
        if (DeviceId is { } device)
        {
            if (device == Guid.Empty || Joystick is not null || (Button is null) == (Hat is null) || Button is < 1 or > 128 || Hat is < 0 or > 3 || Direction is < 0 or > 7 || (Hat is null) != (Direction is null)) throw new ArgumentException("Choose a controller button or hat direction.");
            return;
        }
        // Otherwise Joystick and Button come as a pair, and a VirtualKey of 0 needs a joystick.
        if (Hat is not null || Direction is not null || VirtualKey is < 0 or > 254 || Joystick is < 0 or > 15 || Button is < 1 or > 32 || (Joystick is null) != (Button is null) || (VirtualKey == 0 && Joystick is null)) throw new ArgumentException("Choose a keyboard, mouse or controller button.");
        if (Joystick is null && VirtualKey is 0x49 or 0x4F && Control && Alt) throw new ArgumentException("Ctrl + Alt + I and Ctrl + Alt + O are reserved for overlays.");
    }
    public bool Pressed(bool exactModifiers = false) => DeviceId is { } device ? InputDevices.Pressed(device, Button, Hat, Direction) : Joystick is null && LinuxKeyboard.Pressed(this, exactModifiers);
    public bool Available() => DeviceId is { } device ? InputDevices.Available(device) : Joystick is null && LinuxKeyboard.BindingAvailable(this);
    /// <summary>
    /// Hat values are hundredths of a degree shifted by half a sector: 35000 gives 37250 % 36000 /
    /// 4500 = 0, and 9000 gives 2; values with all low 16 bits set match no direction.
    /// </summary>
    public static bool Matches(bool[] buttons, int[] hats, int? button, int? hat, int? direction) => button is { } number ? number is >= 1 && number <= buttons.Length && buttons[number - 1] : hat is { } position && direction is { } pointing && position >= 0 && position < hats.Length && pointing is >= 0 and <= 7 && (hats[position] & 0xFFFF) != 0xFFFF && (uint)hats[position] < 36000 && (hats[position] + 2250) % 36000 / 4500 == pointing;
    internal static bool Down(int key) => LinuxKeyboard.Down(key);
}
public sealed record ControllerChoice(Guid Id, string Name, int Buttons, int Hats, bool Available);
