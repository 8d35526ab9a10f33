/*
 * Runs only on the server on a Mahoraga master and, once per second, teleports his body back when
 * it is more than 60 units from its anchor. The anchor is 3 units behind the feet of the
 * summoner's living body. Without one, it is the first foot position of his current body, but only
 * if MahoragaStature marks him StayPut. With neither, nothing is done.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Mahoraga never strays too far: a summoned one is brought back beside his summoner, and
    // one that stays put (the shrine's guardian) is brought back to where he was placed.
    internal sealed class MahoragaLeash : MonoBehaviour
    {
        private const float Reach = 60f;
        private const float CheckInterval = 1f;
        private const float Behind = 3f;

        private CharacterMaster master;
        private CharacterBody placed;
        private Vector3 home;
        private float next;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            // Disabled on clients or without a master, so FixedUpdate can use master without a
            // check.
            if (!NetworkServer.active || !master)
            {
                enabled = false;
            }
        }

        private void FixedUpdate()
        {
            if (Time.fixedTime < next)
            {
                return;
            }
            // next starts at 0, so the first check happens at once, and after that once per second
            // of fixed time.
            next = Time.fixedTime + CheckInterval;

            CharacterBody body = master.GetBody();
            if (!body)
            {
                return;
            }

            // Home is wherever this body first stood.
            if (body != placed)
            {
                // Any change of body resets home to the new body's foot position.
                placed = body;
                home = body.footPosition;
            }

            CharacterMaster owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            CharacterBody summoner = owner ? owner.GetBody() : null;
            MahoragaStature stature = GetComponent<MahoragaStature>();
            Vector3 anchor;
            if (summoner)
            {
                // For example, a summoner at the origin facing +z gives an anchor at (0, 0, -3).
                anchor = summoner.footPosition - summoner.transform.forward * Behind;
            }
            else if (stature && stature.StayPut)
            {
                anchor = home;
            }
            else
            {
                return;
            }

            float away = Vector3.Distance(body.footPosition, anchor);
            // A body exactly 60 units away is left where it is.
            if (away <= Reach)
            {
                return;
            }

            TeleportHelper.TeleportBody(body, anchor);
            Plugin.Log.LogInfo("leash: pulled back who=" + body.GetDisplayName() + " from=" + away.ToString("0") + "m"
                + " to=" + (summoner ? "summoner" : "home"));
        }
    }
}
