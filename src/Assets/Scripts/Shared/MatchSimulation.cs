/*
 * Runs a round-based match through the phases Lobby, Preparation, Battle and Finished. Callers
 * configure the competition, add players, pass GameCommands to Apply and call Step TickRate times
 * per second. Apply only edits player state during preparation. Step decides when preparation
 * ends, turns armies into fighters, hands each tick of combat to Combat.Step, and then scores the
 * round. Expedition gives each player a private lane against waves. Survival does the same for two
 * teams and adds periodic arena duels, and Versus sets the teams' armies against each other lane
 * by lane. All of this works on the shared MatchState, whose nextId counter numbers both army
 * units and fighters.
 */
using System;
using System.Collections.Generic;

namespace Torralia
{
public sealed class MatchSimulation
{
    public const int MaxPlayers = 8;
    public const int TickRate = 20;
    public const int Columns = 8;
    public const int Rows = 5;
    public const int LastLevel = 10;
    public MatchState State { get; }
    readonly UnitSpec[] units; readonly SpellSpec[] spells;
    readonly EnemySpec[] enemies; readonly WaveSpec[] waves;
    /// <summary>
    /// State of the xorshift generator behind Prophet offers. It must never be zero, because a zero
    /// state stays zero on every step.
    /// </summary>
    uint offerRandom = 1;

    /// <summary>
    /// Must run in the lobby before anyone joins, because AddPlayer derives team ids from teamSize.
    /// Ranked is forced off for Expedition, and a seed of 0 becomes 1 for the reason given on
    /// offerRandom.
    /// </summary>
    public void ConfigureCompetition(GameMode mode, ArmyMode armyMode, int teamSize, uint seed = 1, bool ranked = false)
    {
        if (State.phase != MatchPhase.Lobby || State.players.Count != 0)
            throw new InvalidOperationException("Configure before adding players.");
        if ((teamSize != 1 && teamSize != 2 && teamSize != 4) ||
            !Enum.IsDefined(typeof(GameMode), mode) || !Enum.IsDefined(typeof(ArmyMode), armyMode))
            throw new ArgumentException("Invalid competition options.");
        State.mode = mode;
        State.armyMode = armyMode;
        State.teamSize = teamSize;
        State.ranked = ranked && mode != GameMode.Expedition;
        offerRandom = seed == 0 ? 1u : seed;
    }

    /// <summary>
    /// In Prophet mode a kind can be recruited only if it is in the player's current offer. In
    /// other modes only units of the player's race qualify.
    /// </summary>
    public bool CanRecruit(PlayerState player, int kind)
    {
        if (kind < 0 || kind >= units.Length) return false;
        return State.armyMode == ArmyMode.Prophet ?
            Array.IndexOf(player.offer, kind) >= 0 : units[kind].race == player.race;
    }

    /// <summary>
    /// Cost grows with the rerolls already used in this preparation: the first is free, then 10,
    /// 20, 30 and 40 gold. Prepare resets the count.
    /// </summary>
    public static int RerollCost(PlayerState player) => player.rerolls * LastLevel;

    /// <summary>
    /// Allowed only in Prophet mode, during preparation, for a player with lives left, and at most
    /// five times per phase. A reroll clears ready so the player has to confirm the new offer.
    /// </summary>
    bool Reroll(PlayerState player)
    {
        if (State.armyMode != ArmyMode.Prophet || State.phase != MatchPhase.Preparation ||
            player.lives <= 0 || player.rerolls >= 5) return Reject(player, "Nabídku teď nelze změnit.");
        int cost = RerollCost(player);
        if (player.gold < cost) return Reject(player, "Na změnu nabídky chybí zlato.");
        player.gold -= cost;
        player.rerolls++;
        player.ready = false;
        RefreshOffer(player);
        player.feedback = "Proroctví odhalilo novou nabídku.";
        return true;
    }

    /// <summary>
    /// Xorshift32 with shifts 13, 17 and 5. The same seed gives the same sequence of offers as long
    /// as refreshes happen in the same order.
    /// </summary>
    uint NextOfferRandom()
    {
        offerRandom ^= offerRandom << 13;
        offerRandom ^= offerRandom >> 17;
        offerRandom ^= offerRandom << 5;
        return offerRandom;
    }

