/*
 * Plays game audio on two AudioSources that Awake adds to this GameObject: a looping ambience
 * track and a shared source for one-shot effects. Awake also loads the attack clips by name from
 * Resources. PlayAttack is called from outside for each presented attack, and Update polls the
 * session's round each frame to play the victory sting. Awake reads the ambience field only once,
 * so Configure has to run before Awake for its ambience clip to reach the looping source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torralia
{
    // Listens only to presented simulation events. It never changes battle state.
    public sealed class BattleAudio : MonoBehaviour
    {
        [SerializeField] private GameSession session;
        [SerializeField] private AudioClip ambience,impact,victory;
        private readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>();
        private AudioSource ambientSource,effectSource;
        private int lastRound=-1;
        private float nextAttack;
        public void Configure(GameSession value,AudioClip wind,AudioClip steel,AudioClip win)
        {
            session=value; ambience=wind; impact=steel; victory=win;
        }

        private void Awake()
        {
            ambientSource=gameObject.AddComponent<AudioSource>(); ambientSource.clip=ambience; ambientSource.loop=true;
            ambientSource.volume=.20f; ambientSource.Play();
            effectSource=gameObject.AddComponent<AudioSource>(); effectSource.volume=.28f;
            foreach(string name in new[]{"Sword","Sword2","Axe","Hammer","Bow","Spear","Gun","Claw","Magic","Step","Coins"})
                clips[name]=Resources.Load<AudioClip>("Audio/"+name);
        }

        public void PlayAttack(CombatStyle style,int unitId)
        {
            // Bound audio work when many units attack at once.
            if(Time.unscaledTime<nextAttack) return;
            nextAttack=Time.unscaledTime+.065f;
            // Odd unit ids swap Sword for Sword2, so neighbouring swordsmen alternate between the
            // two clips.
            string sound=style.sound=="Sword" && unitId%2==1?"Sword2":style.sound;
            // A name not in the table falls back to impact. A name whose resource failed to load
            // maps to null, so that attack stays silent.
            AudioClip clip=clips.TryGetValue(sound,out var loaded)?loaded:impact; if(clip==null) return;
            // Unit id 7 gives 7%5=2, so the pitch is 1.0, and id 3 gives .965. Non-hammer pitches
            // span .93 to 1.07, while hammers always play at .78.
            effectSource.pitch=style.shape==ShotShape.Hammer?.78f:1f+((unitId%5)-2)*.035f;
            effectSource.PlayOneShot(clip,style.shape==ShotShape.Bullet?.65f:.85f);
        }

        private void Update()
        {
            // With no match, the round memory resets, so the next match's first round plays no
            // sting.
            var state=session.State; if(state==null){lastRound=-1;effectSource.Stop();return;}
            // The sting plays only when moving on from a round above zero. The first round seen,
            // coming from -1, stays silent.
            if(lastRound!=state.round){if(lastRound>0 && victory!=null){effectSource.pitch=1f;effectSource.PlayOneShot(victory,.35f);}lastRound=state.round;}
        }
    }
}
