// Stand-in for Risk of Rain 2's RoR2.ContentManagement: content pack providers, content packs and their named asset collections.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType { Preload, OnSceneUnload, AtWill, Never }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs
    {
        public float progress;
        public void ReportProgress(float fraction) { progress = Mathf.Clamp01(fraction); }
    }

    public class LoadStaticContentAsyncArgs : ProgressArgs
    {
        public LoadStaticContentAsyncArgs(int peerCount) { this.peerCount = peerCount; }
        public int peerCount;
    }

    public class GetContentPackAsyncArgs : ProgressArgs
    {
        public GetContentPackAsyncArgs(ContentPack output, ReadOnlyContentPack[] peers, int retriesRemaining)
        {
            this.output = output; this.peers = peers; this.retriesRemaining = retriesRemaining;
        }
        public ContentPack output;
        public ReadOnlyContentPack[] peers;
        public int retriesRemaining;
    }

    public class FinalizeAsyncArgs : ProgressArgs
    {
        public FinalizeAsyncArgs(ReadOnlyContentPack[] peerLoadInfos, ReadOnlyContentPack finalContentPack)
        {
            this.peerLoadInfos = peerLoadInfos; this.finalContentPack = finalContentPack;
        }
        public ReadOnlyContentPack[] peerLoadInfos;
        public ReadOnlyContentPack finalContentPack;
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();
        private readonly Func<T, string> nameOf;
        public NamedAssetCollection(Func<T, string> nameOf) { this.nameOf = nameOf; }
        public int Length => assets.Count;
        public int Count => assets.Count;
        public T this[int i] => assets[i];
        public void Add(T[] newAssets) { if (newAssets != null) foreach (T a in newAssets) Add(a); }
        public void Add(T asset)
        {
            if (asset == null) return;
            if (asset is UnityEngine.Object o && !o) return;
            string name = nameOf(asset);
            foreach (T had in assets)
                if (ReferenceEquals(had, asset) || (name != null && nameOf(had) == name)) return;
            assets.Add(asset);
        }
        public void Clear() => assets.Clear();
        public T Find(string name) { foreach (T a in assets) if (nameOf(a) == name) return a; return default; }
        public bool Contains(T asset) => assets.Contains(asset);
        public T[] ToArray() => assets.ToArray();
        public void CopyFrom(NamedAssetCollection<T> other) { assets.Clear(); foreach (T a in other.assets) assets.Add(a); }
        public void Append(NamedAssetCollection<T> other) { foreach (T a in other.assets) Add(a); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public class ContentPack
    {
        private static string N(UnityEngine.Object o) => o ? o.name : null;
        private static string N(Type t) => t?.FullName;
        private static string N(EffectDef e) => e?.prefabName;

        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(N);
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>(N);
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>(N);
        public NamedAssetCollection<GameObject> gameModePrefabs = new NamedAssetCollection<GameObject>(N);
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>(N);
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>(N);
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>(N);
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>(N);
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>(N);
        public NamedAssetCollection<ItemTierDef> itemTierDefs = new NamedAssetCollection<ItemTierDef>(N);
        public NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>(N);
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>(N);
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>(N);
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>(N);
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>(N);
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>(N);
        public NamedAssetCollection<ExpansionDef> expansionDefs = new NamedAssetCollection<ExpansionDef>(N);

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.gameModePrefabs.CopyFrom(src.gameModePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.itemTierDefs.CopyFrom(src.itemTierDefs);
            dest.equipmentDefs.CopyFrom(src.equipmentDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.expansionDefs.CopyFrom(src.expansionDefs);
        }

        public void Append(ContentPack src)
        {
            bodyPrefabs.Append(src.bodyPrefabs); masterPrefabs.Append(src.masterPrefabs);
            projectilePrefabs.Append(src.projectilePrefabs); gameModePrefabs.Append(src.gameModePrefabs);
            networkedObjectPrefabs.Append(src.networkedObjectPrefabs); skillDefs.Append(src.skillDefs);
            skillFamilies.Append(src.skillFamilies); sceneDefs.Append(src.sceneDefs); itemDefs.Append(src.itemDefs);
            itemTierDefs.Append(src.itemTierDefs); equipmentDefs.Append(src.equipmentDefs); buffDefs.Append(src.buffDefs);
            unlockableDefs.Append(src.unlockableDefs); survivorDefs.Append(src.survivorDefs);
            effectDefs.Append(src.effectDefs);
            entityStateTypes.Append(src.entityStateTypes);
            expansionDefs.Append(src.expansionDefs);
        }
    }

    public readonly struct ReadOnlyContentPack
    {
        private readonly ContentPack pack;
        public ReadOnlyContentPack(ContentPack pack) { this.pack = pack; }
        public bool isValid => pack != null;
        public string identifier => pack?.identifier;
        /// <summary>
        /// Only these collections are exposed, as plain IEnumerable. The game's ReadOnlyContentPack
        /// also exposes the pack's other collections, such as projectile prefabs and item tier
        /// defs. These getters dereference pack, so calling one on a default struct, where isValid
        /// is false, throws.
        /// </summary>
        public IEnumerable<GameObject> bodyPrefabs => pack.bodyPrefabs;
        public IEnumerable<GameObject> masterPrefabs => pack.masterPrefabs;
        public IEnumerable<SurvivorDef> survivorDefs => pack.survivorDefs;
        public IEnumerable<SkillDef> skillDefs => pack.skillDefs;
        public IEnumerable<BuffDef> buffDefs => pack.buffDefs;
        public IEnumerable<ItemDef> itemDefs => pack.itemDefs;
        public IEnumerable<UnlockableDef> unlockableDefs => pack.unlockableDefs;
        public IEnumerable<ExpansionDef> expansionDefs => pack.expansionDefs;
        public IEnumerable<Type> entityStateTypes => pack.entityStateTypes;
        public IEnumerable<EffectDef> effectDefs => pack.effectDefs;
        public static implicit operator ReadOnlyContentPack(ContentPack pack) => new ReadOnlyContentPack(pack);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        public static readonly List<IContentPackProvider> providers = new List<IContentPackProvider>();
        public static readonly List<ContentPack> loadedPacks = new List<ContentPack>();
        public static ContentPack all = new ContentPack { identifier = "all" };

        public static ReadOnlyContentPack[] allLoadedContentPacks
        {
            get { var r = new ReadOnlyContentPack[loadedPacks.Count]; for (int i = 0; i < r.Length; i++) r[i] = loadedPacks[i]; return r; }
        }

        public static IEnumerable<GameObject> bodyPrefabs => all.bodyPrefabs;
        public static IEnumerable<GameObject> masterPrefabs => all.masterPrefabs;
        public static IEnumerable<SurvivorDef> survivorDefs => all.survivorDefs;

        // Runs an IEnumerator to the end, stepping into nested IEnumerators it yields.
        public static void RunToEnd(IEnumerator routine)
        {
            if (routine == null) return;
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            // The guard caps the total MoveNext calls across all nested routines at 1,000,000;
            // past that the loop simply stops and the remaining work is left undone without any
            // error.
            int guard = 0;
            while (stack.Count > 0 && guard++ < 1000000)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                // Only yielded IEnumerators are stepped into. Any other yielded value, such as
                // WaitForSeconds or an AsyncOperation, is passed over at once, where a Unity
                // coroutine would wait for it. The whole load therefore finishes inside one call
                // instead of across frames.
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        // Asks every provider for its pack (static content, pack, finalize) and gathers them into 'all'.
        public static void LoadProviders(ContentPack gameContent)
        {
            providers.Clear();
            loadedPacks.Clear();
            all = new ContentPack { identifier = "all" };
            if (gameContent != null) { loadedPacks.Add(gameContent); all.Append(gameContent); }
            collectContentPackProviders?.Invoke(p => { if (p != null && !providers.Contains(p)) providers.Add(p); });
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider p in providers)
            {
                try { RunToEnd(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs(providers.Count))); }
                catch (Exception e) { Debug.LogError("[ContentManager] " + p.identifier + " LoadStaticContentAsync failed: " + e); }
            }
            foreach (IContentPackProvider p in providers)
            {
                var pack = new ContentPack { identifier = p.identifier };
                try { RunToEnd(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack, allLoadedContentPacks, 0))); }
                catch (Exception e) { Debug.LogError("[ContentManager] " + p.identifier + " GenerateContentPackAsync failed: " + e); }
                if (string.IsNullOrEmpty(pack.identifier)) pack.identifier = p.identifier;
                packs.Add(pack);
                loadedPacks.Add(pack);
                all.Append(pack);
            }
            for (int i = 0; i < providers.Count; i++)
            {
                try { RunToEnd(providers[i].FinalizeAsync(new FinalizeAsyncArgs(allLoadedContentPacks, packs[i]))); }
                catch (Exception e) { Debug.LogError("[ContentManager] " + providers[i].identifier + " FinalizeAsync failed: " + e); }
            }
        }
    }
}
