/*
 * Immutable value holding a press state, an optional net id and three toggle flags.
 */
using ZenlaTec.Core;

namespace ZenlaTec.Native;

public sealed record ControlDecision(
    bool Pressed, Guid? NetId, bool ResetGate, bool ToggleMute, bool ToggleDeafen);
