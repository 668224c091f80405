/*
 * Exercises the hub window inside a host session. The cases cover opening it by inspecting a hub,
 * every way it closes, dragging it, picking and clearing slot recipes, moving stock between hub
 * and package, the storage button, the right-click assembler mirror, the storage-window guard and
 * repairs to the game's build menu and buttons. OpenHub resets the shared static fields, so each
 * case or sub-case that calls it starts with a new session and one hub whose window is open.
 * Controls are found by path under the window's panel and clicked by calling every click handler
 * on them; Host.Frames runs the per-frame updates that refresh the labels.
 */
using System.Linq;
using DSPMolecularHub;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Btn = UnityEngine.EventSystems.PointerEventData.InputButton;

/// <summary>The hub window, the storage button, the right-click mirror, the storage-window guard, game-UI fixes.</summary>
[Collection("host")]
public class WindowTests
{
    /// <summary>
    /// Set by OpenHub and read by the helpers below; the first case sets f itself because it places
    /// two hubs.
    /// </summary>
    private static PlanetFactory f;
    private static int hubEntity;
    private static HubComponent hub;
    private static UIGame Ui => UIRoot.instance.uiGame;
    private static Player P => GameMain.mainPlayer;
    /// <summary>
    /// Looked up on each use from the current f and hubEntity, so it follows whichever session
    /// OpenHub last made.
    /// </summary>
    private static StorageComponent HubStorage => Host.StorageOf(f, hubEntity);

    /// <summary>A fresh session with a placed hub, inspected as the player's click does, and one frame run.</summary>
    private static void OpenHub()
    {
        f = Host.NewSession();
        hubEntity = Host.PlaceHub(f);
        hub = HubRegistry.FindByEntity(f, hubEntity);
        // The window opens a frame after inspection, as the first case checks, so one frame is run
        // before the caller looks at it.
        Inspect(hubEntity);
        Host.Frames(1);
    }

    private static void Inspect(int entity) { P.controller.actionInspect.SetInspectee(EObjectType.Entity, entity); }

    /// <summary>
    /// Paths are relative to the panel, so grid/slot0 means panel/grid/slot0; Transform.Find
    /// returns null for a wrong path, and the caller then fails on it.
    /// </summary>
    private static Transform Ctl(string path) { return HubWindow.Instance.transform.Find("panel/" + path); }

    private static string Txt(string path) { return Ctl(path).GetComponent<Text>().text; }

    /// <summary>A click as the event system delivers it: every click handler on the control gets the event.</summary>
    private static void Click(string path, Btn button = Btn.Left)
    {
        // A control may carry more than one click handler, so each gets the event; the button
        // field lets right clicks reach the mirror.
        foreach (IPointerClickHandler h in Ctl(path).gameObject.GetComponents<IPointerClickHandler>())
            h.OnPointerClick(new PointerEventData { button = button });
    }

    private static bool IsOpen => HubWindow.Instance.IsOpen;

    [Fact]
    public void Inspecting_a_hub_opens_its_window_on_the_next_frame()
    {
        f = Host.NewSession();
        int first = Host.PlaceHub(f), second = Host.PlaceHub(f);
        Assert.True(HubRegistry.FindByEntity(f, first).TrySetSlotRecipe(0, 2, out _));
        HubComponent hubB = HubRegistry.FindByEntity(f, second);
        // Hub b has recipe 2 on slots 0 and 1 and hub a only on slot 0, so the slot1 label tells
        // which hub the window shows.
        for (int s = 0; s < 2; s++) Assert.True(hubB.TrySetSlotRecipe(s, 2, out _));
        Inspect(second);
        Assert.False(IsOpen);
        Host.Frames(1);
        Assert.True(IsOpen);
        Assert.StartsWith("槽2 Gear", Txt("grid/slot1/label"));
        // Opening the hub window does not open the storage window too.
        Assert.False(Ui.storageWindow.active);
        // Twenty ingots let hub b's slots craft gears, so over 130 frames slot 0's rate moves off
        // 0.0/min.
        Host.StorageOf(f, second).AddItem(1101, 20, 0, out _);   // its slots craft gears
        Host.Frames(130);
        Assert.NotEqual("槽1 Gear 0.0/min", Txt("grid/slot0/label"));
        Inspect(first);
        Host.Frames(1);
        Assert.Equal("槽2（空）", Txt("grid/slot1/label"));
        Assert.Equal("槽1 Gear 0.0/min", Txt("grid/slot0/label"));   // the rate starts afresh for this hub
    }

