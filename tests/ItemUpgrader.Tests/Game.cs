using System;
using System.IO;
using System.Linq;
using BepInEx;
using Quavidex.ItemUpgrader;
using Quavidex.ItemUpgrader.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemUpgrader.Tests
{
    /// <summary>
    /// Joins the plugin as the example host does: a temporary game folder as the loader's root, the example's
    /// world, the plugin on a GameObject, frames and keys through the engine stand-in. Disposing destroys every
    /// object and the folder.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        public const string RewardKey = Plugin.Guid + ".pendingReward.v1";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "upgrader-" + Guid.NewGuid().ToString("N"));
        private GameObject loader;

        public Game(bool withPlugin = true)
        {
            Directory.CreateDirectory(Folder);
            Paths.GameRootPath = Folder;
            World = World.Build();
            if (withPlugin) Start();
        }

        public World World { get; private set; }
        public Plugin Plugin { get; private set; }
        public Player Player { get { return World.Player; } }
        public string Values { get { return Path.Combine(Paths.ConfigPath, "ItemUpgrader", "ItemValues.json"); } }
        public Transform Panel { get { return GameObject.Find("Quavidex_ItemUpgrader").transform.Find("Panel"); } }

        public void Start()
        {
            loader = new GameObject("BepInEx_Manager");
            Plugin = loader.AddComponent<Plugin>();
            Frames(10);
        }

        public void Restart()
        {
            UnityEngine.Object.Destroy(loader);
            Start();
        }

        /// <summary>One frame without a local player, then the given one (the same by default).</summary>
        public void Relog(Player next = null)
        {
            Player.m_localPlayer = null;
            Frames(1);
            Player.m_localPlayer = next ?? Player;
            Frames(10);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Step();
        }

        public void Key(KeyCode key)
        {
            Engine.Press(key);
            Engine.Step();
        }

        public Transform Find(params string[] path)
        {
            return path.Aggregate(Panel, (node, name) => node.Find(name));
        }

        public string Text(params string[] path) { return Find(path).GetComponent<Text>().text; }
        public void Click(params string[] path) { Find(path).GetComponent<Button>().OnPointerClick(null); }

        /// <summary>The active card of the inventory ("InventoryCell") or the catalogue ("TargetCell") showing the item.</summary>
        public Button Card(string cell, string id)
        {
            return Panel.GetComponentsInChildren<Button>().FirstOrDefault(b => b.gameObject.name == cell &&
                b.transform.Find("Icon").GetComponent<Image>().sprite.name == id);
        }

        public void Type(InputField field, string text)
        {
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
        }

        public void Dispose()
        {
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
            Chat.instance = null;
            Directory.Delete(Folder, true);
        }
    }
}
