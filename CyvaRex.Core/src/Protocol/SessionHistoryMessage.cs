namespace CyvaRex.Core.Protocol;

using System;
using System.Collections.Generic;

/// <summary>Requests the history of sessions.</summary>
public sealed record RequestSessionHistoryMessage : SignalingMessage;

/// <summary>One session, with the device name for the UI.</summary>
public sealed record SessionHistoryItem(
    string? HostId,
    string? HostName,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    string? EndReason,
    long Bytes,
    bool Unattended);

/// <summary>Response with the history of sessions.</summary>
public sealed record SessionHistoryMessage(IReadOnlyList<SessionHistoryItem> Sessions) : SignalingMessage;
