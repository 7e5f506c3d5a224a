using UnityEngine;

namespace Torralia
{
    public sealed class TorraliaHud : MonoBehaviour
    {
        [SerializeField] GameSession session;
        public bool ModalOpen { get; set; }
        public void Configure(GameSession value) { session = value; }
        static float Scale => Mathf.Clamp(Screen.height / 900f, .45f, 1.5f);
        // This HUD draws no panels: only points off the GUI area are blocked.
        public bool BlocksWorld(Vector2 uiPoint) { return !new Rect(0, 0, Screen.width / Scale, Screen.height / Scale).Contains(uiPoint); }
        public static Vector2 ScreenToUi(Vector2 screen) { return new Vector2(screen.x, Screen.height - screen.y) / Scale; }
        // Takes up an invitation given at launch or by a deep link; a refused link is dropped, not retried.
        void Update()
        {
            if (session.Connecting || string.IsNullOrEmpty(session.PendingInvite)) return;
            if (!session.JoinInvitation(session.PendingInvite, session.Profile?.name ?? "Velitel")) session.ClearInvite();
        }
    }
}
