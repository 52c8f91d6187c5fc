/*
 * Checks how the plugin turns its config values into recipes, crafting stations and player values,
 * and which fallbacks it takes when prefabs are missing. Each fact calls Load from the PluginTest
 * base, sometimes with a callback that changes the prefab lists first. It then sets config values
 * and compares the recipe, the player's values or the count of warnings containing a given text.
 */
using UnityEngine;
using Xunit;

namespace TjalfesMarrow.Tests
{
    public class RuleTests : PluginTest
    {
        [Fact]
        public void IngredientsAreReadLeniently()
        {
            Load();
            Plugin.MouldNeeded.Value = false;
            Recipe recipe = RecipeOf("TjalfesMarrow");
            // Names match case-insensitively and "Pearl" resolves to AmberPearl. The amount x
            // becomes 1 and the per-level -2 becomes 0. Scrap matches no item, so it is dropped
            // with one warning suggesting LeatherScraps.
            Plugin.Ingredients.Value = "Flint, amberpearl:x:-2, LEATHERSCRAPS:0:3, Pearl:2, Scrap:4, BoneFragments:4:1";
            Assert.Equal("Flint:1:0:True,AmberPearl:1:0:True,LeatherScraps:1:3:True,AmberPearl:2:0:True,BoneFragments:4:1:True", Costs(recipe));
            Assert.Equal(1, Warnings("no item called 'Scrap' (ingredients). Similar names: LeatherScraps"));
            // An empty list leaves the recipe with no resources at all.
            Plugin.Ingredients.Value = "";
            Assert.Empty(recipe.m_resources);
        }

        [Fact]
        public void StationsAreFoundByShortOrPrefabName()
        {
            Load();
            Recipe recipe = RecipeOf("TjalfesMarrow");
            // Mixed case still finds the "blackforge" prefab.
            Plugin.Station.Value = "bLaCkFoRgE";
            Assert.Equal("blackforge", recipe.m_craftingStation.name);
            // The Frost Foundry exists but is not accepted as a crafting station, so the recipe
            // gets none and a warning is logged.
            Plugin.Station.Value = "piece_FrostFoundry";
            Assert.Null(recipe.m_craftingStation);
            Plugin.Station.Value = "piece_workbench";
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            // Padded "none" and the empty string both give no station without a warning, so only
            // the Frost Foundry warning is counted below.
            Plugin.Station.Value = " none ";
            Assert.Null(recipe.m_craftingStation);
            Plugin.Station.Value = "";
            Assert.Null(recipe.m_craftingStation);
            Assert.Equal(1, Warnings("no crafting station called"));
            Assert.Equal(1, Warnings("no crafting station called 'piece_FrostFoundry'"));
            // A level of 0 is raised to the minimum of 1.
            Plugin.StationLevel.Value = 0;
            Assert.Equal(1, recipe.m_minStationLevel);
        }

        [Fact]
        public void BonusesHaveTheirLimits()
        {
            Load();
            Player player = Wear("TjalfesMarrow");
            // Every value is set far outside its range, so the expected string holds only the
            // clamped results.
            Plugin.SpeedBonus.Value = Plugin.ExploreBonus.Value = Plugin.StaminaRegenBonus.Value = -200f;
            Plugin.RunSaving.Value = 300f;
            Plugin.JumpSaving.Value = -300f;
            Assert.Equal("-0.90 -1.00 1.00 0.10 10/100", Values(player));
        }

        [Fact]
        public void OnlyTheLocalPlayerWearingTheAmuletGetsTheEffect()
        {
            Load();
            // Wearing nothing or a different trinket leaves the baseline values.
            Assert.Equal("0.00 0.00 0.00 1.00 100/100", Values(Wear(null)));
            Assert.Equal("0.00 0.00 0.00 1.00 100/100", Values(Wear("TrinketBloodGoldHealth")));
            Wear("TjalfesMarrow");
            // A non-local wearer gets no bonuses, even while the local player wears the amulet.
            Assert.Equal("0.00 0.00 0.00 1.00 150/100", Values(Wear("TjalfesMarrow", local: false)));
        }
    }

    public class FallbackTests : PluginTest
    {
        /// <summary>
        /// Removes the prefab from both ObjectDB and ZNetScene, so neither lookup can find it.
        /// </summary>
        private static void Remove(string name)
        {
            ObjectDB.instance.m_items.RemoveAll(i => i.name == name);
            ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == name);
        }

        [Fact]
        public void WithoutMoldSmallPartsTheMouldIsMadeFromFlint()
        {
            Load(() =>
            {
                // Flint gets a Renderer so the mould can be shown to be built from it.
                Prefab("Flint").AddComponent<Renderer>();
                Remove("MoldSmallParts");
            });
            Assert.NotNull(Prefab("TjalfesMarrowMould_TM").GetComponent<Renderer>());
            Assert.True(RecipeOf("TjalfesMarrowCast_TM").m_enabled);
        }

        [Fact]
        public void WithoutAMouldTheAmuletsOwnRecipeIsUsed()
        {
            Load(() =>
            {
                Remove("MoldSmallParts");
                Remove("Flint");
            });
            Assert.Null(Prefab("TjalfesMarrowMould_TM"));
            Assert.True(RecipeOf("TjalfesMarrow").m_enabled);
            Assert.False(RecipeOf("TjalfesMarrowCast_TM").m_enabled);
            Assert.Equal(1, Warnings("None of MoldSmallParts, Flint exists: the mould could not be made"));
        }

        [Fact]
        public void WithoutTheFrostFoundryNoConversionIsAdded()
        {
            // The foundry is kept outside the callback so its CookingStation can still be checked
            // after it leaves the scene.
            GameObject foundry = null;
            Load(() =>
            {
                foundry = ZNetScene.instance.GetPrefab("piece_FrostFoundry");
                ZNetScene.instance.m_prefabs.Remove(foundry);
            });
            Assert.Empty(foundry.GetComponent<CookingStation>().m_conversion);
            Assert.Equal(1, Warnings("The Frost Foundry 'piece_FrostFoundry' was not found as a cooking station"));
        }
    }
}
