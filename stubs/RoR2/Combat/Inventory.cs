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
        public bool isDOT;
        public bool ignoreGrowthNectar;
        public bool flagRemoveOnDeath;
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
        private readonly List<EquipmentIndex> equipmentSlots = new List<EquipmentIndex> { EquipmentIndex.None };
        public bool wasRecentlyCreated;
        public byte activeEquipmentSlot;
        public event Action onInventoryChanged;
        public static event Action<Inventory, ItemIndex, int> onServerItemGiven;

        public List<ItemIndex> itemAcquisitionOrder => acquisitionOrder;
        public EquipmentIndex currentEquipmentIndex => GetEquipmentIndex();
        public int GetEquipmentSlotCount() => equipmentSlots.Count;

        public int GetItemCount(ItemIndex itemIndex) => items.TryGetValue(itemIndex, out int c) ? c : 0;
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCount(itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => GetItemCount(itemDef);
        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCount(itemDef);
        public int GetItemCountTemp(ItemDef itemDef) => 0;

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
            if (count > 0) onServerItemGiven?.Invoke(this, itemIndex, count);
            OnChanged();
        }

        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItem(itemDef, count);
        public void RemoveItem(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, -Mathf.Min(count, GetItemCount(itemIndex)));
        public void RemoveItem(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItem(itemDef.itemIndex, count); }
        public void ResetItem(ItemIndex itemIndex) => RemoveItem(itemIndex, GetItemCount(itemIndex));
        public void ResetItem(ItemDef itemDef) { if (itemDef) ResetItem(itemDef.itemIndex); }
        public void CopyItemsFrom(Inventory other)
        {
            if (!other) return;
            items.Clear(); acquisitionOrder.Clear();
            foreach (var pair in other.items) { items[pair.Key] = pair.Value; acquisitionOrder.Add(pair.Key); }
            OnChanged();
        }

        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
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

        public EquipmentIndex GetEquipmentIndex() => activeEquipmentSlot < equipmentSlots.Count ? equipmentSlots[activeEquipmentSlot] : EquipmentIndex.None;

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            while (equipmentSlots.Count <= activeEquipmentSlot) equipmentSlots.Add(EquipmentIndex.None);
            equipmentSlots[activeEquipmentSlot] = newEquipmentIndex;
            OnChanged();
        }

        public void SetEquipmentIndexForSlot(EquipmentIndex newEquipmentIndex, uint slot)
        {
            while (equipmentSlots.Count <= slot) equipmentSlots.Add(EquipmentIndex.None);
            equipmentSlots[(int)slot] = newEquipmentIndex;
            OnChanged();
        }

        public void GiveEquipmentString(string equipmentString) => SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex(equipmentString));
        public void GiveItemString(string itemString, int count = 1) => GiveItem(ItemCatalog.FindItemIndex(itemString), count);

        private void OnChanged()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster master = GetComponent<CharacterMaster>();
            if (master) master.OnInventoryChanged();
        }
    }
}
