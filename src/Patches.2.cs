/*
 * Harmony patches that tie the molecular hub into the game's UI, factory tick, entity lifecycle,
 * save/load and sign rendering. UI patches create and refresh HubWindow. They open it when a hub
 * entity is inspected and close it when the game shuts function windows or closes the game UI.
 * Each FactorySystem.GameTick drives the registered hubs of that factory before and after the
 * vanilla tick, and an optional throttled fallback in UIGame's update drives hubs on the local
 * planet. HubRegistry.All is the list that every driver walks: entity creation, removal and
 * factory import feed it, and closing the game UI clears it. Other patches fill null build-menu
 * array slots, swallow UIButton.LateUpdate exceptions and zero hub sign types before drawing.
 */
using System;
using System.Collections.Generic;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;

namespace DSPMolecularHub
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// Postfix on UI creation; the catch keeps an exception from leaving the patched _OnCreate
        /// and only logs it.
        /// </summary>
        [HarmonyPatch(typeof(UIGame), "_OnCreate")]
        [HarmonyPostfix]
        public static void UIGame_OnCreate()
        {
            try { HubWindow.EnsureCreated(); }
            catch (Exception ex) { Plugin.Log.LogError("创建枢纽窗口失败：" + ex); }
        }

        [HarmonyPatch(typeof(UIGame), "_OnUpdate")]
        [HarmonyPostfix]
        public static void UIGame_OnUpdate()
        {
            try
            {
                // Creates the window on demand when Instance is null, so that Tick below has a
                // window to refresh.
                if (HubWindow.Instance == null) HubWindow.EnsureCreated();
                HubWindow.Tick();
                // 开关打开时，这里兜底驱动本星球的枢纽
                if (HotTune.TickEnabled) DriveHubsFallback();
                // DiagProbe runs only while debug logging is on.
                if (HubLog.DebugOn) DiagProbe.Tick();
            }
            catch (Exception ex) { Plugin.Log.LogError("刷新枢纽窗口失败：" + ex); }
        }

        /// <summary>
        /// Real time of the last fallback pass, read and written only by DriveHubsFallback.
        /// </summary>
        private static float lastFallbackDrive;
        /// <summary>用 Time.realtimeSinceStartup 限流。</summary>
        private static void DriveHubsFallback()
        {
            try
            {
                if (GameMain.localPlanet == null) return;
                PlanetFactory pf = GameMain.localPlanet.factory;
                if (pf == null) return;
                if (pf.factorySystem == null) return;
                float now = Time.realtimeSinceStartup;
                // Example: last pass at 10.000 s and now 10.010 s gives 0.010 < 0.016, so it
                // returns; at 10.020 s the pass runs and the timestamp moves on.
                if (now - lastFallbackDrive < 0.016f) return;
                lastFallbackDrive = now;
                var list = HubRegistry.All;
                if (list == null || list.Count == 0) return;
                for (int i = 0; i < list.Count; i++)
                {
                    HubComponent hub = list[i];
                    if (hub == null || hub.entityId <= 0) continue;
                    try
                    {
                        // Reference comparison: a hub belongs to this planet only if its Factory
                        // is the very same PlanetFactory object.
                        if (!ReferenceEquals(hub.Factory, pf)) continue;
                        // Energy declaration comes before slot transfer, the same order DriveHubs
                        // uses.
                        hub.ApplyHubEnergyDeclaration();
                        hub.TransferToSlots();
                    }
                    catch (Exception ex)
                    {
                        fallbackErrLogged++;
                        if (fallbackErrLogged <= 3)
                            Plugin.Log.LogError(string.Format("枢纽 tick 驱动失败（实体 {0}）：{1}\n{2}", hub.entityId, ex.Message, ex.StackTrace));
                    }
                }
            }
            catch (Exception ex) { fallbackErrLogged++; if (fallbackErrLogged <= 3) Plugin.Log.LogError("兜底驱动外层异常：" + ex + "\n" + ex.StackTrace); }
        }
        /// <summary>
        /// Error counter shared by both catch blocks; after 3, further errors are still counted but
        /// no longer logged.
        /// </summary>
        private static int fallbackErrLogged;

        // 原版窗口互斥：开任何功能窗口 / 关闭全部功能窗口时收掉枢纽窗口
        [HarmonyPatch(typeof(UIGame), "ShutAllFunctionWindow")]
        [HarmonyPostfix]
        public static void UIGame_ShutAllFunctionWindow()
        {
            HubWindow.CloseCurrent();
        }

        [HarmonyPatch(typeof(UIGame), "ShutInventoryConflictsWindows")]
        [HarmonyPostfix]
        public static void UIGame_ShutInventoryConflictsWindows()
        {
            HubWindow.CloseCurrent();
        }

        /// <summary>
        /// Closing the game UI closes the hub window first and then empties the registry, so no hub
        /// from the closed game stays in HubRegistry.All.
        /// </summary>
        [HarmonyPatch(typeof(UIRoot), "CloseGameUI")]
        [HarmonyPostfix]
        public static void UIRoot_CloseGameUI()
        {
            HubWindow.CloseCurrent();
            HubRegistry.ClearAll();
        }

        /// <summary>原版制造台窗口关闭时 → 还原它原来的窗口位置。</summary>
        [HarmonyPatch(typeof(UIAssemblerWindow), "_OnClose")]
        [HarmonyPostfix]
        public static void UIAssemblerWindow_OnClose_Postfix()
        {
            // A failure here only concerns window placement, so it is logged as a warning.
            try { HubWindow.RestoreVanillaWindowPos(); }
            catch (Exception ex) { Plugin.Log.LogWarning("还原原版制造台窗口位置失败：" + ex.Message); }
        }

        // 检视枢纽实体 → 打开枢纽窗口；其它建筑关掉它。原生 UIAssemblerWindow 也会弹，一并关掉
        [HarmonyPatch(typeof(PlayerAction_Inspect), "SetInspectee")]
        [HarmonyPostfix]
        public static void Inspect_SetInspectee(EObjectType objType, int objId)
        {
            try
            {
                // Only positive entity ids go on, and the id is checked below against the player's
                // factory entity pool before HubRegistry is asked.
                if (objType != EObjectType.Entity || objId <= 0) return;
                PlanetFactory pf = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : null;
                if (pf == null || objId >= pf.entityPool.Length) return;
                // When the inspected entity is not a hub, the else branch closes the hub window.
                if (HubRegistry.IsHubEntity(pf, objId))
                {
                    // The hub window is opened first because CloseVanillaAssemblerWindow acts only
                    // while the hub window reports IsOpen.
                    HubWindow.OpenFor(objId);
                    CloseVanillaAssemblerWindow();
                }
                else HubWindow.CloseCurrent();
            }
            catch (Exception ex) { Plugin.Log.LogError("打开枢纽窗口失败：" + ex); }
        }

        /// <summary>挂上/摘掉枢纽的手动投料/取料事件。</summary>
        public static void HookFastTransfer(bool attach)
        {
            try
            {
                if (GameMain.mainPlayer == null || GameMain.mainPlayer.controller == null) return;
                var act = GameMain.mainPlayer.controller.actionInspect;
                if (act == null) return;
                // Both handlers are removed before any add, and removing an unsubscribed delegate
                // does nothing in C#. Repeated calls with attach=true therefore leave one
                // subscription of each, and attach=false simply unhooks.
                act.onFastFillIn -= OnFastFillIn;
                act.onFastTakeOut -= OnFastTakeOut;
                if (attach)
                {
                    act.onFastFillIn += OnFastFillIn;
                    act.onFastTakeOut += OnFastTakeOut;
                    // The flag only keeps the info line from repeating on every attach; detaching
                    // resets it, so the next attach logs again.
                    if (!fastTransferHooked) { fastTransferHooked = true; Plugin.Log.LogInfo("已挂上枢纽手动投料/取料事件。"); }
                }
                else fastTransferHooked = false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("挂载手动投料事件失败：" + ex.Message); }
        }
        private static bool fastTransferHooked;

        /// <summary>
        /// One list, created with capacity 32, is reused for every QuickFill call instead of
        /// allocating a new one each time.
        /// </summary>
        private static readonly List<int> QuickFillCache = new List<int>(32);

        /// <summary>
        /// Fast fill-in handler: with an item in hand it fills the hovered hub, and with an empty
        /// hand it takes items out instead.
        /// </summary>
        private static void OnFastFillIn()
        {
            try
            {
                var hub = HoveredHub();
                if (hub == null) return;
                if (GameMain.mainPlayer == null) return;
                // Example: inhandItemId 0 sends the call to QuickTakeOut even though the fill-in
                // event fired.
                int n = GameMain.mainPlayer.inhandItemId > 0
                    ? hub.QuickFill(GameMain.mainPlayer, QuickFillCache)
                    : hub.QuickTakeOut(GameMain.mainPlayer);
                // A positive count means something moved; only then is the transfer sound played
                // and the item pickup notices reset.
                if (n > 0) { VFAudio.Create("transfer-item", null, Vector3.zero, true, 3, -1, -1L); UIItemup.ForceResetAllGets(); }
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽投料失败：" + ex); }
        }

        /// <summary>
        /// Fast take-out always calls QuickTakeOut, whatever the player holds.
        /// </summary>
        private static void OnFastTakeOut()
        {
            try
            {
                var hub = HoveredHub();
                if (hub == null) return;
                if (hub.QuickTakeOut(GameMain.mainPlayer) > 0) { VFAudio.Create("transfer-item", null, Vector3.zero, true, 3, -1, -1L); UIItemup.ForceResetAllGets(); }
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽取料失败：" + ex); }
        }

        /// <summary>
        /// Returns the registered hub the player points at on the local planet's factory, or null.
        /// </summary>
        private static HubComponent HoveredHub()
        {
            if (GameMain.mainPlayer == null || GameMain.localPlanet == null) return null;
            PlanetFactory pf = GameMain.localPlanet.factory;
            if (pf == null) return null;
            var act = GameMain.mainPlayer.controller != null ? GameMain.mainPlayer.controller.actionInspect : null;
            if (act == null) return null;
            // The hovered entity wins. For example, hovering 0 while inspecting 57 resolves 57,
            // and hovering 12 while inspecting 57 resolves 12.
            int id = act.hoveringEntityId > 0 ? act.hoveringEntityId : act.inspectId;
            // Bounds check against the local factory's entity pool before the registry lookup.
            if (id <= 0 || id >= pf.entityPool.Length) return null;
            return HubRegistry.FindByEntity(pf, id);
        }

        /// <summary>GameTick 前后各驱动一次枢纽：申报用电 + 原料搬运。</summary>
        [HarmonyPatch(typeof(FactorySystem), "GameTick")]
        [HarmonyPrefix]
        public static void FactorySystem_GameTick_Prefix(FactorySystem __instance)
        {
            // Only the prefix increments fsTickCount, so it counts GameTick calls summed over all
            // factories.
            fsTickCount++;
            DriveHubs(__instance);
        }

        /// <summary>
        /// Public running count; nothing here resets it.
        /// </summary>
        public static long fsTickCount;
        [HarmonyPatch(typeof(FactorySystem), "GameTick")]
        [HarmonyPostfix]
        public static void FactorySystem_GameTick_Postfix(FactorySystem __instance)
        {
            // Second drive after the vanilla tick, so each hub runs its declaration and transfer
            // twice per factory tick.
            DriveHubs(__instance);
        }

        /// <summary>
        /// Counts DriveHubs calls, two per GameTick, and feeds only the heartbeat log.
        /// </summary>
        private static int driveTicks;

        private static void DriveHubs(FactorySystem fs)
        {
            try
            {
                if (fs == null) return;
                var list = HubRegistry.All;
                driveTicks++;
                // With debug on, this logs on calls 1, 301, 601 and so on, which is about every
                // 150 GameTicks.
                if (HubWindow.DebugEnabled && driveTicks % 300 == 1)
                    Plugin.Log.LogInfo(string.Format("驱动心跳：FactorySystem.GameTick 补丁被调用第 {0} 次，登记枢纽 {1} 台", driveTicks, list.Count));
                // Walks from the end so that, if DropQuiet removes the current entry, the entries
                // still to be visited keep their indexes.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    HubComponent hub = list[i];
                    if (hub == null || hub.entityId <= 0) continue;
                    // Dead hubs are dropped from the registry here and are not driven.
                    if (!hub.IsAlive()) { HubRegistry.DropQuiet(hub); continue; }
                    // The patch fires for every FactorySystem, and a hub is driven only by the
                    // FactorySystem of its own factory.
                    if (hub.Factory == null || hub.Factory.factorySystem != fs) continue;
                    hub.ApplyHubEnergyDeclaration();
                    hub.TransferToSlots();
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽 tick 驱动失败：" + ex); }
        }

        // ---------------- 原版制造台窗口不能弹 ----------------
        // UIGame.OnPlayerInspecteeChange 会开原版装配窗口。prefix 先把枢纽实体的
        // assemblerId 抹掉让原版只当普通物体，postfix 还原（assemblerId 本身要留着交给枢纽驱动）。
        [HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
        [HarmonyPrefix]
        public static void UIGame_OnPlayerInspecteeChange_Prefix(EObjectType objType, int objId)
        {
            SuppressVanillaAssemblerWindow(objType, objId, true);
        }

        [HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
        [HarmonyPostfix]
        public static void UIGame_OnPlayerInspecteeChange_Postfix(EObjectType objType, int objId)
        {
            SuppressVanillaAssemblerWindow(objType, objId, false);
        }

        /// <summary>
        /// Maps entity id to the assemblerId the prefix took away, held until the postfix puts it
        /// back; the key is the entity id alone, without the factory.
        /// </summary>
        private static readonly Dictionary<int, int> savedAssemblerIds = new Dictionary<int, int>();

        /// <summary>
        /// With hide=true (prefix) it stores and zeroes the entity's assemblerId, and with
        /// hide=false (postfix) it writes the value back. Only entities whose item proto ID equals
        /// HubConst.RuntimeItemId are touched.
        /// </summary>
        private static void SuppressVanillaAssemblerWindow(EObjectType objType, int objId, bool hide)
        {
            try
            {
                if (objType != EObjectType.Entity || objId <= 0) return;
                // Uses the player's factory and falls back to the local planet's.
                PlanetFactory pf = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : (GameMain.localPlanet != null ? GameMain.localPlanet.factory : null);
                if (pf == null || pf.entityPool == null) return;
                if (objId >= pf.entityPool.Length) return;
                // Skips freed pool slots, whose id is 0 or less.
                if (pf.entityPool[objId].id <= 0) return;
                var itemProto = LDB.items.Select(pf.entityPool[objId].protoId);
                if (itemProto == null || itemProto.ID != HubConst.RuntimeItemId) return;
                if (hide)
                {
                    // Overwrites any value saved earlier for this entity id.
                    savedAssemblerIds[objId] = pf.entityPool[objId].assemblerId;
                    pf.entityPool[objId].assemblerId = 0;
                }
                else
                {
                    int saved;
                    // A saved value of 0 or less counts as lost and goes to the registry fallback
                    // below.
                    if (savedAssemblerIds.TryGetValue(objId, out saved) && saved > 0)
                    {
                        pf.entityPool[objId].assemblerId = saved;
                        savedAssemblerIds.Remove(objId);
                    }
                    else
                    {
                        savedAssemblerIds.Remove(objId);
                        // 保存值丢失时，直接从注册表查回接口位并恢复。
                        var hub = HubRegistry.FindByEntity(pf, objId);
                        // The registered hub's InterfacePoolId becomes the assemblerId; if no hub
                        // or id is found, the entity keeps 0 and a warning is logged.
                        int poolId = hub != null ? hub.InterfacePoolId : 0;
                        if (poolId > 0) pf.entityPool[objId].assemblerId = poolId;
                        else Plugin.Log.LogWarning("[问题2] 枢纽 " + objId + " 接口位恢复失败（assemblerId 保持 0）");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("抑制原版制造台窗口失败：" + ex); }
        }

        /// <summary>
        /// Hides the vanilla assembler window by deactivating its GameObject, and does nothing when
        /// that object is already inactive.
        /// </summary>
        private static void CloseVanillaAssemblerWindow()
        {
            try
            {
                if (UIRoot.instance == null || UIRoot.instance.uiGame == null) return;
                UIAssemblerWindow w = UIRoot.instance.uiGame.assemblerWindow;
                if (w == null || !w.gameObject.activeSelf) return;
                // 只在枢纽窗口已打开时才关原版
                if (HubWindow.Instance == null || !HubWindow.Instance.IsOpen) return;
                w.gameObject.SetActive(false);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("关闭原版制造台窗口失败：" + ex.Message); }
        }

        // ---------------- 建造菜单数组空元素修补 ----------------
        // 补上空元素，避免 UIButton.LateUpdate 遇到空 transition 出错

        [HarmonyPatch(typeof(UIBuildMenu), "_OnCreate")]
        [HarmonyPostfix]
        public static void UIBuildMenu_OnCreate_Postfix(UIBuildMenu __instance)
        {
            try
            {
                if (__instance == null) return;
                // 先准备一张空白图：多张槽位面板共用这一张（全透明、无交互）
                Sprite blank = BlankSprite();
                // Null slots in childBgs and childIcons are replaced with invisible Images, and
                // the counts feed the summary log.
                int nb = FillImages(__instance.childBgs, blank, __instance.transform, "blank-bg");
                int ni = FillImages(__instance.childIcons, blank, __instance.transform, "blank-icon");
                int nn = 0;
                if (__instance.childNumTexts != null)
                    for (int i = 0; i < __instance.childNumTexts.Length; i++)
                        if (__instance.childNumTexts[i] == null) nn++; // Text 无法伪造，只做计数
                int nt = 0;
                if (__instance.childButtons != null)
                    for (int i = 0; i < __instance.childButtons.Length; i++)
                    {
                        UIButton btn = __instance.childButtons[i];
                        if (btn == null) continue;
                        // A null transitions array becomes an empty one, which leaves no elements
                        // to repair for that button.
                        if (btn.transitions == null) { btn.transitions = new UIButton.Transition[0]; nt++; continue; }
                        for (int j = 0; j < btn.transitions.Length; j++)
                            if (btn.transitions[j] == null) { btn.transitions[j] = new UIButton.Transition(); nt++; }
                    }
                // Logs only when at least one slot was missing or repaired.
                if (nb + ni + nn + nt > 0)
                    Plugin.Log.LogInfo(string.Format("已修补建造菜单数组空元素：childBgs {0}、childIcons {1}、childNumTexts {2}、transitions {3}", nb, ni, nn, nt));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("修补建造菜单数组失败（不影响其它功能）：" + ex.Message); }
        }

        /// <summary>
        /// Fills each null entry of arr in place with a new child GameObject under parent. Its
        /// Image is fully transparent, ignores raycasts and uses the shared blank sprite. Returns
        /// the number created, which is 0 for a null array.
        /// </summary>
        private static int FillImages(UnityEngine.UI.Image[] arr, Sprite blank, Transform parent, string name)
        {
            if (arr == null) return 0;
            int n = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null) continue;
                GameObject go = new GameObject("molecularhub-" + name);
                go.transform.SetParent(parent, false);
                UnityEngine.UI.Image img = go.AddComponent<UnityEngine.UI.Image>();
                img.sprite = blank;
                img.color = new Color(1f, 1f, 1f, 0f);
                // With raycasting off, the filler never takes pointer input away from real
                // buttons.
                img.raycastTarget = false;
                arr[i] = img;
                n++;
            }
            return n;
        }

        private static Sprite blankSprite;
        /// <summary>
        /// Builds one 1×1 transparent sprite on first use and returns the cached one on every later
        /// call.
        /// </summary>
        private static Sprite BlankSprite()
        {
            if (blankSprite != null) return blankSprite;
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
            tex.Apply();
            // HideAndDontSave keeps the texture and sprite out of the hierarchy and saved scenes,
            // and out of unused-asset unloading.
            tex.hideFlags = HideFlags.HideAndDontSave;
            blankSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            blankSprite.hideFlags = HideFlags.HideAndDontSave;
            return blankSprite;
        }

        // 在原版按钮逻辑运行前修掉空 transition，异常时再记录按钮路径，避免整窗崩溃。

        [HarmonyPatch(typeof(UIButton), "LateUpdate")]
        [HarmonyPrefix]
        public static void UIButton_LateUpdate_Prefix(UIButton __instance)
        {
            // Set before the try, so the finalizer can name this button even if the prefix itself
            // fails.
            lastButton = __instance;
            try
            {
                if (__instance == null) return;
                if (__instance.transitions == null)
                {
                    // Early return, since an empty array has no elements to repair.
                    __instance.transitions = new UIButton.Transition[0];
                    return;
                }
                for (int i = 0; i < __instance.transitions.Length; i++)
                    if (__instance.transitions[i] == null)
                    {
                        __instance.transitions[i] = new UIButton.Transition();
                        // Running total over all buttons, reported by the finalizer log.
                        repairedTransitions++;
                    }
            }
            catch { }
        }

        /// <summary>
        /// A Harmony finalizer runs after LateUpdate whether or not it threw, and returning null
        /// makes Harmony swallow the exception.
        /// </summary>
        [HarmonyPatch(typeof(UIButton), "LateUpdate")]
        [HarmonyFinalizer]
        public static Exception UIButton_LateUpdate_Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            try
            {
                UIButton btn = lastButton;
                string path = "(未知按钮)";
                if (btn != null)
                {
                    path = btn.gameObject.name;
                    Transform tr = btn.transform.parent;
                    int guard = 0;
                    // Prepends at most 8 ancestor names. For example, a button two levels under
                    // Canvas gives "Canvas/Menu/Button".
                    while (tr != null && guard++ < 8) { path = tr.name + "/" + path; tr = tr.parent; }
                }
                Plugin.Log.LogError(string.Format("UIButton.LateUpdate 抛异常，按钮路径：{0}；已修补的 transitions 累计 {1} 个；错误={2}", path, repairedTransitions, __exception.GetType().Name));
            }
            catch { }
            return null; // 吞掉异常，保住游戏
        }

        /// <summary>
        /// Last button seen by the prefix; the prefix runs right before each LateUpdate body, so
        /// the finalizer reads the button whose LateUpdate just ran.
        /// </summary>
        private static UIButton lastButton;
        private static int repairedTransitions;

        // ---------------- 落地解析 ----------------

        [HarmonyPatch(typeof(PlanetFactory), "AddEntityDataWithComponents")]
        [HarmonyPostfix]
        public static void PlanetFactory_AddEntityDataWithComponents(PlanetFactory __instance, int __result)
        {
            try
            {
                // __result is the id of the new entity, and 0 or less means nothing was added.
                if (__instance == null || __result <= 0) return;
                if (!HubRegistry.IsHubBuilding(__instance, __result)) return;

                // 先清理复用实体号上的旧残留
                HubRegistry.CleanupStaleForNewEntity(__instance, __result);

                // A null hub means registration failed, and pending copy-paste settings are then
                // left alone.
                HubComponent hub = HubRegistry.EnsureHub(__instance, __result);
                if (hub == null) return;

                // Copy-paste settings are consumed only once the hub is registered.
                HubCopyPaste.Consume(__instance, __result);
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽落地处理失败：" + ex); }
        }

        /// <summary>
        /// As a prefix, this lets the registry see the entity while it is still in the pool; __0 is
        /// the patched method's first argument, passed on as the entity id.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
        [HarmonyPrefix]
        public static void PlanetFactory_RemoveEntityWithComponents(PlanetFactory __instance, int __0)
        {
            try { HubRegistry.RemoveEntity(__instance, __0); }
            catch (Exception ex) { Plugin.Log.LogError("枢纽移除处理失败：" + ex); }
        }

        [HarmonyPatch(typeof(PlanetFactory), "Import")]
        [HarmonyPostfix]
        public static void PlanetFactory_Import(PlanetFactory __instance)
        {
            // After a factory is imported, its hubs are registered again from the entity pool.
            ReinitHubs(__instance);
        }

        /// <summary>
        /// Order matters: dangling components are removed first, and then each live entity is
        /// offered to EnsureHub. Pending copy-paste data is dropped before the saved configuration
        /// is applied, and orphan assemblers are cleaned last.
        /// </summary>
        private static void ReinitHubs(PlanetFactory factory)
        {
            try
            {
                if (factory == null || factory.factorySystem == null) return;
                // 先清理悬空组件
                HubRegistry.CleanupDanglingComponents(factory);
                int found = 0;
                // The scan runs from 1 up to entityCursor - 1, and free slots with id ≤ 0 are
                // skipped.
                for (int k = 1; k < factory.entityCursor; k++)
                {
                    if (factory.entityPool[k].id <= 0) continue;
                    if (HubRegistry.EnsureHub(factory, k) != null) found++;
                }
                if (found > 0) Plugin.Log.LogInfo(string.Format("场景中有 {0} 台分子装配枢纽。", found));
                // 清掉待处理的复制粘贴数据，再还原保存的配置
                HubCopyPaste.ClearPending(factory);
                HubRegistry.ApplySaved(factory);
                HubRegistry.CleanupOrphanAssemblers(factory);
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽初始化失败：" + ex); }
        }

        // ---------------- 存档随档保存 / 读档 ----------------

        [HarmonyPatch(typeof(GameSave), "SaveCurrentGame")]
        [HarmonyPostfix]
        public static void GameSave_SaveCurrentGame(string saveName)
        {
            try
            {
                // Hubs on every planet's factory are written to the side file, also while the
                // player is in space.
                if (GameMain.data == null) return;
                // Every factory is written to the same side-file path derived from saveName.
                string path = HubSaveStore.SaveFilePath(saveName);
                // factoryCount bounds the loop, and null factory entries are skipped.
                for (int i = 0; i < GameMain.data.factoryCount; i++)
                {
                    if (GameMain.data.factories[i] != null) HubRegistry.Save(GameMain.data.factories[i], path);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽配置保存失败：" + ex); }
        }

        [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
        [HarmonyPrefix]
        public static void GameSave_LoadCurrentGame_Prefix(string saveName)
        {
            // BeginLoad in this prefix and EndLoad in the postfix bracket the whole
            // LoadCurrentGame call.
            try { HubSaveStore.BeginLoad(saveName); }
            catch (Exception ex) { Plugin.Log.LogWarning("读取存档附加数据失败：" + ex.Message); }
        }

        [HarmonyPatch(typeof(GameSave), "LoadCurrentGame")]
        [HarmonyPostfix]
        public static void GameSave_LoadCurrentGame_Postfix()
        {
            // Any error from EndLoad is ignored.
            try { HubSaveStore.EndLoad(); } catch { }
        }

        // ---------------- 压制枢纽的 sign 显示 ----------------
        // 绘制前把枢纽实体的 signPool[].signType 写回 0。

        [HarmonyPatch(typeof(EntitySignRenderer), "Draw")]
        [HarmonyPrefix]
        public static void EntitySignRenderer_Draw_Prefix()
        {
            // Runs before each sign draw, using the render-phase variant.
            ForceHubSignStableRender();
        }

        // 实例批次绘制前同样压制一次。
        [HarmonyPatch(typeof(FactoryModel), "DrawInstancedBatches")]
        [HarmonyPrefix]
        public static void FactoryModel_DrawInstancedBatches_Prefix()
        {
            // Same render-phase pass before instanced batches, wrapped so that a failure only logs
            // a warning.
            try { ForceHubSignStableRender(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[sign] buffer 前压制失败：" + ex.Message); }
        }

        /// <summary>只压 signType。</summary>
        public static void ForceHubSignStable() { ForceHubSignStableCore(false); }
        /// <summary>
        /// The render variant also normalizes hub visuals when HotTune.AnimFix or HotTune.PowerFix
        /// is set; the plain variant only rebinds and zeroes the sign.
        /// </summary>
        public static void ForceHubSignStableRender() { ForceHubSignStableCore(true); }
        /// <summary>
        /// For each live hub it reasserts bindings, may normalize visuals, then writes 0 to a
        /// non-zero signType; dead hubs are dropped from the registry on the way.
        /// </summary>
        private static void ForceHubSignStableCore(bool renderPhase)
        {
            try
            {
                var list = HubRegistry.All;
                if (list == null) return;
                for (int i = 0; i < list.Count; i++)
                {
                    HubComponent hub = list[i];
                    if (hub == null) continue;
                    // After a drop the index steps back, so the same position is checked again.
                    if (!hub.IsAlive()) { HubRegistry.DropQuiet(hub); i--; continue; }
                    PlanetFactory pf = hub.Factory;
                    if (pf == null || pf.entitySignPool == null) continue;
                    int id = hub.entityId;
                    // Entity ids outside the sign pool are skipped.
                    if (id <= 0 || id >= pf.entitySignPool.Length) continue;
                    hub.ReassertNeedsBinding();
                    if (renderPhase && (HotTune.AnimFix || HotTune.PowerFix)) hub.NormalizeVisuals();
                    uint cur = pf.entitySignPool[id].signType;
                    if (cur != 0)
                    {
                        if (HubLog.DebugOn && signForceSamples < 20)
                        { signForceSamples++; Plugin.Log.LogInfo(string.Format("[sign] 实体={0} 渲染前 signType={1} frame={2} → 压制为 0",
                            id, cur, Time.frameCount)); }
                        pf.entitySignPool[id].signType = 0;
                    }
                }
            }
            catch (Exception ex) { if (signForceSamples < 20) { signForceSamples++; Plugin.Log.LogWarning("[sign] 渲染前压制失败：" + ex.Message); } }
        }
        /// <summary>
        /// Caps debug samples and warnings from sign suppression at 20 in total.
        /// </summary>
        private static int signForceSamples;
        
    }
}
