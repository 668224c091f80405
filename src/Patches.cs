/*
 * Harmony patches that hook the game's UI, inspection, entity and save lifecycle to run the hubs
 * kept in HubRegistry. On each UIGame update frame the hub window is ensured and ticked, any hub
 * takeover queued by inspect callbacks is carried out, and, when HotTune.TickEnabled is on,
 * DriveHubs runs the energy declaration and slot transfer for hubs on the local planet. Entity
 * add, remove and factory import patches keep HubRegistry in step with the world, and the save and
 * load patches route hub configuration through HubSaveStore. Other patches zero hub entity signs
 * before drawing, and fill null UI array entries so vanilla build-menu and button code does not
 * hit them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub;

/// <summary>
/// 所有运行时补丁集中放在这里。
/// </summary>
[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Compared with Time.realtimeSinceStartup in DriveHubs; any call less than 0.001 s after the
    /// previous run returns without doing work.
    /// </summary>
    private static float lastFallbackDrive;   // 主驱动节流时间戳
    /// <summary>
    /// Shared by the per-hub catch and the outer catch in DriveHubs, so only the first three
    /// failures of either kind are logged in total and later ones stay silent.
    /// </summary>
    private static int fallbackErrLogged;
    /// <summary>
    /// Only gates the one-time "hooked" log line in HookFastTransfer; it is cleared on detach, so
    /// the next attach logs again.
    /// </summary>
    private static bool fastTransferHooked;
    /// <summary>
    /// Also drives the DRIVE log: runs 1 to 3 always log, later runs only every 600th while
    /// HotTune.Debug is on.
    /// </summary>
    private static int driveTicks;            // 主驱动跑了多少拍（诊断用）
    /// <summary>
    /// Counted separately so InserterNeeds.RefreshAll runs once every 60 drive runs.
    /// </summary>
    private static int needsTicks;

    /// <summary>最近一拍主驱动耗时（毫秒）。</summary>
    public static double LastDriveMs;

    /// <summary>主驱动跑了多少拍（热键面板显示，可直接看出 tick 驱动是否在工作）。</summary>
    public static int DriveTicks => driveTicks;

    /// <summary>
    /// Failures are caught and logged so an error here does not propagate out of the game's own UI
    /// creation.
    /// </summary>
    [HarmonyPatch(typeof(UIGame), "_OnCreate")]
    [HarmonyPostfix]
    public static void UIGame_OnCreate()
    {
        try
        {
            HubWindow.EnsureCreated();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("创建枢纽窗口失败：" + e);
        }
    }

    [HarmonyPatch(typeof(UIGame), "_OnUpdate")]
    [HarmonyPostfix]
    public static void UIGame_OnUpdate()
    {
        try
        {
            // Recreates the window whenever Instance is null, so Tick and the takeover below
            // always have a window to work on.
            if (HubWindow.Instance == null) HubWindow.EnsureCreated();
            HubWindow.Tick();
            // Consumes the entity id stored by TryTakeoverHubWindow in an earlier callback, so the
            // window switch happens here rather than inside the inspect call stack.
            ProcessPendingTakeover();
            // 枢纽 tick 驱动：靠 UIGame 的界面帧兜底（真的会跑）
            if (HotTune.TickEnabled)
            {
                DriveHubs();
            }
            // Debug: 诊断 tick 耗时采样（平时零成本，debug 开着才有数）
            if (HubLog.DebugOn)
            {
                DiagProbe.Tick();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("刷新枢纽窗口失败：" + e);
        }
    }

    /// <summary>所有分子装配枢纽的 tick 驱动（靠 UIGame 界面帧触发的兜底路径）。</summary>
    private static void DriveHubs()
    {
        float realNow = Time.realtimeSinceStartup;
        // Real time is used, so the throttle depends on wall-clock seconds and not on the game's
        // scaled time.
        if (realNow - lastFallbackDrive < 0.001f) return; 
        lastFallbackDrive = realNow;
        driveTicks++;
        needsTicks++;
        // At needsTicks 60, 120, 180 and so on, inserter needs are refreshed before any hub
        // transfers in that same run.
        if (needsTicks % 60 == 0) InserterNeeds.RefreshAll();
        List<HubComponent> hubs = HubRegistry.All;
        // Started before the try, so the finally block measures every run that passed the
        // throttle, including early returns.
        Stopwatch sw = Stopwatch.StartNew();
        // Logs runs 1, 2 and 3, then with Debug on runs 601, 1201 and so on, because driveTicks %
        // 600 == 1 only for those.
        if (driveTicks <= 3 || (HotTune.Debug && driveTicks % 600 == 1))
        {
            Plugin.Log.LogInfo("[DRIVE] 主驱动（UIGame.Update）# " + driveTicks + "，登记枢纽 " + (hubs == null ? 0 : hubs.Count) + " 台");
        }
        try
        {
            // These early returns still go through the finally block, so LastDriveMs,
            // HubDebug.Drive and HubSelfTest.Tick run on every non-throttled call.
            if (GameMain.localPlanet == null) return;
            PlanetFactory factory = GameMain.localPlanet.factory;
            if (factory == null || factory.factorySystem == null) return;
            if (hubs == null || hubs.Count == 0) return;
            for (int i = 0; i < hubs.Count; i++)
            {
                HubComponent hub = hubs[i];
                // Null entries and hubs without a positive entity id are skipped here, not
                // removed; pruning of dead hubs happens in ForceHubSignStableCore.
                if (hub == null || hub.entityId <= 0) continue;
                // Each hub has its own try, so one failing hub does not stop the loop for the hubs
                // after it.
                try
                {
                    // Only hubs whose factory is the local planet's are driven; hubs on other
                    // planets get no tick from this path.
                    if (hub.Factory == factory)
                    {
                        // Energy declaration is applied before TransferToSlots in every run.
                        hub.ApplyHubEnergyDeclaration();
                        hub.TransferToSlots();
                    }
                }
                catch (Exception e)
                {
                    fallbackErrLogged++;
                    if (fallbackErrLogged <= 3)
                    {
                        Plugin.Log.LogError("枢纽 tick 驱动失败（实体 " + hub.entityId + "）：" + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
        }
        catch (Exception e)
        {
            fallbackErrLogged++;
            if (fallbackErrLogged <= 3) Plugin.Log.LogError("枢纽主驱动外层异常：" + e + "\n" + e.StackTrace);
        }
        finally
        {
            LastDriveMs = sw.Elapsed.TotalMilliseconds;
            HubDebug.Drive();   // Debug: 每拍快照（门控在内部）
            HubSelfTest.Tick(); // Debug: 自检步进（开着才有事，关闭时自销毁）
        }
    }

    [HarmonyPatch(typeof(UIGame), "ShutAllFunctionWindow")]
    [HarmonyPostfix]
    public static void UIGame_ShutAllFunctionWindow()
    {
        // The hub window stays open when HubWindow asks to be kept open together with storage;
        // otherwise it closes along with the game's function windows.
        if (HubWindow.ShouldKeepOpenWithStorage) return;
        HubWindow.CloseCurrent();
    }

    [HarmonyPatch(typeof(UIGame), "ShutInventoryConflictsWindows")]
    [HarmonyPostfix]
    public static void UIGame_ShutInventoryConflictsWindows()
    {
        if (HubWindow.ShouldKeepOpenWithStorage) return;
        HubWindow.CloseCurrent();
    }

    [HarmonyPatch(typeof(UIRoot), "CloseGameUI")]
    [HarmonyPostfix]
    public static void UIRoot_CloseGameUI()
    {
        // The registry is emptied here; hubs are registered again through PlanetFactory.Import and
        // entity add patches.
        HubWindow.CloseCurrent();
        HubRegistry.ClearAll();
    }

    // 玩家关掉（或镜像窗自收起）制造台镜像窗 → 镜像复位还原
    [HarmonyPatch(typeof(UIAssemblerWindow), "_OnClose")]
    [HarmonyPostfix]
    public static void UIAssemblerWindow_OnClose_Postfix()
    {
        // Each step has its own try, so a failed mirror reset still lets the vanilla window
        // position be restored.
        try { HubWindow.EndSlotMirror(); }
        catch (Exception e) { Plugin.Log.LogWarning("[mirror] 关窗还原失败：" + e.Message); }
        try { HubWindow.RestoreVanillaWindowPos(); }
        catch (Exception e) { Plugin.Log.LogWarning("还原原版制造台窗口位置失败：" + e.Message); }
    }

    [HarmonyPatch(typeof(UIStorageWindow), "_OnClose")]
    [HarmonyPostfix]
    public static void UIStorageWindow_OnClose_Postfix()
    {
        try
        {
            // ProcessPendingTakeover calls CancelReopenAfterStorage before it shuts the storage
            // window itself, so this callback does not reopen the hub in that case.
            HubWindow.OnVanillaStorageClosed();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[ui] 仓库窗关闭回调失败：" + e.Message);
        }
    }

    [HarmonyPatch(typeof(PlayerAction_Inspect), "SetInspectee")]
    [HarmonyPostfix]
    public static void Inspect_SetInspectee(EObjectType objType, int objId)
    {
        try
        {
            // Only entity inspections with a positive id are handled; other object types leave the
            // hub window as it is.
            if (objType != EObjectType.Entity || objId <= 0) return;
            // Uses the player's factory, while TryTakeoverHubWindow falls back to the local
            // planet's factory when there is no player.
            PlanetFactory factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : null;
            if (factory != null && objId < factory.entityPool.Length)
            {
                if (HubRegistry.IsHubEntity(factory, objId))
                {
                    // Only queues the takeover; the hub window opens on the next UIGame update.
                    TryTakeoverHubWindow(EObjectType.Entity, objId);
                }
                else
                {
                    // Inspecting any non-hub entity closes the hub window.
                    HubWindow.CloseCurrent();
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("打开枢纽窗口失败：" + e);
        }
    }

    /// <summary>挂/摘玩家 P 键手动投料（onFastFillIn）与 T 键手动取料（onFastTakeOut）事件。</summary>
    public static void HookFastTransfer(bool attach)
    {
        try
        {
            if (GameMain.mainPlayer == null || GameMain.mainPlayer.controller == null) return;
            PlayerAction_Inspect inspect = GameMain.mainPlayer.controller.actionInspect;
            if (inspect == null) return;
            // 先摘再挂：避免读档回调叠加时重复挂载导致一次物品被投/取两次
            inspect.onFastFillIn -= OnFastFillIn;
            inspect.onFastTakeOut -= OnFastTakeOut;
            if (attach)
            {
                inspect.onFastFillIn += OnFastFillIn;
                inspect.onFastTakeOut += OnFastTakeOut;
                if (!fastTransferHooked)
                {
                    fastTransferHooked = true;
                    Plugin.Log.LogInfo("已挂上枢纽手动投料/取料事件。");
                }
            }
            else
            {
                fastTransferHooked = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("挂载手动投料事件失败：" + e.Message);
        }
    }

    private static void OnFastFillIn()
    {
        try
        {
            HubComponent hub = HoveredHub();
            if (hub == null || GameMain.mainPlayer == null) return;
            // The static list is cleared first, then gets each distinct item id with a positive
            // count in the player's inventory, e.g. two stacks of the same item add its id once.
            QuickFillCache.Clear();
            foreach (StorageComponent.GRID g in GameMain.mainPlayer.package.grids)
                if (g.itemId > 0 && g.count > 0 && !QuickFillCache.Contains(g.itemId)) QuickFillCache.Add(g.itemId);
            // With an item in hand the P key fills the hub from those inventory ids; with an empty
            // hand the same key takes items out of the hub instead.
            int n = GameMain.mainPlayer.inhandItemId > 0
                ? hub.QuickFill(GameMain.mainPlayer, QuickFillCache)
                : hub.QuickTakeOut(GameMain.mainPlayer);
            // Sound and pickup UI refresh happen only when at least one item moved.
            if (n > 0)
            {
                VFAudio.Create("transfer-item", null, Vector3.zero, true, 3, -1, -1L);
                UIItemup.ForceResetAllGets();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("枢纽投料失败：" + e);
        }
    }

    private static void OnFastTakeOut()
    {
        try
        {
            HubComponent hub = HoveredHub();
            // Both fill and take-out handlers resolve the target hub the same way, through
            // HoveredHub.
            int n = hub != null ? hub.QuickTakeOut(GameMain.mainPlayer) : 0;
            if (n > 0)
            {
                VFAudio.Create("transfer-item", null, Vector3.zero, true, 3, -1, -1L);
                UIItemup.ForceResetAllGets();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("枢纽取料失败：" + e);
        }
    }

    /// <summary>玩家正对的分子装配枢纽（无则 null）。</summary>
    private static HubComponent HoveredHub()
    {
        if (GameMain.mainPlayer == null || GameMain.localPlanet == null) return null;
        PlanetFactory factory = GameMain.localPlanet.factory;
        if (factory == null) return null;
        PlayerAction_Inspect action = GameMain.mainPlayer.controller != null
            ? GameMain.mainPlayer.controller.actionInspect : null;
        if (action == null) return null;
        // Prefers the entity under the cursor and falls back to the currently inspected entity
        // when hoveringEntityId is 0.
        int id = action.hoveringEntityId > 0 ? action.hoveringEntityId : action.inspectId;
        // The bounds check against entityPool comes before the registry lookup, so FindByEntity
        // only sees ids inside the pool.
        if (id <= 0 || id >= factory.entityPool.Length) return null;
        return HubRegistry.FindByEntity(factory, id);
    }

    [HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
    [HarmonyPostfix]
    public static void UIGame_OnPlayerInspecteeChange_Postfix(EObjectType objType, int objId)
    {
        // Both this postfix and Inspect_SetInspectee can queue the same entity; the pending id
        // simply holds the last one.
        TryTakeoverHubWindow(objType, objId);
    }

    /// <summary>若点的是分子装配枢纽，登记接管请求并返回 true。实际接管在下一帧 UIGame._OnUpdate 里执行，避免重入。</summary>
    internal static bool TryTakeoverHubWindow(EObjectType objType, int objId)
    {
        try
        {
            if (objType != EObjectType.Entity || objId <= 0) return false;
            // Picks the player's factory and falls back to the local planet's factory when there
            // is no main player.
            PlanetFactory factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : (GameMain.localPlanet != null ? GameMain.localPlanet.factory : null);
            // Rejects ids outside the pool and pool slots whose id is not positive.
            if (factory == null || factory.entityPool == null || objId >= factory.entityPool.Length || factory.entityPool[objId].id <= 0) return false;
            if (!HubRegistry.IsHubEntity(factory, objId)) return false;
            // Only one request is kept; a second call before the next update overwrites the first.
            pendingTakeoverEntity = objId;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("接管枢纽窗口失败：" + e);
        }
        return false;
    }

    private static int pendingTakeoverEntity;   // 待接管的枢纽实体 id（0 = 无）

    private static void ProcessPendingTakeover()
    {
        // The id is cleared before any work, so a failure below does not retry the same id on
        // every frame.
        int entityId = pendingTakeoverEntity;
        if (entityId <= 0) return;
        pendingTakeoverEntity = 0;
        try
        {
            if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null) return;
            // Checked again against the local planet's factory, since the request was recorded in
            // an earlier callback.
            if (!HubRegistry.IsHubEntity(GameMain.localPlanet.factory, entityId)) return;
            if (UIRoot.instance != null && UIRoot.instance.uiGame != null)
            {
                try
                {
                    // 关原版仓库窗口前先收起镜像并清理标记，
                    // 避免我们主动关窗触发 UIStorageWindow_OnClose_Postfix 重新打开枢纽。
                    try
                    {
                        HubWindow.EndSlotMirror();                  // 还原原版制造台窗口位置/尺寸（镜像复位）
                        HubWindow.CloseMirrorVanillaWindowIfAny();  // 收起原版制造台窗口（镜像窗模式常驻）
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("[takeover] 收尾镜像窗口失败：" + e.Message); }

                    // Must run before ShutStorageWindow so the storage close callback finds no
                    // pending reopen.
                    HubWindow.CancelReopenAfterStorage();
                    UIRoot.instance.uiGame.ShutStorageWindow();
                }
                catch (Exception e) { Plugin.Log.LogDebug("[takeover] 关闭原版仓库窗口失败：" + e.Message); }
            }
            // Runs even when the window clean-up above failed, since those failures are only
            // logged at debug level.
            HubWindow.OpenFor(entityId);
            Plugin.Log.LogInfo(string.Format("[takeover] 已接管枢纽窗口：entity={0}", entityId));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("接管枢纽窗口失败：" + e);
        }
    }

    /// <summary>关闭游戏原版制造台窗口（若开着且枢纽窗口也开着）。</summary>
    private static void CloseVanillaAssemblerWindow()
    {
        try
        {
            if (UIRoot.instance == null || UIRoot.instance.uiGame == null) return;
            UIAssemblerWindow window = UIRoot.instance.uiGame.assemblerWindow;
            if (window == null || !window.gameObject.activeSelf) return;
            // Acts only while the hub window is open, and hides the vanilla window by deactivating
            // its GameObject directly.
            if (HubWindow.Instance == null || !HubWindow.Instance.IsOpen) return;
            window.gameObject.SetActive(false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("关闭原版制造台窗口失败：" + e.Message);
        }
    }

    /// <summary>
    /// 建造菜单（含蓝图面板）创建后修补 Unity 数组空元素：
    /// 蓝图面板自用一套卡片 UI，childBgs / childIcons 没赋值 → Refresh 里报 NPE；
    /// childNumTexts / childButtons 里也有静态脚本没设过的空位 → Refresh 里 SetText / childButtons[i].button NPE。
    /// 图片空位补透明占位图，按钮 transitions 空位补默认 UIButton.Transition；childNumTexts 的空位只计数。
    /// </summary>
    [HarmonyPatch(typeof(UIBuildMenu), "_OnCreate")]
    [HarmonyPostfix]
    public static void UIBuildMenu_OnCreate_Postfix(UIBuildMenu __instance)
    {
        try
        {
            if (__instance == null) return;
            // One cached blank sprite is shared by every placeholder image.
            Sprite blank = BlankSprite();
            int bgFixed = FillImages(__instance.childBgs, blank, __instance.transform, "blank-bg");
            int iconFixed = FillImages(__instance.childIcons, blank, __instance.transform, "blank-icon");
            int numFixed = 0;
            if (__instance.childNumTexts != null)
            {
                for (int i = 0; i < __instance.childNumTexts.Length; i++)
                {
                    // Null text slots are only counted; no replacement object is created for them.
                    if (__instance.childNumTexts[i] == null) numFixed++;
                }
            }
            int btnFixed = 0;
            if (__instance.childButtons != null)
            {
                for (int i = 0; i < __instance.childButtons.Length; i++)
                {
                    UIButton btn = __instance.childButtons[i];
                    if (btn == null) continue;
                    if (btn.transitions == null)
                    {
                        // A null transitions array becomes an empty array and counts as one
                        // repair.
                        btn.transitions = new UIButton.Transition[0];
                        btnFixed++;
                        continue;
                    }
                    for (int j = 0; j < btn.transitions.Length; j++)
                    {
                        if (btn.transitions[j] == null)
                        {
                            btn.transitions[j] = new UIButton.Transition();
                            btnFixed++;
                        }
                    }
                }
            }
            // The log line is written only when at least one slot of any kind was filled or
            // counted.
            if (bgFixed + iconFixed + numFixed + btnFixed > 0)
            {
                Plugin.Log.LogInfo(
                    "已修补建造菜单数组空元素：" +
                    "childBgs " + bgFixed + "、" +
                    "childIcons " + iconFixed + "、" +
                    "childNumTexts " + numFixed + "、" +
                    "transitions " + btnFixed);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("修补建造菜单数组失败（不影响其它功能）：" + e.Message);
        }
    }

    /// <summary>把 Image[] 里的 null 槽位填上透明占位图 Image。</summary>
    private static int FillImages(Image[] arr, Sprite blank, Transform parent, string name)
    {
        if (arr == null) return 0;
        int n = 0;
        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i] != null) continue;
            // Each null slot gets its own child GameObject under the menu's transform, named
            // "molecularhub-" plus the given suffix.
            GameObject go = new GameObject("molecularhub-" + name);
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.sprite = blank;
            // Alpha 0 and raycastTarget false make the placeholder invisible and keep it from
            // catching clicks.
            img.color = new Color(1f, 1f, 1f, 0f);
            img.raycastTarget = false;
            arr[i] = img;
            n++;
        }
        return n;
    }

    /// <summary>透明 1×1 占位 Sprite（进程内缓存，HideFlags 防止进存档保存）。</summary>
    private static Sprite BlankSprite()
    {
        if (blankSprite != null) return blankSprite;
        // A 1x1 RGBA32 texture with no mipmaps; its single pixel is set to transparent and Apply
        // uploads it.
        Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
        tex.Apply();
        tex.hideFlags = HideFlags.HideAndDontSave;
        // The sprite covers the whole 1x1 texture with a centred pivot.
        blankSprite = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        blankSprite.hideFlags = HideFlags.HideAndDontSave;
        return blankSprite;
    }

    private static Sprite blankSprite;

    /// <summary>
    /// 建造菜单里的 UIButton.LateUpdate 遍历时偶发 transitions 里有 null 元素，
    /// 修补还没有赶上 UIBuildMenu._OnCreate 时抛 NPE。
    /// 兜底：每帧 Prefix 把 null / transitions 里的 null 元素补齐成默认实例，彻底消除空位。
    /// </summary>
    [HarmonyPatch(typeof(UIButton), "LateUpdate")]
    [HarmonyPrefix]
    public static void UIButton_LateUpdate_Prefix(UIButton __instance)
    {
        // Stored before any checks, so the finalizer can name the last button that entered
        // LateUpdate.
        lastButton = __instance;
        try
        {
            if (__instance == null) return;
            // A null array is replaced with an empty one and the method returns, so there is
            // nothing left to scan.
            if (__instance.transitions == null) { __instance.transitions = new UIButton.Transition[0]; return; }
            for (int i = 0; i < __instance.transitions.Length; i++)
            {
                if (__instance.transitions[i] == null)
                {
                    __instance.transitions[i] = new UIButton.Transition();
                    // Running total across all buttons, reported by the finalizer.
                    repairedTransitions++;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// UIButton.LateUpdate 若仍然抛异常，记一条日志（按钮节点路径 + 累计修补次数），并吞掉异常。
    /// </summary>
    [HarmonyPatch(typeof(UIButton), "LateUpdate")]
    [HarmonyFinalizer]
    public static Exception UIButton_LateUpdate_Finalizer(Exception __exception)
    {
        // A null exception means LateUpdate finished normally; returning null then leaves nothing
        // to rethrow.
        if (__exception == null) return null;
        try
        {
            UIButton b = lastButton;
            string path = "(未知按钮)";
            if (b != null)
            {
                path = b.gameObject.name;
                Transform t = b.transform.parent;
                int guard = 0;
                // guard++ < 8 prepends at most 8 parent names, so the path has at most 9 segments
                // however deep the hierarchy is.
                while (t != null && guard++ < 8)
                {
                    path = t.name + "/" + path;
                    t = t.parent;
                }
            }
            Plugin.Log.LogError("UIButton.LateUpdate 抛异常，按钮路径：" + path + "；已修补的 transitions 累计 " + repairedTransitions + " 个；错误=" + __exception.GetType().Name);
        }
        catch { }
        // Returning null from a Harmony finalizer replaces the exception, so it does not propagate
        // out of UIButton.LateUpdate.
        return null; // 把异常吞掉
    }

    private static UIButton lastButton;
    private static int repairedTransitions;

    /// <summary>
    /// 实体落地后初始化枢纽登记，并应用暂存的复制粘贴数据。
    /// </summary>
    [HarmonyPatch(typeof(PlanetFactory), "AddEntityDataWithComponents")]
    [HarmonyPostfix]
    public static void PlanetFactory_AddEntityDataWithComponents(PlanetFactory __instance, int __result)
    {
        try
        {
            // __result is the id of the newly added entity; only a positive id that is a hub
            // building is handled.
            if (__instance != null && __result > 0 && HubRegistry.IsHubBuilding(__instance, __result))
            {
                // Clears registry state tied to this entity id before a hub is registered for it.
                HubRegistry.CleanupStaleForNewEntity(__instance, __result);
                if (HubRegistry.EnsureHub(__instance, __result) != null)
                {
                    // Pending paste data is applied only when EnsureHub returned a hub.
                    HubCopyPaste.Consume(__instance, __result);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("枢纽落地处理失败：" + e);
        }
    }

    /// <summary>拆除实体前移除它的枢纽登记。</summary>
    [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
    [HarmonyPrefix]
    public static void PlanetFactory_RemoveEntityWithComponents(PlanetFactory __instance, int __0)
    {
        try
        {
            // As a prefix this runs before the game removes the entity; __0 is the method's first
            // argument, passed as the entity id.
            HubRegistry.RemoveEntity(__instance, __0);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("枢纽移除处理失败：" + e);
        }
    }

    /// <summary>读档/导入后重建所有枢纽登记，并应用保存的配置。</summary>
    [HarmonyPatch(typeof(PlanetFactory), "Import")]
    [HarmonyPostfix]
    public static void PlanetFactory_Import(PlanetFactory __instance)
    {
        ReinitHubs(__instance);
    }

    private static void ReinitHubs(PlanetFactory factory)
    {
        try
        {
            if (factory == null || factory.factorySystem == null) return;
            // Dangling components are cleaned before the scan, so the scan registers hubs against
            // a cleaned registry.
            HubRegistry.CleanupDanglingComponents(factory);
            int count = 0;
            // Starts at 1 because entity id 0 means no entity throughout these checks, and stops
            // at entityCursor.
            for (int i = 1; i < factory.entityCursor; i++)
            {
                if (factory.entityPool[i].id <= 0) continue;
                if (HubRegistry.EnsureHub(factory, i) != null) count++;
            }

            if (count > 0) Plugin.Log.LogInfo("场景中有 " + count + " 台分子装配枢纽。");
            // 换存档时先扔掉旧存档暂存的蓝图数据（落地回收也会清，这里兜底）
            HubCopyPaste.ClearPending(factory);
            // Saved settings are applied after every hub is registered, then orphan assemblers are
            // cleaned and inserters rebound against the final hub set.
            HubRegistry.ApplySaved(factory);
            HubRegistry.CleanupOrphanAssemblers(factory);
            InserterNeeds.RebindAll(factory);   // 全量重扫机械臂
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("枢纽初始化失败：" + e);
        }
    }

    /// <summary>游戏存档时，把枢纽配置写入独立配置文件。</summary>
    [HarmonyPatch(typeof(GameSave), "SaveCurrentGame")]
    [HarmonyPostfix]
    public static void GameSave_SaveCurrentGame(string saveName)
    {
        try
        {
            if (GameMain.data != null)
            {
                // Every planet's factory is written, so hubs on other planets, or on all of them
                // while the player is in space, are part of this save call.
                string path = HubSaveStore.SaveFilePath(saveName);
                for (int i = 0; i < GameMain.data.factoryCount; i++)
                {
                    if (GameMain.data.factories[i] != null) HubRegistry.Save(GameMain.data.factories[i], path);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("枢纽配置保存失败：" + e);
        }
    }

    /// <summary>游戏读档前准备插件附加数据。</summary>
    [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
    [HarmonyPrefix]
    public static void GameSave_LoadCurrentGame_Prefix(string saveName)
    {
        // BeginLoad runs before the game loads and EndLoad after it, so factory imports during the
        // load happen between the two.
        try { HubSaveStore.BeginLoad(saveName); }
        catch (Exception e) { Plugin.Log.LogWarning("读取存档附加数据失败：" + e.Message); }
    }

    [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
    [HarmonyPostfix]
    public static void GameSave_LoadCurrentGame_Postfix()
    {
        // Failures in EndLoad are ignored without logging.
        try { HubSaveStore.EndLoad(); } catch { }
    }

    /// <summary>
    /// 把枢纽实体的标记压制掉。
    /// </summary>
    public static void ForceHubSignStable() { ForceHubSignStableCore(false); }

    /// <summary>
    /// 渲染前调用：压制标记，并在需要时规整枢纽外观。
    /// </summary>
    public static void ForceHubSignStableRender() { ForceHubSignStableCore(true); }

    /// <summary>
    /// Walks every registered hub in every factory, drops dead ones and zeroes the sign type in
    /// each hub's entitySignPool slot; renderPhase also lets NormalizeVisuals run when AnimFix or
    /// PowerFix is on.
    /// </summary>
    private static void ForceHubSignStableCore(bool renderPhase)
    {
        try
        {
            List<HubComponent> hubs = HubRegistry.All;
            if (hubs == null) return;
            for (int i = 0; i < hubs.Count; i++)
            {
                HubComponent h = hubs[i];
                if (h == null) continue;
                // i is decremented so that, once DropQuiet takes this entry out of the list, the
                // hub shifted into index i is still visited.
                if (!h.IsAlive()) { HubRegistry.DropQuiet(h); i--; continue; }
                PlanetFactory f = h.Factory;
                if (f == null || f.entitySignPool == null) continue;
                int id = h.entityId;
                if (id <= 0 || id >= f.entitySignPool.Length) continue;
                // 渲染阶段：仅在需要时执行 AnimFix / PowerFix。
                if (renderPhase && (HotTune.AnimFix || HotTune.PowerFix)) h.NormalizeVisuals();
                uint old = f.entitySignPool[id].signType;
                // The pool is written only when the sign is nonzero, and debug samples of such
                // writes are capped at 20.
                if (old != 0)
                {
                    if (HubLog.DebugOn && signForceSamples < 20)
                    {
                        signForceSamples++;
                        Plugin.Log.LogInfo(string.Format("[sign] 实体={0} 渲染前 signType={1} frame={2} → 压制为 0", id, old, Time.frameCount));
                    }
                    f.entitySignPool[id].signType = 0;
                }
            }
        }
        catch (Exception e)
        {
            if (signForceSamples < 20) { signForceSamples++; Plugin.Log.LogWarning("[sign] 渲染前压制失败：" + e.Message); }
        }
    }

    /// <summary>
    /// Shared by the debug sample log and the failure warning, so after 20 messages in total both
    /// go quiet.
    /// </summary>
    private static int signForceSamples;

    /// <summary>挂在渲染链入口（绘制标记之前）。</summary>
    [HarmonyPatch(typeof(EntitySignRenderer), "Draw")]
    [HarmonyPrefix]
    public static void EntitySignRenderer_Draw_Prefix()
    {
        // Runs before each sign draw, so hub signs are zero when the renderer reads them.
        ForceHubSignStableRender();
    }

    /// <summary>
    /// GPU instancing 批量绘制之前再压一次枢纽的标记状态。
    /// </summary>
    [HarmonyPatch(typeof(FactoryModel), "DrawInstancedBatches")]
    [HarmonyPrefix]
    public static void FactoryModel_DrawInstancedBatches_Prefix()
    {
        try
        {
            // The same pass as the sign renderer prefix, run again before instanced model drawing.
            ForceHubSignStableRender();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[sign] buffer 前压制失败：" + e.Message);
        }
    }

    /// <summary>
    /// 制造台窗口切换 assemblerId 时，若它指向 proto 无效 / 实体已删除的槽，直接拒绝并关窗。
    /// </summary>
    [HarmonyPatch(typeof(UIAssemblerWindow), "OnAssemblerIdChange")]
    [HarmonyPrefix]
    public static bool UIAssemblerWindow_OnAssemblerIdChange_Prefix(UIAssemblerWindow __instance)
    {
        try
        {
            // Non-positive ids, a missing factory and ids past the pool fall through to the
            // vanilla method.
            if (__instance == null || __instance.assemblerId <= 0) return true;
            PlanetFactory factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            if (factory == null || factory.factorySystem == null) return true;
            AssemblerComponent[] pool = factory.factorySystem.assemblerPool;
            int id = __instance.assemblerId;
            if (id >= pool.Length) return true;
            int entityId = pool[id].entityId;
            EntityData[] ent = factory.entityPool;
            // A slot is valid only if it still holds its own id, points at a positive entity id
            // inside the pool, and that entity has a prototype; e.g. for id 5, pool[5].id == 0
            // fails the first test.
            bool worldValid = pool[id].id == id
                && entityId > 0 && entityId < ent.Length && ent[entityId].protoId > 0;
            if (!worldValid)
            {
                Plugin.Log.LogDebug("[mirror] 拦截制造台窗重入：assemblerPool id=" + id + " entityId=" + entityId + "（无实体，跳过原版 OnAssemblerIdChange）");
                __instance.assemblerId = 0;
                if (__instance.gameObject != null) __instance.gameObject.SetActive(false);
                // Returning false skips vanilla OnAssemblerIdChange after assemblerId is reset to
                // 0 and the window is hidden.
                return false;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[ui] 制造台窗重入守护失败：" + e.Message); }
        // Exceptions in the guard are logged and also fall through to the vanilla method.
        return true;
    }

    // 投料用缓冲：投料发生在主线程，复用省 GC
    private static readonly List<int> QuickFillCache = new List<int>(32);
}
