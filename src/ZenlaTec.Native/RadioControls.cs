/*
 * Checks radio controls and audio settings, throwing ArgumentException with a user-facing message
 * on the first problem found. Conflicts decides whether two bindings would be triggered by the
 * same input. Settings validation applies it to the primary push-to-talk and to every pair of
 * controls.
 */
namespace ZenlaTec.Native;

using ZenlaTec.Audio;
using ZenlaTec.Core;

public sealed record RadioControl(Guid Id, string Action, InputBinding Binding, Guid? NetId = null) {
  public void Validate() {
    if (Id == Guid.Empty || Binding is null
      || Action is not ("ptt-net" or "select-net" or "next-net" or "previous-net" or "mute" or "deafen")
      || ((Action is "ptt-net" or "select-net") == (NetId is null || NetId == Guid.Empty)))
      throw new ArgumentException("Choose a valid radio control.");
    Binding.Validate();
  }
  [System.Text.Json.Serialization.JsonIgnore] public bool IsPtt => Action == "ptt-net";
}

public static class RadioControls {
  public static bool Conflicts(InputBinding first, InputBinding second, bool ptt) {
    if (first.DeviceId != second.DeviceId
      || first.Joystick != second.Joystick) return false;
    // Device and joystick already match at this point. A bound device or joystick means comparing
    // button, hat and direction; otherwise it is a keyboard binding.
    if (first.DeviceId is not null || first.Joystick is not null)
      return first.Button == second.Button && first.Hat == second.Hat && first.Direction == second.Direction;
    return first.VirtualKey == second.VirtualKey
      && (ptt || first.Control == second.Control && first.Alt == second.Alt && first.Shift == second.Shift);
  }

  public static void Validate(AudioSettings settings) {
    var primary = settings.Binding ?? new InputBinding(32, true, true, false, null, null, null, null, null, null);
    primary.Validate();
    (settings.Processing ?? new RadioProcessing(true, "auto", 0.65f, 0f, 0f)).Validate();
    (settings.Cues ?? new RadioCueSettings(true, true, "relay", 0.35f)).Validate();
    var controls = settings.Controls ?? Array.Empty<RadioControl>();
    if (settings.InputDevice?.Length > 1024 || settings.OutputDevice?.Length > 1024)
      throw new ArgumentException("Choose a valid audio device.");
    if (settings.InputVolumePercent is < 0 or > 400)
      throw new ArgumentException("Choose an input volume between 0% and 400%.");
    // The null check runs before Id is read, and || stops at the first failure, so a null entry is
    // never dereferenced here.
    if (controls.Length > 24 || controls.Any(c=>c is null) || controls.Select(c=>c.Id).Distinct().Count() != controls.Length)
      throw new ArgumentException("Use up to 24 distinct radio bindings.");
    foreach (var control in controls) { if (control is null) throw new ArgumentException("Choose a valid radio control."); control.Validate(); }
    for (var i = 0; i < controls.Length; i++) {
      if (settings.PrimaryPttEnabled && Conflicts(primary, controls[i].Binding, true))
        throw new ArgumentException("A radio binding conflicts with push-to-talk.");
      // Comparing each control only with earlier entries checks every pair once.
      for (var j = 0; j < i; j++)
        if (Conflicts(controls[i].Binding, controls[j].Binding, controls[i].IsPtt || controls[j].IsPtt))
          throw new ArgumentException("Two radio actions use the same input.");
    }
  }
}
