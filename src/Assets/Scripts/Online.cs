/*
 * Serializable records for online play: a join reply with match code, token and seat; queue status
 * with reservation, countdown, members and an optional assignment; queue options; a reservation
 * confirmation carrying a race; and leaderboard rows plus the caller's own entry. Array fields
 * start empty rather than null when an object is constructed.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
#nullable disable

namespace Torralia
{
    [Serializable] public sealed class JoinReply { public string code, token; public int seat, protocol = OnlineProtocol.Version; }
    [Serializable] public sealed class QueueMember { public string name; public int seat, teamId; public bool confirmed; }
    [Serializable] public sealed class QueueReply { public string requestId, status, reservationId, reason; public int secondsRemaining; public bool confirmed; public JoinReply assignment; public QueueMember[] members = Array.Empty<QueueMember>(); }
    [Serializable] public sealed class QueueOptionsReply { public string rulesRevision; public int protocol = OnlineProtocol.Version; }
    /// <summary>
    /// race is a plain int here, not the Race enum.
    /// </summary>
    [Serializable] public sealed class ConfirmRequest { public string reservationId; public int race; }
    [Serializable] public sealed class LeaderboardEntry { public string id, name; public int rank, rating, wins, losses, draws, bestWave, games; }
    [Serializable] public sealed class LeaderboardReply { public LeaderboardEntry me; public LeaderboardEntry[] entries = Array.Empty<LeaderboardEntry>(); }
}