    [Fact]
    public void The_window_closes_by_X_Esc_another_entity_shut_all_planet_change_and_leaving()
    {
        OpenHub();
        // The X clears the inspect target as well as closing the window.
        Click("bar/close");
        Assert.False(IsOpen);
        Assert.Equal(0, P.controller.actionInspect.inspectId);

        OpenHub();
        Host.Frames(1);
        Assert.True(IsOpen);
        Input.PressKey(KeyCode.Escape);
        Host.Frames(1);
        Assert.False(IsOpen);

        OpenHub();
        int box = f.AddEntityDataWithComponents(new EntityData { protoId = 2014 }, 0);
        f.factoryStorage.NewStorageComponent(box, 20);
        Inspect(box);
        // Inspecting another entity closes the hub window at once, without waiting for a frame.
        Assert.False(IsOpen);
        Assert.True(Ui.storageWindow.active);   // the game opened the box's window; it stays

        OpenHub();
        // An assembler entity opens the game's assembler window in place of the hub window.
        Inspect(f.AddEntityDataWithComponents(new EntityData { protoId = 2318 }, 0));
        Assert.False(IsOpen);
        Assert.True(Ui.assemblerWindow.active);

        OpenHub();
        Ui.ShutAllFunctionWindow();
        Assert.False(IsOpen);

        OpenHub();
        // Moving the local planet to another factory's planet closes the window on the next frame.
        GameMain.data.localPlanet = new PlanetFactory(new PlanetData { id = 104 }, 1).planet;
        Host.Frames(1);
        Assert.False(IsOpen);

        OpenHub();
        UIRoot.instance.CloseGameUI();
        Assert.False(IsOpen);
        // Closing the game UI also empties the hub registry.
        Assert.Empty(HubRegistry.All);
    }

