/*
 * Drives a placed hub through the game's own entry points and checks the results in the factory
 * pools. It covers placement, how slot recipes lay out the 60 storage grids, one feeding frame
 * followed by a 60-tick craft, recipe changes and dismantling that send items back to storage or
 * the player's package, save and reload, the sign and animation, and inserters aimed at the hub.
 * Each test first calls Host.NewSession, which ends the previous game, so no hub carries over
 * between tests. The LDB tables are shared, though, and one test adds recipes 9901 and 9902 to
 * them.
 */
using System.Linq;
using DSPMolecularHub;
using Xunit;

/// <summary>The hub at run time: placing, slot recipes and layout, the production drive, dismantling, reload, sign, inserters.</summary>
[Collection("host")]
public class RuntimeTests
{
    /// <summary>
    /// Returns a reference into the assembler pool, so writes such as replicating = true reach the
    /// pool entry that the game's tick reads.
    /// </summary>
    private static ref AssemblerComponent Slot(PlanetFactory f, HubComponent hub, int i) { return ref f.factorySystem.assemblerPool[hub.GetSlotPoolId(i)]; }

    /// <summary>
    /// One filter per grid in storage order; 0 marks a grid with no filter.
    /// </summary>
    private static int[] Filters(StorageComponent st) { return st.grids.Select(g => g.filter).ToArray(); }

