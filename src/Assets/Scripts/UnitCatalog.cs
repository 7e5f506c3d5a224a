/*
 * Builds the player unit roster in code: twelve core units, four per race, each with two named
 * promotions, and nine cheaper branch units with one promotion or none. The private factory U maps
 * positional stats onto UnitSpec and derives upgrade and visual lists from the race, while S
 * builds spell slots. Each roster is passed through CampVisualCatalog.Apply before it is returned.
 * CreateDefault joins the core units with the branch units into one array.
 */
using System;
using System.Collections.Generic;

namespace Torralia
{
    public static class UnitCatalog
    {
        /// <summary>
        /// Humans get the fixed name HumanRecruitFace; other races get their enum name plus
        /// Recruit, so Dwarf gives DwarfRecruit and Orc gives OrcRecruit.
        /// </summary>
        public static string BaseVisual(Race race) { return race == Race.Human ? "HumanRecruitFace" : race + "Recruit"; }
        /// <summary>
        /// Rank defaults to 0 when omitted, as in S("guard") for dwarf_guard.
        /// </summary>
        static SpellSlot S(string id, int rank = 0) { return new SpellSlot { spellId = id, rank = rank }; }

        /// <summary>
        /// Argument order matters: period is stored as cooldown and animation as animationRole.
        /// Visuals always get three entries, one per tier: the base visual, the race name, and the
        /// race name plus Epic, so Orc gives OrcRecruit, Orc, OrcEpic.
        /// </summary>
        static UnitSpec U(string id, Race race, string name, string role, string second, string third,
            int cost, int hp, int damage, int armor, int period, int range, int speed, int portrait, int animation,
            params SpellSlot[] spells)
        {
            return new UnitSpec
            {
                id = id, race = race, name = name, role = role,
                upgrades = new[] { second, third },
                visuals = new[] { BaseVisual(race), race.ToString(), race + "Epic" },
                cost = cost, health = hp, damage = damage, armor = armor, cooldown = period,
                range = range, speed = speed, portrait = portrait, animationRole = animation, spells = spells
            };
        }

        public static UnitSpec[] CreateDefault()
        {
            // Each row reads cost, health, damage, armor, cooldown, range, speed, portrait,
            // animation role. For example, human_guard is cost 60, health 400, damage 24, armor 4,
            // cooldown 20, range 135, speed 14, portrait 8 and role 0. Portraits run 0–3 for
            // dwarves, 4–7 for orcs and 8–11 for humans.
            UnitSpec[] units = {
                U("human_guard", Race.Human, "Pěšák", "Ochrana přední linie", "Rytíř", "Paladin", 60, 400, 24, 4, 20, 135, 14, 8, 0,
                    S("guard", 1)),
                U("human_archer", Race.Human, "Lučištník", "Přesná palba", "Hraničář", "Ostrostřelec", 75, 190, 36, 0, 22, 570, 15, 9, 1,
                    S("pierce", 1)),
                U("human_cleric", Race.Human, "Akolyta", "Léčení formace", "Kněz", "Velekněz", 100, 220, 14, 1, 25, 480, 12, 10, 2,
                    S("renew"), S("guard", 2)),
                U("human_duelist", Race.Human, "Šermíř", "Rychlý obchvat", "Duelista", "Mistr čepele", 130, 330, 50, 2, 16, 145, 20, 11, 3,
                    S("pierce", 1)),

                U("dwarf_guard", Race.Dwarf, "Štítonoš", "Těžká zbroj", "Železný strážce", "Horský král", 70, 460, 22, 8, 25, 140, 10, 0, 0,
                    S("guard")),
                U("dwarf_rifle", Race.Dwarf, "Střelec", "Průrazná palba", "Puškař", "Hromovládce", 90, 210, 48, 2, 30, 620, 11, 1, 1,
                    S("pierce")),
                U("dwarf_rune", Race.Dwarf, "Runotepec", "Runové léčení", "Runový kněz", "Pán run", 100, 290, 18, 5, 27, 450, 10, 2, 2,
                    S("rune"), S("guard", 1)),
                U("dwarf_breaker", Race.Dwarf, "Kladivář", "Plošné údery", "Drtič", "Rozbíječ hor", 135, 400, 48, 5, 28, 155, 12, 3, 0,
                    S("cleave"), S("pierce", 2)),

                U("orc_guard", Race.Orc, "Bojovník", "Zuřivá přední linie", "Železný tesák", "Válečný náčelník", 60, 380, 27, 2, 20, 145, 17, 4, 0,
                    S("fury")),
                U("orc_hunter", Race.Orc, "Lovec", "Pohyblivé oštěpy", "Stopař", "Lovec lebek", 75, 200, 34, 0, 21, 520, 18, 5, 1,
                    S("fury"), S("pierce", 1)),
                U("orc_shaman", Race.Orc, "Šaman", "Duchové a léčení", "Věštec", "Hlas předků", 95, 250, 21, 1, 24, 430, 15, 6, 2,
                    S("spirit"), S("fury", 1)),
                U("orc_berserker", Race.Orc, "Zuřivec", "Rychlý krvavý nápor", "Berserk", "Avatar války", 130, 340, 48, 1, 17, 145, 23, 7, 3,
                    S("fury"), S("drain", 1), S("cleave", 2)),
            };
            // Only the duelist's second-tier visual is replaced, so its visuals become
            // HumanRecruitFace, HumanDuelist, HumanEpic.
            foreach (var unit in units) if (unit.id == "human_duelist") unit.visuals[1] = "HumanDuelist";
            var all = new List<UnitSpec>(units);
            all.AddRange(CreateLimitedBranches());
            return CampVisualCatalog.Apply(all.ToArray());
        }

