/*
 * Drives a one-player MatchSimulation through string-named GameCommands and checks each accepted
 * or refused command against gold, feedback, army, level, lives and phase. Solo gives every test a
 * match that has already received "start". Do fills unset command fields with zero, so a bare
 * Do(sim, "buy") means kind 0 at column 0, row 0. Battle plays one wave to a forced win or loss by
 * zeroing one team's hit points between two Step calls.
 */
using Xunit;

namespace Torralia.Tests
{
    public class ExpeditionRulesTests
    {
        /// <summary>
        /// Adds the single player "A" and applies "start", so every command after it runs in a
        /// started match.
        /// </summary>
        static MatchSimulation Solo()
        {
            var sim = new MatchSimulation(UnitCatalog.CreateDefault()); sim.AddPlayer("A");
            sim.Apply(new GameCommand { action = "start" }); return sim;
        }
        /// <summary>
        /// Returns Apply's result, which tells whether the command was accepted; the refusal reason
        /// is left in the player's feedback.
        /// </summary>
        static bool Do(MatchSimulation sim, string action, int kind = 0, int column = 0, int row = 0, int unitId = 0, int value = 0) =>
            sim.Apply(new GameCommand { action = action, kind = kind, column = column, row = row, unitId = unitId, value = value });

        [Fact]
        public void BuyIsRefusedForGoldFoodCellAndRace()
        {
            var sim = Solo(); var p = sim.State.players[0];
            // Kind 4 is refused while the player still has the default race; the test name files
            // this under the race check.
            Assert.False(Do(sim, "buy", kind: 4));
            // Column 8 is refused as off the build area; the other placements in these tests keep
            // columns between 0 and 7.
            Assert.False(Do(sim, "buy", column: 8));
            Assert.True(Do(sim, "buy"));
            // A second purchase at the same cell (0, 0) is refused as occupied and sets the
            // message checked next.
            Assert.False(Do(sim, "buy"));
            Assert.Equal("Pozice je obsazená nebo mimo stavební plochu.", p.feedback);
            p.gold = 59;
            // With 59 gold the purchase fails, which agrees with the 60-per-step cost the next
            // test asserts.
            Assert.False(Do(sim, "buy", column: 1));
            p.gold = 1000;
            // Places eleven units directly: i = 1..7 fills columns 1..7 of row 1 and i = 8..11
            // fills columns 0..3 of row 2. With the unit bought earlier the army holds 12, row 0
            // column 1 stays free, and gold is ample, so only food can refuse the purchase.
            for (int i = 1; i < 12; i++) p.army.Add(new ArmyUnit { id = 100 + i, column = i % 8, row = 1 + i / 8 });
            Assert.False(Do(sim, "buy", column: 1));
            Assert.Equal("Chybí jídlo. Vylepši farmu v táboře.", p.feedback);
        }

        [Fact]
        public void SellUpgradeMoveAndOrderChangeTheArmy()
        {
            var sim = Solo(); var p = sim.State.players[0];
            // The unit just bought at (0, 0) is the only one, so it is army[0].
            Do(sim, "buy"); var unit = p.army[0];
            Assert.True(Do(sim, "upgrade", unitId: unit.id));
            Assert.True(Do(sim, "upgrade", unitId: unit.id));
            // Three charges of 60 (the purchase and two upgrades) come off the starting 300,
            // leaving 120.
            Assert.Equal(300 - 3 * 60, p.gold);
            // A third upgrade is refused even though 120 gold remains.
            Assert.False(Do(sim, "upgrade", unitId: unit.id));
            Assert.True(Do(sim, "move", unitId: unit.id, column: 3, row: 2));
            Assert.Equal((3, 2), (unit.column, unit.row));
            Do(sim, "buy", column: 4);
            // Column 4 of row 0 now holds the unit bought just before, so the move is refused as
            // occupied.
            Assert.False(Do(sim, "move", unitId: unit.id, column: 4));
            Assert.True(Do(sim, "order", unitId: unit.id, value: (int)Order.Flee));
            // Value 5 is refused and the order stays Flee.
            Assert.False(Do(sim, "order", unitId: unit.id, value: 5));
            Assert.Equal(Order.Flee, unit.order);
            int gold = p.gold;
            Assert.True(Do(sim, "sell", unitId: unit.id));
            // The refund is three quarters of the 180 spent on the unit, computed with integers:
            // 60 * 3 * 3 / 4 = 135.
            Assert.Equal(gold + 60 * 3 * 3 / 4, p.gold);
            // The sold unit is no longer in the army, so a second sale fails.
            Assert.False(Do(sim, "sell", unitId: unit.id));
        }

