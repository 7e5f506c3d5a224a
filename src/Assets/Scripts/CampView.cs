/*
 * Shows only the watched seat's camp, and only during the preparation phase, and switches its
 * numbered Farm and Mine child pieces to match that player's farm value and an income-derived
 * level. Awake caches each camp's transforms, inactive ones included, so Present can re-enable
 * hidden pieces later; Configure must run before Awake for that cache to match the roots.
 */
using System;
using UnityEngine;

namespace Torralia
{
    public sealed class CampView : MonoBehaviour
    {
        [SerializeField] GameObject[] camps;
        Transform[][] pieces;
        int previousFarm = -1, previousMine = -1, previousSeat = -1;
        public void Configure(GameObject[] roots) { camps = roots; }
        void Awake()
        {
            pieces = new Transform[camps.Length][];
            for (int seat = 0; seat < camps.Length; seat++) pieces[seat] = camps[seat].GetComponentsInChildren<Transform>(true);
        }
        public void Present(MatchState state, int watchedSeat)
        {
            bool visible = state != null && state.phase == MatchPhase.Preparation;
            for (int seat = 0; seat < camps.Length; seat++) camps[seat].SetActive(visible && seat == watchedSeat);
            // Resetting previousSeat makes the next visible call reapply every piece, even for the
            // same seat.
            if (!visible) { previousSeat = -1; return; }
            PlayerState player = state.players[watchedSeat];
            // Integer division caps the level at 3: income 0 gives 0, income 1 to 4 gives 1, 5 to
            // 8 gives 2, and 9 or more gives 3.
            int level = Mathf.Min(3, (player.income + 3) / 4);
            if (previousSeat == watchedSeat && previousFarm == player.farm && previousMine == level) return;
            foreach (Transform piece in pieces[watchedSeat])
            {
                // A child named like Farm2 turns on only when farm equals 2; children without a
                // digit after the prefix keep their state.
                if (piece.name.StartsWith("Farm") && piece.name.Length > 4 && char.IsDigit(piece.name[4])) piece.gameObject.SetActive(piece.name[4] - '0' == player.farm);
                if (piece.name.StartsWith("Mine") && piece.name.Length > 4 && char.IsDigit(piece.name[4])) piece.gameObject.SetActive(piece.name[4] - '0' == level);
            }
            previousSeat = watchedSeat; previousFarm = player.farm; previousMine = level;
        }
    }
}
