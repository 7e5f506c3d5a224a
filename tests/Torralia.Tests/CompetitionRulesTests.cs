/*
 * Plays short one-a-side competitions through MatchSimulation's commands, editing state between
 * rounds to reach each rule quickly. Match builds a started two-player game, and Fight plays one
 * round by readying every seat and stepping twice.
 */
using System;
using Xunit;

namespace Torralia.Tests
{
    public class CompetitionRulesTests
    {
        static MatchSimulation Match(GameMode mode, ArmyMode army = ArmyMode.Classic)
        {
            var sim = new MatchSimulation(UnitCatalog.CreateDefault()); sim.ConfigureCompetition(mode, army, 1);
            sim.AddPlayer("A"); sim.AddPlayer("B");
            Assert.True(sim.Apply(new GameCommand { action = "start" })); return sim;
        }
        static void Fight(MatchSimulation sim)
        {
            foreach (var p in sim.State.players) if (!p.ready) sim.Apply(new GameCommand { seat = p.seat, action = "ready" });
            sim.Step(); sim.Step();
        }
        static PlayerState P(MatchSimulation sim, int seat) => sim.State.players[seat];

        [Fact]
        public void VersusArenaPaysTheWinnerScoresDrawsAndEndsAtThree()
        {
            var sim = Match(GameMode.Versus);
            // The command's seat is left at its default, so the buy lands on seat 0, the only seat
            // with an army, which then wins the round.
            sim.Apply(new GameCommand { action = "buy" });
            Fight(sim);
            Assert.Equal((1, 240 + 25 + 47, 300 + 47), (P(sim, 0).arenaWins, P(sim, 0).gold, P(sim, 1).gold));
            Assert.Equal((1, 0, 2), (sim.State.scores[0], sim.State.scores[1], sim.State.round));
            // With seat 0's army cleared and seat 1 never having bought, the second round is a
            // draw and the score stays 1 to 0.
            P(sim, 0).army.Clear();
            Fight(sim);
            Assert.Equal(("Aréna skončila remízou.", 1, 2), (P(sim, 0).feedback, sim.State.scores[0], sim.State.completedRounds));
            // Seat 1 gets a unit and a score of 2, so winning this round gives it three and ends
            // the match.
            P(sim, 1).army.Add(new ArmyUnit { id = 99, kind = 8 }); sim.State.scores[1] = 2;
            Fight(sim);
            Assert.Equal((MatchPhase.Finished, 1), (sim.State.phase, sim.State.winnerTeam));
        }

        [Fact]
        public void VersusEndsAfterTwentyRoundsOnScore()
        {
            // Nineteen rounds done and 1 to 0 for team 1: the next round is the twentieth, and the
            // match is expected to end there on score.
            var sim = Match(GameMode.Versus); sim.State.completedRounds = 19; sim.State.scores[1] = 1;
            Fight(sim);
            Assert.Equal((MatchPhase.Finished, 1), (sim.State.phase, sim.State.winnerTeam));
        }

        [Fact]
        public void SurvivalHoldsADuelEveryFifthRound()
        {
            var sim = Match(GameMode.Survival);
            Fight(sim);
            Assert.Equal((5, 5, false), (P(sim, 0).lives, P(sim, 1).lives, sim.State.duel));
            // Setting four completed rounds makes the next one the fifth, a duel round.
            sim.State.completedRounds = 4;
            Fight(sim);
            Assert.True(sim.State.duel);
            // Winning the duel with one unit pays seat 0 fifty gold and an arena win, while
            // Survival team scores stay at zero.
            P(sim, 0).army.Add(new ArmyUnit { id = 99, kind = 0 }); int gold = P(sim, 0).gold;
            Fight(sim);
            Assert.Equal((false, gold + 50, 1), (sim.State.duel, P(sim, 0).gold, P(sim, 0).arenaWins));
            Assert.Equal((0, 0), (sim.State.scores[0], sim.State.scores[1]));
        }

