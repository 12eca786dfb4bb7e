/*
 * Builds and drives a screen-space overlay for staking an inventory item against a chosen catalog
 * target. The constructor picks a font and builds the whole widget tree once, hidden; later calls
 * only show, hide, refresh or reposition it. Buttons and fields pass every change to the plugin,
 * and Refresh reads the plugin's state back into labels, icons, interactable flags and the wheel.
 * Both grids use pooled CardView cells: the inventory pool grows to the item count, and the
 * catalog pool is a fixed window that is rebound to the visible slice of the filtered matches as
 * the list scrolls. Show and Hide save and restore the cursor state around the time the panel is
 * open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quavidex.ItemUpgrader
{
    public sealed class UpgraderUI
    {
        /// <summary>
        /// Holds all selection, spin and reward state; this class keeps only view state and reads
        /// the rest from here on each Refresh.
        /// </summary>
        private readonly Plugin plugin;

        /// <summary>
        /// Canvas object for the whole overlay; its active flag is what Visible reports, and it is
        /// null only after Destroy.
        /// </summary>
        private GameObject root;
        private RectTransform panel;
        private RectTransform needle;
        private Font font;
        private WheelGraphic wheel;

        private Text sourceName;
        private Text sourceValue;
        private Text sourceQty;
        private Text targetName;
        private Text targetValue;
        private Text targetQuality;
        private Text percent;
        private Text status;
        private Text footer;
        private Text catalogCount;
        private Image sourceIcon;
        private Image targetIcon;
        private Button roll;
        private Button claim;
        private Button minus;
        private Button plus;
        private Button all;
        private Button clear;
        private Button reload;
        private Button category;
        private Button targetMinus;
        private Button targetPlus;
        private Text rollLabel;
        private Text claimLabel;
        private Text categoryLabel;
        private InputField search;
        private InputField targetQuantity;
        private RectTransform targetQuantityGroup;
        private ScrollRect inventoryScroll;
        private ScrollRect catalogScroll;
        private RectTransform inventoryContent;
        private RectTransform catalogContent;

        /// <summary>
        /// False until RebuildTargets has filled matches once; until then Refresh does the full
        /// rebuild instead of only rebinding visible cells.
        /// </summary>
        private bool catalogBound;
        /// <summary>
        /// Category index that CycleCategory steps from 0 to 3 and MatchesFilter reads: 0 all, 1
        /// equipment types, 2 materials, trophies and misc, 3 consumables and fish.
        /// </summary>
        private int filter;
        /// <summary>
        /// Set when Show saves the cursor state and cleared when Hide restores it, so the restore
        /// happens once per opening even if Hide is called again.
        /// </summary>
        private bool lastVisible;
        private bool previousCursorVisible;
        private CursorLockMode previousCursorLock;
        /// <summary>
        /// Footer hint shown whenever no card is hovered; the hover exit handler in CreateCard puts
        /// it back.
        /// </summary>
        private string footerDefault;

        /// <summary>
        /// Inventory cell pool; it only grows, and cells past the current item count are hidden
        /// rather than destroyed.
        /// </summary>
        private readonly List<CardView> inventoryCards = new List<CardView>();
        /// <summary>
        /// Fixed-size window of catalog cells reused while scrolling; cell k shows matches[first +
        /// k], where first comes from the scroll offset.
        /// </summary>
        private readonly List<CardView> targetCards = new List<CardView>();
        /// <summary>
        /// Catalog items passing the current category and search text, in catalog order; the
        /// catalog cells index into this list.
        /// </summary>
        private readonly List<CatalogItem> matches = new List<CatalogItem>();
        /// <summary>
        /// Snapshot of the inventory sorted by grid row, then column; replaced only when the
        /// inventory hash changes.
        /// </summary>
        private List<ItemDrop.ItemData> inventoryItems = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Hash of the last inventory state seen; int.MinValue marks it stale so the next
        /// RebuildInventory re-sorts the items and resizes the grid.
        /// </summary>
        private int inventoryStamp = int.MinValue;

        public bool Visible
        {
            get { return root != null && root.activeSelf; }
        }

        /// <summary>
        /// Shared palette; Card and Border are also the unselected colors that CardView.SetSelected
        /// returns a cell to.
        /// </summary>
        private static readonly Color Background = new Color(0.055f, 0.068f, 0.083f, 0.985f);
        private static readonly Color Card = new Color(0.085f, 0.1f, 0.12f, 1f);
        private static readonly Color Border = new Color(0.29f, 0.26f, 0.19f, 1f);
        private static readonly Color Gold = new Color(0.96f, 0.68f, 0.24f, 1f);
        private static readonly Color TextColor = new Color(0.91f, 0.91f, 0.87f, 1f);
        private static readonly Color Muted = new Color(0.56f, 0.59f, 0.61f, 1f);
        private static readonly Color Green = new Color(0.4f, 0.85f, 0.56f, 1f);

        /// <summary>
        /// Throws InvalidOperationException when no font can be found, and then no widget tree is
        /// built; otherwise the tree is built once and stays hidden until Show.
        /// </summary>
        public UpgraderUI(Plugin plugin)
        {
            this.plugin = plugin;
            try
            {
                // Each builtin font lookup is tried in turn, and one that throws is swallowed so
                // the next fallback still runs.
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch
            {
            }

            if (font == null)
            {
                try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch
                {
                }
            }
            if (font == null)
            {
                // Accept only an already loaded font that covers Cyrillic.
                font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(
                    f => f != null && f.HasCharacter('Я'));
            }
            if (font == null)
            {
                throw new InvalidOperationException("No UI font available");
            }
            Build();
            root.SetActive(false);
        }

        private void Build()
        {
            // Overlay canvas scaled from a 1600x900 reference, weighting width and height equally,
            // so the fixed layout below keeps its proportions at other resolutions; sorting order
            // 30000 draws it above overlay canvases with a lower order.
            root = new GameObject("Quavidex_ItemUpgrader", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Kept across scene loads; only Destroy removes it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600f, 900f);
            scaler.matchWidthOrHeight = 0.5f;

            // Full-screen dim layer stretched over the canvas by the zero-to-one anchors; it is a
            // raycast target, so pointer hits land on it instead of UI beneath the overlay.
            RectTransform shade = Rect(root.transform, "Shade", 0, 0, 1600, 900);
            shade.anchorMin = Vector2.zero; shade.anchorMax = Vector2.one; shade.sizeDelta = Vector2.zero;
            Paint(shade, new Color(0, 0, 0, 0.67f), true);

            panel = Rect(root.transform, "Panel", 0, 0, 1080, 820);
            Paint(panel, Background, true); Outline(panel, Border, 2);
            Label(panel, "Title", "УЛУЧШЕНИЕ ПРЕДМЕТОВ", 0, 374, 850, 44, 27, Gold, TextAnchor.MiddleCenter);
            Label(panel, "Subtitle", "ПОСТАВЬ ПРЕДМЕТ · ВЫБЕРИ ЦЕЛЬ · ИСПЫТАЙ УДАЧУ",
                0, 342, 850, 25, 12, Muted, TextAnchor.MiddleCenter);
            // The close button calls Hide directly, so it restores the cursor the same way as any
            // other close.
            Action(panel, "Close", "×", 505, 375, 38, 38, Hide, 24);
            Line(panel, 0, 325, 1016, Border);

            BuildSource();
            BuildTarget();
            BuildWheel();

            // The label text is swapped by Refresh between the idle, spinning and reward captions,
            // and the button is enabled only when plugin.CanRoll allows it.
            roll = Action(panel, "Upgrade", "УЛУЧШИТЬ", 0, 29, 350, 48, () => plugin.Roll(), 20, true);
            rollLabel = roll.GetComponentInChildren<Text>();
            status = Label(panel, "Status", "", 0, -20, 1000, 42, 14, Muted, TextAnchor.MiddleCenter);
            Line(panel, 0, -48, 1016, Border);

            Label(panel, "InventoryTitle", "ТВОЙ ИНВЕНТАРЬ", -265, -72, 488, 30, 15, Gold, TextAnchor.MiddleLeft);
            Label(panel, "CatalogTitle", "ВЫБЕРИ ЖЕЛАЕМЫЙ ПРЕДМЕТ", 265, -72, 488, 30, 15, Gold, TextAnchor.MiddleLeft);

            // The inventory cells are laid out by RebuildInventory and CreateCard, which use the
            // same 57x66 cells and 8 columns.
            inventoryScroll = Scroll(panel, "Inventory", -265, -226, 500, 272,
                out inventoryContent, new Vector2(57f, 66f), 8);
            search = Search(panel, 195, -113, 356, 32);
            // Every keystroke in the search box rebuilds the filtered match list from the full
            // catalog.
            search.onValueChanged.AddListener(_ => RebuildTargets());
            category = Action(panel, "Category", "Все", 450, -113, 135, 32,
                CycleCategory, 12);
            categoryLabel = category.GetComponentInChildren<Text>();
            catalogScroll = Scroll(panel, "Catalog", 265, -253, 500, 218,
                out catalogContent, new Vector2(116f, 92f), 4);
            // Scrolling only rebinds the pooled catalog cells to the newly visible slice; the
            // match list is not rebuilt.
            catalogScroll.onValueChanged.AddListener(_ => UpdateVisibleTargets());
            catalogCount = Label(panel, "Count", "", 255, -383, 180, 22, 11, Muted,
                TextAnchor.MiddleRight);
            reload = Action(panel, "ReloadPrices", "ОБНОВИТЬ ЦЕНЫ", 447, -383, 142, 27, plugin.ReloadValues, 10);

            // Built from the plugin's hotkey label, so it matches the key actually bound for
            // opening the panel.
            footerDefault = plugin.HotkeyLabel +
                " / Esc — закрыть  ·  Выбери ставку слева, затем цель справа";
            footer = Label(panel, "Footer", footerDefault, -168, -383, 660, 27, 11, Muted, TextAnchor.MiddleLeft);
        }

        private void BuildSource()
        {
            // Stake slot: icon, name, stake value, quantity stepper, whole-stack button and clear
            // button, all filled and enabled by Refresh.
            RectTransform source = Rect(panel, "SourceSlot", -350, 199, 264, 246);
            Paint(source, Card, false); Outline(source, Border, 1);
            Label(source, "Caption", "ТВОЯ СТАВКА", 0, 98, 240, 25, 13, Muted, TextAnchor.MiddleCenter);
            RectTransform icon = Rect(source, "ItemIcon", 0, 34, 68, 68);
            sourceIcon = Paint(icon, Color.white, false); sourceIcon.preserveAspect = true;
            sourceName = Label(source, "Name", "Выбери предмет снизу", 0, -17, 242, 42, 15,
                TextColor, TextAnchor.MiddleCenter);
            sourceValue = Label(source, "Value", "Ценность: —", 0, -51, 240, 26, 14,
                Gold, TextAnchor.MiddleCenter);
            // The stepper asks SetQuantity for one more or one fewer; the range is enforced by the
            // plugin and reflected here by the interactable flags set in Refresh.
            minus = Action(source, "Minus", "−", -92, -91, 31, 31, () => plugin.SetQuantity(plugin.Quantity - 1), 18);
            sourceQty = Label(source, "Quantity", "× 1", -25, -91, 80, 31, 15,
                TextColor, TextAnchor.MiddleCenter);
            plus = Action(source, "Plus", "+", 43, -91, 31, 31, () => plugin.SetQuantity(plugin.Quantity + 1), 18);
            // Requests the whole stack of the selected item; does nothing while no source is
            // selected.
            all = Action(source, "All", "ВСЁ", 92, -91, 51, 31, () =>
            {
                if (plugin.Source != null) plugin.SetQuantity(plugin.Source.m_stack);
            }, 10);
            clear = Action(source, "Clear", "×", 108, 97, 23, 23, plugin.ClearSource, 14);
        }

        private void BuildTarget()
        {
            // Target slot, laid out like the stake slot, showing either the chosen catalog target
            // or a stored reward, plus the reward quantity controls.
            RectTransform target = Rect(panel, "TargetSlot", 350, 199, 264, 246);
            Paint(target, Card, false); Outline(target, Border, 1);
            Label(target, "Caption", "ЖЕЛАЕМЫЙ ПРЕДМЕТ", 0, 98, 240, 25, 13, Muted, TextAnchor.MiddleCenter);
            RectTransform icon = Rect(target, "ItemIcon", 0, 43, 64, 64);
            targetIcon = Paint(icon, Color.white, false); targetIcon.preserveAspect = true;
            targetName = Label(target, "Name", "Выбери цель в каталоге", 0, -7, 242, 34, 15,
                TextColor, TextAnchor.MiddleCenter);
            targetValue = Label(target, "Value", "Ценность: —", 0, -39, 240, 24, 14,
                Gold, TextAnchor.MiddleCenter);
            targetQuality = Label(target, "Quality", "Качество 1", 0, -63, 236, 18, 10,
                Muted, TextAnchor.MiddleCenter);
            // The claim button and the quantity controls share the same spot at y -91; Refresh
            // shows only one of them at a time.
            claim = Action(target, "Claim", "ЗАБРАТЬ", 0, -91, 218, 31, plugin.Claim, 13, true);
            claimLabel = claim.GetComponentInChildren<Text>();
            claim.gameObject.SetActive(false);

            targetQuantityGroup = Rect(target, "QuantityControls", 0, -91, 218, 31);
            targetMinus = Action(targetQuantityGroup, "Minus", "−", -85, 0, 31, 31, () =>
                plugin.SetTargetQuantity(plugin.TargetQuantity - 1), 18);
            targetPlus = Action(targetQuantityGroup, "Plus", "+", 85, 0, 31, 31, () =>
                plugin.SetTargetQuantity(plugin.TargetQuantity + 1), 18);
            // Reuses the search field builder, then narrows it to a centered integer field of at
            // most 5 digits.
            targetQuantity = Search(targetQuantityGroup, 0, 0, 108, 31);
            targetQuantity.contentType = InputField.ContentType.IntegerNumber;
            targetQuantity.characterLimit = 5;
            targetQuantity.textComponent.alignment = TextAnchor.MiddleCenter;
            ((Text)targetQuantity.placeholder).text = "Количество";
            // Applies each positive number as it is typed. A value above MaximumRewardAmount is
            // still passed on, after which the text is replaced by the maximum without firing this
            // listener again: typing 999 with a maximum of 250 sends 999 and leaves "250". Empty,
            // zero, negative or unparsable text is ignored until editing ends.
            targetQuantity.onValueChanged.AddListener(value =>
            {
                int entered;
                if (int.TryParse(value, out entered) && entered > 0)
                {
                    plugin.SetTargetQuantity(entered);
                    if (entered > plugin.MaximumRewardAmount)
                        targetQuantity.SetTextWithoutNotify(plugin.MaximumRewardAmount.ToString());
                }
            });
            // When editing ends, unparsable text becomes 1, and the field is rewritten from
            // plugin.TargetQuantity so it shows whatever value the plugin kept.
            targetQuantity.onEndEdit.AddListener(value =>
            {
                int entered;
                plugin.SetTargetQuantity(int.TryParse(value, out entered) ? entered : 1);
                targetQuantity.SetTextWithoutNotify(plugin.TargetQuantity.ToString());
            });
        }

        private void BuildWheel()
        {
            RectTransform wheelRect = Rect(panel, "Wheel", 0, 185, 260, 260);
            wheel = wheelRect.gameObject.AddComponent<WheelGraphic>();
            wheel.raycastTarget = false;
            // The needle is a full-size child centered on the wheel, so rotating it in SetAngle
            // swings the shaft and tip around the wheel center.
            needle = Rect(wheelRect, "Needle", 0, 0, 260, 260);
            RectTransform shaft = Rect(needle, "Shaft", 0, 0, 2, 119);
            // A bottom pivot makes the 119-unit shaft start at the center and point up, ending
            // just under the arrow tip at y 116.
            shaft.pivot = new Vector2(0.5f, 0f);
            Paint(shaft, new Color(0.96f, 0.91f, 0.73f, 1f), false);
            Rect(needle, "ArrowTip", 0, 116, 16, 18)
                .gameObject.AddComponent<ArrowGraphic>().color = Gold;
            // Created after the needle, so it draws over it: with a 78-unit radius it hides the
            // shaft from 0 to 78, leaving only the outer 41 units and the tip visible around the
            // percentage text.
            Rect(wheelRect, "Center", 0, 0, 156, 156)
                .gameObject.AddComponent<DiskGraphic>().color = Background;
            percent = Label(wheelRect, "Percent", "—", 0, 8, 154, 46, 29,
                Gold, TextAnchor.MiddleCenter);
            Label(wheelRect, "ChanceLabel", "ШАНС УСПЕХА", 0, -27, 150, 25, 11,
                Muted, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// The cursor state is saved only on the hidden-to-shown change, so a second Show while the
        /// panel is open does not overwrite it with the unlocked cursor set below.
        /// </summary>
        public void Show()
        {
            if (!Visible)
            {
                previousCursorVisible = Cursor.visible;
                previousCursorLock = Cursor.lockState;
                lastVisible = true;
            }
            root.SetActive(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // A full Refresh, so the panel shows the current plugin state the moment it opens.
            Refresh(true);
        }

        /// <summary>
        /// Can be called while hidden: JustClosed fires only if the panel was visible, and the
        /// cursor is restored only if Show saved it.
        /// </summary>
        public void Hide()
        {
            if (Visible) Plugin.JustClosed();
            if (root != null) root.SetActive(false);
            // Clears the UI selection so a focused input field or button does not keep keyboard
            // focus after the panel closes.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            if (lastVisible)
            {
                Cursor.lockState = previousCursorLock;
                Cursor.visible = previousCursorVisible;
                lastVisible = false;
            }
        }

        /// <summary>
        /// Hides first so the cursor is restored before the tree goes away; afterwards Visible is
        /// false and Refresh returns at once.
        /// </summary>
        public void Destroy()
        {
            Hide();
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
        }

        public void SetAngle(float degrees)
        {
            // Unity turns positive z angles counterclockwise, so the angle is negated to turn the
            // needle clockwise for positive degrees; 90 points it to the right.
            if (needle != null) needle.localRotation = Quaternion.Euler(0, 0, -degrees);
        }

        public void ResetWheel()
        {
            SetAngle(0f);
            wheel.ClearResult();
        }

        public void ShowResult(bool won)
        {
            wheel.SetResult(won);
        }

        /// <summary>
        /// Pushes the plugin's current state into every widget: all text and flags are rewritten on
        /// each call, while the grids are rebuilt only where RebuildInventory and RebuildTargets
        /// decide to.
        /// </summary>
        public void Refresh(bool force)
        {
            if (root == null) return;
            ItemDrop.ItemData source = plugin.Source;
            // Once a won spin has ended, the slot shows the stored reward instead of the current
            // target, so a reward survives the player changing the target selection.
            CatalogItem target = plugin.HasReward && !plugin.Spinning ? plugin.RewardItem : plugin.Target;

            // A stake above quality 1 gets a star suffix: quality 3 shows as the name followed by
            // "  ★3".
            sourceName.text = source == null
                ? "Выбери предмет снизу"
                : Name(source) + (source.m_quality > 1
                    ? "  ★" + source.m_quality.ToString() : "");
            sourceValue.text = source == null
                ? "Ценность: —"
                : "Ценность ставки: " + Number(plugin.Stake);
            sourceQty.text = "× " + plugin.Quantity.ToString();
            SetIcon(sourceIcon, source == null ? null : source.GetIcon());

            targetName.text = target == null
                ? (plugin.HasReward ? "Сохранённая награда" : "Выбери цель в каталоге")
                : target.Name;
            // A pending reward shows its remaining amount; otherwise the chosen target quantity is
            // used for the target value.
            int rewardAmount = plugin.HasReward && !plugin.Spinning
                ? plugin.RewardRemaining : plugin.TargetQuantity;
            targetValue.text = target == null
                ? "Ценность: —"
                : "Ценность цели: " + Number(RollMath.TargetValue(target.Value, rewardAmount));
            targetQuality.text = target == null
                ? "Качество 1"
                : "Качество 1 · за 1 шт.: " + Number(target.Value);
            SetIcon(targetIcon, target == null ? null : target.Template.GetIcon());

            claim.gameObject.SetActive(plugin.HasReward && !plugin.Spinning);
            claim.interactable = plugin.HasReward && !plugin.Spinning;
            claimLabel.text = "ЗАБРАТЬ × " + plugin.RewardRemaining.ToString();
            // The quantity controls appear exactly when the claim button is hidden, so the two
            // never overlap.
            targetQuantityGroup.gameObject.SetActive(!claim.gameObject.activeSelf);
            // Every selection control is gated on the plugin allowing selection changes, in
            // addition to its own range checks below.
            bool editableSelection = plugin.CanChangeSelection;
            targetMinus.interactable = editableSelection && plugin.Target != null && plugin.TargetQuantity > 1;
            targetPlus.interactable = editableSelection && plugin.Target != null &&
                plugin.TargetQuantity < plugin.MaximumRewardAmount;
            targetQuantity.interactable = editableSelection && plugin.Target != null;
            // Skipped while the field has focus so the player's half-typed text is not overwritten
            // on each refresh.
            if (!targetQuantity.isFocused)
                targetQuantity.SetTextWithoutNotify(plugin.TargetQuantity.ToString());
            // The stake quantity runs from 1 to the stack size: minus needs more than 1, and plus
            // and ВСЁ need less than the stack, so a stack of 5 at quantity 5 leaves only minus
            // enabled.
            minus.interactable = editableSelection && source != null && plugin.Quantity > 1;
            plus.interactable = editableSelection && source != null &&
                plugin.Quantity < source.m_stack;
            all.interactable = editableSelection && source != null &&
                plugin.Quantity < source.m_stack;
            clear.interactable = editableSelection && source != null;
            roll.interactable = plugin.CanRoll();
            rollLabel.text = plugin.Spinning ? "ВРАЩАЕТСЯ…"
                : (plugin.HasReward ? "ЗАБЕРИ ВЫИГРЫШ" : "УЛУЧШИТЬ");
            reload.interactable = !plugin.Spinning;

            status.text = plugin.Status;
            status.color = plugin.HasReward && !plugin.Spinning ? Green : Muted;
            double chance = plugin.DisplayChance;
            // A chance of zero or less shows a dash, and text longer than 8 characters drops from
            // size 29 to 17 to fit inside the center disk.
            percent.text = chance <= 0d ? "—" : RollMath.Percent(chance);
            percent.fontSize = percent.text.Length > 8 ? 17 : 29;
            wheel.SetChance((float)chance);
            // While idle with a stake selected, any result coloring on the wheel is cleared.
            if (!plugin.Spinning && source != null) wheel.ClearResult();

            RebuildInventory();

            // The first Refresh builds the match list; later ones only rebind the visible cells,
            // since filter and search changes call RebuildTargets themselves.
            if (!catalogBound) RebuildTargets();
            else UpdateVisibleTargets();
        }

        /// <summary>
        /// Resetting the stamp makes the next RebuildInventory re-sort and resize even if the
        /// inventory hash is unchanged, and Refresh then rewrites every card with the catalog's
        /// current values.
        /// </summary>
        public void RefreshCatalog()
        {
            inventoryStamp = int.MinValue;
            RebuildTargets();
            Refresh(false);
        }

        /// <summary>
        /// Coroutine that spreads setup cost over frames: cells are created four per frame up to
        /// the catalog pool size and the current inventory count, the panel is refreshed once, and
        /// then the listed glyphs are rasterised into the font texture one size per frame. It reads
        /// plugin.LocalPlayer at start, so a local player must exist by then.
        /// </summary>
        public IEnumerator Prewarm()
        {
            // The arguments match the catalog grid: viewport height 214 (218 minus the 4 trimmed
            // by Scroll), row pitch 96 (card height 92 plus the 4 gap used by Position) and 4
            // columns.
            int targetCount = GridWindow.PoolSize(214, 96, 4);
            int inventoryCount = plugin.LocalPlayer.GetInventory().GetAllItems().Count;
            while (targetCards.Count < targetCount)
            {
                for (int i = 0; i < 4 && targetCards.Count < targetCount; i++)
                    targetCards.Add(CreateCard(true));
                yield return null;
            }
            while (inventoryCards.Count < inventoryCount)
            {
                for (int i = 0; i < 4 && inventoryCards.Count < inventoryCount; i++)
                    inventoryCards.Add(CreateCard(false));
                yield return null;
            }
            Refresh(false);

            int[] sizes = { 10, 11, 15, 29 };
            const string glyphs = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя" +
                "0123456789×%—.,:ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            foreach (int size in sizes)
            {
                font.RequestCharactersInTexture(glyphs, size);
                yield return null;
            }
        }

        /// <summary>
        /// Returns at once when there is no local player. Otherwise it hashes each item's identity,
        /// stack, quality, durability, grid position and equipped flag; only a changed hash
        /// re-sorts the snapshot and resizes the content, while each cell's icon, text, tooltip and
        /// flags are rewritten on every call.
        /// </summary>
        private void RebuildInventory()
        {
            if (plugin.LocalPlayer == null) return;
            List<ItemDrop.ItemData> all = plugin.LocalPlayer.GetInventory().GetAllItems();
            const int inventoryColumns = 8;
            int hash = 17;
            foreach (ItemDrop.ItemData item in all)
            {
                hash = hash * 31 + item.GetHashCode();
                hash = hash * 31 + item.m_stack;
                hash = hash * 31 + item.m_quality;
                hash = hash * 31 + item.m_durability.GetHashCode();
                hash = hash * 31 + item.m_gridPos.GetHashCode();
                hash = hash * 31 + (item.m_equipped ? 1 : 0);
            }
            if (hash != inventoryStamp)
            {
                inventoryStamp = hash;
                // Sorting by row, then column puts the cells in the order of the player's own
                // inventory grid.
                inventoryItems = all.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
                // Content height comes from the item count, 8 columns, a 66-unit row and the
                // 4-unit row gap, so the scroll range covers every row.
                inventoryContent.sizeDelta = new Vector2(0f, (float)GridWindow.ContentHeight(
                    inventoryItems.Count, inventoryColumns, 66, 4));
            }

            while (inventoryCards.Count < inventoryItems.Count) inventoryCards.Add(CreateCard(false));
            for (int i = 0; i < inventoryCards.Count; i++)
            {
                CardView card = inventoryCards[i];
                // Pool cells beyond the current item count are hidden and skipped.
                if (i >= inventoryItems.Count) { card.Root.gameObject.SetActive(false); continue; }
                ItemDrop.ItemData item = inventoryItems[i];
                card.Root.gameObject.SetActive(true);
                card.Item = item;
                // With 8 columns, item 9 lands in column 1 of row 1.
                Position(card.Root, i, inventoryColumns, 57, 66);
                card.Icon.sprite = item.GetIcon();
                card.Icon.color = item.m_equipped ? new Color(0.7f, 0.7f, 0.7f, 1f) : Color.white;
                card.First.text = "×" + item.m_stack.ToString();
                card.Second.text = item.m_equipped ? "●" : "";
                card.Tooltip = Name(item) + "  ·  ценность 1 шт.: " + Number(plugin.Catalog.StakeValue(item, 1)) +
                    (item.m_equipped ? "  ·  сначала сними" : "");
                // Equipped items, and items the catalog cannot price, stay visible but cannot be
                // picked as the stake.
                card.Button.interactable = plugin.CanChangeSelection && !item.m_equipped &&
                    plugin.Catalog.Find(item) != null;
                // Selection is matched by reference to the plugin's source item.
                card.SetSelected(plugin.Source == item);
            }
        }

        private void CycleCategory()
        {
            // Wraps from 3 back to 0, and the label array is indexed by the same value.
            filter = (filter + 1) % 4;
            categoryLabel.text = new[] { "Все", "Снаряжение", "Ресурсы", "Еда / зелья" }[filter];
            // Returns the list to the top so the new, shorter or longer, list is not shown from a
            // stale offset.
            catalogScroll.verticalNormalizedPosition = 1f;
            RebuildTargets();
        }

        /// <summary>
        /// Compares the item type's enum name as text; for filter 1 any type name containing
        /// "Weapon" counts as equipment.
        /// </summary>
        private bool MatchesFilter(CatalogItem item)
        {
            string type = item.Template.m_shared.m_itemType.ToString();
            if (filter == 1) return type.Contains("Weapon") || type == "Bow" || type == "Shield" ||
                type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder" ||
                type == "Utility" || type == "Tool" || type == "Trinket";
            if (filter == 2) return type == "Material" || type == "Trophy" || type == "Misc";
            // Reached for filters 0 and 3: filter 0 accepts every item, and filter 3 only
            // consumables and fish.
            return filter != 3 || (type == "Consumable" || type == "Fish");
        }

        private void RebuildTargets()
        {
            // Does nothing until both the catalog and the grid content exist.
            if (plugin.Catalog == null || catalogContent == null) return;
            string query = search == null ? "" : search.text.Trim();
            matches.Clear();
            foreach (CatalogItem item in plugin.Catalog.Items)
            {
                if (!MatchesFilter(item)) continue;
                // An empty query keeps every item; otherwise the item stays if its display name
                // contains the query case-insensitively under the current culture, or its Id does
                // under an ordinal comparison.
                if (query.Length != 0 && item.Name.IndexOf(query,
                    StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    item.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                matches.Add(item);
            }
            catalogBound = true;
            catalogContent.sizeDelta = new Vector2(0f, (float)GridWindow.ContentHeight(matches.Count, 4, 92, 4));
            // Putting the content back at the top and stopping any scroll inertia makes the first
            // visible index restart at 0, so the pooled cells bind from the start of the new list.
            catalogContent.anchoredPosition = Vector2.zero;
            catalogScroll.StopMovement();
            int poolSize = GridWindow.PoolSize(214, 96, 4);
            while (targetCards.Count < poolSize) targetCards.Add(CreateCard(true));
            // Shows filtered against total counts, e.g. "12 / 340 предметов".
            catalogCount.text = matches.Count.ToString() + " / " + plugin.Catalog.Items.Count.ToString() + " предметов";
            UpdateVisibleTargets();
        }

        /// <summary>
        /// Maps the pool onto the scroll offset: GridWindow.FirstIndex turns the content's y
        /// offset, with the 96 row pitch and 4 columns, into the first match to show. Cells past
        /// the end of the matches are hidden and unbound, so they rebind in full when they are used
        /// again.
        /// </summary>
        private void UpdateVisibleTargets()
        {
            int first = GridWindow.FirstIndex(
                catalogContent.anchoredPosition.y, 96, 4, matches.Count);
            for (int offset = 0; offset < targetCards.Count; offset++)
            {
                CardView card = targetCards[offset];
                int index = first + offset;
                if (index >= matches.Count) { card.Root.gameObject.SetActive(false); card.Entry = null; continue; }
                CatalogItem item = matches[index];
                card.Root.gameObject.SetActive(true);
                // A cell moves only when its index changes; the initial Index of -1 forces the
                // first placement.
                if (card.Index != index) { Position(card.Root, index, 4, 116, 92); card.Index = index; }
                // Icon and text are rewritten only when the bound item changes, compared by
                // reference, so scrolling within one row causes no text updates.
                if (card.Entry != item)
                {
                    card.Entry = item;
                    card.Icon.sprite = item.Template.GetIcon();
                    card.First.text = item.Name;
                    card.Second.text = Number(item.Value);
                    card.Tooltip = item.Name + "  ·  " + item.Id + "  ·  ценность: " + Number(item.Value);
                }
                // The enabled flag and the highlight are updated on every call, since they follow
                // plugin state and not the binding.
                card.Button.interactable = plugin.CanChangeSelection;
                card.SetSelected(plugin.Target == item);
            }
        }

        /// <summary>
        /// One grid cell, used by both grids: catalog cells use Entry and Index, inventory cells
        /// use Item, and Tooltip holds the footer text shown while the cell is hovered.
        /// </summary>
        private sealed class CardView
        {
            public RectTransform Root;
            public Image Icon;
            public Image Background;
            public FrameGraphic Frame;
            public Button Button;
            public Text First;
            public Text Second;
            public CatalogItem Entry;
            public ItemDrop.ItemData Item;
            public string Tooltip;
            /// <summary>
            /// -1 means the cell has not yet been placed at any index.
            /// </summary>
            public int Index = -1;

            public void SetSelected(bool selected)
            {
                Background.color = selected ? new Color(0.3f, 0.22f, 0.11f, 1f) : Card;
                Frame.color = selected ? Gold : Border;
            }
        }

        /// <summary>
        /// The target flag picks the grid (catalog or inventory) and with it the cell size, icon
        /// size, label layout and click action.
        /// </summary>
        private CardView CreateCard(bool target)
        {
            CardView card = new CardView();
            card.Root = Rect(target ? catalogContent : inventoryContent,
                target ? "TargetCell" : "InventoryCell", 0, 0, target ? 116 : 57, target ? 92 : 66);
            // Top-left anchor and pivot make the offsets from Position measure from the content's
            // top-left corner.
            card.Root.anchorMin = card.Root.anchorMax = new Vector2(0f, 1f);
            card.Root.pivot = new Vector2(0f, 1f);
            card.Background = Paint(card.Root, Card, true);
            Outline(card.Root, Border, 1f);
            // Finds the border that Outline just added under its fixed child name "Frame".
            card.Frame = card.Root.Find("Frame").GetComponent<FrameGraphic>();
            card.Button = card.Root.gameObject.AddComponent<Button>();
            card.Button.targetGraphic = card.Background;
            Navigation noNavigation = card.Button.navigation;
            noNavigation.mode = Navigation.Mode.None;
            card.Button.navigation = noNavigation;
            // The handler reads the card's fields at click time, so rebinding a pooled cell
            // changes what a click selects without adding new listeners.
            card.Button.onClick.AddListener(() =>
            {
                if (target && card.Entry != null) plugin.SelectTarget(card.Entry);
                else if (!target && card.Item != null) plugin.SelectSource(card.Item);
            });
            card.Icon = Paint(Rect(card.Root, "Icon", 0, target ? 22 : 8, target ? 30 : 36,
                target ? 30 : 36), Color.white, false);
            card.Icon.preserveAspect = true;
            card.First = Label(card.Root, "First", "", 0, target ? -10 : -21, target ? 108 : 54,
                target ? 32 : 18, 10, TextColor, TextAnchor.MiddleCenter);
            // On inventory cells the second label is a small marker near the top-right corner, set
            // to a dot for equipped items.
            card.Second = target
                ? Label(card.Root, "Second", "", 0, -34, 108, 20, 11, Gold, TextAnchor.MiddleCenter)
                : Label(card.Root, "Equipped", "", 18, 21, 16, 16, 10, Gold, TextAnchor.MiddleCenter);
            ItemTip tooltip = card.Root.gameObject.AddComponent<ItemTip>();
            // Hover writes the card's current tooltip into the footer, and leaving puts back the
            // default hint in muted color.
            tooltip.Enter = () => { footer.text = card.Tooltip; footer.color = TextColor; };
            tooltip.Exit = () => { footer.text = footerDefault; footer.color = Muted; };
            // Cells start hidden; the grid code turns on only those bound to an item.
            card.Root.gameObject.SetActive(false);
            return card;
        }

        /// <summary>
        /// Columns step by width plus 3 and rows by height plus 4 from an 8-unit margin: catalog
        /// index 5 with 4 columns is column 1, row 1, giving x = 8 + 119 = 127 and y = -8 - 96 =
        /// -104.
        /// </summary>
        private static void Position(RectTransform rect, int index, int columns,
            int width, int height)
        {
            rect.anchoredPosition = new Vector2(8 + (index % columns) * (width + 3),
                -8 - (index / columns) * (height + 4));
        }

        /// <summary>
        /// Falls back to the raw name token when no localization instance exists.
        /// </summary>
        private static string Name(ItemDrop.ItemData item)
        {
            return Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
        }

        /// <summary>
        /// Values from 10000 up get invariant thousands separators and no decimals (12345.6 gives
        /// "12,346"); smaller ones keep up to two decimals (12.345 gives "12.35", 7 gives "7").
        /// </summary>
        private static string Number(double value)
        {
            return value >= 10000.0 ? value.ToString("N0", CultureInfo.InvariantCulture)
                : value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The image is disabled when there is no sprite, so an empty slot shows nothing instead of
        /// a solid white square.
        /// </summary>
        private static void SetIcon(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.enabled = sprite != null;
        }

        /// <summary>
        /// Center anchors and pivot make x and y offsets from the parent's center and make
        /// sizeDelta the element's full size.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, float x, float y,
            float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Raycast is off by default so decorative images do not swallow clicks; backgrounds that
        /// must block or receive clicks pass true.
        /// </summary>
        private static Image Paint(RectTransform rect, Color color, bool raycast = false)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// Adds a border child named "Frame" sized to the parent's current size; CreateCard looks
        /// it up by that name.
        /// </summary>
        private static void Outline(RectTransform rect, Color color, float thickness)
        {
            var outline = Rect(rect, "Frame", 0, 0, rect.sizeDelta.x, rect.sizeDelta.y)
                .gameObject.AddComponent<FrameGraphic>();
            outline.color = color;
            outline.Thickness = thickness;
            outline.raycastTarget = false;
        }

        /// <summary>
        /// A 1-unit-high strip of the given color.
        /// </summary>
        private void Line(Transform parent, float x, float y, float width, Color color)
        {
            Paint(Rect(parent, "Divider", x, y, width, 1), color);
        }

        /// <summary>
        /// Labels never take pointer hits, so they do not block the buttons beneath them; rich text
        /// is off so item names show any markup characters as plain text; text wraps and is cut off
        /// at the bottom edge.
        /// </summary>
        private Text Label(Transform parent, string name, string text, float x, float y,
            float w, float h, int size, Color color, TextAnchor align)
        {
            var t = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Text>();
            t.font = font; t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
            t.raycastTarget = false; t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// The accent variant gets an orange face, a gold border and dark text. A highlighted tint
        /// above 1 brightens the face on hover, and the disabled tint dims and fades it.
        /// </summary>
        private Button Action(Transform parent, string name, string text, float x, float y,
            float w, float h, Action callback, int size, bool accent = false)
        {
            var rect = Rect(parent, name, x, y, w, h);
            var image = Paint(rect, accent ? new Color(0.81f, 0.51f, 0.14f, 1f)
                : new Color(0.13f, 0.15f, 0.17f, 1f), true);
            Outline(rect, accent ? Gold : Border, 1);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.17f, 1.17f, 1.17f, 1f);
            colors.pressedColor = new Color(0.72f, 0.72f, 0.72f, 1f);
            colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.65f);
            button.colors = colors;
            // Navigation is turned off so keyboard or gamepad input does not move focus between
            // the panel's buttons.
            var noNavigation = button.navigation;
            noNavigation.mode = Navigation.Mode.None;
            button.navigation = noNavigation;
            // Wrapped because onClick takes a UnityAction, not the System.Action passed in.
            button.onClick.AddListener(() => callback());
            Label(rect, "Label", text, 0, 0, w - 8, h - 4, size,
                accent ? new Color(0.14f, 0.09f, 0.03f, 1f) : TextColor, TextAnchor.MiddleCenter);
            return button;
        }

        /// <summary>
        /// Builds a single-line input field with a placeholder; it serves both the catalog search
        /// box and, after changes by BuildTarget, the target quantity field.
        /// </summary>
        private InputField Search(Transform parent, float x, float y, float w, float h)
        {
            var rect = Rect(parent, "Search", x, y, w, h);
            var image = Paint(rect, Card, true);
            Outline(rect, Border, 1);
            var input = rect.gameObject.AddComponent<InputField>();
            input.targetGraphic = image;
            input.characterLimit = 64;
            var text = Label(rect, "Text", "", 0, 0, w - 18, h - 4, 13, TextColor, TextAnchor.MiddleLeft);
            // Long queries run past the edge on one line instead of wrapping.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            input.textComponent = text;
            var hint = Label(rect, "Placeholder", "Поиск по названию или ID…", 0, 0, w - 18, h - 4,
                12, Muted, TextAnchor.MiddleLeft);
            input.placeholder = hint; input.lineType = InputField.LineType.SingleLine;
            return input;
        }

        /// <summary>
        /// Builds a vertical-only, clamped scroll view: the viewport is 4 units smaller and masked
        /// without drawing its own white fill. The content is anchored across the top with a top
        /// pivot, so raising sizeDelta.y lengthens it downward and anchoredPosition.y grows as the
        /// list scrolls down, which is the value UpdateVisibleTargets reads.
        /// </summary>
        private static ScrollRect Scroll(Transform parent, string name, float x, float y,
            float width, float height, out RectTransform content, Vector2 cell, int columns)
        {
            var outer = Rect(parent, name, x, y, width, height);
            Paint(outer, new Color(0.035f, 0.044f, 0.054f, 1f), true);
            Outline(outer, Border, 1);
            var scroll = outer.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            var viewport = Rect(outer, "Viewport", 0, 0, width - 4, height - 4);
            Paint(viewport, Color.white, true);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            content = Rect(viewport, "Content", 0, 0, width - 4, height);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, height);
            scroll.viewport = viewport; scroll.content = content;
            // A normalized position of 1 is the top of the list.
            scroll.verticalNormalizedPosition = 1f;
            return scroll;
        }
    }
}
