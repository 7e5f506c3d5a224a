/*
 * Turns on the arena's Theme child whose number is the level's place in a ten-level cycle, and
 * turns off the other numbered ones.
 */
using UnityEngine;

namespace Torralia
{
    public sealed class BattlefieldTheme : MonoBehaviour
    {
        int shown = -1;
        public void Present(int level)
        {
            // Level 12 gives 11 % 10 + 1 = 2.
            int wave = (level - 1) % 10 + 1;
            if (wave == shown) return;
            foreach (Transform piece in transform)
                if (piece.name.StartsWith("Theme") && int.TryParse(piece.name.Substring(5), out int number)) piece.gameObject.SetActive(number == wave);
            shown = wave;
        }
    }
}
