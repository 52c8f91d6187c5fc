using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The plugin's settings, Jötunn's events and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TjalfesMarrow.Tests
{
    // Loads the plugin as the host does, reads what it logs, and destroys it after each test.
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter log = new StringWriter();
        protected Plugin plugin;

        protected PluginTest()
        {
            Console.SetOut(log);
        }

        // The game wakes, BepInEx loads the plugin, then Jötunn registers; changeGame runs before Jötunn.
        protected void Load(Action changeGame = null)
        {
            VanillaPrefabs.Wake();
            plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            changeGame?.Invoke();
            Jotunn.Main.RegisterAll();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(plugin);
            Console.SetOut(console);
        }

        protected static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

        protected static ItemDrop.ItemData.SharedData Shared(string name) => Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    }
}
