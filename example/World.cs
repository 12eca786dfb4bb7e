/*
 * Builds the small world that the example runs in. Item prefabs are registered with their display
 * names and added to the object database. Recipes and their requirements are then made from those
 * prefabs, and the local player gets a starting inventory. Last come the menu, inventory screen,
 * camera and event system objects. Items must be registered before any recipe or Give looks them
 * up by id, because a lookup of an unknown id fails on null.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Quavidex.ItemUpgrader.Example
{
    /// <summary>
    /// The small world of shared/STANDIN.md in the stand-in game: items, recipes, stations and names, the local
    /// player with its inventory, and the screens the mod looks at. The tests build the same one.
    /// </summary>
    public sealed class World
    {
        public Player Player { get; private set; }

        /// <summary>
        /// Each of these 16 ids becomes a trophy item whose display name is the id itself.
        /// </summary>
        private static readonly string[] Trophies =
        {
            "TrophyDeer", "TrophyNeck", "TrophyGreydwarf", "TrophySkeleton", "TrophyTroll", "TrophySurtling", "TrophyLeech",
            "TrophyDraugr", "TrophyBlob", "TrophyWraith", "TrophyWolf", "TrophyHatchling", "TrophyFenring", "TrophyLox",
            "TrophyGoblin", "TrophySeeker"
        };

        public static World Build()
        {
            var world = new World();
            // Must exist before the first Item call, which registers a display name with it.
            Localization.instance = new Localization();
            // ObjectDB's Awake runs inside AddComponent and sets ObjectDB.instance, which Item,
            // Recipe, Need and Give all use.
            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
            CraftingStation workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();

            foreach (string id in new[] { "Wood", "Stone", "Copper", "Tin", "Feathers", "Bronze" }) Item(id, ItemType.Material, id, 50);
            Item("BronzeNails", ItemType.Material, "Bronze nails", 100);
            Item("ArrowWood", ItemType.Ammo, "Wood arrow", 100);
            // Maximum durability rises by 50 for each quality level above 1, so quality 2 gives
            // 200 + 50 = 250.
            ItemDrop.ItemData.SharedData axe = Item("AxeBronze", ItemType.OneHandedWeapon, "Bronze axe", 1);
            axe.m_useDurability = true;
            axe.m_maxDurability = 200;
            axe.m_durabilityPerLevel = 50;
            ItemDrop.ItemData.SharedData shield = Item("ShieldWood", ItemType.Shield, "Wood shield", 1);
            shield.m_useDurability = true;
            shield.m_maxDurability = 100;
            Item("Raspberry", ItemType.Consumable, "Raspberries", 50);
            ItemDrop.ItemData.SharedData meat = Item("CookedMeat", ItemType.Consumable, "Cooked meat", 20);
            meat.m_food = 30;
            meat.m_foodStamina = 10;
            meat.m_foodBurnTime = 1200;
            Item("TrophyBoar", ItemType.Trophy, "Boar trophy", 20);
            Item("TrophyGhost", ItemType.Trophy, "Ghost trophy", 20);
            Item("SwordCheat", ItemType.OneHandedWeapon, "Cheat sword", 1);
            Item("BeardNone", ItemType.Customization, "No beard", 1);
            // This item is left with no icon at all, unlike every other item here.
            Item("Unseen", ItemType.Misc, "Unseen", 1).m_icons = new Sprite[0];
            foreach (string id in Trophies) Item(id, ItemType.Trophy, id, 20);

            Recipe("Bronze", 1, forge, Need("Copper", 2, 0), Need("Tin", 1, 0));
            Recipe("BronzeNails", 10, forge, Need("Bronze", 1, 0));
            Recipe("ArrowWood", 20, workbench, Need("Wood", 8, 0), Need("Feathers", 2, 0));
            // Need's third argument is the amount per upgrade level: GetAmount(3) for the axe
            // gives (3 − 1) × 2 = 4 wood and (3 − 1) × 4 = 8 bronze.
            Recipe("AxeBronze", 1, forge, Need("Wood", 4, 2), Need("Bronze", 8, 4));
            Recipe("ShieldWood", 1, workbench, Need("Wood", 10, 0));

            // Set before the Give calls, which add to this player's inventory.
            world.Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = world.Player;
            world.Give("Wood", 50);
            world.Give("Stone", 30);
            world.Give("Copper", 20);
            world.Give("Raspberry", 20);
            world.Give("TrophyBoar", 1);
            // Give set the durability to the quality-1 maximum of 200, so the quality and
            // durability are changed afterwards: 125 out of 250.
            ItemDrop.ItemData axeItem = world.Give("AxeBronze", 1);
            axeItem.m_quality = 2;
            axeItem.m_durability = 125;
            world.Give("ShieldWood", 1).m_equipped = true;

            // These are the screens and objects whose state `show` reports and the mod looks at.
            new GameObject("Menu").AddComponent<Menu>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            return world;
        }

        /// <summary>Puts a stack of the item into the local player's inventory, as a clone of its prefab's data.</summary>
        public ItemDrop.ItemData Give(string id, int stack)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            // The clone shares the prefab's SharedData, so changes to the axe or shield shared
            // fields apply to every copy.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            // Computed at the clone's quality, which is still the prefab's, here 1.
            item.m_durability = item.GetMaxDurability();
            // AddItem may merge the stack into an existing one, which leaves the returned item's
            // own stack lower, possibly at 0; a caller that changes it, as Build does, assumes
            // that a new slot was used.
            Player.GetInventory().AddItem(item);
            return item;
        }

        private static ItemDrop.ItemData.SharedData Item(string id, ItemType type, string name, int maxStack)
        {
            var prefab = new GameObject(id);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // The token is the id in lower case after a `$`: "AxeBronze" becomes "$axebronze", and
            // Localize turns that into "Bronze axe".
            shared.m_name = "$" + id.ToLowerInvariant();
            shared.m_icons = new[] { new Sprite { name = id } };
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            Localization.instance.AddWord(shared.m_name, name);
            ObjectDB.instance.m_items.Add(prefab);
            return shared;
        }

        private static void Recipe(string id, int amount, CraftingStation station, params Piece.Requirement[] resources)
        {
            // The crafted item must already be registered, or the lookup gives null and
            // GetComponent fails.
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>(),
                m_amount = amount,
                m_craftingStation = station,
                m_resources = resources
            });
        }

        private static Piece.Requirement Need(string id, int amount, int perLevel)
        {
            return new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel };
        }
    }
}
