/*
 * Chooses an attack's shape, colour, width, spark count and sound from a unit id, race, role and
 * healing flag, then plays it as a short line animation that ends in a particle burst. Spawn
 * attaches a CombatEffect and a LineRenderer to a new child object. Update moves a projectile or
 * sweeps a twelve-point arc until the duration runs out, and then Burst creates the impact
 * particles. Burst hands the per-effect material to a ParticleCleanup, so the material lives as
 * long as the burst rather than the line.
 */
using UnityEngine;

namespace Torralia
{
    public struct CombatStyle
    {
        public ShotShape shape;
        public Color color;
        public int sparks;
        public float width;
        public string sound;
        /// <summary>
        /// The first substring that matches wins, so an id containing both archer and rifle becomes
        /// an arrow. The role 2 or healing branch applies only when no ranged substring matched.
        /// The berserker or raider check runs after the chain and can recolour any result. id must
        /// not be null.
        /// </summary>
        public static CombatStyle For(string id, Race race, int role, bool healing)
        {
            CombatStyle style = new CombatStyle { shape = ShotShape.Slash, color = new Color(0.95f, 0.72f, 0.38f), sparks = 9, width = 0.055f, sound = "Sword" };
            if (id.Contains("archer") || id.Contains("poacher")) { style.shape = ShotShape.Arrow; style.sound = "Bow"; style.color = new Color(0.75f, 0.83f, 0.53f); }
            else if (id.Contains("rifle")) { style.shape = ShotShape.Bullet; style.sound = "Gun"; style.color = new Color(1f, 0.77f, 0.25f); }
            else if (id.Contains("hunter") || id.Contains("tracker")) { style.shape = ShotShape.Spear; style.sound = "Spear"; style.color = new Color(0.9f, 0.65f, 0.34f); }
            else if (id.Contains("slinger")) { style.shape = ShotShape.Arrow; style.sound = "Bow"; style.color = new Color(0.7f, 0.8f, 0.85f); }
            else if (role == 2 || healing)
            {
                style.shape = race == Race.Dwarf ? ShotShape.Light : race == Race.Human ? ShotShape.Rune : ShotShape.Spirit;
                style.sound = "Magic";
                style.color = race == Race.Dwarf ? new Color(0.3f, 0.85f, 1f) : race == Race.Human ? new Color(1f, 0.86f, 0.44f) : new Color(0.35f, 1f, 0.6f);
                style.width = 0.13f;
            }
            else if (id.Contains("breaker") || id.Contains("miner") || id.Contains("ogre")) { style.shape = ShotShape.Hammer; style.sparks = 18; style.width = 0.12f; style.sound = "Hammer"; }
            else if (id.Contains("wolf") || id.Contains("beast")) { style.shape = ShotShape.Claw; style.sound = "Claw"; style.color = new Color(0.76f, 0.8f, 0.82f); }
            if (id.Contains("berserker") || id.Contains("raider")) { style.color = new Color(1f, 0.43f, 0.19f); style.sound = "Axe"; style.width = 0.09f; }
            // hash stays within 0 to 96. For id "ab", 97 % 97 gives 0 and then 98 % 97 gives 1, so
            // sparks gain 1 and width is scaled by 0.935. Over all ids this adds 0 to 4 sparks and
            // a width factor of 0.9 to 1.11.
            int hash = 0; foreach (char c in id) hash = (hash * 31 + c) % 97;
            style.sparks += hash % 5; style.width *= 0.9f + (hash % 7) * 0.035f;
            return style;
        }
    }

