/*
 * Decides at start-up whether another package was compiled against the same contract revision as
 * this core, and keeps a readable record of each check. The four-argument Accepts compares
 * revisions exactly and logs an error on a mismatch. The overload that also takes builtBesideCore
 * runs that check first. It then only warns, still accepting, when the running core version is
 * lower than the one the package was built beside. Checked exposes the recorded lines in call
 * order.
 */
using System.Collections.Generic;
using BepInEx.Logging;

namespace GojoSatoruMod.Content
{
    /// What this build was checked against at start.
    internal static class JujutsuCoreContract
    {
        private const int CoreRevision = 1;
        private const string CorePackage = "Jujutsu Kaisen Core";
        private const string CoreVersion = "1.4.4";
        private const string ManagerNote = " note=manager-keeps-installed-copies";

        /// <summary>
        /// Each accepted or refused package appends one line, plus a second line when the
        /// older-core warning fires. Nothing is ever removed.
        /// </summary>
        private static readonly List<string> checkedPackages = new List<string>();
        internal static IReadOnlyList<string> Checked { get { return checkedPackages; } }

        /// A package states the contract revision it was compiled against;
        /// only the exact revision of the running core is accepted.
        internal static bool Accepts(int builtAgainst, string package,
            string packageVersion, ManualLogSource log)
        {
            if (builtAgainst == CoreRevision)
            {
                checkedPackages.Add(package + " " + packageVersion +
                    " (contract " + builtAgainst + ")");
                return true;
            }
            checkedPackages.Add(package + " " + packageVersion + " REFUSED built_for=" +
                builtAgainst + " core=" + CoreRevision);
            // Names the side that is behind. A package built for revision 0 against core revision
            // 1 names the package; one built for revision 2 names "core".
            string older = builtAgainst < CoreRevision
                ? package : "core";
            log.LogError(package + " " + packageVersion + ": contract mismatch built=" +
                builtAgainst + " core=" + CorePackage + " " +
                CoreVersion + " contract=" +
                CoreRevision + " older=" + older +
                " registered=none fix=update-" + package +
                "-and-JujutsuKaisenCore-together" +
                ManagerNote);
            return false;
        }

        /// Also warns when the running core is older than the one the package
        /// was built beside.
        internal static bool Accepts(int builtAgainst, string builtBesideCore, string package,
            string packageVersion, ManualLogSource log)
        {
            // A refused revision ends here with false, so the version comparison only runs for
            // accepted packages.
            if (!Accepts(builtAgainst, package, packageVersion, log)) return false;
            System.Version built;
            System.Version running;
            // If either version string fails to parse, no warning is raised and the package is
            // still accepted. Built beside "1.5.0" with the running "1.4.4", running < built holds
            // and the warning fires; built beside "1.4.0", nothing fires.
            if (System.Version.TryParse(builtBesideCore, out built) &&
                System.Version.TryParse(CoreVersion, out running) &&
                running < built)
            {
                checkedPackages.Add(package + " " + packageVersion + " built_beside_core=" +
                    builtBesideCore + " running_core=" + CoreVersion +
                    " OLDER-CORE");
                log.LogWarning(package + " " + packageVersion + ": built beside core " +
                    builtBesideCore + ", the running core is " +
                    CoreVersion + ": core code or files this package " +
                    "expects may be missing, which shows as MissingMethodException or a " +
                    "silent miss at the first use. fix=update-JujutsuKaisenCore" +
                    ManagerNote);
            }
            return true;
        }
    }
}
