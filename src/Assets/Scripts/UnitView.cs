/*
 * Presents one simulated unit in the scene and draws its overhead labels. Initialize builds the
 * body and allegiance disc, and Present is fed each new authoritative state, which records health
 * changes as floating numbers and triggers death. Update smooths the transform toward the latest
 * position and samples speed for UnitMotion. OnGUI draws the name, health bar and fading numbers.
 * CampVisualCatalog rewrites the visual names of selected unit specs in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torralia
{
    public sealed class UnitView : MonoBehaviour
    {
        private Transform body, ring;
        private UnitMotion motion;
        private Vector3 target, previous, facing;
        private float sampleTime, speed, size, deathTime;
        /// <summary>
        /// Starts below any valid tick so the first attack at tick 0 or later is accepted.
        /// </summary>
        private int lastAttack = -100;
        private bool dead, preparation, dragging, received, selected;
        private int hp, maxHp, kind, team;
        private Camera worldCamera;
        private string displayName;
        private int labelRow;
        private readonly List<DamageLabel> numbers = new List<DamageLabel>();
        private GUIStyle nameStyle, damageStyle;
        public float TotalMovement { get; private set; }
        public bool IsDead { get { return dead; } }
        public bool IsDragging { get { return dragging; } }
        public Vector3 AimPoint { get { return transform.position + Vector3.up * 1.25f; } }
        private struct DamageLabel { public int value; public float time; }
        public void Initialize(int unitKind, int unitTeam, GameObject prefab, Material material, Material gold)
        {
            kind = unitKind; team = unitTeam;
            GameObject b = prefab != null ? Object.Instantiate(prefab, transform) : GameObject.CreatePrimitive(PrimitiveType.Capsule);
            b.transform.SetParent(transform, false); body = b.transform; motion = b.GetComponentInChildren<UnitMotion>();
            // Team 1 kind 5 is drawn 1.5 times larger, kind 0 slightly larger and kind 2 slightly
            // smaller; HitTest and the label height scale with it.
            size = team == 1 && kind == 5 ? 1.5f : kind == 0 ? 1.08f : kind == 2 ? .92f : 1f; body.localScale *= size;
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder); disc.name = "Allegiance"; disc.transform.SetParent(transform, false);
            disc.transform.localPosition = new Vector3(0, .05f, 0); disc.transform.localScale = new Vector3(.95f, .012f, .95f);
            // The disc keeps no collider; picking uses the screen rectangle in HitTest instead.
            disc.GetComponent<Renderer>().sharedMaterial = material; Destroy(disc.GetComponent<Collider>()); ring = disc.transform;
            target = previous = transform.position;
            // Team 1 starts facing the opposite way along z.
            transform.rotation = Quaternion.Euler(0, team == 0 ? 0 : 180, 0);
        }
        public void SetLabel(Camera camera, string label, int id = 0)
        {
            // Alternate ids sit on two label rows so overlapping neighbours' labels are offset.
            worldCamera = camera; displayName = label; labelRow = id % 2;
        }
        public void Present(Vector3 position, int health, int maximum, int attack, int tick, int rank, bool selected, bool building = false)
        {
            target = position; preparation = building; this.selected = selected;
            // The first Present only sets a baseline, so no number appears. After that, positive
            // deltas are heals and negative deltas are damage, and only the newest 6 are kept.
            if (received && health != hp) { numbers.Add(new DamageLabel { value = health - hp, time = Time.time }); if (numbers.Count > 6) numbers.RemoveAt(0); }
            hp = health; maxHp = maximum; received = true;
            // Death is triggered only once, on the first update with hp at or below zero.
            if (!dead && hp <= 0) { dead = true; deathTime = Time.time; if (motion != null) motion.Die(); }
            ring.localScale = new Vector3(selected || dragging ? 1.35f : .95f, .012f, selected || dragging ? 1.35f : .95f);
            ring.gameObject.SetActive(!dead);
            // During preparation units jump straight to their position instead of gliding.
            if (preparation && !dragging) Snap(position);
        }
        public void Face(Vector3 point) { facing = point - transform.position; facing.y = 0; }
        public bool Attack(int tick)
        { if (tick < 0 || tick <= lastAttack) return false; lastAttack = tick; if (motion != null && !dead) motion.Attack(kind); return true; }
        /// <summary>
        /// Dragging lifts the unit 0.45 above the cursor point, and releasing snaps it back to its
        /// last presented position.
        /// </summary>
        public void SetDrag(bool value, Vector3 point) { dragging = value; Snap(value ? point + Vector3.up * .45f : target); }
        /// <summary>
        /// Resetting previous keeps the jump out of TotalMovement and the speed sample.
        /// </summary>
        private void Snap(Vector3 point) { transform.position = previous = point; speed = sampleTime = 0f; if (motion != null) motion.SetSpeed(0f); }
        private void Update()
        {
            if (!preparation && !dead)
            {
                Vector3 velocity = target - transform.position;
                // Frame-rate independent smoothing: at 60 fps about 23% of the remaining gap is
                // closed each frame.
                transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-Time.deltaTime * 16f));
                // Faces the direction of movement, or the point given to Face when nearly still.
                Vector3 aim = velocity.sqrMagnitude > .015f ? velocity : facing;
                if (aim.sqrMagnitude > .01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(aim), 1f - Mathf.Exp(-Time.deltaTime * 12f));
                sampleTime += Time.deltaTime;
                // Speed is measured over windows of at least 0.1 seconds, which steadies the value
                // fed to the animation.
                if (sampleTime >= .1f) { float distance = Vector3.Distance(previous, transform.position); TotalMovement += distance; speed = distance / sampleTime; previous = transform.position; sampleTime = 0f; }
            }
            if (motion != null) motion.SetSpeed(dead || preparation ? 0f : speed);
            // Without a death clip the body tips over 90 degrees across 0.8 seconds.
            if (dead && (motion == null || !motion.HasDeath)) body.localRotation = Quaternion.Euler(Mathf.SmoothStep(0f, 90f, (Time.time - deathTime) / .8f), 0f, 0f);
            numbers.RemoveAll(n => Time.time - n.time > 1.2f);
        }
        public bool HitTest(Vector2 screen)
        {
            if (worldCamera == null || dead) return false;
            Vector3 feet = worldCamera.WorldToScreenPoint(transform.position);
            Vector3 head = worldCamera.WorldToScreenPoint(transform.position + Vector3.up * (2.6f * size));
            // A 48-pixel-wide box from the feet to the head with padding; feet.z > 0 rejects units
            // behind the camera.
            return feet.z > 0 && new Rect(head.x - 24, Mathf.Min(feet.y, head.y) - 8, 48, Mathf.Abs(head.y - feet.y) + 24).Contains(screen);
        }
        private void OnGUI()
        {
            if (worldCamera == null || !received) return;
            Vector3 p = worldCamera.WorldToScreenPoint(transform.position + Vector3.up * (2.6f * size));
            // Labels are skipped when behind the camera or horizontally off screen.
            if (p.z <= 0 || p.x < 0 || p.x > Screen.width) return;
            Matrix4x4 old = GUI.matrix; GUI.matrix = Matrix4x4.identity; GUI.depth = 0;
            if (nameStyle == null) { nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }; damageStyle = new GUIStyle(nameStyle) { fontSize = 20 }; }
            // Sizes follow a 900-pixel reference height, so 1080 gives 1.2, kept between 0.45 and
            // 1.5.
            float scale = Mathf.Clamp(Screen.height / 900f, .45f, 1.5f);
            nameStyle.fontSize = Mathf.RoundToInt(11 * scale); damageStyle.fontSize = Mathf.RoundToInt(20 * scale);
            // GUI y runs downward, so screen y is flipped; the second label row sits 16 scaled
            // pixels higher.
            float x = p.x, y = Screen.height - p.y - labelRow * 16 * scale;
            if (!dead)
            {
                if (preparation || selected || team == 1 && kind == 5 || HitTest(Input.mousePosition))
                {
                    // A black copy offset by one pixel acts as a text shadow.
                    nameStyle.normal.textColor = Color.black; GUI.Label(new Rect(x - 80f + 1f, y - 25f + 1f, 160f, 22f), displayName, nameStyle);
                    nameStyle.normal.textColor = Color.white; GUI.Label(new Rect(x - 80f, y - 25f, 160f, 22f), displayName, nameStyle);
                }
                Fill(new Rect(x - 25f * scale, y, 50f * scale, 6f * scale), new Color(.02f, .03f, .04f, .95f));
                // The health fraction is clamped to 0 to 1, and a zero maximum shows a full bar.
                Fill(new Rect(x - 24f * scale, y + scale, 48f * scale * Mathf.Clamp01(maxHp > 0 ? (float)hp / maxHp : 1), 4f * scale), team == 0 ? new Color(.2f, .9f, .65f) : new Color(1, .27f, .15f));
            }
            for (int index = 0; index < numbers.Count; index++)
            {
                DamageLabel n = numbers[index]; float t = Time.time - n.time;
                // Alpha stays 1 until about 0.87 seconds, then fades to 0 at 1.2; at t = 1.0 it is
                // 0.6. Numbers rise 45 pixels per second.
                Color color = n.value > 0 ? new Color(.3f, 1, .55f) : new Color(1, .85f, .5f); color.a = Mathf.Clamp01((1.2f - t) * 3f);
                damageStyle.normal.textColor = color; GUI.Label(new Rect(x - 45f + (index % 2) * 16, y - 50f - t * 45f, 90f, 30f), (n.value > 0 ? "+" : "") + n.value, damageStyle);
            }
            GUI.matrix = old;
        }
        private static void Fill(Rect rect, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
    }
    public static class CampVisualCatalog
    {
        /// <summary>
        /// Mutates the given specs and returns the same array; the matching ids need a visuals
        /// array of at least two entries when index 1 is written.
        /// </summary>
        public static UnitSpec[] Apply(UnitSpec[] units)
        {
            foreach (UnitSpec unit in units)
            {
                if (unit.id == "human_cleric") { unit.visuals[0] = "HumanClericI"; unit.visuals[1] = "HumanClericII"; }
                if (unit.id == "human_duelist") { unit.visuals[0] = "HumanSwordsmanI"; }
                if (unit.id == "dwarf_guard") { unit.visuals[0] = "DwarfGuardI"; unit.visuals[1] = "DwarfGuardII"; }
                if (unit.id == "dwarf_rune") { unit.visuals[0] = "DwarfRuneI"; unit.visuals[1] = "DwarfRuneII"; }
                if (unit.id == "orc_shaman") { unit.visuals[0] = "OrcShamanI"; unit.visuals[1] = "OrcShamanII"; }
                if (unit.id == "dwarf_breaker") { unit.visuals[0] = "DwarfBreakerI"; unit.visuals[1] = "DwarfBreakerII"; }
                if (unit.id == "dwarf_apprentice") { unit.visuals[1] = "DwarfMiner"; }
                if (unit.id == "orc_raider") { unit.visuals[0] = "OrcRaider"; }
            }
            return units;
        }
    }
}
