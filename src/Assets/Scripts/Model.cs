/*
 * Shared enums for races, match phases, game modes, army modes, orders, spell effects and shot
 * shapes, plus the online protocol version number.
 */
using System;

namespace Torralia
{
    public enum Race { Human, Dwarf, Orc }
    public enum MatchPhase { Lobby, Preparation, Battle, Finished }
    public enum GameMode { Expedition, Versus, Survival }
    /// <summary>
    /// JoinReply and QueueOptionsReply default their protocol fields to this constant.
    /// </summary>
    public static class OnlineProtocol { public const int Version = 4; }
    public enum ArmyMode { Classic, Prophet }
    public enum Order { Advance, Charge, Flee, FlankLeft, FlankRight }
    public enum SpellEffect { Heal, Pierce, Cleave, Fury, Guard, Drain }
    public enum ShotShape { Slash, Hammer, Arrow, Bullet, Spear, Rune, Spirit, Light, Claw }
}
