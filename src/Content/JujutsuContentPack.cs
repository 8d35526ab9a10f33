/*
 * Collects the mod's content into static lists that other code fills during start-up, then hands
 * them to the game's content manager as one pack. Initialize subscribes the provider to
 * ContentManager.collectContentPackProviders. The lists must be complete before the game calls
 * LoadStaticContentAsync, which copies each list into the ContentPack and adds generated Eclipse
 * unlockables and effect definitions. GenerateContentPackAsync then copies that filled pack into
 * the game's output. MarkContent and RollBackTo let a caller record list lengths and later cut off
 * anything appended after that point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using ExpansionDef = RoR2.ExpansionManagement.ExpansionDef;

namespace GojoSatoruMod.Content
{
    /// Content pack provider for everything this mod registers.
    internal sealed class JujutsuContentPack : IContentPackProvider
    {
        /// <summary>
        /// The lists are static and shared. LoadStaticContentAsync reads them once, so entries
        /// added after that call do not reach the pack.
        /// </summary>
        internal static readonly List<GameObject> BodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> MasterPrefabs = new List<GameObject>();
        internal static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        internal static readonly List<Type> EntityStates = new List<Type>();
        internal static readonly List<BuffDef> Buffs = new List<BuffDef>();
        internal static readonly List<ItemDef> Items = new List<ItemDef>();
        internal static readonly List<GameObject> Projectiles = new List<GameObject>();
        internal static readonly List<GameObject> Effects = new List<GameObject>();
        internal static readonly List<UnlockableDef> Unlockables = new List<UnlockableDef>();
        internal static readonly List<ExpansionDef> Expansions = new List<ExpansionDef>();

        /// <summary>
        /// Filled in LoadStaticContentAsync and copied out in GenerateContentPackAsync, so the two
        /// steps must run in that order.
        /// </summary>
        private readonly ContentPack contentPack = new ContentPack();

        public string identifier { get { return "dev.draralix.satorugojo"; } }

        internal void Initialize()
        {
            // This only registers the provider. Nothing is read from the lists until the content
            // manager loads the pack.
            ContentManager.collectContentPackProviders += AddContentPackProvider;
            Components.BlackFlashZone.Register();
        }

        /// Mark lengths let a later rollback erase exactly the entries added
        /// after them.
        internal static JujutsuContentPack.Mark MarkContent()
        {
            // Items, Unlockables and Expansions are not recorded in the mark, so a rollback leaves
            // those three lists as they are.
            return new Mark(BodyPrefabs.Count, MasterPrefabs.Count, SurvivorDefs.Count,
                SkillDefs.Count, SkillFamilies.Count, EntityStates.Count, Buffs.Count,
                Projectiles.Count, Effects.Count);
        }

        /// <summary>
        /// Nine list lengths captured at one moment. It is read-only, so a mark can be held and
        /// passed around without changing.
        /// </summary>
        internal readonly struct Mark
        {
            internal Mark(int bodyPrefabs, int masterPrefabs, int survivorDefs, int skillDefs,
                int skillFamilies, int entityStates, int buffs, int projectiles, int effects)
            {
                BodyPrefabs = bodyPrefabs;
                MasterPrefabs = masterPrefabs;
                SurvivorDefs = survivorDefs;
                SkillDefs = skillDefs;
                SkillFamilies = skillFamilies;
                EntityStates = entityStates;
                Buffs = buffs;
                Projectiles = projectiles;
                Effects = effects;
            }

            internal int BodyPrefabs { get; }
            internal int MasterPrefabs { get; }
            internal int SurvivorDefs { get; }
            internal int SkillDefs { get; }
            internal int SkillFamilies { get; }
            internal int EntityStates { get; }
            internal int Buffs { get; }
            internal int Projectiles { get; }
            internal int Effects { get; }
        }

        /// Erases every pack entry added after the mark. Returns null when
        /// nothing was removed.
        internal static string RollBackTo(JujutsuContentPack.Mark mark)
        {
            // Each Truncate returns how many entries it removed. For example, SkillDefs holding 7
            // against a mark of 4 loses its last 3 entries and reports 3.
            int bodies = Truncate(BodyPrefabs, mark.BodyPrefabs);
            int masters = Truncate(MasterPrefabs, mark.MasterPrefabs);
            int survivors = Truncate(SurvivorDefs, mark.SurvivorDefs);
            int skills = Truncate(SkillDefs, mark.SkillDefs);
            int families = Truncate(SkillFamilies, mark.SkillFamilies);
            int states = Truncate(EntityStates, mark.EntityStates);
            int buffs = Truncate(Buffs, mark.Buffs);
            int projectiles = Truncate(Projectiles, mark.Projectiles);
            int effects = Truncate(Effects, mark.Effects);
            // Zero removals across all nine lists gives null, so callers can tell a no-op from a
            // real rollback. Otherwise the counts are joined into a readable summary.
            if (bodies + masters + survivors + skills + families + states + buffs + projectiles + effects == 0) return null;
            return bodies + " body, " + masters + " master, " + survivors + " survivor, " +
                skills + " skill, " + families + " skill family, " + states + " entity " +
                "state, " + buffs + " buff, " + projectiles + " projectile and " + effects +
                " effect entries";
        }

        private static int Truncate<T>(List<T> list, int count)
        {
            // A list already at or below the mark, such as 3 entries against a mark of 5, gives a
            // zero or negative extra. It is left alone rather than passed to RemoveRange.
            int extra = list.Count - count;
            if (extra <= 0) return 0;
            list.RemoveRange(count, extra);
            return extra;
        }

        private void AddContentPackProvider(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            // Hands this instance to the content manager's collector.
            addContentPackProvider(this);
        }

        /// One hidden Eclipse unlockable per registered survivor and per level
        /// above the minimum.
        private static UnlockableDef[] EclipseLadder()
        {
            // Each named survivor gets one rung per level from minEclipseLevel + 1 up to
            // maxEclipseLevel inclusive. If min were 1 and max 8, each survivor would get seven
            // rungs, Eclipse.<name>.2 through Eclipse.<name>.8.
            List<UnlockableDef> rungs = new List<UnlockableDef>();
            foreach (SurvivorDef sd in SurvivorDefs)
            {
                // The !sd test uses Unity's object truth check, so a destroyed SurvivorDef is
                // skipped as well as a null one.
                if (!sd || string.IsNullOrEmpty(sd.cachedName)) continue;
                for (int level = EclipseRun.minEclipseLevel + 1; level <= EclipseRun.maxEclipseLevel; level += 1)
                {
                    // Naming convention: Eclipse.<survivor>.<level>.
                    string name = "Eclipse." + sd.cachedName + "." + level;
                    UnlockableDef def = ScriptableObject.CreateInstance<UnlockableDef>();
                    // Both name and cachedName carry the rung name. JujutsuEclipseMemory reads
                    // cachedName back and parses the level after the last dot.
                    def.name = name;
                    def.cachedName = name;
                    def.hidden = true;
                    rungs.Add(def);
                }
            }
            Plugin.Log.LogInfo("eclipse: ladder built rungs=" + rungs.Count + " survivors=" + SurvivorDefs.Count);
            return rungs.ToArray();
        }

        private static EffectDef[] EffectDefs()
        {
            // Builds one EffectDef per non-null prefab. A prefab whose EffectDef constructor
            // throws is logged and dropped, so the remaining effects still register.
            List<EffectDef> defs = new List<EffectDef>();
            foreach (GameObject prefab in Effects)
            {
                if (!prefab) continue;
                try { defs.Add(new EffectDef(prefab)); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("effect: register failed prefab=" + prefab.name + " ex=" + e.Message + " visible=none");
                }
            }
            return defs.ToArray();
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;
            // Each list is copied with ToArray at this point, so later changes to the static lists
            // are not seen by the pack.
            contentPack.bodyPrefabs.Add(BodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(MasterPrefabs.ToArray());
            contentPack.survivorDefs.Add(SurvivorDefs.ToArray());
            contentPack.skillDefs.Add(SkillDefs.ToArray());
            contentPack.skillFamilies.Add(SkillFamilies.ToArray());
            contentPack.entityStateTypes.Add(EntityStates.ToArray());
            contentPack.buffDefs.Add(Buffs.ToArray());
            contentPack.itemDefs.Add(Items.ToArray());
            contentPack.projectilePrefabs.Add(Projectiles.ToArray());
            contentPack.effectDefs.Add(EffectDefs());
            contentPack.unlockableDefs.Add(Unlockables.ToArray());
            contentPack.expansionDefs.Add(Expansions.ToArray());
            // One Eclipse rung per registered survivor and level.
            contentPack.unlockableDefs.Add(EclipseLadder());
            // All work is synchronous: progress is reported as complete and the enumerator ends on
            // its first step.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the pack prepared in LoadStaticContentAsync into the game's output.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            // There is no finalize work; completion is reported at once.
            args.ReportProgress(1f);
            yield break;
        }
    }
}
