/*
 * xUnit tests that load the plugin through PluginTest and check what it adds to the game: the
 * amulet with its mould and cast, the two recipes, the foundry conversion, the tooltip, the tinted
 * look, the worn effects, server settings and teardown. Each test calls Load first, then reads
 * objects from ObjectDB or ZNetScene. Several tests change a config entry after loading and assert
 * that objects already built follow it, so the plugin applies settings live rather than only at
 * load.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace TjalfesMarrow.Tests
{
    public class JobTests : PluginTest
    {
        /// <summary>
        /// Expected tooltip at default settings; one line per effect value, each signed and in
        /// percent.
        /// </summary>
        private const string Tooltip = "Movement speed +10%\nDiscovery radius +50%\nStamina regeneration +10%\nRun stamina use -40%\nJump stamina use -10%";

        [Fact]
        public void TheAmuletMouldAndCastAreMade()
        {
            Load();
            // The ring is read alongside so the amulet can be shown not to carry its set and
            // adrenaline fields, while the ring keeps them.
            ItemDrop.ItemData.SharedData amulet = Shared("TjalfesMarrow"), ring = Shared("TrinketBloodGoldHealth");
            Assert.Equal("Tjalfes Marrow", amulet.m_name);
            Assert.Equal("SE_TjalfesMarrow", amulet.m_equipStatusEffect.name);
            Assert.True(amulet.m_setStatusEffect == null && amulet.m_setName == "" && amulet.m_setSize == 0);
            Assert.True(amulet.m_maxAdrenaline == 0f && amulet.m_fullAdrenalineSE == null && amulet.m_perfectBlockAdrenaline == 0f);
            Assert.Equal("Mould: Tjalfes Marrow", Shared("TjalfesMarrowMould_TM").m_name);
            Assert.Equal("Cast: Tjalfes Marrow", Shared("TjalfesMarrowCast_TM").m_name);
            Assert.Equal("SE_TrinketBloodGoldHealth", ring.m_equipStatusEffect.name);
            Assert.True(ring.m_setStatusEffect != null && ring.m_setSize == 2 && ring.m_maxAdrenaline == 30f && ring.m_fullAdrenalineSE != null);
        }

        [Fact]
        public void TheRecipesFollowMouldNeededAndCraftable()
        {
            Load();
            Recipe amulet = RecipeOf("TjalfesMarrow"), cast = RecipeOf("TjalfesMarrowCast_TM");
            Assert.True(cast.m_enabled);
            Assert.False(amulet.m_enabled);
            Assert.Equal("blackforge", cast.m_craftingStation.name);
            // Format is item:amount:perLevel:recovered; the mould is the only requirement not
            // given back on deconstruction.
            Assert.Equal("TjalfesMarrowMould_TM:1:0:False,AmberPearl:3:0:True,LeatherScraps:3:0:True,BoneFragments:5:0:True", Costs(cast));

            // Turning the mould off swaps which recipe is enabled and moves the amulet to the
            // workbench with the same ingredients minus the mould.
            Plugin.MouldNeeded.Value = false;
            Assert.True(amulet.m_enabled);
            Assert.False(cast.m_enabled);
            Assert.Equal("piece_workbench", amulet.m_craftingStation.name);
            Assert.Equal("AmberPearl:3:0:True,LeatherScraps:3:0:True,BoneFragments:5:0:True", Costs(amulet));

            // Craftable overrides the mould setting and disables both recipes.
            Plugin.Craftable.Value = false;
            Assert.False(amulet.m_enabled || cast.m_enabled);
        }

        [Fact]
        public void TheFrostFoundryTurnsTheCastIntoTheAmulet()
        {
            Load();
            // Assert.Single also checks that the foundry holds exactly one conversion.
            CookingStation.ItemConversion conversion = Assert.Single(ZNetScene.instance.GetPrefab("piece_FrostFoundry").GetComponent<CookingStation>().m_conversion);
            Assert.Same(Prefab("TjalfesMarrowCast_TM").GetComponent<ItemDrop>(), conversion.m_from);
            Assert.Same(Prefab("TjalfesMarrow").GetComponent<ItemDrop>(), conversion.m_to);
            Assert.Equal(60f, conversion.m_cookTime);
            // The same conversion object is updated in place, with no new entry added.
            Plugin.FoundryTime.Value = 90f;
            Assert.Equal(90f, conversion.m_cookTime);
        }

        [Fact]
        public void TheTooltipShowsTheValues()
        {
            Load();
            StatusEffect effect = Shared("TjalfesMarrow").m_equipStatusEffect;
            Assert.Equal(Tooltip, effect.m_tooltip);
            Plugin.SpeedBonus.Value = 12.5f;
            // A negative saving is shown with the sign flipped: -5 saving reads as run stamina use
            // +5%.
            Plugin.RunSaving.Value = -5f;
            Assert.Equal("Movement speed +12.5%\nDiscovery radius +50%\nStamina regeneration +10%\nRun stamina use +5%\nJump stamina use -10%", effect.m_tooltip);
        }

        [Fact]
        public void TheLookIsTheRingsTinted()
        {
            Load();
            Material ring = Prefab("TrinketBloodGoldHealth").GetComponent<Renderer>().sharedMaterials[0];
            Material amulet = Prefab("TjalfesMarrow").GetComponent<Renderer>().sharedMaterials[0];
            Sprite icon = Shared("TjalfesMarrow").m_icons[0];
            // The ring's first pixel (0.9, 0.7, 0.2): grey 0.7028, 85% of the way there, times 1.25.
            Color pixel = ((Texture2D)amulet.mainTexture).GetPixels()[0];
            Assert.Equal(new[] { 0.9155f, 0.8780f, 0.7842f }, new[] { pixel.r, pixel.g, pixel.b }, (a, b) => System.Math.Abs(a - b) < 0.001f);
            Assert.Equal(0.9092f, amulet.color.b, 3);
            Assert.Equal(0.5825f, amulet.GetColor("_EmissionColor").r, 3);
            // The icon is cut from the ring's atlas: (0.85, 0.65, 0.15) tinted.
            Assert.Equal(2, icon.texture.width);
            Assert.Equal(0.8530f, icon.texture.GetPixels()[0].r, 3);
            Assert.Equal(0.9f, ((Texture2D)ring.mainTexture).GetPixels()[0].r, 3);
            Assert.Equal(0.3f, ring.color.b, 3);

            // An amulet already in the world shares the prefab's materials and follows the new look too.
            GameObject dropped = UnityEngine.Object.Instantiate(Prefab("TjalfesMarrow"));
            // With the grey share at zero only the 1.25 gain remains: the ring's green 0.7 becomes
            // 0.875 and the icon's 0.65 becomes 0.8125.
            Plugin.LookGrey.Value = 0f;
            foreach (GameObject shown in new[] { Prefab("TjalfesMarrow"), dropped })
            {
                amulet = shown.GetComponent<Renderer>().sharedMaterials[0];
                Assert.True(amulet && amulet.mainTexture);
                Assert.Equal(0.875f, ((Texture2D)amulet.mainTexture).GetPixels()[0].g, 3);
            }
            Assert.Equal(0.8125f, Shared("TjalfesMarrow").m_icons[0].texture.GetPixels()[0].g, 3);
        }

        [Fact]
        public void WornTheAmuletChangesTheGamesValues()
        {
            Load();
            ItemDrop.ItemData.SharedData shared = Shared("TjalfesMarrow");
            // Nonzero base modifiers show the amulet's bonuses are added to the item's own values
            // rather than replacing them.
            shared.m_movementModifier = shared.m_runStaminaModifier = shared.m_jumpStaminaModifier = 0.05f;
            Player player = Wear("TjalfesMarrow");
            // Traced from the defaults: movement 0.05 + 0.10 = 0.15, run 0.05 - 0.40 = -0.35, jump
            // 0.05 - 0.10 = -0.05, regen 1 × 1.10, and explore radius 100 × 1.5 = 150.
            Assert.Equal("0.15 -0.35 -0.05 1.10 150/100", Values(player));
        }

        [Fact]
        public void TheServersSettingsAreApplied()
        {
            Load();
            // Keys are (section, entry) pairs; only the listed entries change and the rest keep
            // their local values.
            SynchronizationManager.ReceiveServerValues(plugin.Config, new Dictionary<(string, string), string>
            {
                [("1 - Effects", "Speed bonus (%)")] = "25",
                [("2 - Crafting", "Ingredients")] = "Flint:2"
            });
            Assert.StartsWith("Movement speed +25%\n", Shared("TjalfesMarrow").m_equipStatusEffect.m_tooltip);
            // The received ingredient list replaces only the ingredients, and the mould stays
            // first.
            Assert.Equal("TjalfesMarrowMould_TM:1:0:False,Flint:2:0:True", Costs(RecipeOf("TjalfesMarrowCast_TM")));
            Assert.Contains("The settings of the server were received: speed +25%", log.ToString());
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            Load();
            Player player = Wear("TjalfesMarrow");
            Object.Destroy(plugin);
            // With the plugin gone, a worn amulet gives the untouched game values, so its patches
            // no longer run.
            Assert.Equal("0.00 0.00 0.00 1.00 100/100", Values(player));
        }
    }
}