        [Fact]
        public void FarmAndMineCostMoreEachLevelUpToTheirCaps()
        {
            var sim = Solo(); var p = sim.State.players[0]; p.gold = 10000;
            // Three farm levels are bought; the fourth attempt is refused, so three is the cap.
            for (int i = 0; i < 3; i++) Assert.True(Do(sim, "farm"));
            Assert.False(Do(sim, "farm"));
            // The three levels cost 40, 70 and 100, rising by 30 each level.
            Assert.Equal(10000 - 40 - 70 - 100, p.gold);
            Assert.Equal(24, MatchSimulation.FoodCapacity(p));
            for (int i = 0; i < 12; i++) Assert.True(Do(sim, "income"));
            Assert.False(Do(sim, "income"));
            // Twelve income levels add 120 to the 45 + 2 that the won wave also pays.
            Assert.Equal(45 + 2 + 120, MatchSimulation.RoundIncome(p));
            // Sets the farm back to level 2 and leaves gold one short of FarmCost at that level,
            // so the refusal checks the cost formula directly.
            p.farm = 2; p.gold = MatchSimulation.FarmCost(p) - 1;
            Assert.False(Do(sim, "farm"));
        }

        [Fact]
        public void RaceIsChosenOnlyBeforeTheFirstPurchase()
        {
            var sim = Solo(); var p = sim.State.players[0];
            Assert.True(Do(sim, "race", value: 2));
            Assert.Equal(Race.Orc, p.race);
            // Value 3 is refused while nothing has been bought yet, so this refusal does not come
            // from the purchase rule.
            Assert.False(Do(sim, "race", value: 3));
            // Kind 8 is bought after choosing Orc, which locks the race for the next check.
            Do(sim, "buy", kind: 8);
            Assert.False(Do(sim, "race", value: 1));
            Assert.Equal(Race.Orc, p.race);
        }

        /// <summary>
        /// After "ready" one Step must enter Battle. The condition parses as (f.team == 1) == win:
        /// for a win every team-1 fighter gets 0 hp, for a loss every other fighter does. The
        /// second Step then settles the wave.
        /// </summary>
        static void Battle(MatchSimulation sim, bool win)
        {
            Do(sim, "ready"); sim.Step();
            Assert.Equal(MatchPhase.Battle, sim.State.phase);
            foreach (var f in sim.State.fighters) if (f.team == 1 == win) f.hp = 0;
            sim.Step();
        }

        [Fact]
        public void WonWavePaysAndAdvancesLostWaveCostsALife()
        {
            var sim = Solo(); var p = sim.State.players[0];
            Do(sim, "buy"); int gold = p.gold;
            Battle(sim, true);
            // The win adds exactly this sum to the gold held after the purchase.
            Assert.Equal(gold + 4 * 3 + 25 + 8 + 45 + 2, p.gold);
            // The win moves level 1 to 2 and counts one completed wave, while lives stay at 6.
            Assert.Equal((2, 1, 6), (p.level, p.completedWaves, p.lives));
            Assert.Equal((MatchPhase.Preparation, 2), (sim.State.phase, sim.State.round));
            Battle(sim, false);
            // A loss keeps level 2 and takes one life, 6 to 5, and preparation resumes because
            // lives remain.
            Assert.Equal((2, 5), (p.level, p.lives));
            Assert.Equal(MatchPhase.Preparation, sim.State.phase);
        }

        [Fact]
        public void ExpeditionFinishesAfterLastWaveOrLastLife()
        {
            var sim = Solo(); var p = sim.State.players[0];
            // Setting the level to LastLevel makes this win the final wave.
            Do(sim, "buy"); p.level = MatchSimulation.LastLevel;
            Battle(sim, true);
            Assert.True(p.cleared);
            Assert.Equal(MatchPhase.Finished, sim.State.phase);
            // A fresh match with one life and no army ends in Finished after the loss.
            sim = Solo(); sim.State.players[0].lives = 1;
            Battle(sim, false);
            Assert.Equal(MatchPhase.Finished, sim.State.phase);
        }
    }
}
