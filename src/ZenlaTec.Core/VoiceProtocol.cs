using System.Text.Json;

namespace ZenlaTec.Core;

/// <summary>A net the session may hear; Scope is "tenant", "community" or "emergency".</summary>
public sealed record NetGrant(Guid Id, string Name, string Scope, bool CanTransmit);

public sealed record PeerPresence(Guid OrgId, Guid ProfileId, string Name, Guid[] NetIds);

/// <summary>The session as the voice service sees it; ExpiresAt in Unix milliseconds.</summary>
public sealed record ServerControl(Guid SessionId, long ExpiresAt, NetGrant[] Nets, PeerPresence[] Peers, Guid? BusyNetId = null);

public sealed record ChannelRoster(Guid NetId, PeerPresence[] Members, int Page, int Total);

/// <summary>Where a session's audio flows and the token that admits it.</summary>
public sealed record MediaBundle(string Endpoint, string Token);

public sealed record FrequencyKeySelection(Guid NetId, string? Key);

public sealed record ParticipantWorkerSettings();

public sealed record ParticipantAccount();

public sealed record VoiceFrame(Guid OrgId, Guid ProfileId, Guid NetId, byte[] Opus, long Time);

/// <summary>The voice service refused a ticket or a grant.</summary>
public sealed class VoiceAuthException() : UnauthorizedAccessException("The voice service refused this radio access.");

public static class VoiceProtocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
