using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TjalfesMarrow
{
    // Tjalfes marrow - a trinket (amulet) made from the blood-and-gold ring of
    // the game. It replaces the ring's effect with its own. By default it gives
    // +10% movement speed, +50% discovery radius, +10% stamina regeneration,
    // 40% less stamina for running and 10% less stamina for jumping. All of it
    // can be set in the config file, and a change is used at once.
    //
    // Its model and icon are the ring's, made greyer and lighter. By default the
    // amulet is crafted at a workbench from 3 pearls, 3 leather scraps and 5
    // bones. All of this can be set, and the amulet can also be made without a
    // crafting station.
    //
    // The settings are admin-only, so the settings of the server are used when
    // they are synchronized.
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "TjalfesMarrow";
        public const string ModName = "TjalfesMarrow";
        public const string ModVersion = "0.10.2";

        internal static ManualLogSource Log;

        internal static ConfigEntry<float> SpeedBonus;
        internal static ConfigEntry<float> ExploreBonus;
        internal static ConfigEntry<float> StaminaRegenBonus;
        internal static ConfigEntry<float> RunSaving;
        internal static ConfigEntry<float> JumpSaving;
        internal static ConfigEntry<bool> Craftable;
        internal static ConfigEntry<string> Station;
        internal static ConfigEntry<string> Ingredients;
        internal static ConfigEntry<int> StationLevel;
        internal static ConfigEntry<float> LookGrey;
        internal static ConfigEntry<float> LookLight;

        private Harmony harmony;
        private CustomItem item;
        private SE_Stats effect;
        private Recipe recipe;
        private Sprite[] originalIcons;
        internal const string ItemId = "TjalfesMarrow";
        private const string BaseItem = "TrinketBloodGoldHealth";

        private void Awake()
        {
            Log = Logger;

            SpeedBonus = Bind("1 - Effects", "Speed bonus (%)", 10f,
                "How much faster the one who wears the amulet walks, jogs and " +
                "runs, in percent. Default 10. A change is used at once.");
            ExploreBonus = Bind("1 - Effects", "Discovery radius increase (%)", 50f,
                "How much bigger the area is that is uncovered on the map " +
                "around the one who wears the amulet, in percent. Default 50.");
            StaminaRegenBonus = Bind("1 - Effects", "Stamina regeneration bonus (%)", 10f,
                "How much faster the stamina of the one who wears the amulet " +
                "comes back, in percent. Default 10.");
            RunSaving = Bind("1 - Effects", "Run stamina saving (%)", 40f,
                "How much less stamina the one who wears the amulet uses for " +
                "running, in percent. Default 40.");
            JumpSaving = Bind("1 - Effects", "Jump stamina use reduction (%)", 10f,
                "How much less stamina the one who wears the amulet uses for " +
                "jumping, in percent. Default 10.");

            Craftable = Bind("2 - Crafting", "Craftable", true,
                "Whether the amulet can be crafted. Default true.");
            Station = Bind("2 - Crafting", "Crafting station", "Workbench",
                "Where the amulet is crafted. A name such as Workbench, " +
                "Forge, Cauldron, Stonecutter, ArtisanTable, BlackForge, " +
                "MageTable, or the prefab name of any crafting station (for " +
                "example piece_workbench). Empty or None: no station is " +
                "needed. Default Workbench.");
            StationLevel = Bind("2 - Crafting", "Station level", 1,
                "The level that the crafting station needs to have. " +
                "Default 1.");
            Ingredients = Bind("2 - Crafting", "Ingredients", "Pearl:3,LeatherScraps:3,BoneFragments:5",
                "What the amulet costs: ItemPrefab:amount, comma separated. An optional third number is " +
                "the extra amount per upgrade level (ItemPrefab:amount:perLevel). " +
                "Default Pearl:3,LeatherScraps:3,BoneFragments:5 (3 pearls, 3 leather scraps and 5 bones).");

            LookGrey = Bind("3 - Look", "Grey amount (%)", 85f,
                "How much of the original gold colour is turned into grey, " +
                "0 to 100. 0 = the colours of the original trinket, 100 = " +
                "completely grey. Default 85. A change is used at once.");
            LookLight = Bind("3 - Look", "Lightness (%)", 125f,
                "How light the amulet is, in percent. 100 = as the original, " +
                "above 100 = lighter and whiter. Default 125. A change is used at " +
                "once.");

            // Every local change of a setting goes through ApplyAll at once; the bonuses
            // themselves are read on each call of the patched methods.
            Config.SettingChanged += (sender, args) => ApplyAll();
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo($"The settings of the server were received: speed +{SpeedBonus.Value}%, " +
                            $"discovery radius +{ExploreBonus.Value}%, " +
                            $"stamina regeneration +{StaminaRegenBonus.Value}%, " +
                            $"run -{RunSaving.Value}%, jump -{JumpSaving.Value}%, " +
                            $"grey {LookGrey.Value}%, lightness {LookLight.Value}%, ingredients {Ingredients.Value}");
                ApplyAll();
            };

            PrefabManager.OnVanillaPrefabsAvailable += AddAmulet;
            // ApplyAll is hooked to both events because the recipe needs ObjectDB and ZNetScene,
            // which may be ready at different times.
            ItemManager.OnItemsRegistered += ApplyAll;
            PrefabManager.OnPrefabsRegistered += ApplyAll;

            harmony = new Harmony(ModGuid);
            InstallExplore(harmony);
            InstallSpeed(harmony);
            InstallStamina(harmony);
            InstallStaminaUse(harmony);
            Log.LogInfo($"{ModName} {ModVersion} (beta) loaded (speed +{SpeedBonus.Value}%, discovery radius " +
                        $"+{ExploreBonus.Value}%, stamina regeneration +{StaminaRegenBonus.Value}%, run -{RunSaving.Value}%, " +
                        $"jump -{JumpSaving.Value}%)");
        }

        private void OnDestroy()
        {
            if (harmony != null)
            {
                // Removes only the patches made with this mod's Harmony id.
                harmony.UnpatchSelf();
            }
        }

        // A config entry that is visible on the server, but that only an admin
        // of the server can change.
        private ConfigEntry<T> Bind<T>(string section, string key, T def, string desc)
        {
            // The description holds the admin-only flag, which is what lets the server's values
            // replace those of a client.
            return Config.Bind(section, key, def,
                new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void AddAmulet()
        {
            // It unsubscribes at once, so the amulet is only added once even if the event is
            // raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddAmulet;
            try
            {
                effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = "SE_TjalfesMarrow";
                effect.m_name = "Tjalfes Marrow";
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

                var cardConfig = new ItemConfig
                {
                    Name = "Tjalfes Marrow",
                    Description = "An amulet of old marrow and pearl. " +
                                  "It makes the one who wears it swifter, " +
                                  "and shows more of the world around them."
                };
                // The amulet is cloned from the ring, so its model, icons and ring effects come
                // along and are replaced below.
                item = new CustomItem(ItemId, BaseItem, cardConfig);

                // The effect is the one we made above, the set bonus is off.
                var shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_equipStatusEffect = effect;
                // The set bonus of the ring is removed so that only the amulet's own effect
                // applies.
                shared.m_setStatusEffect = null;
                shared.m_setName = "";
                shared.m_setSize = 0;
                ClearAdrenaline(shared);
                RememberOriginals();
                ItemManager.Instance.AddItem(item);

                // The recipe starts without ingredients; the costs from the
                // settings are filled in later.
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_TjalfesMarrow";
                recipe.m_item = item.ItemDrop;
                recipe.m_amount = 1;
                // The recipe is registered with no costs, because the item prefabs needed for the
                // costs are only looked up in ApplyRecipe.
                recipe.m_resources = new Piece.Requirement[0];
                ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false));
                Log.LogInfo("Added the amulet TjalfesMarrow");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not add the amulet: " + e.Message);
            }
        }

        // --- the look of the amulet ------------------------------------------

        // The material of the amulet as it is in the game, and the icons, so
        // that the change is always made from the original, and a change of the
        // settings does not stack.
        private readonly Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();
        private readonly List<UnityEngine.Object> madeForLook = new List<UnityEngine.Object>();
        /// <summary>
        /// -1 can never equal a clamped value, so the first ApplyLook always runs.
        /// </summary>
        private float lookGrey = -1f;
        private float lookLight = -1f;

        private void RememberOriginals()
        {
            // A server without graphics has no use for the look, so nothing is remembered and
            // ApplyLook then does nothing.
            if (Application.isBatchMode)
            {
                return;
            }
            foreach (var renderer in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // The shared materials before any change are kept, so every rebuild starts from
                // the game's colours.
                originalMaterials[renderer] = renderer.sharedMaterials;
            }
            originalIcons = item.ItemDrop.m_itemData.m_shared.m_icons;
        }

        // Makes the model of the amulet and its icon less gold and lighter, by
        // copying their texture and material (the game's ones are never
        // touched) and the icon sprite.
        private void ApplyLook()
        {
            if (Application.isBatchMode || item == null || originalMaterials.Count == 0)
            {
                return;
            }
            // Grey is clamped to 0..1 and lightness has no upper limit. Example: the defaults 85
            // and 125 give 0.85 and 1.25.
            float grey = Mathf.Clamp01(LookGrey.Value / 100f);
            float light = Mathf.Max(0f, LookLight.Value / 100f);
            // The look is only rebuilt when the clamped values really change, because ApplyAll
            // also runs on every unrelated setting change and on each synchronization.
            if (Mathf.Approximately(grey, lookGrey) && Mathf.Approximately(light, lookLight))
            {
                return;
            }
            lookGrey = grey;
            lookLight = light;

            try
            {
                // The textures, materials and sprites of the last rebuild are destroyed first, so
                // that repeated changes of the look do not leak objects.
                foreach (var made in madeForLook)
                {
                    if (made != null)
                    {
                        UnityEngine.Object.Destroy(made);
                    }
                }
                madeForLook.Clear();

                // The model: a new texture and a new material for each material
                // of the game, so that the amulets of this mod stand out.
                var textures = new Dictionary<Texture, Texture2D>();
                foreach (var entry in originalMaterials)
                {
                    if (entry.Key == null)
                    {
                        continue;
                    }
                    var materials = new Material[entry.Value.Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (entry.Value[i] == null)
                        {
                            continue;
                        }
                        var material = new Material(entry.Value[i]);
                        madeForLook.Add(material);

                        if (material.HasProperty("_MainTex") && material.mainTexture != null)
                        {
                            var source = material.mainTexture;
                            Texture2D made;
                            if (!textures.TryGetValue(source, out made))
                            {
                                made = ReadableCopy(source);
                                if (made != null)
                                {
                                    var pixels = made.GetPixels();
                                    for (int p = 0; p < pixels.Length; p++)
                                    {
                                        pixels[p] = Tint(pixels[p], grey, light);
                                    }
                                    made.SetPixels(pixels);
                                    made.Apply();
                                    madeForLook.Add(made);
                                }
                                // A failed copy is stored as null too, so the same texture is not
                                // tried again in this rebuild.
                                textures[source] = made;
                            }
                            if (made != null)
                            {
                                material.mainTexture = made;
                            }
                        }
                        if (material.HasProperty("_Color"))
                        {
                            material.color = Tint(material.color, grey, light);
                        }
                        if (material.HasProperty("_EmissionColor"))
                        {
                            // The emission colour is only made grey, not lighter, so the glow is
                            // not made stronger.
                            material.SetColor("_EmissionColor", Tint(material.GetColor("_EmissionColor"), grey, 1f));
                        }
                        materials[i] = material;
                    }
                    // The renderers of the item prefab get the copies, and the materials of the
                    // game stay in originalMaterials untouched.
                    entry.Key.sharedMaterials = materials;
                }

                // The icons: a copy of each icon sprite that is less gold.
                var shared = item.ItemDrop.m_itemData.m_shared;
                if (originalIcons != null)
                {
                    var icons = new Sprite[originalIcons.Length];
                    for (int i = 0; i < icons.Length; i++)
                    {
                        var sprite = originalIcons[i];
                        // The original sprite stays in place when it cannot be copied, so the icon
                        // list keeps its length and order.
                        icons[i] = sprite;
                        if (sprite == null || sprite.texture == null)
                        {
                            continue;
                        }
                        var readable = ReadableCopy(sprite.texture);
                        if (readable == null)
                        {
                            continue;
                        }
                        var rect = sprite.textureRect;
                        // Only the rect of this sprite is read, because the texture can be an
                        // atlas that holds other icons.
                        var icon = readable.GetPixels((int)rect.x, (int)rect.y,
                                                      (int)rect.width, (int)rect.height);
                        // The full readable copy is only needed to read the rect, so it is
                        // destroyed at once.
                        UnityEngine.Object.Destroy(readable);
                        for (int p = 0; p < icon.Length; p++)
                        {
                            icon[p] = Tint(icon[p], grey, light);
                        }
                        var texture = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                        texture.SetPixels(icon);
                        texture.Apply();
                        var made = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                                                 new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
                        madeForLook.Add(texture);
                        madeForLook.Add(made);
                        icons[i] = made;
                    }
                    shared.m_icons = icons;
                }
                Log.LogInfo($"Tjalfes Marrow: the model and the icon were made greyer and lighter (grey {LookGrey.Value}%, lightness {LookLight.Value}%)");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not change the look of the amulet (it keeps the original colours): " + e.Message);
            }
        }

        // Mixes a colour towards its grey (brightness of the colour, so white
        // and black stay), then makes it lighter by multiplying it.
        private static Color Tint(Color color, float grey, float light)
        {
            // Brightness with the weights 0.299, 0.587 and 0.114. Example: pure gold (1, 0.84, 0)
            // gives about 0.79, and with grey 0.85 and lightness 1.25 the red channel becomes (1 +
            // (0.79 - 1) * 0.85) * 1.25, about 1.03, clamped to 1.
            float gray = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
            var tinted = Color.Lerp(color, new Color(gray, gray, gray, color.a), grey);
            // Each channel is clamped after the multiply, so a lightness above 100% turns bright
            // parts white, and alpha is always kept.
            return new Color(Mathf.Clamp01(tinted.r * light), Mathf.Clamp01(tinted.g * light),
                             Mathf.Clamp01(tinted.b * light), color.a);
        }

        // A copy of a texture that can be changed, whatever it is like on the
        // graphics card (a sprite atlas is not readable).
        private static Texture2D ReadableCopy(Texture source)
        {
            // Returns null for an empty texture, and every caller then keeps the original.
            if (source == null || source.width <= 0 || source.height <= 0)
            {
                return null;
            }
            // Blit onto a temporary render texture lets pixels be read even from a texture that is
            // not readable on the CPU.
            var temp = RenderTexture.GetTemporary(source.width, source.height, 0,
                                                  RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                var readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                readable.Apply();
                return readable;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        // The adrenaline of the amulet (the meter, the burst effect and the
        // perfect block adrenaline) is taken away.
        private static void ClearAdrenaline(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_maxAdrenaline = 0f;
            shared.m_fullAdrenalineSE = null;
            shared.m_perfectBlockAdrenaline = 0f;
            Log.LogInfo("The adrenaline of the amulet was cleared (meter, burst effect, perfect block)");
        }

        /// <summary>
        /// Runs on every setting change, on sync and after items and prefabs are registered, and
        /// does nothing until AddAmulet has made the item and the effect.
        /// </summary>
        private void ApplyAll()
        {
            if (item == null || effect == null)
            {
                return;
            }
            try
            {
                // What the amulet does for the players, from this moment.
                ApplyLook();
                effect.m_tooltip = "Movement speed " + Signed(SpeedBonus.Value) + "%\n" +
                                   "Discovery radius " + Signed(ExploreBonus.Value) + "%\n" +
                                   "Stamina regeneration " + Signed(StaminaRegenBonus.Value) + "%\n" +
                                   "Run stamina use " + Signed(-RunSaving.Value) + "%\n" +
                                   "Jump stamina use " + Signed(-JumpSaving.Value) + "%";
                // And what it costs to make it.
                ApplyRecipe();
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not apply the settings of the amulet: " + e.Message);
            }
        }

        // Logs what really changes, once per thing, so that the log shows that
        // the amulet is actually in use.
        private static readonly HashSet<string> shown = new HashSet<string>();

        private static void ShowOnce(string effect, string detail)
        {
            // Each kind of effect is logged only the first time it is applied, since the patched
            // methods run every frame.
            if (shown.Add(effect))
            {
                Log.LogInfo($"In effect: {effect} ({detail})");
            }
        }

        private static string Signed(float value)
        {
            // One decimal at most, with a plus sign for zero and above. Example: 10 gives "+10",
            // -40 gives "-40".
            return (value >= 0 ? "+" : "") + value.ToString("0.#");
        }

        private void ApplyRecipe()
        {
            // Needs ObjectDB and ZNetScene to look up items and stations, so it waits until both
            // exist.
            if (recipe == null || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            recipe.m_enabled = Craftable.Value;
            recipe.m_craftingStation = FindStation(Station.Value);
            // A level below 1 is read as 1.
            recipe.m_minStationLevel = Mathf.Max(1, StationLevel.Value);

            var costs = new List<Piece.Requirement>();
            // Entries are split on commas, empty entries dropped. An item that cannot be found is
            // skipped, so a fully wrong list leaves the recipe free.
            foreach (var entry in (Ingredients.Value ?? "").Split(new[] { ',' },
                                                                  StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first three parts are used; anything after a third colon is ignored.
                var parts = entry.Trim().Split(':');
                var prefab = FindItem(parts[0].Trim());
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                // A missing or unparsable amount counts as 1 and anything below 1 as 1. A missing
                // or unparsable per-level amount counts as 0, and negatives as 0. Example:
                // "Pearl:3:2" costs 3 plus 2 per upgrade level.
                int amount = parts.Length > 1 && int.TryParse(parts[1], out var a) ? Mathf.Max(1, a) : 1;
                int perLevel = parts.Length > 2 && int.TryParse(parts[2], out var p) ? Mathf.Max(0, p) : 0;
                costs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount,
                                                  m_amountPerLevel = perLevel, m_recover = true });
            }
            recipe.m_resources = costs.ToArray();
        }

        // When there is no item called Pearl, AmberPearl is used for it.
        private static GameObject FindItem(string name)
        {
            // The exact lookup is tried first; the loop then matches names without regard to case.
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }
            foreach (var item in ObjectDB.instance.m_items)
            {
                if (item != null && item.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            if (name.Equals("Pearl", StringComparison.OrdinalIgnoreCase))
            {
                prefab = ObjectDB.instance.GetItemPrefab("AmberPearl");
                if (prefab != null)
                {
                    // told makes each missing or swapped name log only once, since the recipe is
                    // rebuilt on every change.
                    if (told.Add(name))
                    {
                        Log.LogInfo("Tjalfes Marrow: there is no item called 'Pearl' in this game, so 'AmberPearl' (the Amber Pearl) is used");
                    }
                    return prefab;
                }
            }
            if (told.Add(name))
            {
                var similar = ObjectDB.instance.m_items
                    .Where(i => i != null && i.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(i => i.name).Take(12).ToArray();
                Log.LogWarning($"Tjalfes Marrow: no item called '{name}' (ingredients). " +
                               "Similar names: " + (similar.Length == 0 ? "none" : string.Join(", ", similar)));
            }
            return null;
        }

        private static readonly HashSet<string> told = new HashSet<string>();

        private static CraftingStation FindStation(string name)
        {
            // Empty, null or None means no station is needed.
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Workbench", "piece_workbench" },
                { "Forge", "forge" },
                { "Cauldron", "piece_cauldron" },
                { "Stonecutter", "piece_stonecutter" },
                { "ArtisanTable", "piece_artisanstation" },
                { "Artisan", "piece_artisanstation" },
                { "BlackForge", "blackforge" },
                { "MageTable", "piece_magetable" }
            };
            // Short names are mapped to prefab names, without regard to case; any other name is
            // used as a prefab name as it is.
            var prefabName = names.TryGetValue(name, out var mapped) ? mapped : name;
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            // An unknown station leaves the recipe with no station instead of failing.
            if (station == null)
            {
                Log.LogWarning($"Tjalfes Marrow: no crafting station called '{name}' ({prefabName}): " +
                               "the amulet needs no station");
            }
            return station;
        }

        // --- the exploration area around the one who wears the amulet --------
        // Minimap.UpdateExplore uncovers the map around the player within
        // m_exploreRadius. It is raised by the bonus only while the amulet is
        // in the trinket slot.
        private static void InstallExplore(Harmony harmony)
        {
            try
            {
                var original = AccessTools.Method(typeof(Minimap), "UpdateExplore");
                if (original == null)
                {
                    Log.LogWarning("Minimap.UpdateExplore not found: the amulet does not change the discovery radius");
                    return;
                }
                harmony.Patch(original,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeExplore)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterExplore)));
                Log.LogInfo("Discovery radius: set up");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not set up the discovery radius: " + e.Message);
            }
        }

        /// <summary>
        /// The game's radius is kept in __state before anything changes, and AfterExplore writes it
        /// back, so the raised value only lasts for this one call and never stacks from frame to
        /// frame.
        /// </summary>
        private static void BeforeExplore(Minimap __instance, out float __state)
        {
            __state = __instance.m_exploreRadius;
            var player = Player.m_localPlayer;
            if (player == null || !Wearing(player))
            {
                return;
            }
            // The bonus is floored at -90% so the radius can shrink to a tenth but never reach
            // zero or turn negative. Example: radius 100 m with the default 50 gives 100 * 1.5 =
            // 150 m.
            float raised = __state * (1f + Mathf.Max(-90f, ExploreBonus.Value) / 100f);
            ShowOnce("discovery radius", __state.ToString("0") + " m -> " + raised.ToString("0") + " m");
            __instance.m_exploreRadius = raised;
        }

        /// <summary>
        /// Restores the radius saved in the prefix, whether or not the prefix raised it, so the
        /// field always ends up at the game's own value.
        /// </summary>
        private static void AfterExplore(Minimap __instance, float __state)
        {
            __instance.m_exploreRadius = __state;
        }

        // --- movement speed --------------------------------------------------
        // Player.GetEquipmentMovementModifier is the movement modifier of the
        // equipment. The bonus is added to it while the amulet is in the
        // trinket slot.
        private static void InstallSpeed(Harmony harmony)
        {
            try
            {
                var original = AccessTools.Method(typeof(Player), "GetEquipmentMovementModifier");
                if (original == null)
                {
                    Log.LogWarning("Player.GetEquipmentMovementModifier not found: the amulet does not change the movement speed");
                    return;
                }
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(Plugin), nameof(Faster)));
                Log.LogInfo("Movement speed: set up");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not set up the movement speed: " + e.Message);
            }
        }

        private static void Faster(Player __instance, ref float __result)
        {
            // Only the local player is changed, because the settings and the trinket slot are
            // checked on this client only.
            if (__instance == null || __instance != Player.m_localPlayer || !Wearing(__instance))
            {
                return;
            }
            // The bonus is added to the modifier, not multiplied. Example: a modifier of -0.05
            // from armour plus the default 10 gives 0.05. Values below -90 count as -90.
            __result += Mathf.Max(-90f, SpeedBonus.Value) / 100f;
            ShowOnce("movement speed", "equipment modifier now " + __result.ToString("0.00"));
        }

        // --- stamina regeneration --------------------------------------------
        // SEMan.ModifyStaminaRegen gives the multiplier of the stamina
        // regeneration. It is made higher while the amulet is in the trinket
        // slot.
        private static void InstallStamina(Harmony harmony)
        {
            try
            {
                var original = AccessTools.Method(typeof(SEMan), "ModifyStaminaRegen");
                if (original != null)
                {
                    harmony.Patch(original,
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(FasterStamina)));
                    Log.LogInfo("Stamina regeneration: set up");
                }
                else
                {
                    Log.LogWarning("SEMan.ModifyStaminaRegen not found: the amulet does not change the stamina regeneration");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not set up the stamina regeneration: " + e.Message);
            }
        }

        private static void FasterStamina(SEMan __instance, ref float staminaMultiplier)
        {
            var player = Player.m_localPlayer;
            // SEMan is shared by every character, so the multiplier is raised only when this SEMan
            // belongs to the local player.
            if (player == null || __instance == null || __instance.m_character != player || !Wearing(player))
            {
                return;
            }
            // Example: a multiplier of 1.0 with the default 10 becomes 1.1.
            staminaMultiplier += Mathf.Max(-90f, StaminaRegenBonus.Value) / 100f;
            ShowOnce("stamina regeneration", "multiplier now " + staminaMultiplier.ToString("0.00"));
        }

        // --- stamina used for running and jumping ----------------------------
        // Player.GetEquipmentRunStaminaModifier is the modifier for running and
        // Player.GetEquipmentJumpStaminaModifier the one for jumping. The
        // saving is subtracted from each of them while the amulet is in the
        // trinket slot.
        private static void InstallStaminaUse(Harmony harmony)
        {
            try
            {
                var run = AccessTools.Method(typeof(Player), "GetEquipmentRunStaminaModifier");
                if (run != null)
                {
                    harmony.Patch(run,
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(LessRunStamina)));
                    Log.LogInfo("Run stamina use: set up");
                }
                else
                {
                    Log.LogWarning("Player.GetEquipmentRunStaminaModifier not found: the amulet does not lower the stamina use of running");
                }

                var jump = AccessTools.Method(typeof(Player), "GetEquipmentJumpStaminaModifier");
                if (jump != null)
                {
                    harmony.Patch(jump,
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(LessJumpStamina)));
                    Log.LogInfo("Jump stamina use: set up");
                }
                else
                {
                    Log.LogWarning("Player.GetEquipmentJumpStaminaModifier not found: the amulet does not lower the stamina use of jumping");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not set up the stamina use: " + e.Message);
            }
        }

        private static void LessRunStamina(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Wearing(__instance))
            {
                return;
            }
            // The saving is clamped to -100..100, so one amulet moves the modifier by at most 1.
            // Example: a modifier of 0 with the default 40 becomes -0.4.
            __result -= Mathf.Clamp(RunSaving.Value, -100f, 100f) / 100f;
            ShowOnce("run stamina use", "modifier now " + __result.ToString("0.00"));
        }

        private static void LessJumpStamina(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Wearing(__instance))
            {
                return;
            }
            // Same clamp as for running. Example: a modifier of 0 with the default 10 becomes
            // -0.1.
            __result -= Mathf.Clamp(JumpSaving.Value, -100f, 100f) / 100f;
            ShowOnce("jump stamina use", "modifier now " + __result.ToString("0.00"));
        }

        // The trinket slot of this player is the amulet, and not one of the
        // other trinkets.
        private static bool Wearing(Player player)
        {
            var equipped = player != null ? player.m_trinketItem : null;
            // The amulet is recognized by the name of its drop prefab, which has to stay equal to
            // ItemId.
            bool amulet = equipped != null && equipped.m_dropPrefab != null &&
                          equipped.m_dropPrefab.name == "TjalfesMarrow";
            if (player == Player.m_localPlayer)
            {
                // The slot is logged once per different content, so changing trinkets shows each
                // one in the log once and a per-frame call does not flood it.
                if (shown.Add("trinket slot: " + (equipped != null && equipped.m_dropPrefab != null
                                                      ? equipped.m_dropPrefab.name : "empty")))
                {
                    Log.LogInfo("Trinket slot of the local player: " +
                                (equipped != null && equipped.m_dropPrefab != null ? equipped.m_dropPrefab.name : "empty") +
                                (amulet ? " (the amulet)" : ""));
                }
            }
            return amulet;
        }
    }
}
