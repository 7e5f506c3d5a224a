/*
 * Defines the serializable catalog payload and the integer combat simulation that advances a match
 * by one tick. Combat.Step runs in two passes over the shared fighter list: first each living
 * fighter updates its cooldown, retreat state, target, healing, attack or movement, then every
 * pair in the same lane is pushed apart if closer than 130 units. Damage reduces raw damage by
 * armor and is used for direct and splash hits. Move walks a fighter toward a point and clamps it
 * to the field bounds.
 */
using System;

namespace Torralia
{
    [Serializable]
    public sealed class CatalogSnapshot { public int protocol = OnlineProtocol.Version; public UnitSpec[] units; public SpellSpec[] spells; public EnemySpec[] enemies; public WaveSpec[] waves; }
    public static class Combat
    {
        /// <summary>
        /// Armor divides damage by 1 + 0.06 per point, with a floor of 1; for example, raw 50
        /// against armor 10 gives 5000 / 160 = 31. Negative armor, such as armor minus pierce going
        /// below zero, counts as 0.
        /// </summary>
        public static int Damage(int raw, int armor) { return Math.Max(1, raw * 100 / (100 + Math.Max(0, armor) * 6)); }
        public static void Step(MatchState state, UnitSpec[] units)
        {
            // Ticks since the current phase began; fighters on team 0 or owned by a seat with the
            // Charge order skip their whole turn until this reaches 60.
            int age = state.tick - state.phaseTick;
            foreach (Fighter f in state.fighters)
            {
                if (f.hp <= 0) continue;
                if (f.cooldown > 0) f.cooldown--;
                if (f.team != 0 && f.ownerSeat < 0 || (f.order != Order.Charge || age >= 60))
                {
                if ((f.team == 0 || f.ownerSeat >= 0) && f.order == Order.Flee)
                {
                    // Hysteresis: retreat starts below half health and ends at three quarters or
                    // more, so with maxHp 100 it starts at 49 and stops at 75.
                    if (f.hp * 2 < f.maxHp) f.fleeing = true;
                    if (f.hp * 4 >= f.maxHp * 3) f.fleeing = false;
                    // A retreating fighter runs toward its own end of the field and regains 8 hp
                    // every 20th tick instead of fighting.
                    if (f.fleeing) { Move(f, f.x, f.ownerSeat >= 0 && f.team == 1 ? 2300 : -2300); if (state.tick % 20 == 0) f.hp = Math.Min(f.maxHp, f.hp + 8); continue; }
                }
                // The nearest living enemy in the same lane, compared by squared distance; on a
                // tie the earlier fighter in the list is kept.
                Fighter target = null; long best = long.MaxValue;
                foreach (Fighter other in state.fighters)
                {
                    if (other.hp <= 0 || other.team == f.team || other.lane != f.lane) continue;
                    long d = Distance(f, other); if (d < best) { best = d; target = other; }
                }
                f.target = target == null ? -1 : target.id;
                if (target == null) continue;
                if (f.heal > 0 && f.cooldown == 0)
                {
                    Fighter ally = null;
                    foreach (Fighter other in state.fighters)
                    {
                        if (other.hp <= 0 || other.team != f.team || other.lane != f.lane || other.hp >= other.maxHp || Distance(f, other) >= 800 * 800) continue;
                        // Picks the ally with the lowest hp fraction by cross-multiplying, so no
                        // division is needed; allies must be hurt and closer than 800 units.
                        if (ally == null || other.hp * ally.maxHp < ally.hp * other.maxHp) ally = other;
                    }
                    if (ally != null) { ally.hp = Math.Min(ally.maxHp, ally.hp + f.heal); f.target = ally.id; f.cooldown = f.period; f.attackTick = state.tick; continue; }
                }
                // The range is squared as a long to match the squared distance without overflow.
                if (best <= (long)f.range * f.range)
                {
                    if (f.cooldown == 0)
                    {
                        // Fury adds a percentage when the attacker is below half health; damage 20
                        // with fury 50 gives 20 * 150 / 100 = 30.
                        int raw = f.damage * (100 + (f.hp * 2 < f.maxHp ? f.fury : 0)) / 100;
                        // Clamping to the target's hp keeps hp from going negative and limits
                        // drain to the damage actually dealt.
                        int amount = Math.Min(target.hp, Damage(raw, target.armor - f.pierce)); target.hp -= amount;
                        if (f.drain > 0) f.hp = Math.Min(f.maxHp, f.hp + amount * f.drain / 100);
                        // Splash hits every other enemy within 250 units of the target for the
                        // cleave percentage of raw damage, against the full armor of each extra
                        // target with no pierce.
                        if (f.cleave > 0) foreach (Fighter extra in state.fighters) if (extra != target && extra.hp > 0 && extra.team != f.team && extra.lane == f.lane && Distance(target, extra) <= 250L * 250) extra.hp = Math.Max(0, extra.hp - Damage(raw * f.cleave / 100, extra.armor));
                        f.cooldown = f.period; f.attackTick = state.tick;
                    }
                }
                else
                {
                    // Flanking fighters first head for x ±950, z ±600, mirrored for seat-owned
                    // team 1 fighters, until they pass 500 along their forward z. After that they
                    // move straight at the target.
                    if ((f.team == 0 || f.ownerSeat >= 0) && (f.order == Order.FlankLeft || f.order == Order.FlankRight) && f.z * (f.ownerSeat >= 0 && f.team == 1 ? -1 : 1) < 500) Move(f, (f.order == Order.FlankLeft ? -950 : 950) * (f.ownerSeat >= 0 && f.team == 1 ? -1 : 1), f.ownerSeat >= 0 && f.team == 1 ? -600 : 600);
                    else Move(f, target.x, target.z);
                }
                }
            }
            // Separation pass: 16900 is 130 squared. A pair 100 apart gets push = min(8, 15) = 8,
            // so with dx = 100 each one moves 8 units away from the other.
            for (int left = 0; left < state.fighters.Count; left++)
            {
                Fighter first = state.fighters[left]; if (first.hp <= 0) continue;
                for (int right = left + 1; right < state.fighters.Count; right++)
                {
                    Fighter second = state.fighters[right]; if (second.hp <= 0 || first.lane != second.lane) continue;
                    int dx = first.x - second.x, dz = first.z - second.z; long distance = (long)dx * dx + (long)dz * dz;
                    if (distance >= 16900) continue;
                    // Fighters on exactly the same spot have no direction, so they are nudged 3
                    // units apart along x.
                    if (distance == 0) { first.x -= 3; second.x += 3; continue; }
                    int actual = (int)Math.Sqrt(distance), push = Math.Min(8, (130 - actual) / 2);
                    int pushX = dx * push / Math.Max(1, actual), pushZ = dz * push / Math.Max(1, actual);
                    first.x += pushX; second.x -= pushX; first.z += pushZ; second.z -= pushZ;
                }
            }
        }
        /// <summary>
        /// Squared distance in long, so the products can exceed int range without overflowing.
        /// </summary>
        private static long Distance(Fighter a, Fighter b) { long x = a.x - b.x, z = a.z - b.z; return x * x + z * z; }
        private static void Move(Fighter f, int x, int z)
        {
            // The step is capped at the fighter's speed; integer division truncates each component
            // toward zero.
            int dx = x - f.x, dz = z - f.z; int distance = (int)Math.Sqrt((double)dx * dx + (double)dz * dz);
            if (distance == 0) return;
            int step = Math.Min(f.speed, distance); f.x += dx * step / distance; f.z += dz * step / distance;
            // Keeps fighters inside the field, x within ±1050 and z within ±2500.
            f.x = Math.Max(-1050, Math.Min(1050, f.x)); f.z = Math.Max(-2500, Math.Min(2500, f.z));
        }
    }
}
