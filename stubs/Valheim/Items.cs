// Stand-in of Valheim's items, inventories, recipes, pieces and stations for the Coastal Fishing mod: not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// <summary>
    /// Gives only the localized item name. The game's hover text also shows the stack size and the
    /// key prompt for picking the item up.
    /// </summary>
    public string GetHoverText() => Localization.instance?.Localize(m_itemData.m_shared.m_name) ?? m_itemData.m_shared.m_name;
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public float GetHoverOffset() => 0f;

    /// <summary>Picks the item up into the user's inventory, as the game does.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user.GetInventory().AddItem(m_itemData.Clone())) return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Tool or ItemType.Torch;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hidden = 12, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public int m_variants;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food, m_foodStamina, m_foodBurnTime, m_foodRegen, m_foodEitr;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A grid of slots; stacks fill up to the item's m_maxStackSize.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData like) => m_inventory.Where(i =>
        i.m_shared.m_name == like.m_shared.m_name && i.m_quality == like.m_quality && i.m_stack < i.m_shared.m_maxStackSize);

    private int FreeSpaceFor(ItemDrop.ItemData like) =>
        Stacks(like).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + GetEmptySlots() * like.m_shared.m_maxStackSize;

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        return FreeSpaceFor(data) >= (stack <= 0 ? data.m_stack : stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeSpaceFor(item) >= (stack <= 0 ? item.m_stack : stack);

    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount)) return false;
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        return AddItem(data);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var s in Stacks(item).ToList())
        {
            int n = Mathf.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            var slot = item.Clone();
            slot.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            slot.m_gridPos = FreeSlot();
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        return true;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private Dictionary<int, GameObject> m_itemByHash = new();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (var item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            var drop = item.GetComponent<ItemDrop>();
            if (drop != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var p) ? p : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

/// <summary>A chest: Use opens its inventory in the inventory screen.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public ZNetView m_rootObjectOverride;
    public Sprite m_bkg;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private Inventory m_inventory;
    internal bool m_inUse;

    private void Awake() => m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Opens the inventory screen at once for the local player. The game's Container first
        // checks ward access and asks the owner over the network to open it.
        if (hold || m_inUse || !(user is Player player) || player != Player.m_localPlayer) return false;
        m_openEffects.Create(transform.position, transform.rotation);
        InventoryGui.instance?.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Vagon : MonoBehaviour
{
    public Container m_container;
    public bool InUse() => m_container != null && m_container.IsInUse();
}
