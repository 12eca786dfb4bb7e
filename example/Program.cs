/*
 * Runs the example world as a line-driven console session. It builds the world, loads the saved
 * character data, attaches the plugin to a loader object, and then reads one command per input
 * line. Each command it accepts is followed by the number of engine frames it returns. Commands
 * that use a number address the window's controls by their position in a hierarchy walk, and
 * `show` prints that same numbering, so the two must stay in step. The character's custom data is
 * written as JSON on `relog` and on exit, and read back on start and after `relog`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quavidex.ItemUpgrader.Example
{
    /// <summary>
    /// The host: builds the example world in the stand-in game, loads the plugin as the loader does and runs one
    /// frame after each command read from standard input.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed for any line that Run cannot read; `quit` is listed here but handled by the read
        /// loop in Main.
        /// </summary>
        private const string Usage = "usage: key NAME | wait SECONDS | show | click N | hover N | leave N | type N TEXT | scroll N VALUE | relog | quit";
        // The background UpgraderUI gives a selected card.
        private static readonly Color Selected = new Color(0.3f, 0.22f, 0.11f, 1f);
        private static World world;
        private static string savePath;

        public static void Main(string[] args)
        {
            // The first argument, or else the working directory, becomes the game root that holds
            // character.json; it is created so that saving works on a first run.
            Paths.GameRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            Directory.CreateDirectory(Paths.GameRootPath);
            savePath = Path.Combine(Paths.GameRootPath, "character.json");
            world = World.Build();
            world.Player.m_customData = LoadCharacter();
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();
            string line;
            // End of input ends the session the same way `quit` does, so the character is saved
            // either way.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                int frames = Run(line.Trim());
                for (int i = 0; i < frames; i++) Engine.Step();
            }
            // Saving comes before the loader is destroyed, and destroying the loader runs the
            // plugin's OnDestroy.
            SaveCharacter();
            UnityEngine.Object.Destroy(loader);
        }

        /// <summary>Runs one command; returns the frames to run after it (none after one it can't read).</summary>
        private static int Run(string line)
        {
            // At most three parts, so the text for `type` keeps its inner spaces: `type 2 hello
            // world` gives "type", "2" and "hello world".
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length == 0 ? "" : words[0];
            List<Component> controls = Controls();
            int n;
            // Controls are numbered from 1, as show prints them; a non-number or out-of-range
            // index gives null, and the commands that need a control then fall through to the
            // usage line.
            Component control = words.Length > 1 && int.TryParse(words[1], out n) && n >= 1 && n <= controls.Count ? controls[n - 1] : null;
            ItemTip tip = control == null ? null : control.GetComponent<ItemTip>();
            KeyCode key;
            double number;
            // Key names are matched without regard to case. `wait` runs 60 frames per second,
            // rounded with at least one, so `wait 0.5` gives 30 and `wait 0` gives 1. `click`
            // needs a control that takes clicks, and `hover` and `leave` need a card that has an
            // ItemTip.
            if (command == "key" && words.Length == 2 && Enum.TryParse(words[1], true, out key)) Engine.Press(key);
            else if (command == "wait" && words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number >= 0)
                return Math.Max(1, (int)Math.Round(number * 60));
            else if (command == "show" && words.Length == 1) Show(controls);
            else if (command == "click" && words.Length == 2 && control is IPointerClickHandler) ((IPointerClickHandler)control).OnPointerClick(new PointerEventData());
            else if (command == "hover" && words.Length == 2 && tip != null) tip.OnPointerEnter(new PointerEventData());
            else if (command == "leave" && words.Length == 2 && tip != null) tip.OnPointerExit(new PointerEventData());
            else if (command == "type" && control is InputField)
            {
                // The field is focused first; if it stays unfocused it is disabled, and nothing is
                // typed and no frame runs. With no TEXT, the field is cleared.
                var field = (InputField)control;
                field.ActivateInputField();
                if (!field.isFocused) { Console.WriteLine("that field is disabled"); return 0; }
                field.text = words.Length == 3 ? words[2] : "";
                field.DeactivateInputField();
            }
            else if (command == "scroll" && words.Length == 3 && control is ScrollRect && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                ((ScrollRect)control).verticalNormalizedPosition = (float)number;
            else if (command == "relog" && words.Length == 1)
            {
                // Saves, runs one frame with no local player so that per-frame code sees the
                // player gone, then reloads the character from the file before restoring the
                // player.
                SaveCharacter();
                Player.m_localPlayer = null;
                Engine.Step();
                world.Player.m_customData = LoadCharacter();
                Player.m_localPlayer = world.Player;
            }
            else { Console.WriteLine(Usage); return 0; }
            // Every command that was carried out is followed by exactly one frame, except `wait`.
            return 1;
        }

        /// <summary>The window's active buttons, input fields, scroll views, cards and texts, in the order show numbers them.</summary>
        private static List<Component> Controls()
        {
            var found = new List<Component>();
            // The lookup finds only an active object, so the list is empty while the window is
            // closed or inactive.
            GameObject window = GameObject.Find("Quavidex_ItemUpgrader");
            if (window != null) Collect(window.transform, found);
            return found;
        }

        private static void Collect(Transform node, List<Component> found)
        {
            // Inactive objects and their whole subtree are left out of the numbering.
            if (!node.gameObject.activeSelf) return;
            Component control = (Component)node.GetComponent<Button>() ?? node.GetComponent<InputField>();
            // A button or field counts as one control, and its children are not walked, so the
            // texts inside a card get no numbers of their own.
            if (control != null) { found.Add(control); return; }
            var scroll = node.GetComponent<ScrollRect>();
            var text = node.GetComponent<Text>();
            // A scroll view is numbered but its children are still walked; a text is numbered only
            // if it is not empty.
            if (scroll != null) found.Add(scroll);
            else if (text != null && text.text.Length > 0) found.Add(text);
            for (int i = 0; i < node.childCount; i++) Collect(node.GetChild(i), found);
        }

        private static void Show(List<Component> controls)
        {
            Player player = Player.m_localPlayer;
            Console.WriteLine("window " + (Plugin.IsOpen ? "open" : "closed") + " · cursor " + (Cursor.lockState == CursorLockMode.None && Cursor.visible ? "free" : "locked") +
                " · game input " + (player != null && player.TakeInput() ? "yes" : "no") + " · pause menu " + (Menu.IsVisible() ? "shown" : "hidden") +
                " · inventory " + (InventoryGui.IsVisible() ? "shown" : "hidden"));
            Console.WriteLine("message: " + (player == null ? "" : player.LastCenterMessage));
            for (int i = 0; i < controls.Count; i++) Console.WriteLine((i + 1) + " " + Describe(controls[i]));
            GameObject window = GameObject.Find("Quavidex_ItemUpgrader");
            if (window != null)
            {
                // The needle's z angle is negated and brought into 0–360 before printing: z = 30
                // prints 330°, and z = -90 prints 90°.
                float z = window.transform.Find("Panel").Find("Wheel").Find("Needle").localRotation.eulerAngles.z;
                Console.WriteLine("needle " + ((-z % 360 + 360) % 360).ToString("0.##", CultureInfo.InvariantCulture) + "°");
            }
            if (player == null) return;
            Console.WriteLine("inventory:");
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                Console.WriteLine("  " + item.m_dropPrefab.name + " ×" + item.m_stack + " quality " + item.m_quality + " durability " +
                    item.m_durability.ToString("0.##", CultureInfo.InvariantCulture) + (item.m_equipped ? " equipped" : ""));
        }

        private static string Describe(Component control)
        {
            var button = control as Button;
            var field = control as InputField;
            var scroll = control as ScrollRect;
            if (field != null)
                return "field \"" + field.text + "\"" + (field.text.Length == 0 ? " (" + ((Text)field.placeholder).text + ")" : "") + (field.interactable ? "" : " [disabled]");
            if (scroll != null) return "scroll " + scroll.verticalNormalizedPosition.ToString("0.##", CultureInfo.InvariantCulture);
            if (button == null) return "text \"" + ((Text)control).text + "\"";
            // A button's label is its non-empty child texts, in hierarchy order, joined with
            // spaces.
            string texts = string.Join(" ", button.GetComponentsInChildren<Text>().Where(t => t.text.Length > 0).Select(t => t.text));
            string marks = (button.interactable ? "" : " [disabled]") + (button.targetGraphic.color.Equals(Selected) ? " [selected]" : "");
            // A button that has an ItemTip is shown as a card, with its icon's sprite name in
            // square brackets.
            if (button.GetComponent<ItemTip>() == null) return "button \"" + texts + "\"" + marks;
            Image icon = button.transform.Find("Icon").GetComponent<Image>();
            return "card [" + (icon.sprite == null ? "" : icon.sprite.name) + "] " + texts + marks;
        }

        private static Dictionary<string, string> LoadCharacter()
        {
            // A missing file, or a file whose whole content is the JSON `null`, gives an empty
            // dictionary.
            return File.Exists(savePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(savePath)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        private static void SaveCharacter()
        {
            File.WriteAllText(savePath, JsonConvert.SerializeObject(world.Player.m_customData, Formatting.Indented));
        }
    }
}
