/*
 * Sets up small fighter line-ups by hand, runs one Combat.Step on them and checks the exact
 * health, position, target and cooldown each rule is expected to produce.
 */
using Xunit;

namespace Torralia.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// Every test fighter has 1000 max health, 100 damage, a 10-tick period, range 200 and
        /// speed 10; team 0 belongs to seat 0 and any other team to no seat (-1).
        /// </summary>
        static Fighter F(int id, int team, int x, int z, int hp = 1000) =>
            new Fighter { id = id, team = team, x = x, z = z, hp = hp, maxHp = 1000, damage = 100, period = 10, range = 200, speed = 10, ownerSeat = team == 0 ? 0 : -1 };
        static MatchState Step(params Fighter[] fighters)
        {
            var state = new MatchState { tick = 100 }; state.fighters.AddRange(fighters);
            Combat.Step(state, UnitCatalog.CreateDefault()); return state;
        }

        [Fact]
        public void ArmourPierceFuryAndDrainShapeAStrike()
        {
            // The three attacker and target pairs sit on lanes 0, 1 and 2, each target 150 away,
            // inside the 200 range.
            Fighter plain = F(1, 0, 0, 0), armoured = F(2, 1, 0, 150); armoured.armor = 10;
            Fighter piercing = F(3, 0, 0, 0), armoured2 = F(4, 1, 0, 150); piercing.lane = armoured2.lane = 1; piercing.pierce = 5; armoured2.armor = 10;
            Fighter furious = F(5, 0, 0, 0, 400), victim = F(6, 1, 0, 150); furious.lane = victim.lane = 2; furious.fury = 40; furious.drain = 20; victim.cooldown = 5;
            Step(plain, armoured, piercing, armoured2, furious, victim);
            Assert.Equal(1000 - 62, armoured.hp);
            Assert.Equal(1000 - 76, armoured2.hp);
            Assert.Equal(1000 - 140, victim.hp);
            Assert.Equal(400 + 28, furious.hp);
            // After striking, the plain attacker's cooldown is expected to equal its 10-tick
            // period.
            Assert.Equal(10, plain.cooldown);
        }

        [Fact]
        public void HealerMendsTheMostWoundedAllyInReach()
        {
            Fighter healer = F(1, 0, 0, 0), enemy = F(2, 1, 0, 2400), near = F(3, 0, 300, 0, 500), far = F(4, 0, 0, -900, 200), worst = F(5, 0, -300, 0, 300);
            healer.heal = 30;
            Step(healer, enemy, near, far, worst);
            // Only worst, 300 away and the most wounded in reach, gets the 30; far has less health
            // but stands 900 away.
            Assert.Equal((330, 500, 200), (worst.hp, near.hp, far.hp));
            Assert.Equal(worst.id, healer.target);
        }

        [Fact]
        public void CleaveHitsOnlyEnemiesNearTheTarget()
        {
            Fighter cleaver = F(1, 0, 0, 0), target = F(2, 1, 0, 150), beside = F(3, 1, 0, 350), away = F(4, 1, 0, 450);
            cleaver.cleave = 40;
            Step(cleaver, target, beside, away);
            // Beside, 200 from the target, takes 40, while away, 300 from it, takes nothing.
            Assert.Equal((900, 960, 1000), (target.hp, beside.hp, away.hp));
        }

        [Fact]
        public void FleeOrderRetreatsBelowHalfHealthUntilThreeQuarters()
        {
            Fighter runner = F(1, 0, 0, 0, 400), enemy = F(2, 1, 0, 1000); runner.order = Order.Flee;
            Step(runner, enemy);
            Assert.True(runner.fleeing);
            Assert.Equal((-10, 408), (runner.z, runner.hp));
            // 750 is three quarters of 1000, the point where fleeing is expected to stop.
            runner.hp = 750;
            Step(runner, enemy);
            Assert.False(runner.fleeing);
            Assert.Equal(0, runner.z);
        }
    }
}