    /// <summary>
    /// Partial Fisher–Yates shuffle over all unit kinds, so the offer holds up to five distinct
    /// kinds. At step k an index from k to the end is drawn and swapped into slot k. With 12 kinds,
    /// step 0 draws from 12 positions and step 1 from the remaining 11.
    /// </summary>
    void RefreshOffer(PlayerState player)
    {
        int[] all = new int[units.Length];
        for (int k = 0; k < all.Length; k++) all[k] = k;
        player.offer = new int[Math.Min(5, all.Length)];
        for (int k = 0; k < player.offer.Length; k++)
        {
            int index = k + (int)(NextOfferRandom() % (uint)(all.Length - k));
            int value = all[index]; all[index] = all[k]; all[k] = value;
            player.offer[k] = value;
        }
    }

    /// <summary>
    /// In Versus and in duels, each teammate gets a lane shared with the opposing seat at the same
    /// position. With teamSize 2, seats 0 and 2 fight in lane 0, and seats 1 and 3 in lane 1. Other
    /// battles use the seat itself as the lane.
    /// </summary>
    public static int BattleLane(MatchState state, int seat) =>
        state.mode == GameMode.Versus || state.duel ? seat % state.teamSize : seat;

    /// <summary>
    /// Zeroing hp removes the player's fighters at once, and marking the player ready stops
    /// preparation from waiting for them. Outside Expedition, a team with no active member loses;
    /// if neither team has one, the match is a draw.
    /// </summary>
    public void Forfeit(int seat)
    {
        if (seat < 0 || seat >= State.players.Count || State.phase == MatchPhase.Finished) return;
        PlayerState player = State.players[seat];
        player.forfeited = true; player.lives = 0; player.ready = true;
        foreach (Fighter fighter in State.fighters) if (fighter.ownerSeat == seat) fighter.hp = 0;
        if (State.mode == GameMode.Expedition) return;
        bool a = TeamAlive(0), b = TeamAlive(1);
        if (!a || !b) FinishCompetition(a == b ? -1 : (!a ? 1 : 0));
    }

    bool TeamAlive(int team)
    {
        foreach (PlayerState player in State.players)
            if (player.teamId == team && player.lives > 0 && !player.forfeited) return true;
        return false;
    }

    /// <summary>
    /// Builds both teams' fighters for an arena round. Multiplying by direction mirrors team 1's
    /// positions through the origin, so the two armies start on opposite sides of the field.
    /// </summary>
    void SpawnArenaArmies()
    {
        State.message = State.duel ? "DUEL — vítězný tým získá 50 zlata na hráče." : "ARÉNA — bitva o vítězný bod.";
        foreach (PlayerState player in State.players)
        {
            if (player.lives <= 0 || player.forfeited) continue;
            int direction = player.teamId == 0 ? 1 : -1;
            foreach (ArmyUnit entry in player.army)
            {
                UnitSpec spec = units[entry.kind];
                // Each rank adds 65 percent to health, damage and healing: rank 2 gives scale 230,
                // so 100 base health becomes 230. Armor gains a flat 2 per rank instead.
                int scale = 100 + entry.rank * 65;
                // Before mirroring, x runs from -700 to 700 for columns 0 to 7, and z runs from
                // -1400 back to -2200 for rows 0 to 4.
                Fighter fighter = new Fighter {
                    id = State.nextId++, ownerSeat = player.seat, lane = player.seat % State.teamSize,
                    team = player.teamId, kind = entry.kind, rank = entry.rank, order = entry.order,
                    hp = spec.health * scale / 100, maxHp = spec.health * scale / 100,
                    damage = spec.damage * scale / 100, armor = spec.armor + entry.rank * 2,
                    period = spec.cooldown, range = spec.range, speed = spec.speed, heal = spec.heal * scale / 100,
                    x = (entry.column * 2 - 7) * 100 * direction, z = (-1400 - entry.row * 200) * direction
                };
                foreach (SpellSlot slot in spec.spells ?? Array.Empty<SpellSlot>())
                {
                    // Slots that need a higher rank than the unit has stay locked. Heal scales
                    // with rank like base healing, while the other effects add their flat power.
                    if (entry.rank < slot.rank) continue;
                    SpellSpec skill = FactionCatalog.Find(spells, slot.spellId);
                    if (skill == null) continue;
                    switch (skill.effect)
                    {
                        case SpellEffect.Heal: fighter.heal += skill.power * scale / 100; break;
                        case SpellEffect.Pierce: fighter.pierce += skill.power; break;
                        case SpellEffect.Cleave: fighter.cleave += skill.power; break;
                        case SpellEffect.Fury: fighter.fury += skill.power; break;
                        case SpellEffect.Guard: fighter.armor += skill.power; break;
                        case SpellEffect.Drain: fighter.drain += skill.power; break;
                    }
                }
                State.fighters.Add(fighter);
            }
        }
    }