        // Deliberately shallow branches: at most one promotion.
        public static UnitSpec[] CreateLimitedBranches()
        {
            // Several branch units reuse a core unit's portrait and animation role; for example,
            // human_militia shares portrait 8 and role 0 with human_guard.
            var units = new[] {
                U("human_militia", Race.Human, "Domobranec", "Levná dočasná přední linie", "", "", 35, 210, 15, 1, 23, 135, 14, 8, 0),
                U("human_squire", Race.Human, "Panoš", "Dostupná ochrana", "Zbrojnoš", "", 55, 300, 19, 3, 23, 140, 13, 8, 0,
                    S("guard", 1)),
                U("human_apprentice", Race.Human, "Učedník", "Dostupné léčení", "Léčitel", "", 80, 150, 10, 0, 30, 420, 13, 10, 2,
                    S("renew", 1)),
                U("dwarf_miner", Race.Dwarf, "Horník", "Levný průraz krumpáčem", "", "", 45, 230, 19, 3, 27, 140, 10, 3, 0,
                    S("pierce", 0)),
                U("dwarf_apprentice", Race.Dwarf, "Kovářův učeň", "Rostoucí ochrana", "Kovář", "", 60, 310, 22, 4, 26, 145, 10, 0, 0,
                    S("guard", 1)),
                U("dwarf_slinger", Race.Dwarf, "Práčník", "Dostupná střelba", "Kušník", "", 55, 150, 25, 1, 28, 490, 11, 1, 1,
                    S("pierce", 1)),
                U("orc_raider", Race.Orc, "Nájezdník", "Levná rychlá jednotka", "", "", 40, 190, 20, 0, 19, 145, 22, 7, 3,
                    S("fury", 0)),
                U("orc_tracker", Race.Orc, "Honák", "Rychlé oštěpy", "Lovčí", "", 55, 170, 23, 0, 23, 450, 20, 5, 1,
                    S("fury", 1)),
                U("orc_initiate", Race.Orc, "Zasvěcenec", "Dostupná duchovní podpora", "Zaklínač", "", 70, 200, 14, 0, 28, 400, 16, 6, 2,
                    S("spirit", 1)),
            };
            for (int i = 0; i < units.Length; ++i)
            {
                // Only the first promotion name is kept, and an empty one means no promotion at
                // all. The third-tier argument is always empty in this table and is dropped. For
                // example, human_squire ends with upgrades [Zbrojnoš] and human_militia with none.
                units[i].upgrades = string.IsNullOrEmpty(units[i].upgrades[0]) ? Array.Empty<string>() : new[] { units[i].upgrades[0] };
                // Replaces the three-entry list U built so that the visual count matches the tier
                // count: human_militia gets only HumanRecruitFace, and human_squire gets
                // HumanRecruitFace and Human.
                units[i].visuals = units[i].upgrades.Length == 0
                    ? new[] { BaseVisual(units[i].race) }
                    : new[] { BaseVisual(units[i].race), units[i].race.ToString() };
            }
            return CampVisualCatalog.Apply(units);
        }
    }
}
