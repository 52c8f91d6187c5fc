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

        protected static Recipe RecipeOf(string item) => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == item);

        // Each requirement as item:amount:perLevel:recovered.
        protected static string Costs(Recipe recipe) =>
            string.Join(",", recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_amountPerLevel}:{r.m_recover}"));

        protected int Warnings(string text) => log.ToString().Split('\n').Count(l => l.StartsWith("[Warning") && l.Contains(text));

        // A player with the item from ObjectDB in the trinket slot, as the game hands it out.
        protected static Player Wear(string item, bool local = true)
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            if (item != null) player.m_trinketItem = new ItemDrop.ItemData { m_shared = Shared(item), m_dropPrefab = Prefab(item) };
            if (local) Player.m_localPlayer = player;
            return player;
        }

        // The game's values for the player: movement, run and jump stamina modifiers, the stamina
        // regeneration multiplier for 1, and the radius UpdateExplore uncovered with / the radius after.
        protected static string Values(Player player)
        {
            float regen = 1f;
            new SEMan { m_character = player }.ModifyStaminaRegen(ref regen);
            Minimap minimap = new GameObject("_GameMain").AddComponent<Minimap>();
            minimap.UpdateExplore(0.1f, player);
            return FormattableString.Invariant($"{player.GetEquipmentMovementModifier():0.00} {player.GetEquipmentRunStaminaModifier():0.00} {player.GetEquipmentJumpStaminaModifier():0.00} {regen:0.00} {minimap.m_exploredRadius:0}/{minimap.m_exploreRadius:0}");
        }
    }
}
