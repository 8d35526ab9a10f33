using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // A Mahoraga that falls off the world is put back on the last ground he stood on,
    // rather than falling forever or dying to the stage's kill zone.
    internal sealed class MahoragaOutOfBounds : MonoBehaviour
    {
        private const float FallLimit = 50f;

        private CharacterMaster master;
        private CharacterBody stood;
        private Vector3 ground;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            if (!NetworkServer.active || !master)
            {
                enabled = false;
            }
        }

        private void FixedUpdate()
        {
            CharacterBody body = master.GetBody();
            if (!body || !body.characterMotor)
            {
                return;
            }

            if (body.characterMotor.isGrounded)
            {
                stood = body;
                ground = body.footPosition;
                return;
            }

            if (stood != body || body.footPosition.y > ground.y - FallLimit)
            {
                return;
            }

            TeleportHelper.TeleportBody(body, ground);
            Plugin.Log.LogInfo("out of bounds: rescued who=" + body.GetDisplayName()
                + " fell=" + FallLimit.ToString("0") + "m to=lastGround");
        }
    }
}
