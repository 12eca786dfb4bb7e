/*
 * Runs a local wager UI. The player stakes an inventory item against a catalog item and wins with
 * a probability of stake value divided by target value, scaled by ReturnRate and capped. Update
 * waits for the game databases before building the catalog, loading any saved reward and
 * prewarming the UI. It then drives the wheel animation and the window's hotkey, cursor and
 * refresh. Roll settles the outcome immediately: it removes the stake and stores a winning receipt
 * in the player's custom data, and the spin only animates toward the drawn sample. Claim later
 * moves the receipt into the inventory. All selection, spin and receipt state is discarded
 * whenever the local player object changes. Harmony patches withhold game input while the window
 * is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Quavidex.ItemUpgrader
{
    /// <summary>
    /// Pure helpers that Plugin uses for odds, the outcome test, wheel angles, easing and
    /// percentage text.
    /// </summary>
    public static class RollMath
    {
        public static double Chance(double stake, double target, double returnRate, double maximum)
        {
            // Any zero, negative, NaN or infinite input gives a chance of 0, which CanRoll treats
            // as not rollable.
            if (!(FinitePositive(stake) && FinitePositive(target))) return 0.0;
            if (!(FinitePositive(returnRate) && FinitePositive(maximum))) return 0.0;
            // For example, a stake of 50 against a target of 100 at rate 0.9 gives 0.45. A stake
            // of 200 gives 1.8, which is capped to min(MaximumChance, 1), that is 0.95.
            return Math.Min(Math.Min(maximum, 1.0), stake / target * Math.Min(returnRate, 1.0));
        }

        public static bool FinitePositive(double value)
        {
            return value > 0.0 && !double.IsInfinity(value) && !double.IsNaN(value);
        }

        public static bool Wins(double sample, double chance)
        {
            // A chance of 0 never wins. A chance of 1 wins every sample in [0, 1).
            return sample >= 0.0 && sample < 1.0 && sample < chance;
        }

        public static double EndAngle(double sample)
        {
            // The drawn sample itself becomes the wheel's stopping position, so a sample of 0.25
            // stops at 90 degrees.
            return sample * 360.0;
        }

        public static double TargetValue(double unitValue, int amount)
        {
            // Returns 0 when the amount is not positive or the unit value is not finite and
            // positive. That makes Chance 0.
            return amount <= 0 || !FinitePositive(unitValue) ? 0.0 : unitValue * amount;
        }

        /// <summary>
        /// Easing curve from 0 to 1 in three pieces: a sine ramp until 0.12, constant speed until
        /// 0.36, then a sine ease-out over the last 0.64. The value and the speed join continuously
        /// at each boundary. Speed is 0 at both ends, and dividing by 0.62 makes the result exactly
        /// 1 at t = 1.
        /// </summary>
        public static double SmoothSpin(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            const double accelerateEnd = 0.12;
            const double cruiseEnd = 0.36;
            const double total = 0.62;
            if (t < accelerateEnd)
            {
                return 0.5 * (t - accelerateEnd / Math.PI * Math.Sin(Math.PI * t / accelerateEnd)) / total;
            }
            // This is the distance covered by the ramp, 0.5 * 0.12, used so the linear piece
            // starts where the ramp ended.
            double acceleration = 0.06;
            if (t < cruiseEnd) return (acceleration + t - accelerateEnd) / total;
            double u = t - cruiseEnd;
            double span = 0.64;
            return (acceleration + cruiseEnd - accelerateEnd + 0.5 *
                (u + span / Math.PI * Math.Sin(Math.PI * u / span))) / total;
        }

        public static string Percent(double chance)
        {
            double percent = chance * 100.0;
            if (percent >= 0.01) return percent.ToString("0.00", CultureInfo.InvariantCulture) + "%";
            // Values below 0.01% show up to eight decimals instead of rounding to 0.00%. For
            // example, a chance of 0.00005 prints "0.005%". Zero or negative values print "0%".
            return percent > 0.0 ? percent.ToString("0.########", CultureInfo.InvariantCulture) + "%" : "0%";
        }
    }

    /// <summary>
    /// Saved reward stored as JSON in the player's custom data. Claim decreases Amount as items are
    /// delivered. LoadReceipt and Claim accept only a Quality of 1 and an Amount from 1 to 100000.
    /// </summary>
    public sealed class RewardReceipt
    {
        public string Prefab;
        public string Transaction;
        public int Amount = 1;
        public int Quality = 1;
    }

    [BepInPlugin(Guid, "Quavidex Item Upgrader", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "quavidex.valheim.itemupgrader";
        public const string Version = "0.2.0";
        private const string ReceiptKey = Guid + ".pendingReward.v1";
        public static Plugin Instance;
        /// <summary>
        /// Frame in which JustClosed last ran. BlocksInput also stays true for that one frame.
        /// </summary>
        private static int closedFrame = -1;

        private ConfigEntry<KeyboardShortcut> hotkey;
        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<double> returnRate;
        private ConfigEntry<double> maxChance;
        private ConfigEntry<double> craftingMarkup;
        private ConfigEntry<float> spinSeconds;
        private ConfigEntry<int> maximumRewardAmount;
        private Harmony harmony;
        private UpgraderUI ui;
        private Player player;
        private float refreshTime;
        private bool initialized;
        private bool invalidReceipt;
        private string catalogError;
        private RewardReceipt pending;
        private float spinStart;
        private float spinDuration;
        private double spinAngle;
        private double spinEndAngle;
        private double spinChance;
        private bool spinWin;
        private string spinTarget;

        public static bool IsOpen { get { return Instance != null && Instance.ui != null && Instance.ui.Visible; } }
        /// <summary>
        /// Because the patches below read this, game input stays withheld during the frame the
        /// window was closed as well as while it is open.
        /// </summary>
        public static bool BlocksInput { get { return IsOpen || Time.frameCount == closedFrame; } }
        public static void JustClosed() { closedFrame = Time.frameCount; }

        public ValueCatalog Catalog { get; private set; }
        public ItemDrop.ItemData Source { get; private set; }
        public CatalogItem Target { get; private set; }
        public int Quantity { get; private set; }
        public int TargetQuantity { get; private set; }
        public int RewardRemaining { get { return pending == null ? 0 : pending.Amount; } }
        public int MaximumRewardAmount { get { return maximumRewardAmount.Value; } }
        public bool Spinning { get; private set; }
        public string Status { get; private set; }
        public bool HasReward { get { return pending != null; } }
        /// <summary>
        /// Null when the receipt's prefab is not in the current catalog, for example after
        /// ReloadValues.
        /// </summary>
        public CatalogItem RewardItem { get { return pending == null || Catalog == null ? null : Catalog.Find(pending.Prefab); } }
        public Player LocalPlayer { get { return player; } }
        public string HotkeyLabel { get { return hotkey.Value.ToString(); } }
        public double Stake { get { return Catalog == null ? 0.0 : Catalog.StakeValue(Source, Quantity); } }
        public double TargetTotal
        {
            get
            {
                return Target == null ? 0.0 : RollMath.TargetValue(Target.Value, TargetQuantity);
            }
        }
        public double Chance { get { return RollMath.Chance(Stake, TargetTotal, returnRate.Value, maxChance.Value); } }
        /// <summary>
        /// Roll clears Source and sets spinAngle, so after a spin the live Chance would read 0. In
        /// that case the chance frozen at roll time is shown until a selection resets spinAngle.
        /// </summary>
        public double DisplayChance { get { return Spinning || (Source == null && spinAngle > 0.0) ? spinChance : Chance; } }

        private void Awake()
        {
            Instance = this;
            modEnabled = Config.Bind("General", "Enabled", true, "Enable the local upgrader UI.");
            hotkey = Config.Bind("General", "OpenKey", new KeyboardShortcut(KeyCode.F8), "Key for opening and closing the upgrader.");
            returnRate = Config.Bind("Balance", "ReturnRate", 0.90, new ConfigDescription("Chance = stake value / target value * ReturnRate. No artificial minimum chance.", new AcceptableValueRange<double>(0.01, 1.0)));
            maxChance = Config.Bind("Balance", "MaximumChance", 0.95, new ConfigDescription("Maximum probability: 0.95 means 95%.", new AcceptableValueRange<double>(0.01, 1.0)));
            craftingMarkup = Config.Bind("Balance", "CraftingMarkup", 1.15, new ConfigDescription("Labor multiplier for automatically valued recipes. Existing ItemValues.json entries take precedence.", new AcceptableValueRange<double>(1.0, 3.0)));
            spinSeconds = Config.Bind("Visual", "SpinSeconds", 5f, new ConfigDescription("Wheel animation duration in seconds.", new AcceptableValueRange<float>(1f, 10f)));
            maximumRewardAmount = Config.Bind("Balance", "MaximumRewardAmount", 1000, new ConfigDescription("Maximum selected reward quantity. Larger rewards can be claimed in several batches.", new AcceptableValueRange<int>(1, 10000)));
            var animationVersion = Config.Bind("Internal", "AnimationVersion", "", "Tracks the one-time migration to the five-second animation.");
            // Any stored marker that differs from Version forces SpinSeconds back to 5 once, then
            // records the marker so later user edits survive.
            if (animationVersion.Value != Version)
            {
                spinSeconds.Value = 5f;
                animationVersion.Value = Version;
            }

            harmony = new Harmony(Guid);
            // Applies every HarmonyPatch class in this assembly, including the four input patches
            // at the end.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Status = "Выбери ставку и желаемый предмет.";
            Quantity = 1;
            TargetQuantity = 1;
            Logger.LogInfo("Quavidex Item Upgrader 0.2.0 loaded. Local only. Open with " + hotkey.Value + ".");
        }

        private void Update()
        {
            Player current = Player.m_localPlayer;
            // A new or missing local player discards the UI and all state, including the pending
            // reward. Initialize then reloads the receipt from the new player.
            if (current != player)
            {
                if (ui != null) ui.Destroy();
                ui = null;
                player = current;
                Source = null;
                Target = null;
                Quantity = 1;
                TargetQuantity = 1;
                Spinning = false;
                pending = null;
                invalidReceipt = false;
                spinAngle = 0.0;
                initialized = false;
                Catalog = null;
                catalogError = null;
            }
            if (player == null) return;
            if (!modEnabled.Value)
            {
                if (ui != null && ui.Visible) ui.Hide();
                return;
            }
            // Initialization waits until the item and recipe tables are populated and no cutscene
            // is running.
            if (!initialized && ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0 && ObjectDB.instance.m_recipes.Count > 0 && !player.InCutscene()) Initialize();
            if (!initialized) return;

            if (Spinning)
            {
                // Unscaled time keeps the animation running at real speed regardless of the game's
                // time scale.
                float t = Mathf.Clamp01((Time.unscaledTime - spinStart) / spinDuration);
                double eased = RollMath.SmoothSpin(t);
                // spinAngle is six turns plus the end angle, so the final eased value lands on
                // spinEndAngle modulo 360. A sample of 0.25 ends at 2250 degrees, then snaps to
                // 90.
                if (ui != null) ui.SetAngle((float)(spinAngle * eased));
                if (t >= 1.0)
                {
                    if (ui != null) ui.SetAngle((float)spinEndAngle);
                    CompleteSpin();
                }
            }

            if (ui != null && ui.Visible && player.IsDead()) ui.Hide();
            if (hotkey.Value.IsDown())
            {
                if (ui != null && ui.Visible) ui.Hide();
                else if (!player.IsDead() && !player.InCutscene() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus())) Open();
            }
            if (ui != null && ui.Visible)
            {
                // Escape hides the window and returns, skipping the cursor and refresh work for
                // that frame.
                if (Input.GetKeyDown(KeyCode.Escape)) { ui.Hide(); return; }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                if (Time.unscaledTime > refreshTime)
                {
                    // Validation and refresh are throttled to once every 0.35 seconds of real
                    // time.
                    refreshTime = Time.unscaledTime + 0.35f;
                    ValidateSource();
                    ui.Refresh(false);
                }
            }
        }

        /// <summary>
        /// Even on failure it sets initialized, so the build is not retried every frame. Open then
        /// reports catalogError because Catalog is null. A failed build also skips LoadReceipt.
        /// </summary>
        private void Initialize()
        {
            try
            {
                Catalog = new ValueCatalog(Path.Combine(Paths.ConfigPath, "ItemUpgrader"), craftingMarkup.Value, Logger);
                Catalog.Build();
                LoadReceipt();
                initialized = true;
                Status = invalidReceipt
                    ? "Ошибка сохранённой награды. Пришли LogOutput.log для исправления."
                    : (pending == null ? "Выбери ставку и желаемый предмет." : "Есть сохранённый выигрыш. Нажми «Забрать».");
                StartCoroutine(PrewarmUi(player));
            }
            catch (Exception ex)
            {
                initialized = true;
                Catalog = null;
                catalogError = "Ошибка таблицы ценностей. Проверь ItemValues.json и LogOutput.log.";
                Logger.LogError("ItemUpgrader initialization failed: " + ex);
            }
        }

        /// <summary>
        /// Builds the UI one frame after initialization, then steps its Prewarm enumerator by hand.
        /// It stops as soon as the player changes or the UI instance is replaced or destroyed.
        /// </summary>
        private IEnumerator PrewarmUi(Player owner)
        {
            // Let one ordinary frame finish before creating the large UI.
            yield return null;
            if (player != owner || Catalog == null) yield break;
            try
            {
                if (ui == null) ui = new UpgraderUI(this);
            }
            catch (Exception ex)
            {
                Logger.LogError("UI prewarm failed: " + ex);
                yield break;
            }
            UpgraderUI prepared = ui;
            IEnumerator steps = prepared.Prewarm();
            while (player == owner && ui == prepared && steps.MoveNext()) yield return steps.Current;
        }

        private void Open()
        {
            if (Catalog == null) { player.Message(MessageHud.MessageType.Center, catalogError ?? "Каталог ещё не готов."); return; }
            try
            {
                if (ui == null) ui = new UpgraderUI(this);
                ValidateSource();
                ui.Show();
            }
            catch (Exception ex)
            {
                // A partly built UI is destroyed so the next Open builds a fresh one.
                if (ui != null) ui.Destroy();
                ui = null;
                Logger.LogError("Could not create upgrader UI: " + ex);
                player.Message(MessageHud.MessageType.Center, "Не удалось открыть меню. Пришли LogOutput.log.");
            }
        }

        /// <summary>
        /// Selection stays locked during a spin, while a reward is unclaimed, and after a corrupt
        /// receipt. invalidReceipt is cleared only when the player changes.
        /// </summary>
        public bool CanChangeSelection { get { return !Spinning && !HasReward && !invalidReceipt; } }

        public void SelectSource(ItemDrop.ItemData item)
        {
            if (!CanChangeSelection) return;
            // The item must still be in the inventory, not equipped, and present in the catalog.
            // Quantity restarts at 1.
            if (item == null || !player.GetInventory().ContainsItem(item)) return;
            if (item.m_equipped) { SetStatus("Сначала сними этот предмет с персонажа."); return; }
            if (Catalog.Find(item) == null) { SetStatus("Для этого предмета обмен отключён."); return; }
            Source = item;
            Quantity = 1;
            spinAngle = 0.0;
            ui.ResetWheel();
            Status = "Ставка выбрана. Выбери желаемый предмет справа.";
            ui.Refresh(true);
        }

        public void SelectTarget(CatalogItem target)
        {
            if (!CanChangeSelection || target == null) return;
            Target = target;
            TargetQuantity = 1;
            spinAngle = 0.0;
            Status = "При проигрыше выбранное количество ставки исчезнет.";
            ui.ResetWheel();
            ui.Refresh(true);
        }

        public void SetQuantity(int quantity)
        {
            if (!CanChangeSelection || Source == null) return;
            // Clamped to 1 through the current stack size. With a stack of 20, a request of 50
            // becomes 20 and a request of 0 becomes 1.
            Quantity = Math.Max(1, Math.Min(Source.m_stack, quantity));
            ui.Refresh(false);
        }

        public void SetTargetQuantity(int quantity)
        {
            if (!CanChangeSelection || Target == null) return;
            // Clamped to 1 through MaximumRewardAmount. Changing it also resets the wheel, because
            // the odds change.
            TargetQuantity = Math.Max(1, Math.Min(MaximumRewardAmount, quantity));
            spinAngle = 0.0;
            if (ui != null) { ui.ResetWheel(); ui.Refresh(false); }
        }

        public void ClearSource()
        {
            if (!CanChangeSelection) return;
            Source = null;
            Quantity = 1;
            spinAngle = 0.0;
            ui.ResetWheel();
            ui.Refresh(true);
        }

        /// <summary>
        /// Drops the source if it left the inventory, became equipped or emptied. Otherwise it
        /// shrinks Quantity to the current stack. Update, Open and CanRoll all call this.
        /// </summary>
        private void ValidateSource()
        {
            if (Source == null) return;
            if (player == null || !player.GetInventory().ContainsItem(Source) || Source.m_equipped || Source.m_stack < 1)
            {
                Source = null;
                Quantity = 1;
                return;
            }
            Quantity = Math.Min(Quantity, Source.m_stack);
        }

        public bool CanRoll()
        {
            ValidateSource();
            return modEnabled.Value && player != null && !player.IsDead() && CanChangeSelection && Source != null && Target != null && Quantity >= 1 && Chance > 0.0;
        }

        public void Roll()
        {
            // CanRoll revalidates the source, then the stack is checked again against the chosen
            // quantity.
            if (!CanRoll()) return;
            Inventory inventory = player.GetInventory();
            if (!inventory.ContainsItem(Source) || Source.m_stack < Quantity || Source.m_equipped)
            {
                SetStatus("Ставка изменилась. Выбери предмет заново.");
                return;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Target.Id);
            if (prefab == null) { SetStatus("Желаемый предмет недоступен."); return; }

            // The sample, chance, receipt and its JSON are all prepared before the stake is
            // removed. A failed RemoveItem therefore returns without changing anything else.
            double sample = UniformSample();
            double chance = Chance;
            bool won = RollMath.Wins(sample, chance);
            string transaction = System.Guid.NewGuid().ToString("N");
            RewardReceipt receipt = won ? new RewardReceipt { Prefab = Target.Id, Amount = TargetQuantity, Quality = 1, Transaction = transaction } : null;
            string rewardJson = won ? JsonConvert.SerializeObject(receipt) : null;
            string oldSource = Source.m_dropPrefab.name;
            int oldQuantity = Quantity;
            double oldStake = Stake;
            if (!inventory.RemoveItem(Source, oldQuantity))
            {
                SetStatus("Не удалось списать ставку. Попытка отменена.");
                return;
            }
            pending = receipt;
            // The result is persisted before the animation starts. A win writes the receipt, and a
            // loss removes any stored key, so the outcome does not depend on the spin finishing.
            if (won) player.m_customData[ReceiptKey] = rewardJson; else player.m_customData.Remove(ReceiptKey);
            spinChance = chance;
            spinWin = won;
            spinTarget = Target.Name + " × " + TargetQuantity;
            spinEndAngle = RollMath.EndAngle(sample);
            // Six full turns plus the end angle. Update scales this by the eased progress.
            spinAngle = 6.0 * 360.0 + spinEndAngle;
            spinStart = Time.unscaledTime;
            spinDuration = spinSeconds.Value;
            Spinning = true;
            // The stake has been consumed, so the selection is cleared. The target is kept for the
            // next roll.
            Source = null;
            Quantity = 1;
            Status = "Колесо вращается…";
            Logger.LogInfo("Upgrade " + transaction + ": " + oldSource + " x" + oldQuantity + " (" + oldStake.ToString("0.####", CultureInfo.InvariantCulture) + ") -> " + Target.Id + " x" + TargetQuantity + "; chance=" + RollMath.Percent(chance) + "; success=" + won);
            if (ui != null) { ui.SetAngle(0f); ui.Refresh(true); }
        }

        private void CompleteSpin()
        {
            Spinning = false;
            // Only the status text and the result display change here; the outcome was settled in
            // Roll.
            Status = spinWin ? "УСПЕХ! «" + spinTarget + "» ждёт в ячейке результата." : "Не повезло. Ставка сгорела. Можно попробовать снова.";
            if (ui != null) { ui.ShowResult(spinWin); ui.Refresh(true); }
        }

        public void Claim()
        {
            if (Spinning || pending == null || player == null || player.IsDead()) return;
            // A receipt outside these bounds is refused. The prefab being absent keeps the receipt
            // until it returns.
            if (pending.Amount < 1 || pending.Amount > 100000 || pending.Quality != 1) { SetStatus("Некорректная сохранённая награда. Пришли лог."); return; }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pending.Prefab);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) { SetStatus("Предмет награды отсутствует. Награда сохранена до его возвращения."); return; }
            Inventory inventory = player.GetInventory();
            int added = 0;
            // Several batches allow claiming awards larger than a free slot;
            // anything that still does not fit remains saved on the character.
            while (pending.Amount > 0)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_quality = 1;
                item.m_equipped = false;
                item.m_durability = item.GetMaxDurability();
                int stackSize = Math.Max(1, item.m_shared.m_maxStackSize);
                // Capacity is the empty slots times the stack size, multiplied as long, plus the
                // free room in matching stacks below. For example, a stack size of 50, 2 empty
                // slots and an existing stack of 30 give 100 + 20 = 120.
                long capacity = (long)Math.Max(0, inventory.GetWidth() * inventory.GetHeight() - inventory.GetAllItems().Count) * stackSize;
                foreach (ItemDrop.ItemData existing in inventory.GetAllItems())
                    if (existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == 1 && existing.m_worldLevel == item.m_worldLevel)
                        capacity += Math.Max(0, stackSize - existing.m_stack);
                // Each batch is at most one stack and the current capacity. Capacity is recomputed
                // every pass, so 200 pending items fill slots 50 at a time until space runs out.
                int batch = (int)Math.Min(pending.Amount, Math.Min(stackSize, capacity));
                if (batch < 1 || !inventory.CanAddItem(item, batch)) break;
                item.m_stack = batch;
                bool ok = inventory.AddItem(item);
                // When AddItem fails, any drop in item.m_stack is counted as delivered and the
                // loop stops.
                int difference = ok ? batch : Math.Max(0, batch - item.m_stack);
                pending.Amount -= difference;
                added += difference;
                if (!ok) break;
            }
            // Partial delivery rewrites the receipt with the remaining amount, so the rest can be
            // claimed later.
            if (pending.Amount == 0) { player.m_customData.Remove(ReceiptKey); pending = null; }
            else player.m_customData[ReceiptKey] = JsonConvert.SerializeObject(pending);
            Status = added == 0 ? "Нет места. Освободи ячейки и нажми «Забрать»." : (pending == null ? "Получено: " + added + " шт. Выбирай следующую ставку." : "Получено: " + added + " шт. Осталось забрать: " + pending.Amount + ".");
            if (ui != null) ui.Refresh(true);
        }

        public void ReloadValues()
        {
            // While a spin is running, a reload is ignored.
            if (Spinning) return;
            try
            {
                string oldTarget = Target == null ? null : Target.Id;
                // The new catalog is fully built before it replaces the old one, so a failing
                // Build keeps the previous prices.
                ValueCatalog next = new ValueCatalog(Path.Combine(Paths.ConfigPath, "ItemUpgrader"), craftingMarkup.Value, Logger);
                next.Build();
                Catalog = next;
                // The target is looked up again by id and becomes null if it no longer exists.
                Target = Catalog.Find(oldTarget);
                if (ui != null) ui.RefreshCatalog();
                SetStatus("Ценности перечитаны из ItemValues.json.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Price reload failed: " + ex);
                SetStatus("Ошибка JSON. Предыдущие цены сохранены.");
            }
        }

        private void LoadReceipt()
        {
            string value;
            // Having no stored key means there is no pending reward.
            if (!player.m_customData.TryGetValue(ReceiptKey, out value)) return;
            try
            {
                RewardReceipt receipt = JsonConvert.DeserializeObject<RewardReceipt>(value);
                if (receipt == null || string.IsNullOrEmpty(receipt.Prefab) || receipt.Amount < 1 || receipt.Amount > 100000 || receipt.Quality != 1)
                    throw new InvalidDataException("Invalid reward receipt");
                pending = receipt;
            }
            catch (Exception ex)
            {
                // A malformed or out-of-range receipt leaves pending null. It sets invalidReceipt,
                // which blocks selection and rolling for this player.
                invalidReceipt = true;
                Logger.LogError("Pending reward data is invalid; further rolls blocked: " + ex);
            }
        }

        private static double UniformSample()
        {
            byte[] data = new byte[8];
            // 53 random bits form a uniform value in [0, 1), avoiding modulo bias.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            // Dropping 11 bits leaves values from 0 to 2^53 - 1. Scaling by 2^-53 keeps every
            // result below 1, so the range check in Wins always passes.
            return (BitConverter.ToUInt64(data, 0) >> 11) * (1.0 / (1UL << 53));
        }

        public void SetStatus(string text)
        {
            Status = text;
            if (ui != null) ui.Refresh(false);
        }

        private void OnDestroy()
        {
            // Destroys the UI, removes every patch, and clears the static instance only if it
            // still points here.
            if (ui != null) ui.Destroy();
            if (harmony != null) harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PlayerInputPatch
    {
        /// <summary>
        /// While input is blocked, this skips the original method and reports no input.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!Plugin.BlocksInput) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "IsVisible")]
    internal static class InventoryVisiblePatch
    {
        private static void Postfix(ref bool __result)
        {
            // While blocked, the inventory reports as visible. During the closing frame, this also
            // stops Update's hotkey check from reopening the window.
            if (Plugin.BlocksInput) __result = true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class CursorPatch
    {
        /// <summary>
        /// Re-applies the free, visible cursor after the camera's own mouse capture runs while the
        /// window is open.
        /// </summary>
        private static void Postfix()
        {
            if (!Plugin.IsOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuPatch
    {
        /// <summary>
        /// Skips the menu's update entirely while input is blocked.
        /// </summary>
        private static bool Prefix() { return !Plugin.BlocksInput; }
    }
}
