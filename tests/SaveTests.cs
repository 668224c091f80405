/*
 * Checks that hub data survives a save and reload, that a save with its plug-in block cut off
 * still loads cleanly, and that copying a hub's slot recipes reaches another hub by paste or by
 * building from a ghost. Each case starts from SessionWithRecipes, places hubs through Host and
 * runs frames so the hub code acts on what was set. State packs the exported arrays of two hubs so
 * one equality compares recipes, pool ids and feed levels together. Copy and paste go through the
 * game's BuildingParameters.template, whose content holds the MHUB1 text that
 * HubCopyPaste.TryDecode parses.
 */
using System;
using System.IO;
using DSPMolecularHub;
using UnityEngine;
using Xunit;

/// <summary>Saving and loading the hubs and copy/paste of their slot recipes.</summary>
[Collection("host")]
public class SaveTests
{
    /// <summary>
    /// The cases reuse the entity ids taken before a reload, so they rely on a hub keeping its
    /// entity id across save and load.
    /// </summary>
    private static HubComponent Hub(PlanetFactory f, int entityId) { return HubRegistry.FindByEntity(f, entityId); }

    private static PlanetFactory SessionWithRecipes()
    {
        PlanetFactory f = Host.NewSession();
        // The cases set only recipes 2, 3 and 4 on slots; the paste case removes 4 again to see a
        // locked recipe skipped.
        foreach (int r in new[] { 2, 3, 4 }) GameMain.history.recipeUnlocked.Add(r);
        return f;
    }

    /// <summary>
    /// Hub a's recipes, pool ids and feed levels come first, then hub b's recipes and pool ids.
    /// Assert.Equal compares each array element by element, so a change in any one slot fails the
    /// comparison.
    /// </summary>
    private static int[][] State(PlanetFactory f, int a, int b)
    {
        return new[] { Hub(f, a).ExportRecipes(), Hub(f, a).ExportSlotPoolIds(), Hub(f, a).ExportSlotFeedLevels(),
                       Hub(f, b).ExportRecipes(), Hub(f, b).ExportSlotPoolIds() };
    }

    [Fact]
    public void Save_leave_and_load_brings_back_both_hubs_recipes_slots_and_feed_levels()
    {
        PlanetFactory f = SessionWithRecipes();
        int a = Host.PlaceHub(f), b = Host.PlaceHub(f);
        Hub(f, a).SetSlotRecipe(0, 2);
        Hub(f, a).SetSlotRecipe(3, 4);
        Hub(f, b).SetSlotRecipe(7, 3);
        byte rest = 0;
        f.InsertInto(a, 0, 1101, 4, 8, ref rest);   // an inserter brings 4 ingots sprayed to level 2; the drive feeds slot 0
        // Two frames let the drive take the inserted stock into slot 0, so its feed level reads 2
        // before the save.
        Host.Frames(2);
        int[][] before = State(f, a, b);
        Assert.Equal(2, before[2][0]);

        GameMain.data.localPlanet = null;   // the player saves from space
        Assert.True(GameSave.SaveCurrentGame("sv-two-hubs"));
        // Ending the session before loading means the compared state has to be rebuilt by the
        // load.
        GameMain.End();
        Assert.True(GameSave.LoadCurrentGame("sv-two-hubs"));
        Host.Frames(2);

        // The factory is fetched again from the local planet, because f belongs to the ended
        // session.
        Assert.Equal(before, State(GameMain.localPlanet.factory, a, b));
    }

    [Fact]
    public void A_save_without_a_trailer_loads_with_no_hub_data_and_no_error()
    {
        PlanetFactory f = SessionWithRecipes();
        int a = Host.PlaceHub(f);
        Hub(f, a).SetSlotRecipe(0, 2);
        byte rest = 0;
        f.InsertInto(a, 0, 1101, 4, 8, ref rest);
        Host.Frames(2);
        Assert.True(GameSave.SaveCurrentGame("sv-plain"));
        // The file as the game alone writes it: the plug-in's block cut off, the header's length set back.
        string path = GameSave.SavePath("sv-plain");
        byte[] all = File.ReadAllBytes(path);
        // The last 12 bytes are a trailer whose first int is the plug-in block's length. For
        // example, a 10,000-byte file with a 488-byte block gives 10,000 - 12 - 488 = 9,500 bytes
        // of game data.
        long gameLen = all.Length - 12 - BitConverter.ToInt32(all, all.Length - 12);
        File.WriteAllBytes(path, all[..(int)gameLen]);
        // The header's 8-byte length at offset 6 is overwritten so it matches the shortened file.
        using (var fs = new FileStream(path, FileMode.Open)) { fs.Seek(6, SeekOrigin.Begin); fs.Write(BitConverter.GetBytes(gameLen)); }

        // Console output is captured during the load so error lines can be checked; the finally
        // restores the console even if the load assert throws.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Assert.True(GameSave.LoadCurrentGame("sv-plain"));
            Host.Frames(2);
        }
        finally { Console.SetOut(console); }