    [Fact]
    public void Dragging_the_title_bar_moves_the_panel_in_canvas_units_but_a_press_on_a_button_does_not()
    {
        OpenHub();
        var bar = Ctl("bar").GetComponent<WindowDrag>();
        RectTransform panel = (RectTransform)HubWindow.Instance.transform.Find("panel");
        Vector2 start = panel.anchoredPosition;
        // At 3840x2160 a 40, -20 pixel drag moves the panel by 20, -10, so drag deltas are halved
        // into canvas units at this size; the finally restores the 1920x1080 the other cases run
        // at.
        Screen.width = 3840; Screen.height = 2160;
        try
        {
            bar.OnPointerDown(new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = Ctl("bar").gameObject } });
            bar.OnDrag(new PointerEventData { delta = new Vector2(40f, -20f) });
            Assert.Equal(start.x + 20f, panel.anchoredPosition.x, 3);
            Assert.Equal(start.y - 10f, panel.anchoredPosition.y, 3);
            // The moved position is kept in SavedPanelPos as well.
            Assert.Equal(panel.anchoredPosition.x, HubWindow.SavedPanelPos.x);
            // A press that starts on the close button's label starts no drag, so the following
            // drag leaves x where it was.
            bar.OnPointerDown(new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = Ctl("bar/close/closeLabel").gameObject } });
            bar.OnDrag(new PointerEventData { delta = new Vector2(40f, -20f) });
            Assert.Equal(start.x + 20f, panel.anchoredPosition.x, 3);
        }
        finally { Screen.width = 1920; Screen.height = 1080; }
    }

    [Fact]
    public void Picking_a_recipe_for_a_slot_sets_it_and_the_read_outs_follow()
    {
        OpenHub();
        // A left click on a slot opens the game's recipe picker, and Pick delivers a choice as the
        // picker would.
        Click("grid/slot0");
        Assert.True(UIRecipePicker.isOpened);
        UIRecipePicker.Pick(LDB.recipes.Select(2));
        Host.Frames(1);
        Assert.Equal(2, hub.GetSlotRecipe(0));
        Assert.Equal("槽1 Gear 0.0/min", Txt("grid/slot0/label"));
        // With recipe 2 set and nothing in stock, the first material cell shows a count of 0, the
        // hint names Iron Ingot, and the power read-out ends with 21.60 MW at 100%.
        Assert.Equal("外", Txt("matPanel/mat0/tag"));
        Assert.Equal("×0", Txt("matPanel/mat0/cnt"));
        Assert.Equal("仓库缺料：Iron Ingot", Txt("matPanel/inputHint"));
        Assert.EndsWith("/ 21.60 MW  (100%)", Txt("bar/power"));
        // After one frame, fifty ingots in the hub storage show as ×50 and the hint changes.
        HubStorage.AddItem(1101, 50, 0, out _);
        Host.Frames(1);
        Assert.Equal("×50", Txt("matPanel/mat0/cnt"));
        Assert.Equal("原料已齐", Txt("matPanel/inputHint"));
    }

    [Fact]
    public void Slot_edits_reject_research_recipes_and_clear_by_empty_pick_x_and_the_clear_button()
    {
        OpenHub();
        Click("grid/slot0");
        // Recipe 5 is a type the hub refuses: the slot stays 0 and a realtime tip says so.
        UIRecipePicker.Pick(LDB.recipes.Select(5));
        Assert.Equal(0, hub.GetSlotRecipe(0));
        Assert.Equal("分子装配枢纽不接受该类型配方", UIRealtimeTip.lastTip);
        // Slots 0, 1 and 2 take recipes 2, 3 and 4.
        for (int s = 0; s < 3; s++)
        {
            Click("grid/slot" + s);
            UIRecipePicker.Pick(LDB.recipes.Select(2 + s));
        }
        Click("grid/slot0");
        // Picking null empties the slot.
        UIRecipePicker.Pick(null);
        Assert.Equal(0, hub.GetSlotRecipe(0));
        // A slot's own clearX button empties that slot alone.
        Click("grid/slot1/clearX");
        Assert.Equal(0, hub.GetSlotRecipe(1));
        Click("grid/slot0");
        UIRecipePicker.Pick(LDB.recipes.Select(2));
        Click("grid/slot2");
        Click("grid/slot2");   // the second click closes the picker; the slot stays selected
        Assert.False(UIRecipePicker.isOpened);
        // With slot 2 still selected, the first clear empties only slot 2, leaving slot 0 at 2; a
        // second clear then also empties slot 0.
        Click("bar/clear");
        Assert.Equal(new[] { 2, 0, 0 }, new[] { hub.GetSlotRecipe(0), hub.GetSlotRecipe(1), hub.GetSlotRecipe(2) });
        Click("bar/clear");
        Assert.Equal(0, hub.GetSlotRecipe(0));
    }

    [Fact]
    public void Clicking_a_product_cell_moves_it_into_the_package()
    {
        OpenHub();
        Assert.True(hub.TrySetSlotRecipe(0, 2, out _));
        HubStorage.AddItem(1201, 7, 0, out _);
        Host.Frames(1);
        Assert.Equal("×7", Txt("prodPanel/prod0/cnt"));
        // The whole count moves: 7 reach the package and none remain in either hub stock or
        // storage, which is why the check below adds both.
        Click("prodPanel/prod0");
        Assert.Equal(7, P.package.GetItemCount(1201));
        Assert.Equal(0, hub.GetHubStock(1201) + HubStorage.GetItemCount(1201));
    }

    [Fact]
    public void Taking_out_with_a_full_package_leaves_the_rest_in_the_hub_and_a_blank_cell_takes_nothing()
    {
        OpenHub();
        Assert.True(hub.TrySetSlotRecipe(0, 2, out _));
        Assert.True(hub.TrySetSlotRecipe(1, 4, out _));
        Host.Frames(1);
        hub.SetSlotRecipe(1, 0);   // 1201 is now only slot 0's product, no longer an input
        HubStorage.AddItem(1201, 20, 0, out _);
        Host.Frames(1);
        // With only recipe 2 set, material cells 1 to 7 are empty, so each click takes nothing and
        // shows the empty-cell tip.
        for (int i = 1; i < 8; i++) Click("matPanel/mat" + i);
        Assert.Equal("该原料格为空", UIRealtimeTip.lastTip);
        Assert.Equal(0, P.package.GetItemCount(1201));
        // The filler items and the 60 ingots already in the package leave room for only 40 more,
        // so the click moves 40 of the 50 and 10 stay in the hub, as the tip reports.
        P.package.AddItem(1001, 119 * 100, 0, out _);
        P.package.AddItem(1101, 60, 0, out _);
        HubStorage.AddItem(1101, 50, 0, out _);
        Host.Frames(1);
        Click("matPanel/mat0");
        Assert.Equal(100, P.package.GetItemCount(1101));
        Assert.Equal(10, hub.GetHubStock(1101));
        Assert.StartsWith("背包已满：Iron Ingot ×10", UIRealtimeTip.lastTip);
    }

    [Fact]
    public void Fast_fill_in_and_take_out_move_stock_between_package_and_hub_while_the_window_is_open()
    {
        OpenHub();
        Assert.True(hub.TrySetSlotRecipe(0, 2, out _));
        // Thirty ingots carrying 60 spray points, and 10 of item 1001, which no slot uses.
        P.package.AddItem(1101, 30, 60, out _);
        P.package.AddItem(1001, 10, 0, out _);
        // With an item in hand the fill-in key puts stock in; emptying the hand later makes the
        // same key take out.
        P.SetHandItems(1101, 1, 0);
        P.controller.actionInspect.FastFillIn();
        Assert.Equal(30, HubStorage.GetItemCount(1101));
        Assert.Equal(0, P.package.GetItemCount(1101));
        Assert.Equal(10, P.package.GetItemCount(1001));   // no slot needs it
        P.controller.actionInspect.FastTakeOut();
        Assert.Equal(30, P.package.GetItemCount(1101));
        Assert.Equal(60, P.package.grids.Where(g => g.itemId == 1101).Sum(g => g.inc));   // sprayed stock keeps its points
        P.controller.actionInspect.FastFillIn();
        Assert.Equal(30, HubStorage.GetItemCount(1101));
        P.SetHandItems(0, 0, 0);
        P.controller.actionInspect.FastFillIn();   // empty hand: the fill-in key takes out
        Assert.Equal(30, P.package.GetItemCount(1101));
        // Once the window is closed the key no longer touches the hub, and the package keeps its
        // 30.
        Click("bar/close");
        P.SetHandItems(1101, 1, 0);
        P.controller.actionInspect.FastFillIn();
        Assert.Equal(30, P.package.GetItemCount(1101));
    }

    [Fact]
    public void The_storage_button_opens_the_storage_window_on_the_hub_storage_beside_the_hub_window()
    {
        OpenHub();
        // The storage button opens the game's storage window on the hub's own storage id, together
        // with the inventory, and leaves the hub window open.
        Click("bar/storage");
        Host.Frames(1);
        Assert.True(Ui.storageWindow.active);
        Assert.Equal(f.entityPool[hubEntity].storageId, Ui.storageWindow.storageId);
        Assert.True(Ui.inventoryOpened);
        Assert.True(IsOpen);
        // The game's conflict shutdown spares the hub window.
        Ui.ShutInventoryConflictsWindows();
        Assert.True(IsOpen);
        Ui.storageWindow._Close();
        // Once the storage window is closed, shutting all function windows closes the hub window
        // as well.
        Ui.ShutAllFunctionWindow();
        Assert.False(IsOpen);

        OpenHub();
        Click("bar/storage");
        // Closing the hub window also closes the storage window it opened.
        Click("bar/close");
        Assert.False(Ui.storageWindow.active);
    }

    [Fact]
    public void Right_click_on_a_slot_mirrors_it_in_the_assembler_window_until_that_closes()
    {
        OpenHub();
        Assert.True(hub.TrySetSlotRecipe(0, 2, out _));
        int pool = hub.GetSlotPoolId(0);
        HubStorage.AddItem(1101, 50, 0, out _);
        // A right click skips the picker and shows slot 0's pool entry in the game's assembler
        // window. While shown, the pool entry and the hub entity point at each other and the
        // window sits at y 140.
        Click("grid/slot0", Btn.Right);
        Assert.False(UIRecipePicker.isOpened);
        Assert.True(Ui.assemblerWindow.active);
        Assert.Equal(pool, Ui.assemblerWindow.assemblerId);
        Assert.Equal(hubEntity, f.factorySystem.assemblerPool[pool].entityId);
        Assert.Equal(pool, f.entityPool[hubEntity].assemblerId);
        Assert.Equal(140f, Ui.assemblerWindow.windowTrans.anchoredPosition.y);
        // Five frames with 50 ingots let the slot run while it is shown, and its recipe stays 2.
        Host.Frames(5);
        Assert.Equal(2, f.factorySystem.assemblerPool[pool].recipeId);
        int stock = hub.GetHubStock(1101);
        // Closing the assembler window unlinks both sides and keeps the hub stock and recipe. It
        // puts the window back at y 0 and leaves the hub window open.
        Ui.assemblerWindow._Close();
        Assert.Equal(stock, hub.GetHubStock(1101));
        Assert.Equal(0, f.factorySystem.assemblerPool[pool].entityId);
        Assert.Equal(0, f.entityPool[hubEntity].assemblerId);
        Assert.Equal(2, f.factorySystem.assemblerPool[pool].recipeId);
        Assert.Equal(0f, Ui.assemblerWindow.windowTrans.anchoredPosition.y);
        Assert.True(IsOpen);
        // The detached slot has no entity: the game's assembler window refuses it.
        Ui.assemblerWindow.assemblerId = pool;
        Ui.OpenAssemblerWindow();
        Assert.False(Ui.assemblerWindow.active);
        Assert.Equal(0, Ui.assemblerWindow.assemblerId);
        // Closing the hub window during a mirror puts the assembler window back where it was.
        Click("grid/slot0", Btn.Right);
        Click("bar/close");
        Assert.False(Ui.assemblerWindow.active);
        Assert.Equal(0f, Ui.assemblerWindow.windowTrans.anchoredPosition.y);
    }

    [Fact]
    public void The_storage_window_guard_blocks_edits_on_hub_storage_only()
    {
        OpenHub();
        Assert.True(hub.TrySetSlotRecipe(0, 2, out _));
        Click("bar/storage");
        UIStorageWindow w = Ui.storageWindow;
        // The hub storage is Filtered; the filter buttons and the bans slider must leave its
        // filters and bans as they were.
        Assert.Equal(EStorageType.Filtered, HubStorage.type);
        int[] filters = System.Array.ConvertAll(HubStorage.grids, g => g.filter);
        int bans = HubStorage.bans;
        w.OnFilterButton0Click(1201);
        w.OnFilterButton3Click(1201);
        w.OnBansSliderValueChange(1f);
        Assert.Equal(filters, System.Array.ConvertAll(HubStorage.grids, g => g.filter));
        Assert.Equal(bans, HubStorage.bans);
        // Refreshing the storage id puts the type back to Filtered after it was changed.
        HubStorage.type = EStorageType.Default;
        w.OnStorageIdChange();
        Assert.Equal(EStorageType.Filtered, HubStorage.type);
        // With debug on, the guard lets the edit through and the last grid takes filter 1201; the
        // finally turns debug off even if the click throws.
        HotTune.Debug = true;
        try { w.OnFilterButton3Click(1201); }
        finally { HotTune.Debug = false; }
        Assert.Equal(1201, HubStorage.grids[HubStorage.size - 1].filter);

        int box = f.AddEntityDataWithComponents(new EntityData { protoId = 2014 }, 0);
        StorageComponent other = f.factoryStorage.NewStorageComponent(box, 20);
        // Pointed at an ordinary 20-grid box, the same controls work: the first grid takes 1201
        // and a slider value of 15 leaves 5 bans.
        w.storageId = other.id;
        w.OnFilterButton0Click(1201);
        w.OnBansSliderValueChange(15f);
        Assert.Equal(1201, other.grids[0].filter);
        Assert.Equal(5, other.bans);
    }

    [Fact]
    public void Build_menu_gaps_are_filled_and_null_button_transitions_are_repaired_each_frame()
    {
        Host.NewSession();
        UIBuildMenu menu = Ui.buildMenu;
        // Every build-menu background slot is filled, icon 11 is invisible and ignores raycasts,
        // and the first button's transitions hold no nulls.
        Assert.All(menu.childBgs, img => Assert.NotNull(img));
        Assert.Equal(0f, menu.childIcons[11].color.a);
        Assert.False(menu.childIcons[11].raycastTarget);
        Assert.All(menu.childButtons[0].transitions, t => Assert.NotNull(t));

        var go = new GameObject("button");
        var image = go.AddComponent<Image>();
        var btn = go.AddComponent<UIButton>();
        // A null transition next to a real one whose normal color is red. After a frame the null
        // is replaced and the image's green channel is 0, showing the real transition's color was
        // applied.
        btn.transitions = new UIButton.Transition[] { null, new UIButton.Transition { target = image, normalColor = new Color(1f, 0f, 0f) } };
        // A button with no transitions is left with none.
        var bare = new GameObject("bare").AddComponent<UIButton>();
        Host.Frames(1);
        Assert.NotNull(btn.transitions[0]);
        Assert.Equal(0f, image.color.g);
        Assert.Empty(bare.transitions);
        // Both objects are destroyed so they stay out of later cases' frames.
        Object.Destroy(go);
        Object.Destroy(bare.gameObject);
    }
}
