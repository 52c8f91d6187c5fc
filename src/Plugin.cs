/*
 * Adds a trinket amulet that, while the local player wears it, raises movement speed, map
 * discovery radius and stamina regeneration and lowers the stamina used by running and jumping.
 * Awake binds the settings, hooks the Jotunn events and installs the Harmony patches. Once the
 * vanilla prefabs exist, AddAmulet builds the status effect, the item and its recipe, and also the
 * mould, the cast and the cast recipe when their base items exist. ApplyAll then pushes the
 * settings into the look, the tooltip and the recipes, and runs again on every config change or
 * server sync. The patches read the config values on each call, so a changed effect value needs no
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
    /// <summary>
    /// The compatibility attribute makes Jotunn require the mod on every side, with versions that
    /// must agree up to the minor number.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under that id.
        /// </summary>
        public const string ModGuid = "TjalfesMarrow";
        public const string ModName = "TjalfesMarrow";
        public const string ModVersion = "0.11.0";

        /// <summary>
        /// ItemId is both the prefab name of the new item and the name Wearing compares the trinket
        /// slot against, so renaming it changes what counts as wearing.
        /// </summary>
        internal const string ItemId = "TjalfesMarrow";
        /// <summary>
        /// The amulet is a clone of this trinket; AddAmulet clears its set bonus and adrenaline so
        /// that only the equip effect remains.
        /// </summary>
        private const string BaseItem = "TrinketBloodGoldHealth";
        /// <summary>
        /// Item prefab names: the mould is used up by the cast recipe, and the cast is what the
        /// Frost Foundry turns into the amulet.
        /// </summary>
        internal const string MouldId = "TjalfesMarrowMould_TM";
        internal const string CastId = "TjalfesMarrowCast_TM";

        /// <summary>
        /// Set first thing in Awake; the static patch methods and helpers all log through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Percent values that the patch methods read on every call; the patches clamp them
        /// (bonuses to at least -90, savings to -100..100) before dividing by 100.
        /// </summary>
        internal static ConfigEntry<float> SpeedBonus, ExploreBonus, StaminaRegenBonus, RunSaving, JumpSaving;
        internal static ConfigEntry<bool> Craftable;
        internal static ConfigEntry<string> Station, Ingredients;
        internal static ConfigEntry<int> StationLevel, CastStationLevel;
        internal static ConfigEntry<bool> MouldNeeded;
        internal static ConfigEntry<string> CastStation, FoundryPrefab;
        internal static ConfigEntry<float> FoundryTime;
        /// <summary>
        /// Percent values for ApplyLook: grey is clamped to 0..100, and lightness is only kept at
        /// or above 0.
        /// </summary>
        internal static ConfigEntry<float> LookGrey, LookLight;

        /// <summary>
        /// Kept so that OnDestroy can remove the patches again.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Filled by AddAmulet; the methods that use these return early while the ones they need
        /// are still null, so nothing is applied before the item exists.
        /// </summary>
        private CustomItem item;
        private SE_Stats effect;
        private Recipe recipe;

        /// <summary>
        /// These stay null when none of their base items exist; ApplyRecipe then does not use the
        /// mould route and crafts the amulet directly.
        /// </summary>
        private CustomItem mould, cast;
        private Recipe castRecipe;
        /// <summary>
        /// The Frost Foundry conversion, kept after AddFoundryConversion so that ApplyRecipe can
        /// update its cook time when the setting changes.
        /// </summary>
        private CookingStation.ItemConversion conversion;

        /// <summary>
        /// The icons and materials as they were before any tinting; every look is computed from
        /// these, not from the current, already tinted state.
        /// </summary>
        private Sprite[] originalIcons;
        private readonly Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Everything ApplyLook created: the materials stay across looks and are reset in place,
        /// while the textures and sprites are destroyed and rebuilt on each new look.
        /// </summary>
        private readonly List<UnityEngine.Object> madeForLook = new List<UnityEngine.Object>();
        /// <summary>
        /// -1 can never equal a clamped grey (0..1) or lightness (at least 0), so the first
        /// ApplyLook call always tints.
        /// </summary>
        private float lookGrey = -1f;
        private float lookLight = -1f;

        /// <summary>
        /// Tried in order; the first name that exists as a prefab becomes the base, so Flint is
        /// used only when the first name is missing.
        /// </summary>
        private static readonly string[] MouldBaseItems = { "MoldSmallParts", "Flint" };
        private static readonly string[] CastBaseItems = { "SmallPartsGoldUncooked", "Flint" };

        /// <summary>
        /// shown holds the keys of the once-only effect notes and trinket slot notes; told holds
        /// the ingredient names that FindItem has already reported.
        /// </summary>
        private static readonly HashSet<string> shown = new HashSet<string>();
        private static readonly HashSet<string> told = new HashSet<string>();

        /// <summary>
        /// Each setting is marked admin-only, which Jotunn uses to give the clients the server's
        /// value; the OnConfigurationSynchronized handler in Awake reacts when that happens.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T def, string desc)
        {
            return Config.Bind(section, key, def, new ConfigDescription(desc, null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void Awake()
        {
            Log = Logger;

            SpeedBonus = Bind("1 - Effects", "Speed bonus (%)", 10f,
                "How much faster the one who wears the amulet walks, jogs and runs, in percent. Default 10. A change is used at once.");
            ExploreBonus = Bind("1 - Effects", "Discovery radius increase (%)", 50f,
                "How much bigger the area is that is uncovered on the map around the one who wears the amulet, in percent. Default 50.");
            StaminaRegenBonus = Bind("1 - Effects", "Stamina regeneration bonus (%)", 10f,
                "How much faster the stamina of the one who wears the amulet comes back, in percent. Default 10.");
            RunSaving = Bind("1 - Effects", "Run stamina saving (%)", 40f,
                "How much less stamina the one who wears the amulet uses for running, in percent. Default 40.");
            JumpSaving = Bind("1 - Effects", "Jump stamina use reduction (%)", 10f,
                "How much less stamina the one who wears the amulet uses for jumping, in percent. Default 10.");
            Craftable = Bind("2 - Crafting", "Craftable", true,
                "Whether the amulet can be crafted. Default true.");
            Station = Bind("2 - Crafting", "Crafting station", "Workbench",
                "Where the amulet is crafted when no mould is needed. A name such as Workbench, Forge, Cauldron, Stonecutter, ArtisanTable, BlackForge, MageTable, or the prefab name of any crafting station (for example piece_workbench). Empty or None: no station is needed. Default Workbench.");
            StationLevel = Bind("2 - Crafting", "Station level", 1,
                "The level that the crafting station needs to have. Default 1.");
            Ingredients = Bind("2 - Crafting", "Ingredients", "Pearl:3,LeatherScraps:3,BoneFragments:5",
                "What the amulet costs (with a mould: what the cast costs, together with the mould): ItemPrefab:amount, comma separated. An optional third number is the extra amount per upgrade level (ItemPrefab:amount:perLevel). Default Pearl:3,LeatherScraps:3,BoneFragments:5 (3 pearls, 3 leather scraps and 5 bones).");
            MouldNeeded = Bind("2 - Crafting", "Mould needed", true,
                "The amulet is made in three steps: the mould (an item of its own, TjalfesMarrowMould_TM, which is used up) and the ingredients above make a cast (TjalfesMarrowCast_TM) at 'Cast station', and the cast is turned into the amulet in the Frost Foundry. The mould is not crafted and has no source of its own, so you have to give it to the players (spawn it, or put it in a loot list). With false, no mould, cast or foundry is needed: the amulet is crafted directly from the ingredients at 'Crafting station'. Default true.");
            CastStation = Bind("2 - Crafting", "Cast station", "BlackForge",
                "Where the cast is crafted (when a mould is needed). Same names as 'Crafting station'. Default BlackForge.");
            CastStationLevel = Bind("2 - Crafting", "Cast station level", 1,
                "The level that the station of the cast needs to have. Default 1.");
            FoundryTime = Bind("2 - Crafting", "Foundry time (seconds)", 60f,
                "How long the Frost Foundry needs to turn the cast into the amulet. Default 60.");
            FoundryPrefab = Bind("2 - Crafting", "Frost Foundry prefab", "piece_FrostFoundry",
                "The prefab name of the Frost Foundry, where the cast is turned into the amulet. Default piece_FrostFoundry.");
            LookGrey = Bind("3 - Look", "Grey amount (%)", 85f,
                "How much of the original gold colour is turned into grey, 0 to 100. 0 = the colours of the original trinket, 100 = completely grey. Default 85. A change is used at once.");
            LookLight = Bind("3 - Look", "Lightness (%)", 125f,
                "How light the amulet is, in percent. 100 = as the original, above 100 = lighter and whiter. Default 125. A change is used at once.");

            // Any changed setting reapplies everything; ApplyLook skips the retint when grey and
            // lightness are unchanged, so a change to an effect value only rebuilds the tooltip
            // and the recipes.
            Config.SettingChanged += (sender, args) => ApplyAll();
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo($"The settings of the server were received: speed +{SpeedBonus.Value}%, discovery radius +{ExploreBonus.Value}%, stamina regeneration +{StaminaRegenBonus.Value}%, " +
                            $"run -{RunSaving.Value}%, jump -{JumpSaving.Value}%, grey {LookGrey.Value}%, lightness {LookLight.Value}%, ingredients {Ingredients.Value}");
                ApplyAll();
            };

            // AddAmulet runs once, when the vanilla prefabs exist; ApplyAll needs ObjectDB and
            // ZNetScene, so it runs again after the items and prefabs are registered; the foundry
            // conversion is added once the prefab list is there.
            PrefabManager.OnVanillaPrefabsAvailable += AddAmulet;
            ItemManager.OnItemsRegistered += ApplyAll;
            PrefabManager.OnPrefabsRegistered += ApplyAll;
            PrefabManager.OnPrefabsRegistered += AddFoundryConversion;

            // Each Install method catches and logs its own failure, so a game method that cannot
            // be found disables just that one effect.
            harmony = new Harmony(ModGuid);
            InstallExplore(harmony);
            InstallSpeed(harmony);
            InstallStamina(harmony);
            InstallStaminaUse(harmony);

            Log.LogInfo($"{ModName} {ModVersion} (beta) loaded (speed +{SpeedBonus.Value}%, discovery radius +{ExploreBonus.Value}%, stamina regeneration +{StaminaRegenBonus.Value}%, run -{RunSaving.Value}%, jump -{JumpSaving.Value}%)");
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }

        private void AddAmulet()
        {
            // Unsubscribing first makes this run only once even if the event fires again; an
            // exception inside is logged and not rethrown.
            PrefabManager.OnVanillaPrefabsAvailable -= AddAmulet;
            try
            {
                // No stat fields are set on the effect here; the bonuses come from the Harmony
                // patches, and ApplyAll writes the tooltip text.
                effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = "SE_TjalfesMarrow";
                effect.m_name = "Tjalfes Marrow";
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

                ItemConfig config = new ItemConfig
                {
                    Name = "Tjalfes Marrow",
                    Description = "An amulet of old marrow and pearl. It makes the one who wears it swifter, and shows more of the world around them."
                };
                item = new CustomItem(ItemId, BaseItem, config);
                // The equip effect is swapped in, and the set bonus and adrenaline of the base
                // trinket are removed, so wearing the amulet gives only this effect.
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_equipStatusEffect = effect;
                shared.m_setStatusEffect = null;
                shared.m_setName = "";
                shared.m_setSize = 0;
                ClearAdrenaline(shared);
                // Must run after the item is cloned and before any tinting, so that the originals
                // it captures are untinted.
                RememberOriginals();
                ItemManager.Instance.AddItem(item);

                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_TjalfesMarrow";
                recipe.m_item = item.ItemDrop;
                recipe.m_amount = 1;
                // Resources start empty and the station is left unset; ApplyRecipe fills them in
                // once ObjectDB and ZNetScene exist.
                recipe.m_resources = new Piece.Requirement[0];
                ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false));

                // The mould: an item of its own (TjalfesMarrowMould_TM) with no source of its own, based on 'Mould
                // Small Parts' (or on 'Flint' when there is none).
                string mouldBase = MouldBaseItems.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
                if (mouldBase != null)
                {
                    mould = new CustomItem(MouldId, mouldBase, new ItemConfig
                    {
                        Name = "Mould: Tjalfes Marrow",
                        Description = "A mould for the Tjalfes Marrow amulet. It is used up when the cast is made."
                    });
                    ItemManager.Instance.AddItem(mould);
                }
                else
                {
                    Log.LogWarning("None of " + string.Join(", ", MouldBaseItems) + " exists: the mould could not be made");
                }

                // The cast, based on the uncooked small gold parts (or on 'Flint' when there are none).
                string castBase = CastBaseItems.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
                if (castBase != null)
                {
                    cast = new CustomItem(CastId, castBase, new ItemConfig
                    {
                        Name = "Cast: Tjalfes Marrow",
                        Description = "The Tjalfes Marrow has to be made from this cast in the Frost Foundry."
                    });
                    ItemManager.Instance.AddItem(cast);

                    // The cast recipe is created only together with the cast; like the amulet
                    // recipe it starts empty and is filled by ApplyRecipe.
                    castRecipe = ScriptableObject.CreateInstance<Recipe>();
                    castRecipe.name = "Recipe_TjalfesMarrowCast_TM";
                    castRecipe.m_item = cast.ItemDrop;
                    castRecipe.m_amount = 1;
                    castRecipe.m_resources = new Piece.Requirement[0];
                    ItemManager.Instance.AddRecipe(new CustomRecipe(castRecipe, false, false));
                }
                else
                {
                    Log.LogWarning("None of " + string.Join(", ", CastBaseItems) + " exists: the cast could not be made");
                }

                Log.LogInfo("Added the amulet " + ItemId + ", " + (mould != null ? MouldId : "no mould") + " and " + (cast != null ? CastId : "no cast"));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not add the amulet: " + ex.Message);
            }
        }

        // Saves the materials of the renderers and the icons of the item (to colour them).
        private void RememberOriginals()
        {
            // A headless server draws nothing, so nothing is recorded, and ApplyLook then returns
            // at once because originalMaterials is empty.
            if (Application.isBatchMode) return;
            // Inactive children are included so that hidden renderers are tinted too; these
            // renderers are the keys that later receive the new materials.
            foreach (Renderer renderer in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                originalMaterials[renderer] = renderer.sharedMaterials;
            }
            originalIcons = item.ItemDrop.m_itemData.m_shared.m_icons;
        }

        // The colouring: on the clients, whenever 'Grey amount' or 'Lightness' has changed. The renderers are given
        // newly made materials (with a tinted copy of the texture where there is one), and the icons are tinted copies.
        private void ApplyLook()
        {
            if (Application.isBatchMode || item == null || originalMaterials.Count == 0) return;
            // Example: grey 85 gives 0.85 and grey 140 gives 1; lightness 125 gives 1.25 and
            // lightness -10 gives 0.
            float grey = Mathf.Clamp01(LookGrey.Value / 100f);
            float light = Mathf.Max(0f, LookLight.Value / 100f);
            // An unchanged look is skipped, so changes to other settings do not rebuild the
            // textures.
            if (Mathf.Approximately(grey, lookGrey) && Mathf.Approximately(light, lookLight)) return;
            lookGrey = grey;
            lookLight = light;

            try
            {
                // The textures and sprites made for the previous look are destroyed before the new
                // one is made. Without this, every change of the look settings would leave them
                // behind. The materials stay and are tinted again below, because the amulets that
                // already exist in the world share them with the prefab.
                foreach (UnityEngine.Object old in madeForLook)
                {
                    if (old != null && !(old is Material)) UnityEngine.Object.Destroy(old);
                }
                // Only the materials stay in the list; they are recognised later by membership, so
                // they are reset instead of being copied again.
                madeForLook.RemoveAll(old => !(old is Material));

                // Maps each original texture to its tinted copy for this look, so a texture shared
                // by several materials is read and tinted only once; a null copy is cached too, so
                // an unreadable texture is not tried again.
                Dictionary<Texture, Texture2D> tinted = new Dictionary<Texture, Texture2D>();
                foreach (KeyValuePair<Renderer, Material[]> entry in originalMaterials)
                {
                    if (entry.Key == null) continue;
                    Material[] current = entry.Key.sharedMaterials;
                    Material[] made = new Material[entry.Value.Length];
                    for (int i = 0; i < made.Length; i++)
                    {
                        if (entry.Value[i] == null) continue;
                        // Each material is a copy of the remembered original: made by the first look,
                        // and set back to the original by each later one. Every look is therefore
                        // tinted from the original colours, and repeated changes do not tint an
                        // already tinted colour.
                        bool kept = i < current.Length && madeForLook.Contains(current[i]);
                        Material material = kept ? current[i] : new Material(entry.Value[i]);
                        // CopyPropertiesFromMaterial restores the original's texture and colours,
                        // which is why mainTexture below is the original again and matches the
                        // keys of tinted.
                        if (kept) material.CopyPropertiesFromMaterial(entry.Value[i]);
                        else madeForLook.Add(material);
                        if (material.HasProperty("_MainTex") && material.mainTexture != null)
                        {
                            Texture original = material.mainTexture;
                            Texture2D copy;
                            if (!tinted.TryGetValue(original, out copy))
                            {
                                copy = ReadableCopy(original);
                                if (copy != null)
                                {
                                    Color[] pixels = copy.GetPixels();
                                    // Every pixel goes through Tint with the same grey and
                                    // lightness as the colour properties below.
                                    for (int p = 0; p < pixels.Length; p++) pixels[p] = Tint(pixels[p], grey, light);
                                    copy.SetPixels(pixels);
                                    copy.Apply();
                                    madeForLook.Add(copy);
                                }
                                tinted[original] = copy;
                            }
                            if (copy != null) material.mainTexture = copy;
                        }
                        if (material.HasProperty("_Color")) material.color = Tint(material.color, grey, light);
                        // Emission is greyed with lightness 1, so it loses colour but is not
                        // brightened.
                        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Tint(material.GetColor("_EmissionColor"), grey, 1f));
                        made[i] = material;
                    }
                    // The whole array has to be assigned, because changing the entries of the
                    // array that sharedMaterials returns would not reach the renderer.
                    entry.Key.sharedMaterials = made;
                }

                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                if (originalIcons != null)
                {
                    // The new array starts from the originals, so an icon that cannot be read
                    // keeps its original sprite.
                    Sprite[] icons = new Sprite[originalIcons.Length];
                    for (int i = 0; i < icons.Length; i++)
                    {
                        Sprite original = originalIcons[i];
                        icons[i] = original;
                        if (original == null || original.texture == null) continue;
                        // The sprite may be part of a larger texture, so the whole texture is
                        // copied, only the sprite's rect is read, and the copy is destroyed
                        // straight away.
                        Texture2D source = ReadableCopy(original.texture);
                        if (source == null) continue;
                        Rect r = original.textureRect;
                        Color[] pixels = source.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height);
                        UnityEngine.Object.Destroy(source);
                        for (int p = 0; p < pixels.Length; p++) pixels[p] = Tint(pixels[p], grey, light);
                        Texture2D texture = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                        texture.SetPixels(pixels);
                        texture.Apply();
                        // The new sprite is centred and keeps the pixels per unit of the original,
                        // so it is shown at the same size.
                        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), original.pixelsPerUnit);
                        // Both are recorded so that the next look destroys them.
                        madeForLook.Add(texture);
                        madeForLook.Add(sprite);
                        icons[i] = sprite;
                    }
                    shared.m_icons = icons;
                }

                Log.LogInfo("Tjalfes Marrow: the model and the icon were made greyer and lighter (grey " + LookGrey.Value + "%, lightness " + LookLight.Value + "%)");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not change the look of the amulet (it keeps the original colours): " + ex.Message);
            }
        }

        // Lowers the saturation by the grey amount and multiplies the brightness by the lightness.
        private static Color Tint(Color color, float grey, float light)
        {
            // Luma weights of the common Rec. 601 formula. Example: (1, 0.8, 0.2) with grey 0.85
            // and light 1.25 gives luma 0.791, greyed (0.823, 0.793, 0.703), and after lightness
            // and clamping (1, 0.991, 0.878); alpha is kept.
            float gray = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
            Color greyed = Color.Lerp(color, new Color(gray, gray, gray, color.a), grey);
            return new Color(Mathf.Clamp01(greyed.r * light), Mathf.Clamp01(greyed.g * light), Mathf.Clamp01(greyed.b * light), color.a);
        }

        // A readable copy of any texture, even of a non-readable one (the game's textures are not readable).
        private static Texture2D ReadableCopy(Texture source)
        {
            // Returns null for a missing or zero-sized texture, and the callers then skip tinting
            // it.
            if (source == null || source.width <= 0 || source.height <= 0) return null;
            RenderTexture previous = RenderTexture.active;
            // The blit goes through a temporary render texture because ReadPixels reads from the
            // active render texture, not from the source.
            RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                // Restores the previous active render texture and releases the temporary one even
                // when a step above throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        // Removes the adrenaline of the amulet (meter, burst effect and perfect block) from the shared data of the item.
        private static void ClearAdrenaline(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_maxAdrenaline = 0f;
            shared.m_fullAdrenalineSE = null;
            shared.m_perfectBlockAdrenaline = 0f;
            Log.LogInfo("The adrenaline of the amulet was cleared (meter, burst effect, perfect block)");
        }

        // Applies the settings: the look, the tooltip of the effect and the recipes.
        private void ApplyAll()
        {
            // Returns until AddAmulet has built the item and the effect, so the early events from
            // Awake do nothing before then.
            if (item == null || effect == null) return;
            try
            {
                ApplyLook();
                // The tooltip is rebuilt from the current values; savings are shown negated, so a
                // run saving of 40 reads "Run stamina use -40%".
                effect.m_tooltip = "Movement speed " + Signed(SpeedBonus.Value) + "%\nDiscovery radius " + Signed(ExploreBonus.Value) + "%\nStamina regeneration " + Signed(StaminaRegenBonus.Value) + "%\n" +
                                   "Run stamina use " + Signed(-RunSaving.Value) + "%\nJump stamina use " + Signed(-JumpSaving.Value) + "%";
                ApplyRecipe();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not apply the settings of the amulet: " + ex.Message);
            }
        }

        // A log note of one effect, only the first time.
        private static void ShowOnce(string effect, string detail)
        {
            // HashSet.Add returns false for a key that is already present, so each effect is
            // logged only on its first use until the game restarts.
            if (shown.Add(effect)) Log.LogInfo("In effect: " + effect + " (" + detail + ")");
        }

        private static string Signed(float value)
        {
            // Example: 10 gives "+10", -40 gives "-40", 12.34 gives "+12.3", and 0 gives "+0";
            // negative numbers carry their own sign.
            return (value >= 0f ? "+" : "") + value.ToString("0.#");
        }

        // The recipes, built from the settings: with a mould the cast is crafted from the mould and the ingredients at
        // 'Cast station'; otherwise the amulet is crafted from the ingredients at 'Crafting station'.
        private void ApplyRecipe()
        {
            // Needs ObjectDB and ZNetScene for the item and station lookups, so it does nothing on
            // the earliest calls.
            if (recipe == null || ObjectDB.instance == null || ZNetScene.instance == null) return;
            // The mould route is used only when the setting asks for it and the mould, the cast
            // and the cast recipe all exist; otherwise the amulet is crafted directly.
            bool withMould = MouldNeeded.Value && mould != null && cast != null && castRecipe != null;
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            // Example: "Pearl:3,LeatherScraps:3,BoneFragments:5" gives three requirements;
            // "Wood:0:2" gives amount 1 (raised to at least 1) with 2 per level; "Wood:x" gives
            // amount 1; an unknown item is left out, and an empty string gives no requirements.
            foreach (string part in (Ingredients.Value ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] s = part.Trim().Split(':');
                GameObject obj = FindItem(s[0].Trim());
                ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                int amount = s.Length > 1 && int.TryParse(s[1], out int a) ? Mathf.Max(1, a) : 1;
                int per = s.Length > 2 && int.TryParse(s[2], out int b) ? Mathf.Max(0, b) : 0;
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = per, m_recover = true });
            }
            // At most one of the two recipes is enabled: the amulet recipe without the mould
            // route, the cast recipe with it, and neither when Craftable is false.
            recipe.m_enabled = Craftable.Value && !withMould;
            recipe.m_craftingStation = FindStation(Station.Value);
            // Levels below 1 are raised to 1.
            recipe.m_minStationLevel = Mathf.Max(1, StationLevel.Value);
            recipe.m_resources = list.ToArray();
            if (castRecipe != null)
            {
                castRecipe.m_enabled = Craftable.Value && withMould;
                castRecipe.m_craftingStation = FindStation(CastStation.Value);
                castRecipe.m_minStationLevel = Mathf.Max(1, CastStationLevel.Value);
                List<Piece.Requirement> castList = new List<Piece.Requirement>();
                // The mould comes first and always costs exactly one, with nothing extra per
                // level; the same ingredient list follows it.
                if (mould != null) castList.Add(new Piece.Requirement { m_resItem = mould.ItemDrop, m_amount = 1, m_amountPerLevel = 0, m_recover = false });
                castList.AddRange(list);
                castRecipe.m_resources = castList.ToArray();
            }
            // The cook time is at least one second, so a setting of 0 becomes 1.
            if (conversion != null) conversion.m_cookTime = Mathf.Max(1f, FoundryTime.Value);
        }

        // Adds the conversion of the cast into the amulet to the cooking station of the Frost Foundry prefab (once).
        private void AddFoundryConversion()
        {
            // Unsubscribing first makes this run once, so the foundry prefab name is read only at
            // that time.
            PrefabManager.OnPrefabsRegistered -= AddFoundryConversion;
            if (cast == null || item == null) return;
            string targetName = (FoundryPrefab.Value ?? "").Trim();
            CookingStation station = null;
            GameObject foundry = null;
            // The prefab name must match exactly, including case; the CookingStation is then
            // looked for among the children, inactive ones included.
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p != null && p.name == targetName) { foundry = p; break; }
            }
            if (foundry != null) station = foundry.GetComponentInChildren<CookingStation>(true);
            if (station == null)
            {
                Log.LogWarning("The Frost Foundry '" + targetName + "' was not found as a cooking station: the cast cannot be turned into the amulet. Check 'Frost Foundry prefab'.");
                return;
            }
            // An existing conversion from the cast is reused, so a repeated run adds no duplicate;
            // it is also kept so that ApplyRecipe can update its time.
            conversion = station.m_conversion.FirstOrDefault(c => c.m_from == cast.ItemDrop);
            if (conversion != null)
            {
                return;
            }
            conversion = new CookingStation.ItemConversion
            {
                m_from = cast.ItemDrop,
                m_to = item.ItemDrop,
                m_cookTime = Mathf.Max(1f, FoundryTime.Value)
            };
            station.m_conversion.Add(conversion);
            Log.LogInfo("Frost Foundry (" + station.name + "): " + CastId + " -> " + ItemId + " in " + FoundryTime.Value + "s");
        }

        // An item by prefab name or by name ignoring capital letters; 'Pearl' falls back to 'AmberPearl'.
        private static GameObject FindItem(string name)
        {
            // Lookup order: the exact prefab name, then a case-insensitive scan of all items, then
            // the fallback for "Pearl"; a null result means ApplyRecipe leaves the ingredient out.
            GameObject o = ObjectDB.instance.GetItemPrefab(name);
            if (o != null) return o;
            foreach (GameObject i in ObjectDB.instance.m_items)
            {
                if (i != null && i.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            if (name.Equals("Pearl", StringComparison.OrdinalIgnoreCase))
            {
                o = ObjectDB.instance.GetItemPrefab("AmberPearl");
                if (o != null)
                {
                    // told is keyed by the requested name, so this note and the warning below each
                    // appear once per name.
                    if (told.Add(name)) Log.LogInfo("Tjalfes Marrow: there is no item called 'Pearl' in this game, so 'AmberPearl' (the Amber Pearl) is used");
                    return o;
                }
            }
            if (told.Add(name))
            {
                // Lists at most 12 item names that contain the requested name, as a hint for
                // correcting the setting.
                string[] similar = ObjectDB.instance.m_items.Where(i => i != null && i.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Select(i => i.name).Take(12).ToArray();
                Log.LogWarning("Tjalfes Marrow: no item called '" + name + "' (ingredients). Similar names: " + (similar.Length == 0 ? "none" : string.Join(", ", similar)));
            }
            return null;
        }

        // A crafting station by one of the familiar names or by prefab name; empty or None means no station.
        private static CraftingStation FindStation(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Equals("None", StringComparison.OrdinalIgnoreCase)) return null;
            // The aliases are matched without regard to case; any other name is used unchanged as
            // a prefab name, so "Forge" becomes "forge" while "piece_workbench" stays as it is.
            Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Workbench", "piece_workbench" }, { "Forge", "forge" }, { "Cauldron", "piece_cauldron" },
                { "Stonecutter", "piece_stonecutter" }, { "ArtisanTable", "piece_artisanstation" }, { "Artisan", "piece_artisanstation" },
                { "BlackForge", "blackforge" }, { "MageTable", "piece_magetable" }
            };
            string prefab = known.TryGetValue(name, out string mapped) ? mapped : name;
            GameObject o = ZNetScene.instance.GetPrefab(prefab);
            CraftingStation station = o != null ? o.GetComponent<CraftingStation>() : null;
            // For an unknown name null is returned, and the recipe then has no station
            // requirement.
            if (station == null) Log.LogWarning("Tjalfes Marrow: no crafting station called '" + name + "' (" + prefab + "): the amulet needs no station");
            return station;
        }

        // The discovery radius: widened for the duration of Minimap.UpdateExplore while the local player wears the amulet.
        private static void InstallExplore(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Minimap), "UpdateExplore");
                if (method == null)
                {
                    Log.LogWarning("Minimap.UpdateExplore not found: the amulet does not change the discovery radius");
                    return;
                }
                // The prefix keeps the original radius in __state and the postfix puts it back, so
                // the widening lasts only for that call and never builds up over repeated calls.
                harmony.Patch(method, new HarmonyMethod(typeof(Plugin), "BeforeExplore"), new HarmonyMethod(typeof(Plugin), "AfterExplore"));
                Log.LogInfo("Discovery radius: set up");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not set up the discovery radius: " + ex.Message);
            }
        }

        private static void BeforeExplore(Minimap __instance, out float __state)
        {
            __state = __instance.m_exploreRadius;
            Player player = Player.m_localPlayer;
            if (player == null || !Wearing(player)) return;
            // Example: a radius of 100 with a bonus of 50 becomes 150; a bonus below -90 is
            // treated as -90, so the radius never falls below a tenth.
            float radius = __state * (1f + Mathf.Max(-90f, ExploreBonus.Value) / 100f);
            ShowOnce("discovery radius", __state.ToString("0") + " m -> " + radius.ToString("0") + " m");
            __instance.m_exploreRadius = radius;
        }

        private static void AfterExplore(Minimap __instance, float __state)
        {
            // Also runs when the prefix changed nothing, and then sets back the same value.
            __instance.m_exploreRadius = __state;
        }

        private static void InstallSpeed(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Player), "GetEquipmentMovementModifier");
                if (method == null)
                {
                    Log.LogWarning("Player.GetEquipmentMovementModifier not found: the amulet does not change the movement speed");
                    return;
                }
                // A postfix only: it adjusts the returned modifier after the original method has
                // computed it.
                harmony.Patch(method, null, new HarmonyMethod(typeof(Plugin), "Faster"));
                Log.LogInfo("Movement speed: set up");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not set up the movement speed: " + ex.Message);
            }
        }

        private static void Faster(Player __instance, ref float __result)
        {
            // Only the local player gets the bonus; every other character passes through
            // unchanged.
            if (__instance == null || __instance != Player.m_localPlayer || !Wearing(__instance)) return;
            // The bonus is added to the modifier, not multiplied: with 10%, a modifier of 0
            // becomes 0.10 and -0.05 becomes 0.05.
            __result = __result + Mathf.Max(-90f, SpeedBonus.Value) / 100f;
            ShowOnce("movement speed", "equipment modifier now " + __result.ToString("0.00"));
        }

        private static void InstallStamina(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(SEMan), "ModifyStaminaRegen");
                if (method != null)
                {
                    harmony.Patch(method, null, new HarmonyMethod(typeof(Plugin), "FasterStamina"));
                    Log.LogInfo("Stamina regeneration: set up");
                }
                else
                {
                    Log.LogWarning("SEMan.ModifyStaminaRegen not found: the amulet does not change the stamina regeneration");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not set up the stamina regeneration: " + ex.Message);
            }
        }

        /// <summary>
        /// The parameter name must match the patched method's parameter so that Harmony passes it
        /// in by reference.
        /// </summary>
        private static void FasterStamina(SEMan __instance, ref float staminaMultiplier)
        {
            Player player = Player.m_localPlayer;
            // The SEMan belongs to one character, so m_character is compared with the local player
            // to leave all other characters alone.
            if (player == null || __instance == null || __instance.m_character != player || !Wearing(player)) return;
            // Example: a multiplier of 1 with a bonus of 10% becomes 1.1.
            staminaMultiplier = staminaMultiplier + Mathf.Max(-90f, StaminaRegenBonus.Value) / 100f;
            ShowOnce("stamina regeneration", "multiplier now " + staminaMultiplier.ToString("0.00"));
        }

        private static void InstallStaminaUse(Harmony harmony)
        {
            try
            {
                MethodInfo run = AccessTools.Method(typeof(Player), "GetEquipmentRunStaminaModifier");
                if (run != null)
                {
                    harmony.Patch(run, null, new HarmonyMethod(typeof(Plugin), "LessRunStamina"));
                    Log.LogInfo("Run stamina use: set up");
                }
                else
                {
                    Log.LogWarning("Player.GetEquipmentRunStaminaModifier not found: the amulet does not lower the stamina use of running");
                }
                // The jump patch is set up even when the run method is missing; only an exception
                // skips the rest.
                MethodInfo jump = AccessTools.Method(typeof(Player), "GetEquipmentJumpStaminaModifier");
                if (jump != null)
                {
                    harmony.Patch(jump, null, new HarmonyMethod(typeof(Plugin), "LessJumpStamina"));
                    Log.LogInfo("Jump stamina use: set up");
                }
                else
                {
                    Log.LogWarning("Player.GetEquipmentJumpStaminaModifier not found: the amulet does not lower the stamina use of jumping");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not set up the stamina use: " + ex.Message);
            }
        }

        private static void LessRunStamina(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Wearing(__instance)) return;
            // Example: a modifier of 0 with a 40% saving becomes -0.4; savings beyond ±100% are
            // clamped, so the change is at most 1 either way.
            __result = __result - Mathf.Clamp(RunSaving.Value, -100f, 100f) / 100f;
            ShowOnce("run stamina use", "modifier now " + __result.ToString("0.00"));
        }

        private static void LessJumpStamina(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Wearing(__instance)) return;
            __result = __result - Mathf.Clamp(JumpSaving.Value, -100f, 100f) / 100f;
            ShowOnce("jump stamina use", "modifier now " + __result.ToString("0.00"));
        }

        // Whether the player has the amulet in the trinket slot (the slot of the local player is logged once per content).
        private static bool Wearing(Player player)
        {
            ItemDrop.ItemData trinket = player != null ? player.m_trinketItem : null;
            // Compares the name of the equipped item's drop prefab with ItemId, so any item whose
            // prefab has that name counts as the amulet.
            bool wearing = trinket != null && trinket.m_dropPrefab != null && trinket.m_dropPrefab.name == ItemId;
            // Logging covers only the local player, and shown is keyed on what is in the slot, so
            // each different item in the slot is reported once.
            if (player == Player.m_localPlayer)
            {
                string slot = trinket != null && trinket.m_dropPrefab != null ? trinket.m_dropPrefab.name : "empty";
                if (shown.Add("trinket slot: " + slot))
                {
                    Log.LogInfo("Trinket slot of the local player: " + slot + (wearing ? " (the amulet)" : ""));
                }
            }
            return wearing;
        }
    }
}
