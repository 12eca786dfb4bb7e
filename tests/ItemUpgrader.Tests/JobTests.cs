/*
 * Drives the plugin end to end through the Game helper, with one fact for each area of behaviour.
 * Each fact opens a fresh Game in a using block, so its temporary game folder, config file and log
 * start empty and are deleted afterwards; state carries between steps only inside one fact. Input
 * arrives as key presses, button clicks, pointer events and typed fields. Results are read back
 * from the panel's texts, the Player, the config, value and log files, and Harmony's patch info.
 * Game.Restart destroys the loader object and adds the plugin again, which is how the facts make
 * file edits get read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Quavidex.ItemUpgrader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ItemUpgrader.Tests
{
    /// <summary>One test for each job of shared/JOBS.md, through the plugin as the host joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Footer text while no card is hovered; the hover fact expects it back after the pointer
        /// leaves a card.
        /// </summary>
        private const string KeyHint = "F8 / Esc — закрыть  ·  Выбери ставку слева, затем цель справа";

        /// <summary>
        /// Covers start-up and settings: the config file written with defaults, the loaded line in
        /// the log, the four Harmony patches, and an edited file read back on restart.
        /// </summary>
        [Fact]
        public void Load_WritesTheSettingsReadsEditsAndPatchesTheGame()
        {
            using (var game = new Game())
            {
                string cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
                string text = File.ReadAllText(cfg);
                // Each expected line is matched with its trailing newline because Save ends every
                // header and entry line with \n; without it "ReturnRate = 0.9" would also match a
                // value such as 0.95. Booleans appear as "true" because Text lowercases them, and
                // floats use the invariant '.'.
                foreach (string line in new[] { "[General]", "Enabled = true", "OpenKey = F8", "[Balance]", "ReturnRate = 0.9", "MaximumChance = 0.95",
                    "CraftingMarkup = 1.15", "MaximumRewardAmount = 1000", "[Visual]", "SpinSeconds = 5", "[Internal]", "AnimationVersion = 0.2.0" })
                    Assert.Contains(line + "\n", text);
                // ManualLogSource appends every line to LogOutput.log under the loader root, so
                // the start-up message is read from that file.
                Assert.Contains("Quavidex Item Upgrader 0.2.0 loaded. Local only. Open with F8.", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
                // Patch owners are Harmony instance ids, so this expects the plugin's Harmony
                // instance to use Plugin.Guid as its id and to patch all four methods.
                foreach (MethodBase method in new[] { AccessTools.Method(typeof(Player), "TakeInput"), AccessTools.Method(typeof(InventoryGui), "IsVisible"),
                    AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), AccessTools.Method(typeof(Menu), "Update") })
                    Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);

                // Three edits at once: 7 must be read as is, 3 lies outside ReturnRate's range,
                // and 8 checks that a custom spin time survives a restart.
                File.WriteAllText(cfg, text.Replace("MaximumRewardAmount = 1000", "MaximumRewardAmount = 7").Replace("ReturnRate = 0.9", "ReturnRate = 3")
                    .Replace("SpinSeconds = 5", "SpinSeconds = 8"));
                // The restart builds a new ConfigFile from the edited text, and each Bind loads
                // its value and saves at once, so the file is already rewritten when it is read
                // below.
                game.Restart();
                Assert.Equal(7, game.Plugin.MaximumRewardAmount);
                text = File.ReadAllText(cfg);
                // ReturnRate 3 is parsed, clamped by its acceptable range in Load and written back
                // by Text as "1", so the test expects the range to top out at 1.
                Assert.Contains("ReturnRate = 1\n", text);
                Assert.Contains("SpinSeconds = 8\n", text);

                // With only AnimationVersion lowered to 0.1.0, the test expects the restart to
                // reset SpinSeconds from 8 to its default 5 and to write the current version
                // again.
                File.WriteAllText(cfg, text.Replace("AnimationVersion = 0.2.0", "AnimationVersion = 0.1.0"));
                game.Restart();
                text = File.ReadAllText(cfg);
                Assert.Contains("SpinSeconds = 5\n", text);
                Assert.Contains("AnimationVersion = 0.2.0\n", text);
            }
        }

        /// <summary>
        /// Covers the value files under config/ItemUpgrader: the JSON of values, the CSV listing, a
        /// hand edit read on restart, and a broken table blocking the window.
        /// </summary>
        [Fact]
        public void Catalogue_WritesTheValueFilesReadsEditsAndReportsABrokenFile()
        {
            using (var game = new Game())
            {
                JObject values = JObject.Parse(File.ReadAllText(game.Values));
                string[] keys = values.Properties().Select(p => p.Name).ToArray();
                // Keys must come out already sorted; OrderBy with the default comparer uses
                // culture-aware string order, so that is the order checked.
                Assert.Equal(keys.OrderBy(k => k), keys);
                Assert.Equal(80.0, (double)values["TrophyGhost"]);
                Assert.Equal(400.0, (double)values["Bilebag"]);
                // The example world's BeardNone and Unseen get no value; below, SwordCheat,
                // BeardNone and Unseen get no CSV row either.
                Assert.Null(values["BeardNone"]);
                Assert.Null(values["Unseen"]);
                string[] csv = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(game.Values), "Catalog.csv"));
                // Semicolon-separated with a header; TrimStart lets the check pass whether or not
                // a byte order mark remains on the first line.
                Assert.Equal("Prefab;Name;Value;Category;Basis", csv[0].TrimStart('\uFEFF'));
                // The header plus 30 item rows, the same 30 that the catalogue count shows in the
                // target fact.
                Assert.Equal(31, csv.Length);
                // Text fields are quoted and numbers are not; numbers use '.' as the decimal
                // point, and the last column names how the value was derived.
                Assert.Contains("\"ArrowWood\";\"Wood arrow\";1.4;\"Ammo\";\"Recipe ingredients + 15% labor + station effort / recipe yield\"", csv);
                Assert.DoesNotContain(csv, row => row.StartsWith("\"SwordCheat\"") || row.StartsWith("\"BeardNone\"") || row.StartsWith("\"Unseen\""));

                values["TrophyGhost"] = 99.0;
                File.WriteAllText(game.Values, values.ToString());
                game.Restart();
                Assert.Equal(99.0, game.Plugin.Catalog.Find("TrophyGhost").Value);

                // Valid JSON with a negative value; the test expects the plugin to treat it as a
                // broken table, refuse to open on F8 and show the error as a centre message.
                File.WriteAllText(game.Values, "{\"Wood\": -1}");
                game.Restart();
                game.Key(KeyCode.F8);
                Assert.False(Plugin.IsOpen);
                Assert.Equal("Ошибка таблицы ценностей. Проверь ItemValues.json и LogOutput.log.", game.Player.LastCenterMessage);
            }
        }

        /// <summary>
        /// Covers when F8 may open the window, and how the window hands input, cursor and menus
        /// back to the game.
        /// </summary>
        [Fact]
        public void Window_OpensAndClosesOnlyWhenTheGameAllowsIt()
        {
            using (var game = new Game())
            {
                // While the window is open the cursor is freed, and the patched TakeInput and
                // InventoryGui.IsVisible report that player input is ignored and that an inventory
                // is showing.
                game.Key(KeyCode.F8);
                Assert.True(Plugin.IsOpen);
                Assert.Equal("УЛУЧШЕНИЕ ПРЕДМЕТОВ", game.Text("Title"));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                Assert.False(game.Player.TakeInput());
                Assert.True(InventoryGui.IsVisible());

                // Escape closes the window and must not open the game menu as well.
                game.Key(KeyCode.Escape);
                Assert.False(Plugin.IsOpen);
                Assert.False(Menu.IsVisible());
                // The cursor is locked again and input returned only one frame after closing, so
                // the asserts wait a frame first.
                game.Frames(1);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.True(game.Player.TakeInput());
                game.Key(KeyCode.F8);
                game.Click("Close");
                Assert.False(Plugin.IsOpen);
                game.Key(KeyCode.F8);
                game.Key(KeyCode.F8);
                Assert.False(Plugin.IsOpen);

                // Each block below sets a game state, presses F8 and then undoes the state: after
                // Tab, after Escape, in a cutscene, with the chat focused and while dead, the
                // window must stay shut.
                game.Key(KeyCode.Tab);
                game.Key(KeyCode.F8);
                Assert.False(Plugin.IsOpen);
                game.Key(KeyCode.Tab);
                game.Key(KeyCode.Escape);
                game.Key(KeyCode.F8);
                Assert.False(Plugin.IsOpen);
                game.Key(KeyCode.Escape);
                game.Player.m_inCutscene = true;
                game.Key(KeyCode.F8);
                game.Player.m_inCutscene = false;
                Chat chat = new GameObject("Chat").AddComponent<Chat>();
                chat.m_hasFocus = true;
                game.Key(KeyCode.F8);
                chat.m_hasFocus = false;
                game.Player.m_dead = true;
                game.Key(KeyCode.F8);
                Assert.False(Plugin.IsOpen);

                // Opening works again once the player is alive, and dying with the window open
                // closes it within a single frame.
                game.Player.m_dead = false;
                game.Key(KeyCode.F8);
                Assert.True(Plugin.IsOpen);
                game.Player.m_dead = true;
                game.Frames(1);
                Assert.False(Plugin.IsOpen);
            }
        }

        /// <summary>
        /// Covers picking the stake from the inventory cards and changing its count with the slot's
        /// buttons.
        /// </summary>
        [Fact]
        public void Stake_PicksAnInventoryItemAndItsCount()
        {
            using (var game = new Game())
            {
                game.Key(KeyCode.F8);
                game.Card("InventoryCell", "AxeBronze").OnPointerClick(null);
                Assert.Equal("Bronze axe  ★2", game.Text("SourceSlot", "Name"));
                // Values are shown without trailing zeros: 1184.31 here, and later 2, 16.5 and 33.
                Assert.Equal("Ценность ставки: 1184.31", game.Text("SourceSlot", "Value"));

                // Wood is worth 1 a piece: the click picks 1, Plus makes 2, and the value reads 2
                // × 1 = 2.
                game.Card("InventoryCell", "Wood").OnPointerClick(null);
                game.Click("SourceSlot", "Plus");
                Assert.Equal("× 2", game.Text("SourceSlot", "Quantity"));
                Assert.Equal("Ценность ставки: 2", game.Text("SourceSlot", "Value"));
                // All takes the whole stack and Plus cannot go past it, so the Wood stack holds
                // 50; Minus then gives 49.
                game.Click("SourceSlot", "All");
                game.Click("SourceSlot", "Plus");
                Assert.Equal("× 50", game.Text("SourceSlot", "Quantity"));
                game.Click("SourceSlot", "Minus");
                Assert.Equal("× 49", game.Text("SourceSlot", "Quantity"));
                game.Click("SourceSlot", "Clear");
                Assert.Equal("Выбери предмет снизу", game.Text("SourceSlot", "Name"));

                // An equipped item's card is disabled, and picking it directly through
                // SelectSource is refused with a status message; Single needs exactly one equipped
                // item.
                Assert.False(game.Card("InventoryCell", "ShieldWood").interactable);
                game.Plugin.SelectSource(game.Player.GetInventory().GetAllItems().Single(i => i.m_equipped));
                Assert.Equal("Сначала сними этот предмет с персонажа.", game.Text("Status"));

                // The stake stack of thirty Stone (the count the roll fact relies on) is emptied
                // outside the window; within 30 frames the plugin must notice this and clear the
                // pick.
                game.Card("InventoryCell", "Stone").OnPointerClick(null);
                game.Player.GetInventory().RemoveItem(game.Plugin.Source, 30);
                game.Frames(30);
                Assert.Null(game.Plugin.Source);
                Assert.Equal("Выбери предмет снизу", game.Text("SourceSlot", "Name"));
            }
        }

        /// <summary>
        /// Covers the target catalogue: counts, search, category filter, scrolling, picking and the
        /// quantity field.
        /// </summary>
        [Fact]
        public void Target_IsFoundPickedAndCounted()
        {
            using (var game = new Game())
            {
                game.Key(KeyCode.F8);
                Assert.Equal("30 / 30 предметов", game.Text("Count"));
                // Only 20 target cards exist for 30 items, so ShieldWood has no card until the
                // list is scrolled to it.
                Assert.Equal(20, game.Panel.GetComponentsInChildren<Button>().Count(b => b.gameObject.name == "TargetCell"));
                var search = game.Find("Search").GetComponent<InputField>();
                // Type focuses the field, sets the text (raising onValueChanged) and ends the edit
                // (raising onEndEdit); "bronze" matches 3 of the 30 items.
                game.Type(search, "bronze");
                Assert.Equal("3 / 30 предметов", game.Text("Count"));
                game.Type(search, "");
                // Each click on Category moves to the next filter, ending on all items; Split
                // takes the number in front of " / 30".
                foreach (string step in new[] { "Снаряжение 2", "Ресурсы 25", "Еда / зелья 2", "Все 30" })
                {
                    game.Click("Category");
                    Assert.Equal(step, game.Text("Category", "Label") + " " + game.Text("Count").Split(' ')[0]);
                }

                Assert.Null(game.Card("TargetCell", "ShieldWood"));
                // In the stub, setting the position moves the content to its bottom and raises
                // onValueChanged at once; the ShieldWood card must exist after that.
                game.Find("Catalog").GetComponent<ScrollRect>().verticalNormalizedPosition = 0f;
                game.Card("TargetCell", "ShieldWood").OnPointerClick(null);
                // ShieldWood is worth 16.5; Plus makes the quantity two and the value doubles to
                // 33.
                Assert.Equal("Ценность цели: 16.5", game.Text("TargetSlot", "Value"));

                game.Click("TargetSlot", "QuantityControls", "Plus");
                Assert.Equal("Ценность цели: 33", game.Text("TargetSlot", "Value"));
                var quantity = game.Find("TargetSlot", "QuantityControls", "Search").GetComponent<InputField>();
                // Typed quantities are rewritten in the field: 5000 is cut to 1000, the default
                // MaximumRewardAmount; an empty field becomes 1, and 0 gives a quantity of 1.
                game.Type(quantity, "5000");
                Assert.Equal("1000", quantity.text);
                Assert.Equal(1000, game.Plugin.TargetQuantity);
                game.Type(quantity, "");
                Assert.Equal("1", quantity.text);
                game.Type(quantity, "0");
                Assert.Equal(1, game.Plugin.TargetQuantity);
            }
        }

        [Fact]
        public void Chance_ShowsOnTheWheelOnceStakeAndTargetAreSet()
        {
            using (var game = new Game())
            {
                game.Key(KeyCode.F8);
                game.Card("InventoryCell", "Wood").OnPointerClick(null);
                Assert.Equal("—", game.Text("Wheel", "Percent"));
                Assert.False(game.Find("Upgrade").GetComponent<Button>().interactable);
                game.Click("SourceSlot", "All");
                game.Card("TargetCell", "Bronze").OnPointerClick(null);
                // 50 Wood at 1 each against Bronze worth 135, times ReturnRate 0.9: 50 / 135 × 0.9
                // = 0.3333, shown as 33.33%.
                Assert.Equal("33.33%", game.Text("Wheel", "Percent"));
                Assert.True(game.Find("Upgrade").GetComponent<Button>().interactable);
            }
        }

        /// <summary>
        /// Covers a full roll: the stake taken at once, the spin, the result text, the needle, the
        /// wheel colour, the saved reward and the log line.
        /// </summary>
        [Fact]
        public void Roll_TakesTheStakeSpinsAndStopsInsideTheArcExactlyOnAWin()
        {
            using (var game = new Game())
            {
                game.Key(KeyCode.F8);
                game.Card("InventoryCell", "Stone").OnPointerClick(null);
                game.Click("SourceSlot", "All");
                game.Card("TargetCell", "Bronze").OnPointerClick(null);
                game.Click("Upgrade");
                // The stake leaves the inventory on the click, before the spin ends.
                Assert.DoesNotContain(game.Player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Stone");
                Assert.Equal("Колесо вращается…", game.Text("Status"));
                // Picking a new stake during the spin is ignored, and Source was already cleared
                // when the stake was taken.
                game.Card("InventoryCell", "Wood").OnPointerClick(null);
                Assert.Null(game.Plugin.Source);

                // SpinSeconds defaults to 5 and the test counts 60 frames a second, plus two
                // frames for the result to settle.
                game.Frames(5 * 60 + 2);
                string status = game.Text("Status");
                bool won = status.StartsWith("УСПЕХ!");
                Assert.Equal(won ? "УСПЕХ! «Bronze × 1» ждёт в ячейке результата." : "Не повезло. Ставка сгорела. Можно попробовать снова.", status);
                float angle = -game.Find("Wheel", "Needle").localRotation.eulerAngles.z;
                // Thirty Stone at 2 each against Bronze at 135, times ReturnRate 0.9: 60 / 135 ×
                // 0.9 = 0.4, so a win must stop the needle inside a 144-degree arc.
                double chance = 30 * 2 / 135.0 * 0.9;
                Assert.Equal(won, angle < chance * 360);
                // The wheel's last built vertex carries the result colour: green for a win, red
                // for a loss.
                Assert.Equal(won ? new Color(.4f, .85f, .56f, 1) : new Color(.78f, .3f, .22f, 1), game.Find("Wheel").GetComponent<WheelGraphic>().Mesh.Colors.Last());
                // Only a win leaves a pending reward in the player's custom data under the
                // versioned key.
                Assert.Equal(won, game.Player.m_customData.ContainsKey(Game.RewardKey));
                // The log line reports the chance in RollMath.Percent's format and whether the
                // roll won.
                Assert.Contains("; chance=" + RollMath.Percent(chance) + "; success=" + won, File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            }
        }

        [Fact]
        public void Claim_AddsTheRewardAndEndsTheReceipt()
        {
            using (var game = new Game())
            {
                // A pending reward is seeded as JSON in the player's custom data; Relog makes the
                // plugin see the player again and read it.
                game.Player.m_customData[Game.RewardKey] = "{\"Prefab\":\"Bronze\",\"Transaction\":\"t\",\"Amount\":3,\"Quality\":1}";
                game.Relog();
                game.Key(KeyCode.F8);
                Assert.Equal("ЗАБРАТЬ × 3", game.Text("TargetSlot", "Claim", "Label"));
                Assert.Equal("ЗАБЕРИ ВЫИГРЫШ", game.Text("Upgrade", "Label"));
                // Claiming adds all three Bronze as one stack, removes the saved key and hides the
                // Claim button.
                game.Click("TargetSlot", "Claim");
                Assert.Equal(3, game.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Bronze").m_stack);
                Assert.Equal("Получено: 3 шт. Выбирай следующую ставку.", game.Text("Status"));
                Assert.False(game.Player.m_customData.ContainsKey(Game.RewardKey));
                Assert.False(game.Find("TargetSlot", "Claim").gameObject.activeSelf);
            }
        }

        [Fact]
        public void SavedReward_ComesBackAfterARelogAndAnUnreadableOneBlocksRolling()
        {
            using (var game = new Game())
            {
                game.Player.m_customData[Game.RewardKey] = "{\"Prefab\":\"Bronze\",\"Transaction\":\"t\",\"Amount\":2,\"Quality\":1}";
                game.Relog();
                // The reward lives in the player's custom data, not in the plugin, so it is shown
                // again after the plugin object is rebuilt.
                game.Restart();
                game.Key(KeyCode.F8);
                Assert.Equal("Есть сохранённый выигрыш. Нажми «Забрать».", game.Text("Status"));
                Assert.Equal("ЗАБРАТЬ × 2", game.Text("TargetSlot", "Claim", "Label"));

                // Invalid JSON under the key: the window shows an error, and both stake and target
                // clicks are then ignored, so no roll can start.
                game.Player.m_customData[Game.RewardKey] = "{not json";
                game.Relog();
                game.Key(KeyCode.F8);
                Assert.Equal("Ошибка сохранённой награды. Пришли LogOutput.log для исправления.", game.Text("Status"));
                game.Card("InventoryCell", "Wood").OnPointerClick(null);
                game.Card("TargetCell", "Bronze").OnPointerClick(null);
                Assert.Null(game.Plugin.Source);
                Assert.False(game.Plugin.CanRoll());
            }
        }

        [Fact]
        public void ReloadPrices_ReadsTheEditedFileAndKeepsOldPricesOnError()
        {
            using (var game = new Game())
            {
                game.Key(KeyCode.F8);
                game.Card("TargetCell", "Bronze").OnPointerClick(null);
                JObject values = JObject.Parse(File.ReadAllText(game.Values));
                values["Bronze"] = 200.0;
                File.WriteAllText(game.Values, values.ToString());
                // The reload applies the new Bronze value to the chosen target and to its
                // catalogue card's second text.
                game.Click("ReloadPrices");
                Assert.Equal("Ценности перечитаны из ItemValues.json.", game.Text("Status"));
                Assert.Equal("Ценность цели: 200", game.Text("TargetSlot", "Value"));
                Assert.Equal("200", game.Card("TargetCell", "Bronze").transform.Find("Second").GetComponent<Text>().text);

                // "[1]" is valid JSON but not an object of values; the test expects it to be
                // rejected while the previous 200 is kept.
                File.WriteAllText(game.Values, "[1]");
                game.Click("ReloadPrices");
                Assert.Equal("Ошибка JSON. Предыдущие цены сохранены.", game.Text("Status"));
                Assert.Equal("Ценность цели: 200", game.Text("TargetSlot", "Value"));
            }
        }

        [Fact]
        public void Hover_ShowsTheCardInTheFooter()
        {
            using (var game = new Game())
            {
                game.Key(KeyCode.F8);
                ItemTip target = game.Card("TargetCell", "TrophyBoar").GetComponent<ItemTip>();
                target.OnPointerEnter(null);
                // Catalogue cards show name, prefab id and value, while inventory cards show the
                // value of one piece.
                Assert.Equal("Boar trophy  ·  TrophyBoar  ·  ценность: 50", game.Text("Footer"));
                target.OnPointerExit(null);
                Assert.Equal(KeyHint, game.Text("Footer"));
                game.Card("InventoryCell", "Wood").GetComponent<ItemTip>().OnPointerEnter(null);
                Assert.Equal("Wood  ·  ценность 1 шт.: 1", game.Text("Footer"));
            }
        }

        /// <summary>
        /// Covers the plugin dropping its state when another player logs in, and shutting when
        /// Enabled is switched off.
        /// </summary>
        [Fact]
        public void CharacterChangeAndSwitchOff_DropTheStateAndTheWindow()
        {
            using (var game = new Game())
            {
                game.Player.m_customData[Game.RewardKey] = "{\"Prefab\":\"Bronze\",\"Transaction\":\"t\",\"Amount\":2,\"Quality\":1}";
                game.Relog();
                ValueCatalog first = game.Plugin.Catalog;
                game.Key(KeyCode.F8);
                game.Card("TargetCell", "Bronze").OnPointerClick(null);
                // Relogging as a new Player closes the window, drops the reward and the target,
                // and builds a new catalogue.
                game.Relog(new GameObject("Other").AddComponent<Player>());
                Assert.False(Plugin.IsOpen);
                Assert.False(game.Plugin.HasReward);
                Assert.Null(game.Plugin.Target);
                Assert.NotSame(first, game.Plugin.Catalog);
                game.Key(KeyCode.F8);
                Assert.Equal("Выбери ставку и желаемый предмет.", game.Text("Status"));

                // Binding General/Enabled again returns the plugin's own entry, so setting false
                // here acts as editing the setting and also saves it to the file.
                game.Plugin.Config.Bind("General", "Enabled", true, "").Value = false;
                // One frame is enough for the window to close, and F8 must not reopen it while the
                // plugin is disabled.
                game.Frames(1);
                Assert.False(Plugin.IsOpen);
                game.Key(KeyCode.F8);
                Assert.False(Plugin.IsOpen);
            }
        }
    }
}
