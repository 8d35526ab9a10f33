/*
 * Server-side, every 0.5 s, reads the body's wheel turn count. At 6 or more turns it switches off
 * copyLeaderTarget, then logs and announces in chat once per crossing. Below 6 it restores the
 * value copyLeaderTarget had at Awake. The AI field is written only when it differs from the
 * desired value.
 */
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Mahoraga stops answering to its summoner once the wheel has turned enough times.
    // What this actually changes is copyLeaderTarget: past the threshold he no longer
    // takes his summoner's targets.
    [DefaultExecutionOrder(-10)]
    internal sealed class MahoragaDefiance : MonoBehaviour
    {
        private const float CheckInterval = 0.5f;

        private RoR2.CharacterAI.BaseAI ai;
        private CharacterMaster master;
        private float next;
        private bool obedient;
        private bool announced;

        private void Awake()
        {
            ai = GetComponent<RoR2.CharacterAI.BaseAI>();
            master = GetComponent<CharacterMaster>();
            if (!NetworkServer.active || !ai || !master)
            {
                enabled = false;
                return;
            }
            // Captured once, so a master set up not to copy its leader never starts copying;
            // defiance can only turn copying off.
            obedient = ai.copyLeaderTarget;
        }

        private void FixedUpdate()
        {
            if (Time.fixedTime < next)
            {
                return;
            }
            next = Time.fixedTime + CheckInterval;

            // The body lookup runs only every CheckInterval; without a body, the check waits for
            // the next interval.
            CharacterBody body = master.GetBody();
            if (!body)
            {
                return;
            }

            int turns = MahoragaAdaptation.TurnsOf(body);
            bool defiant = turns >= 6;
            // Copies leader targets only when it started obedient and has fewer than 6 turns.
            bool copyLeader = obedient && !defiant;
            // No change means no log or announcement either.
            if (ai.copyLeaderTarget == copyLeader)
            {
                return;
            }

            ai.copyLeaderTarget = copyLeader;
            if (defiant && !announced)
            {
                announced = true;
                Plugin.Log.LogInfo(
                    $"mahoraga: defiant turns={turns} leaderTargets=off pings=ignored keeps=own home=when idle");
                CharacterMaster owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                CharacterBody ownerBody = owner ? owner.GetBody() : null;

                MahoragaLanguage.Announce(
                    "<style=cIsUtility>The wheel has turned " +
                    turns +
                    " times. Mahoraga no longer takes " +
                    (ownerBody ? ownerBody.GetDisplayName() + "'s" : "his summoner's") +
                    " targets or answers pings.</style>");
                return;
            }

            // If the wheel falls back below the threshold, he obeys again.
            if (!defiant && announced)
            {
                announced = false;
                Plugin.Log.LogInfo("mahoraga: obedient again leaderTargets=on expected=never");
            }
        }
    }
}