    /// <summary>
    /// A lane counts for a team only when that team alone has living fighters in it. The battle
    /// goes on while any lane still holds both teams and fewer than 2400 ticks (120 seconds) have
    /// passed. At the time limit, contested lanes count for neither side.
    /// </summary>
    void StepArenaBattle()
    {
        Combat.Step(State, units);
        int aliveA = 0, aliveB = 0; bool extend = false;
        for (int lane = 0; lane < State.teamSize; lane++)
        {
            bool a = false, b = false;
            foreach (Fighter fighter in State.fighters)
                if (fighter.lane == lane && fighter.hp > 0) { if (fighter.team == 0) a = true; else b = true; }
            if (a && b && State.tick - State.phaseTick < TickRate * 120) extend = true;
            if (a && !b) aliveA++;
            if (b && !a) aliveB++;
        }
        if (extend) return;
        // The team holding more lanes wins the round. Equal counts, including zero each, are a
        // draw (-1).
        int winner = aliveA == aliveB ? -1 : (aliveA > aliveB ? 0 : 1);
        foreach (PlayerState player in State.players)
        {
            if (player.forfeited) continue;
            // Forfeited players get nothing. Duel winners take 50 gold each and no player gets
            // round income. Regular arena rounds pay 25 to each winner plus RoundIncome to every
            // player.
            if (winner == player.teamId) { player.arenaWins++; player.gold += State.duel ? 50 : 25; }
            if (!State.duel) player.gold += RoundIncome(player);
            player.feedback = winner < 0 ? "Aréna skončila remízou." : (winner == player.teamId ? "Váš tým vyhrál arénu!" : "Arénu vyhrál soupeř.");
        }
        // A duel is a break inside Survival: it clears the flag and returns to preparation without
        // changing scores, round or completedRounds.
        if (State.duel) { State.duel = false; Prepare(); return; }
        if (winner >= 0) State.scores[winner]++;
        State.completedRounds++;
        // The first team to three round wins takes the match. After 20 completed rounds, the
        // higher score wins or the match is a draw.
        if (winner >= 0 && State.scores[winner] >= 3) { FinishCompetition(winner); return; }
        if (State.completedRounds >= 20) { FinishCompetition(State.scores[0] == State.scores[1] ? -1 : (State.scores[0] > State.scores[1] ? 0 : 1)); return; }
        State.round++; Prepare();
    }

    /// <summary>
    /// Ends a Survival wave round. A team with no active players loses; if both teams are out, the
    /// team whose best player reached the further wave wins. After 60 rounds the same wave
    /// comparison decides. Otherwise every fifth completed round is followed by an arena duel.
    /// </summary>
    void FinishSurvivalRound()
    {
        State.completedRounds++;
        bool a = TeamAlive(0), b = TeamAlive(1);
        if (!a || !b)
        {
            int winner = a == b ? -1 : (!a ? 1 : 0);
            if (!a && !b)
            {
                int aw = TeamWave(0), bw = TeamWave(1);
                winner = aw == bw ? -1 : (aw > bw ? 0 : 1);
            }
            FinishCompetition(winner); return;
        }
        if (State.completedRounds >= 60)
        {
            int aw = TeamWave(0), bw = TeamWave(1);
            FinishCompetition(aw == bw ? -1 : (aw > bw ? 0 : 1)); return;
        }
        State.round++; State.duel = State.completedRounds % 5 == 0; Prepare();
    }

