using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // A domain cast rehearsed for the panels alone: your body announces a cast with the given shot row,
    // takes any stand-in casters armed by jjk_domain_panels, seals when a real cast would and is released
    // a beat later. Nothing stands, nothing is paid and control is never held. Local only.
    internal sealed class DomainCastRehearsal : MonoBehaviour
    {
        /// <summary>
        /// The console command takes an optional shot row name and defaults to gojo.
        /// </summary>
        private const string CommandName = "jjk_domain_rehearse";

        private const string CommandHelp = "Plays your domain's panels without casting: " +
            "'jjk_domain_rehearse [row]' (default gojo). Arm stand-ins first with jjk_domain_panels. Local only.";

        // How long after the seal the rehearsal is released, as DomainExpansionState leaves.
        private const float ReleaseAfterSeal = 0.4f;

        private static bool installed;

        private DomainCast cast;

        internal static void Initialize()
        {
            // The command is registered once; later calls do nothing.
            if (installed)
            {
                return;
            }

            installed = true;
            MahoragaConsole.AddCommand(CommandName, Command, CommandHelp, ConVarFlags.None);
            Plugin.Log.LogInfo("domain panel: rehearsal installed console=" + CommandName);
        }

        private static void Command(ConCommandArgs args)
        {
            string wanted = args.Count > 0 ? args[0].Trim().ToLowerInvariant() : DomainShots.Gojo.Name;
            DomainShotRow row = null;
            // The typed argument is trimmed and lowercased, so only a row whose Name is all
            // lowercase can match it. If names repeat, the last match in this list wins.
            foreach (DomainShotRow known in new[] { DomainShots.Gojo, DomainShots.Sukuna, DomainShots.SukunaHeian,
                DomainShots.Yuji, DomainShots.Naoya, DomainShots.Hakari, DomainShots.Dagon, DomainShots.Yuki, DomainShots.Yuta })
            {
                if (known.Name == wanted)
                {
                    row = known;
                }
            }

            IReadOnlyList<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            // Only the first local user's body can rehearse.
            CharacterBody body = users.Count > 0 && users[0] != null ? users[0].cachedBody : null;
            if (row == null || !body)
            {
                Debug.Log(CommandName + ": " + (row == null ? "no shot row named " + wanted + "." : "no body to rehearse with."));
                return;
            }

            DomainCast rehearsed = DomainCutIn.Announce(body, row, DomainExpansionState.CastDuration, false);
            // If Announce declines, nothing is attached and nothing needs releasing.
            if (rehearsed == null)
            {
                return;
            }

            body.gameObject.AddComponent<DomainCastRehearsal>().cast = rehearsed;
            Debug.Log(CommandName + ": rehearsing " + row.Name + "'s panels.");
            Plugin.Log.LogInfo("domain panel: rehearsal caster=" + DomainCutIn.Name(body) + " row=" + row.Name +
                " serial=" + rehearsed.Serial + " by=console");
        }

        private void Update()
        {
            // Seal is called on every frame from SealAt until the release, not just once.
            if (cast.Age >= cast.SealAt)
            {
                cast.Seal();
            }

            if (cast.Age >= cast.SealAt + ReleaseAfterSeal)
            {
                // This removes only this component, not the body; OnDestroy then releases the
                // cast.
                Destroy(this);
            }
        }

        // Whatever ends the rehearsal, the body's death included, ends its cast.
        private void OnDestroy()
        {
            // The null check covers a component destroyed before its cast was assigned.
            cast?.Release("rehearsal");
        }
    }
}
