/*
 * Checks the content the plug-in has registered once the shared Host fixture has run. It covers
 * item 6007, recipe 163 and tech 1993 with their fixed values, a list of Harmony-patched game
 * methods, and the prefab that model 666 and item 6007 share, turned into a powered 60-grid
 * storage with renamed, tinted materials. Neither test starts a game session: both only read state
 * the Host constructor set up once for the "host" collection.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

[Collection("host")]
public class ContentTests
{
    [Fact]
    public void Awake_registers_item_recipe_tech_and_applies_patches()
    {
        ItemProto item = LDB.items.Select(6007);
        Assert.NotNull(item);
        RecipeProto recipe = LDB.recipes.Select(163);
        Assert.Equal(new[] { 2305, 1305, 2014 }, recipe.Items);
        Assert.Equal(new[] { 8, 16, 20 }, recipe.ItemCounts);
        Assert.Equal(new[] { 6007 }, recipe.Results);
        Assert.Equal(240, recipe.TimeSpend);
        TechProto tech = LDB.techs.Select(1993);
        Assert.Equal(new[] { 1705 }, tech.PreTechs);
        Assert.Empty(tech.PreTechsImplicit);
        Assert.Equal(new[] { 6006 }, tech.Items);
        Assert.Equal(new[] { 2000 }, tech.ItemPoints);
        Assert.Contains(163, tech.UnlockRecipes);
        // Each patched method is named only by its declaring type and method name, so any overload
        // of a listed method also satisfies the check. Harmony patches are process-wide, so the
        // result does not depend on test order.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (string m in new[] { "UIGame._OnUpdate", "PlanetFactory.AddEntityDataWithComponents", "PlanetFactory.InsertInto",
                                     "UIStorageWindow.OnSortClick", "GameSave.SaveCurrentGame", "UIButton.LateUpdate",
                                     "FactorySystem.SetInserterInsertTarget", "BuildingParameters.CopyFromFactoryObject", "Localization.Translate" })
            Assert.Contains(m, patched);
    }

    [Fact]
    public void Loading_finished_turns_the_model_into_a_60_grid_storage()
    {
        PrefabDesc[] descs = { LDB.models.Select(666).prefabDesc, LDB.items.Select(6007).prefabDesc };
        foreach (PrefabDesc d in descs)
        {
            Assert.Equal(360000L, d.workEnergyPerTick);
            Assert.Equal(7200L, d.idleEnergyPerTick);
            Assert.True(d.isPowerConsumer && d.isStorage && !d.isAssembler);
            // Only the product of columns and rows is fixed, so 10 by 6 passes as well as 6 by 10.
            Assert.Equal(60, d.storageCol * d.storageRow);
            Assert.True(d.multiLevel);
            Assert.Equal(5f, d.lapJoint.y);
            // The expected recipe type is read from item 2318's prefab rather than written out, so
            // the test follows whatever that prefab holds.
            Assert.Equal(LDB.items.Select(2318).prefabDesc.assemblerRecipeType, d.assemblerRecipeType);
        }
        Assert.Equal(new[] { 23, 22, 11, 12 }, LDB.items.Select(6007).DescFields);
        var mats = LDB.models.Select(666).prefabDesc.materials;
        Assert.All(mats, m => Assert.EndsWith("-molecularhub", m.name));
        Assert.Equal(DSPMolecularHub.HubConst.TintTeal, mats[0].GetColor("_Color"));
        Assert.Equal(DSPMolecularHub.HubConst.TintGold, mats[mats.Length - 1].GetColor("_Color"));
        // Model 456 keeps its own material names, so the suffix and the tints must sit on model
        // 666's materials alone.
        Assert.DoesNotContain(LDB.models.Select(456).prefabDesc.materials, m => m.name.EndsWith("-molecularhub"));
    }
}