    /// <summary>
    /// Takes the best player's count rather than the team total, so the strongest member decides
    /// the team's tiebreak.
    /// </summary>
    int TeamWave(int team)
    {
        int best = 0;
        foreach (PlayerState player in State.players)
            if (player.teamId == team) best = Math.Max(best, player.completedWaves);
        return best;
    }

    /// <summary>
    /// winnerTeam is 0 or 1 for a win and -1 for a draw.
    /// </summary>
    void FinishCompetition(int winner)
    {
        State.winnerTeam = winner;
        State.phase = MatchPhase.Finished;
        State.message = winner < 0 ? "Zápas skončil remízou." : "Zvítězil tým " + (winner == 0 ? "A" : "B") + ".";
    }

    /// <summary>
    /// Food is 12 plus four per farm level, so 24 at the three-farm cap. Farms cost 40, 70, then
    /// 100, and each mine costs 20 more than the last. Worked example: RoundIncome at level 3 with
    /// two mines is 45 + 6 + 20 = 71.
    /// </summary>
    public static int FoodCapacity(PlayerState player) => 12 + player.farm * 4;
    public static int FarmCost(PlayerState player) => 40 + player.farm * 30;
    public static int MineCost(PlayerState player) => 45 + player.income * 20;
    public static int RoundIncome(PlayerState player) => 45 + 2 * player.level + player.income * 10;

    /// <summary>
    /// Missing spell, enemy or wave arrays fall back to fresh catalog defaults. Units has no
    /// default and is used exactly as given.
    /// </summary>
    public MatchSimulation(UnitSpec[] units, SpellSpec[] spells = null, EnemySpec[] enemies = null, WaveSpec[] waves = null)
    {
        this.units = units; this.spells = spells ?? FactionCatalog.CreateSpells();
        this.enemies = enemies ?? WaveCatalog.CreateEnemies();
        this.waves = waves ?? WaveCatalog.CreateWaves(); State = new MatchState();
    }

    /// <summary>
    /// Returns null once the match has left the lobby or all eight seats are taken. In
    /// competitions, teams fill in seat order: with teamSize 2, seats 0–1 are team 0 and seats 2–3
    /// are team 1. In Expedition every player is on team 0.
    /// </summary>
    public PlayerState AddPlayer(string name)
    {
        if (State.phase != MatchPhase.Lobby || State.players.Count >= MaxPlayers) return null;
        var player = new PlayerState { seat = State.players.Count, name = name, teamId = State.mode == GameMode.Expedition ? 0 : State.players.Count / State.teamSize };
        State.players.Add(player); return player;
    }

