/*
 * Builds and drives one overlay window for a hub entity on the local planet. It shows eight recipe
 * slots, an input row, a product row, a power read-out in the title bar and an optional detail
 * panel. Static entry points create the single Instance lazily under the scene root, and Tick
 * refreshes it each frame through UpdateUI, which also closes it once the hub, factory or planet
 * no longer match. Clicks become HubComponent calls that set recipes or move stock between the hub
 * and the player's package, and anything the package cannot hold goes back to the hub. A
 * right-click temporarily rewires a slot's assembler and the hub entity so the game's assembler
 * window can show that slot, and static fields keep that swap and the storage-window links so they
 * can be undone even if the window instance is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>分子装配枢纽的操作窗口：上方 8 个配方槽位，下方是原料区与产物区。</summary>
    internal sealed class HubWindow : MonoBehaviour
    {
        /// <summary>
        /// Slot cells are 96 square and BuildPanel places them 104 apart (96 plus an 8 gap). Four
        /// columns therefore span 4*96 + 3*8 = 408, which is the grid width set there.
        /// </summary>
        private const float CellW = 96f;
        private const float CellH = 96f;
        private const float CellGap = 8f;

        /// <summary>
        /// The single window object, set by EnsureCreated. All static entry points go through it
        /// and do nothing while it is still null.
        /// </summary>
        public static HubWindow Instance;

        /// <summary>
        /// The RectTransform of the canvas object itself. IsOpen reads its activeSelf, so the
        /// window is shown and hidden only by SetActive on this object.
        /// </summary>
        private RectTransform root;
        private Text titleText;
        private Text powerText;
        private Text stateText;
        private Text busText;
        /// <summary>
        /// factory, hub and entityId are bound together by Open and cleared together by Close.
        /// UpdateUI closes the window as soon as factory is no longer the local planet's factory,
        /// so these are never read against another planet.
        /// </summary>
        private PlanetFactory factory;
        private HubComponent hub;
        private int entityId;

        /// <summary>枢纽窗口「仓库」按钮打开的原版仓库窗口 → 关闭时回来重新打开枢纽窗口。</summary>
        private static int reopenAfterStorageEntity;

        /// <summary>在原版仓库窗开着期间保持枢纽窗口打开；仓库窗关闭时清零。</summary>
        private static int keepOpenWithStorageEntity;

        /// <summary>
        /// Clears both storage links, so neither EnsureHubOpenWithStorage nor
        /// OnVanillaStorageClosed will reopen the hub window afterwards.
        /// </summary>
        internal static void CancelReopenAfterStorage()
        {
            reopenAfterStorageEntity = 0;
            keepOpenWithStorageEntity = 0;
        }

        /// <summary>仓库开着期间是否需要保持枢纽窗口打开。</summary>
        internal static bool ShouldKeepOpenWithStorage
        {
            get { return keepOpenWithStorageEntity > 0; }
        }

        /// <summary>Tick 每帧调用：若仓库窗已开且枢纽窗被别处关掉，就再打开枢纽。</summary>
        private static void EnsureHubOpenWithStorage()
        {
            // Called from every Tick, so it returns early unless a link is recorded and the hub
            // window is actually closed.
            if (keepOpenWithStorageEntity <= 0) return;
            if (Instance != null && Instance.IsOpen) return;

            UIGame game = (UIRoot.instance != null) ? UIRoot.instance.uiGame : null;
            UIStorageWindow storage = (game != null) ? game.storageWindow : null;
            // An inactive storage window leaves the link in place and only skips this frame. The
            // link is dropped here only when the storage window object itself is missing;
            // otherwise OnVanillaStorageClosed clears it.
            if (storage == null || !storage.active)
            {
                if (storage == null)
                    keepOpenWithStorageEntity = 0;
                return;
            }

            // The id is copied before OpenFor because a failed Open calls Close, which zeroes
            // keepOpenWithStorageEntity. A hub that cannot be found is therefore tried only once,
            // and the log still names the entity that was tried.
            int entity = keepOpenWithStorageEntity;
            try
            {
                OpenFor(entity);
                Plugin.Log.LogInfo(string.Format("[ui] 原版仓库窗开着 → 保持枢纽窗口开启：entity={0}", entity));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ui] 补开枢纽窗口失败：" + e.Message);
            }
        }

        /// <summary>原版仓库窗口被玩家关闭后调用（Patches 监听 ShutStorageWindow）。</summary>
        internal static void OnVanillaStorageClosed()
        {
            // The keep-open link is cleared first so the next Tick does not reopen the hub window
            // as well. The reopen id is read and zeroed before OpenFor, so each stored value
            // causes at most one reopen.
            keepOpenWithStorageEntity = 0;
            int entity = reopenAfterStorageEntity;
            reopenAfterStorageEntity = 0;
            if (entity <= 0) return;
            try
            {
                OpenFor(entity);
                Plugin.Log.LogInfo(string.Format("[ui] 原版仓库窗关闭 → 重新打开枢纽窗口：entity={0}", entity));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ui] 重开枢纽窗口失败：" + e.Message);
            }
        }

        /// <summary>供静态代码收掉镜像打开的原版制造台窗口。</summary>
        internal static void CloseMirrorVanillaWindowIfAny()
        {
            if (Instance != null)
                Instance.CloseMirrorVanillaWindow();
        }

        /// <summary>打开枢纽实体所带存储的原版仓库窗口；rememberReopen 时仓库窗开着期间保持枢纽窗口打开。</summary>
        public void OpenVanillaStorage(bool rememberReopen = false)
        {
            try
            {
                // Guards the entityPool index: entity 0, a negative id or an id past the pool end
                // all return without touching any window.
                if (factory == null || entityId <= 0 || factory.entityPool == null || entityId >= factory.entityPool.Length)
                    return;

                // The storage id stored on the hub entity; zero or less means the entity has no
                // storage to show, and nothing happens.
                int storageId = factory.entityPool[entityId].storageId;
                if (storageId <= 0 || UIRoot.instance == null || UIRoot.instance.uiGame == null)
                    return;

                // The hub is looked up again from the registry, not taken from the hub field, and
                // RefreshAutomationLimit is called on it before the storage window is opened.
                HubComponent owner = HubRegistry.FindByEntity(factory, entityId);
                if (owner != null)
                    owner.RefreshAutomationLimit();

                UIGame game = UIRoot.instance.uiGame;
                if (game.storageWindow == null)
                    return;

                // The storage id is assigned before OpenStorageWindow so that the window opens on
                // this hub's storage.
                game.storageWindow.storageId = storageId;
                reopenAfterStorageEntity = 0;
                // The storage button passes true, which records this entity;
                // EnsureHubOpenWithStorage then reopens the hub window whenever it finds it closed
                // while the storage window is active. Any later Close clears the link again.
                keepOpenWithStorageEntity = rememberReopen ? entityId : 0;
                // The order is: shut the other function windows, open the player inventory, and
                // only then open the storage window with its storage id already set.
                game.ShutAllFunctionWindow();
                game.OpenPlayerInventory();
                game.OpenStorageWindow();
                Plugin.Log.LogInfo(string.Format("[ui] 打开原版仓库窗口：hub={0} storageId={1}", entityId, storageId));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("打开原版仓库窗口失败：" + e.Message);
            }
        }

        // ---------------- 静态入口（Patches / UIControls / Plugin 通过它们驱动窗口） ----------------

        /// <summary>首次需要时把窗口建出来。</summary>
        public static void EnsureCreated()
        {
            // Calling this again is harmless: once Instance exists it returns at once. Until the
            // UI is ready each call logs a warning and returns, so a later call can succeed.
            if (Instance != null) return;

            // 只要求 uiGame 这个对象存在（不依赖它整个 active——进场景前根节点是关的），
            // 并把失败原因写到日志里，方便定位。
            if (UIRoot.instance == null)
            {
                Plugin.Log.LogWarning("创建枢纽窗口：UIRoot.instance 还是 null，稍后重试。");
                return;
            }
            if (UIRoot.instance.uiGame == null)
            {
                Plugin.Log.LogWarning("创建枢纽窗口：UI 系统还没就绪，稍后重试。");
                return;
            }

            GameObject go = new GameObject("molecularhub-window");
            // ★ 关键：建在场景根下（不挂游戏 UI 树里）。
            //   挂进游戏 UI 树之后，游戏经常把 uiGame 整棵树关掉（进场景前 / 机器 UI 互斥），
            //   树一关整条链就全隐藏。
            //   我们自己用 activeSelf 管显隐，完全脱离游戏的对话 UI 层级。
            go.transform.SetParent(null, false);
            go.transform.localScale = Vector3.one;
            go.transform.localPosition = Vector3.zero;
            // 跨场景保持存在。
            GameObject.DontDestroyOnLoad(go);
            // AddComponent runs before Build, and Build puts the Canvas, scaler and raycaster on
            // this same object, so the component and its canvas share one GameObject.
            Instance = go.AddComponent<HubWindow>();
            Instance.Build();
            Plugin.Log.LogInfo("枢纽窗口已创建为场景根画布（不依赖游戏 UI 层级，可见性自己管）。");
        }

        /// <summary>打开（或刷新）枢纽窗口，绑定到指定实体。</summary>
        public static void OpenFor(int newEntityId)
        {
            // EnsureCreated may fail silently while the UI is not ready; the null check after it
            // turns that into one logged error and no open.
            EnsureCreated();
            if (Instance == null)
            {
                Plugin.Log.LogError("打开枢纽窗口失败：窗口对象创建失败（看上面几条 Warning 定位是哪一步）。");
                return;
            }
            Instance.Open(newEntityId);
        }

        /// <summary>供 Patches 等静态代码关枢纽窗口。</summary>
        public static void CloseCurrent()
        {
            // Close runs only when the window is visible, so its side effects on the storage
            // window and inspect focus never happen for a hidden window.
            if (Instance != null && Instance.IsOpen)
                Instance.Close();
        }

        public bool IsOpen
        {
            // False before Build has run, because root is still null then.
            get { return root != null && root.gameObject.activeSelf; }
        }

        /// <summary>每帧：若窗口开着就刷新其中显示的数值。</summary>
        public static void Tick()
        {
            // UpdateUI runs only while the window is visible, but EnsureHubOpenWithStorage runs on
            // every Tick so it can reopen a closed window.
            if (Instance != null && Instance.IsOpen)
                Instance.UpdateUI();
            EnsureHubOpenWithStorage();
        }

        // ---------------- 打开 / 关闭 ----------------

        private void Open(int newEntityId)
        {
            // Any explicit open cancels a pending reopen-after-storage.
            reopenAfterStorageEntity = 0;
            // Without a local planet factory, the call returns and leaves the window exactly as it
            // was.
            if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null)
                return;
            // 已经开着、实体没变、也拿到了组件：就是一次误触，别乱动，免得影响选中状态。
            if (IsOpen && entityId == newEntityId && hub != null)
                return;

            // The factory is always the local planet's. UpdateUI compares against it each frame to
            // detect a planet change.
            factory = GameMain.localPlanet.factory;
            entityId = newEntityId;
            hub = GetHub(factory, entityId);

            // A missing HubComponent goes through Close, which resets every field that was just
            // assigned.
            if (hub == null)
            {
                Plugin.Log.LogError(string.Format("打开枢纽窗口失败：实体 {0} 拿不到 HubComponent。", newEntityId));
                Close();
                return;
            }

            // 兄弟排序靠后 = 渲染在上。
            transform.SetAsLastSibling();

            if (!root.gameObject.activeSelf)
                root.gameObject.SetActive(true);
            // Paired with HookFastTransfer(false) in Close.
            Patches.HookFastTransfer(true);
            if (GameMain.mainPlayer != null)
            {
                // 清掉手里可能残留的物品，避免和 UI 混在一起。
                GameMain.mainPlayer.SetHandItems(0, 0, 0);
            }
            if (UIRecipePicker.isOpened)
                UIRecipePicker.Close();
            // The picker is closed just above and selectedSlot is now -1, so a late OnRecipePicked
            // call is ignored by its slot < 0 check.
            selectedSlot = -1;
            // The rate read-out starts afresh for the hub bound now (a cleared recipe takes the
            // reset branch in UpdateUI).
            Array.Clear(rateLastRecipe, 0, rateLastRecipe.Length);

            // Refreshed at once so the first visible frame shows live values instead of the blanks
            // left by Build.
            UpdateUI();
            Plugin.Log.LogInfo(string.Format("已打开分子装配枢纽窗口（实体 {0}，槽位 {1} 个）"
                + "| 父链 lossyScale {2:0.####} | canvas rect {3}x{4} | screen {5}x{6} | activeInHierarchy {7}",
                newEntityId, HubConst.SlotCount,
                transform.lossyScale.x,
                (root != null) ? (int)root.rect.width : -1,
                (root != null) ? (int)root.rect.height : -1,
                Screen.width, Screen.height,
                (root != null) ? root.gameObject.activeInHierarchy.ToString() : "null"));
        }

        public void Close()
        {
            // Kept before the fields are reset, because the storage check and the inspect-focus
            // cleanup below still need the closed hub's entity.
            int closedEntity = entityId;
            Patches.HookFastTransfer(false);
            // Order matters here. EndSlotMirror puts the slot's assembler entry back first.
            // CloseMirrorVanillaWindow still needs hub and vanillaSlot to recognise the mirrored
            // window. Only after both is vanillaSlot reset, and hub is cleared further down.
            EndSlotMirror();
            CloseMirrorVanillaWindow();
            vanillaSlot = -1;

            // Any close, including the Esc key or the X button, drops both storage links, so
            // nothing reopens this window afterwards.
            keepOpenWithStorageEntity = 0;
            reopenAfterStorageEntity = 0;

            // 关枢纽窗口时连带关掉原版仓库窗口。
            try
            {
                UIGame game = (UIRoot.instance != null && UIRoot.instance.uiGame != null)
                    ? UIRoot.instance.uiGame : null;
                UIStorageWindow storage = (game != null) ? game.storageWindow : null;
                // Only the storage window on this hub's own storage is shut.
                if (storage != null && storage.active && factory != null
                    && storage.storageId == factory.entityPool[closedEntity].storageId)
                {
                    // 直接关原版仓库窗，别走 ShutAllFunctionWindow
                    UIRoot.instance.uiGame.ShutStorageWindow();
                    Plugin.Log.LogInfo("[ui] 枢纽窗口关闭 → 连带关闭原版仓库窗口");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ui] 关闭原版仓库窗失败：" + e.Message);
            }

            // Hidden by deactivating root, which makes IsOpen false and stops UpdateUI from
            // running on the next Tick.
            if (root != null && root.gameObject.activeSelf)
                root.gameObject.SetActive(false);
            hub = null;
            factory = null;
            entityId = 0;
            selectedSlot = -1;

            // 关枢纽时把「查看建筑」焦点还掉。
            //
            // 右键槽位镜像原版制造台时，会把 assemblerPool.entityId 临时指回枢纽实体
            // （见 OnSlotRightClick），查看焦点可能因此停留在这个实体上。
            //
            // 只清「仍指向本枢纽 entity」的 Entity 焦点，不会误伤别的建筑。
            try
            {
                PlayerAction_Inspect inspect = (GameMain.mainPlayer != null
                    && GameMain.mainPlayer.controller != null)
                    ? GameMain.mainPlayer.controller.actionInspect : null;
                if (closedEntity > 0 && inspect != null
                    && inspect.inspectId == closedEntity
                    && inspect.inspectType == EObjectType.Entity)
                {
                    inspect.InspectNothing();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[hubwindow] 清除查看焦点失败：" + e.Message);
            }
        }

        /// <summary>把镜像时上移的原版制造台窗口位置还原。</summary>
        public static void RestoreVanillaWindowPos()
        {
            // Does nothing unless a position was saved. The flag is cleared afterwards so the next
            // mirror records a fresh original position.
            if (!vanillaWinPosSaved)
                return;
            try
            {
                UIGame game = (UIRoot.instance != null) ? UIRoot.instance.uiGame : null;
                UIAssemblerWindow win = (game != null) ? game.assemblerWindow : null;
                if (win != null && win.windowTrans != null)
                    win.windowTrans.anchoredPosition = vanillaWinOriginalPos;
                vanillaWinPosSaved = false;
            }
            catch { }
        }

        /// <summary>
        /// All lookups of a hub by entity go through HubRegistry.FindByEntity. A null result means
        /// no hub is registered for that entity on that factory.
        /// </summary>
        private static HubComponent GetHub(PlanetFactory pf, int eid)
        {
            return HubRegistry.FindByEntity(pf, eid);
        }

        // ---------------- 搭积木式构建 ----------------

        private bool built;

        /// <summary>右键槽位镜像原版制造台时，原版窗口相对原位置上移的量。</summary>
        private const float VanillaWinYOffset = 140f;

        /// <summary>镜像原版窗之前保存过原版窗口的 anchoredPosition，关窗时还原。
        /// 静态字段：枢纽窗口实例可能重建，但原版窗口实例在游戏存活期间不变。</summary>
        private static bool vanillaWinPosSaved;
        private static Vector2 vanillaWinOriginalPos;

        /// <summary>与面板复用的字体（Build 时查一次缓存）。</summary>
        private Font font;

        /// <summary>原料区底部的缺料提示。</summary>
        private Text inputHintText;

        /// <summary>默认窗口位置（面板中心，稍向左偏）。</summary>
        public static Vector2 SavedPanelPos = new Vector2(-40f, 0f);

        private void Build()
        {
            // Build runs once per instance; the controls it creates are stored in the arrays and
            // fields below and reused for the window's whole life.
            if (built)
                return;
            built = true;
            // The font is looked up before BuildPanel because MakeText applies it to every label
            // it creates.
            font = FindGameFont();

            // ---- 把自己立成一个屏幕空间覆盖画布 ----
            // 根画布只负责顶层 UI（Overlay）。不依赖游戏 UI 树。
            // 可见性靠根节点 SetActive 切换。
            Canvas c = gameObject.GetComponent<Canvas>();
            if (c == null)
                c = gameObject.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;   // 按屏幕像素摆放，最稳
            // 开 overrideSorting + 极大 sortingOrder，并在每次打开时 SetAsLastSibling，
            // 免得面板被游戏 UI 盖住。
            c.overrideSorting = true;
            // Together with overrideSorting, this high order keeps the overlay drawn over the
            // game's own canvases.
            c.sortingOrder = 30000;

            CanvasScaler scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null)
                scaler = gameObject.AddComponent<CanvasScaler>();
            // 按 1920×1080 参考分辨率随屏幕缩放，宽高各占一半权重。
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With an equal weight, the scale is the geometric mean of the width and height
            // ratios. At 2560×1440 both ratios are 1.333, giving a scale of 1.333. At 3840×1080
            // the ratios are 2 and 1, giving a scale of about 1.414.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            if (gameObject.GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();

            // The Canvas requires a RectTransform, so this object has one by now, and it becomes
            // root.
            root = gameObject.GetComponent<RectTransform>();
            root.localScale = Vector3.one;

            BuildPanel();
        }

        /// <summary>后台打印当前槽位的 assemblerPool id，确认指针确实指向了真正的制造台。</summary>
        public void LogSlotIds(HubComponent h)
        {
            try
            {
                // Prints each slot's assembler pool id and then the interface id in one line, for
                // example "[0]=12 [1]=13 … 接口位=20".
                if (h != null)
                {
                    StringBuilder sb = new StringBuilder(160);
                    sb.Append("槽位 assemblerPool id：");
                    for (int i = 0; i < HubConst.SlotCount; i++)
                        sb.Append("[").Append(i).Append("]=").Append(h.GetSlotPoolId(i)).Append(" ");
                    sb.Append("接口位=").Append(h.InterfacePoolId);
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("打印槽位 id 失败：" + e.Message);
            }
        }
        /// <summary>
        /// Vertical layout of the 660-tall panel: the bar takes 0 to -44, the grid -52 to -252, the
        /// input row -260 to -384, the product row -392 to -516, and the instruction text starts at
        /// -524.
        /// </summary>
        private void BuildPanel()
        {
            // ---- 整体窗板 ----
            GameObject panelGo = MakeNode("panel", root, Vector2.zero, new Vector2(0.5f, 0.5f));
            RectTransform panel = panelGo.GetComponent<RectTransform>();
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(620f, 660f);
            panel.anchoredPosition = SavedPanelPos;

            Image panelImg = panelGo.AddComponent<Image>();
            panelImg.color = new Color(0.06f, 0.13f, 0.12f, 0.94f);

            // ---- 标题栏（可拖拽） ----
            GameObject barGo = MakeNode("bar", panel, Vector2.zero, new Vector2(0.5f, 1f));
            RectTransform bar = barGo.GetComponent<RectTransform>();
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(620f, 44f);
            bar.anchoredPosition = Vector2.zero;
            Image barImg = barGo.AddComponent<Image>();
            // The bar uses the teal tint at half brightness, so it reads darker than the
            // mouse-over colour of the storage button.
            barImg.color = new Color(HubConst.TintTeal.r * 0.5f, HubConst.TintTeal.g * 0.5f, HubConst.TintTeal.b * 0.5f, 0.95f);

            // The title is offset 142 from the bar's left edge and is 280 wide.
            titleText = MakeText("title", bar, "分子装配枢纽", 20, TextAnchor.MiddleLeft,
                new Vector2(142f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            titleText.rectTransform.sizeDelta = new Vector2(280f, 44f);

            powerText = MakeText("power", bar, "", 15, TextAnchor.MiddleRight,
                new Vector2(-122f, 0f), new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            powerText.rectTransform.sizeDelta = new Vector2(240f, 44f);
            powerText.color = HubConst.TintGold;

            // 红底 X 关闭按钮（34×34 底板 + 悬停层）
            Color closeBase = new Color(0.55f, 0.16f, 0.16f, 0.95f);
            // The close, clear and storage buttons are all anchored to the bar's right middle, at
            // -24, -72 and -144 from the right edge, each centred on its point.
            GameObject closeGo = MakeNode("close", bar, new Vector2(-24f, 0f), new Vector2(1f, 0.5f));
            RectTransform closeRt = closeGo.GetComponent<RectTransform>();
            closeRt.pivot = new Vector2(0.5f, 0.5f);
            closeRt.sizeDelta = new Vector2(34f, 34f);
            Image closeImg = closeGo.AddComponent<Image>();
            closeImg.color = closeBase;
            GameObject closeHoverGo = MakeNode("closeHover", closeGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
            RectTransform closeHoverRt = closeHoverGo.GetComponent<RectTransform>();
            closeHoverRt.pivot = new Vector2(0.5f, 0.5f);
            closeHoverRt.sizeDelta = new Vector2(34f, 34f);
            Image closeHoverImg = closeHoverGo.AddComponent<Image>();
            closeHoverImg.color = new Color(1f, 1f, 1f, 0f);
            // The hover overlay sits above the button image but does not take raycasts, so clicks
            // pass through to the Button below.
            closeHoverImg.raycastTarget = false;
            UIButton closeBtn = closeGo.AddComponent<UIButton>();
            // UIButton only tints the hover overlay between its normal, mouse-over and pressed
            // colours; the attached Button is what registers clicks. The int passed to onClick is
            // ignored.
            closeBtn.transitions = new UIButton.Transition[1];
            closeBtn.transitions[0] = new UIButton.Transition
            {
                target = closeHoverImg,
                normalColor = new Color(1f, 1f, 1f, 0f),
                mouseoverColor = new Color(1f, 0.35f, 0.35f, 0.55f),
                pressedColor = new Color(1f, 1f, 1f, 0.85f)
            };
            Button closeUiBtn = closeGo.AddComponent<Button>();
            closeUiBtn.targetGraphic = closeImg;
            closeBtn.button = closeUiBtn;
            closeBtn.tips = new UIButton.TipSettings();
            closeBtn.onClick += (int _) => Close();
            Text closeLabel = MakeText("closeLabel", closeGo.transform, "X", 18, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            closeLabel.rectTransform.sizeDelta = new Vector2(34f, 34f);
            closeLabel.color = Color.white;

            // ---- 清空按钮 ----
            GameObject clearGo = MakeNode("clear", bar, new Vector2(-72f, 0f), new Vector2(1f, 0.5f));
            RectTransform clearRt = clearGo.GetComponent<RectTransform>();
            clearRt.pivot = new Vector2(0.5f, 0.5f);
            clearRt.sizeDelta = new Vector2(64f, 26f);
            Image clearImg = clearGo.AddComponent<Image>();
            clearImg.color = new Color(0.22f, 0.20f, 0.12f, 0.95f);
            GameObject clearHoverGo = MakeNode("clearHover", clearGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
            RectTransform clearHoverRt = clearHoverGo.GetComponent<RectTransform>();
            clearHoverRt.pivot = new Vector2(0.5f, 0.5f);
            clearHoverRt.sizeDelta = new Vector2(64f, 26f);
            Image clearHoverImg = clearHoverGo.AddComponent<Image>();
            clearHoverImg.color = new Color(1f, 1f, 1f, 0f);
            clearHoverImg.raycastTarget = false;
            UIButton clearBtn = clearGo.AddComponent<UIButton>();
            clearBtn.transitions = new UIButton.Transition[1];
            clearBtn.transitions[0] = new UIButton.Transition
            {
                target = clearHoverImg,
                normalColor = new Color(1f, 1f, 1f, 0f),
                mouseoverColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.35f),
                pressedColor = new Color(1f, 1f, 1f, 0.7f)
            };
            Button clearUiBtn = clearGo.AddComponent<Button>();
            clearUiBtn.targetGraphic = clearImg;
            clearBtn.button = clearUiBtn;
            clearBtn.tips = new UIButton.TipSettings();
            // Whether this clears one slot or all eight depends on selectedSlot at the moment of
            // the click.
            clearBtn.onClick += (int _) => ClearRecipes();
            Text clearLabel = MakeText("clearLabel", clearGo.transform, "清空", 13, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            clearLabel.rectTransform.sizeDelta = new Vector2(64f, 26f);
            clearLabel.color = Color.white;

            // ---- 仓库按钮（打开游戏原版仓库窗口） ----
            GameObject storageGo = MakeNode("storage", bar, new Vector2(-144f, 0f), new Vector2(1f, 0.5f));
            RectTransform storageRt = storageGo.GetComponent<RectTransform>();
            storageRt.pivot = new Vector2(0.5f, 0.5f);
            storageRt.sizeDelta = new Vector2(64f, 26f);
            Image storageImg = storageGo.AddComponent<Image>();
            storageImg.color = new Color(0.12f, 0.30f, 0.28f, 0.95f);
            GameObject storageHoverGo = MakeNode("storageHover", storageGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
            RectTransform storageHoverRt = storageHoverGo.GetComponent<RectTransform>();
            storageHoverRt.pivot = new Vector2(0.5f, 0.5f);
            storageHoverRt.sizeDelta = new Vector2(64f, 26f);
            Image storageHoverImg = storageHoverGo.AddComponent<Image>();
            storageHoverImg.color = new Color(1f, 1f, 1f, 0f);
            storageHoverImg.raycastTarget = false;
            UIButton storageBtn = storageGo.AddComponent<UIButton>();
            storageBtn.transitions = new UIButton.Transition[1];
            storageBtn.transitions[0] = new UIButton.Transition
            {
                target = storageHoverImg,
                normalColor = new Color(1f, 1f, 1f, 0f),
                mouseoverColor = new Color(HubConst.TintTeal.r, HubConst.TintTeal.g, HubConst.TintTeal.b, 0.35f),
                pressedColor = new Color(1f, 1f, 1f, 0.7f)
            };
            Button storageUiBtn = storageGo.AddComponent<Button>();
            storageUiBtn.targetGraphic = storageImg;
            storageBtn.button = storageUiBtn;
            storageBtn.tips = new UIButton.TipSettings();
            // This is the only caller shown that asks to keep the hub window open alongside the
            // storage window.
            storageBtn.onClick += (int _) => OpenVanillaStorage(rememberReopen: true);
            Text storageLabel = MakeText("storageLabel", storageGo.transform, "仓库", 13, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            storageLabel.rectTransform.sizeDelta = new Vector2(64f, 26f);
            storageLabel.color = Color.white;

            // 拖拽脚本：按下标题栏就能搬走整个窗口。
            WindowDrag drag = barGo.AddComponent<WindowDrag>();
            drag.target = panel;
            drag.canvas = gameObject.GetComponent<Canvas>();

            // ---- 配方槽位区 ----
            GameObject gridGo = MakeNode("grid", panel, Vector2.zero, new Vector2(0.5f, 1f));
            RectTransform grid = gridGo.GetComponent<RectTransform>();
            grid.pivot = new Vector2(0.5f, 1f);
            // The height follows the same way as the width: 96 + 8 + 96 = 200 for the two rows.
            grid.sizeDelta = new Vector2(408f, 200f);   // 4 列 × 2 行，每格 96px、间距 8px
            grid.anchoredPosition = new Vector2(0f, -52f);

            // ---- 装配矩阵：4×2 = 8 个槽位 ----
            // 布局：第一行 0–3，第二行 4–7
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                // Slot index to grid cell: i = 6 gives col 2 and row 1, so the cell's top-left
                // corner sits at (208, -104) from the grid's top-left.
                int col = i % 4;
                int row = i / 4;
                GameObject cellGo = MakeNode("slot" + i.ToString(), grid, Vector2.zero, new Vector2(0f, 1f));
                RectTransform cell = cellGo.GetComponent<RectTransform>();
                cell.pivot = new Vector2(0f, 1f);
                cell.sizeDelta = new Vector2(CellW, CellH);           // 正方形小格
                cell.anchoredPosition = new Vector2(col * 104f, -row * 104f);

                Image cellImg = cellGo.AddComponent<Image>();
                cellImg.color = new Color(0.10f, 0.22f, 0.20f, 0.95f);
                slotFrames[i] = cellImg;

                // 配方图标
                GameObject iconGo = MakeNode("icon", cell, Vector2.zero, new Vector2(0.5f, 0.5f));
                RectTransform iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.sizeDelta = new Vector2(64f, 64f);
                UnityEngine.UI.Image iconImg = iconGo.AddComponent<Image>();
                iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
                slotIcons[i] = iconImg;

                // 底部进度条
                GameObject barGoSlot = MakeNode("progress", cell, Vector2.zero, new Vector2(0.5f, 0f));
                RectTransform barRt = barGoSlot.GetComponent<RectTransform>();
                barRt.pivot = new Vector2(0.5f, 0.5f);
                barRt.sizeDelta = new Vector2(84f, 8f);
                barRt.anchoredPosition = new Vector2(0f, 12f);
                Image barImgSlot = barGoSlot.AddComponent<Image>();
                barImgSlot.color = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.9f);
                barImgSlot.type = Image.Type.Filled;
                barImgSlot.fillMethod = Image.FillMethod.Horizontal;
                barImgSlot.fillAmount = 0f;
                barImgSlot.raycastTarget = false;
                slotProgress[i] = barImgSlot;

                // 底部文字（配方简称）
                Text labelText = MakeText("label", cell, "", 12, TextAnchor.LowerCenter,
                    new Vector2(0f, 24f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                labelText.rectTransform.sizeDelta = new Vector2(90f, 18f);
                slotLabels[i] = labelText;

                // 选中框
                GameObject selectGo = MakeNode("select", cell, Vector2.zero, new Vector2(0.5f, 0.5f));
                RectTransform selectRt = selectGo.GetComponent<RectTransform>();
                selectRt.pivot = new Vector2(0.5f, 0.5f);
                selectRt.sizeDelta = new Vector2(92f, 92f);
                Image selectImg = selectGo.AddComponent<Image>();
                selectImg.color = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.2f);
                selectImg.raycastTarget = false;
                selectGo.SetActive(false);
                slotSelect[i] = selectImg;

                // A per-iteration copy is needed because a lambda that captured i itself would see
                // the loop's final value, 8, when clicked.
                int captured = i;

                // 悬停/按压高亮
                UIButton uiBtn = cellGo.AddComponent<UIButton>();
                GameObject hoverGo = MakeNode("hover", cell, Vector2.zero, new Vector2(0.5f, 0.5f));
                RectTransform hoverRt = hoverGo.GetComponent<RectTransform>();
                hoverRt.pivot = new Vector2(0.5f, 0.5f);
                hoverRt.sizeDelta = new Vector2(94f, 94f);
                Image hoverImg = hoverGo.AddComponent<Image>();
                hoverImg.color = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0f);
                hoverImg.raycastTarget = false;
                uiBtn.transitions = new UIButton.Transition[1];
                uiBtn.transitions[0] = new UIButton.Transition
                {
                    target = hoverImg,
                    normalColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0f),
                    mouseoverColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.18f),
                    pressedColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.40f)
                };
                // An existing Button is reused if the object already has one, so no second click
                // handler is added.
                uiBtn.button = cellGo.GetComponent<Button>();
                if (uiBtn.button == null)
                    uiBtn.button = cellGo.AddComponent<Button>();
                uiBtn.button.targetGraphic = cellImg;
                uiBtn.tips = new UIButton.TipSettings();
                uiBtn.onClick += (int _) => OnSlotClick(captured);

                // 右上角×：清掉这个小格的配方
                GameObject xGo = MakeNode("clearX", cell, new Vector2(-3f, -3f), new Vector2(1f, 1f));
                RectTransform xRt = xGo.GetComponent<RectTransform>();
                xRt.pivot = new Vector2(1f, 1f);
                xRt.sizeDelta = new Vector2(22f, 22f);
                Image xImg = xGo.AddComponent<Image>();
                xImg.color = new Color(0.04f, 0.04f, 0.05f, 0.92f);
                GameObject xHoverGo = MakeNode("xHover", xGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
                RectTransform xHoverRt = xHoverGo.GetComponent<RectTransform>();
                xHoverRt.pivot = new Vector2(0.5f, 0.5f);
                xHoverRt.sizeDelta = new Vector2(22f, 22f);
                Image xHoverImg = xHoverGo.AddComponent<Image>();
                xHoverImg.color = new Color(1f, 1f, 1f, 0f);
                xHoverImg.raycastTarget = false;
                UIButton xBtn = xGo.AddComponent<UIButton>();
                xBtn.transitions = new UIButton.Transition[1];
                xBtn.transitions[0] = new UIButton.Transition
                {
                    target = xHoverImg,
                    normalColor = new Color(1f, 1f, 1f, 0f),
                    mouseoverColor = new Color(1f, 0.30f, 0.30f, 0.55f),
                    pressedColor = new Color(1f, 1f, 1f, 0.85f)
                };
                Button xUiBtn = xGo.AddComponent<Button>();
                xUiBtn.targetGraphic = xImg;
                xBtn.button = xUiBtn;
                xBtn.tips = new UIButton.TipSettings();
                // A separate copy for the X button's lambda, for the same closure reason as
                // captured.
                int xCaptured = i;
                xBtn.onClick += (int _) => OnSlotClear(xCaptured);
                // 两条红色 × 斜杠，挂成 xGo 的子对象随之显示
                for (int xi = 0; xi < 2; xi++)
                {
                    GameObject xBarGo = MakeNode("xBar" + xi.ToString(), xGo.transform,
                        Vector2.zero, new Vector2(0.5f, 0.5f));
                    RectTransform xBarRt = xBarGo.GetComponent<RectTransform>();
                    xBarRt.pivot = new Vector2(0.5f, 0.5f);
                    xBarRt.anchoredPosition = Vector2.zero;
                    xBarRt.sizeDelta = new Vector2(17f, 3f);
                    // Two 17×3 bars rotated +45° and -45° about a shared centre draw the ×.
                    // Because they are children of xGo, they show and hide with it.
                    xBarRt.localRotation = Quaternion.Euler(0f, 0f, (xi == 0) ? 45f : -45f);
                    Image xBarImg = xBarGo.AddComponent<Image>();
                    xBarImg.color = new Color(1f, 0.30f, 0.30f, 1f);
                    xBarImg.raycastTarget = false;
                }

                // 右键槽位：打开原版制造台窗口
                SlotRightClick rc = cellGo.AddComponent<SlotRightClick>();
                rc.slotIndex = i;
                rc.onRightClick = OnSlotRightClick;
            }

            // ---- 原料区 ----
            GameObject matPanelGo = MakeNode("matPanel", panel, new Vector2(0f, -260f), new Vector2(0.5f, 1f));
            RectTransform matPanel = matPanelGo.GetComponent<RectTransform>();
            matPanel.pivot = new Vector2(0.5f, 1f);
            matPanel.sizeDelta = new Vector2(580f, 124f);
            Image matPanelImg = matPanelGo.AddComponent<Image>();
            matPanelImg.color = new Color(0.04f, 0.09f, 0.09f, 0.9f);

            Text matTitle = MakeText("matTitle", matPanel, "原料", 12, TextAnchor.UpperLeft,
                new Vector2(10f, -4f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            matTitle.rectTransform.pivot = new Vector2(0f, 1f);
            matTitle.rectTransform.anchoredPosition = new Vector2(10f, -4f);
            matTitle.rectTransform.sizeDelta = new Vector2(360f, 16f);
            matTitle.color = new Color(0.75f, 0.85f, 0.83f);

            busText = MakeText("busHint", matPanel, "左键收入背包", 12, TextAnchor.UpperRight,
                new Vector2(-10f, -4f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            busText.rectTransform.pivot = new Vector2(1f, 1f);
            busText.rectTransform.anchoredPosition = new Vector2(-10f, -4f);
            busText.rectTransform.sizeDelta = new Vector2(300f, 16f);
            busText.color = new Color(0.75f, 0.85f, 0.83f);

            // 行标签放在最左侧，右边从 64px 起排一行 8 格。
            const float leftLabelPadX = 64f;  // mat0 的 X 起点
            const float rowNameWidth = 56f;
            const float cellStride = 64f;
            Text matRowLabel = MakeText("matRowLabel", matPanel, "原料槽位", 12, TextAnchor.MiddleCenter,
                new Vector2(4f, -24f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            matRowLabel.rectTransform.pivot = new Vector2(0f, 1f);
            matRowLabel.rectTransform.anchoredPosition = new Vector2(4f, -24f);
            matRowLabel.rectTransform.sizeDelta = new Vector2(rowNameWidth, 76f);
            matRowLabel.color = new Color(0.75f, 0.85f, 0.83f);
            // 放不下时折行
            matRowLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

            // 一行 8 格。
            for (int i = 0; i < HubConst.UiRowCells; i++)
            {
                GameObject matGo = MakeNode("mat" + i.ToString(), matPanel, new Vector2(leftLabelPadX + i * cellStride, -24f), new Vector2(0f, 1f));
                RectTransform matRt = matGo.GetComponent<RectTransform>();
                matRt.pivot = new Vector2(0f, 1f);
                matRt.sizeDelta = new Vector2(58f, 76f);
                Image matImg = matGo.AddComponent<Image>();
                matImg.color = new Color(0.12f, 0.24f, 0.22f, 0.95f);
                matFrames[i] = matImg;

                GameObject pic = MakeNode("icon", matRt, new Vector2(0f, -4f), new Vector2(0.5f, 1f));
                RectTransform picRt = pic.GetComponent<RectTransform>();
                picRt.pivot = new Vector2(0.5f, 1f);
                picRt.sizeDelta = new Vector2(42f, 42f);
                Image picImg = pic.AddComponent<Image>();
                picImg.preserveAspect = true;
                picImg.raycastTarget = false;
                matIcons[i] = picImg;

                Text cntText = MakeText("cnt", matRt, "", 12, TextAnchor.LowerCenter,
                    new Vector2(0f, 2f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                cntText.rectTransform.sizeDelta = new Vector2(54f, 18f);
                cntText.color = Color.white;
                matCounts[i] = cntText;

                // 右上角小标记：「外」= 已公告的外部需求物品，「内」= 其余
                Text tag = MakeText("tag", matRt, "", 10, TextAnchor.UpperRight,
                    new Vector2(-2f, -1f), new Vector2(1f, 1f), new Vector2(1f, 1f));
                tag.rectTransform.pivot = new Vector2(1f, 1f);
                tag.rectTransform.anchoredPosition = new Vector2(-2f, -1f);
                tag.rectTransform.sizeDelta = new Vector2(18f, 14f);
                tag.color = new Color(0.6f, 0.9f, 0.75f);
                matTags[i] = tag;
                Button matBtn = matGo.AddComponent<Button>();
                matBtn.targetGraphic = matImg;
                int capturedM = i;
                // Clicks read matItems at this index, the item drawn in the cell during the last
                // UpdateUI, not an item fixed at build time.
                matBtn.onClick.AddListener(() => OnMaterialClick(capturedM));
            }

            // 缺料提示放到原料框底边。
            inputHintText = MakeText("inputHint", matPanel, "", 12, TextAnchor.LowerLeft,
                new Vector2(10f, 3f), new Vector2(0f, 0f), new Vector2(0f, 0f));
            inputHintText.rectTransform.pivot = new Vector2(0f, 0f);
            inputHintText.rectTransform.anchoredPosition = new Vector2(10f, 3f);
            inputHintText.rectTransform.sizeDelta = new Vector2(560f, 16f);
            inputHintText.color = new Color(0.62f, 0.75f, 0.72f);
            inputHintText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // ---- 产物区（枢纽里还没被收到玩家背包的成品） ----
            GameObject prodPanelGo = MakeNode("prodPanel", panel, new Vector2(0f, -392f), new Vector2(0.5f, 1f));
            RectTransform prodPanel = prodPanelGo.GetComponent<RectTransform>();
            prodPanel.pivot = new Vector2(0.5f, 1f);
            prodPanel.sizeDelta = new Vector2(580f, 124f);
            Image prodPanelImg = prodPanelGo.AddComponent<Image>();
            prodPanelImg.color = new Color(0.04f, 0.09f, 0.09f, 0.9f);

            Text prodTitle = MakeText("prodTitle", prodPanel, "产物", 12, TextAnchor.UpperLeft,
                new Vector2(10f, -4f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            prodTitle.rectTransform.pivot = new Vector2(0f, 1f);
            prodTitle.rectTransform.anchoredPosition = new Vector2(10f, -4f);
            prodTitle.rectTransform.sizeDelta = new Vector2(400f, 16f);
            prodTitle.color = new Color(0.75f, 0.85f, 0.83f);

            Text prodHint = MakeText("prodHint", prodPanel, "左键收入背包", 12, TextAnchor.UpperRight,
                new Vector2(-10f, -4f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            prodHint.rectTransform.pivot = new Vector2(1f, 1f);
            prodHint.rectTransform.anchoredPosition = new Vector2(-10f, -4f);
            prodHint.rectTransform.sizeDelta = new Vector2(200f, 16f);
            prodHint.color = new Color(0.75f, 0.85f, 0.83f);

            Text prodRowLabel = MakeText("prodRowLabel", prodPanel, "产物槽位", 12, TextAnchor.MiddleCenter,
                new Vector2(4f, -24f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            prodRowLabel.rectTransform.pivot = new Vector2(0f, 1f);
            prodRowLabel.rectTransform.anchoredPosition = new Vector2(4f, -24f);
            prodRowLabel.rectTransform.sizeDelta = new Vector2(rowNameWidth, 76f);
            prodRowLabel.color = new Color(0.75f, 0.85f, 0.83f);
            prodRowLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

            for (int i = 0; i < HubConst.UiRowCells; i++)
            {
                GameObject prodGo = MakeNode("prod" + i.ToString(), prodPanel, new Vector2(leftLabelPadX + i * cellStride, -24f), new Vector2(0f, 1f));
                RectTransform prodRt = prodGo.GetComponent<RectTransform>();
                prodRt.pivot = new Vector2(0f, 1f);
                prodRt.sizeDelta = new Vector2(58f, 76f);
                Image prodImg = prodGo.AddComponent<Image>();
                prodImg.color = new Color(0.10f, 0.20f, 0.19f, 0.9f);
                prodFrames[i] = prodImg;

                GameObject pic = MakeNode("icon", prodRt, new Vector2(0f, -4f), new Vector2(0.5f, 1f));
                RectTransform picRt = pic.GetComponent<RectTransform>();
                picRt.pivot = new Vector2(0.5f, 1f);
                picRt.sizeDelta = new Vector2(42f, 42f);
                Image picImg = pic.AddComponent<Image>();
                picImg.preserveAspect = true;
                picImg.raycastTarget = false;
                prodIcons[i] = picImg;

                Text cntText = MakeText("cnt", prodRt, "", 12, TextAnchor.LowerCenter,
                    new Vector2(0f, 2f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                cntText.rectTransform.sizeDelta = new Vector2(54f, 18f);
                cntText.color = Color.white;
                prodCounts[i] = cntText;

                Button prodBtn = prodGo.AddComponent<Button>();
                prodBtn.targetGraphic = prodImg;
                int capturedP = i;
                // Like the input cells, the click works from the item and count stored for this
                // index in the last frame.
                prodBtn.onClick.AddListener(() => OnProductClick(capturedP));
            }

            // ---- 底部操作说明 ----
            stateText = MakeText("state", panel, "", 16, TextAnchor.UpperLeft,
                new Vector2(12f, -524f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            stateText.rectTransform.pivot = new Vector2(0f, 1f);
            stateText.rectTransform.anchoredPosition = new Vector2(12f, -524f);
            // The text spans the panel width minus 12 px on each side. Vertical overflow is
            // allowed so a third line is not cut off.
            stateText.rectTransform.sizeDelta = new Vector2(panel.sizeDelta.x - 24f, 100f);
            stateText.color = new Color(0.75f, 0.85f, 0.83f);
            stateText.horizontalOverflow = HorizontalWrapMode.Wrap;
            stateText.verticalOverflow = VerticalWrapMode.Overflow;

            // ---- 详情面板：显示「配方需要什么 + 产物是什么」----
            GameObject detailGo = MakeNode("detail", root, new Vector2(330f, 0f), new Vector2(0.5f, 0.5f));
            detailPanel = detailGo.GetComponent<RectTransform>();
            detailPanel.pivot = new Vector2(0.5f, 0.5f);
            detailPanel.sizeDelta = new Vector2(400f, 480f);
            Image detailImg = detailGo.AddComponent<Image>();
            detailImg.color = new Color(0.05f, 0.11f, 0.10f, 0.96f);
            Button detailBtn = detailGo.AddComponent<Button>();
            detailBtn.targetGraphic = detailImg;
            // A click anywhere on the detail panel closes it through ToggleDetail(-1).
            detailBtn.onClick.AddListener(() => ToggleDetail(-1));

            detailText = MakeText("detailText", detailGo.transform, "", 14, TextAnchor.UpperLeft,
                new Vector2(12f, -10f), new Vector2(0f, 1f), new Vector2(1f, 1f));
            detailText.rectTransform.pivot = new Vector2(0.5f, 1f);
            detailText.rectTransform.anchoredPosition = new Vector2(0f, -10f);
            // With anchors stretched across the width, a -24 sizeDelta insets the text 12 px from
            // each side.
            detailText.rectTransform.sizeDelta = new Vector2(-24f, 460f);
            detailText.horizontalOverflow = HorizontalWrapMode.Wrap;
            detailText.verticalOverflow = VerticalWrapMode.Overflow;
            detailText.color = new Color(0.85f, 0.93f, 0.9f);

            // Everything starts hidden; IsOpen stays false until Open activates root.
            detailGo.SetActive(false);
            root.gameObject.SetActive(false);
        }

        private RectTransform detailPanel;
        private Text detailText;

        /// <summary>
        /// Min anchor, max anchor and pivot are all set to anchor, so pos is a plain offset from
        /// that point on the parent. For example, anchor (1, 0.5) with pos (-24, 0) places the
        /// centre-right point 24 px left of the parent's right middle.
        /// </summary>
        private GameObject MakeNode(string name, Transform parent, Vector2 pos, Vector2 anchor)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.localScale = Vector3.one;
            return go;
        }

        /// <summary>
        /// The pivot is always centred here. Callers that want corner alignment set pivot and
        /// anchoredPosition again afterwards, which is why the two values appear twice for those
        /// labels.
        /// </summary>
        private Text MakeText(string name, Transform parent, string value, int size,
            TextAnchor anchor, Vector2 pos, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;

            Text t = go.AddComponent<Text>();
            t.text = value;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = Color.white;

            if (font != null)
                t.font = font;

            // Labels never take raycasts, so a label over a button, such as the X or clear label,
            // does not block its clicks.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>找一个游戏自带的字体，保证中文能正常显示。</summary>
        private static Font FindGameFont()
        {
            // Returns the font of the first loaded Text that has one, including inactive objects.
            // If none is found or the search throws, it returns null, and MakeText then keeps
            // Unity's default font.
            try
            {
                Text[] all = Resources.FindObjectsOfTypeAll<Text>();
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && all[i].font != null)
                        return all[i].font;
            }
            catch { }
            return null;
        }

        /// <summary>清空配方：选中了某个槽位就只清那一个，否则把全部 8 个槽位的配方一起清掉。</summary>
        private void ClearRecipes()
        {
            if (hub == null)
                return;

            // selectedSlot is set by OnSlotClick and stays set while the picker is open. A Clear
            // press at that moment empties only that slot and then deselects it.
            if (selectedSlot >= 0)
            {
                hub.SetSlotRecipe(selectedSlot, 0, true);
                Plugin.Log.LogInfo("已清空槽位 " + selectedSlot + " 的配方。");
                selectedSlot = -1;
            }
            else
            {
                for (int i = 0; i < HubConst.SlotCount; i++)
                    hub.SetSlotRecipe(i, 0, true);
                Plugin.Log.LogInfo("已清空全部 8 个槽位的配方。");
            }

            // 弹个全局提示给玩家一个明确的「确实清了」的反馈。
            UIRealtimeTip.Popup(Localization.Translate("配方已清空"), true, 0);
            UpdateUI();
        }

        private void OnSlotClick(int index)
        {
            if (hub != null)
            {
                // Set before the toggle check, so even a click that only closes the picker leaves
                // this slot selected for the Clear button and the highlight.
                selectedSlot = index;

                // 弹出原版配方选择器；已经开着就再点一下收起来。
                if (UIRecipePicker.isOpened)
                {
                    UIRecipePicker.Close();
                    return;
                }

                // Popup 的参数是窗口初始 anchoredPosition，把选择器中心对在 x=200。
                Vector2 pos = new Vector2(200f, 0f);
                Plugin.Log.LogInfo(string.Format("打开配方选择器：槽位 {0}，anchoredPosition ({1:0},{2:0})，屏幕 {3}x{4}",
                    index, pos.x, pos.y, Screen.width, Screen.height));
                // The picker reports back through OnRecipePicked, which reads the slot from
                // selectedSlot.
                UIRecipePicker.Popup(pos, OnRecipePicked, ERecipeType.None);
                Plugin.Log.LogInfo("配方选择器已调用 Popup，isOpened=" + UIRecipePicker.isOpened);
            }
        }

        private void OnRecipePicked(RecipeProto recipe)
        {
            // selectedSlot is read and reset first, so a single pick is applied once and a second
            // callback finds -1 and is ignored.
            int slot = selectedSlot;
            selectedSlot = -1;

            string recipeDesc = (recipe != null) ? (recipe.ID + "(" + recipe.Type + ")") : "null";
            Plugin.Log.LogInfo(string.Format("配方回调：槽位={0}，配方={1}", slot, recipeDesc));

            if (hub == null || slot < 0)
            {
                Plugin.Log.LogInfo(string.Format("配方回调被忽略：hub={0} slot={1}",
                    (hub == null) ? "null" : "ok", slot));
                return;
            }

            // 点了选择器里的空白行 → 视为清空该槽位
            if (recipe == null)
            {
                hub.SetSlotRecipe(slot, 0, true);
                return;
            }

            // 类型白名单：只允许常规生产流程里的配方类型。
            if (!HubConst.IsRecipeTypeAllowed(recipe.Type))
            {
                UIRealtimeTip.Popup(Localization.Translate("分子装配枢纽不接受该类型配方"), true, 0);
                return;
            }

            string error;
            // On refusal, the hub's error text is shown in the tip and written to the log, and the
            // slot is left as it was.
            if (!hub.TrySetSlotRecipe(slot, recipe.ID, out error, true))
            {
                UIRealtimeTip.Popup(Localization.Translate("无法套用配方：" + error), true, 0);
                Plugin.Log.LogWarning(string.Format("[alloc] 配方 {0} 被拒绝：{1}", recipe.ID, error));
                return;
            }

            Plugin.Log.LogInfo(string.Format("设置后回读：槽位 {0} 的配方 = {1}", slot, hub.GetSlotRecipe(slot)));
        }

        /// <summary>单击原料格：把枢纽里这种原料收进玩家背包；背包装不下时退回枢纽。</summary>
        private void OnMaterialClick(int slotIndex)
        {
            try
            {
                if (hub == null)
                    return;

                // matItems holds what UpdateUI last drew, so the click acts on the item shown in
                // the cell. An index outside the array is treated as an empty cell.
                int matItem = (slotIndex >= 0 && slotIndex < matItems.Length) ? matItems[slotIndex] : 0;
                if (matItem <= 0)
                {
                    UIRealtimeTip.Popup("该原料格为空", true, 0);
                    return;
                }

                int busCount = hub.GetHubStock(matItem);
                if (busCount <= 0)
                {
                    UIRealtimeTip.Popup("枢纽里没有该原料", true, 0);
                    return;
                }

                // 先从枢纽里扣掉，再往背包塞；剩下装不下的退回枢纽（绝不丢）。
                int taken = hub.TakeStock(matItem, busCount);

                int addedNow = 0;
                try
                {
                    Player player = GameMain.mainPlayer;
                    if (player != null && player.package != null)
                    {
                        // The inc output of AddItemStacked is discarded, and 0 is passed in for
                        // it.
                        int inc = 0;
                        addedNow = player.package.AddItemStacked(matItem, taken, 0, out inc);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("收料写入背包失败：" + e.Message);
                }

                // If the package write threw or there is no player, addedNow stays 0 and the whole
                // amount taken goes back to the hub.
                int leftover = taken - addedNow;
                if (leftover > 0)
                    hub.GiveBack(matItem, leftover);

                // 视觉反馈：面板下一帧 UpdateUI 会刷出来
                matFlashUntil = Time.realtimeSinceStartup + 0.35f;

                ItemProto item = LDB.items.Select(matItem);
                string itemName = (item != null) ? item.name : matItem.ToString();
                Plugin.Log.LogInfo(string.Format("收料：{0} ×{1}（背包 +{2}，退回总线 {3}）",
                    itemName, taken, addedNow, leftover));
                if (addedNow > 0)
                {
                    // 原版获得物品提示
                    UIItemup.Up(matItem, addedNow);
                }
                if (leftover > 0)
                    UIRealtimeTip.Popup(string.Format("背包已满：{0} ×{1} 留在枢纽总线", itemName, leftover), true, 0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("收料异常：" + e.Message);
            }
        }

        /// <summary>「产物」区单击：把这一格的产物成品收进玩家背包，与原料区
        /// 「左键收入背包」是同一套流程。</summary>
        private void OnProductClick(int slotIndex)
        {
            try
            {
                if (hub == null)
                    return;

                int prodItem = (slotIndex >= 0 && slotIndex < prodItems.Length) ? prodItems[slotIndex] : 0;
                if (prodItem <= 0)
                {
                    UIRealtimeTip.Popup("该产物格为空", true, 0);
                    return;
                }

                // Indexing here is in range, because the item check above already returned for any
                // index outside the arrays. The count is the one drawn last frame.
                int count = prodCountVals[slotIndex];
                if (count <= 0)
                {
                    UIRealtimeTip.Popup("枢纽里没有该产物", true, 0);
                    return;
                }

                // 从枢纽里扣掉能扣到多少就收多少。
                int taken = hub.TakeProductStock(prodItem, count);
                if (taken <= 0)
                {
                    UIRealtimeTip.Popup("枢纽里没有该产物", true, 0);
                    return;
                }

                int addedNow = 0;
                try
                {
                    Player player = GameMain.mainPlayer;
                    if (player != null && player.package != null)
                    {
                        int inc = 0;
                        addedNow = player.package.AddItemStacked(prodItem, taken, 0, out inc);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("收产物写入背包失败：" + e.Message);
                }

                int leftover = taken - addedNow;
                // Any amount the package refuses goes back through the same GiveBack used for
                // materials.
                if (leftover > 0)
                    hub.GiveBack(prodItem, leftover);

                matFlashUntil = Time.realtimeSinceStartup + 0.35f;

                ItemProto item = LDB.items.Select(prodItem);
                string itemName = (item != null) ? item.name : prodItem.ToString();
                Plugin.Log.LogInfo(string.Format("收产物：{0} ×{1}（背包 +{2}，退回总线 {3}）",
                    itemName, taken, addedNow, leftover));
                if (addedNow > 0)
                    UIItemup.Up(prodItem, addedNow);
                if (leftover > 0)
                    UIRealtimeTip.Popup(string.Format("背包已满：{0} ×{1} 留在枢纽总线", itemName, leftover), true, 0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("收产物异常：" + e.Message);
            }
        }

        /// <summary>单击槽位右上角的红色 ×：清掉这个槽的配方（0.35 秒内的重复点击忽略）。</summary>
        private void OnSlotClear(int slotIndex)
        {
            try
            {
                if (hub == null)
                    return;
                // Per-slot debounce. With the last accepted click at 10.0 s, a click at 10.2 s is
                // ignored and one at 10.4 s is accepted. Only accepted clicks move the stamp.
                float now = Time.realtimeSinceStartup;
                if (now - clearBtnLast[slotIndex] < 0.35f)
                    return;
                clearBtnLast[slotIndex] = now;
                // A slot that is already empty is left alone: no log, no refresh, and the
                // selection and detail panel are unchanged.
                if (hub.GetSlotRecipe(slotIndex) != 0)
                {
                    hub.SetSlotRecipe(slotIndex, 0, true);
                    if (selectedSlot == slotIndex) selectedSlot = -1;
                    if (detailSlot == slotIndex) ToggleDetail(-1);
                    Plugin.Log.LogInfo("UI X：已清空槽位 " + slotIndex + " 的配方（needs/requires 将立即重映射，槽内缓存已退还玩家）。");
                    UpdateUI();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("清空槽位异常：" + e.Message);
            }
        }

        /// <summary>
        /// The slot shown in the detail panel, or -1 when the panel is closed.
        /// </summary>
        private int detailSlot = -1;

        /// <summary>切换详情面板：显示该槽位配方的需求（requires / requireCounts / served）
        /// 与产物（products / productCounts / produced）。传入无效槽位或再点同一槽位即关闭。</summary>
        private void ToggleDetail(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= HubConst.SlotCount)
            {
                detailSlot = -1;
                if (detailPanel != null)
                    detailPanel.gameObject.SetActive(false);
                return;
            }

            // 同一个槽位再点一次 → 关上
            if (detailSlot == slotIndex)
            {
                detailSlot = -1;
                if (detailPanel != null)
                    detailPanel.gameObject.SetActive(false);
                return;
            }

            // Opening only records the slot. The next UpdateUI fills detailText and activates the
            // panel, while closing hides it here at once.
            detailSlot = slotIndex;
        }

        /// <summary>右键槽位：打开原版制造台（AssemblerComponent）窗口显示该槽位。
        /// <para>
        /// 镜像期间把槽位组件的 entityId 临时指回枢纽实体、枢纽实体的 assemblerId 指向槽位组件，
        /// 并把原版窗口上移一截；<see cref="EndSlotMirror"/> 与 <see cref="RestoreVanillaWindowPos"/> 负责还原。
        /// </para>
        /// </summary>
        private void OnSlotRightClick(int slotIndex)
        {
            try
            {
                if (hub == null || factory == null || entityId <= 0)
                    return;

                FactorySystem fs = factory.factorySystem;
                int poolId = hub.GetSlotPoolId(slotIndex);
                // A pool entry counts as live only when its stored id equals its index, so an
                // entry that has been freed or reused is rejected before any write.
                if (fs == null || poolId <= 0 || poolId >= fs.assemblerPool.Length
                    || fs.assemblerPool[poolId].id != poolId)
                {
                    UIRealtimeTip.Popup("该槽位组件尚未就绪", true, 0);
                    return;
                }

                UIGame game = (UIRoot.instance != null) ? UIRoot.instance.uiGame : null;
                UIAssemblerWindow win = (game != null) ? game.assemblerWindow : null;
                if (win == null)
                {
                    ShowDetailFallback(slotIndex);
                    return;
                }

                // Any earlier mirror is undone first, so at most one slot is swapped at a time and
                // switching slots restores the previous one.
                EndSlotMirror();
                mirrorSlotIndex = slotIndex;
                mirrorPoolId = poolId;
                mirrorHubEntity = entityId;
                // The slot's recipe id and type are saved before the rewrite so EndSlotMirror can
                // put them back. The two writes after them point the slot at the hub entity and
                // the hub entity at the slot.
                mirrorSavedRecipeId = fs.assemblerPool[poolId].recipeId;
                mirrorSavedRecipeType = fs.assemblerPool[poolId].recipeType;
                fs.assemblerPool[poolId].entityId = entityId;
                factory.entityPool[entityId].assemblerId = poolId;

                // The window's assembler id is set before OpenAssemblerWindow so that the window
                // opens on this slot. A window that is already open just switches to it.
                win.assemblerId = poolId;
                if (!win.active)
                    game.OpenAssemblerWindow();

                if (win.windowTrans != null)
                {
                    // The original position is saved only once, so repeated right-clicks do not
                    // stack the offset. With an original y of 0 the window sits at 140 every time,
                    // never 280.
                    if (!vanillaWinPosSaved)
                    {
                        vanillaWinOriginalPos = win.windowTrans.anchoredPosition;
                        vanillaWinPosSaved = true;
                    }
                    win.windowTrans.anchoredPosition = vanillaWinOriginalPos + new Vector2(0f, VanillaWinYOffset);
                }
                vanillaSlot = slotIndex;

                // The game window replaces the home-made detail panel, so that panel is closed.
                if (detailSlot >= 0)
                    ToggleDetail(-1);

                Plugin.Log.LogInfo(string.Format("[mirror] 右键槽位 {0} → 原版制造台窗口（assemblerPool id={1}，临时 entityId={2}，recipe={3}，active={4}）",
                    slotIndex, poolId, entityId, mirrorSavedRecipeId, win.active));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[mirror] 打开原版制造台窗口失败：" + e.Message);
                // Any partial swap is undone before falling back, so a failure never leaves the
                // slot pointing at the hub entity.
                EndSlotMirror();
                ShowDetailFallback(slotIndex);
            }
        }

        /// <summary>退回那个自绘的小详情面板（原版窗口打不开时用）。</summary>
        private void ShowDetailFallback(int slotIndex)
        {
            // Computed before the toggle, since ToggleDetail changes detailSlot. The tip is shown
            // only when this call opens the panel, not when it closes it.
            bool toggledOn = (detailSlot != slotIndex);
            ToggleDetail(slotIndex);
            if (toggledOn)
                UIRealtimeTip.Popup("该配方槽暂无法打开原版窗口：右键看详情，左键改配方", true, 0);
            Plugin.Log.LogInfo(string.Format("[mirror] 槽位 {0} 退回自绘详情面板", slotIndex));
        }

        /// <summary>枢纽窗口关闭时，把原版制造台窗口收掉（assemblerId 置 0 并隐藏）。</summary>
        internal void CloseMirrorVanillaWindow()
        {
            try
            {
                // Both callers have ended the mirror, and no _OnClose runs for a window hidden
                // here or left to another building, so the shifted position is put back now.
                RestoreVanillaWindowPos();
                UIGame game = (UIRoot.instance != null) ? UIRoot.instance.uiGame : null;
                UIAssemblerWindow win = (game != null) ? game.assemblerWindow : null;
                // Only the window showing this hub's mirrored slot is ours; another building's
                // window the player just opened stays.
                if (win == null || !win.active || hub == null
                    || win.assemblerId != hub.GetSlotPoolId(vanillaSlot))
                    return;
                // The window is cleared and hidden directly, without a close call.
                win.assemblerId = 0;
                win.gameObject.SetActive(false);
                Plugin.Log.LogInfo("[mirror] 枢纽窗关闭 → 一并关掉只读镜像的原版制造台窗口");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[mirror] 关闭镜像窗口失败：" + e.Message);
            }
        }

        /// <summary>还原右键镜像时临时改写的槽位组件：entityId 归零、配方以枢纽当前记录为准
        /// （找不到枢纽时用镜像前存下的配方），并解除枢纽实体的 assemblerId 指向。</summary>
        internal static void EndSlotMirror()
        {
            // The static mirror state is copied and reset before any work, so even if the restore
            // below throws, no mirror is left marked active. A slot of -1 means nothing is
            // mirrored.
            int poolId = mirrorPoolId;
            int savedHubEntity = mirrorHubEntity;
            int slot = mirrorSlotIndex;
            int savedRecipe = mirrorSavedRecipeId;
            ERecipeType savedType = mirrorSavedRecipeType;
            mirrorSlotIndex = -1;
            mirrorPoolId = -1;
            mirrorHubEntity = -1;
            if (slot < 0)
                return;
            try
            {
                PlanetFactory pf = (GameMain.localPlanet != null)
                    ? GameMain.localPlanet.factory : null;
                FactorySystem fs = (pf != null) ? pf.factorySystem : null;
                if (pf == null || fs == null)
                    return;
                // The hub's current recipe for the slot wins, so a recipe changed during the
                // mirror is kept. The saved recipe is used only when the hub can no longer be
                // found.
                int recipeId = savedRecipe;
                HubComponent hubOwner = savedHubEntity > 0
                    ? HubRegistry.FindByEntity(pf, savedHubEntity) : null;
                if (hubOwner != null)
                    recipeId = hubOwner.GetSlotRecipe(slot);

                if (poolId > 0 && poolId < fs.assemblerPool.Length
                    && fs.assemblerPool[poolId].id == poolId)
                {
                    fs.assemblerPool[poolId].entityId = 0;
                    fs.assemblerPool[poolId].recipeId = recipeId;
                    fs.assemblerPool[poolId].recipeType = savedType;
                }

                // The hub entity's assemblerId is cleared only if it still points at the mirrored
                // pool id, so any other value is left untouched.
                if (savedHubEntity > 0 && pf.entityPool != null
                    && savedHubEntity < pf.entityPool.Length
                    && pf.entityPool[savedHubEntity].assemblerId == poolId)
                    pf.entityPool[savedHubEntity].assemblerId = 0;

                Plugin.Log.LogInfo(string.Format("[mirror] 已还原槽位 {0}（assemblerPool id={1}，entityId→0，recipe={2}）",
                    slot, poolId, recipeId));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[mirror] 还原只读镜像失败：" + e.Message);
            }
        }

        /// <summary>槽位图标 / 底框 / 进度条 / 名称，供 UpdateUI 刷新。</summary>
        private readonly Image[] slotIcons = new Image[HubConst.SlotCount];
        private readonly Image[] slotFrames = new Image[HubConst.SlotCount];
        private readonly Image[] slotProgress = new Image[HubConst.SlotCount];
        private readonly Text[] slotLabels = new Text[HubConst.SlotCount];
        private readonly Image[] slotSelect = new Image[HubConst.SlotCount];

        /// <summary>当前选中的槽位（单击槽位后会打开配方选择器，由它的回调接着处理）。</summary>
        private int selectedSlot = -1;

        private readonly Image[] matIcons = new Image[HubConst.UiRowCells];
        private readonly Text[] matCounts = new Text[HubConst.UiRowCells];
        private readonly Image[] matFrames = new Image[HubConst.UiRowCells];
        private readonly Text[] matTags = new Text[HubConst.UiRowCells];
        private readonly Image[] prodIcons = new Image[HubConst.UiRowCells];
        private readonly Text[] prodCounts = new Text[HubConst.UiRowCells];
        private readonly Image[] prodFrames = new Image[HubConst.UiRowCells];
        /// <summary>
        /// Snapshot of the product and input rows as last drawn by UpdateUI. The click handlers
        /// read these instead of querying the hub again.
        /// </summary>
        private readonly int[] prodItems = new int[HubConst.UiRowCells];
        private readonly int[] prodCountVals = new int[HubConst.UiRowCells];
        private readonly int[] matItems = new int[HubConst.UiRowCells];
        /// <summary>UI 显示缺料物品时用的临时区，避免每帧 new List。</summary>
        private readonly int[] uiTempUnadvertised = new int[16];
        /// <summary>
        /// The slot last shown in the game's assembler window. CloseMirrorVanillaWindow uses it to
        /// recognise that window as this hub's.
        /// </summary>
        private int vanillaSlot = -1;
        /// <summary>
        /// Time of the last accepted × click for each slot. It starts at 0, so the first click is
        /// accepted.
        /// </summary>
        private readonly float[] clearBtnLast = new float[HubConst.SlotCount];
        private readonly List<int> wantedCache = new List<int>(32);

        /// <summary>收料/收产物后格子高亮闪烁的截止时间。</summary>
        private float matFlashUntil;

        // ---------------- 产量统计（每槽最近一次采样窗口里的平均每分钟产出）----------------
        // 用制造台自身的 cycleCount 增量算平均每分钟产出。
        // 从换配方那一刻起盯；每 2 秒刷新一次读数。

        private static readonly float[] rateStamp = new float[HubConst.SlotCount];
        private static readonly int[] rateCycle = new int[HubConst.SlotCount];
        private static readonly float[] ratePerMin = new float[HubConst.SlotCount];
        private static readonly int[] rateLastRecipe = new int[HubConst.SlotCount];

        // 右键镜像的临时置换状态；静态，跨窗口实例维护（窗口实例可能重建）。
        private static int mirrorSlotIndex = -1;
        private static int mirrorPoolId = -1;
        private static int mirrorHubEntity = -1;
        private static int mirrorSavedRecipeId;
        private static ERecipeType mirrorSavedRecipeType;

        // ---------------- 每帧刷新 ----------------

        /// <summary>调试用：定期往后台日志打印每个槽位的「配方 / 框 alpha / 图 alpha / 有没有贴图」，
        /// 以及 DriveStep 的执行次数，确认配方流转确实在走。默认关闭。</summary>
        public static bool DebugEnabled;
        private float dbgNext;
        private System.Text.StringBuilder dbgSb;

        /// <summary>原版制造台窗口当前是否正在镜像某个枢纽槽位（临时置换 entityId 期间）。</summary>
        internal static bool IsSlotMirrorActive { get { return mirrorSlotIndex >= 0; } }

        /// <summary>
        /// Runs from UpdateUI and logs at most once every 2 s of real time, and only while
        /// DebugEnabled is set.
        /// </summary>
        private void DebugDumpSlots()
        {
            if (!DebugEnabled)
                return;
            float now = Time.realtimeSinceStartup;
            if (now < dbgNext)
                return;
            dbgNext = now + 2f;
            if (dbgSb == null) dbgSb = new System.Text.StringBuilder(256);
            dbgSb.Length = 0;
            dbgSb.Append("槽位状态：");
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                int rid = (hub != null) ? hub.GetSlotRecipe(i) : 0;
                float frameA = (slotFrames[i] != null) ? slotFrames[i].color.a : -1f;
                float iconA = (slotIcons[i] != null) ? slotIcons[i].color.a : -1f;
                bool iconHasSprite = slotIcons[i] != null && slotIcons[i].sprite != null;
                dbgSb.AppendFormat("[{0}]配方={1} 框a={2:0.00} 图a={3:0.00} 有图={4}  ",
                    i, rid, frameA, iconA, iconHasSprite);
            }
            dbgSb.Append("选中=").Append(selectedSlot);
            dbgSb.Append(" | drive=").Append(Patches.DriveTicks);
            Plugin.Log.LogInfo(dbgSb.ToString());
        }

        /// <summary>把功率格式化成缩写（如 2.16e+07 → "21.60 MW"，7200 → "7.2 kW"）。</summary>
        private static string FormatWatt(double watt)
        {
            // The thresholds are inclusive: 999 gives "999 W", 1000 gives "1.0 kW" and 1,000,000
            // gives "1.00 MW".
            if (watt >= 1000000.0)
                return (watt / 1000000.0).ToString("0.00") + " MW";
            if (watt >= 1000.0)
                return (watt / 1000.0).ToString("0.0") + " kW";
            return watt.ToString("0") + " W";
        }

        /// <summary>
        /// Called once per frame while the window is open, and once from Open. Every early exit
        /// goes through Close, so a window whose hub or planet is gone never stays visible.
        /// </summary>
        private void UpdateUI()
        {
            if (hub == null || factory == null)
            {
                Close();
                return;
            }

            // 玩家切星球走时，上一个星球的 factory/entityId 失效了 → 直接关掉，别去读悬空的下标。
            if (GameMain.localPlanet == null || GameMain.localPlanet.factory != factory)
            {
                Close();
                return;
            }

            DebugDumpSlots();

            // 原版制造台窗已关或不再指向任何组件时，把镜像时上移的位置还原。
            if (vanillaWinPosSaved)
            {
                UIGame game = (UIRoot.instance != null) ? UIRoot.instance.uiGame : null;
                UIAssemblerWindow assemblerWin = (game != null) ? game.assemblerWindow : null;
                if (assemblerWin == null || !assemblerWin.active || assemblerWin.assemblerId == 0)
                    RestoreVanillaWindowPos();
            }

            // ---- 标题栏右侧：供电 ----
            int conId = factory.entityPool[entityId].powerConId;
            PowerSystem ps = factory.powerSystem;
            if (conId > 0 && conId < ps.consumerPool.Length)
            {
                PowerConsumerComponent con = ps.consumerPool[conId];
                PowerNetwork net = ps.netPool[con.networkId];
                // Network 0 counts as unpowered, giving a ratio of 0.
                double ratio = (net != null && con.networkId > 0) ? net.consumerRatio : 0.0;
                // For example, requiredEnergy 120000 gives 7.2e6; at ratio 0.5 the label reads
                // "3.60 MW / 21.60 MW (50%)". The right-hand figure is the fixed 2.16e+07.
                float actualW = con.requiredEnergy * 60f;
                powerText.text = string.Format("{0} / {1}  ({2:0}%)",
                    FormatWatt(actualW * ratio), FormatWatt(2.16e+07), ratio * 100.0);
            }
            else
            {
                powerText.text = "--";
            }

            // ---- 装配矩阵状态 ----
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent slot;
                bool haveSlot = hub.TryGetSlot(i, out slot);
                // A slot that TryGetSlot cannot return is drawn as empty.
                int slotRid = haveSlot ? slot.recipeId : 0;
                if (slotRid == 0)
                {
                    // 空槽：只有框，图标全透明
                    slotIcons[i].sprite = null;
                    slotIcons[i].color = new Color(1f, 1f, 1f, 0f);
                    slotProgress[i].fillAmount = 0f;
                    slotLabels[i].text = string.Format("槽{0}（空）", i + 1);
                    slotFrames[i].color = new Color(0.10f, 0.22f, 0.20f, 0.95f);
                }
                else
                {
                    RecipeProto rp = LDB.recipes.Select(slotRid);
                    slotIcons[i].sprite = (rp != null) ? rp.iconSprite : null;
                    slotIcons[i].color = Color.white;

                    // The progress fraction is time divided by timeSpend, clamped to 0..1. For
                    // example, time 30000 with timeSpend 60000 fills the bar halfway. Without
                    // execute data the cycle is 1, so any positive time shows a full bar.
                    int cycle = (slot.recipeExecuteData != null) ? slot.recipeExecuteData.timeSpend : 1;
                    float progress = (cycle > 0) ? Mathf.Clamp01((float)slot.time / cycle) : 0f;
                    slotProgress[i].fillAmount = progress;

                    string baseName = (rp != null) ? rp.name : slotRid.ToString();
                    slotLabels[i].text = string.Format("槽{0} {1}", i + 1, Truncate(baseName, 5));
                    slotFrames[i].color = slot.replicating
                        ? new Color(HubConst.TintTeal.r * 0.55f, HubConst.TintTeal.g * 0.55f, HubConst.TintTeal.b * 0.55f, 0.95f)
                        : new Color(0.20f, 0.16f, 0.08f, 0.95f);
                }

                // ---- 产量统计：用制造台 cycleCount 增量 ÷ 真实秒 = 平均每分钟产出 ----
                int cycleNow = haveSlot ? slot.cycleCount : 0;
                float nowT = Time.realtimeSinceStartup;
                // The branches are checked in order: a recipe change resets the window, an
                // unsampled slot gets its start point, and otherwise a new rate is taken once at
                // least 2 s have passed. Between samples the last rate is shown.
                if (slotRid != rateLastRecipe[i])
                {
                    // 换配方 = 把统计窗口整个打回初值，从这一刻起算。
                    rateLastRecipe[i] = slotRid;
                    rateStamp[i] = nowT;
                    rateCycle[i] = cycleNow;
                    ratePerMin[i] = 0f;
                }
                else if (rateStamp[i] <= 0f)
                {
                    // 该槽还没被首次采样过，稳住起点。
                    rateStamp[i] = nowT;
                    rateCycle[i] = cycleNow;
                }
                else if (nowT - rateStamp[i] >= 2f)
                {
                    ratePerMin[i] = (cycleNow - rateCycle[i]) * 60f / (nowT - rateStamp[i]);
                    rateStamp[i] = nowT;
                    rateCycle[i] = cycleNow;
                }
                // Appended to the label text written earlier in this same pass, so the rate never
                // accumulates across frames.
                if (slotRid != 0 && slotLabels[i] != null)
                    slotLabels[i].text = slotLabels[i].text + string.Format(" {0:0.0}/min", ratePerMin[i]);

                // 选中框
                if (slotSelect[i] != null)
                    slotSelect[i].gameObject.SetActive(i == selectedSlot);
            }

            // ---- 刷新原料区 ----
            int matShown = 0;
            // The hub fills at most 8 item ids and returns how many it filled. If it throws, every
            // input cell is drawn empty.
            try { matShown = hub.FillRequiredInputs(matItems, HubConst.UiRowCells); }
            catch { matShown = 0; }

            int allNeed = hub.AllInputTypeCount;

            for (int i = 0; i < HubConst.UiRowCells; i++)
            {
                if (matFrames[i] == null || matIcons[i] == null || matCounts[i] == null)
                    continue;
                // Entries past the returned count are zeroed in matItems, so a click on such a
                // cell finds it empty instead of acting on an item from an earlier frame.
                int item = matItems[i] = (i < matShown) ? matItems[i] : 0;
                bool flashing = Time.realtimeSinceStartup < matFlashUntil;

                if (item <= 0)
                {
                    matIcons[i].sprite = null;
                    matIcons[i].color = new Color(1f, 1f, 1f, 0f);
                    matCounts[i].text = "";
                    if (matTags[i] != null)
                        matTags[i].text = "";
                    matFrames[i].color = new Color(0.10f, 0.20f, 0.19f, 0.9f);
                }
                else
                {
                    ItemProto proto = LDB.items.Select(item);
                    matIcons[i].sprite = (proto != null) ? proto.iconSprite : null;
                    matIcons[i].color = Color.white;
                    matCounts[i].text = "×" + hub.GetHubStock(item);

                    // Advertised items get a teal tag and frame, and the others an amber one. The
                    // flash colour overrides both frames for 0.35 s after a collect.
                    bool advertised = hub.IsAdvertisedItem(item);
                    if (matTags[i] != null)
                    {
                        matTags[i].text = advertised ? "外" : "内";
                        matTags[i].color = advertised
                            ? new Color(0.45f, 0.95f, 0.75f)
                            : new Color(0.95f, 0.78f, 0.38f);
                    }

                    if (flashing)
                        matFrames[i].color = new Color(0.32f, 0.55f, 0.30f, 0.95f);
                    else if (advertised)
                        matFrames[i].color = new Color(0.10f, 0.28f, 0.24f, 0.95f);
                    else
                        matFrames[i].color = new Color(0.26f, 0.20f, 0.10f, 0.95f);
                }
            }

            // ---- 原料栏额外说明：仓库缺料诊断 ----
            int extra = Mathf.Max(0, allNeed - matShown);
            if (inputHintText != null)
            {
                int unadvertisedCount = 0;
                try
                {
                    _ = hub.ExternalInputTypeCount;
                    // The hub writes up to 16 item ids into the reusable buffer and returns the
                    // count. If it throws, the hint falls back to "all present" or blank.
                    unadvertisedCount = hub.GetUnadvertisedExternalInputs(uiTempUnadvertised, uiTempUnadvertised.Length);
                }
                catch { unadvertisedCount = 0; }

                // Missing items take priority and are shown in orange. Otherwise the text says all
                // inputs are present if any inputs are needed, and is blank when none are.
                if (unadvertisedCount > 0)
                {
                    StringBuilder sb = new StringBuilder(220);
                    sb.Append("仓库缺料：");
                    for (int i = 0; i < unadvertisedCount; i++)
                    {
                        if (i > 0) sb.Append(',');
                        int itm = uiTempUnadvertised[i];
                        ItemProto ip = LDB.items.Select(itm);
                        sb.Append(ip != null ? ip.name : itm.ToString());
                    }
                    if (extra > 0)
                        sb.AppendFormat("（另有 {0} 种未显示）", extra);
                    inputHintText.text = sb.ToString();
                    inputHintText.color = new Color(1f, 0.58f, 0.32f, 1f);
                }
                else if (allNeed > 0)
                {
                    inputHintText.text = "原料已齐";
                    inputHintText.color = new Color(0.62f, 0.75f, 0.72f, 1f);
                }
                else
                {
                    inputHintText.text = "";
                }
            }

            // ---- 刷新产物区 ----
            int prodShown = 0;
            // Fills item ids and counts for up to 8 product cells and returns how many it filled.
            // If it throws, the row is drawn empty.
            try { prodShown = hub.CollectProducts(prodItems, prodCountVals, HubConst.UiRowCells); }
            catch { prodShown = 0; }
            bool prodFlashing = Time.realtimeSinceStartup < matFlashUntil;

            for (int i = 0; i < HubConst.UiRowCells; i++)
            {
                if (prodFrames[i] == null || prodIcons[i] == null || prodCounts[i] == null)
                    continue;
                // Cells beyond the returned count are drawn empty and their leftovers from an
                // earlier frame cleared, so a click on them takes nothing.
                int pItem = prodItems[i] = (i < prodShown) ? prodItems[i] : 0;

                if (pItem <= 0)
                {
                    prodIcons[i].sprite = null;
                    prodIcons[i].color = new Color(1f, 1f, 1f, 0f);
                    prodCounts[i].text = "";
                    prodFrames[i].color = new Color(0.10f, 0.20f, 0.19f, 0.9f);
                }
                else
                {
                    ItemProto proto = LDB.items.Select(pItem);
                    prodIcons[i].sprite = (proto != null) ? proto.iconSprite : null;
                    prodIcons[i].color = Color.white;
                    prodCounts[i].text = "×" + prodCountVals[i];

                    prodFrames[i].color = prodFlashing
                        ? new Color(0.32f, 0.55f, 0.30f, 0.95f)
                        : new Color(0.14f, 0.28f, 0.22f, 0.95f);
                }
            }

            // ---- 详情面板：显示该配方的完整需求 ----
            if (detailPanel != null)
            {
                // With no detail slot, the panel is hidden every frame. Otherwise it is rebuilt
                // from the slot's live assembler state and shown.
                if (detailSlot < 0)
                {
                    detailPanel.gameObject.SetActive(false);
                }
                else if (detailText != null)
                {
                    AssemblerComponent ds;
                    if (hub.TryGetSlot(detailSlot, out ds) && ds.recipeId != 0)
                    {
                        RecipeProto rp = LDB.recipes.Select(ds.recipeId);
                        string recipeName = (rp != null) ? rp.name : ds.recipeId.ToString();
                        int cycle = (ds.recipeExecuteData != null) ? ds.recipeExecuteData.timeSpend : 1;
                        float prog = (cycle > 0) ? Mathf.Clamp01((float)ds.time / cycle) * 100f : 0f;

                        System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                        sb.AppendFormat("槽位 {0}：{1}\n", detailSlot + 1, recipeName);
                        sb.AppendFormat("运行：{0}    进度：{1:0.0}%\n",
                            ds.replicating ? "生产中" : "空闲", prog);
                        sb.AppendFormat("本槽产量：{0:0.0} 个/min\n", ratePerMin[detailSlot]);

                        if (ds.recipeExecuteData != null && ds.served != null && ds.recipeExecuteData.requires != null)
                        {
                            sb.Append("输入：\n");
                            // The loop is bounded by the shorter of requires and served, so
                            // neither array is read past its end.
                            int n = Mathf.Min(ds.recipeExecuteData.requires.Length, ds.served.Length);
                            for (int j = 0; j < n; j++)
                            {
                                // If a count is missing, 1 per batch is assumed, both here for
                                // inputs and below for products.
                                int need = 1;
                                if (ds.recipeExecuteData.requireCounts != null && j < ds.recipeExecuteData.requireCounts.Length)
                                    need = ds.recipeExecuteData.requireCounts[j];
                                int id = ds.recipeExecuteData.requires[j];
                                ItemProto p = LDB.items.Select(id);
                                sb.AppendFormat("  {0}  {1}/{2}\n", p != null ? p.name : id.ToString(), ds.served[j], need);
                            }
                        }
                        if (ds.recipeExecuteData != null && ds.produced != null && ds.recipeExecuteData.products != null)
                        {
                            sb.Append("产物：\n");
                            int n = Mathf.Min(ds.recipeExecuteData.products.Length, ds.produced.Length);
                            for (int j = 0; j < n; j++)
                            {
                                int id = ds.recipeExecuteData.products[j];
                                int per = 1;
                                if (ds.recipeExecuteData.productCounts != null && j < ds.recipeExecuteData.productCounts.Length)
                                    per = ds.recipeExecuteData.productCounts[j];
                                ItemProto p = LDB.items.Select(id);
                                sb.AppendFormat("  {0}\n    ×{1}/批（槽内 {2}）\n",
                                    p != null ? p.name : id.ToString(), per, ds.produced[j]);
                            }
                        }
                        detailText.text = sb.ToString();
                    }
                    else
                    {
                        detailText.text = "该槽位没有配方";
                    }

                    detailPanel.gameObject.SetActive(true);
                }
            }

            // Rewritten every frame with the same fixed instructions.
            stateText.text = "左键单击槽位选择配方，右键单击槽位可显示原版制造台UI\n左键单击原料或产物槽位可将其收入背包，右上角「仓库」按钮打开原版 60 格仓库";

            // Esc 关掉（与原版窗口一致）
            if (Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        /// <summary>超长名称就截断并加省略号，避免挤爆了格子。</summary>
        private static string Truncate(string s, int max)
        {
            // Cuts by character count. For example, a 7-character name with a max of 5 becomes its
            // first 5 characters plus "…". Null or empty gives "".
            if (string.IsNullOrEmpty(s))
                return "";
            if (s.Length > max)
                return s.Substring(0, max) + "…";
            return s;
        }
    }
}