        Assert.DoesNotContain("[Error", log.ToString());
        HubComponent hub = Hub(GameMain.localPlanet.factory, a);
        Assert.Equal(2, hub.GetSlotRecipe(0));   // the slot itself is the game's own data
        // Every feed level reads -1, so a save without hub data leaves the levels unset rather
        // than zero.
        Assert.All(hub.ExportSlotFeedLevels(), v => Assert.Equal(-1, v));
    }

    [Fact]
    public void Copy_a_hub_and_paste_onto_another_sets_the_same_recipes()
    {
        PlanetFactory f = SessionWithRecipes();
        int a = Host.PlaceHub(f), b = Host.PlaceHub(f);
        Hub(f, a).SetSlotRecipe(1, 3);
        Hub(f, a).SetSlotRecipe(5, 4);
        Hub(f, b).SetSlotRecipe(2, 2);

        Assert.True(BuildingParameters.template.CopyFromFactoryObject(a, f));
        // After the tag come eight comma-separated recipe ids, one per slot with 0 for an empty
        // slot; here slots 1 and 5 hold 3 and 4.
        Assert.Equal("MHUB1:0,3,0,0,0,4,0,0", BuildingParameters.template.content);
        Assert.Equal(Localization.Translate(HubConst.CopyTipKey), BuildingParameters.template.CopiedTipText());
        Assert.True(BuildingParameters.template.PasteToFactoryObject(b, f));
        Assert.Equal(Localization.Translate(HubConst.PasteTipKey), BuildingParameters.template.PastedTipText());
        // Hub b's own recipe in slot 2 is gone too, so a paste replaces every slot, including
        // those that are empty in the copy.
        Assert.Equal(Hub(f, a).ExportRecipes(), Hub(f, b).ExportRecipes());
    }

    [Fact]
    public void A_hub_built_from_a_ghost_with_copied_recipes_gets_them_when_placed()
    {
        PlanetFactory f = SessionWithRecipes();
        int a = Host.PlaceHub(f);
        Hub(f, a).SetSlotRecipe(0, 4);
        Hub(f, a).SetSlotRecipe(6, 2);
        PlayerAction_Build tool = GameMain.mainPlayer.controller.actionBuild;

        BuildingParameters.template.CopyFromFactoryObject(a, f);
        // 6007 is the proto id that the probes and the self-test report for a hub.
        int ghost = tool.CreatePrebuild(6007, new Vector3(0f, 200f, 10f));
        tool.Close();
        Assert.Equal("", BuildingParameters.template.content);   // closing the tool drops the payload
        // The built hub still gets a's recipes although the template was emptied, so the payload
        // had to be kept on the ghost when it was created.
        int built = f.BuildFinally(ghost);

        Assert.Equal(Hub(f, a).ExportRecipes(), Hub(f, built).ExportRecipes());
    }

    [Fact]
    public void Paste_skips_locked_recipes_and_a_payload_never_reaches_another_building()
    {
        PlanetFactory f = SessionWithRecipes();
        int a = Host.PlaceHub(f), b = Host.PlaceHub(f);
        // An ordinary assembler given recipe 2, so the test can see that a paste onto it changes
        // nothing.
        int asm = f.AddEntityDataWithComponents(new EntityData { protoId = 2318, modelIndex = 456 }, 0);
        f.factorySystem.assemblerPool[f.entityPool[asm].assemblerId].SetRecipe(2, f.entitySignPool);
        Hub(f, a).SetSlotRecipe(0, 3);
        Hub(f, a).SetSlotRecipe(1, 4);
        Hub(f, b).SetSlotRecipe(1, 2);
        // With recipe 4 locked, slot 1's 4 is skipped on paste and b keeps its own 2 there, while
        // slot 0 takes the 3.
        GameMain.history.recipeUnlocked.Remove(4);

        BuildingParameters.template.CopyFromFactoryObject(a, f);
        BuildingParameters.template.PasteToFactoryObject(b, f);
        Assert.Equal(new[] { 3, 2 }, Hub(f, b).ExportRecipes()[..2]);
        Assert.False(BuildingParameters.template.PasteToFactoryObject(asm, f));
        Assert.Equal(2, f.factorySystem.assemblerPool[f.entityPool[asm].assemblerId].recipeId);
    }

    [Theory]
    [InlineData("MHUB1:1,2,3,4,5,6,7")]
    [InlineData("MHUB1:1,2,3,4,5,6,7,8,9")]
    [InlineData("MHUB1:1,2,3,4,5,6,7,8,")]
    [InlineData("MHUB1:1,2,3,4,5,6,7,1000001")]
    public void A_payload_with_a_wrong_field_count_or_too_large_an_id_is_refused(string payload)
    {
        // Seven or nine fields, a trailing empty field and an id of 1000001 are each refused;
        // eight ids, as in the copy case, is the accepted shape.
        Assert.False(HubCopyPaste.TryDecode(payload, out _));
    }
}