    public sealed class CombatEffect : MonoBehaviour
    {
        Vector3 start, end; float age, duration; CombatStyle style; bool projectile, healing; Material material; LineRenderer line;
        public static void Spawn(Vector3 from, Vector3 to, CombatStyle style, bool healing, Transform owner)
        {
            GameObject child = new GameObject("Combat " + style.shape); child.transform.SetParent(owner, false);
            CombatEffect effect = child.AddComponent<CombatEffect>();
            effect.start = from; effect.end = to; effect.style = style; effect.healing = healing;
            // Every shape except Slash, Hammer and Claw travels from start to end; the other three
            // play as an arc at the target.
            effect.projectile = style.shape != ShotShape.Slash && style.shape != ShotShape.Hammer && style.shape != ShotShape.Claw;
            // Projectile time is distance over speed, clamped to 0.06 to 0.5 s. An arrow over 13
            // units takes 13/26 = 0.5 s, and a bullet over 7 units takes 0.1 s. Melee arcs always
            // last 0.22 s.
            effect.duration = effect.projectile ? Mathf.Clamp(Vector3.Distance(from, to) / (style.shape == ShotShape.Bullet ? 70f : 26f), 0.06f, 0.5f) : 0.22f;
            effect.material = new Material(Shader.Find("Sprites/Default")); effect.line = child.AddComponent<LineRenderer>(); effect.line.sharedMaterial = effect.material;
            effect.line.widthMultiplier = style.width; effect.line.startColor = style.color; effect.line.endColor = new Color(style.color.r, style.color.g, style.color.b, 0.15f);
            // Two points draw a projectile's head and tail, and twelve points draw the melee arc.
            effect.line.positionCount = effect.projectile ? 2 : 12; child.transform.position = from;
        }
        void Update()
        {
            age += Time.deltaTime; float t = Mathf.Clamp01(age / duration);
            if (projectile)
            {
                float lift = (style.shape == ShotShape.Arrow || style.shape == ShotShape.Spear) ? 0.5f : style.shape == ShotShape.Spirit ? 0.25f : 0f;
                // Arrows and spears rise up to 0.5 and spirit shots up to 0.25 at mid-flight (t =
                // 0.5), then land on end.
                Vector3 point = Vector3.Lerp(start, end, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * lift;
                Vector3 direction = (end - start).normalized;
                float length = style.shape == ShotShape.Spear ? 1f : style.shape == ShotShape.Arrow ? 0.65f : style.shape == ShotShape.Bullet ? 0.35f : 0.3f;
                // The tail trails behind the head, opposite the start-to-end direction, at a fixed
                // length for each shape.
                line.SetPosition(0, point); line.SetPosition(1, point - direction * length);
            }
            else
            {
                for (int i = 0; i < 12; i++)
                {
                    // At t = 0 the points span 0 to 0.8π around end, in the X/Y plane and 0.3
                    // below it. The whole arc rotates by 0.5π by the time t reaches 1.
                    float angle = (i / 11f * 0.8f + t * 0.5f) * Mathf.PI;
                    float length = style.shape == ShotShape.Hammer ? 0.6f : 0.8f;
                    line.SetPosition(i, end + new Vector3(Mathf.Cos(angle) * length, Mathf.Sin(angle) * length - 0.3f, 0f));
                }
                // Only the arcs fade here; projectiles keep the colours set in Spawn.
                Color fading = style.color; fading.a = 1f - t; line.startColor = fading; line.endColor = new Color(fading.r, fading.g, fading.b, 0f);
            }
            // Burst must run before Destroy because it reads end and takes over the material.
            if (age >= duration) { Burst(); Destroy(gameObject); }
        }
        void Burst()
        {
            GameObject burst = new GameObject("Impact " + style.shape); burst.transform.SetParent(transform.parent, false); burst.transform.position = end;
            // The new system is stopped first, because its main duration cannot be set while it is
            // playing.
            ParticleSystem particles = burst.AddComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main; main.loop = false; main.duration = 0.55f; main.startLifetime = healing ? 0.65f : 0.32f; main.startSpeed = healing ? 0.8f : style.shape == ShotShape.Hammer ? 3f : 1.8f;
            main.startSize = style.shape == ShotShape.Rune ? 0.14f : 0.07f; main.startColor = style.color; main.maxParticles = 30; main.simulationSpace = ParticleSystemSimulationSpace.World; main.gravityModifier = healing ? -0.2f : 0.7f;
            var emission = particles.emission; emission.rateOverTime = 0f; emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)style.sparks) });
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = healing ? 0.35f : 0.1f;
            var size = particles.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            // Clearing material stops this effect's OnDestroy from deleting a material the burst
            // renderer still uses; ParticleCleanup deletes it when the burst is destroyed after
            // 1.1 s.
            burst.GetComponent<ParticleSystemRenderer>().sharedMaterial = material; burst.AddComponent<ParticleCleanup>().Own(material); material = null; particles.Play(); Destroy(burst, 1.1f);
        }
        void OnDestroy() { if (material != null) Destroy(material); }
    }

    /// <summary>
    /// Destroys the material it was given when its own GameObject is destroyed.
    /// </summary>
    public sealed class ParticleCleanup : MonoBehaviour
    {
        Material owned;
        public void Own(Material value) { owned = value; }
        void OnDestroy() { if (owned != null) Destroy(owned); }
    }
}
