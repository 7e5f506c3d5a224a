/*
 * Defines enemy types and the ten campaign waves as code data, and checks them for consistency.
 * Enemies are built by the private factory E, which turns spell ids into slots, and then get
 * portraits by table position. Waves list enemy ids, where a repeated id means several of that
 * enemy. Validate ties the data together: each enemy must be well-formed with resolvable spells,
 * and each wave must be non-empty and name only ids that Find can locate.
 */
using System;
using System.Collections.Generic;

namespace Torralia
{
    /// <summary>
    /// portrait is not set by E; CreateEnemies assigns it afterwards from table position.
    /// </summary>
    [Serializable]
    public sealed class EnemySpec
    {
        public string id, name, description, attackType, visual;
        public int portrait, health, damage, armor, cooldown, range, speed;
        public SpellSlot[] spells;
    }

    /// <summary>
    /// enemies holds enemy ids, not objects; the first wave lists bandit four times.
    /// </summary>
    [Serializable] public sealed class WaveSpec { public string name, lesson; public string[] enemies; }
    public static class WaveCatalog
    {
        /// <summary>
        /// Each E row gives health, damage, armor, cooldown, range and speed, then optional spell
        /// ids. For example, bandit is 140 health, 13 damage, 0 armor, cooldown 25, range 140 and
        /// speed 13.
        /// </summary>
        public static EnemySpec[] CreateEnemies()
        {
            EnemySpec[] enemies = {
                E("bandit", "Bandita", "Lehký bojovník. Udrž jej před vlastními střelci.", "Sečný", "Bandit", 140, 13, 0, 25, 140, 13),
                E("wolf", "Vlkodlak", "Rychlá šelma s nízkou zbrojí. Chraň zadní řady formací.", "Drápy", "Beast", 130, 18, 0, 17, 135, 25),
                E("archer", "Pytlák", "Střílí z dálky. Obchvat rychlou jednotkou zkrátí dobu pod palbou.", "Bodný projektil", "Bandit", 160, 28, 1, 27, 610, 12),
                E("iron", "Železný lapka", "Těžká zbroj snižuje běžné zásahy. Použij Průraz.", "Drtivý", "Bandit", 340, 25, 14, 29, 150, 10),
                E("alpha", "Alfa šelma", "Boss: pod polovinou zdraví zuří. Soustřeď palbu a udrž léčení.", "Drápy", "Beast", 1100, 40, 4, 21, 175, 21, "fury"),
                E("shaman", "Temný věštec", "Léčí raněné spojence. Rychlý obchvat pomůže narušit jeho zázemí.", "Magický projektil", "Bandit", 250, 18, 2, 25, 470, 12, "spirit"),
                E("ogre", "Zlobr", "Plošný úder trestá shluky. Rozestav střelce do více řad.", "Drtivý oblouk", "Ogre", 650, 42, 6, 32, 185, 11, "cleave"),
                E("vampire", "Krvavá šelma", "Vrací si zdraví útoky. Tvrdá přední linie a soustředěná palba omezí její výdrž.", "Drápy / vysátí", "Beast", 430, 35, 3, 20, 150, 22, "drain"),
                E("warden", "Strážce trhliny", "Finální boss: zbroj, plošný útok a zuřivost. Kombinuj průraz, léčení a rozestupy.", "Drtivý / zuřivost", "Ogre", 2500, 65, 12, 27, 210, 12, "cleave", "fury"),
            };
            // Portrait equals table position, so bandit gets 0 and warden 8; reordering this table
            // changes every enemy's portrait.
            for (int i = 0; i < enemies.Length; ++i) enemies[i].portrait = i;
            return enemies;
        }
        /// <summary>
        /// Each spell id becomes a slot with only spellId set, so rank is left at its default;
        /// period is stored as cooldown.
        /// </summary>
        static EnemySpec E(string id, string name, string description, string attack, string visual,
            int hp, int damage, int armor, int period, int range, int speed, params string[] spells)
        {
            var slots = new SpellSlot[spells.Length];
            for (int i = 0; i < slots.Length; ++i) slots[i] = new SpellSlot { spellId = spells[i] };
            return new EnemySpec { id = id, name = name, description = description, attackType = attack, visual = visual,
                health = hp, damage = damage, armor = armor, cooldown = period, range = range, speed = speed, spells = slots };
        }
        static WaveSpec W(string name, string lesson, params string[] enemies) { return new WaveSpec { name = name, lesson = lesson, enemies = enemies }; }
        /// <summary>
        /// Exactly ten waves, the count Validate demands; every id listed here must exist in
        /// CreateEnemies or validation fails.
        /// </summary>
        public static WaveSpec[] CreateWaves()
        {
            return new[] {
                W("Přepadení", "Základ: odolná přední řada, střelci za ní.", "bandit", "bandit", "bandit", "bandit"),
                W("Hladová smečka", "Rychlé šelmy: nenech léčitele a střelce bez ochrany.", "wolf", "wolf", "wolf", "bandit", "bandit"),
                W("Šípy ze stínů", "Dosah: rychlý obchvat se dostane k pytlákům.", "bandit", "bandit", "archer", "archer", "archer"),
                W("Železná zeď", "Zbroj: odemkni nebo najmi Průraz.", "iron", "iron", "iron", "archer", "bandit"),
                W("Alfa", "Boss: léčení udrží linii během zuřivosti.", "alpha", "wolf", "wolf", "wolf", "archer"),
                W("Kult předků", "Podpora: naruš zadní řadu léčitelů obchvatem.", "iron", "iron", "wolf", "shaman", "shaman", "archer"),
                W("Drtivá síla", "Plošný útok: rozestupy sníží počet zasažených spojenců.", "ogre", "ogre", "bandit", "archer", "archer"),
                W("Krvavý lov", "Vysávání: silná zbroj a vysoké poškození porazí regeneraci.", "vampire", "vampire", "wolf", "wolf", "shaman", "archer"),
                W("Spojené hordy", "Kombinuj průraz, léčení a rychlou útočnou skupinu.", "ogre", "iron", "iron", "vampire", "archer", "archer", "shaman"),
                W("Strážce trhliny", "Závěrečná zkouška: rozestupy, průraz a přežití zuřivosti.", "warden", "iron", "vampire", "shaman", "archer", "archer"),
            };
        }
        /// <summary>
        /// Linear search using ordinal string equality; returns the first matching index, or -1
        /// when no id matches.
        /// </summary>
        public static int Find(EnemySpec[] enemies, string id)
        {
            for (int i = 0; i < enemies.Length; ++i) if (enemies[i].id == id) return i;
            return -1;
        }

