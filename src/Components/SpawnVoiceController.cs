/*
 * A per-body component that waits Delay seconds after each enable, then plays the owner's spawn
 * line at the body's core position. The line is dropped, but still marked spoken, when this client
 * lacks effective authority or the body is dead, so there is one try per enable.
 */
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Plays the owner's spawn line once, shortly after the body becomes active,
    /// from the body's authority.
    /// </summary>
    internal sealed class SpawnVoiceController : MonoBehaviour
    {
        private const float Delay = 0.7f;
        private CharacterBody body;
        private bool spoken;
        private float remaining = Delay;
        [SerializeField] private string owner = "Gojo";

        internal void UseVoice(string who) => owner = who;
        internal void UseSukunaVoice() => UseVoice("Sukuna");

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            // Resetting here lets the line play again each time the component is re-enabled.
            remaining = Delay;
            spoken = false;
        }

        private void Update()
        {
            if (spoken || !body)
                return;
            remaining -= Time.deltaTime;
            if (remaining > 0f) return;
            // Marked before the checks so a dropped line is not retried every frame.
            spoken = true;
            if (!body.hasEffectiveAuthority || !body.healthComponent || !body.healthComponent.alive)
                return;
            // The null-conditional chain passes null when no character or spawn line is registered
            // for owner.
            JujutsuCharacter visual = JujutsuCharacters.For(owner);
            GojoAssets.PlayAttackSound(visual?.SpawnLine?.Invoke(), body.corePosition, 0.85f,
                ownerName: owner, spokenLine: true);
        }
    }
}
