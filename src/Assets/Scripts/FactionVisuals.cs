/*
 * Loads faction prefabs and draws icon and portrait cells from texture atlases under
 * Resources/Factions, using a fallback prefab or drawing nothing when an asset is missing.
 * PortalEffect shows an expanding, fading ring at an arrival point and then destroys itself.
 */
using UnityEngine;

namespace Torralia
{
    public static class FactionVisuals
    {
        public static GameObject Prefab(UnitSpec unit, int rank, GameObject fallback)
        {
            // When visuals is null or rank is past its end, the race name is used as the prefab
            // name.
            string visual = unit.visuals != null && rank < unit.visuals.Length ? unit.visuals[rank] : unit.race.ToString();
            return Resources.Load<GameObject>("Factions/" + visual) ?? fallback;
        }
        public static GameObject EnemyPrefab(string visual, GameObject fallback)
        { return Resources.Load<GameObject>("Factions/" + visual) ?? fallback; }
        public static void SpellIcon(Rect rect, SpellSpec spell) { Atlas(rect, "SpellIcons", spell.portrait, 2, 4); }
        public static void EnemyPortrait(Rect rect, EnemySpec enemy) { Atlas(rect, "EnemyIcons", enemy.portrait, 3, 3); }
        /// <summary>
        /// Cells are counted row by row from the top-left, while texture coordinates start at the
        /// bottom. Index 5 in a 2-by-4 atlas gives column 1, top row 2, u = 1.04/2 and v = 1.04/4.
        /// Each cell is inset 4% on each side.
        /// </summary>
        static void Atlas(Rect rect, string name, int index, int columns, int rows)
        {
            Texture2D atlas = Resources.Load<Texture2D>("Factions/" + name);
            if (atlas != null) GUI.DrawTextureWithTexCoords(rect, atlas, new Rect((index % columns + 0.04f) / columns, (rows - 1 - index / columns + 0.04f) / rows, 0.92f / columns, 0.92f / rows));
        }
        public static void Portrait(Rect rect, UnitSpec unit)
        {
            Texture2D atlas = Resources.Load<Texture2D>("Factions/UnitIcons");
            if (atlas == null) return;
            int index = unit.portrait;
            // This atlas is a 4-by-3 grid with its own insets. Index 6 gives column 2 and top row
            // 1, so u = 2.065/4 and v = 1.13/3.
            GUI.DrawTextureWithTexCoords(rect, atlas, new Rect((index % 4 + 0.065f) / 4f, (2 - index / 4 + 0.13f) / 3f, 0.2175f, 0.27f));
        }
    }

    public sealed class PortalEffect : MonoBehaviour
    {
        Material material; float age; LineRenderer ring;
        public static void Spawn(Vector3 point, Transform owner)
        {
            GameObject node = new GameObject("Portal arrival"); node.transform.SetParent(owner, false); node.transform.position = point + Vector3.up * 0.12f;
            PortalEffect effect = node.AddComponent<PortalEffect>(); effect.material = new Material(Shader.Find("Sprites/Default"));
            effect.ring = node.AddComponent<LineRenderer>(); effect.ring.sharedMaterial = effect.material; effect.ring.useWorldSpace = false; effect.ring.loop = true;
            effect.ring.positionCount = 48; effect.ring.widthMultiplier = 0.09f; effect.ring.startColor = effect.ring.endColor = new Color(0.2f, 1f, 0.8f, 0.8f);
            // The points form a unit circle in local space, so localScale sets the radius.
            for (int i = 0; i < 48; i++) { float angle = i * Mathf.PI * 2f / 48f; effect.ring.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))); }
        }
        void Update()
        {
            // Over 0.9 s the ring grows from radius 0.4 to 2.0 while its alpha falls from 1 to 0.
            age += Time.deltaTime; float t = age / 0.9f; transform.localScale = Vector3.one * (0.4f + t * 1.6f);
            ring.startColor = ring.endColor = new Color(0.2f, 1f, 0.8f, 1f - t); if (t >= 1f) Destroy(gameObject);
        }
        void OnDestroy() { if (material != null) Destroy(material); }
    }
}
