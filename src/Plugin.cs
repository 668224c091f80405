/*
 * Turns a copy of an existing assembler model into a new hub building and blocks the vanilla
 * storage window from editing that building's storage settings. `Awake` registers the item,
 * recipe, tech and model inside a CommonAPI load scope, applies all Harmony patches and installs
 * helper hooks. Work that needs the finished proto tables runs once in `OnLoadingFinished`: it
 * writes energy and storage fields, sets the stat list, aligns the recipe type, tints the model
 * and sets the icon. `Update` runs the recipe-type alignment again once game history exists and
 * again once the player exists. The storage-window patches skip vanilla handlers only for hub
 * storages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;

namespace DSPMolecularHub
{
    // ---------------------------------------------------------------
    // 仓库窗口兜底（过滤器按钮 / 容量滑块 / 整理）。
    //
    // 枢纽在仓库模式下被做成游戏里的仓库，但它的底板是 Mk.IV 制造台。
    // 玩家点仓库上那几个按钮时，原版 UIStorageWindow 会改动它的设置，
    // 破坏分配表，所以枢纽仓库的这些操作一律拦截，非枢纽仓库直通。
    // ---------------------------------------------------------------
    [HarmonyPatch]
    internal static class StorageWindowGuardPatch
    {
        /// <summary>
        /// Shared by every patch in this class, so at most 20 blocked or failed events are logged
        /// in total; the counter keeps rising after that without logging.
        /// </summary>
        private static int blockedLogs;

        /// <summary>
        /// Looks up the factory from the main player first and falls back to the local planet.
        /// Returns false for a null window, a storage ID of zero or less, no factory, or an ID that
        /// `HubRegistry` does not map to a hub.
        /// </summary>
        private static bool IsHubStorage(UIStorageWindow window)
        {
            if (window == null || window.storageId <= 0) return false;
            var factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory
                          : GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            if (factory == null) return false;
            return HubRegistry.FindByStorageId(factory, window.storageId) != null;
        }

        /// <summary>
        /// Returns the value each prefix hands to Harmony: true runs the vanilla handler and false
        /// skips it. Non-hub storages always pass, and so does every storage while `HotTune.Debug`
        /// is on. If the lookup throws, the action is let through, so a lookup error never blocks
        /// an ordinary storage.
        /// </summary>
        private static bool Allow(UIStorageWindow window, string what)
        {
            try
            {
                if (!IsHubStorage(window) || HotTune.Debug) return true;
                // This is a post-increment, so events 1 through 20 are logged and the 21st and
                // later are silent.
                if (blockedLogs++ < 20)
                    Plugin.Log.LogDebug("[ui] 已拦截枢纽仓库的「" + what + "」操作（避免破坏分配表；debug=1 可临时放行）");
                return false;
            }
            catch (Exception e)
            {
                // This shares the same cap as the blocked-action log, so repeated lookup errors
                // can use up the whole budget of 20 messages.
                if (blockedLogs++ < 20) Plugin.Log.LogWarning("[ui] 拦截仓库操作失败：" + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Each of the four filter buttons gets its own prefix with the same label. Returning false
        /// from `Allow` keeps the hub storage's filter unchanged.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton0Click")]
        [HarmonyPrefix]
        public static bool OnFilterButton0Click_Prefix(UIStorageWindow __instance, int obj) { return Allow(__instance, "筛选器"); }

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton1Click")]
        [HarmonyPrefix]
        public static bool OnFilterButton1Click_Prefix(UIStorageWindow __instance, int obj) { return Allow(__instance, "筛选器"); }

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton2Click")]
        [HarmonyPrefix]
        public static bool OnFilterButton2Click_Prefix(UIStorageWindow __instance, int obj) { return Allow(__instance, "筛选器"); }

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton3Click")]
        [HarmonyPrefix]
        public static bool OnFilterButton3Click_Prefix(UIStorageWindow __instance, int obj) { return Allow(__instance, "筛选器"); }

        /// <summary>
        /// The slider value is not used. Blocking the handler leaves the hub storage's capacity
        /// exactly as it was.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "OnBansSliderValueChange")]
        [HarmonyPrefix]
        public static bool OnBansSliderValueChange_Prefix(UIStorageWindow __instance, float value) { return Allow(__instance, "容量滑块"); }

        /// <summary>
        /// Sorting is blocked too, because it rearranges the hub storage's contents.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "OnSortClick")]
        [HarmonyPrefix]
        public static bool OnSortClick_Prefix(UIStorageWindow __instance) { return Allow(__instance, "整理"); }

        // 「换仓」瞬间：切到枢纽仓库后立刻恢复 Filtered。
        [HarmonyPatch(typeof(UIStorageWindow), "OnStorageIdChange")]
        [HarmonyPostfix]
        public static void OnStorageIdChange_Postfix(UIStorageWindow __instance)
        {
            // This is a postfix, so it runs after the vanilla handler has finished and can undo
            // any type change that handler made.
            try
            {
                if (!IsHubStorage(__instance)) return;
                var factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory
                              : GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
                // Every level from the factory down to the pool is null-checked because the window
                // can switch while the planet's data is not loaded.
                if (factory == null || factory.factoryStorage == null || factory.factoryStorage.storagePool == null) return;
                int id = __instance.storageId;
                // The bounds check keeps a stale or out-of-range ID from indexing past the pool.
                // The write happens only when the type differs, so the warning marks a real reset.
                if (id > 0 && id < factory.factoryStorage.storagePool.Length
                    && factory.factoryStorage.storagePool[id] != null
                    && factory.factoryStorage.storagePool[id].type != EStorageType.Filtered)
                {
                    factory.factoryStorage.storagePool[id].type = EStorageType.Filtered;
                    Plugin.Log.LogWarning("[ui] 枢纽仓库 storageId=" + id + " 的 type 被原版改回，已恢复 Filtered");
                }
            }
            catch (Exception e)
            {
                // Failures here use the same 20-message cap as `Allow`.
                if (blockedLogs++ < 20) Plugin.Log.LogWarning("[ui] 恢复仓库 type 失败：" + e.Message);
            }
        }
    }

    /// <summary>
    /// Both CommonAPI and LDBTool are hard dependencies, so BepInEx will not load this plugin
    /// without them.
    /// </summary>
    [BepInPlugin("org.telremex.dsp.molecularhub", "Molecular Assembly Hub", "0.2.2")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("ProtoRegistry", "LocalizationModule")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This logger is shared across the plugin. `Awake` attaches it to the BepInEx logger
        /// before anything else logs.
        /// </summary>
        internal static HubLog Log = new HubLog();
        /// <summary>
        /// This flag ensures `OnLoadingFinished` does its work only once, even if the event fires
        /// again.
        /// </summary>
        private static bool modelReady;
        /// <summary>
        /// Set by `RegisterContent`. It stays null when model registration fails, and then
        /// `Update`, `ApplyDescFields` and `AttachComponentDesc` all skip their work.
        /// </summary>
        private static ItemProto hubItem;
        /// <summary>
        /// Limits `ProbeStackPrefabs` to one run per process, although `WriteEnergy` may call it
        /// for both the model and the item.
        /// </summary>
        private static bool stackProbed;

        private bool recipeTierRechecked;   // 游戏会话内至少跑过一次对齐
        private bool recipeTierAlignedInGame; // 进游戏后已强制对齐过一次
        /// <summary>
        /// Built up across every `TintClone` call and only reported in the `FinalizeHubModel` log
        /// line.
        /// </summary>
        private string _lastTintedFields = "";

        public static string PluginDir
        {
            get
            {
                // Falls back to "." if the assembly location cannot be read.
                try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
                catch { return "."; }
            }
        }

        private void Awake()
        {
            // `HubLog.Raw` must be set first so that every later log call goes through the BepInEx
            // logger.
            HubLog.Raw = Logger;
            Log.LogMessage($"{"Molecular Assembly Hub"} {"0.2.2"} loading...");
            {
                string dllPath = Assembly.GetExecutingAssembly().Location;
                string buildTime = "unknown";
                // Best-effort only: if the file time cannot be read, the log shows "unknown".
                try { buildTime = File.GetLastWriteTime(dllPath).ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
                Log.LogMessage($"构建指纹 build={"v0.2.2-feedpersist"} | 文件时间={buildTime} | 路径={dllPath} | ID：物品 {HubConst.ItemId} / 模型 {HubConst.ModelId} / 配方 {HubConst.RecipeId} / 科技 {HubConst.TechId}");
            }

            // All three registrations happen while the `ProtoRegistry` mod-load scope is open. The
            // scope closes when the `using` block disposes it, before patching starts.
            using (ProtoRegistry.StartModLoad("org.telremex.dsp.molecularhub"))
            {
                LogPluginDir();
                RegisterLocalization();
                RegisterContent();
            }

            var harmony = new Harmony("org.telremex.dsp.molecularhub");
            harmony.PatchAll(typeof(Plugin).Assembly);
            try
            {
                // Counts patched methods only for the debug log. A failure here is logged as a
                // warning and loading continues.
                int n = 0; foreach (var _ in harmony.GetPatchedMethods()) n++;
                Log.LogDebug($"[DRIVE] Harmony 补丁已应用 {n} 个方法。");
            }
            catch (Exception e)
            {
                Log.LogWarning("[DRIVE] 统计 Harmony 补丁数失败：" + e.Message);
            }

            HubCopyPaste.Install();
            HubText.Install();
            InserterBuildTipPatch.Install();
            // `Canvas.willRenderCanvases` is a Unity event raised every frame before canvases
            // render, so this callback runs each frame.
            Canvas.willRenderCanvases += Patches.ForceHubSignStableRender;
            CompatProbe.Install();

            // The steps that read `prefabDesc` wait for this event, because the proto tables are
            // not fully loaded when `Awake` runs.
            ProtoRegistry.onLoadingFinished += OnLoadingFinished;

            IcarusInject.Install();

            Log.LogDebug($"{"Molecular Assembly Hub"} {"0.2.2"} loaded.");
        }

        private void Update()
        {
            // These three calls run every frame, before the one-shot alignment checks below.
            HotTune.Poll();
            Patches.ForceHubSignStable();
            CompatProbe.SelfTest();
            // 游戏真正跑起来后再对齐一次配方等级。
            if (hubItem != null && !recipeTierRechecked && GameMain.history != null)
            {
                // The flag is set before the call, so a throwing alignment is logged once and
                // never retried.
                recipeTierRechecked = true;
                try { AlignRecipeTypeWithBlackMachine(); }
                catch (Exception e) { Log.LogWarning("运行时对齐配方等级失败（不影响生产）：" + e.Message); }
            }
            // 进游戏后强制再对齐一次。
            if (hubItem != null && !recipeTierAlignedInGame && GameMain.mainPlayer != null)
            {
                // This second one-shot check waits until the main player exists, which can be
                // later than game history. Alignment can therefore run a third time after
                // `OnLoadingFinished`.
                recipeTierAlignedInGame = true;
                try { AlignRecipeTypeWithBlackMachine(); }
                catch (Exception e) { Log.LogWarning("进游戏后对齐配方等级失败（不影响生产）：" + e.Message); }
            }
        }

        private void LogPluginDir()
        {
            // This only logs the directory; no resources are loaded here.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log.LogDebug("插件目录：" + dir);
        }

        private void RegisterLocalization()
        {
            HubText.Register();
        }

        private void RegisterContent()
        {
            // Returning here leaves `hubItem` null. That stops every later step from
            // half-configuring a building that has no model.
            var model = RegisterHubModel();
            if (model == null)
            {
                Log.LogError("枢纽模型注册失败，已中止内容注册（避免注册出半残建筑把存档打崩）。");
                return;
            }

            // The item is requested as ID 6007 with a stack size of 50. Its icon description is
            // built from the two hub tint colours.
            ItemProto item = hubItem = ProtoRegistry.RegisterItem(HubConst.ItemId, "molecularHubName", "molecularHubDesc",
                "Icons/ItemRecipe/assembler-4", ProtoRegistry.GetGridIndex(2, 14, 1), 50, EItemType.Production,
                ProtoRegistry.GetDefaultIconDesc(HubConst.TintTeal, HubConst.TintGold));
            // Stores the ID that `RegisterItem` actually returned; the log further down prints it
            // next to the requested 6007 so any difference shows.
            HubConst.RuntimeItemId = item.ID;
            ProtoRegistry.AddModelToItemProto(model, item, new int[] { 1 }, HubConst.BuildIndex);

            // Three inputs in amounts 8, 16 and 20 produce one hub item. The recipe's grid slot
            // and name are taken from the item.
            var recipe = ProtoRegistry.RegisterRecipe(HubConst.RecipeId, ERecipeType.Assemble, 240,
                new int[] { HubConst.BlueAssemblerId, HubConst.QuantumChipId, HubConst.WhiteClawId }, new int[] { 8, 16, 20 },
                new int[] { item.ID }, new int[] { 1 },
                "molecularHubRecipeDesc", 0, item.GridIndex, "molecularHubName", "");
            // Like the item, this records the ID that was actually assigned.
            HubConst.RuntimeRecipeId = recipe.ID;

            // Prerequisite 1705; cost is item 6006 ×2000; the tech unlocks only the hub recipe.
            var tech = ProtoRegistry.RegisterTech(HubConst.TechId, "molecularHubName", "molecularHubTechDesc", "molecularHubTechConclusion",
                "Icons/ItemRecipe/assembler-4", new int[] { HubConst.TechPreTechId }, new int[] { HubConst.UniverseMatrixId }, new int[] { HubConst.MatrixItemPoints }, HubConst.HashNeeded,
                new int[] { recipe.ID }, HubConst.TechPosition);
            // Sets the prerequisites explicitly and clears the implicit list, so 1705 is the only
            // tech required whatever `RegisterTech` stored.
            tech.PreTechs = new int[] { HubConst.TechPreTechId };
            tech.PreTechsImplicit = new int[0];

            Log.LogDebug($"已注册：请求 ID 物品 {HubConst.ItemId} / 配方 {HubConst.RecipeId}；运行期真实 ID 物品 {item.ID} / 配方 {recipe.ID}；模型 {HubConst.ModelId}；科技 {HubConst.TechId}");
            Log.LogDebug($"ID 自检：物品 {item.ID} / 模型 {HubConst.ModelId}（原版模型数 {LDB.models.dataArray.Length}，安全上界 {LDB.models.dataArray.Length + 64}）/ 配方 {recipe.ID} / 科技 {HubConst.TechId}");
        }

        private ModelProto RegisterHubModel()
        {
            // Model 456 supplies both the prefab path and the stats copied below; without it, no
            // hub model is made.
            var baseModel = LDB.models.Select(HubConst.VanillaMk4ModelId);
            if (baseModel == null)
            {
                Log.LogError("找不到制造台 Mk.IV 的模型（model " + HubConst.VanillaMk4ModelId + "）！");
                return null;
            }
            if (!CheckModelIdFits()) return null;

            // `RegisterModel` receives only the prefab path, so HP, object type, renderer type,
            // symmetry and order are copied from the base model afterwards.
            var model = ProtoRegistry.RegisterModel(HubConst.ModelId, baseModel.PrefabPath, null, 0);
            if (model != null)
            {
                model.HpMax = baseModel.HpMax;
                model.HpUpgrade = baseModel.HpUpgrade;
                model.HpRecover = baseModel.HpRecover;
                model.ObjectType = baseModel.ObjectType;
                model.RendererType = baseModel.RendererType;
                model.RotSymmetry = baseModel.RotSymmetry;
                model.Order = baseModel.Order;
            }
            return model;
        }

        private bool CheckModelIdFits()
        {
            // Example: with 600 vanilla models the limit is 664, so 666 fails and registration
            // stops; with 650 models the limit is 714 and 666 passes.
            int limit = LDB.models.dataArray.Length + 64;
            if (HubConst.ModelId < limit) return true;
            Log.LogError(string.Format("模型 ID {0} 超出原版安全上界 {1}（= 原版模型数 {2} + 64）。继续注册会让进入存档时抛 IndexOutOfRangeException，已放弃注册模型。请把 HubConst.ModelId 改成一个小于 {1} 的空闲值（例如原版最大模型 ID + 1）。",
                HubConst.ModelId, limit, LDB.models.dataArray.Length));
            return false;
        }

        private void OnLoadingFinished()
        {
            // The flag is set before any step runs, so a step that throws is never retried.
            if (modelReady) return;
            modelReady = true;

            // Energy, speed and storage fields come first. The tint step below reads the same
            // model `prefabDesc`, and each step has its own try so one failure does not skip the
            // rest.
            try { AttachComponentDesc(hubItem); }
            catch (Exception e) { Log.LogError("挂载枢纽自定义组件失败：" + e?.ToString()); }

            try { ApplyDescFields(); }
            catch (Exception e) { Log.LogWarning("设置物品属性表失败（不影响功能）：" + e.Message); }

            try { AlignRecipeTypeWithBlackMachine(); }
            catch (Exception e) { Log.LogWarning("对齐黑台配方等级失败（不影响生产）：" + e.Message); }

            try { FinalizeHubModel(); }
            catch (Exception e) { Log.LogError("枢纽模型染色失败：" + e?.ToString()); }

            try { HubIcon.Apply(hubItem); }
            catch (Exception e) { Log.LogWarning("生成青金色图标失败（不影响功能）：" + e.Message); }
        }

        private void ApplyDescFields()
        {
            if (hubItem == null) return;
            // Replaces the whole stat list with these four fields in this order.
            hubItem.DescFields = new int[] { 23, 22, 11, 12 };
            Log.LogDebug("已设置枢纽属性表：耐久度 / 制造速度 / 工作功率 / 待机功率（DescFields=[23,22,11,12]）。");
        }

        private void AlignRecipeTypeWithBlackMachine()
        {
            // Assemble is used only if neither item 2318 nor model 456 has a `prefabDesc`.
            ERecipeType recipeType = ERecipeType.Assemble;
            var blackItem = LDB.items.Select(HubConst.VanillaMk4ItemId);
            if (blackItem != null && blackItem.prefabDesc != null)
            {
                recipeType = blackItem.prefabDesc.assemblerRecipeType;
            }
            else
            {
                var blackModel = LDB.models.Select(HubConst.VanillaMk4ModelId);
                if (blackModel != null && blackModel.prefabDesc != null)
                    recipeType = blackModel.prefabDesc.assemblerRecipeType;
            }
            // Stored in `HubConst` so other code can read the chosen type. The hub item and hub
            // model are written separately, and `written` counts how many had a `prefabDesc`.
            HubConst.HubRecipeType = recipeType;

            int written = 0;
            if (hubItem != null && hubItem.prefabDesc != null)
            {
                hubItem.prefabDesc.assemblerRecipeType = recipeType;
                written++;
            }
            // Runs up to three times in a session. Each run reads the source again and overwrites
            // the hub values, so the hub ends up with whatever the source holds at the last call.
            var hubModel = LDB.models.Select(HubConst.ModelId);
            if (hubModel != null && hubModel.prefabDesc != null)
            {
                hubModel.prefabDesc.assemblerRecipeType = recipeType;
                written++;
            }
            Log.LogDebug($"配方等级对齐黑台：Mk.IV(物品{HubConst.VanillaMk4ItemId}/模型{HubConst.VanillaMk4ModelId}) 运行期 assemblerRecipeType={(int)recipeType}({recipeType})，已写入枢纽 PrefabDesc {written} 处；生产速度仍为 slotSpeed={HubConst.SlotSpeedInt}（1×，drive={(HotTune.VanillaDrive ? "vanilla" : "mod")}，未改动）");

            try
            {
                // Diagnostic only: logs each listed item's recipe type, or "null" when it is
                // missing. Any error in this block is swallowed.
                int[] ids = { 2318, 2305, 2315, 2317, 2319, 6215 };
                string line = "";
                for (int i = 0; i < ids.Length; i++)
                {
                    var proto = LDB.items.Select(ids[i]);
                    string value = proto == null || proto.prefabDesc == null
                        ? "null"
                        : ((int)proto.prefabDesc.assemblerRecipeType).ToString();
                    line += string.Format("{0}={1} ", ids[i], value);
                }
                Log.LogDebug("各制造台运行期 assemblerRecipeType：" + line.Trim());
            }
            catch { }
        }

        private void FinalizeHubModel()
        {
            var model = LDB.models.Select(HubConst.ModelId);
            // Tinting needs a loaded prefab. Without one, the model keeps its original materials.
            if (model == null || model.prefabDesc == null || model.prefabDesc.prefab == null)
            {
                Log.LogError("枢纽模型没有加载出 PrefabDesc，无法染色。");
                return;
            }
            var desc = model.prefabDesc;
            int tinted = 0;
            if (desc.materials != null)
            {
                // Each slot is replaced with a tinted clone. Null slots are left as they are and
                // are not counted.
                for (int i = 0; i < desc.materials.Length; i++)
                {
                    var mat = TintClone(desc.materials[i], i, desc.materials.Length);
                    if (mat != null)
                    {
                        desc.materials[i] = mat;
                        tinted++;
                    }
                }
            }
            if (desc.lodMaterials != null)
            {
                // LOD arrays are tinted the same way. A null LOD level is skipped, while the other
                // levels are still processed.
                for (int l = 0; l < desc.lodMaterials.Length; l++)
                {
                    var mats = desc.lodMaterials[l];
                    if (mats == null) continue;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var mat = TintClone(mats[i], i, mats.Length);
                        if (mat != null)
                        {
                            mats[i] = mat;
                            tinted++;
                        }
                    }
                }
            }
            Log.LogDebug($"枢纽模型已染成青金色（材质 {tinted} 份，含颜色字段 {_lastTintedFields}）");
        }

        private Material TintClone(Material src, int index, int count)
        {
            if (src == null) return null;
            // Clones the material so the base model, which shares the source material, keeps its
            // own colours.
            var mat = new Material(src);
            // The last material gets gold only when there is more than one. With 3 materials,
            // indices 0 and 1 are teal and 2 is gold; a single material is teal.
            Color tint = count > 1 && index == count - 1 ? HubConst.TintGold : HubConst.TintTeal;
            var fields = new List<string>();
            foreach (string prop in new[] { "_Color", "_BaseColor", "_TintColor", "_TintColor1", "_RimColor", "_EmissionColor", "_LabColor7" })
            {
                try
                {
                    if (mat.HasProperty(prop))
                    {
                        // The two tint properties get the colour scaled by 1.35, so teal (0.2,
                        // 0.6, 0.6) becomes (0.27, 0.81, 0.81).
                        Color c = prop == "_TintColor" || prop == "_TintColor1" ? tint * 1.35f : tint;
                        mat.SetColor(prop, c);
                        fields.Add(prop);
                    }
                }
                catch { }
            }
            // Appends only while the string is under 200 characters, so the final append can push
            // it past 200, and nothing is added after that.
            if (_lastTintedFields.Length < 200)
                _lastTintedFields = (_lastTintedFields.Length == 0 ? "" : _lastTintedFields + ",") + string.Join("/", fields.ToArray());
            // The suffix marks the cloned material, so it can be told apart from the source.
            mat.name = src.name + "-molecularhub";
            return mat;
        }

        private void AttachComponentDesc(ItemProto item)
        {
            if (item == null)
            {
                Log.LogError("枢纽物品为空，无法覆写耗电/速度！");
                return;
            }
            // The model and the item are written independently. The error below appears only when
            // neither has a `prefabDesc`.
            var model = LDB.models.Select(HubConst.ModelId);
            int written = 0;
            if (model != null && model.prefabDesc != null)
                written += WriteEnergy(model.prefabDesc, "模型 " + HubConst.ModelId);
            if (item.prefabDesc != null)
                written += WriteEnergy(item.prefabDesc, "物品 " + item.ID);
            if (written == 0)
            {
                Log.LogError("枢纽 PrefabDesc 全都为空，耗电/速度无法覆写！");
                return;
            }
            // The numbers in this log line are fixed literals, not values read back from the
            // descriptions.
            Log.LogDebug(string.Format("枢纽：物品 {0}，模型中 {1}，耗电 {2} J/tick（{3:0.0} MW），待机 {4} J/tick（{5:0.0} kW），每槽速度 {6}",
                item.ID, HubConst.ModelId, HubConst.WorkEnergyPerTick, 21.6, HubConst.IdleEnergyPerTick, 432d, HubConst.SlotSpeedInt));
        }

        private static void ProbeStackPrefabs()
        {
            if (stackProbed) return;
            stackProbed = true;
            try
            {
                var models = LDB.models.dataArray;
                int logged = 0;
                if (models != null)
                {
                    // Starts at ID 1 and stops after 8 multi-level models. The logged height is
                    // twice the collider's y extent; for example, 2.5 gives 5.
                    for (int id = 1; id < models.Length && logged < 8; id++)
                    {
                        var m = models[id];
                        if (m == null || m.prefabDesc == null || !m.prefabDesc.multiLevel) continue;
                        var d = m.prefabDesc;
                        Log.LogDebug(string.Format("[stack-probe] 原版 model={0} lapJoint=({1:0.###},{2:0.###},{3:0.###}) height={4:0.###} ext=({5:0.###},{6:0.###},{7:0.###}) allowPorts={8} allowRotate={9} isStorage={10}({11}x{12}) isAssembler={13}",
                            id, d.lapJoint.x, d.lapJoint.y, d.lapJoint.z, d.buildCollider.ext.y * 2f,
                            d.buildCollider.ext.x, d.buildCollider.ext.y, d.buildCollider.ext.z,
                            d.multiLevelAllowPortsOrSlots, d.multiLevelAllowRotate, d.isStorage, d.storageCol, d.storageRow, d.isAssembler));
                        logged++;
                    }
                }
                // The hub is logged separately, even if it was not among the first eight.
                var hub = LDB.models.Select(HubConst.ModelId);
                if (hub != null && hub.prefabDesc != null)
                {
                    var d = hub.prefabDesc;
                    Log.LogDebug(string.Format("[stack-probe] hub model=666 multiLevel={0} lapJoint=({1:0.###},{2:0.###},{3:0.###}) height={4:0.###} ext=({5:0.###},{6:0.###},{7:0.###}) allowPorts={8} allowRotate={9}",
                        d.multiLevel, d.lapJoint.x, d.lapJoint.y, d.lapJoint.z, d.buildCollider.ext.y * 2f,
                        d.buildCollider.ext.x, d.buildCollider.ext.y, d.buildCollider.ext.z,
                        d.multiLevelAllowPortsOrSlots, d.multiLevelAllowRotate));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("[stack-probe] 探测失败：" + e.Message);
            }
        }

        private int WriteEnergy(PrefabDesc desc, string what)
        {
            try
            {
                // 360000 J/tick × 60 = 21.6 MW while working, and 7200 J/tick × 60 = 432 kW idle.
                // The speed value 10000 is written in both modes.
                desc.workEnergyPerTick = HubConst.WorkEnergyPerTick;
                desc.idleEnergyPerTick = HubConst.IdleEnergyPerTick;
                desc.isPowerConsumer = true;
                desc.assemblerSpeed = HubConst.SlotSpeedInt;

                // In storage mode the building stops being an assembler and becomes a 10 × 6 =
                // 60-slot storage.
                if (HubConst.StorageMode)
                {
                    desc.isAssembler = false;
                    desc.isStorage = true;
                    desc.storageCol = HubConst.StorageCol;
                    desc.storageRow = HubConst.StorageRow;
                    // When stacking is on, each level sits 5 units above the one below, ports and
                    // slots are allowed, and rotation is off. When stacking is off, all four
                    // fields are reset.
                    if (HotTune.Stack)
                    {
                        desc.multiLevel = true;
                        desc.lapJoint = new Vector3(0f, HubConst.StackLapJointY, 0f);
                        desc.multiLevelAllowPortsOrSlots = true;
                        desc.multiLevelAllowRotate = false;
                    }
                    else
                    {
                        desc.multiLevel = false;
                        desc.lapJoint = Vector3.zero;
                        desc.multiLevelAllowPortsOrSlots = false;
                        desc.multiLevelAllowRotate = false;
                    }

                    // Reads the storage fields back. Only a match counts as a successful write and
                    // triggers the once-only stack probe.
                    if (desc.isStorage && desc.storageCol == HubConst.StorageCol && desc.storageRow == HubConst.StorageRow)
                    {
                        Log.LogDebug(string.Format("[P0] 仓库字段已写入 {0}：isStorage={1} 格数={2}x{3}={4}，isAssembler={5}，耗电 {6}/{7}；堆叠 fields: multiLevel={8} lapJoint=({9:0.#},{10:0.#},{11:0.#}) allowPorts={12} allowRotate={13} stack={14}",
                            what, desc.isStorage, desc.storageCol, desc.storageRow, desc.storageCol * desc.storageRow,
                            desc.isAssembler, desc.workEnergyPerTick, desc.idleEnergyPerTick, desc.multiLevel,
                            desc.lapJoint.x, desc.lapJoint.y, desc.lapJoint.z,
                            desc.multiLevelAllowPortsOrSlots, desc.multiLevelAllowRotate, HotTune.Stack));
                        ProbeStackPrefabs();
                        return 1;
                    }
                    Log.LogError(string.Format("[P0] {0} 的仓库字段回读不一致：isStorage={1} {2}x{3}",
                        what, desc.isStorage, desc.storageCol, desc.storageRow));
                    return 0;
                }

                // In production mode only the assembler flag changes. Success is judged by reading
                // back the two energy values.
                desc.isAssembler = true;
                if (desc.workEnergyPerTick == HubConst.WorkEnergyPerTick && desc.idleEnergyPerTick == HubConst.IdleEnergyPerTick)
                {
                    Log.LogDebug(string.Format("耗电已写入 {0} 的 PrefabDesc：工作 {1} J/tick（{2:0.0} MW），待机 {3} J/tick（{4:0.0} kW）",
                        what, desc.workEnergyPerTick, desc.workEnergyPerTick * 60d / 1e6,
                        desc.idleEnergyPerTick, desc.idleEnergyPerTick * 60d / 1000d));
                    return 1;
                }
                Log.LogError(string.Format("{0} 的耗电回读不一致：期望 {1}/{2}，实际 {3}/{4}",
                    what, HubConst.WorkEnergyPerTick, HubConst.IdleEnergyPerTick, desc.workEnergyPerTick, desc.idleEnergyPerTick));
            }
            catch (Exception e)
            {
                Log.LogError("覆写 " + what + " 的 PrefabDesc 失败：" + e.Message);
            }
            // Reached on a read-back mismatch or an exception, so the caller counts this
            // description as not written.
            return 0;
        }
    }
}