        /// <summary>
        /// Throws ArgumentException at the first problem found and returns normally on success;
        /// enemies are checked before waves.
        /// </summary>
        public static void Validate(EnemySpec[] enemies, WaveSpec[] waves, SpellSpec[] spells)
        {
            // A null enemy or wave array, or any wave count other than ten, fails before anything
            // else is inspected.
            if (enemies == null || waves == null || waves.Length != 10) throw new ArgumentException("Ten waves required.");
            // HashSet.Add returns false for an id already seen, so a duplicate enemy id fails the
            // check.
            var names = new HashSet<string>();
            foreach (var enemy in enemies)
            {
                // Health, cooldown, speed and range must be positive, while damage and armor may
                // be zero, as the bandit's armor 0 is.
                if (enemy == null || string.IsNullOrWhiteSpace(enemy.id) || !names.Add(enemy.id) ||
                    enemy.health <= 0 || enemy.cooldown <= 0 || enemy.speed <= 0 ||
                    enemy.damage < 0 || enemy.armor < 0 || enemy.range <= 0) throw new ArgumentException("Invalid enemy.");
                // A null spell array counts as no spells; otherwise each slot must be non-null and
                // its spellId must resolve through FactionCatalog.Find against the given spell
                // list.
                foreach (var slot in enemy.spells ?? Array.Empty<SpellSlot>()) if (slot == null || FactionCatalog.Find(spells, slot.spellId) == null) throw new ArgumentException("Invalid enemy spell.");
            }
            foreach (var wave in waves)
            {
                // A wave must list at least one enemy id.
                if (wave == null || wave.enemies == null || wave.enemies.Length == 0) throw new ArgumentException("Empty wave.");
                // Enemy ids were already checked to be non-blank, so a null or unknown id here
                // finds no match, Find returns -1, and validation fails.
                foreach (var id in wave.enemies) if (Find(enemies, id) < 0) throw new ArgumentException("Unknown wave enemy.");
            }
        }
    }
}
