/*
 * Turns one poll of input bindings into a transmit and net decision. It keeps press state between
 * calls so that actions fire on press edges. Radio controls are walked first, then the primary
 * push-to-talk. Two active talk sources latch Conflicted until all of them are released.
 */
namespace ZenlaTec.Native;

using ZenlaTec.Core;

public sealed class ControlRouter {
  /// <summary>
  /// Holds the last seen state for each control Id. A missing entry reads as held, so a binding
  /// that is already down when first seen must be released before it can fire.
  /// </summary>
  private readonly Dictionary<Guid, bool> _held = new();
  private long _lastPoll;
  private bool _primaryNeedsRelease = true;
  public bool Conflicted { get; private set; }

  public void Reset() { _held.Clear(); _lastPoll = 0; Conflicted = false; _primaryNeedsRelease = true; }

  public ControlDecision Update(AudioSettings settings, NetGrant[] nets, Guid? current,
                                bool transmitting, bool manual, bool blocked, long now,
                                Func<InputBinding, bool, bool> read,
                                Func<InputBinding, bool>? available = null) {
    // ── Time-bounded reset: if too long passed since last poll (debugger pause, GC, OS
    //    hiccup), treat all held bindings as released. Prevents stuck-key after glitch.
    if (blocked || (_lastPoll != 0 && now - _lastPoll > 250)) {
      _held.Clear(); Conflicted = false; _primaryNeedsRelease = true;
    }
    _lastPoll = now;

    bool muted = false, deafened = false, changedNet = false;
    var eligible = nets.Where(n => n.CanTransmit && n.Scope != "emergency")
                     .Select(n => n.Id).ToArray();
    var activeNets = new List<Guid>();
    int activeCount = 0;

    foreach (var control in settings.Controls ?? Array.Empty<RadioControl>()) {
      var supported = available?.Invoke(control.Binding) ?? true;
      if (!supported) {
        _held.Remove(control.Id);
        continue;
      }
      var held = read(control.Binding, !control.IsPtt);
      var wasHeld = _held.GetValueOrDefault(control.Id, true);
      if (!held) _held[control.Id] = false;
      if (blocked) continue;
      // Controls for nets that can't transmit or are emergency-scoped are skipped, but only after
      // their release has been recorded.
      if (control.NetId is { } netId && !eligible.Contains(netId)) continue;
      if (control.IsPtt && held) { activeCount++; }
      if (control.IsPtt) {
        // PTT entries are never stored as true. After one release, a held PTT key therefore adds
        // its net on every poll, not only on the press.
        if (held && !wasHeld) activeNets.Add(control.NetId!.Value);
      } else {
        _held[control.Id] = held;
        if (held && !wasHeld) {
          if (control.Action == "mute") muted = !muted;
          else if (control.Action == "deafen") deafened = !deafened;
          else if (eligible.Length > 0) {
            // For example, with three eligible nets and current at index 2, next gives (2+1+3)%3 =
            // 0 and previous gives (2+2+3)%3 = 1. An unknown current gives index -1, so next picks
            // 0.
            var index = Array.IndexOf(eligible, current ?? Guid.Empty);
            current = control.Action == "select-net" ? control.NetId
              : eligible[(index + (control.Action == "previous-net" ? eligible.Length - 1 : 1) + eligible.Length) % eligible.Length];
            changedNet = true;
          }
        }
      }
    }

    var primary = settings.Binding ?? new InputBinding(32, true, true, false, null, null, null, null, null, null);
    var primaryHeld = read(primary, false);
    var primarySupported = available?.Invoke(primary) ?? true;
    // ── Release latch: PrimaryPttEnabled may have just been toggled ON while the physical
    //    key is still held. Don't treat that as a fresh press; require a release first.
    if (!primarySupported) _primaryNeedsRelease = true;
    else if (!primaryHeld) _primaryNeedsRelease = false;
    var presentedPrimary = settings.PrimaryPttEnabled && !_primaryNeedsRelease;
    var primaryActive = (presentedPrimary && primaryHeld) || manual;
    if (primaryActive) activeCount++;
    // Conflicted sets as soon as two sources are active but clears only when none are, so
    // releasing one of two keys still keeps transmission off.
    if (activeCount > 1) Conflicted = true;
    else if (activeCount == 0) Conflicted = false;
    if (blocked || Conflicted)
      return new ControlDecision(false, current, true, muted, deafened);
    // A single held net PTT retunes to its own net. This counts as a net change only while already
    // transmitting.
    if (activeNets.Count == 1 && !primaryActive && activeNets[0] != current) {
      current = activeNets[0];
      changedNet |= transmitting;
    }
    return new ControlDecision(primaryActive || activeNets.Count == 1, current,
                               changedNet || muted || deafened, muted, deafened);
  }
}
