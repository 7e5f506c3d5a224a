/*
 * Holds the static faction data and the checks a rules asset must pass before a match uses it.
 * FactionCatalog supplies faction texts, builds the default spell list, looks spells up by id and
 * validates units against those spells. MatchRules is a Unity asset whose serialized arrays start
 * from the catalog defaults. Its ValidateCatalog runs the faction check and then the wave check.
 * Validation throws ArgumentException on the first rule that fails and does not collect further
 * errors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torralia
{
[Serializable]
public sealed class SpellSpec
{
    public string id, name, description;
    public SpellEffect effect;
    public int power, portrait;
}

[Serializable]
public sealed class SpellSlot { public string spellId; public int rank; }

public static class FactionCatalog
{
    /// <summary>
    /// A race that matches neither tested value falls through to the third name, and Edge below
    /// does the same.
    /// </summary>
    public static string Name(Race race) => race == Race.Orc ? "Orkové" : race == Race.Dwarf ? "Trpaslíci" : "Lidé";

    public static string Edge(Race race)
    {
        if (race == Race.Orc) return "Rychlost, zuřivost pod 50 % HP a drtivé útoky.";
        if (race == Race.Dwarf) return "Pevná zbroj a průrazné zbraně; pomalejší nástup.";
        return "Vyvážené formace, ochrana a nejsilnější léčení.";
    }

    /// <summary>
    /// Each call builds new SpellSpec objects, so a caller can edit the returned array without
    /// changing other copies. These ids are what SpellSlot.spellId refers to. The simulation reads
    /// power per effect: it is a flat bonus for most effects and is scaled by rank for unit Heal.
    /// </summary>
    public static SpellSpec[] CreateSpells() => new[] {
        new SpellSpec { id="renew", portrait=0, name="Obnova", effect=SpellEffect.Heal, power=32,
            description="Místo útoku obnoví 32 HP nejvíce zraněnému spojenci do 8 m; sílí s úrovní." },
        new SpellSpec { id="rune", portrait=1, name="Runové hojení", effect=SpellEffect.Heal, power=22,
            description="Místo útoku obnoví 22 HP spojenci do 8 m; sílí s úrovní." },
        new SpellSpec { id="spirit", portrait=2, name="Duch předků", effect=SpellEffect.Heal, power=20,
            description="Místo útoku obnoví 20 HP spojenci do 8 m; sílí s úrovní." },
        new SpellSpec { id="pierce", portrait=3, name="Průraz", effect=SpellEffect.Pierce, power=5,
            description="Útok ignoruje 5 bodů zbroje cíle." },
        new SpellSpec { id="cleave", portrait=4, name="Drtivý oblouk", effect=SpellEffect.Cleave, power=40,
            description="Další nepřátelé do 2,5 m od cíle utrpí 40 % základního zásahu." },
        new SpellSpec { id="fury", portrait=5, name="Zuřivost", effect=SpellEffect.Fury, power=40,
            description="Pod 50 % HP způsobuje o 40 % vyšší poškození." },
        new SpellSpec { id="guard", portrait=6, name="Ocelová přísaha", effect=SpellEffect.Guard, power=3,
            description="Trvale přidá 3 body zbroje bojové kopii." },
        new SpellSpec { id="drain", portrait=7, name="Krvavý hlad", effect=SpellEffect.Drain, power=20,
            description="Vrací 20 % skutečně odebraného zdraví přímým zásahem." }
    };

    /// <summary>
    /// Linear search that returns the first spell with the id, or null if none has it. Validate
    /// keeps ids unique, so the first match is the only one.
    /// </summary>
    public static SpellSpec Find(SpellSpec[] spells, string id)
    {
        foreach (var spell in spells) if (spell.id == id) return spell;
        return null;
    }

    /// <summary>
    /// Rank 0, or a rank beyond the upgrade list, keeps the base name. Otherwise rank n picks
    /// upgrades[n - 1]: with two upgrades, rank 2 shows the second upgrade name.
    /// </summary>
    public static string UnitName(UnitSpec unit, int rank) =>
        unit.upgrades == null || rank <= 0 || rank > unit.upgrades.Length ? unit.name : unit.upgrades[rank - 1];

    /// <summary>
    /// Needs at least 12 units, and at least four of each race as counted below.
    /// </summary>
    public static void Validate(UnitSpec[] units, SpellSpec[] spells)
    {
        if (units == null || units.Length < 12 || spells == null)
            throw new ArgumentException("Missing faction catalog.");
        // Spell ids must be non-blank and unique, power must be zero or more, and the effect must
        // be a defined enum value.
        var spellIds = new HashSet<string>();
        foreach (var spell in spells)
            if (spell == null || string.IsNullOrWhiteSpace(spell.id) || !spellIds.Add(spell.id) ||
                spell.power < 0 || !Enum.IsDefined(typeof(SpellEffect), spell.effect))
                throw new ArgumentException("Invalid spell.");
        var ids = new HashSet<string>();
        var perRace = new int[3];
        foreach (var unit in units)
        {
            if (unit == null || string.IsNullOrWhiteSpace(unit.id) || !ids.Add(unit.id) ||
                !Enum.IsDefined(typeof(Race), unit.race) || unit.cost <= 0 || unit.health <= 0 ||
                unit.cooldown <= 0 || unit.speed <= 0 || unit.damage < 0 || unit.armor < 0 ||
                unit.range <= 0 || unit.upgrades == null || unit.upgrades.Length > 2)
                throw new ArgumentException("Invalid unit.");
            // A unit needs one visual per tier: with two upgrades it needs exactly three distinct,
            // non-blank visuals.
            if (unit.visuals == null || unit.visuals.Length != unit.upgrades.Length + 1 ||
                new HashSet<string>(unit.visuals).Count != unit.visuals.Length)
                throw new ArgumentException("Each unit tier needs a distinct visual.");
            foreach (string visual in unit.visuals)
                if (string.IsNullOrWhiteSpace(visual)) throw new ArgumentException("Missing tier model.");
            // Counts units per race in a three-slot array indexed by the race's integer value.
            perRace[(int)unit.race]++;
            var assigned = new HashSet<string>();
            // A unit may have no spell list. Each slot must name a known spell, appear only once
            // on that unit, and unlock at a rank from 0 up to the number of upgrades.
            foreach (var slot in unit.spells ?? Array.Empty<SpellSlot>())
            {
                if (slot == null || FactionCatalog.Find(spells, slot.spellId) == null ||
                    !assigned.Add(slot.spellId) || slot.rank < 0 || slot.rank > unit.upgrades.Length)
                    throw new ArgumentException("Invalid spell assignment.");
            }
        }
        foreach (int count in perRace)
            if (count < 4) throw new ArgumentException("Each race needs four units.");
    }
}

[CreateAssetMenu(menuName = "Torralia/Match Rules")]
public sealed class MatchRules : ScriptableObject
{
    /// <summary>
    /// The catalogs fill these fields when the asset is created. Values stored on the asset replace
    /// them, and ValidateCatalog checks the stored arrays whatever their source.
    /// </summary>
    [SerializeField] UnitSpec[] units = UnitCatalog.CreateDefault();
    [SerializeField] SpellSpec[] spells = FactionCatalog.CreateSpells();
    [SerializeField] EnemySpec[] enemies = WaveCatalog.CreateEnemies();
    [SerializeField] WaveSpec[] waves = WaveCatalog.CreateWaves();
    public UnitSpec[] Units => units;
    public SpellSpec[] Spells => spells;
    public EnemySpec[] Enemies => enemies;
    public WaveSpec[] Waves => waves;

    /// <summary>
    /// Faction rules are checked first, so a bad unit or spell is reported before any enemy or wave
    /// problem.
    /// </summary>
    public void ValidateCatalog()
    {
        FactionCatalog.Validate(units, spells);
        WaveCatalog.Validate(enemies, waves, spells);
    }
}
}
