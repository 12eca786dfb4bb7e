// Plain stand-in for the game's own classes (global namespace): the player, the inventory, items, recipes and
// the few screens the mod looks at. Not the real game; the host fills it with a small world.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// TakeInput here always returns true, while the game's own Player refuses input while screens such
/// as the chat, the pause menu or the inventory are open.
/// </summary>
public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>The character's saved data.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Host: set by the host or a test.</summary>
    public bool m_dead;
    public bool m_inCutscene;
    /// <summary>Host: the last centre message.</summary>
    public string LastCenterMessage;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() { return m_inventory; }
    public bool IsDead() { return m_dead; }
    public bool InCutscene() { return m_inCutscene; }

    /// <summary>
    /// Stores centre messages and prints every message to the console, where the game shows them on
    /// its message HUD instead.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (type == MessageHud.MessageType.Center) LastCenterMessage = msg;
        System.Console.WriteLine("[" + type + "] " + msg);
    }

    /// <summary>Public here so that the host can show it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }
}

public class Inventory
{
    private readonly int width, height;
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { this.width = width; this.height = height; }

    public int GetWidth() { return width; }
    public int GetHeight() { return height; }
    public List<ItemDrop.ItemData> GetAllItems() { return items; }
    public bool ContainsItem(ItemDrop.ItemData item) { return items.Contains(item); }

    /// <summary>Lowers the stack and drops the item at 0; false when it is absent or too few.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) items.Remove(item);
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int amount)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (width * height - items.Count) * max + Stacks(item).Sum(s => max - s.m_stack);
        return amount <= room;
    }

    /// <summary>Fills matching stacks first, then free slots row by row; what does not fit stays in item.m_stack.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in Stacks(item))
        {
            int moved = System.Math.Min(item.m_stack, max - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) return true;
        }
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (items.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) continue;
                ItemDrop.ItemData placed = item.m_stack <= max ? item : item.Clone();
                placed.m_stack = System.Math.Min(item.m_stack, max);
                placed.m_gridPos = new Vector2i(x, y);
                items.Add(placed);
                if (placed == item) return true;
                item.m_stack -= max;
            }
        return false;
    }

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item)
    {
        return items.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality &&
            i.m_worldLevel == item.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize).ToList();
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public float m_durability;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public int m_worldLevel;

        /// <summary>A copy that shares m_shared.</summary>
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public float GetMaxDurability() { return m_shared.m_maxDurability + (m_quality - 1) * m_shared.m_durabilityPerLevel; }
        public Sprite GetIcon() { return m_shared.m_icons[0]; }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Trophy,
            TwoHandedWeapon, Misc, Shoulder, Utility, Tool, Fish, AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public int m_toolTier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_armor;
            public float m_blockPower;
            public int m_value;
            public HitData.DamageTypes m_damages;
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;

        public float GetTotalDamage() { return m_blunt + m_slash + m_pierce + m_fire + m_frost; }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>The amount for crafting at level 1, and for each upgrade to a higher level.</summary>
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }
}

/// <summary>Known by its GameObject's name.</summary>
public class CraftingStation : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui instance;
    private bool shown;

    private void Awake() { instance = this; }
    private void Update() { if (Input.GetKeyDown(KeyCode.Tab)) shown = !shown; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return instance != null && instance.isActiveAndEnabled && instance.shown; }
}

public class Menu : MonoBehaviour
{
    private static Menu instance;
    private bool shown;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) shown = !shown; }

    public static bool IsVisible() { return instance != null && instance.isActiveAndEnabled && instance.shown; }
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate() { UpdateMouseCapture(); }

    /// <summary>The cursor is locked and hidden unless the inventory or the pause menu is shown, and free while one is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Host: set by a test.</summary>
    public bool m_hasFocus;

    private void Awake() { instance = this; }
    public bool HasFocus() { return m_hasFocus; }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public static Localization instance;

    /// <summary>Host: registers the name a $token stands for.</summary>
    public void AddWord(string token, string name) { words[token] = name; }

    /// <summary>Replaces each known $token with its name; other text stays.</summary>
    public string Localize(string text)
    {
        return Token.Replace(text, m => words.TryGetValue(m.Value, out string name) ? name : m.Value);
    }
}
