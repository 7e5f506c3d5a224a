/*
 * Checks that the default match rules pass validation, and that planting one fault in fresh unit,
 * spell, enemy or wave catalogs makes the matching Validate throw ArgumentException.
 */
using System;
using UnityEngine;
using Xunit;

namespace Torralia.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void DefaultRulesValidate() { ScriptableObject.CreateInstance<MatchRules>().ValidateCatalog(); }

        [Theory]
        [InlineData("unit cost"), InlineData("unit visuals"), InlineData("unit spell"), InlineData("race count"), InlineData("spell")]
        public void BrokenFactionCatalogIsRefused(string fault)
        {
            // Each case builds fresh catalogs and breaks exactly one thing, so the throw can only
            // come from that fault.
            var units = UnitCatalog.CreateDefault(); var spells = FactionCatalog.CreateSpells();
            if (fault == "unit cost") units[0].cost = 0;
            if (fault == "unit visuals") units[0].visuals = new[] { "A", "A", "B" };
            if (fault == "unit spell") units[0].spells = new[] { new SpellSlot { spellId = "missing" } };
            // Dropping the first four units leaves a unit list the race check is expected to
            // refuse.
            if (fault == "race count") units = units[4..];
            // Gives the second spell the first one's id, a duplicate.
            if (fault == "spell") spells[1].id = spells[0].id;
            Assert.Throws<ArgumentException>(() => FactionCatalog.Validate(units, spells));
        }

        [Theory]
        [InlineData("enemy health"), InlineData("enemy spell"), InlineData("wave count"), InlineData("wave enemy"), InlineData("empty wave")]
        public void BrokenWaveCatalogIsRefused(string fault)
        {
            var enemies = WaveCatalog.CreateEnemies(); var waves = WaveCatalog.CreateWaves(); var spells = FactionCatalog.CreateSpells();
            if (fault == "enemy health") enemies[0].health = 0;
            if (fault == "enemy spell") enemies[4].spells[0].spellId = "missing";
            // Dropping the first wave leaves one wave too few.
            if (fault == "wave count") waves = waves[1..];
            if (fault == "wave enemy") waves[0].enemies[0] = "dragon";
            if (fault == "empty wave") waves[3].enemies = Array.Empty<string>();
            Assert.Throws<ArgumentException>(() => WaveCatalog.Validate(enemies, waves, spells));
        }
    }
}
