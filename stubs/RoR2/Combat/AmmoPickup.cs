// Stand-in for Risk of Rain 2's ammo pack pickup (AmmoPickup): the first body of its team that touches it gets SkillLocator.ApplyAmmoPack, then the pack is gone.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [RequireComponent(typeof(TeamFilter))]
    public class AmmoPickup : MonoBehaviour
    {
        public float radius = 1.5f;
        private bool alive = true;

        // The pack's trigger, plainly: the colliders within its radius each fixed step.
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !alive) return;
            TeamIndex team = GetComponent<TeamFilter>().teamIndex;
            foreach (Collider other in Physics.OverlapSphere(transform.position, radius))
            {
                SkillLocator skillLocator = other.GetComponent<SkillLocator>();
                if (!skillLocator || TeamComponent.GetObjectTeam(other.gameObject) != team) continue;
                alive = false;
                // No pickup effect spawns here, unlike the game's AmmoPickup.
                skillLocator.ApplyAmmoPack();
                Destroy(gameObject);
                return;
            }
        }
    }
}
