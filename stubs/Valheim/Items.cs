// Stand-in for the game's items: ItemDrop with its ItemData/SharedData (clone, icon, plain text tooltip, dropping into
// the world, picking up), the grid Inventory with stacking, Container and InventoryGui (opening and closing a chest),
// ObjectDB (the item and recipe lists with a by-hash index), Recipe and StatusEffect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        // What every item of a kind has in common; clones of an item share it.
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public GameObject m_dropPrefab;

        // A copy with its own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            var icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 1f, stackOverride, false);

        // Plain text: the description, then stack, weight, value, food and such, localized.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool brief = false)
        {
            var s = item.m_shared;
            var inv = CultureInfo.InvariantCulture;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var text = new StringBuilder(s.m_description);
            if (brief) return Localization.instance.Localize(text.ToString());
            if (text.Length > 0) text.Append('\n');
            // Labels here are plain English words. The game's tooltip is built from $ tokens for
            // Localize to translate, wrapped in rich-text colour tags, so text matched against
            // this output won't match the game's.
            if (s.m_maxStackSize > 1) text.Append("Stack: ").Append(stack).Append('/').Append(s.m_maxStackSize);
            text.Append(s.m_maxStackSize > 1 ? "\n" : "").Append("Weight: ").Append((s.m_weight * Math.Max(1, stack)).ToString("0.0", inv));
            if (s.m_value > 0) text.Append("\nValue: ").Append(s.m_value * Math.Max(1, stack));
            if (s.m_maxQuality > 1) text.Append("\nQuality: ").Append(qualityLevel);
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
                text.Append("\nFood: +").Append(s.m_food.ToString("0", inv)).Append(" health, +").Append(s.m_foodStamina.ToString("0", inv))
                    .Append(" stamina").Append(s.m_foodEitr > 0f ? ", +" + s.m_foodEitr.ToString("0", inv) + " eitr" : "")
                    .Append(", for ").Append(s.m_foodBurnTime.ToString("0", inv)).Append(" s");
            if (s.m_consumeStatusEffect != null) text.Append("\nEffect: ").Append(s.m_consumeStatusEffect.m_name);
            if (!s.m_teleportable) text.Append("\nCan't be teleported");
            if (!string.IsNullOrEmpty(item.m_crafterName)) text.Append("\nMade by ").Append(item.m_crafterName);
            return Localization.instance.Localize(text.ToString());
        }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    // A dropped item knows its prefab by name (from the object database) and its stack from its ZDO.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData ?? new Dictionary<string, string>());
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview != null && m_nview.IsValid())
        {
            // Only the stack is read back from the ZDO. The game's ItemDrop also loads durability,
            // quality, variant, crafter and custom data from it, so an item that another machine
            // made arrives here with its prefab's defaults and only its stack.
            int stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0);
            if (stack > 0) m_itemData.m_stack = stack;
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void Save()
    {
        // Writes only the stack, and only on the owner's machine. The game's ItemDrop also saves
        // durability, quality, variant, crafter and custom data into the ZDO.
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    // Puts a copy of the item (amount of it, all when amount is 0 or less) into the world as its drop prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        var go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            Object.Destroy(go);
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // Into the user's inventory, if it has room; the object then leaves the world.
    public bool Pickup(Humanoid user)
    {
        var inventory = user != null ? user.GetInventory() : null;
        if (inventory == null || !inventory.AddItem(m_itemData)) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
        return true;
    }

    public string GetHoverText()
    {
        string stack = m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "";
        return Localization.instance.Localize(m_itemData.m_shared.m_name + stack + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

// A grid of width x height slots; stackable items fill existing stacks of the same name first.
public class Inventory
{
    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int width, int height)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = width;
        m_height = height;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name, int quality = -1)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1) room += m_inventory.Where(i => i != item && SameKind(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    // All of it or nothing: false when there is no room for the whole stack.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (max > 1)
        {
            foreach (var have in m_inventory)
            {
                if (left <= 0) break;
                if (have == item || !SameKind(have, item) || have.m_stack >= max) continue;
                int n = Math.Min(max - have.m_stack, left);
                have.m_stack += n;
                left -= n;
            }
        }
        while (left > 0)
        {
            var part = left > max ? item.Clone() : item;
            part.m_stack = Math.Min(left, max);
            left -= part.m_stack;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    // amount of the prefab's item, made from the prefab, in as many stacks as needed.
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // amount items called name (their m_shared.m_name), smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves amount of item (all of it when amount is its stack or more) from another inventory into this one.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || amount <= 0) return false;
        if (amount >= item.m_stack)
        {
            if (!CanAddItem(item)) return false;
            fromInventory.RemoveItem(item);
            return AddItem(item);
        }
        var part = item.Clone();
        part.m_stack = amount;
        if (!AddItem(part)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private void Changed() => m_onChanged?.Invoke();
}

// A chest. Its networked state lives on its own ZNetView or on m_rootObjectOverride's (a chest inside a bigger piece).
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = null;
        m_inUse = false;
        // The contents live only in this object: nothing writes them to the ZDO or reads them
        // back. The game's Container saves its inventory into its ZDO and loads it from there, so
        // there every machine sees the same chest.
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    private ZNetView View
    {
        get
        {
            if (m_nview == null) m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
            return m_nview;
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => View != null && View.IsOwner();
    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        View.GetZDO().Set(ZDOVars.s_inUse, inUse);
    }

    public string GetHoverText()
    {
        string empty = m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(m_name + empty + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    // Opens it in the inventory window of the local player.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_inventory == null || InventoryGui.instance == null) return false;
        if (!(user is Player player) || player != Player.m_localPlayer) return false;
        if (m_inUse && InventoryGui.instance.GetCurrentContainer() != this)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        // Opens straight away on this machine, and m_inUse is never read back from the ZDO. The
        // game's Container first sends a routed request to the chest's owner, who checks whether
        // the chest is in use and answers. So players on two machines can both open this stub's
        // chest at once, which the game prevents.
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// The inventory window: which chest is open beside the player's bag.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_currentContainer = null;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public Container GetCurrentContainer() => m_currentContainer;

    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide() => CloseContainer();

    private void CloseContainer()
    {
        var container = m_currentContainer;
        if (container == null)
        {
            m_currentContainer = null;
            return;
        }
        container.SetInUse(false);
        m_currentContainer = null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// The item prefabs and recipes, with an index of the items by the stable hash of their name.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    // Rebuilds the by-hash index; every item prefab's data learns its own prefab.
    public void UpdateRegisters()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (var item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            var drop = item.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) && item != null ? item : null;
}