    /// <summary>
    /// Returns true when the command changed state and false when it was refused; most refusals
    /// also set the player's feedback. Checks run in this order: seat and status, reroll, race
    /// choice, match start, then army editing, which needs the preparation phase.
    /// </summary>
    public bool Apply(GameCommand c)
    {
        if (c == null || c.seat < 0 || c.seat >= State.players.Count) return false;
        var p = State.players[c.seat];
        if (p.forfeited || State.phase == MatchPhase.Finished) return false;
        if (c.action == "reroll") return Reroll(p);
        if (c.action == "race")
        {
            if (State.armyMode == ArmyMode.Prophet) return false;
            // The race can change only in the lobby or the first round's preparation, at level 1,
            // and before the first purchase locks it. Values 0 to 2 are cast to Race.
            if ((State.phase != MatchPhase.Lobby && State.phase != MatchPhase.Preparation) || p.level != 1 ||
                State.round != 1 || p.raceLocked || p.army.Count != 0 || c.value < 0 || c.value > 2)
                return Reject(p, "Rasu lze zvolit před prvním nákupem v první přípravě.");
            p.race = (Race)c.value; p.ready = false; return true;
        }
        if (c.action == "start" && c.seat == 0 && State.phase == MatchPhase.Lobby)
        {
            // Only seat 0 can start. Competitions need both teams full, for example four players
            // at teamSize 2.
            if (State.mode != GameMode.Expedition && State.players.Count != State.teamSize * 2) return false;
            Prepare(); return true;
        }
        if (State.phase != MatchPhase.Preparation || p.lives <= 0 || p.cleared)
            return Reject(p, "Teď nelze upravovat armádu.");
        // Ready toggles, so sending ready a second time withdraws it.
        if (c.action == "ready") { p.ready = !p.ready; return true; }
        if (c.action == "income")
        {
            int cost = MineCost(p);
            if (p.income >= 12 || p.gold < cost) return Reject(p, "Na důl nemáš dost zlata.");
            p.gold -= cost; p.income++; p.feedback = "Důl vylepšen: +10 zlata každé kolo."; p.ready = false; return true;
        }
        if (c.action == "farm")
        {
            int cost = FarmCost(p);
            if (p.farm >= 3 || p.gold < cost) return Reject(p, "Farma je na maximu nebo nemáš dost zlata.");
            p.gold -= cost; p.farm++; p.ready = false; p.feedback = "Farma rozšířena: místo pro další čtyři bojovníky."; return true;
        }
        // Looked up before the branch: buy ignores it, and every other army action needs it.
        var selected = p.army.Find(u => u.id == c.unitId);
        if (c.action == "buy")
        {
            if (c.kind < 0 || c.kind >= units.Length || p.gold < units[c.kind].cost || !CanRecruit(p, c.kind))
                return Reject(p, "Na jednotku nemáš dost zlata.");
            if (p.army.Count >= FoodCapacity(p)) return Reject(p, "Chybí jídlo. Vylepši farmu v táboře.");
            // Passing -1 as exclude matches no unit, because ids start at 1.
            if (!CellFree(p, c.column, c.row, -1)) return Reject(p, "Pozice je obsazená nebo mimo stavební plochu.");
            p.gold -= units[c.kind].cost; p.raceLocked = true;
            p.army.Add(new ArmyUnit { id = State.nextId++, kind = c.kind, column = c.column, row = c.row });
            p.feedback = units[c.kind].name + " se přidal k armádě.";
        }
        else
        {
            if (selected == null) return Reject(p, "Vyber vlastní jednotku.");
            if (c.action == "move")
            {
                if (!CellFree(p, c.column, c.row, selected.id)) return Reject(p, "Pozice je obsazená nebo mimo plochu.");
                selected.column = c.column; selected.row = c.row;
            }
            else if (c.action == "sell")
            {
                // The refund is three quarters of the base cost times the ranks owned: a 60-gold
                // unit at rank 1 returns 60 × 2 × 3 / 4 = 90.
                p.gold += units[selected.kind].cost * (1 + selected.rank) * 3 / 4; p.army.Remove(selected);
            }
            else if (c.action == "upgrade")
            {
                int cost = units[selected.kind].cost;
                // Each upgrade costs the unit's base cost again and is capped by the number of
                // upgrade names.
                if (selected.rank >= (units[selected.kind].upgrades?.Length ?? 0) || p.gold < cost)
                    return Reject(p, "Jednotka už nemá další vylepšení nebo chybí zlato.");
                p.gold -= cost; selected.rank++; p.feedback = "Jednotka vylepšena.";
            }
            else if (c.action == "order")
            {
                if (c.value < 0 || c.value > 4) return false;
                selected.order = (Order)c.value;
            }
            else return false;
        }
        // Any successful army change clears ready, so the player has to confirm again.
        p.ready = false; return true;
    }

    /// <summary>
    /// The exclude id lets a moving unit stay on or return to its own cell. Pass -1 when placing a
    /// new unit.
    /// </summary>
    public static bool CellFree(PlayerState p, int column, int row, int exclude)
    {
        if (column < 0 || column >= Columns || row < 0 || row >= Rows) return false;
        for (int i = 0; i < p.army.Count; i++)
            if (p.army[i].id != exclude && p.army[i].column == column && p.army[i].row == row) return false;
        return true;
    }

