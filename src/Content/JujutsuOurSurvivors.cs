/*
 * Tells which bodies and survivor defs belong to this content and what the character-select UI is
 * currently showing. Body indices are found lazily by looking up the prefab names from
 * JujutsuContentPack in BodyCatalog. Until every entry resolves, the lookup repeats at most once
 * per frame; after that the result is kept. The UI helpers prefer the picker's current SurvivorDef
 * and fall back to the local network user's body preference.
 */
using System.Collections.Generic;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // Which characters are ours, as engine types: identity and display resolved from the SurvivorDef.
    internal static class JujutsuOurSurvivors
    {
        /// <summary>
        /// Indices of registered survivors' bodies, rebuilt by Resolve.
        /// </summary>
        private static readonly HashSet<BodyIndex> bodies = new HashSet<BodyIndex>();
        /// <summary>
        /// Indices of every built body prefab, rebuilt by ResolveBuilt.
        /// </summary>
        private static readonly HashSet<BodyIndex> built = new HashSet<BodyIndex>();
        private static bool resolved;
        private static bool builtResolved;
        /// <summary>
        /// Frame stamps limit retries to once per frame while the matching resolved flag is still
        /// false.
        /// </summary>
        private static int resolvedFrame = -1;
        private static int builtResolvedFrame = -1;

        internal static bool Includes(BodyIndex body)
        {
            if (body == BodyIndex.None) return false;
            Resolve();
            return bodies.Contains(body);
        }

        internal static bool Includes(CharacterBody body)
        {
            return body && Includes(body.bodyIndex);
        }

        // Any body we built, regardless of registration, for the setup that
        // must run even when the body is not registered as a selectable survivor on this client.
        internal static bool IncludesAnyBody(CharacterBody body)
        {
            if (!body || body.bodyIndex == BodyIndex.None) return false;
            ResolveBuilt();
            return built.Contains(body.bodyIndex);
        }

        internal static bool Includes(SurvivorDef def)
        {
            if (!def) return false;
            var survivors = JujutsuContentPack.SurvivorDefs;
            // Matches by reference, so only the exact SurvivorDef instances Build registered
            // count.
            for (int i = 0; i < survivors.Count; i++) if (ReferenceEquals(survivors[i], def)) return true;
            return false;
        }

        // The local user's synced body preference, read through the UI's event system.
        internal static BodyIndex Shown(Component ui)
        {
            if (!ui) return BodyIndex.None;
            var locator = ui.GetComponentInParent<MPEventSystemLocator>(true);
            var eventSystem = locator ? locator.eventSystem : null;
            var localUser = eventSystem ? eventSystem.localUser : null;
            var user = localUser != null ? localUser.currentNetworkUser : null;
            return user ? user.bodyIndexPreference : BodyIndex.None;
        }

        // The def being offered, read off the picker.
        internal static SurvivorDef ShownDef(Component ui)
        {
            if (!ui) return null;
            var controller = ui.GetComponentInParent<CharacterSelectController>(true);
            return controller ? controller.currentSurvivorDef : null;
        }

        // The owning def decides; without one, the preferred body does.
        internal static bool ShowingOurs(Component ui)
        {
            var def = ShownDef(ui);
            return def ? Includes(def) : Includes(Shown(ui));
        }

        internal static string ShownName(Component ui)
        {
            var def = ShownDef(ui);
            return def && !string.IsNullOrEmpty(def.cachedName) ? def.cachedName : NameOf(Shown(ui));
        }

        internal static string NameOf(BodyIndex body) =>
            body == BodyIndex.None ? "nobody" : BodyCatalog.GetBodyName(body) ?? "body " + (int)body;

        private static void Resolve()
        {
            // Each retry clears and rebuilds the set. A missing def or prefab, or a name not yet
            // in BodyCatalog, counts as pending.
            if (resolved || resolvedFrame == Time.frameCount) return;
            resolvedFrame = Time.frameCount;
            var survivors = JujutsuContentPack.SurvivorDefs;
            bodies.Clear();
            int pending = 0;
            for (int i = 0; i < survivors.Count; i++)
            {
                var def = survivors[i];
                if (!def || !def.bodyPrefab) { pending++; continue; }
                var body = BodyCatalog.FindBodyIndex(def.bodyPrefab.name);
                if (body == BodyIndex.None) { pending++; continue; }
                bodies.Add(body);
            }
            // An empty list never counts as resolved, so lookups keep retrying once per frame
            // until survivors are registered.
            if (pending == 0 && survivors.Count > 0) resolved = true;
        }

        private static void ResolveBuilt()
        {
            if (builtResolved || builtResolvedFrame == Time.frameCount) return;
            builtResolvedFrame = Time.frameCount;
            var prefabs = JujutsuContentPack.BodyPrefabs;
            built.Clear();
            int pending = 0;
            for (int i = 0; i < prefabs.Count; i++)
            {
                var prefab = prefabs[i];
                if (!prefab) { pending++; continue; }
                var body = BodyCatalog.FindBodyIndex(prefab.name);
                if (body == BodyIndex.None) { pending++; continue; }
                built.Add(body);
            }
            // As with Resolve, the cache is fixed only when every prefab was found and the list is
            // not empty.
            if (pending == 0 && prefabs.Count > 0) builtResolved = true;
        }
    }
}
