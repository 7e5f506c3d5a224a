/*
 * Builds the game from code after the first scene loads: a session with fresh match rules, a
 * camera, a hidden capsule warrior template with named but keyless clips, and one battle view
 * object carrying the battle, HUD, camp and audio components. Each seat gets an arena with ten
 * theme slots and a camp with farm and mine slots. The view's components are configured while it
 * is inactive and only then switched on, and the smoke driver comes last.
 */
using UnityEngine;

namespace Torralia
{
    // Builds the scene Unity would load: the session, the camera, the battle view and the smoke driver.
    public static class GameStart
    {
        [RuntimeInitializeOnLoadMethod]
        public static void Start()
        {
            var session = new GameObject("Game session").AddComponent<GameSession>();
            session.Configure(ScriptableObject.CreateInstance<MatchRules>());
            var camera = new GameObject("Main camera").AddComponent<Camera>();

            // Inactive from the start, so the warrior parented under it is never rendered and its
            // components never run Awake or Update.
            var templates = new GameObject("Templates"); templates.SetActive(false);
            var warrior = GameObject.CreatePrimitive(PrimitiveType.Capsule); warrior.name = "Warrior";
            warrior.transform.SetParent(templates.transform, false);
            var motion = warrior.AddComponent<UnitMotion>();
            motion.Configure(warrior.AddComponent<Animation>(), Clip("idle"), Clip("walk"), Clip("run"));
            motion.ConfigureCombat(Clip("heavy"), Clip("ranged"), Clip("spell"), Clip("quick"), Clip("death"));

            // Kept inactive while components are added, so their Awake and OnEnable wait until the
            // root is switched on below, after every Configure call.
            var root = new GameObject("Battle view"); root.SetActive(false);
            var view = root.AddComponent<BattleView>(); root.AddComponent<TorraliaHud>().Configure(session);
            view.Configure(session, camera, warrior, Paint(new Color(.2f, .9f, .65f)), Paint(new Color(1f, .27f, .15f)), Paint(new Color(1f, .8f, .3f)));
            var camps = new GameObject[MatchSimulation.MaxPlayers];
            for (int seat = 0; seat < camps.Length; seat++)
            {
                var arena = Node("Arena " + seat, root.transform, BattleView.LaneOrigin(seat)); arena.AddComponent<BattlefieldTheme>();
                // Named Theme1 to Theme10 so that BattlefieldTheme can match them by number.
                for (int wave = 1; wave <= 10; wave++) Node("Theme" + wave, arena.transform, Vector3.zero);
                // The camp sits 76 units towards -z from the seat's lane origin.
                camps[seat] = Node("Camp " + seat, root.transform, BattleView.LaneOrigin(seat) + Vector3.back * 76);
                for (int level = 0; level < 4; level++) { Node("Farm" + level, camps[seat].transform, Vector3.zero); Node("Mine" + level, camps[seat].transform, Vector3.zero); }
            }
            root.AddComponent<CampView>().Configure(camps);
            root.AddComponent<BattleAudio>().Configure(session, Sound("Wind"), Sound("Steel"), Sound("Victory"));
            root.SetActive(true);
            new GameObject("Smoke driver").AddComponent<SmokeDriver>().Configure(session, view);
        }

        static AnimationClip Clip(string name) { return new AnimationClip { name = name }; }
        /// <summary>
        /// A clip absent under Resources/Audio gives null.
        /// </summary>
        static AudioClip Sound(string name) { return Resources.Load<AudioClip>("Audio/" + name); }
        static Material Paint(Color color) { return new Material(Shader.Find("Standard")) { color = color }; }
        static GameObject Node(string name, Transform parent, Vector3 position)
        {
            // Parented with worldPositionStays false, so the position is relative to the parent.
            var node = new GameObject(name); node.transform.SetParent(parent, false); node.transform.localPosition = position; return node;
        }
    }
}
