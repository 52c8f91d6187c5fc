// Stand-in for Jötunn, the modding library that registers the mod's items, recipes and status effects
// with the game and synchronises admin-only settings from the server, which can't be had here. Only
// the members that the mod, the start and the tests call, and two calls for the host: Main.RegisterAll
// (Jötunn's part once the game's ZNetScene and ObjectDB are awake) and
// SynchronizationManager.ReceiveServerValues (a server's settings arriving at a client).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // Hands what the mods added since the last call to the game, raising the events on the way.
        public static void RegisterAll()
        {
            PrefabManager.OnVanillaPrefabsAvailable?.Invoke();
            ItemManager manager = ItemManager.Instance;
            ObjectDB.instance.m_StatusEffects.AddRange(manager.statusEffects.Select(s => s.StatusEffect));
            ObjectDB.instance.m_items.AddRange(manager.items.Select(i => i.ItemPrefab));
            ObjectDB.instance.m_recipes.AddRange(manager.recipes.Select(r => r.Recipe));
            ItemManager.OnItemsRegistered?.Invoke();
            ZNetScene.instance.m_prefabs.AddRange(manager.items.Select(i => i.ItemPrefab));
            manager.statusEffects.Clear();
            manager.items.Clear();
            manager.recipes.Clear();
            PrefabManager.OnPrefabsRegistered?.Invoke();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        internal void Apply(ItemDrop itemDrop)
        {
            if (Name != null) itemDrop.m_itemData.m_shared.m_name = Name;
            if (Description != null) itemDrop.m_itemData.m_shared.m_description = Description;
        }
    }

    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // A clone of the base prefab, named name, with the config applied.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig.Apply(ItemDrop);
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static Action OnVanillaPrefabsAvailable;

        public static Action OnPrefabsRegistered;

        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab : ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }
    }

    public class ItemManager
    {
        internal readonly List<CustomItem> items = new List<CustomItem>();
        internal readonly List<CustomRecipe> recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> statusEffects = new List<CustomStatusEffect>();

        public static ItemManager Instance { get; } = new ItemManager();

        public static Action OnItemsRegistered;

        public bool AddItem(CustomItem customItem)
        {
            items.Add(customItem);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            recipes.Add(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            statusEffects.Add(customStatusEffect);
            return true;
        }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler OnConfigurationSynchronized;

        // Sets the admin-only entries of config to the server's values (by section and key), leaves the others.
        public static void ReceiveServerValues(ConfigFile config, IDictionary<(string section, string key), string> values)
        {
            foreach (ConfigEntryBase entry in config)
            {
                bool adminOnly = entry.Description != null && entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
                if (adminOnly && values.TryGetValue((entry.Section, entry.Key), out string value)) entry.SetSerializedValue(value);
            }
            OnConfigurationSynchronized?.Invoke(null, EventArgs.Empty);
        }
    }
}
