/*
 * Snapshot record of engine state: connection and session, granted nets, peers, transmit and mute
 * flags, levels and per-net audio; the trailing parameters have defaults, so callers may omit
 * them.
 */
using System; using System.Collections.Generic; using ZenlaTec.Audio; using ZenlaTec.Core;
namespace ZenlaTec.Native;
public sealed record EngineState(bool Connected,string Transport,Guid SessionId,long ExpiresAt,NetGrant[] Nets,PeerPresence[] Peers,Guid? TransmitNetId,bool Transmitting,bool Muted,bool Deafened,float InputPeak,float OutputPeak,string Health,AudioSettings Settings,IReadOnlyDictionary<Guid,NetAudio> NetAudio,bool ChannelBusy=false,bool ControlConflict=false,long? RoundTripMs=null,long LateFrames=0,Guid? PriorityNetId=null,MutedSpeaker[]? MutedSpeakers=null,Guid? FrequencyKeyNetId=null)
{
    /// <summary>
    /// Read on each access, so it gives the keyboard's current status rather than its status when
    /// the record was built.
    /// </summary>
    public object InputStatus=>LinuxKeyboard.Status;
    /// <summary>
    /// Builds a new array on every access, so a caller that edits it cannot change the list others
    /// get.
    /// </summary>
    public static string[] SupportedFeatures=>["sdl-input-v1","linux-audio-v1","cues-v1","duplex-v1","community-v1","controls-v1","profiles-v2","power-cues-v1","local-audio-check-v1","input-volume-v1","sample-audition-v1","diagnostics-v1","audio-owner-v1","safe-scope-v1","listener-controls-v1","relay-check-v1","matched-sound-v1","frequency-key-v1"];
    public string[] Features=>SupportedFeatures;
}
