// Stand-in for Risk of Rain 2's buff and inventory data: BuffDef/BuffIndex, ItemIndex/EquipmentIndex, Inventory (item stacks and equipment slots).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public static readonly List<BuffDef> instances = new List<BuffDef>();

        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;
        public bool isElite;

        public BuffDef() { lock (instances) instances.Add(this); }

        public static BuffDef Find(BuffIndex buffIndex)
        {
            if (buffIndex == BuffIndex.None) return null;
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (def) return def;
            foreach (BuffDef candidate in instances) if (candidate && candidate.buffIndex == buffIndex) return candidate;
            return null;
        }
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        private readonly List<ItemIndex> acquisitionOrder = new List<ItemIndex>();
        private EquipmentIndex equipment = EquipmentIndex.None;
        public bool wasRecentlyCreated;
        public event Action onInventoryChanged;

        public List<ItemIndex> itemAcquisitionOrder => acquisitionOrder;
        public EquipmentIndex currentEquipmentIndex => equipment;

        public int GetItemCount(ItemIndex itemIndex) => items.TryGetValue(itemIndex, out int c) ? c : 0;
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        public int GetItemCountEffective(ItemDef itemDef) => GetItemCount(itemDef);

        /// <summary>
        /// Unlike the game's server-only GiveItem, which warns and does nothing when no server is
        /// active, this stub changes the stacks on any peer.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count == 0) return;
            int now = Mathf.Max(0, GetItemCount(itemIndex) + count);
            if (now == 0) { items.Remove(itemIndex); acquisitionOrder.Remove(itemIndex); }
            else
            {
                if (!items.ContainsKey(itemIndex)) acquisitionOrder.Add(itemIndex);
                items[itemIndex] = now;
            }
            OnChanged();
        }

        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter = null)
        {
            if (!other) return;
            items.Clear(); acquisitionOrder.Clear();
            foreach (var pair in other.items)
            {
                if (filter != null && !filter(pair.Key)) continue;
                items[pair.Key] = pair.Value;
                acquisitionOrder.Add(pair.Key);
            }
            OnChanged();
        }

        public EquipmentIndex GetEquipmentIndex() => equipment;
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) { equipment = newEquipmentIndex; OnChanged(); }

        private void OnChanged()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster master = GetComponent<CharacterMaster>();
            if (master) master.OnInventoryChanged();
        }
    }
}
