namespace ZenlaTec.Native;

/// <summary>An audio device that the user can choose.</summary>
public sealed record DeviceChoice(string Id, string Name, string Flow);

/// <summary>
/// Persisted audio side of the user's configuration: the devices and the full <see cref="InputBinding"/>.
/// </summary>
public sealed record AudioSettings(
    string? InputDevice = null,
    string? OutputDevice = null,
    InputBinding? Binding = null,
    Audio.RadioProcessing? Processing = null,
    Audio.RadioCueSettings? Cues = null,
    RadioControl[]? Controls = null,
    bool PrimaryPttEnabled = true,
    bool PowerSounds = true,
    int InputVolumePercent = 100)
{
    /// <summary>The keyboard bindings the desktop's shortcuts serve: push-to-talk when enabled, then the radio controls.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public RadioControl[] RadioControls =>
        (PrimaryPttEnabled ? [new RadioControl(Guid.Empty, "push-to-talk", Binding ?? new())] : Array.Empty<RadioControl>())
        .Concat(Controls ?? []).Where(c => c.Binding.DeviceId is null && c.Binding.Joystick is null).ToArray();
}
