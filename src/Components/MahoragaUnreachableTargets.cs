using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Mahoraga fights on foot. A target high above him that he has not closed on for a while
    // is one he cannot get to (a flier overhead, a ledge with no way up): he lets it go and
    // leaves it alone for a while, so his drivers pick something he can reach.
    internal sealed class MahoragaUnreachableTargets : MonoBehaviour
    {
        private const float CheckInterval = 0.5f;
        private const float Patience = 4f;
        private const float Progress = 1f;
        private const float Shunned = 10f;

        // Higher above him than this, as the guard reckons fliers, his claws do not reach.
        private const float Overhead = 8f;

        private BaseAI ai;
        private CharacterMaster master;
        private readonly Dictionary<GameObject, float> shunned = new Dictionary<GameObject, float>();
        private GameObject watched;
        private float closest;
        private float since;
        private float next;
        private bool reported;

        private void Awake()
        {
            ai = GetComponent<BaseAI>();
            master = GetComponent<CharacterMaster>();
            if (!NetworkServer.active || !ai || !master)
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
            next = Time.fixedTime + CheckInterval;

            CharacterBody body = master.GetBody();
            BaseAI.Target target = ai.currentEnemy;
            CharacterBody enemy = target != null && target.gameObject ? target.characterBody : null;
            if (!body || !enemy)
            {
                watched = null;
                return;
            }

            float until;
            if (shunned.TryGetValue(enemy.gameObject, out until) && Time.fixedTime < until)
            {
                Drop(target);
                return;
            }

            float gap = Vector3.Distance(body.corePosition, enemy.corePosition);
            if (enemy.gameObject != watched || gap < closest - Progress)
            {
                watched = enemy.gameObject;
                closest = gap;
                since = Time.fixedTime;
                return;
            }

            if (enemy.corePosition.y - body.corePosition.y <= Overhead || Time.fixedTime - since < Patience)
            {
                return;
            }

            if (shunned.Count >= 16)
            {
                shunned.Clear();
            }

            shunned[enemy.gameObject] = Time.fixedTime + Shunned;
            Drop(target);
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo("unreachable: let go target=" + enemy.GetDisplayName() + " gap=" + gap.ToString("0.#")
                    + "m above=" + (enemy.corePosition.y - body.corePosition.y).ToString("0.#")
                    + "m stuck=" + Patience.ToString("0") + "s shunned=" + Shunned.ToString("0") + "s once=true");
            }
        }

        private void Drop(BaseAI.Target target)
        {
            target.Reset();
            ai.enemyAttention = 0f;
            watched = null;
        }
    }
}
