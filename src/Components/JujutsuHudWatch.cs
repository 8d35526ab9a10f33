using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Names, once per HUD, the mod's parts that were built on it. It looks on its first frame, after every
    // part's own HUD.Awake hook has run, so a missing bar or strip shows here as a missing name.
    internal sealed class JujutsuHudWatch : MonoBehaviour
    {
        private const string Ours = "GojoSatoruMod.";

        private static bool installed;

        internal static void Initialize()
        {
            if (installed)
            {
                return;
            }
            installed = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            original(self);
            if (self && !self.GetComponent<JujutsuHudWatch>())
            {
                self.gameObject.AddComponent<JujutsuHudWatch>();
            }
        }

        private void Start()
        {
            HUD hud = GetComponent<HUD>();
            SortedSet<string> parts = new SortedSet<string>();
            foreach (MonoBehaviour part in GetComponentsInChildren<MonoBehaviour>(true))
            {
                string type = part && part != this ? part.GetType().FullName : null;
                if (type != null && type.StartsWith(Ours))
                {
                    parts.Add(part.GetType().Name);
                }
            }
            Plugin.Log?.LogInfo("hud watch: built hud=" + name + " mainContainer=" + (hud && hud.mainContainer) +
                                " parts=" + (parts.Count > 0 ? string.Join(",", parts) : "none"));
        }
    }
}
