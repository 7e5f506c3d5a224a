/*
 * Drives a legacy Animation component for one unit model. Clips are registered under fixed aliases
 * in Awake, so clips set through Configure or ConfigureCombat only play if they are set before
 * Awake runs. Looping clips handle locomotion, and action clips hold their last frame. SetSpeed
 * chooses idle, walk or run but is blocked while an attack clip is still playing or after Die.
 */
using UnityEngine;

namespace Torralia
{
    public sealed class UnitMotion : MonoBehaviour
    {
        [SerializeField] private Animation animationPlayer;
        [SerializeField] private AnimationClip idle, walk, run;
        [SerializeField] private AnimationClip heavyAttack, rangedAttack, spellAttack, quickAttack, death;
        /// <summary>
        /// The alias of the clip last cross-faded to, used to avoid restarting the same clip.
        /// </summary>
        private string current;
        /// <summary>
        /// Time at which the current attack clip ends; locomotion changes are ignored until then.
        /// </summary>
        private float actionUntil;
        private bool dead;
        public bool HasDeath { get { return death != null; } }
        public void ConfigureCombat(AnimationClip heavy, AnimationClip ranged, AnimationClip spell, AnimationClip quick, AnimationClip die)
        {
            heavyAttack = heavy; rangedAttack = ranged; spellAttack = spell; quickAttack = quick; death = die;
        }
        public void Attack(int kind)
        {
            if (dead || animationPlayer == null) return;
            // Kind 3 maps to quick, 2 to spell, 1 to ranged and any other value to heavy; if that
            // alias was never registered the call does nothing.
            string alias = kind == 3 ? "quick" : kind == 2 ? "spell" : kind == 1 ? "ranged" : "heavy";
            AnimationState state = animationPlayer[alias];
            if (state == null) return;
            // Rewinding lets back-to-back attacks replay from the first frame, and the clip length
            // sets how long locomotion stays blocked.
            state.time = 0f; animationPlayer.CrossFade(alias, .08f); current = alias; actionUntil = Time.time + state.length;
        }
        public void Die()
        {
            dead = true; if (animationPlayer == null) return;
            animationPlayer.Stop(); if (death != null) animationPlayer.Play("death");
        }
        public void Configure(Animation player, AnimationClip idleClip, AnimationClip walkClip, AnimationClip runClip)
        { animationPlayer = player; idle = idleClip; walk = walkClip; run = runClip; }
        private void Awake()
        {
            if (animationPlayer == null) return;
            Add(idle, "idle"); Add(walk, "walk"); Add(run, "run");
            AddAction(heavyAttack, "heavy"); AddAction(rangedAttack, "ranged"); AddAction(spellAttack, "spell"); AddAction(quickAttack, "quick"); AddAction(death, "death");
            SetSpeed(0f);
        }
        private void Add(AnimationClip clip, string alias)
        {
            if (clip != null) { animationPlayer.AddClip(clip, alias); animationPlayer[alias].wrapMode = WrapMode.Loop; }
        }
        private void AddAction(AnimationClip clip, string alias)
        {
            if (clip == null) return;
            // ClampForever holds the final pose, so a finished attack or death clip does not snap
            // back.
            animationPlayer.AddClip(clip, alias); animationPlayer[alias].wrapMode = WrapMode.ClampForever;
        }
        public void SetSpeed(float speed)
        {
            if (animationPlayer == null || dead || Time.time < actionUntil) return;
            // Above 0.9 the unit runs, above 0.12 it walks, otherwise it idles.
            string next = speed > .9f ? "run" : speed > .12f ? "walk" : "idle";
            // Playback rate follows movement speed; for example, speed 1.5 on run gives 1.5 / 3 =
            // 0.5, always kept within 0.45 to 1.8.
            if (animationPlayer[next] != null && next != "idle") animationPlayer[next].speed = Mathf.Clamp(speed / (next == "run" ? 3f : 1.2f), .45f, 1.8f);
            if (next == current || animationPlayer[next] == null) return;
            animationPlayer.CrossFade(next, .18f); current = next;
        }
    }
}
