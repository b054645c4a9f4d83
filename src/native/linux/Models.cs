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
    int InputVolumePercent = 100);
