/*
 * Serializable data types shared by the rules asset and the simulation: unit definitions, player
 * and match state, fighters, commands and match options. The only behaviour here is MatchOptions'
 * validity check and queue key; all other game rules live in the code that changes these objects.
 */
using System;
using System.Collections.Generic;

namespace Torralia
{
[Serializable]
public sealed class UnitSpec
{
    public string id, name, role;
    public Race race;
    public string[] upgrades;
    public string[] visuals;
    public SpellSlot[] spells;
    public int portrait, animationRole, cost, health, damage, armor, cooldown, range, speed, heal;
}
[Serializable]
public sealed class ArmyUnit { public int id, kind, column, row, rank; public Order order; }
[Serializable]
public sealed class PlayerState
{
    public int seat, income, farm, teamId, arenaWins, rerolls, completedWaves;
    public string name; public Race race;
    public bool ready, forfeited, cleared, raceLocked;
    public int[] offer = Array.Empty<int>();
    /// <summary>
    /// A new player starts with 300 gold, six lives and level 1.
    /// </summary>
    public int gold = 300, lives = 6, level = 1;
    public string feedback = "Sestav armádu a připrav se.";
    public List<ArmyUnit> army = new List<ArmyUnit>();
}

[Serializable]
public sealed class Fighter
{
    /// <summary>
    /// target starts at -1 and attackTick at -100. ownerSeat stays -1 for wave enemies, because
    /// SpawnWave never sets it.
    /// </summary>
    public int id, lane, team, kind, hp, maxHp, damage, armor, cooldown, period, range, speed, heal,
        pierce, cleave, fury, drain, x, z, target = -1, attackTick = -100, rank;
    public Order order;
    public bool fleeing;
    public int ownerSeat = -1;
}

[Serializable]
public sealed class MatchState
{
    public GameMode mode;
    public ArmyMode armyMode;
    public int teamSize = 1, completedRounds;
    public bool ranked, duel, resultRecorded;
    public MatchPhase phase = MatchPhase.Lobby;
    /// <summary>
    /// winnerTeam stays -2 until there is a result, then FinishCompetition sets -1 for a draw or
    /// the winning team. nextId starts at 1 and numbers both army units and fighters.
    /// </summary>
    public int tick, phaseTick, round = 1, winnerTeam = -2, nextId = 1;
    public int[] scores = new int[2];
    public List<PlayerState> players = new List<PlayerState>();
    public List<Fighter> fighters = new List<Fighter>();
    public string message = "Pozvi kamarády a zahaj výpravu.";
}
[Serializable]
public sealed class GameCommand { public int seat, sequence, kind, unitId, column, row, value; public string action; }

[Serializable]
public sealed class MatchOptions
{
    public int protocol = OnlineProtocol.Version; public int mode = 1;
    public int armyMode; public int teamSize = 1; public string rulesRevision;
    /// <summary>
    /// Accepts mode 1 or 2, army mode 0 or 1, and team size 1, 2 or 4. QueueKey joins the three
    /// values, for example "1:0:2".
    /// </summary>
    public bool Valid => (mode == 1 || mode == 2) &&
        (armyMode == 0 || armyMode == 1) &&
        (teamSize == 1 || teamSize == 2 || teamSize == 4);
    public string QueueKey => mode + ":" + armyMode + ":" + teamSize;
}
[Serializable] public sealed class ProfileReply { public string id, name, token; }
}