    static bool Reject(PlayerState p, string message) { p.feedback = message; return false; }

    /// <summary>
    /// Clears the fighters from the last battle. Players who are out of lives or have cleared the
    /// expedition are marked ready, so they never hold up the phase.
    /// </summary>
    void Prepare()
    {
        State.phase = MatchPhase.Preparation; State.phaseTick = State.tick; State.fighters.Clear();
        foreach (var p in State.players) { p.ready = p.lives <= 0 || p.cleared; p.rerolls = 0;
            if (State.armyMode == ArmyMode.Prophet) RefreshOffer(p); }
        State.message = "Příprava — posil armádu nebo investuj do dolu.";
    }

    /// <summary>
    /// Advances one tick. Preparation ends when every player is ready, or after 1200 ticks (60
    /// seconds) when more than one player is present. A lone player's preparation lasts until they
    /// are ready.
    /// </summary>
    public void Step()
    {
        State.tick++;
        if (State.phase == MatchPhase.Battle && (State.mode == GameMode.Versus || State.duel))
        {
            StepArenaBattle();
            return;
        }
        if (State.phase == MatchPhase.Preparation)
        {
            bool all = true; foreach (var p in State.players) if (!p.ready) all = false;
            if (all || (State.players.Count > 1 && State.tick - State.phaseTick >= TickRate * 60))
                BeginBattle();
        }
        else if (State.phase == MatchPhase.Battle)
        {
            Combat.Step(State, units);
            bool extend = false;
            // During a battle, ready marks a lane that is already resolved, so each player is
            // resolved only once. A lane still contested at 120 seconds, or one where neither side
            // survives, counts as a loss.
            foreach (var p in State.players) if (!p.ready)
            {
                bool alive = false, enemyAlive = false;
                foreach (var f in State.fighters) if (f.lane == p.seat && f.hp > 0) { if (f.team == 0) alive = true; else enemyAlive = true; }
                if (alive && enemyAlive && State.tick - State.phaseTick < TickRate * 120) extend = true;
                else Resolve(p, alive && !enemyAlive);
            }
            // Once no lane is still running, Survival hands over to FinishSurvivalRound.
            // Expedition ends when no player has both lives left and an unfinished run; otherwise
            // the next round starts.
            if (!extend)
            {
                if (State.mode == GameMode.Survival)
                {
                    FinishSurvivalRound();
                    return;
                }
                bool remaining = false;
                foreach (var pl in State.players) if (pl.lives > 0 && !pl.cleared) remaining = true;
                if (!remaining) { State.phase = MatchPhase.Finished; State.message = "Výprava skončila."; }
                else { State.round++; Prepare(); }
            }
        }
    }

    /// <summary>
    /// Players still in play get ready cleared so it can track lanes not yet resolved. Outside
    /// arena rounds, each such player gets their own army and wave in the lane equal to their seat,
    /// built like SpawnArenaArmies but without the team mirroring.
    /// </summary>
    void BeginBattle()
    {
        State.phase = MatchPhase.Battle; State.phaseTick = State.tick; State.fighters.Clear();
        State.message = "Bitva — armády bojují samostatně.";
        if (State.mode == GameMode.Versus || State.duel)
        {
            SpawnArenaArmies();
            return;
        }
        foreach (var p in State.players)
        {
            p.ready = p.lives <= 0 || p.cleared; if (p.ready) continue;
            foreach (var u in p.army)
            {
                UnitSpec spec = units[u.kind];
                int scale = 100 + u.rank * 65;
                var f = new Fighter { id = State.nextId++, ownerSeat = p.seat, lane = p.seat, kind = u.kind, rank = u.rank,
                    hp = spec.health * scale / 100, maxHp = spec.health * scale / 100,
                    damage = spec.damage * scale / 100, armor = spec.armor + u.rank * 2, period = spec.cooldown,
                    range = spec.range, speed = spec.speed, heal = spec.heal * scale / 100,
                    x = (u.column * 2 - 7) * 100, z = -1400 - u.row * 200, order = u.order };
                foreach (SpellSlot slot in spec.spells ?? Array.Empty<SpellSlot>())
                {
                    if (u.rank < slot.rank) continue;
                    SpellSpec skill = FactionCatalog.Find(spells, slot.spellId);
                    if (skill == null) continue;
                    switch (skill.effect)
                    {
                        case SpellEffect.Heal: f.heal += skill.power * scale / 100; break;
                        case SpellEffect.Pierce: f.pierce += skill.power; break;
                        case SpellEffect.Cleave: f.cleave += skill.power; break;
                        case SpellEffect.Fury: f.fury += skill.power; break;
                        case SpellEffect.Guard: f.armor += skill.power; break;
                        case SpellEffect.Drain: f.drain += skill.power; break;
                    }
                }
                State.fighters.Add(f);
            }
            SpawnWave(p);
        }
    }

