/*
 * Builds a price table for eligible game items and writes it out as JSON and CSV. Build merges
 * built-in default prices with the saved file and gathers item prefabs plus one recipe per output.
 * It then values each item: a configured price wins; otherwise Resolve recurses through recipe
 * ingredients via IngredientCost, adding markup and StationCost, or uses Fallback's type-and-tier
 * estimate when no recipe gives a positive cost. Resolved values are cached and written back into
 * the price table. StakeValue prices a concrete stack by quality and durability, and Find and
 * StakeValue find nothing until Build has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace Quavidex.ItemUpgrader
{
    /// <summary>
    /// Items and byId hold the last Build's results; each Build clears every cache first, so an
    /// edited price file takes effect only on the next Build.
    /// </summary>
    public sealed class ValueCatalog
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Defaults overlaid by the saved file, then extended with each resolved item value; keys
        /// compare ordinally because Defaults creates the dictionary that way.
        /// </summary>
        private Dictionary<string, double> prices;
        /// <summary>
        /// Only items valued above zero, sorted by localized name; zero-valued entries stay in byId
        /// but are hidden here and from Find.
        /// </summary>
        public readonly List<CatalogItem> Items = new List<CatalogItem>();
        private readonly Dictionary<string, CatalogItem> byId = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by output prefab name; for each output, the first enabled recipe with a positive
        /// yield is kept.
        /// </summary>
        private readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Memo for ids valued through Resolve without a configured price, so shared ingredients
        /// are valued once per Build.
        /// </summary>
        private readonly Dictionary<string, double> computed = new Dictionary<string, double>();
        private readonly Dictionary<string, string> reasons = new Dictionary<string, string>();
        private readonly string folder;
        private readonly ManualLogSource log;
        /// <summary>
        /// Multiplier on ingredient costs; 1.5 appears as 50% labor in the reason text.
        /// </summary>
        private readonly double markup;

        /// <summary>Where the assigned-price file lives.</summary>
        public string PricePath { get { return Path.Combine(folder, "ItemValues.json"); } }

        /// <summary>
        /// Stores settings only; Build needs ObjectDB.instance populated.
        /// </summary>
        public ValueCatalog(string folder, double markup, ManualLogSource log)
        {
            this.folder = folder; this.markup = markup; this.log = log;
        }

        public void Build()
        {
            // Everything is rebuilt from scratch; otherwise stale computed values would ignore
            // changed prices or recipes.
            Items.Clear(); byId.Clear(); recipes.Clear(); computed.Clear(); reasons.Clear();
            prices = Defaults();
            Directory.CreateDirectory(folder);
            // Saved prices override defaults key by key; a file that is not an object, or any
            // negative, infinite or NaN price, aborts Build with InvalidDataException before
            // anything is written.
            if (File.Exists(PricePath))
            {
                var saved = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(PricePath));
                if (saved == null) throw new InvalidDataException("ItemValues.json must contain an object of prefab IDs and prices.");
                foreach (var pair in saved)
                {
                    if (pair.Value < 0 || double.IsInfinity(pair.Value) || double.IsNaN(pair.Value)) throw new InvalidDataException("Invalid price for " + pair.Key);
                    prices[pair.Key] = pair.Value;
                }
            }

            // Skips prefabs lacking item data, a non-empty name or a first icon, and items of type
            // None or Customization; on duplicate prefab names the first one wins.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) continue;
                ItemDrop.ItemData item = drop.m_itemData;
                if (item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name) || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0 || item.m_shared.m_icons[0] == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.None || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization || byId.ContainsKey(prefab.name)) continue;
                var ci = new CatalogItem { Id = prefab.name, Prefab = prefab, Template = item };
                byId.Add(ci.Id, ci);
            }
            // Disabled recipes and recipes yielding nothing are dropped, which also keeps the
            // division by yield in Resolve meaningful.
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null || r.m_amount <= 0) continue;
                string id = r.m_item.gameObject.name;
                if (!recipes.ContainsKey(id)) recipes[id] = r;
            }

            // Each item starts with an empty visiting set. The rounded value is stored back into
            // prices when no price existed, so the written file lists every cataloged item and
            // later Builds read them all back as configured prices.
            foreach (CatalogItem ci in byId.Values) { ci.Value = Math.Round(Resolve(ci.Id, new HashSet<string>()), 4); ci.Reason = reasons.ContainsKey(ci.Id) ? reasons[ci.Id] : "Configured value"; if (!prices.ContainsKey(ci.Id)) prices[ci.Id] = ci.Value; if (ci.Value > 0) Items.Add(ci); }
            Items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            // Keys are sorted before writing so the file order stays stable between runs.
            AtomicWrite(PricePath, JsonConvert.SerializeObject(prices.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value), Formatting.Indented));
            ExportCsv();
            log.LogInfo("ItemUpgrader: valued " + Items.Count + " items; prices at " + PricePath);
        }

        public CatalogItem Find(string id)
        {
            // Returns null for null, unknown or zero-valued ids, so callers treat unpriced items
            // as unavailable.
            CatalogItem item; return id != null && byId.TryGetValue(id, out item) && item.Value > 0 ? item : null;
        }

        public CatalogItem Find(ItemDrop.ItemData item)
        {
            // Looks up by the drop prefab's name, matching the prefab names used as catalog ids.
            return item == null || item.m_dropPrefab == null ? null : Find(item.m_dropPrefab.name);
        }

        /// <summary>Value of item + enhancement cost + stack + durability.</summary>
        public double StakeValue(ItemDrop.ItemData item, int count)
        {
            // Unknown items and counts below one are worth nothing.
            CatalogItem c = Find(item); if (c == null || count < 1) return 0;
            double perItem = c.Value;
            Recipe enhancement;
            // With a recipe, each quality level from 2 up to the item's quality (capped at 100)
            // adds that level's ingredient cost times markup; station cost and yield are not
            // applied here. Without a recipe, each level past 1 adds 35% of the base value, so
            // quality 3 gives 1.7 times.
            if (recipes.TryGetValue(c.Id, out enhancement) && item.m_quality > 1)
            {
                for (int q = 2; q <= Math.Min(item.m_quality, 100); q++)
                {
                    double ingredients = IngredientCost(enhancement, q, new HashSet<string>());
                    perItem += ingredients * markup;
                }
            }
            else if (item.m_quality > 1) perItem *= 1 + .35 * (Math.Min(item.m_quality, 100) - 1);
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability();
                // Durability scales the price linearly from 25% when broken to 100% when full, so
                // value 100 at half durability becomes 62.5; a non-positive maximum leaves the
                // price unchanged.
                if (max > 0) perItem *= .25 + .75 * Mathf.Clamp01(item.m_durability / max);
            }
            // Example: base 100, no recipe, quality 3, half durability and count 2 give 100 × 1.7
            // × 0.625 × 2 = 212.5.
            return perItem * count;
        }

        private double Resolve(string id, HashSet<string> visiting)
        {
            double value;
            // Configured prices are checked before the cache, so a price of 0 stops recursion and
            // makes that item worth nothing.
            if (prices.TryGetValue(id, out value)) { reasons[id] = "Assigned resource / configured value"; return value; }
            if (computed.TryGetValue(id, out value)) return value;
            // A recipe cycle is cut by returning the fallback estimate for the repeated id without
            // caching it; items above it on the current path still cache values based on that
            // estimate.
            if (!visiting.Add(id)) return Fallback(id);
            Recipe recipe;
            if (recipes.TryGetValue(id, out recipe))
            {
                double ingredients = IngredientCost(recipe, 1, visiting);
                if (ingredients > 0)
                {
                    // Example: two ingredients at 85 each (170), markup 1.5 and forge level 1 (25)
                    // give (255 + 25) / yield 1 = 280.
                    value = (ingredients * markup + StationCost(recipe)) / Math.Max(1, recipe.m_amount);
                    reasons[id] = "Recipe ingredients + " + ((markup - 1) * 100).ToString("0", Inv) + "% labor + station effort / recipe yield";
                }
                else
                {
                    value = Fallback(id);
                    reasons[id] = "Estimated: item type, tier and statistics (no priced recipe)";
                }
            }
            else
            {
                value = Fallback(id);
                reasons[id] = "Estimated: item type, tier and statistics (no priced recipe)";
            }
            // The id leaves the path before caching, so a sibling branch that reaches it again
            // hits the cache instead of the cycle guard.
            visiting.Remove(id);
            computed[id] = value;
            return value;
        }

        private double IngredientCost(Recipe recipe, int quality, HashSet<string> visiting)
        {
            // cheapestOption tracks the lowest positive line cost, for recipes that need only one
            // of their ingredients.
            double total = 0, cheapestOption = double.MaxValue;
            if (recipe.m_resources == null) return 0;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Requirements with no item, or with a non-positive amount at this quality, add
                // nothing.
                if (r == null || r.m_resItem == null) continue;
                int amount = r.GetAmount(quality);
                if (amount <= 0) continue;
                // Shares the caller's visiting set so cycles are detected across the whole recipe
                // chain.
                double cost = Resolve(r.m_resItem.gameObject.name, visiting) * amount;
                if (cost > 0) cheapestOption = Math.Min(cheapestOption, cost);
                total += cost;
            }
            // If no option had a positive cost, a one-ingredient recipe costs 0, which sends
            // Resolve to its fallback.
            return recipe.m_requireOnlyOneIngredient ? (cheapestOption == double.MaxValue ? 0 : cheapestOption) : total;
        }

        private static double StationCost(Recipe recipe)
        {
            // Matches substrings of the lowercased station name; each later match overrides
            // earlier ones, so a name containing both blackforge and forge gets 90, not 25.
            string station = recipe.m_craftingStation == null ? "" : recipe.m_craftingStation.gameObject.name.ToLowerInvariant();
            double category = 2;
            if (station.Contains("workbench")) category = 5;
            if (station.Contains("cauldron")) category = 12;
            if (station.Contains("forge")) category = 25;
            if (station.Contains("blackforge")) category = 90;
            if (station.Contains("mage")) category = 110;
            if (station.Contains("north") || station.Contains("ice")) category = 180;
            // Scaled by the minimum station level, at least 1, so a blackforge recipe at level 2
            // costs 180.
            return category * Math.Max(1, recipe.m_minStationLevel);
        }

        private double Fallback(string id)
        {
            // Ids outside the catalog, such as ingredients that failed the eligibility checks, are
            // valued at a flat 10.
            CatalogItem c; if (!byId.TryGetValue(id, out c)) return 10;
            ItemDrop.ItemData.SharedData s = c.Template.m_shared;
            string name = id.ToLowerInvariant();
            // Tier starts at the tool tier plus one, clamped to 1..8; a matching name term can
            // only raise it, so the highest matching group wins.
            int tier = Math.Max(1, Math.Min(8, s.m_toolTier + 1));
            string[][] tierTerms = { new[]{"flint","leather","rag","wood"}, new[]{"bronze","troll","copper","tin"}, new[]{"iron","root","draugr","abomination"}, new[]{"silver","wolf","fenris","mountain","drake"}, new[]{"blackmetal","padded","lox","fuling","goblin"}, new[]{"carapace","mist","seeker","eitr","dvergr","jotun","jotunn"}, new[]{"ash","flametal","morgen","asksvin","volture","charred","fader","dvergrash"}, new[]{"north","frost","glacier","ice","winter","boreal","jormun","nidhogg"} };
            for (int i = 0; i < tierTerms.Length; i++) if (tierTerms[i].Any(term => name.Contains(term))) tier = Math.Max(tier, i + 1);
            // Example: tool tier 0 and an id containing silver give tier 4 and multiplier 12; as a
            // Trophy that is 80 × 12 = 960.
            double tierMul = new[] { 1, 3, 7, 12, 20, 35, 60, 95 }[tier - 1];
            string type = s.m_itemType.ToString();
            if (type == "Trophy") return 80 * tierMul;
            if (type == "Fish") return 18 * tierMul;
            // Food sums health, stamina and double eitr at 60%, scales that by burn time in units
            // of 1200 (at least 1), and never goes below 8 times the tier multiplier.
            if (type == "Consumable") return Math.Max(8 * tierMul, (s.m_food + s.m_foodStamina + 2 * s.m_foodEitr) * .6 * Math.Max(1, s.m_foodBurnTime / 1200));
            if (type == "Ammo" || type == "AmmoNonEquipable") return Math.Max(1, 2 * tierMul);
            // Material, Misc and Utility keep the item's own m_value when it exceeds the tier
            // estimate.
            if (type == "Material") return Math.Max(5 * tierMul, s.m_value);
            if (type == "Trinket") return 150 * tierMul;
            if (type == "Misc") return Math.Max(25 * tierMul, s.m_value);
            if (type == "Utility") return Math.Max(150 * tierMul, s.m_value);
            // All remaining types use armor, block power and total damage, with 75 times the tier
            // multiplier as the floor.
            return Math.Max(75 * tierMul, s.m_armor * 20 + s.m_blockPower * 5 + s.m_damages.GetTotalDamage() * 8);
        }

        private void ExportCsv()
        {
            // Semicolon-separated, with every text field quoted; only positive-valued items are
            // listed, ordered by id, with values in invariant culture up to four decimals.
            var b = new StringBuilder("Prefab;Name;Value;Category;Basis\n");
            foreach (CatalogItem c in Items.OrderBy(i => i.Id)) b.Append(Csv(c.Id)).Append(';').Append(Csv(c.Name)).Append(';').Append(c.Value.ToString("0.####", Inv)).Append(';').Append(Csv(c.Template.m_shared.m_itemType.ToString())).Append(';').Append(Csv(c.Reason)).Append('\n');
            AtomicWrite(Path.Combine(folder, "Catalog.csv"), b.ToString());
        }

        /// <summary>
        /// Wraps the text in quotes and doubles embedded quotes; null becomes an empty quoted
        /// field.
        /// </summary>
        private static string Csv(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
        private static void AtomicWrite(string path, string content)
        {
            // Writes the full content to a sibling .tmp file with a UTF-8 byte order mark, then
            // swaps it in, so the target is replaced only by a fully written file.
            string temp = path + ".tmp"; File.WriteAllText(temp, content, new UTF8Encoding(true));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        public static Dictionary<string, double> Defaults()
        {
            // Ordinal keys, so prefab ids are matched case-sensitively.
            var d = new Dictionary<string, double>(StringComparer.Ordinal);
            // The table is split on semicolons and line breaks into Name=price entries; empty
            // pieces are dropped.
            foreach (string pair in @"
Wood=1;Stone=2;Resin=2;Coal=3;FineWood=7;RoundLog=4;ElderBark=12;YggdrasilWood=30;Blackwood=55;
SwordCheat=0;MaceCheat=0;SledgeCheat=0;
Flint=5;LeatherScraps=7;DeerHide=12;BoneFragments=5;Feathers=6;GreydwarfEye=7;NeckTail=9;RawMeat=9;DeerMeat=12;BoarMeat=9;
Raspberry=4;Blueberries=6;Cloudberry=12;Mushroom=5;MushroomYellow=12;Dandelion=3;Honey=10;BeechSeeds=3;BirchSeeds=10;FirCone=5;PineCone=5;
AncientSeed=50;Amber=5;AmberPearl=10;Ruby=20;Coins=1;TrollHide=35;SurtlingCore=90;
CopperOre=24;TinOre=28;Copper=38;Tin=42;Bronze=135;CopperScrap=36;ScrapIron=65;Iron=85;
Entrails=24;Bloodbag=28;Guck=35;Chain=120;WitheredBone=65;Chitin=40;Ooze=18;Root=90;TurnipSeeds=22;Turnip=12;CarrotSeeds=12;Carrot=8;
SilverOre=95;Silver=120;Obsidian=45;FreezeGland=55;WolfPelt=50;WolfFang=65;WolfMeat=30;Crystal=40;FenrisHair=90;FenrisClaw=130;DragonEgg=350;
BlackMetalScrap=90;BlackMetal=115;Barley=18;BarleyFlour=28;Flax=22;LinenThread=36;LoxMeat=55;LoxPelt=80;Needle=45;Tar=60;Bilebag=400;SoftTissue=170;
JotunPuffs=38;Magecap=45;Sap=55;Eitr=340;Carapace=80;Mandible=150;SeekerMeat=65;HareMeat=60;ScaleHide=75;BlackCore=450;DvergrKeyFragment=650;DvergrKey=6500;DvergrNeedle=500;
FlametalOre=220;FlametalOreNew=220;Flametal=270;FlametalNew=270;Ashwood=55;CharredBone=80;SulfurStone=95;Sulfur=95;ProustitePowder=120;MorgenHeart=850;MorgenSinew=500;
AsksvinHide=160;AsksvinTail=130;AsksvinMeat=125;VoltureMeat=95;VoltureEgg=120;VoltureFeather=95;CelestialFeather=950;BonemawSerpentTooth=300;BonemawSerpentMeat=180;
SmokePuff=65;Fiddleheadfern=70;Vineberry=70;MoltenCore=1000;GemstoneRed=2300;GemstoneBlue=2300;GemstoneGreen=2300;DvergrKeyAshlands=4500;BellFragment=800;
SerpentMeat=70;SerpentScale=100;Egg=120;ChickenMeat=30;RottenMeat=3;RoyalJelly=90;MechanicalSpring=500;
YmirRemains=120;Thunderstone=50;FishingRod=350;FishingBait=2;Megingjord=950;HelmetDverger=620;Wishbone=850;CryptKey=750;BeltStrength=950;
TrophyBoar=50;TrophyDeer=60;TrophyNeck=45;TrophyGreydwarf=60;TrophyGreydwarfBrute=100;TrophyGreydwarfShaman=100;TrophySkeleton=80;TrophySkeletonPoison=140;TrophyTroll=250;
TrophySurtling=160;TrophyLeech=150;TrophyDraugr=150;TrophyDraugrElite=260;TrophyBlob=130;TrophyAbomination=450;TrophyWraith=320;
TrophyWolf=250;TrophyHatchling=300;TrophyFenring=450;TrophyCultist=650;TrophySGolem=650;TrophySerpent=650;
TrophyGoblin=320;TrophyGoblinBrute=800;TrophyGoblinShaman=650;TrophyDeathsquito=250;TrophyLox=650;TrophyGrowth=450;
TrophySeeker=550;TrophySeekerBrute=1000;TrophyGjall=1200;TrophyHare=400;TrophyDvergr=700;
TrophyMorgen=1800;TrophyAsksvin=1100;TrophyVolture=900;TrophyCharredMelee=850;TrophyCharredArcher=850;TrophyCharredMage=1200;TrophyBonemawSerpent=1700;TrophyFallenValkyrie=2600;
TrophyEikthyr=600;TrophyTheElder=1500;TrophyBonemass=3000;TrophyDragonQueen=5000;TrophyGoblinKing=8000;TrophySeekerQueen=14000;TrophyFader=24000;
Fish1=16;Fish2=24;Fish3=32;Fish4_cave=90;Fish5=80;Fish6=65;Fish7=85;Fish8=75;Fish9=150;Fish10=180;Fish11=200;Fish12=120;
FishRaw=14;FishingBaitForest=12;FishingBaitSwamp=20;FishingBaitMountain=30;FishingBaitPlains=35;FishingBaitMistlands=55;FishingBaitOcean=45;FishingBaitAshlands=75;FishingBaitDeepNorth=90;
Acorn=12;FulingTotem=600;GoblinTotem=600;TornSpirit=2000;QueenDrop=6000;FaderDrop=10000;EikthyrDrop=180;HardAntler=180;DragonTear=1000;
BushSeeds=6;VineberrySeeds=110;AsksvinEgg=450;AsksvinEggWarm=450;BogWitchKvastur=500;BogWitchRat=100;
".Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries without exactly one equals sign are skipped; a repeated name keeps its
                // last price, and a non-numeric price throws.
                string[] kv = pair.Trim().Split('=');
                if (kv.Length == 2) d[kv[0].Trim()] = double.Parse(kv[1], Inv);
            }
            return d;
        }
    }
}
