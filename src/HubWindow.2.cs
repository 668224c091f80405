/*
 * Builds and runs an in-game window for a hub building that runs eight recipe slots, each backed
 * by its own assembler pool entry. One instance lives on a screen-space canvas at the scene root.
 * EnsureCreated makes it once, Build lays out every widget once, and after that opening and
 * closing only toggle the canvas's active state. OpenFor binds the window to an entity's
 * HubComponent, and the static Tick must be called each frame so UpdateUI can redraw slots,
 * material and product rows, power and details from live hub state. Click handlers write back
 * through the hub: they set or clear slot recipes, move stock into the player's package, or point
 * the vanilla assembler window at one slot's pool entry.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>
    /// 分子装配枢纽窗口。
    ///
    /// 自己搭一个 Unity UI 窗口：
    ///   · Canvas 挂在场景根（不是游戏 UI 层级下），自己管可见性。
    ///     原因：层级下的画布会跟随游戏的 UI 显隐一起隐藏。
    ///   · 窗口、格子、文字、按钮、拖动全部手搓。
    ///   · 右键配方栏打开原版装配机窗，原版窗关掉后还原原位。
    ///   · 窗口内 8 个独立配方槽（2 行 x 4 列），下方是原料行和产物行，左键收入背包。
    /// </summary>
    internal sealed class HubWindow : MonoBehaviour
    {
        /// <summary>
        /// Slot cell size and spacing in canvas units at the 1920x1080 reference. Four 96-wide
        /// cells plus three 8-unit gaps give the 408-wide grid built in BuildPanel, and two rows
        /// plus one gap give its 200 height.
        /// </summary>
        private const float CellW = 96f;
        private const float CellH = 96f;
        private const float CellGap = 8f;

        /// <summary>
        /// The single live window, set by EnsureCreated. Every static entry point goes through it
        /// and does nothing while it is null.
        /// </summary>
        public static HubWindow Instance;
        /// <summary>
        /// When true, UpdateUI calls DebugDumpSlots, which logs slot state at most once every two
        /// seconds.
        /// </summary>
        public static bool DebugEnabled;    // 调试：自动播报内部状态

        /// <summary>
        /// Starting anchored position of the panel, measured from the canvas centre. BuildPanel
        /// reads it only once, so changing it later has no effect on a window that already exists.
        /// </summary>
        public static Vector2 SavedPanelPos = new Vector2(-40f, 0f);

        /// <summary>
        /// RectTransform of the canvas object itself. It stays null until Build runs, and IsOpen
        /// reads its active flag.
        /// </summary>
        private RectTransform root;         // 这个 GameObject 自己，挂在场景根
        private Text titleText;
        private Text powerText;
        private Text stateText;
        private Text busText;
        /// <summary>
        /// The opened building's binding. Open sets factory, hub and entity id together and Close
        /// clears them together; UpdateUI closes the window whenever hub or factory is null.
        /// </summary>
        private PlanetFactory factory;
        private HubComponent hub;
        private int entityId;
        /// <summary>
        /// Per-slot widgets indexed 0..7 in the hub's slot order; slot i sits at row i / 4 and
        /// column i % 4 of the grid.
        /// </summary>
        private readonly Image[] slotIcons = new Image[8];
        private readonly Image[] slotFrames = new Image[8];
        private readonly Image[] slotProgress = new Image[8];
        private readonly Text[] slotLabels = new Text[8];
        private readonly Image[] slotSelect = new Image[8];
        /// <summary>
        /// Slot chosen by the last left click, or -1 for none. OnRecipePicked consumes it, and
        /// ClearRecipes clears only this slot when it is set, otherwise all eight.
        /// </summary>
        private int selectedSlot = -1;      // UI 选中的槽位（点哪个配方栏选哪个）
        /// <summary>
        /// Material row widgets. matItems keeps the item id drawn in each cell so a click can map
        /// the cell back to an item; UpdateUI zeroes entries past the filled count every frame.
        /// </summary>
        private readonly Image[] matIcons = new Image[8];
        private readonly Text[] matCounts = new Text[8];
        private readonly Image[] matFrames = new Image[8];
        private readonly Text[] matTags = new Text[8];
        // 产物展示格（和原料格同款，下方单独一行）
        private readonly Image[] prodIcons = new Image[8];
        private readonly Text[] prodCounts = new Text[8];
        private readonly Image[] prodFrames = new Image[8];
        /// <summary>
        /// Product ids and counts as the hub reported them on the last UpdateUI. OnProductClick
        /// asks for the count shown there, not a fresh reading.
        /// </summary>
        private readonly int[] prodItems = new int[8];
        private readonly int[] prodCountVals = new int[8];
        private readonly int[] matItems = new int[8];
        /// <summary>
        /// Scratch buffer passed to GetUnadvertisedExternalInputs together with its length, which
        /// caps how many ids the hub may write.
        /// </summary>
        private readonly int[] uiTempUnadvertised = new int[16];

        // 右键配方栏 → 打开原版装配机窗口（AssemblerWindow）
        //   - 窗口打开时临时挪到画面上方，原版窗关闭后还原
        private int vanillaSlot = -1;        // -1 未打开 / 0..7 当前打开的槽位
        /// <summary>
        /// Real time of the last accepted press of each slot's small clear button. A press on the
        /// same slot within 0.35 s of the last accepted one is dropped.
        /// </summary>
        private readonly float[] clearBtnLast = new float[8];   // 清空按钮的冷却计时（避免双触发）

        /// <summary>
        /// Font found by FindGameFont. When it is null, MakeText leaves each Text on its default
        /// font.
        /// </summary>
        private UnityEngine.Font font;       // 游戏自带字体

        // 窗口只建一次，之后只 SetActive 显隐。
        private bool built;

        /// <summary>
        /// Original anchored position of the vanilla assembler window, saved on the first right
        /// click. It is static, so it outlives any one window. The flag stays true until
        /// RestoreVanillaWindowPos puts the window back, so repeated right clicks always offset
        /// from the same original and do not stack the 140-unit upward shift.
        /// </summary>
        private static bool vanillaWinPosSaved;
        private static Vector2 vanillaWinOriginalPos;
        private const float VanillaWinYOffset = 140f;

        /// <summary>
        /// Hint line under the material row about input type counts. matFlashUntil is a real-time
        /// deadline; until then, material and product frames draw green after a collect click.
        /// </summary>
        private Text inputHintText;
        private float matFlashUntil;

        // 配方栏详情信息窗口
        private RectTransform detailPanel;
        /// <summary>
        /// Text and slot of the detail panel; -1 means hidden. ToggleDetail only records the slot,
        /// and UpdateUI fills the text and shows the panel.
        /// </summary>
        private Text detailText;
        private int detailSlot = -1;

        // 生产速度采样
        private static readonly float[] rateStamp = new float[8];
        /// <summary>
        /// Per-slot rate sampling, held in static arrays so values persist across window instances:
        /// the time and cycleCount of the last sample, the derived items per minute, and the recipe
        /// being timed. Open zeroes rateLastRecipe, so timing restarts for a newly bound hub.
        /// </summary>
        private static readonly int[] rateCycle = new int[8];
        private static readonly float[] ratePerMin = new float[8];
        private static readonly int[] rateLastRecipe = new int[8];

        /// <summary>
        /// False before Build has run, and afterwards true only while the canvas object itself is
        /// active.
        /// </summary>
        public bool IsOpen => root != null && root.gameObject.activeSelf;

        /// <summary>
        /// Creates the window at most once. If the UI root or its uiGame is not ready yet, it only
        /// logs a warning and leaves Instance null; a later call tries again, and OpenFor checks
        /// for that null.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null) return;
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

            var go = new GameObject("molecularhub-window");
            // ★ 挂在场景根，不在游戏 UI 层级下（uiGame 下的画布会被游戏显隐带走）
            go.transform.SetParent(null, false);
            go.transform.localScale = Vector3.one;
            go.transform.localPosition = Vector3.zero;
            UnityEngine.Object.DontDestroyOnLoad(go);
            // AddComponent assigns Instance before Build runs. Build creates the whole widget tree
            // and leaves it hidden until Open.
            Instance = go.AddComponent<HubWindow>();
            Instance.Build();
            Plugin.Log.LogInfo("枢纽窗口已创建为场景根画布（不依赖游戏 UI 层级，可见性自己管）。");
        }

        /// <summary>
        /// Public entry point: makes sure the window exists, then binds it to the given entity and
        /// shows it. If creation failed, the warnings logged by EnsureCreated say which step
        /// stopped it.
        /// </summary>
        public static void OpenFor(int newEntityId)
        {
            EnsureCreated();
            if (Instance == null)
            {
                Plugin.Log.LogError("打开枢纽窗口失败：窗口对象创建失败（看上面几条 Warning 定位是哪一步）。");
                return;
            }
            Instance.Open(newEntityId);
        }

        /// <summary>
        /// Closes only when a window exists and is showing, so it can be called at any time.
        /// </summary>
        public static void CloseCurrent()
        {
            if (Instance != null && Instance.IsOpen) Instance.Close();
        }

        /// <summary>
        /// Per-frame driver. UpdateUI runs only while the window is open, and UpdateUI itself may
        /// close the window when the binding goes stale or Escape is pressed.
        /// </summary>
        public static void Tick()
        {
            if (Instance != null && Instance.IsOpen) Instance.UpdateUI();
        }

        // ---------------- 生命周期 ----------------

        private void Open(int newEntityId)
        {
            // Without a local planet factory there is nothing to bind, so the call does nothing.
            // Reopening the same entity while it is already showing is also a no-op, which keeps
            // the selection and rate state.
            if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null) return;
            if (IsOpen && entityId == newEntityId && hub != null) return;

            // The hub is looked up through HubRegistry by factory and entity id. On failure, Close
            // resets every binding field so a half-bound window is never shown.
            factory = GameMain.localPlanet.factory;
            entityId = newEntityId;
            hub = GetHub(factory, entityId);
            if (hub == null)
            {
                Plugin.Log.LogError($"打开枢纽窗口失败：实体 {newEntityId} 拿不到 HubComponent。");
                Close();
                return;
            }

            // SetAsLastSibling 让窗口盖在最上层
            transform.SetAsLastSibling();
            // The canvas is shown only if hidden; opening a different entity while visible reuses
            // the window and just rebinds it.
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);

            // Turned on here and off again in Close, so each open is paired with a close.
            Patches.HookFastTransfer(true);

            // 打开时清空手持物品
            if (GameMain.mainPlayer != null) GameMain.mainPlayer.SetHandItems(0, 0, 0);

            // 选择器状态每次打开先归零
            if (UIRecipePicker.isOpened) UIRecipePicker.Close();
            // A picker left open from an earlier binding is closed and the selection dropped, so a
            // late pick cannot land in a slot of the newly bound hub.
            selectedSlot = -1;
            // The rate read-out starts afresh for the hub bound now.
            Array.Clear(rateLastRecipe, 0, rateLastRecipe.Length);
            // 每次打开都刷一次（切换选中实体后内容立即更新）
            UpdateUI();
            // Logs scale and canvas size next to the screen size, so a window that opens at zero
            // scale or off-screen shows up in the log.
            Plugin.Log.LogInfo($"已打开分子装配枢纽窗口（实体 {newEntityId}，槽位 {8} 个）" +
                               $"| 父链 lossyScale {transform.lossyScale.x:0.####} | canvas rect {(root != null ? (int)root.rect.width : -1)}x{(root != null ? (int)root.rect.height : -1)} | screen {Screen.width}x{Screen.height} | activeInHierarchy {(root != null ? root.gameObject.activeInHierarchy.ToString() : "null")}");
        }

        /// <summary>
        /// Hides the canvas and clears the binding. entityId is copied first because it is zeroed
        /// below but still needed to check whether the player's inspect focus points at this
        /// building.
        /// </summary>
        public void Close()
        {
            int closedEntity = entityId;
            Patches.HookFastTransfer(false);

            if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
            hub = null;
            factory = null;
            entityId = 0;
            selectedSlot = -1;

            // 关枢纽时清掉查看焦点
            try
            {
                // Inspect focus is cleared only when it targets this same entity as an entity
                // object. Any exception here is logged at debug level, and Close has already
                // finished its own work by then.
                var ca = GameMain.mainPlayer != null && GameMain.mainPlayer.controller != null
                    ? GameMain.mainPlayer.controller.actionInspect : null;
                if (closedEntity > 0 && ca != null && ca.inspectId == closedEntity
                    && ca.inspectType == EObjectType.Entity)
                {
                    ca.InspectNothing();
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("[hubwindow] 清除查看焦点失败：" + ex.Message); }
        }

        // 还原原版装配机窗口坐标
        public static void RestoreVanillaWindowPos()
        {
            // Does nothing unless a position was saved. The flag is cleared even when the vanilla
            // window cannot be found, so the next right click saves a fresh original; any
            // exception is swallowed.
            if (!vanillaWinPosSaved) return;
            try
            {
                var ug = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                var aw = ug != null ? ug.assemblerWindow : null;
                if (aw != null && aw.windowTrans != null) aw.windowTrans.anchoredPosition = vanillaWinOriginalPos;
                vanillaWinPosSaved = false;
            }
            catch { }
        }

        /// <summary>
        /// Returns whatever the registry finds for this factory and entity; Open treats null as
        /// failure.
        /// </summary>
        private static HubComponent GetHub(PlanetFactory pf, int eid) => HubRegistry.FindByEntity(pf, eid);

        // ---------------- UI 搭建 ----------------

        private void Build()
        {
            // built is set before any layout work, so a second call never builds a second widget
            // tree.
            if (built) return;   // ★ 只 SetActive 不 Destroy，避免每次打开重建
            built = true;

            // 取游戏自带字体
            font = FindGameFont();

            // Canvas：覆盖整个游戏屏幕，放在 sortingOrder 很高的位置
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            // An overlay canvas with override sorting at 30000 draws above the game's own
            // canvases, whatever their place in the hierarchy.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;

            // CanvasScaler：按 1920x1080 参考分辨率随屏幕缩放，宽高各占一半权重
            var scaler = gameObject.GetComponent<CanvasScaler>();
            if (scaler == null) scaler = gameObject.AddComponent<CanvasScaler>();
            // Sizes scale from a 1920x1080 reference, with width and height weighted equally. At
            // 3840x2160 both factors are 2, so everything doubles. At 2560x1080 the width factor
            // is 1.33 and the height factor is 1, and the 0.5 match blends them logarithmically to
            // about 1.15.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            // Without a GraphicRaycaster, the buttons on this canvas would receive no clicks.
            if (gameObject.GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();

            // Canvas requires a RectTransform, so the object already has one by this point.
            root = gameObject.GetComponent<RectTransform>();
            root.localScale = Vector3.one;

            BuildPanel();

            try { _ = Instance != null; } catch { }
        }

        // 诊断——打印每个槽位的 assemblerPool id
        public void LogSlotIds(HubComponent h)
        {
            // Diagnostic: logs each slot's assembler pool id plus the interface pool id for the
            // given hub. A null hub logs nothing, and failures become a warning instead of an
            // exception.
            try
            {
                if (h == null) return;
                var sb = new System.Text.StringBuilder(160);
                sb.Append("槽位 assemblerPool id：");
                for (int i = 0; i < 8; i++) sb.Append($"[{i}]={h.GetSlotPoolId(i)} ");
                sb.Append("接口位=").Append(h.InterfacePoolId);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("打印槽位 id 失败：" + ex.Message); }
        }

        /// <summary>
        /// Lays out the whole widget tree once. It builds a 620x660 panel, a draggable title bar
        /// with the power read-out, clear and close buttons, the 2x4 slot grid, the material and
        /// product rows, a status line and a separate detail panel. Each widget that UpdateUI
        /// redraws is stored in its array, and each click lambda captures a per-iteration copy of
        /// the loop index.
        /// </summary>
        private void BuildPanel()
        {
            // The panel is anchored and pivoted at the canvas centre, so SavedPanelPos is an
            // offset from the middle of the screen.
            var panelGo = MakeNode("panel", root, Vector2.zero, new Vector2(0.5f, 0.5f));
            var panel = panelGo.GetComponent<RectTransform>();
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(620f, 660f);      // 高度 600 → 660 适配材料/产物双行
            panel.anchoredPosition = SavedPanelPos;
            var panelBg = panelGo.AddComponent<Image>();
            panelBg.color = new Color(0.06f, 0.13f, 0.12f, 0.94f);

            // ---- 标题栏（可拖动）----
            var barGo = MakeNode("bar", panel, Vector2.zero, new Vector2(0.5f, 1f));
            // The title bar is pinned to the panel's top edge with a top-centre pivot, is 44 high,
            // and is tinted at half the teal brightness.
            var bar = barGo.GetComponent<RectTransform>();
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(620f, 44f);
            bar.anchoredPosition = Vector2.zero;
            var barBg = barGo.AddComponent<Image>();
            barBg.color = new Color(HubConst.TintTeal.r * 0.5f, HubConst.TintTeal.g * 0.5f, HubConst.TintTeal.b * 0.5f, 0.95f);

            // The title sits at the bar's left and the power read-out at its right; both are
            // anchored at the bar's vertical middle and span its full height.
            titleText = MakeText("title", bar, "分子装配枢纽", 20, TextAnchor.MiddleLeft,
                new Vector2(142f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            titleText.rectTransform.sizeDelta = new Vector2(280f, 44f);
            powerText = MakeText("power", bar, "", 15, TextAnchor.MiddleRight,
                new Vector2(-122f, 0f), new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            powerText.rectTransform.sizeDelta = new Vector2(240f, 44f);
            powerText.color = HubConst.TintGold;

            // 关闭按钮（红色，右上角）
            var closeCol = new Color(0.55f, 0.16f, 0.16f, 0.95f);
            // A red 34x34 button centred 24 units in from the bar's right edge. A transparent
            // child image is the hover target, so the tint is laid over the base colour instead of
            // replacing it; the child ignores raycasts so clicks reach the button itself.
            var closeGo = MakeNode("close", bar, new Vector2(-24f, 0f), new Vector2(1f, 0.5f));
            var closeRt = closeGo.GetComponent<RectTransform>();
            closeRt.pivot = new Vector2(0.5f, 0.5f);
            closeRt.sizeDelta = new Vector2(34f, 34f);
            var closeImg = closeGo.AddComponent<Image>();
            closeImg.color = closeCol;
            // hover 用子节点纯色 Image
            var closeHoverGo = MakeNode("closeHover", closeGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
            var closeHoverRt = closeHoverGo.GetComponent<RectTransform>();
            closeHoverRt.pivot = new Vector2(0.5f, 0.5f);
            closeHoverRt.sizeDelta = new Vector2(34f, 34f);
            var closeHover = closeHoverGo.AddComponent<Image>();
            closeHover.color = new Color(1f, 1f, 1f, 0f);
            closeHover.raycastTarget = false;
            // UIButton handles the hover, pressed and normal colours and raises onClick; the Unity
            // Button attached to it supplies the target graphic.
            var closeHoverAdv = closeGo.AddComponent<UIButton>();
            closeHoverAdv.transitions = new[] {
                new UIButton.Transition() {
                    target = closeHover,
                    normalColor = new Color(1f, 1f, 1f, 0f),
                    mouseoverColor = new Color(1f, 0.35f, 0.35f, 0.55f),
                    pressedColor = new Color(1f, 1f, 1f, 0.85f)
                }
            };
            var closeBtn = closeGo.AddComponent<Button>();
            closeBtn.targetGraphic = closeImg;
            closeHoverAdv.button = closeBtn;
            closeHoverAdv.tips = new UIButton.TipSettings();
            // Closing from the button runs the same Close as Escape and CloseCurrent.
            closeHoverAdv.onClick += _ => Close();
            var closeLabel = MakeText("closeLabel", closeGo.transform, "X", 18, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            closeLabel.rectTransform.sizeDelta = new Vector2(34f, 34f);
            closeLabel.color = Color.white;

            // 清空按钮（金色，关闭按钮左侧）：清空当前选中槽的配方，没有选中时清空全部
            var clearGo = MakeNode("clear", bar, new Vector2(-72f, 0f), new Vector2(1f, 0.5f));
            // Sits 72 units in from the right edge, left of the close button. It calls
            // ClearRecipes, which acts on the selected slot or, with none selected, on all eight.
            var clearRt = clearGo.GetComponent<RectTransform>();
            clearRt.pivot = new Vector2(0.5f, 0.5f);
            clearRt.sizeDelta = new Vector2(64f, 26f);
            var clearImg = clearGo.AddComponent<Image>();
            clearImg.color = new Color(0.22f, 0.2f, 0.12f, 0.95f);
            // hover 用子节点纯色 Image
            var clearHoverGo = MakeNode("clearHover", clearGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
            var clearHoverRt = clearHoverGo.GetComponent<RectTransform>();
            clearHoverRt.pivot = new Vector2(0.5f, 0.5f);
            clearHoverRt.sizeDelta = new Vector2(64f, 26f);
            var clearHover = clearHoverGo.AddComponent<Image>();
            clearHover.color = new Color(1f, 1f, 1f, 0f);
            clearHover.raycastTarget = false;
            var clearHoverAdv = clearGo.AddComponent<UIButton>();
            clearHoverAdv.transitions = new[] {
                new UIButton.Transition() {
                    target = clearHover,
                    normalColor = new Color(1f, 1f, 1f, 0f),
                    mouseoverColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.35f),
                    pressedColor = new Color(1f, 1f, 1f, 0.7f)
                }
            };
            var clearBtn = clearGo.AddComponent<Button>();
            clearBtn.targetGraphic = clearImg;
            clearHoverAdv.button = clearBtn;
            clearHoverAdv.tips = new UIButton.TipSettings();
            clearHoverAdv.onClick += _ => ClearRecipes();
            var clearLabel = MakeText("clearLabel", clearGo.transform, "清空", 13, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            clearLabel.rectTransform.sizeDelta = new Vector2(64f, 26f);
            clearLabel.color = Color.white;

            // 拖动（标题栏拖动整个面板）
            var drag = barGo.AddComponent<WindowDrag>();
            // WindowDrag gets the panel as its target and this canvas, so dragging the title bar
            // moves the whole panel but not the detail panel, which is a separate child of the
            // canvas.
            drag.target = panel;
            drag.canvas = gameObject.GetComponent<Canvas>();

            // ---- 8 个配方槽（2 行 x 4 列）----
            var gridGo = MakeNode("grid", panel, Vector2.zero, new Vector2(0.5f, 1f));
            // The grid sits 52 units below the panel top, just under the 44-high title bar.
            var grid = gridGo.GetComponent<RectTransform>();
            grid.pivot = new Vector2(0.5f, 1f);
            grid.sizeDelta = new Vector2(408f, 200f);
            grid.anchoredPosition = new Vector2(0f, -52f);

            for (int i = 0; i < 8; i++)
            {
                // Slot index to grid position: slot 5 gives column 1 and row 1, so its top-left
                // corner sits at (104, -104) from the grid's top-left corner.
                int col = i % 4;
                int row = i / 4;
                var cellGo = MakeNode("slot" + i, grid, Vector2.zero, new Vector2(0f, 1f));
                var cell = cellGo.GetComponent<RectTransform>();
                cell.pivot = new Vector2(0f, 1f);
                cell.sizeDelta = new Vector2(CellW, CellH);
                cell.anchoredPosition = new Vector2(col * (CellW + CellGap), -row * (CellH + CellGap));
                var cellImg = cellGo.AddComponent<Image>();
                cellImg.color = new Color(0.10f, 0.22f, 0.20f, 0.95f);
                slotFrames[i] = cellImg;

                // 配方图标
                var iconGo = MakeNode("icon", cell, Vector2.zero, new Vector2(0.5f, 0.5f));
                var iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.sizeDelta = new Vector2(CellW - 32f, CellW - 32f);
                var icon = iconGo.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;        // ★ 放开命中：否则图标盖在按钮上，点不到按钮
                slotIcons[i] = icon;

                // 进度条：Filled 横向填充，fillAmount 随生产进度伸长
                var progGo = MakeNode("progress", cell, Vector2.zero, new Vector2(0.5f, 0f));
                // A horizontal filled image near the cell's bottom; UpdateUI sets fillAmount to
                // the slot's elapsed time divided by its recipe time.
                var progRt = progGo.GetComponent<RectTransform>();
                progRt.pivot = new Vector2(0.5f, 0.5f);
                progRt.sizeDelta = new Vector2(CellW - 12f, 8f);
                progRt.anchoredPosition = new Vector2(0f, 12f);
                var prog = progGo.AddComponent<Image>();
                prog.color = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.9f);
                prog.type = Image.Type.Filled;
                prog.fillMethod = Image.FillMethod.Horizontal;
                prog.fillAmount = 0f;
                prog.raycastTarget = false;
                slotProgress[i] = prog;

                // 槽位文字
                var label = MakeText("label", cell, "", 12, TextAnchor.LowerCenter,
                    new Vector2(0f, 24f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                // Holds the slot number, a name cut to five characters and the rate per minute,
                // all written by UpdateUI.
                label.rectTransform.sizeDelta = new Vector2(CellW - 6f, 18f);
                slotLabels[i] = label;

                // 选中高亮（半透明遮罩）
                var selGo = MakeNode("select", cell, Vector2.zero, new Vector2(0.5f, 0.5f));
                // A gold overlay that starts inactive; each frame UpdateUI turns on only the one
                // matching selectedSlot.
                var selRt = selGo.GetComponent<RectTransform>();
                selRt.pivot = new Vector2(0.5f, 0.5f);
                selRt.sizeDelta = new Vector2(CellW - 4f, CellH - 4f);
                var sel = selGo.AddComponent<Image>();
                sel.color = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.20f);
                sel.raycastTarget = false;
                selGo.SetActive(false);
                slotSelect[i] = sel;

                int captured = i;                 // 闭包捕获
                // 悬浮高亮：用子节点纯色 Image 做 hover target
                var hoverGo = MakeNode("hover", cell, Vector2.zero, new Vector2(0.5f, 0.5f));
                var hoverRt = hoverGo.GetComponent<RectTransform>();
                hoverRt.pivot = new Vector2(0.5f, 0.5f);
                hoverRt.sizeDelta = new Vector2(CellW - 2f, CellH - 2f);
                var hoverImg = hoverGo.AddComponent<Image>();
                hoverImg.color = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0f);
                hoverImg.raycastTarget = false;
                // A left click on the cell goes through this UIButton to OnSlotClick. An existing
                // Button on the cell is reused rather than a second one added.
                var hoverAdv = cellGo.AddComponent<UIButton>();
                hoverAdv.transitions = new[] {
                    new UIButton.Transition() {
                        target = hoverImg,
                        normalColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0f),
                        mouseoverColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.18f),
                        pressedColor = new Color(HubConst.TintGold.r, HubConst.TintGold.g, HubConst.TintGold.b, 0.40f)
                    }
                };
                hoverAdv.button = cellGo.GetComponent<Button>();
                if (hoverAdv.button == null) hoverAdv.button = cellGo.AddComponent<Button>();
                hoverAdv.button.targetGraphic = cellImg;
                hoverAdv.tips = new UIButton.TipSettings();
                hoverAdv.onClick += _ => OnSlotClick(captured);
                // ★ 单击清除按钮（每格右上角的 ✗）——UI 一键清空，不必开原版窗口
                var clearXRowGo = MakeNode("clearX", cell, new Vector2(-3f, -3f), new Vector2(1f, 1f));
                // A 22x22 clear button in the cell's top-right corner, inset 3 units. OnSlotClear
                // debounces it per slot, so it is independent of the selection.
                var clearXRow = clearXRowGo.GetComponent<RectTransform>();
                clearXRow.pivot = new Vector2(1f, 1f);
                clearXRow.sizeDelta = new Vector2(22f, 22f);
                var clearXRowImg = clearXRowGo.AddComponent<Image>();
                clearXRowImg.color = new Color(0.04f, 0.04f, 0.05f, 0.92f);
                var clearXHoverGo = MakeNode("xHover", clearXRowGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
                var clearXHoverRt = clearXHoverGo.GetComponent<RectTransform>();
                clearXHoverRt.pivot = new Vector2(0.5f, 0.5f);
                clearXHoverRt.sizeDelta = new Vector2(22f, 22f);
                var clearXHoverImg = clearXHoverGo.AddComponent<Image>();
                clearXHoverImg.color = new Color(1f, 1f, 1f, 0f);
                clearXHoverImg.raycastTarget = false;
                var clearXHoverAdv = clearXRowGo.AddComponent<UIButton>();
                clearXHoverAdv.transitions = new[] {
                    new UIButton.Transition() {
                        target = clearXHoverImg,
                        normalColor = new Color(1f, 1f, 1f, 0f),
                        mouseoverColor = new Color(1f, 0.30f, 0.30f, 0.55f),
                        pressedColor = new Color(1f, 1f, 1f, 0.85f)
                    }
                };
                var clearXBtn = clearXRowGo.AddComponent<Button>();
                clearXBtn.targetGraphic = clearXRowImg;
                clearXHoverAdv.button = clearXBtn;
                clearXHoverAdv.tips = new UIButton.TipSettings();
                // Its own captured copy of the index, separate from the one the cell's click uses.
                int xCaptured = i;
                clearXHoverAdv.onClick += _ => OnSlotClear(xCaptured);

                // ✗ 图形：两条 ±45° 的红色细条
                for (int b = 0; b < 2; b++)
                {
                    // Two 17x3 bars rotated +45 and -45 degrees about a shared centre draw the
                    // cross. They ignore raycasts so the whole 22x22 square stays clickable.
                    var xBarGo = MakeNode("xBar" + b, clearXRowGo.transform, Vector2.zero, new Vector2(0.5f, 0.5f));
                    var xBarRt = xBarGo.GetComponent<RectTransform>();
                    xBarRt.pivot = new Vector2(0.5f, 0.5f);
                    xBarRt.anchoredPosition = Vector2.zero;
                    xBarRt.sizeDelta = new Vector2(17f, 3f);
                    xBarRt.localRotation = Quaternion.Euler(0f, 0f, b == 0 ? 45f : -45f);
                    var xBarImg = xBarGo.AddComponent<Image>();
                    xBarImg.color = new Color(1f, 0.30f, 0.30f, 1f);
                    xBarImg.raycastTarget = false;
                }

                // 槽上右键 → 打开原版装配机窗口
                var rclick = cellGo.AddComponent<SlotRightClick>();
                // The SlotRightClick component reports right clicks with this index to
                // OnSlotRightClick.
                rclick.slotIndex = i;
                rclick.onRightClick = OnSlotRightClick;
            }

            // 材料栏和产物栏一起常驻显示（原料在上，产物在下）。

            // ---- 原料（一行 8 格）----
            var matPanelGo = MakeNode("matPanel", panel, new Vector2(0f, -260f), new Vector2(0.5f, 1f));
            // Material panel, 580x124, placed 260 below the panel top, which is 8 units under the
            // 200-high grid that starts at 52.
            var matPanel = matPanelGo.GetComponent<RectTransform>();
            matPanel.pivot = new Vector2(0.5f, 1f);
            matPanel.sizeDelta = new Vector2(580f, 124f);
            var matPanelBg = matPanelGo.AddComponent<Image>();
            matPanelBg.color = new Color(0.04f, 0.09f, 0.09f, 0.90f);

            // The header sits at the top-left and the bus hint at the top-right of the material
            // panel; both are pinned by a top-edge pivot at 4 units down.
            var matTitle = MakeText("matTitle", matPanel, "原料（外部最多 6 种 · 游戏限制）", 12, TextAnchor.UpperLeft,
                new Vector2(10f, -4f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            matTitle.rectTransform.pivot = new Vector2(0f, 1f);
            matTitle.rectTransform.anchoredPosition = new Vector2(10f, -4f);
            matTitle.rectTransform.sizeDelta = new Vector2(360f, 16f);
            matTitle.color = new Color(0.75f, 0.85f, 0.83f);
            busText = MakeText("busHint", matPanel, "外=分拣器可送入 / 内=内部自产或未申报 · 左键收入背包",
                12, TextAnchor.UpperRight, new Vector2(-10f, -4f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            busText.rectTransform.pivot = new Vector2(1f, 1f);
            busText.rectTransform.anchoredPosition = new Vector2(-10f, -4f);
            busText.rectTransform.sizeDelta = new Vector2(300f, 16f);
            busText.color = new Color(0.75f, 0.85f, 0.83f);

            // The row label takes the first 56 units of the row, which is why the cells start at x
            // = 64.
            var matRowLabel = MakeText("matRowLabel", matPanel, "原料槽位",
                12, TextAnchor.MiddleCenter, new Vector2(4f, -24f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            matRowLabel.rectTransform.pivot = new Vector2(0f, 1f);
            matRowLabel.rectTransform.anchoredPosition = new Vector2(4f, -24f);
            matRowLabel.rectTransform.sizeDelta = new Vector2(56f, 76f);
            matRowLabel.color = new Color(0.75f, 0.85f, 0.83f);
            matRowLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

            for (int i = 0; i < 8; i++)
            {
                // Cell i starts at x = 64 + 64i, so cell 7 spans 512 to 570 inside the 580-wide
                // panel; the 58-unit width leaves a 6-unit gap between cells.
                var cellGo = MakeNode("mat" + i, matPanel, new Vector2(64f + i * 64f, -24f), new Vector2(0f, 1f));
                var cell = cellGo.GetComponent<RectTransform>();
                cell.pivot = new Vector2(0f, 1f);
                cell.sizeDelta = new Vector2(58f, 76f);
                var cellImg = cellGo.AddComponent<Image>();
                cellImg.color = new Color(0.12f, 0.24f, 0.22f, 0.95f);
                matFrames[i] = cellImg;

                var iconGo = MakeNode("icon", cell, new Vector2(0f, -4f), new Vector2(0.5f, 1f));
                var iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.pivot = new Vector2(0.5f, 1f);
                iconRt.sizeDelta = new Vector2(42f, 42f);
                var icon = iconGo.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                matIcons[i] = icon;

                var cntText = MakeText("cnt", cell, "", 12, TextAnchor.LowerCenter,
                    new Vector2(0f, 2f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                cntText.rectTransform.sizeDelta = new Vector2(54f, 18f);
                cntText.color = Color.white;
                matCounts[i] = cntText;

                // 内/外角标：入口申报的 = 外部；内部自产或未申报的 = 内部
                var tag = MakeText("tag", cell, "", 10, TextAnchor.UpperRight,
                    new Vector2(-2f, -1f), new Vector2(1f, 1f), new Vector2(1f, 1f));
                // The corner tag is empty until UpdateUI writes the external or internal mark and
                // its colour.
                tag.rectTransform.pivot = new Vector2(1f, 1f);
                tag.rectTransform.anchoredPosition = new Vector2(-2f, -1f);
                tag.rectTransform.sizeDelta = new Vector2(18f, 14f);
                tag.color = new Color(0.6f, 0.9f, 0.75f);
                matTags[i] = tag;

                // The click reads matItems when the click happens, not at build time, so it always
                // acts on the item drawn there on the last frame.
                var cbtn = cellGo.AddComponent<Button>();
                cbtn.targetGraphic = cellImg;
                int capturedM = i;
                cbtn.onClick.AddListener(() => { OnMaterialClick(capturedM); });
            }

            // The hint runs along the material panel's bottom edge, 560 wide, and wraps long text.
            var inputHint = MakeText("inputHint", matPanel, "", 12, TextAnchor.LowerLeft,
                new Vector2(10f, 3f), new Vector2(0f, 0f), new Vector2(0f, 0f));
            inputHint.rectTransform.pivot = new Vector2(0f, 0f);
            inputHint.rectTransform.anchoredPosition = new Vector2(10f, 3f);
            inputHint.rectTransform.sizeDelta = new Vector2(560f, 16f);
            inputHint.color = new Color(0.62f, 0.75f, 0.72f);
            inputHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            inputHintText = inputHint;

            // ---- 产物（第二行）----
            var prodPanelGo = MakeNode("prodPanel", panel, new Vector2(0f, -392f), new Vector2(0.5f, 1f));
            // Product panel at 392 below the top, 8 units below the material panel, which ends at
            // 384.
            var prodPanel = prodPanelGo.GetComponent<RectTransform>();
            prodPanel.pivot = new Vector2(0.5f, 1f);
            prodPanel.sizeDelta = new Vector2(580f, 124f);
            var prodPanelBg = prodPanelGo.AddComponent<Image>();
            prodPanelBg.color = new Color(0.04f, 0.09f, 0.09f, 0.90f);

            var prodTitle = MakeText("prodTitle", prodPanel, "产物（本建筑产物，不占原料输入位）", 12, TextAnchor.UpperLeft,
                new Vector2(10f, -4f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            prodTitle.rectTransform.pivot = new Vector2(0f, 1f);
            prodTitle.rectTransform.anchoredPosition = new Vector2(10f, -4f);
            prodTitle.rectTransform.sizeDelta = new Vector2(400f, 16f);
            prodTitle.color = new Color(0.75f, 0.85f, 0.83f);
            var prodHint = MakeText("prodHint", prodPanel, "左键收入背包", 12, TextAnchor.UpperRight,
                new Vector2(-10f, -4f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            prodHint.rectTransform.pivot = new Vector2(1f, 1f);
            prodHint.rectTransform.anchoredPosition = new Vector2(-10f, -4f);
            prodHint.rectTransform.sizeDelta = new Vector2(200f, 16f);
            prodHint.color = new Color(0.75f, 0.85f, 0.83f);

            var prodRowLabel = MakeText("prodRowLabel", prodPanel, "产物槽位",
                12, TextAnchor.MiddleCenter, new Vector2(4f, -24f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            prodRowLabel.rectTransform.pivot = new Vector2(0f, 1f);
            prodRowLabel.rectTransform.anchoredPosition = new Vector2(4f, -24f);
            prodRowLabel.rectTransform.sizeDelta = new Vector2(56f, 76f);
            prodRowLabel.color = new Color(0.75f, 0.85f, 0.83f);
            prodRowLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

            for (int i = 0; i < 8; i++)
            {
                // Same geometry as the material cells: cell i starts at x = 64 + 64i.
                var cellGo = MakeNode("prod" + i, prodPanel, new Vector2(64f + i * 64f, -24f), new Vector2(0f, 1f));
                var cell = cellGo.GetComponent<RectTransform>();
                cell.pivot = new Vector2(0f, 1f);
                cell.sizeDelta = new Vector2(58f, 76f);
                var cellImg = cellGo.AddComponent<Image>();
                cellImg.color = new Color(0.10f, 0.20f, 0.19f, 0.90f);
                prodFrames[i] = cellImg;

                var iconGo = MakeNode("icon", cell, new Vector2(0f, -4f), new Vector2(0.5f, 1f));
                var iconRt = iconGo.GetComponent<RectTransform>();
                iconRt.pivot = new Vector2(0.5f, 1f);
                iconRt.sizeDelta = new Vector2(42f, 42f);
                var icon = iconGo.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                prodIcons[i] = icon;

                var cntText = MakeText("cnt", cell, "", 12, TextAnchor.LowerCenter,
                    new Vector2(0f, 2f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                cntText.rectTransform.sizeDelta = new Vector2(54f, 18f);
                cntText.color = Color.white;
                prodCounts[i] = cntText;

                // The click hands the captured index to OnProductClick, which reads prodItems and
                // prodCountVals from the last frame.
                var cbtn = cellGo.AddComponent<Button>();
                cbtn.targetGraphic = cellImg;
                int capturedP = i;
                cbtn.onClick.AddListener(() => { OnProductClick(capturedP); });
            }

            // ---- 状态行（产物行下方）----
            stateText = MakeText("state", panel, "", 16, TextAnchor.UpperLeft,
                new Vector2(12f, -524f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            // The status line starts at 524 below the top and is 100 high, ending at 624 inside
            // the 660-high panel; extra lines overflow downward.
            stateText.rectTransform.pivot = new Vector2(0f, 1f);
            stateText.rectTransform.anchoredPosition = new Vector2(12f, -524f);  // 行高 100
            stateText.rectTransform.sizeDelta = new Vector2(panel.sizeDelta.x - 24f, 100f);
            stateText.color = new Color(0.75f, 0.85f, 0.83f);
            stateText.horizontalOverflow = HorizontalWrapMode.Wrap;
            stateText.verticalOverflow = VerticalWrapMode.Overflow;

            // 详情信息窗口
            var detailGo = MakeNode("detail", root, new Vector2(330f, 0f), new Vector2(0.5f, 0.5f));
            // The detail panel is a child of the canvas, not of the main panel, and sits 330 right
            // of centre. A click anywhere on it calls ToggleDetail(-1), which hides it.
            detailPanel = detailGo.GetComponent<RectTransform>();
            detailPanel.pivot = new Vector2(0.5f, 0.5f);
            detailPanel.sizeDelta = new Vector2(400f, 480f);
            var detailBg = detailGo.AddComponent<Image>();
            detailBg.color = new Color(0.05f, 0.11f, 0.10f, 0.96f);
            var detailBtn = detailGo.AddComponent<Button>();
            detailBtn.targetGraphic = detailBg;
            detailBtn.onClick.AddListener(() => { ToggleDetail(-1); });
            // Anchored across the panel's full top edge; a sizeDelta x of -24 makes the text 24
            // narrower than the 400-wide panel, leaving 376.
            detailText = MakeText("detailText", detailPanel.transform, "", 14, TextAnchor.UpperLeft,
                new Vector2(12f, -10f), new Vector2(0f, 1f), new Vector2(1f, 1f));
            detailText.rectTransform.pivot = new Vector2(0.5f, 1f);
            detailText.rectTransform.anchoredPosition = new Vector2(0f, -10f);
            detailText.rectTransform.sizeDelta = new Vector2(-24f, 460f);
            detailText.horizontalOverflow = HorizontalWrapMode.Wrap;
            detailText.verticalOverflow = VerticalWrapMode.Overflow;
            detailText.color = new Color(0.85f, 0.93f, 0.90f);
            // Hidden until UpdateUI finds a detailSlot to show.
            detailGo.SetActive(false);

            // 构建完默认隐藏，Open() 时再显示。
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates a child whose anchors and pivot are all at the same point, so pos is an offset
        /// from that point of the parent. Callers that reset the pivot afterwards place a different
        /// point at that spot: the close button resets it to (0.5, 0.5), so its centre lands 24
        /// left of the bar's right-middle.
        /// </summary>
        private GameObject MakeNode(string name, Transform parent, Vector2 pos, Vector2 anchor)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, the local values set below are taken relative to the
            // new parent.
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.localScale = Vector3.one;
            return go;
        }

        /// <summary>
        /// The pivot is always centred here, so callers that need edge alignment set the pivot and
        /// anchoredPosition again after the call. Labels ignore raycasts so they never block the
        /// buttons under them.
        /// </summary>
        private Text MakeText(string name, Transform parent, string value, int size, TextAnchor anchor,
                              Vector2 pos, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            var t = go.AddComponent<Text>();
            t.text = value;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = Color.white;
            // 使用游戏自带字体
            if (font != null) t.font = font;
            t.raycastTarget = false;
            return t;
        }

        // 游戏自带字体。
        //   取法：扫描游戏里现存的 Text 组件，拿第一个非空 font。
        private static Font FindGameFont()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so a font
                // is found even when no game text is on screen. Any exception leads to null.
                var texts = Resources.FindObjectsOfTypeAll<Text>();
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] != null && texts[i].font != null) return texts[i].font;
                }
            }
            catch { }
            return null;
        }

        // ---------------- 点击处理 ----------------

        private void ClearRecipes()
        {
            // With no bound hub there is nothing to clear. After a single-slot clear the selection
            // is dropped, so the next press clears all eight.
            if (hub == null) return;
            if (selectedSlot >= 0)
            {
                hub.SetSlotRecipe(selectedSlot, 0, true);
                Plugin.Log.LogInfo($"已清空槽位 {selectedSlot} 的配方。");
                selectedSlot = -1;
            }
            else
            {
                for (int i = 0; i < 8; i++) hub.SetSlotRecipe(i, 0, true);
                Plugin.Log.LogInfo("已清空全部 8 个槽位的配方。");
            }
            // The tip text goes through Translate, and the immediate UpdateUI shows the emptied
            // slots on this same frame.
            UIRealtimeTip.Popup("配方已清空".Translate(), true);
            UpdateUI();
        }

        private void OnSlotClick(int index)
        {
            if (hub == null) return;
            // The selection moves before the picker check. A click while the picker is open closes
            // it and leaves this slot selected, and the next slot click opens the picker again.
            selectedSlot = index;        // 选中这个槽位
            // 选择器已开着再点就关掉。
            if (UIRecipePicker.isOpened)
            {
                UIRecipePicker.Close();
                return;
            }
            // The picker opens 200 units right of its anchor. The recipe type is checked
            // afterwards in OnRecipePicked instead of being relied on here.
            var anchored = new Vector2(200f, 0f);
            Plugin.Log.LogInfo($"打开配方选择器：槽位 {index}，anchoredPosition ({anchored.x:0},{anchored.y:0})，屏幕 {Screen.width}x{Screen.height}");
            UIRecipePicker.Popup(anchored, OnRecipePicked, ERecipeType.None);
            Plugin.Log.LogInfo("配方选择器已调用 Popup，isOpened=" + UIRecipePicker.isOpened);
        }
        // ---------------- 配方选择器 ----------------

        private void OnRecipePicked(RecipeProto recipe)
        {
            // The selection is consumed first, so each callback applies at most once; with no hub
            // or no selection the pick is dropped. A null recipe clears the slot. A disallowed
            // type shows a tip and leaves the slot's current recipe untouched.
            int idx = selectedSlot;
            selectedSlot = -1;
            Plugin.Log.LogInfo($"配方回调：槽位={idx}，配方={(recipe != null ? recipe.ID + "(" + recipe.Type + ")" : "null")}");
            if (hub == null || idx < 0)
            {
                Plugin.Log.LogInfo($"配方回调被忽略：hub={(hub == null ? "null" : "ok")} slot={idx}");
                return;
            }
            if (recipe == null)
            {
                hub.SetSlotRecipe(idx, 0, true);
            }
            else
            {
                if (!HubConst.IsRecipeTypeAllowed(recipe.Type))
                {
                    UIRealtimeTip.Popup("分子装配枢纽不接受该类型配方".Translate(), true);
                    return;
                }
                hub.SetSlotRecipe(idx, recipe.ID, true);
                // Reads the slot back only for the log, to show what the hub actually stored.
                Plugin.Log.LogInfo($"设置后回读：槽位 {idx} 的配方 = {hub.GetSlotRecipe(idx)}");
            }
        }

        // 原料栏是本建筑的原料总线；左键把该原料收入背包
        private void OnMaterialClick(int slotIndex)
        {
            try
            {
                if (hub == null) return;
                // Indexes outside the array and empty cells both map to item 0 and do nothing.
                int itemId = (slotIndex >= 0 && slotIndex < matItems.Length) ? matItems[slotIndex] : 0;
                if (itemId <= 0) return;   // 空格子不点

                int held = hub.GetHubStock(itemId);
                if (held <= 0) { UIRealtimeTip.Popup("枢纽里没有该原料"); return; }

                // The whole held amount leaves the hub first; whatever the package does not accept
                // goes back through GiveBack. For example, 500 held with room for 320 moves 320
                // and returns 180, with a full-package tip. If the package write throws, moved
                // stays 0 and all of it goes back.
                int taken = hub.TakeStock(itemId, held);
                // 写背包，放不下的退回总线
                int moved = 0;
                try
                {
                    var p = GameMain.mainPlayer;
                    if (p != null && p.package != null)
                    {
                        int inc = 0;
                        moved = p.package.AddItemStacked(itemId, taken, 0, out inc);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("收料写入背包失败：" + ex.Message); }
                int back = taken - moved;
                if (back > 0) hub.GiveBack(itemId, back);
                // Starts a 0.35 s green flash on the material and product frames as visual
                // feedback.
                matFlashUntil = Time.realtimeSinceStartup + 0.35f;
                var protoI = LDB.items.Select(itemId);
                string name = protoI != null ? protoI.name : itemId.ToString();
                Plugin.Log.LogInfo($"收料：{name} ×{taken}（背包 +{moved}，退回总线 {back}）");
                // The pickup notice shows only the amount that actually reached the package.
                if (moved > 0) UIItemup.Up(itemId, moved);
                if (back > 0) UIRealtimeTip.Popup($"背包已满：{name} ×{back} 留在枢纽总线");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("收料异常：" + ex.Message); }
        }

        private void OnProductClick(int slotIndex)
        {
            try
            {
                if (hub == null) return;
                int itemId = (slotIndex >= 0 && slotIndex < prodItems.Length) ? prodItems[slotIndex] : 0;
                if (itemId <= 0) return;

                // total is the count shown on the last frame. The hub may hand over less, and a
                // zero result shows a tip instead of a transfer. What the package cannot hold is
                // passed to GiveBack, the same call the material path uses.
                int total = prodCountVals[slotIndex];
                if (total <= 0) return;                 // 没有可取的
                int taken = hub.TakeProductStock(itemId, total);
                if (taken <= 0) { UIRealtimeTip.Popup("枢纽里没有该产物"); return; }
                int moved = 0;
                try
                {
                    var p = GameMain.mainPlayer;
                    if (p != null && p.package != null)
                    {
                        int inc = 0;
                        moved = p.package.AddItemStacked(itemId, taken, 0, out inc);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("收产物写入背包失败：" + ex.Message); }
                int back = taken - moved;
                if (back > 0) hub.GiveBack(itemId, back);
                matFlashUntil = Time.realtimeSinceStartup + 0.35f;
                var protoI = LDB.items.Select(itemId);
                string name = protoI != null ? protoI.name : itemId.ToString();
                Plugin.Log.LogInfo($"收产物：{name} ×{taken}（背包 +{moved}，退回总线 {back}）");
                if (moved > 0) UIItemup.Up(itemId, moved);
                if (back > 0) UIRealtimeTip.Popup($"背包已满：{name} ×{back} 留在枢纽总线");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("收产物异常：" + ex.Message); }
        }
        // ---------------- 单击清除按钮（✗）----------------

        private void OnSlotClear(int slotIndex)
        {
            try
            {
                if (hub == null) return;
                // Per-slot debounce: presses at 10.00 s and 10.20 s on one slot accept only the
                // first, while 10.40 s is accepted again. The timestamp is updated even when the
                // slot turns out to be empty.
                float now = Time.realtimeSinceStartup;
                if (now - clearBtnLast[slotIndex] < 0.35f) return;
                clearBtnLast[slotIndex] = now;

                int oldRecipe = hub.GetSlotRecipe(slotIndex);
                // An empty slot is skipped without a tip. After a clear, the selection and the
                // detail panel are dropped only if they belonged to this slot.
                if (oldRecipe == 0) return;              // 本就空 = 安静跳过
                hub.SetSlotRecipe(slotIndex, 0, true);
                if (selectedSlot == slotIndex) selectedSlot = -1;
                if (detailSlot == slotIndex) ToggleDetail(-1);

                Plugin.Log.LogInfo($"UI X：已清空槽位 {slotIndex} 的配方（needs/requires 将立即重映射，槽内缓存已退还玩家）。");
                UpdateUI();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("清空槽位异常：" + ex.Message); }
        }

        // 切换详情信息窗口（-1 = 关闭）
        private void ToggleDetail(int slotIndex)
        {
            // Any index outside 0..7, including -1, hides the panel. Asking for the slot already
            // shown also hides it, so repeated requests toggle. A new slot only records its index;
            // UpdateUI fills the text and shows the panel on its next run.
            if (slotIndex < 0 || slotIndex >= 8)
            {
                detailSlot = -1;
                if (detailPanel != null) detailPanel.gameObject.SetActive(false);
                return;
            }
            if (detailSlot == slotIndex)
            {
                detailSlot = -1;
                if (detailPanel != null) detailPanel.gameObject.SetActive(false);
                return;
            }
            detailSlot = slotIndex;
        }

        /// <summary>
        /// 右键配方栏 → 打开原版装配机信息窗口。
        /// 临时把实体的 assemblerId 换成该槽位的 pool id，打开原版窗口后还原；
        /// 原版窗口挪到上方（不挡枢纽格子），原版窗关闭后在 UpdateUI 里还原位置。
        /// 原版窗口不可用或出错时降级为详情信息窗口。
        /// </summary>
        private void OnSlotRightClick(int slotIndex)
        {
            try
            {
                // Needs a bound hub, factory and entity. The pool id must be in range and the pool
                // entry's own id must equal it, so an entry whose id does not match is refused
                // with a tip.
                if (hub == null || factory == null || entityId <= 0) return;
                var fs = factory.factorySystem;
                int poolId = hub.GetSlotPoolId(slotIndex);
                if (fs == null || poolId <= 0 || poolId >= fs.assemblerPool.Length || fs.assemblerPool[poolId].id != poolId)
                {
                    UIRealtimeTip.Popup("该槽位组件尚未就绪");
                    return;
                }

                // Without the vanilla window the detail panel is shown instead, through the same
                // ToggleDetail toggle.
                var ug = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (ug == null || ug.assemblerWindow == null)
                {
                    ToggleDetail(slotIndex);   // 降级
                    return;
                }
                var aw = ug.assemblerWindow;

                // 临时换 entityPool[entityId].assemblerId → 让原版 UI 读槽位的 pool
                int savedId = factory.entityPool[entityId].assemblerId;
                try
                {
                    factory.entityPool[entityId].assemblerId = poolId;
                    aw.assemblerId = poolId;
                    if (!aw.active) ug.OpenAssemblerWindow();

                    // 把原版窗口暂时挪到上方（不挡枢纽窗口的格子）
                    if (aw.windowTrans != null)
                    {
                        // The original position is saved only once, so every right click places
                        // the window at the original plus 140 instead of climbing further each
                        // time.
                        if (!vanillaWinPosSaved)
                        {
                            vanillaWinOriginalPos = aw.windowTrans.anchoredPosition;
                            vanillaWinPosSaved = true;
                        }
                        aw.windowTrans.anchoredPosition = vanillaWinOriginalPos + new Vector2(0f, VanillaWinYOffset);
                    }
                    vanillaSlot = slotIndex;
                    Plugin.Log.LogInfo($"UI 右键：槽位 {slotIndex} → 原版制造台窗口（assemblerPool id={poolId}，active={aw.active}）");
                }
                finally
                {
                    factory.entityPool[entityId].assemblerId = savedId;
                }

                // 关掉已开的详情窗
                if (detailSlot >= 0) ToggleDetail(-1);
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and falls back to the detail panel for that
                // slot.
                Plugin.Log.LogWarning("右键打开原版制造台窗口失败：" + ex.Message);
                ToggleDetail(slotIndex);   // 失败就降级
            }
        }

        // 调试：播报槽位颜色/图片状态
        private System.Text.StringBuilder dbgSb;
        private float dbgNext;
        /// <summary>
        /// Runs only when DebugEnabled is set, at most every 2 s, reusing one builder. An alpha of
        /// -1 in the output marks a missing image.
        /// </summary>
        private void DebugDumpSlots()
        {
            if (!DebugEnabled) return;
            float now = Time.realtimeSinceStartup;
            if (now < dbgNext) return;
            dbgNext = now + 2.0f;
            if (dbgSb == null) dbgSb = new System.Text.StringBuilder(256);
            var sb = dbgSb;
            sb.Length = 0;
            sb.Append("槽位状态：");
            for (int i = 0; i < 8; i++)
            {
                int r = hub != null ? hub.GetSlotRecipe(i) : 0;
                float fa = slotFrames[i] != null ? slotFrames[i].color.a : -1f;
                float ia = slotIcons[i] != null ? slotIcons[i].color.a : -1f;
                bool hasImg = slotIcons[i] != null && slotIcons[i].sprite != null;
                sb.Append($"[{i}]配方={r} 框a={fa:0.00} 图a={ia:0.00} 有图={hasImg}  ");
            }
            sb.Append("选中=").Append(selectedSlot);
            sb.Append(" | fsTick=").Append(Patches.fsTickCount);
            Plugin.Log.LogInfo(sb.ToString());
        }

        // ---------------- UI 刷新（每帧）----------------

        private void UpdateUI()
        {
            // The binding is checked before anything is drawn. A null hub or factory, or a local
            // planet whose factory is no longer the bound one, closes the window instead.
            if (hub == null || factory == null) { Close(); return; }

            bool stale = GameMain.localPlanet == null ||
                         GameMain.localPlanet.factory != factory;
            if (stale) { Close(); return; }

            // Runs after the binding checks, so the debug dump never reads from a stale hub.
            DebugDumpSlots();

            // 原版装配机窗口被关掉后还原它的位置
            if (vanillaWinPosSaved)
            {
                // The saved position is restored once the vanilla window is inactive or no longer
                // has an assembler.
                var u = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                var aw = u != null ? u.assemblerWindow : null;
                if (aw == null || !aw.active || aw.assemblerId == 0)
                    RestoreVanillaWindowPos();
            }

            // 供电需求 + 满载率（消耗者 consumerPool）
            int powerId = factory.entityPool[entityId].powerConId;
            // The power read-out uses the entity's consumer entry only when the id is inside the
            // consumer pool. The satisfaction ratio is read only for a network id above 0,
            // otherwise it is 0.
            var pFactory = factory.powerSystem;
            if (powerId > 0 && powerId < pFactory.consumerPool.Length)
            {
                var pcon = pFactory.consumerPool[powerId];
                var net = pFactory.netPool[pcon.networkId];
                double ratio = net != null && pcon.networkId > 0 ? net.consumerRatio : 0.0;
                // requiredEnergy is multiplied by 60 for display. For example, 360000 gives 21.6
                // MW, the same as the fixed 2.16e7 maximum; at a 0.5 ratio the text reads "10.80
                // MW / 21.60 MW  (50%)".
                float requiredW = pcon.requiredEnergy * 60f;
                powerText.text = $"{FormatWatt(requiredW * ratio)} / {FormatWatt(2.16e7)}  ({ratio * 100.0:0}%)";
            }
            else powerText.text = "--";

            // ---- 8 个配方槽状态 ----
            int running = 0;
            // running counts the slots that have a recipe, for the status line.
            for (int i = 0; i < 8; i++)
            {
                // A slot that TryGetSlot cannot return is drawn as empty, with recipe 0 and a
                // cycle count of 0.
                bool hasSlot = hub.TryGetSlot(i, out var asm);
                int recipeId = hasSlot ? asm.recipeId : 0;

                RecipeProto r = recipeId != 0 ? LDB.recipes.Select(recipeId) : null;
                if (recipeId != 0)
                    running++;

                if (recipeId == 0)
                {
                    slotIcons[i].sprite = null;
                    slotIcons[i].color = new Color(1f, 1f, 1f, 0f);
                    slotProgress[i].fillAmount = 0f;
                    slotLabels[i].text = $"槽{i + 1}（空）";
                    slotFrames[i].color = new Color(0.10f, 0.22f, 0.20f, 0.95f);
                }
                else
                {
                    slotIcons[i].sprite = r != null ? r.iconSprite : null;
                    slotIcons[i].color = Color.white;
                    // A missing timeSpend counts as 1, and the fill is clamped to 0..1. For
                    // example, time 30 of 60 fills half the bar.
                    int total = asm.recipeExecuteData != null ? asm.recipeExecuteData.timeSpend : 1;
                    slotProgress[i].fillAmount = total > 0 ? Mathf.Clamp01(asm.time / (float)total) : 0f;
                    slotLabels[i].text = $"槽{i + 1} " + Truncate(r != null ? r.name : recipeId.ToString(), 5);
                    // The frame is dark teal while the slot is replicating and brown while it is
                    // idle.
                    Color frameCol = asm.replicating ?
                        new Color(HubConst.TintTeal.r * 0.55f, HubConst.TintTeal.g * 0.55f, HubConst.TintTeal.b * 0.55f, 0.95f) :
                        new Color(0.20f, 0.16f, 0.08f, 0.95f);   // 空闲
                    slotFrames[i].color = frameCol;
                }

                // 生产速度（个/min）：每 2s 采样一次"cycleCount 差值"→ 换算到每分钟
                int cyc = hasSlot ? asm.cycleCount : 0;
                // Three cases. A changed recipe restarts timing at 0/min. A stamp of 0 takes its
                // first sample. Otherwise, after at least 2 s, the rate is the cycle difference
                // scaled to a minute: going from 10 to 14 cycles over 2.4 s gives 4 × 60 / 2.4 =
                // 100/min.
                float now = Time.realtimeSinceStartup;
                if (recipeId != rateLastRecipe[i])
                {
                    // 换了配方 → 重新计速
                    rateLastRecipe[i] = recipeId;
                    rateStamp[i] = now;
                    rateCycle[i] = cyc;
                    ratePerMin[i] = 0f;
                }
                else if (rateStamp[i] <= 0f)
                {
                    rateStamp[i] = now;
                    rateCycle[i] = cyc;
                }
                else if (now - rateStamp[i] >= 2f)
                {
                    ratePerMin[i] = (cyc - rateCycle[i]) * 60f / (now - rateStamp[i]);
                    rateStamp[i] = now;
                    rateCycle[i] = cyc;
                }
                // The rate is appended to the label written above, so empty slots show no rate.
                if (recipeId != 0 && slotLabels[i] != null)
                    slotLabels[i].text += $" {ratePerMin[i]:0.0}/min";

                // UI 选中高亮
                if (slotSelect[i] != null) slotSelect[i].gameObject.SetActive(i == selectedSlot);
            }

            // 原料行
            int nUnique;
            // The hub fills up to 8 required input ids into matItems and returns how many it
            // wrote; an exception counts as 0, which empties the row.
            try { nUnique = hub.FillRequiredInputs(matItems, 8); }
            catch { nUnique = 0; }
            // The total number of input types, which can exceed the 8 cells; the difference is
            // reported in the hint.
            int allNeed = hub.AllInputTypeCount;
            for (int i = 0; i < 8; i++)
            {
                // A cell whose widgets are missing is skipped, and its matItems entry is left
                // unchanged.
                if (matFrames[i] == null || matIcons[i] == null || matCounts[i] == null) continue;
                // Cells at or past the filled count are cleared, in matItems too, because it keeps
                // stale ids from earlier frames that a click would read.
                int itemId = matItems[i] = i < nUnique ? matItems[i] : 0;
                // True for 0.35 s after a collect click; the green flash colour then overrides the
                // frame tint.
                bool flash = Time.realtimeSinceStartup < matFlashUntil;
                if (itemId <= 0)
                {
                    matIcons[i].sprite = null;
                    matIcons[i].color = new Color(1f, 1f, 1f, 0f);
                    matCounts[i].text = "";
                    if (matTags[i] != null) matTags[i].text = "";
                    matFrames[i].color = new Color(0.10f, 0.20f, 0.19f, 0.90f);
                }
                else
                {
                    var proto = LDB.items.Select(itemId);
                    matIcons[i].sprite = proto != null ? proto.iconSprite : null;
                    matIcons[i].color = Color.white;
                    matCounts[i].text = "×" + hub.GetHubStock(itemId).ToString();
                    // Items the hub advertises are tagged "外" in green with a teal frame; all
                    // others are tagged "内" in amber with a brown frame.
                    bool advertised = hub.IsAdvertisedItem(itemId);
                    if (matTags[i] != null)
                    {
                        matTags[i].text = advertised ? "外" : "内";
                        matTags[i].color = advertised
                            ? new Color(0.45f, 0.95f, 0.75f)
                            : new Color(0.95f, 0.78f, 0.38f);
                    }
                    matFrames[i].color = flash ? new Color(0.32f, 0.55f, 0.3f, 0.95f)
                        : (advertised ? new Color(0.10f, 0.28f, 0.24f, 0.95f) : new Color(0.26f, 0.20f, 0.10f, 0.95f));
                }
            }

            // Types beyond the displayed cells. For example, 10 needed with 8 shown leaves 2
            // reported as not shown.
            int extraTypes = Mathf.Max(0, allNeed - nUnique);
            if (inputHintText != null)
            {
                int externalTypeCount = 0;
                int unadvertisedCount = 0;
                try
                {
                    // If either call throws, the unadvertised count drops to 0 and the neutral
                    // hint is shown instead.
                    externalTypeCount = hub.ExternalInputTypeCount;
                    unadvertisedCount = hub.GetUnadvertisedExternalInputs(uiTempUnadvertised, uiTempUnadvertised.Length);
                }
                catch { unadvertisedCount = 0; }
                // Unadvertised external inputs produce an orange warning that names each one.
                // Otherwise, any required input produces a neutral summary. With no inputs at all,
                // the hint is empty.
                if (unadvertisedCount > 0)
                {
                    var sb = new System.Text.StringBuilder(220);
                    sb.AppendFormat("外部输入共需 {0} 种，接口最多 6 种；未挤进申报名额：", externalTypeCount);
                    for (int i = 0; i < unadvertisedCount; i++)
                    {
                        if (i > 0) sb.Append(',');
                        int itemId = uiTempUnadvertised[i];
                        var proto = LDB.items.Select(itemId);
                        sb.Append(proto != null ? proto.name : itemId.ToString());
                    }
                    if (extraTypes > 0) sb.AppendFormat("（另有 {0} 种未显示）", extraTypes);
                    inputHintText.text = sb.ToString();
                    inputHintText.color = new Color(1f, 0.58f, 0.32f, 1f);
                }
                else if (allNeed > 0)
                {
                    string txt = $"本台配方共需 {allNeed} 种输入（外部 {externalTypeCount} 种，接口上限 6）";
                    if (extraTypes > 0) txt += $"；另有 {extraTypes} 种未显示";
                    inputHintText.text = txt;
                    inputHintText.color = new Color(0.62f, 0.75f, 0.72f, 1f);
                }
                else inputHintText.text = "";
            }

            // 产物行
            int nProd;
            // The hub fills product ids and counts into the two arrays and returns how many it
            // wrote; an exception counts as 0.
            try { nProd = hub.CollectProducts(prodItems, prodCountVals, 8); }
            catch { nProd = 0; }
            bool flashProd = Time.realtimeSinceStartup < matFlashUntil;
            for (int i = 0; i < 8; i++)
            {
                // A cell whose widgets are missing is skipped, and its prodItems entry is left
                // unchanged.
                if (prodFrames[i] == null || prodIcons[i] == null || prodCounts[i] == null) continue;
                // Cleared past the count too, so a click on an empty cell takes nothing.
                int itemId = prodItems[i] = i < nProd ? prodItems[i] : 0;
                if (itemId <= 0)
                {
                    prodIcons[i].sprite = null;
                    prodIcons[i].color = new Color(1f, 1f, 1f, 0f);
                    prodCounts[i].text = "";
                    prodFrames[i].color = new Color(0.10f, 0.20f, 0.19f, 0.90f);
                }
                else
                {
                    var proto = LDB.items.Select(itemId);
                    prodIcons[i].sprite = proto != null ? proto.iconSprite : null;
                    prodIcons[i].color = Color.white;
                    prodCounts[i].text = "×" + prodCountVals[i].ToString();
                    prodFrames[i].color = flashProd ? new Color(0.32f, 0.55f, 0.30f, 0.95f)
                        : new Color(0.14f, 0.28f, 0.22f, 0.95f);
                }
            }

            // 详情信息窗口
            if (detailPanel != null)
            {
                // The panel hides when no slot is chosen. Otherwise it is rebuilt every frame from
                // the live slot, so progress and served counts keep updating while it is open.
                if (detailSlot < 0)
                    detailPanel.gameObject.SetActive(false);
                else if (detailText != null)
                {
                    // A slot that is missing or has no recipe shows a fixed message but keeps the
                    // panel open.
                    if (hub.TryGetSlot(detailSlot, out var asm) && asm.recipeId != 0)
                    {
                        var recipe = LDB.recipes.Select(asm.recipeId);
                        string recipeName = recipe != null ? recipe.name : asm.recipeId.ToString();
                        int timeSpend = asm.recipeExecuteData != null ? asm.recipeExecuteData.timeSpend : 1;
                        float prog = timeSpend > 0 ? Mathf.Clamp01(asm.time / (float)timeSpend) * 100f : 0f;
                        var sb = new System.Text.StringBuilder(512);
                        sb.AppendFormat("槽位 {0}：{1}\n运行：{2}    进度：{3:0.0}%\n本槽产量：{4:0.0} 个/min\n",
                            detailSlot + 1, recipeName,
                            asm.replicating ? "生产中" : "空闲", prog, ratePerMin[detailSlot]);
                        if (asm.recipeExecuteData != null && asm.served != null && asm.recipeExecuteData.requires != null)
                        {
                            sb.Append("输入：\n");
                            // Input rows are limited to the shorter of the requires and served
                            // arrays, so neither array is indexed past its end.
                            int reqLen = Mathf.Min(asm.recipeExecuteData.requires.Length, asm.served.Length);
                            for (int j = 0; j < reqLen; j++)
                            {
                                // Needed counts default to 1 when requireCounts is missing or
                                // shorter than requires.
                                int need = 1;
                                if (asm.recipeExecuteData.requireCounts != null && j < asm.recipeExecuteData.requireCounts.Length)
                                    need = asm.recipeExecuteData.requireCounts[j];
                                int itemId = asm.recipeExecuteData.requires[j];
                                var proto = LDB.items.Select(itemId);
                                sb.AppendFormat("  {0}  {1}/{2}\n",
                                    proto != null ? proto.name : itemId.ToString(),
                                    asm.served[j], need);
                            }
                        }
                        if (asm.recipeExecuteData != null && asm.produced != null && asm.recipeExecuteData.products != null)
                        {
                            sb.Append("产物：\n");
                            // The same shorter-length rule applies to products and produced, and
                            // the batch count defaults to 1.
                            int prodLen = Mathf.Min(asm.recipeExecuteData.products.Length, asm.produced.Length);
                            for (int j = 0; j < prodLen; j++)
                            {
                                int needCount = 1;
                                if (asm.recipeExecuteData.productCounts != null && j < asm.recipeExecuteData.productCounts.Length)
                                    needCount = asm.recipeExecuteData.productCounts[j];
                                int itemId = asm.recipeExecuteData.products[j];
                                var proto = LDB.items.Select(itemId);
                                sb.AppendFormat("  {0}\n    ×{1}/批（槽内 {2}）\n",
                                    proto != null ? proto.name : itemId.ToString(),
                                    needCount, asm.produced[j]);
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

            // 状态行
            stateText.text = $"占用槽位{running}/{8}\u3000每槽位速度为1x\n左键单击槽位选择配方，右键单击槽位可显示原版制造台UI\n原料最多可从外部输入6种，本建筑产物不占用原料输入位置\n左键单击原料或产物槽位可将其收入背包";

            // Escape is checked after the redraw, so this frame's drawing finishes before the
            // window hides.
            if (Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        /// <summary>
        /// Null or empty input gives "". Longer strings are cut to max characters plus an ellipsis,
        /// so "abcdefg" with 5 gives "abcde…".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>
        /// Picks the unit by threshold: 2.16e7 gives "21.60 MW", 1500 gives "1.5 kW", and 999 gives
        /// "999 W".
        /// </summary>
        private static string FormatWatt(double watt)
        {
            if (watt >= 1e6) return (watt / 1e6).ToString("0.00") + " MW";
            if (watt >= 1e3) return (watt / 1e3).ToString("0.0") + " kW";
            return watt.ToString("0") + " W";
        }
    }
}
