using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Keeps the body's IgnoreFallDamage flag set, every fixed tick, so
    /// nothing that rewrites the body's flags takes it away.
    /// </summary>
    [DefaultExecutionOrder( -200 )]
    internal sealed class JujutsuSureFooting : MonoBehaviour
    {
        private CharacterBody body;

        /// <summary>
        /// True whenever the component is present; the flag is re-set every tick.
        /// </summary>
        internal static bool Permanent(CharacterBody body) => body && body.GetComponent<JujutsuSureFooting>();

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Set in Awake and OnEnable as well, so the flag holds before the first fixed tick.
            Hold();
        }

        private void OnEnable()
        {
            Hold();
        }

        /// <summary>
        /// The execution order of -200 runs this ahead of default-order scripts each tick.
        /// </summary>
        private void FixedUpdate()
        {
            Hold();
        }

        private void Hold()
        {
            if ( body )
            {
                body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            }
        }
    }
}