    [Fact]
    public void Placing_a_hub_gives_it_a_60_grid_storage_and_8_detached_slots()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        // Single fails on zero or on several hubs, so the registry must hold only this session's
        // hub.
        HubComponent hub = Assert.Single(HubRegistry.All);
        Assert.Equal(id, hub.entityId);
        Assert.Equal(60, Host.StorageOf(f, id).size);
        // The entity gets no assembler of its own. The eight slots are separate pool entries with
        // entityId 0 that draw on the hub's power consumer.
        Assert.Equal(0, f.entityPool[id].assemblerId);
        int[] pools = Enumerable.Range(0, 8).Select(hub.GetSlotPoolId).ToArray();
        Assert.Equal(8, pools.Distinct().Count(p => p > 0));
        Assert.All(pools, p => Assert.True(f.factorySystem.assemblerPool[p].id == p && f.factorySystem.assemblerPool[p].entityId == 0
                                           && f.factorySystem.assemblerPool[p].pcId == f.entityPool[id].powerConId));
    }

    [Fact]
    public void A_slot_recipe_lays_out_sorted_inputs_then_products_and_bans_the_rest()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        Assert.True(hub.TrySetSlotRecipe(0, 4, out _));   // 1301 + 1201 -> 1305
        Assert.True(hub.TrySetSlotRecipe(1, 2, out _));   // 1101 -> 1201
        StorageComponent st = Host.StorageOf(f, id);
        // Inputs from all slots come first, deduplicated and sorted by id: 1101 (slot 1), 1201 and
        // 1301 (slot 0). Products follow in slot order: 1305, then 1201. So 1201 holds two grids,
        // index 1 as an input of slot 0 and index 4 as slot 1's product. In the 9902 case below,
        // by contrast, a product that is an input of its own recipe shares that grid.
        Assert.Equal(new[] { 1101, 1201, 1301, 1305, 1201 }, Filters(st).Take(5));
        Assert.All(Filters(st).Skip(5), x => Assert.Equal(0, x));
        Assert.Equal(100, st.grids[3].stackSize);
        Assert.Equal(EStorageType.DeliveryFiltered, st.type);
        // 60 grids less the 5 in use leaves 55 banned.
        Assert.Equal(55, st.bans);
        Assert.Equal(4, Slot(f, hub, 0).recipeId);
        // The slot's requires list keeps the recipe's own order, 1301 then 1201, unlike the sorted
        // grid order.
        Assert.Equal(new[] { 1301, 1201 }, Slot(f, hub, 0).recipeExecuteData.requires);
    }

    [Fact]
    public void A_frame_feeds_slots_from_storage_and_moves_products_to_their_grid_with_inc()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        hub.SetSlotRecipe(0, 2);
        StorageComponent st = Host.StorageOf(f, id);
        st.AddItem(1101, 20, 40, out _);
        Host.Frames(1);
        // The first frame hands the slot the larger of HoldMul and HoldFloor ingots. They were
        // added with 40 inc over 20 items, so each carries 2 and incServed is twice the count.
        int hold = System.Math.Max(HotTune.HoldMul, HotTune.HoldFloor);
        Assert.Equal(hold, Slot(f, hub, 0).served[0]);
        Assert.Equal(hold * 2, Slot(f, hub, 0).incServed[0]);
        Assert.Equal(20 - hold, st.GetItemCount(1101));
        Host.Frames(59);   // the game's tick takes an ingot and crafts a gear in 60 ticks
        Assert.Equal(0, st.GetItemCount(1201));
        Host.Frames(1);
        Assert.Equal(0, Slot(f, hub, 0).produced[0]);
        // Frame 61 empties the slot's produced counter into grid 1, the 1201 grid, and the gear
        // keeps inc 2 from its ingot.
        Assert.Equal((1201, 1, 2), (st.grids[1].itemId, st.grids[1].count, st.grids[1].inc));
    }

    [Fact]
    public void Changing_a_recipe_returns_slot_buffers_to_storage_and_displaced_stock_to_the_player()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        hub.SetSlotRecipe(0, 2);
        StorageComponent st = Host.StorageOf(f, id);
        st.AddItem(1101, 10, 0, out _);
        st.AddItem(1201, 7, 0, out _);
        Host.Frames(1);
        Slot(f, hub, 0).produced[0] = 2;
        Assert.True(hub.TrySetSlotRecipe(0, 1, out _));   // 1001 -> 1101: gears have no grid any more
        Assert.Equal(new[] { 1001, 1101 }, Filters(st).Take(2));
        Assert.Equal(10, st.GetItemCount(1101));
        Assert.Equal(0, st.GetItemCount(1201));
        // The 7 stored gears plus the 2 set as produced make 9. They go to the package because the
        // new layout has no 1201 grid, while the ingots the slot held return to storage, bringing
        // 1101 back to 10.
        Assert.Equal(9, GameMain.mainPlayer.package.GetItemCount(1201));
        Assert.All(Slot(f, hub, 0).served, s => Assert.Equal(0, s));
    }

    [Fact]
    public void A_rejected_type_or_a_layout_beyond_60_grids_leaves_the_slot_unchanged()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        hub.SetSlotRecipe(0, 2);
        int[] before = Filters(Host.StorageOf(f, id));
        // A recipe of 58 inputs and one product needs 58 + 1 + 2 reserved = 61 grids.
        LDB.recipes.Add(new RecipeProto { ID = 9901, Name = "Too wide", Type = ERecipeType.Assemble, TimeSpend = 60,
            Items = Enumerable.Range(9000, 58).ToArray(), ItemCounts = Enumerable.Repeat(1, 58).ToArray(), Results = new[] { 9100 }, ResultCounts = new[] { 1 } });
        // Recipe 5 and the 58-input recipe both fail with a reason, and neither touches slot 0's
        // recipe or any grid filter.
        foreach (int rid in new[] { 5, 9901 })
        {
            Assert.False(hub.TrySetSlotRecipe(0, rid, out string reason));
            Assert.NotEmpty(reason);
            Assert.Equal(2, hub.GetSlotRecipe(0));
            Assert.Equal(before, Filters(Host.StorageOf(f, id)));
        }
        // Slot 1 cannot take recipe 9901 either while slot 0 holds recipe 2, and it keeps the
        // value 0 that an unset slot reads.
        Assert.False(hub.TrySetSlotRecipe(1, 9901, out _));
        Assert.Equal(0, hub.GetSlotRecipe(1));
        // 57 inputs and 2 products need 61 grids; the product that is also an input shares its grid, and 60 fit.
        LDB.recipes.Add(new RecipeProto { ID = 9902, Name = "Just fits", Type = ERecipeType.Assemble, TimeSpend = 60,
            Items = Enumerable.Range(9000, 57).ToArray(), ItemCounts = Enumerable.Repeat(1, 57).ToArray(), Results = new[] { 9100, 9000 }, ResultCounts = new[] { 1, 1 } });
        Assert.True(hub.TrySetSlotRecipe(0, 9902, out _));
        // Recipe 9902 replaces recipe 2 in slot 0. It needs 57 input grids for 9000 to 9056, one
        // for 9100 and none extra for 9000, leaving the last two of the 60 unfiltered.
        Assert.Equal(Enumerable.Range(9000, 57).Append(9100).Append(0).Append(0), Filters(Host.StorageOf(f, id)));
    }

    [Fact]
    public void When_shared_grids_run_short_whole_stacks_go_back_to_the_player()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        StorageComponent st = Host.StorageOf(f, id);
        Assert.Equal(6000, st.AddItem(1101, 6000, 0, out _));
        Assert.True(HubRegistry.FindByEntity(f, id).TrySetSlotRecipe(0, 2, out _));   // 1101 -> 1201 leaves 58 free grids
        // Before any recipe, all 60 grids take ingots: 6000 in total, 100 per grid. The recipe
        // filters grid 0 to 1101 and grid 1 to 1201, so ingots may stay only in grid 0 and the 58
        // free grids, 5900 in all. The 100 ingots in grid 1 go to the player as one whole stack.
        Assert.Equal(5900, st.GetItemCount(1101));
        Assert.Equal(100, GameMain.mainPlayer.package.GetItemCount(1101));
        Assert.Equal(0, st.grids[1].count);
    }

    [Fact]
    public void Dismantling_returns_storage_and_slot_buffers_to_the_player_and_frees_the_slots()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        hub.SetSlotRecipe(0, 2);
        Host.StorageOf(f, id).AddItem(1101, 30, 0, out _);
        Host.StorageOf(f, id).AddItem(1001, 5, 0, out _);
        Host.Frames(1);
        Slot(f, hub, 0).produced[0] = 2;
        int[] pools = Enumerable.Range(0, 8).Select(hub.GetSlotPoolId).ToArray();
        f.RemoveEntityWithComponents(id);
        StorageComponent pkg = GameMain.mainPlayer.package;
        // The ingots come back as 30 whether they sat in storage or in the slot's served buffer,
        // together with the 5 ore and the 2 produced gears.
        Assert.Equal((30, 5, 2), (pkg.GetItemCount(1101), pkg.GetItemCount(1001), pkg.GetItemCount(1201)));
        Assert.All(pools, p => Assert.Equal(0, f.factorySystem.assemblerPool[p].id));
        Assert.Empty(HubRegistry.All);
    }

    [Fact]
    public void Leaving_the_game_clears_the_hubs_and_loading_the_save_brings_them_back()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubRegistry.FindByEntity(f, id).SetSlotRecipe(0, 2);
        Host.StorageOf(f, id).AddItem(1101, 30, 0, out _);
        Host.Frames(1);
        int cursor = f.factorySystem.assemblerCursor;
        GameSave.SaveCurrentGame("rt-reload");
        GameMain.End();
        Assert.Empty(HubRegistry.All);
        Assert.True(GameSave.LoadCurrentGame("rt-reload"));
        f = GameMain.localPlanet.factory;
        HubComponent hub = Assert.Single(HubRegistry.All);
        Assert.Equal((id, 2), (hub.entityId, hub.GetSlotRecipe(0)));
        // After the reload the hub reclaims pool ids 1 to 8, the first eight entries the new
        // session's hub took.
        Assert.Equal(Enumerable.Range(1, 8), Enumerable.Range(0, 8).Select(hub.GetSlotPoolId));
        Assert.Equal(cursor, f.factorySystem.assemblerCursor);   // the saved slots are claimed, none made anew
        // Ingots are split between storage and slot 0's served buffer, but their total survives
        // the save.
        Assert.Equal(30, Host.StorageOf(f, id).GetItemCount(1101) + Slot(f, hub, 0).served[0]);
        Assert.Equal(new[] { 1101, 1201 }, Filters(Host.StorageOf(f, id)).Take(2));
    }

    [Fact]
    public void After_a_frame_the_sign_shows_the_first_recipe_and_slot_count_and_the_anim_follows_work()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        hub.SetSlotRecipe(0, 2);
        hub.SetSlotRecipe(1, 3);
        f.entitySignPool[id].signType = 4;   // the game flags the building (e.g. low power)
        f.entityAnimPool[id].prepare_length = 1f;
        f.entityAnimPool[id].working_length = 2f;
        Slot(f, hub, 1).replicating = true;   // the game's assembler is crafting in slot 1
        Host.Frames(1);
        SignData s = f.entitySignPool[id];
        // The hub's frame overwrites the sign type 4 set above with 0. iconId0 matches slot 0's
        // recipe 2, and count0 matches the two slots holding recipes.
        Assert.Equal((0u, 2u, 2u, 2f), (s.signType, s.iconType, s.iconId0, s.count0));
        // Slot 1 is marked as replicating, so the animation enters state 1 and its time advances.
        Assert.Equal(1u, f.entityAnimPool[id].state);
        Assert.True(f.entityAnimPool[id].time > 0f);
    }

    [Fact]
    public void An_inserter_aimed_at_the_hub_stops_caring_for_needs_and_delivers_only_what_the_grids_allow()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubRegistry.FindByEntity(f, id).SetSlotRecipe(0, 2);
        FactorySystem fs = f.factorySystem;
        int[] ins = new int[2];
        for (int k = 0; k < 2; k++)
        {
            int e = f.AddEntityDataWithComponents(new EntityData { protoId = 2014 }, 0);
            ins[k] = fs.NewInserterComponent(e, id);
            // An inserter aimed at the hub is created with careNeeds off, and the hub's
            // entityNeeds stay all zero.
            Assert.False(fs.inserterPool[ins[k]].careNeeds);
        }
        Assert.All(f.entityNeeds[id], n => Assert.Equal(0, n));
        fs.inserterPool[ins[0]].filter = 1101;
        fs.inserterPool[ins[1]].filter = 1001;   // no grid takes ore: the front grids are filtered, the rest banned
        Host.Frames(3);
        StorageComponent st = Host.StorageOf(f, id);
        AssemblerComponent slot = Slot(f, HubRegistry.FindByEntity(f, id), 0);   // the slot draws the ingots and starts a gear
        // Three frames bring three ingots in all. They are counted wherever they ended up: in grid
        // 0, in the slot's served buffer, or one taken by a craft that has started.
        Assert.Equal((1101, 3), (st.grids[0].itemId, st.grids[0].count + slot.served[0] + (slot.replicating ? 1 : 0)));
        Assert.Equal(0, st.GetItemCount(1001));
    }
}