    /// <summary>
    /// Waves cycle by level: with ten waves, level 11 reuses the first. In Survival, levels beyond
    /// the wave list raise enemy health and damage by 25 percent per extra level, so level 12 with
    /// ten waves gives scale 150. Enemies stand five to a row, with x from -640 to 640 in steps of
    /// 320 and rows 240 apart starting at z 1450.
    /// </summary>
    void SpawnWave(PlayerState p)
    {
        WaveSpec wave = waves[(p.level - 1) % waves.Length];
        for (int i = 0; i < wave.enemies.Length; i++)
        {
            int kind = WaveCatalog.Find(enemies, wave.enemies[i]);
            EnemySpec spec = enemies[kind];
            var f = new Fighter { id = State.nextId++, lane = p.seat, team = 1, kind = kind,
                hp = spec.health, maxHp = spec.health, damage = spec.damage, armor = spec.armor,
                period = spec.cooldown, range = spec.range, speed = spec.speed,
                x = (i % 5 * 2 - 4) * 160, z = 1450 + i / 5 * 240 };
            if (State.mode == GameMode.Survival && p.level > waves.Length)
            {
                int scale = 100 + (p.level - waves.Length) * 25;
                f.maxHp = f.hp = spec.health * scale / 100;
                f.damage = spec.damage * scale / 100;
            }
            // Enemy spells apply in full with no rank check, and their Heal is not scaled.
            foreach (SpellSlot slot in spec.spells ?? Array.Empty<SpellSlot>())
            {
                SpellSpec skill = FactionCatalog.Find(spells, slot.spellId);
                if (skill == null) continue;
                switch (skill.effect)
                {
                    case SpellEffect.Heal: f.heal += skill.power; break;
                    case SpellEffect.Pierce: f.pierce += skill.power; break;
                    case SpellEffect.Cleave: f.cleave += skill.power; break;
                    case SpellEffect.Fury: f.fury += skill.power; break;
                    case SpellEffect.Guard: f.armor += skill.power; break;
                    case SpellEffect.Drain: f.drain += skill.power; break;
                }
            }
            State.fighters.Add(f);
        }
    }

    /// <summary>
    /// Pays 3 gold per dead enemy in the lane, plus 25 + 8 × level on a win, plus RoundIncome
    /// either way. For example, a level 2 win with four kills and no mines pays 12 + 41 + 49 = 102.
    /// A win records the wave and raises the level. A loss costs a life and keeps the level, so the
    /// same wave comes again. In Expedition, winning level 10 marks the player cleared.
    /// </summary>
    void Resolve(PlayerState p, bool won)
    {
        int defeated = 0;
        foreach (var f in State.fighters) if (f.lane == p.seat && f.team == 1 && f.hp <= 0) defeated += 3;
        int reward = won ? 25 + p.level * 8 : 0, interest = RoundIncome(p);
        p.gold += defeated + reward + interest;
        p.feedback = (won ? "Vlna poražena! " : "Ztracen život. Stejná vlna se opakuje. ") + "+" + (defeated + reward + interest) + " zlata";
        if (won) { p.completedWaves = p.level; p.level++; p.cleared = State.mode == GameMode.Expedition && p.level > LastLevel; }
        else p.lives--;
        p.ready = true;
    }
}
}
