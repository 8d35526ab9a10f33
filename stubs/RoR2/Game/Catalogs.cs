// Stand-in for Risk of Rain 2's catalogs: indices handed out after content loads (bodies, masters, survivors, skills, buffs, items, equipment, unlockables, states, effects, scenes, pickups).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        private static readonly List<CharacterBody> components = new List<CharacterBody>();
        public static int bodyCount => prefabs.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;
        public static GameObject[] bodyPrefabs => prefabs.ToArray();

        public static void SetBodyPrefabs(IEnumerable<GameObject> newPrefabs)
        {
            prefabs.Clear(); components.Clear();
            foreach (GameObject p in newPrefabs.Where(p => p).OrderBy(p => p.name, StringComparer.Ordinal))
            {
                CharacterBody body = p.GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)prefabs.Count;
                prefabs.Add(p); components.Add(body);
            }
        }

        public static GameObject GetBodyPrefab(BodyIndex index) => (int)index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;
        public static string GetBodyName(BodyIndex index) { GameObject p = GetBodyPrefab(index); return p ? p.name : null; }
        public static BodyIndex FindBodyIndex(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName)) return BodyIndex.None;
            for (int i = 0; i < prefabs.Count; i++) if (prefabs[i] && prefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }
        public static BodyIndex FindBodyIndexCaseInsensitive(string bodyName)
        {
            for (int i = 0; i < prefabs.Count; i++) if (prefabs[i] && string.Equals(prefabs[i].name, bodyName, StringComparison.OrdinalIgnoreCase)) return (BodyIndex)i;
            return BodyIndex.None;
        }
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body && body.bodyIndex != BodyIndex.None) return body.bodyIndex;
            return FindBodyIndex(bodyObject.name.Replace("(Clone)", ""));
        }
        public static BodyIndex FindBodyIndex(CharacterBody body) => body ? FindBodyIndex(body.gameObject) : BodyIndex.None;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static GameObject FindBodyPrefab(CharacterBody body) => GetBodyPrefab(FindBodyIndex(body));
    }

    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public static readonly MasterIndex none = new MasterIndex(-1);
            private readonly int i;
            public MasterIndex(int index) { i = index; }
            public bool isValid => i >= 0;
            public static explicit operator int(MasterIndex m) => m.i;
            public static explicit operator MasterIndex(int v) => new MasterIndex(v);
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.i == b.i;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.i != b.i;
            public bool Equals(MasterIndex o) => o.i == i;
            public override bool Equals(object o) => o is MasterIndex m && m.i == i;
            public override int GetHashCode() => i;
            public override string ToString() => i.ToString();
        }

        private static readonly List<GameObject> prefabs = new List<GameObject>();
        public static int masterCount => prefabs.Count;
        public static void SetEntries(IEnumerable<GameObject> newPrefabs)
        {
            prefabs.Clear();
            prefabs.AddRange(newPrefabs.Where(p => p).OrderBy(p => p.name, StringComparer.Ordinal));
        }
        public static MasterIndex FindMasterIndex(string name)
        {
            for (int i = 0; i < prefabs.Count; i++) if (prefabs[i].name == name) return new MasterIndex(i);
            return MasterIndex.none;
        }
        public static MasterIndex FindMasterIndex(GameObject prefab) => prefab ? FindMasterIndex(prefab.name.Replace("(Clone)", "")) : MasterIndex.none;
        public static GameObject GetMasterPrefab(MasterIndex index) => index.isValid && (int)index < prefabs.Count ? prefabs[(int)index] : null;
        public static GameObject FindMasterPrefab(string name) => GetMasterPrefab(FindMasterIndex(name));
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex body)
        {
            for (int i = 0; i < prefabs.Count; i++)
            {
                CharacterMaster m = prefabs[i].GetComponent<CharacterMaster>();
                if (m && m.bodyPrefab && BodyCatalog.FindBodyIndex(m.bodyPrefab) == body) return new MasterIndex(i);
            }
            return MasterIndex.none;
        }
    }

    public static class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static int survivorCount => defs.Count;
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static void SetSurvivorDefs(IEnumerable<SurvivorDef> newDefs)
        {
            defs.Clear();
            foreach (SurvivorDef d in newDefs.Where(d => d).OrderBy(d => d.cachedName ?? d.name, StringComparer.Ordinal))
            {
                if (string.IsNullOrEmpty(d.cachedName)) d.cachedName = d.name;
                d.survivorIndex = (SurvivorIndex)defs.Count;
                defs.Add(d);
            }
        }
    }

    public static class SkillCatalog
    {
        private static readonly List<SkillDef> skills = new List<SkillDef>();
        private static readonly List<SkillFamily> families = new List<SkillFamily>();
        public static int skillCount => skills.Count;
        /// <summary>
        /// Unlike the game's SkillCatalog, neither setter here writes an index back onto the skill
        /// defs or families, and the stub offers no lookups by index or name. Only the null entries
        /// are dropped.
        /// </summary>
        public static void SetSkillDefs(IEnumerable<SkillDef> defs) { skills.Clear(); skills.AddRange(defs.Where(d => d)); }
        public static void SetSkillFamilies(IEnumerable<SkillFamily> fams) { families.Clear(); families.AddRange(fams.Where(f => f)); }
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;
        public static BuffDef[] buffDefs => defs.ToArray();
        public static void SetBuffDefs(IEnumerable<BuffDef> newDefs)
        {
            defs.Clear();
            foreach (BuffDef d in newDefs.Where(d => d).OrderBy(d => d.name, StringComparer.Ordinal))
            {
                d.buffIndex = (BuffIndex)defs.Count;
                defs.Add(d);
            }
        }
        public static BuffDef GetBuffDef(BuffIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) { BuffDef d = defs.FirstOrDefault(b => b.name == name); return d ? d.buffIndex : BuffIndex.None; }
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();
        public static int itemCount => defs.Count;
        public static ItemDef[] allItemDefs => defs.ToArray();
        public static void SetItemDefs(IEnumerable<ItemDef> newDefs)
        {
            defs.Clear();
            foreach (ItemDef d in newDefs.Where(d => d).OrderBy(d => d.name, StringComparer.Ordinal))
            {
                d.itemIndex = (ItemIndex)defs.Count;
                defs.Add(d);
            }
        }
        public static ItemDef GetItemDef(ItemIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) { ItemDef d = defs.FirstOrDefault(i => i.name == name); return d ? d.itemIndex : ItemIndex.None; }
    }

    public static class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static int equipmentCount => defs.Count;
        public static EquipmentDef[] equipmentDefs => defs.ToArray();
        public static void SetEquipmentDefs(IEnumerable<EquipmentDef> newDefs)
        {
            defs.Clear();
            foreach (EquipmentDef d in newDefs.Where(d => d).OrderBy(d => d.name, StringComparer.Ordinal))
            {
                d.equipmentIndex = (EquipmentIndex)defs.Count;
                defs.Add(d);
            }
        }
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) { EquipmentDef d = defs.FirstOrDefault(i => i.name == name); return d ? d.equipmentIndex : EquipmentIndex.None; }
    }

    public static class UnlockableCatalog
    {
        private static readonly List<UnlockableDef> defs = new List<UnlockableDef>();
        private static readonly Dictionary<string, UnlockableDef> byName = new Dictionary<string, UnlockableDef>();
        public static int unlockableCount => defs.Count;
        public static void SetUnlockableDefs(IEnumerable<UnlockableDef> newDefs)
        {
            defs.Clear(); byName.Clear();
            foreach (UnlockableDef d in newDefs.Where(d => d))
            {
                if (string.IsNullOrEmpty(d.cachedName)) d.cachedName = d.name;
                if (byName.ContainsKey(d.cachedName)) { Debug.LogWarning("[UnlockableCatalog] duplicate unlockable " + d.cachedName); continue; }
                d.index = (UnlockableIndex)defs.Count;
                defs.Add(d); byName[d.cachedName] = d;
            }
        }
        public static UnlockableDef GetUnlockableDef(string name) => name != null && byName.TryGetValue(name, out UnlockableDef d) ? d : null;
        public static UnlockableDef GetUnlockableDef(UnlockableIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public static class EntityStateCatalog
    {
        private static readonly List<Type> types = new List<Type>();
        public static int stateCount => types.Count;
        public static void SetStateTypes(IEnumerable<Type> newTypes)
        {
            types.Clear();
            foreach (Type t in newTypes) if (t != null && !types.Contains(t)) types.Add(t);
        }
        public static EntityStateIndex GetStateIndex(Type type) { int i = types.IndexOf(type); return i < 0 ? EntityStateIndex.Invalid : (EntityStateIndex)i; }
    }

    public static class EffectCatalog
    {
        private static readonly List<EffectDef> defs = new List<EffectDef>();
        public static int effectCount => defs.Count;
        public static void SetEntries(IEnumerable<EffectDef> newDefs)
        {
            defs.Clear();
            foreach (EffectDef d in newDefs.Where(d => d != null && d.prefab).OrderBy(d => d.prefabName, StringComparer.Ordinal))
            {
                d.index = (EffectIndex)defs.Count;
                defs.Add(d);
            }
        }
        public static EffectDef GetEffectDef(EffectIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);
        public ItemIndex itemIndex => pickupDef?.itemIndex ?? ItemIndex.None;
        public EquipmentIndex equipmentIndex => pickupDef?.equipmentIndex ?? EquipmentIndex.None;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex o) => o.value == value;
        public override bool Equals(object o) => o is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => pickupDef?.internalName ?? "None";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public Sprite iconSprite;
        public GameObject displayPrefab;
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> defs = new List<PickupDef>();
        public static int pickupCount => defs.Count;
        /// <summary>
        /// This stub builds pickups only from items, then equipment, so pickup indices run from 0
        /// to itemCount-1 for items and continue from itemCount for equipment. The game's
        /// PickupCatalog also adds other pickup kinds, such as coins and artifacts, so indices here
        /// won't match the game's.
        /// </summary>
        public static void Build()
        {
            defs.Clear();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                ItemDef d = ItemCatalog.GetItemDef((ItemIndex)i);
                defs.Add(new PickupDef { pickupIndex = new PickupIndex(defs.Count), internalName = "ItemIndex." + d.name, nameToken = d.nameToken, itemIndex = d.itemIndex, itemTier = d.tier, iconSprite = d.pickupIconSprite, displayPrefab = d.pickupModelPrefab });
            }
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef d = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                defs.Add(new PickupDef { pickupIndex = new PickupIndex(defs.Count), internalName = "EquipmentIndex." + d.name, nameToken = d.nameToken, equipmentIndex = d.equipmentIndex, iconSprite = d.pickupIconSprite, displayPrefab = d.pickupModelPrefab });
            }
        }
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < defs.Count ? defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex item) { PickupDef d = defs.FirstOrDefault(p => p.itemIndex == item && item != ItemIndex.None); return d != null ? d.pickupIndex : PickupIndex.none; }
        public static PickupIndex FindPickupIndex(EquipmentIndex eq) { PickupDef d = defs.FirstOrDefault(p => p.equipmentIndex == eq && eq != EquipmentIndex.None); return d != null ? d.pickupIndex : PickupIndex.none; }
        public static PickupIndex FindPickupIndex(string internalName) { PickupDef d = defs.FirstOrDefault(p => p.internalName == internalName); return d != null ? d.pickupIndex : PickupIndex.none; }
    }

    /// <summary>
    /// This stub only defines the node type. Its dictionary is never filled, and it offers no way
    /// to add or find nodes, unlike the game's catalog of viewable entries.
    /// </summary>
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node parent;
            public readonly List<Node> children = new List<Node>();
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name; this.isFolder = isFolder; this.parent = parent;
                parent?.children.Add(this);
            }
        }
        private static readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
    }
}