        [Fact]
        public void SurvivalEndsWhenATeamIsOutOfLivesOrOnTheBetterWave()
        {
            var sim = Match(GameMode.Survival); P(sim, 1).lives = 1;
            Fight(sim);
            Assert.Equal((MatchPhase.Finished, 0), (sim.State.phase, sim.State.winnerTeam));
            // Both teams are on their last life, so the tie goes to seat 1 with three completed
            // waves against two.
            sim = Match(GameMode.Survival); P(sim, 0).lives = P(sim, 1).lives = 1; P(sim, 0).completedWaves = 2; P(sim, 1).completedWaves = 3;
            Fight(sim);
            Assert.Equal((MatchPhase.Finished, 1), (sim.State.phase, sim.State.winnerTeam));
        }

        [Fact]
        public void SurvivalScalesEnemiesPastTheTenthWave()
        {
            // Level 11 on seat 0 is expected to scale the team 1 fighter in lane 0 to 175 health
            // and 16 damage, while the one in lane 1 keeps 140 health.
            var sim = Match(GameMode.Survival); P(sim, 0).level = 11;
            foreach (var p in sim.State.players) sim.Apply(new GameCommand { seat = p.seat, action = "ready" });
            sim.Step();
            var bandit = sim.State.fighters.Find(f => f.team == 1 && f.lane == 0);
            Assert.Equal((175, 175, 16), (bandit.hp, bandit.maxHp, bandit.damage));
            Assert.Equal(140, sim.State.fighters.Find(f => f.team == 1 && f.lane == 1).hp);
        }

        [Fact]
        public void ProphetRecruitsFromTheOfferAndRerollsAtRisingCost()
        {
            var sim = Match(GameMode.Versus, ArmyMode.Prophet); var p = P(sim, 0);
            Assert.Equal(5, p.offer.Length);
            Assert.False(sim.Apply(new GameCommand { action = "race", value = 1 }));
            for (int i = 0; i < 5; i++) Assert.True(sim.Apply(new GameCommand { action = "reroll" }));
            // Five rerolls are expected to cost 100 of the 300 starting gold in all, and a sixth
            // is refused.
            Assert.Equal(300 - 10 - 20 - 30 - 40, p.gold);
            Assert.False(sim.Apply(new GameCommand { action = "reroll" }));
            // Finds the lowest kind missing from the offer, which buy must refuse.
            int outside = 0; while (Array.IndexOf(p.offer, outside) >= 0) outside++;
            Assert.False(sim.Apply(new GameCommand { action = "buy", kind = outside }));
            Assert.True(sim.Apply(new GameCommand { action = "buy", kind = p.offer[0] }));
        }

        [Fact]
        public void ForfeitEndsACompetitionButNotAnExpedition()
        {
            var sim = Match(GameMode.Versus); sim.Forfeit(1);
            Assert.Equal((MatchPhase.Finished, 0), (sim.State.phase, sim.State.winnerTeam));
            // Without ConfigureCompetition, a forfeit is expected only to mark the seat and leave
            // the phase at Preparation.
            sim = new MatchSimulation(UnitCatalog.CreateDefault()); sim.AddPlayer("A"); sim.AddPlayer("B");
            sim.Apply(new GameCommand { action = "start" }); sim.Forfeit(1);
            Assert.Equal(MatchPhase.Preparation, sim.State.phase);
            Assert.True(P(sim, 1).forfeited);
        }

        [Fact]
        public void ConfigureCompetitionRefusesBadOptionsAndSeatedPlayers()
        {
            var sim = new MatchSimulation(UnitCatalog.CreateDefault());
            Assert.Throws<ArgumentException>(() => sim.ConfigureCompetition(GameMode.Versus, ArmyMode.Classic, 3));
            Assert.Throws<ArgumentException>(() => sim.ConfigureCompetition((GameMode)7, ArmyMode.Classic, 1));
            sim.ConfigureCompetition(GameMode.Versus, ArmyMode.Classic, 2, ranked: true);
            Assert.True(sim.State.ranked);
            sim.AddPlayer("A");
            Assert.False(sim.Apply(new GameCommand { action = "start" }));
            // Once a player is seated, reconfiguring throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => sim.ConfigureCompetition(GameMode.Versus, ArmyMode.Classic, 1));
        }
    }
}
