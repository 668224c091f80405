/*
 * Registers a cloned assembler building (model, item, recipe and tech) through CommonAPI's
 * ProtoRegistry during Awake, installs Harmony patches and helper hooks, and then finishes setup
 * once game data has loaded. OnLoadingFinished runs a single time and works in order. It writes
 * power, speed and optional storage/stacking fields into the hub's PrefabDesc copies, sets the
 * info-panel fields, copies the recipe tier from the vanilla assembler, tints cloned materials and
 * builds the icon. Update repeats the recipe-tier alignment twice more, each as a one-shot. The
 * static hubItem links registration to every later step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>
    /// The hard dependencies make BepInEx refuse to load this plugin without CommonAPI and LDBTool.
    /// The submodule attribute asks CommonAPI to enable ProtoRegistry and LocalizationModule before
    /// Awake uses them.
    /// </summary>
    [BepInPlugin("org.telremex.dsp.molecularhub", "Molecular Assembly Hub", "0.2.0")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("ProtoRegistry", "LocalizationModule")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared logger used here and by the patch classes through Plugin.Log; Awake gives it the
        /// BepInEx logger through HubLog.Raw before the first log call.
        /// </summary>
        internal static HubLog Log = new HubLog();

        // 加载完成后的收尾只做一次
        private static bool modelReady = false;
        /// <summary>
        /// Set only by RegisterContent. It stays null when model registration fails, which keeps
        /// both realignment branches in Update from ever running.
        /// </summary>
        private static ItemProto hubItem;
        // 存档读档会重建配方等级：进游戏后再对齐一次（OnLoadingFinished 早于读档，会被读档覆盖）
        private bool recipeTierRechecked = false;
        // 玩家真正进入游戏（mainPlayer != null）后再对齐一次配方等级
        private bool recipeTierAlignedInGame = false;

        /// <summary>
        /// Makes ProbeStackPrefabs log only once, even though WriteEnergy can call it for both the
        /// model and the item.
        /// </summary>
        private static bool stackProbed = false;

        /// <summary>
        /// Folder of the executing plugin assembly; if the location lookup throws, it falls back to
        /// the current directory ".".
        /// </summary>
        public static string PluginDir
        {
            get
            {
                try
                {
                    return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                catch
                {
                    return ".";
                }
            }
        }

        private void Awake()
        {
            // Assigned before the first log call so HubLog has the BepInEx logger to write to.
            HubLog.Raw = Logger;

            Log.LogMessage($"{"Molecular Assembly Hub"} {"0.2.0"} loading...");
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string buildTime = "unknown";
            // A failed timestamp lookup is ignored and leaves "unknown" in the fingerprint line.
            try { buildTime = System.IO.File.GetLastWriteTime(dllPath).ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
            Log.LogMessage($"构建指纹 build={"v0.2.0-storage"} | 文件时间={buildTime} | 路径={dllPath} | ID 规划：物品 {6007} / 模型 {666} / 配方 {163} / 科技 {1993} | 注册结果见后续（debug=1 查看）"); // 注册完成后还会打印实际 ID

            // 用 ProtoRegistry 登记好默认名的协议表项
            using (ProtoRegistry.StartModLoad("org.telremex.dsp.molecularhub"))
            {
                // Localization and content are registered inside the StartModLoad scope so
                // ProtoRegistry attributes them to this plugin's GUID.
                LogPluginDir();
                RegisterLocalization();
                RegisterContent();
            }

            // 应用补丁（OnLoadingFinished 里会挂自定义组件、调物品属性表）
            var harmony = new Harmony("org.telremex.dsp.molecularhub");
            // Applies every HarmonyPatch-attributed class in this assembly,
            // StorageWindowGuardPatch included.
            harmony.PatchAll(typeof(Plugin).Assembly);

            // 诊断：输出已应用补丁数量
            try
            {
                int patchCount = 0;
                // The patched methods are enumerated only to count them; a failure here produces
                // just a warning.
                foreach (var m in harmony.GetPatchedMethods()) patchCount++;
                Log.LogInfo($"[DRIVE] Harmony 补丁已应用 {patchCount} 个方法。");
            }
            catch (Exception exp) { Log.LogWarning($"[DRIVE] 统计 Harmony 补丁数失败：{exp.Message}"); }
            HubCopyPaste.Install();
            HubText.Install();
            InserterBuildTipPatch.Install();

            // 渲染画布前稳住枢纽信号灯——见 Patches.ForceHubSignStableRender
            UnityEngine.Canvas.willRenderCanvases += Patches.ForceHubSignStableRender;
            CompatProbe.Install();
            // OnLoadingFinished depends on hubItem, which RegisterContent set earlier in Awake.
            ProtoRegistry.onLoadingFinished += OnLoadingFinished;
            IcarusInject.Install();

            Log.LogInfo($"{"Molecular Assembly Hub"} {"0.2.0"} loaded.");
        }

        private void Update()
        {
            HotTune.Poll();
            Patches.ForceHubSignStable();
            CompatProbe.SelfTest();
            // Fires on the first frame where GameMain.history exists. The flag is set before the
            // call so a throwing alignment is not retried every frame.
            if (hubItem != null && !recipeTierRechecked && GameMain.history != null)
            {
                recipeTierRechecked = true;
                try { AlignRecipeTypeWithBlackMachine(); } catch (Exception exp) { Log.LogWarning($"运行时对齐配方等级失败（不影响生产）：{exp.Message}"); }
            }
            // Independent second one-shot for the first frame with a main player; both branches
            // can fire on the same frame if history and player appear together.
            if (hubItem != null && !recipeTierAlignedInGame && GameMain.mainPlayer != null)
            {
                recipeTierAlignedInGame = true;
                try { AlignRecipeTypeWithBlackMachine(); } catch (Exception exp) { Log.LogWarning($"进游戏后对齐配方等级失败（不影响生产）：{exp.Message}"); }
            }
        }

        private void LogPluginDir()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log.LogInfo($"插件目录：{dir}");
        }

        private void RegisterLocalization()
        {
            HubText.Register();
        }

        /// <summary>
        /// Order matters here: the item needs the model, the recipe outputs the item's runtime ID,
        /// and the tech unlocks the recipe's runtime ID.
        /// </summary>
        private void RegisterContent()
        {
            // 模型与原版制造台共用同一份网格 / 材质，只在运行期把颜色染成青金。
            ModelProto model = RegisterHubModel();
            // Aborting leaves hubItem null, so no item, recipe or tech is registered for a model
            // that does not exist.
            if (model == null)
            {
                Log.LogError("枢纽模型注册失败，已中止内容注册（避免注册出半残建筑把存档打崩）。");
                return;
            }
            ItemProto item = hubItem = ProtoRegistry.RegisterItem(
                6007, "molecularHubName", "molecularHubDesc",
                "Icons/ItemRecipe/assembler-4", ProtoRegistry.GetGridIndex(2, 14, 1), 50, EItemType.Production,
                ProtoRegistry.GetDefaultIconDesc(HubConst.TintTeal, HubConst.TintGold));
            // Stores the ID ProtoRegistry actually assigned; the log below prints it next to the
            // requested 6007 because the two can differ.
            HubConst.RuntimeItemId = item.ID;
            ProtoRegistry.AddModelToItemProto(model, item, new int[] { 1 }, 810);

            // Assembler recipe with time value 240 that takes three inputs in counts 8, 16 and 20
            // and produces one hub item.
            RecipeProto recipe = ProtoRegistry.RegisterRecipe(
                163, ERecipeType.Assemble,
                240, new int[] { 2305, 1305, 2014 }, new int[] { 8, 16, 20 },
                new int[] { item.ID }, new int[] { 1 }, "molecularHubRecipeDesc", 0,
                item.GridIndex, "molecularHubName");
            HubConst.RuntimeRecipeId = recipe.ID;

            TechProto tech = ProtoRegistry.RegisterTech(
                1993, "molecularHubName", "molecularHubTechDesc", "molecularHubTechConclusion",
                "Icons/ItemRecipe/assembler-4", new int[] { 1705 }, new int[] { 6006 },
                new int[] { 2000 }, 18000,
                new int[] { recipe.ID }, HubConst.TechPosition);
            // 手动补上前置科技
            tech.PreTechs = new int[] { 1705 };
            // Together with the line above, this overrides whatever registration set: exactly one
            // explicit prerequisite, 1705, and no implicit ones.
            tech.PreTechsImplicit = new int[0];

            Log.LogInfo($"已注册：请求 ID 物品 {6007} / 配方 {163}；运行期真实 ID 物品 {item.ID} / 配方 {recipe.ID}；模型 {666}；科技 {1993}");
            // Prints the model-ID bound used by CheckModelIdFits next to the actual IDs for
            // comparison.
            Log.LogInfo($"ID 自检：物品 {item.ID} / 模型 {666}（原版模型数 {LDB.models.dataArray.Length}，安全上界 {LDB.models.dataArray.Length + 64}）/ 配方 {recipe.ID} / 科技 {1993}");
        }

        /// <summary>克隆原版制造台 Mk.IV 的模型，沿用它的预制体与建造属性。</summary>
        private ModelProto RegisterHubModel()
        {
            // Without this source model there is no prefab path to reuse, so null is returned and
            // RegisterContent aborts.
            ModelProto src = LDB.models.Select(456);
            if (src == null)
            {
                Log.LogError($"找不到制造台 Mk.IV 的模型（model {456}）！");
                return null;
            }
            // 前置探测：模型 ID 超出安全上界就不注册
            if (!CheckModelIdFits())
                return null;

            // Only the prefab path comes from the source at registration; the health, object,
            // render, symmetry and order fields are copied explicitly after it.
            ModelProto cloned = ProtoRegistry.RegisterModel(
                666, src.PrefabPath, null, 0);
            // A null result is passed back unchanged, and RegisterContent treats it as failure.
            if (cloned != null)
            {
                // 与原版制造台 Mk.IV 一致：血量 / 耐久属性
                cloned.HpMax = src.HpMax;
                cloned.HpUpgrade = src.HpUpgrade;
                cloned.HpRecover = src.HpRecover;
                // 与原版一致的对象类型 / 渲染 / 建造规则，防止放置时报错或被当成普通物品
                cloned.ObjectType = src.ObjectType;
                cloned.RendererType = src.RendererType;
                cloned.RotSymmetry = src.RotSymmetry;
                cloned.Order = src.Order;
            }
            return cloned;
        }

        /// <summary>把「超出原版安全上界的模型 ID」这条最危险的路径前置拒绝。
        /// 安全上界 = 当前 models 数组长度 + 64。</summary>
        private bool CheckModelIdFits()
        {
            // Example: with 600 loaded models the bound is 664, so 666 is rejected; with 610 the
            // bound is 674 and 666 passes.
            int safeMax = LDB.models.dataArray.Length + 64;
            if (666 < safeMax) return true;
            Log.LogError($"模型 ID {666} 超出原版安全上界 {safeMax}（= 原版模型数 {LDB.models.dataArray.Length} + 64）。继续注册会让进入存档时抛 IndexOutOfRangeException，已放弃注册模型。请把 HubConst.ModelId 改成一个小于 {safeMax} 的空闲值（例如原版最大模型 ID + 1）。");
            return false;
        }

        // LDBTool 在 Awake 之后才登记资源，模型贴图要等加载完成才能定型
        private void OnLoadingFinished()
        {
            // Static one-shot guard: any later raise of the event returns immediately.
            if (modelReady) return;
            modelReady = true;
            // 先把耗电等字段挂上，再刷模型外观
            try { AttachComponentDesc(hubItem); } catch (Exception exp) { Log.LogError("挂载枢纽自定义组件失败：" + exp); }
            // 物品属性表（信息面板显示「耐久度 制造速度 工作功率 待机功率」）
            try { ApplyDescFields(); } catch (Exception exp) { Log.LogWarning($"设置物品属性表失败（不影响功能）：{exp.Message}"); }
            // 配方等级对齐原版制造台
            try { AlignRecipeTypeWithBlackMachine(); } catch (Exception exp) { Log.LogWarning($"对齐黑台配方等级失败（不影响生产）：{exp.Message}"); }
            // Each step has its own try, so one failure does not skip the rest. Tinting runs only
            // after the PrefabDesc writes above.
            try { FinalizeHubModel(); } catch (Exception exp) { Log.LogError("枢纽模型染色失败：" + exp); }
            // 生成青金色图标；失败则保留原版图标
            try { HubIcon.Apply(hubItem); } catch (Exception exp) { Log.LogWarning($"生成青金色图标失败（不影响功能）：{exp.Message}"); }
        }

        /// <summary>物品属性表：右键/总览里显示 耐久度 / 制造速度 / 工作功率 / 待机功率。</summary>
        private void ApplyDescFields()
        {
            if (hubItem != null)
            {
                hubItem.DescFields = new int[] { 23, 22, 11, 12 };   // 耐久度 / 制造速度 / 工作功率 / 待机功率
                Log.LogInfo("已设置枢纽属性表：耐久度 / 制造速度 / 工作功率 / 待机功率（DescFields=[23,22,11,12]）。");
            }
        }

        /// <summary>让枢纽的配方等级（assemblerRecipeType）与游戏里原版制造台 Mk.IV 的运行期值对齐，
        /// 同写枢纽物品 / 模型两份 PrefabDesc；生产速度不在这里改动。</summary>
        private void AlignRecipeTypeWithBlackMachine()
        {
            ERecipeType tier = ERecipeType.Assemble;   // 兜底：读不到原版制造台时按普通制造
            // Lookup order: item 2318's PrefabDesc first, then model 456's, otherwise the Assemble
            // default set above.
            ItemProto blackItem = LDB.items.Select(2318);
            if (blackItem != null && blackItem.prefabDesc != null)
                tier = blackItem.prefabDesc.assemblerRecipeType;
            else
            {
                ModelProto blackModel = LDB.models.Select(456);
                if (blackModel != null && blackModel.prefabDesc != null)
                    tier = blackModel.prefabDesc.assemblerRecipeType;
            }
            // 每槽速度，仅用于日志展示
            const int HubSlotSpeed = 10000;
            // Published to HubConst even if neither hub PrefabDesc exists, so wrotePrefabs ends at
            // 0, 1 or 2.
            HubConst.HubRecipeType = tier;
            int wrotePrefabs = 0;
            if (hubItem != null && hubItem.prefabDesc != null) { hubItem.prefabDesc.assemblerRecipeType = tier; wrotePrefabs++; }
            ModelProto hubModel = LDB.models.Select(666);
            if (hubModel != null && hubModel.prefabDesc != null) { hubModel.prefabDesc.assemblerRecipeType = tier; wrotePrefabs++; }
            Log.LogInfo($"配方等级对齐黑台：Mk.IV(物品{2318}/模型{456}) 运行期 assemblerRecipeType={(int)tier}({tier})，已写入枢纽 PrefabDesc {wrotePrefabs} 处；生产速度仍为 slotSpeed={HubSlotSpeed}（1×，drive={(HotTune.VanillaDrive ? "vanilla" : "mod")}，未改动）");
            // 各制造台运行期的 assemblerRecipeType 打到一行只读日志上（吞掉错误即可）
            try
            {
                // Diagnostic only. Each ID logs its tier as an integer or "null", and any failure
                // in this block is swallowed.
                int[] chain = { 2318, 2305, 2315, 2317, 2319, 6215 };
                string chain2 = "";
                foreach (int id in chain)
                {
                    ItemProto t = LDB.items.Select(id);
                    chain2 += $"{id}={(t != null && t.prefabDesc != null ? ((int)t.prefabDesc.assemblerRecipeType).ToString() : "null")} ";
                }
                Log.LogInfo($"各制造台运行期 assemblerRecipeType：{chain2.Trim()}");
            }
            catch { }
        }

        /// <summary>把枢纽模型的材质（含各级 LOD）克隆一份并染成青金色。</summary>
        private void FinalizeHubModel()
        {
            ModelProto model = LDB.models.Select(666);
            // Needs the loaded prefab. Without it, only an error is logged and the materials stay
            // untouched.
            if (model == null || model.prefabDesc == null || model.prefabDesc.prefab == null)
            {
                Log.LogError("枢纽模型没有加载出 PrefabDesc，无法染色。");
                return;
            }
            PrefabDesc desc = model.prefabDesc;
            int tinted = 0;
            if (desc.materials != null)
            {
                // Replaces each main material slot in place with its tinted clone; null slots stay
                // as they are and are not counted.
                for (int i = 0; i < desc.materials.Length; i++)
                {
                    Material mat = TintClone(desc.materials[i], i, desc.materials.Length);
                    if (mat != null)
                    {
                        desc.materials[i] = mat;
                        tinted++;
                    }
                }
            }
            if (desc.lodMaterials != null)
            {
                for (int lod = 0; lod < desc.lodMaterials.Length; lod++)
                {
                    // Each LOD level is its own array with its own count, so the gold slot is the
                    // last material of that level.
                    Material[] mats = desc.lodMaterials[lod];
                    if (mats == null) continue;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material mat = TintClone(mats[i], i, mats.Length);
                        if (mat != null)
                        {
                            mats[i] = mat;
                            tinted++;
                        }
                    }
                }
            }
            // tinted sums main and LOD slots. For example, 2 main materials plus 2 LOD levels of 2
            // each gives 6.
            Log.LogInfo($"枢纽模型已染成青金色（材质 {tinted} 份，含颜色字段 {_lastTintedFields}）");
        }

        /// <summary>克隆一份材质并改写它带有的颜色字段；多材质时最后一份染金色，其余染青色。</summary>
        private Material TintClone(Material src, int index, int count)
        {
            // Returning null tells both callers to leave that slot unchanged and uncounted.
            if (src == null) return null;
            // The copy receives the tint, so the source material object is left unmodified.
            Material mat = new Material(src);
            // Example: with three materials, indices 0 and 1 get teal and index 2 gets gold; a
            // single material always gets teal.
            Color tint = count > 1 && index == count - 1 ? HubConst.TintGold : HubConst.TintTeal;
            List<string> fields = new List<string>();
            foreach (string prop in new string[] { "_Color", "_BaseColor", "_TintColor", "_TintColor1", "_RimColor", "_EmissionColor", "_LabColor7" })
            {
                try
                {
                    // Properties the shader lacks are skipped, and an exception on one property
                    // does not stop the rest.
                    if (mat.HasProperty(prop))
                    {
                        // Tint-color properties get every channel, alpha included, multiplied by
                        // 1.35; the other properties get the tint as is.
                        Color value = prop == "_TintColor" || prop == "_TintColor1" ? tint * 1.35f : tint;
                        mat.SetColor(prop, value);
                        fields.Add(prop);
                    }
                }
                catch { }
            }
            // Accumulates across all clones for the summary log: commas separate materials and
            // slashes separate properties. Appending stops once the text reaches 200 characters.
            if (_lastTintedFields.Length < 200)
                _lastTintedFields = (_lastTintedFields.Length == 0 ? "" : _lastTintedFields + ",") + string.Join("/", fields.ToArray());
            // The suffix tells the clone apart from its source by name.
            mat.name = src.name + "-molecularhub";
            return mat;
        }

        /// <summary>把耗电 / 速度写进枢纽模型和物品的 PrefabDesc。</summary>
        private void AttachComponentDesc(ItemProto item)
        {
            if (item == null)
            {
                Log.LogError("枢纽物品为空，无法覆写耗电/速度！");
                return;
            }
            ModelProto model = LDB.models.Select(666);
            // Each successful WriteEnergy adds 1, so written ends at 0, 1 or 2 across the model
            // and the item.
            int written = 0;
            if (model != null && model.prefabDesc != null)
                written += WriteEnergy(model.prefabDesc, "模型 " + 666);
            if (item.prefabDesc != null)
                written += WriteEnergy(item.prefabDesc, "物品 " + item.ID);
            // Only a total of zero is an error; one successful write is enough to reach the
            // summary log.
            if (written == 0)
            {
                Log.LogError("枢纽 PrefabDesc 全都为空，耗电/速度无法覆写！");
                return;
            }
            // Example: 360000 J/tick × 60 / 1e6 = 21.6 MW working and 7200 × 60 / 1e3 = 432 kW
            // idle, using the 60 ticks per second the formula assumes.
            Log.LogInfo($"枢纽：物品 {item.ID}，模型中 {666}，耗电 {360000L} J/tick（{360000L * 60.0 / 1e6:0.0} MW），待机 {7200L} J/tick（{7200L * 60.0 / 1e3:0.0} kW），每槽速度 {10000}");
        }

        /// <summary>一次性输出原版可堆叠建筑与枢纽模型的堆叠相关字段，便于对照。</summary>
        private static void ProbeStackPrefabs()
        {
            if (stackProbed) return;
            // Set before scanning, so a probe that throws is not repeated.
            stackProbed = true;
            try
            {
                ModelProto[] models = LDB.models.dataArray;
                int shown = 0;
                if (models != null)
                {
                    // Scans upward from ID 1 and logs at most 8 models whose PrefabDesc is
                    // multiLevel. Height is twice the collider's half-extent on y.
                    for (int id = 1; id < models.Length && shown < 8; id++)
                    {
                        ModelProto m = models[id];
                        if (m == null || m.prefabDesc == null || !m.prefabDesc.multiLevel) continue;
                        PrefabDesc d = m.prefabDesc;
                        Log.LogInfo($"[stack-probe] 原版 model={id} lapJoint=({d.lapJoint.x:0.###},{d.lapJoint.y:0.###},{d.lapJoint.z:0.###}) height={d.buildCollider.ext.y * 2f:0.###} ext=({d.buildCollider.ext.x:0.###},{d.buildCollider.ext.y:0.###},{d.buildCollider.ext.z:0.###}) allowPorts={d.multiLevelAllowPortsOrSlots} allowRotate={d.multiLevelAllowRotate} isStorage={d.isStorage}({d.storageCol}x{d.storageRow}) isAssembler={d.isAssembler}");
                        shown++;
                    }
                }
                ModelProto hubModel = LDB.models.Select(666);
                if (hubModel != null && hubModel.prefabDesc != null)
                {
                    PrefabDesc h = hubModel.prefabDesc;
                    Log.LogInfo($"[stack-probe] hub model=666 multiLevel={h.multiLevel} lapJoint=({h.lapJoint.x:0.###},{h.lapJoint.y:0.###},{h.lapJoint.z:0.###}) height={h.buildCollider.ext.y * 2f:0.###} ext=({h.buildCollider.ext.x:0.###},{h.buildCollider.ext.y:0.###},{h.buildCollider.ext.z:0.###}) allowPorts={h.multiLevelAllowPortsOrSlots} allowRotate={h.multiLevelAllowRotate}");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[stack-probe] 探测失败：{ex.Message}");
            }
        }

        /// <summary>把耗电、速度以及（仓库模式下）仓库 / 堆叠字段写进 PrefabDesc，并回读校验。</summary>
        private int WriteEnergy(PrefabDesc desc, string what)
        {
            // Returns 1 when the read-back matches and 0 on a mismatch or exception, which
            // AttachComponentDesc sums.
            try
            {
                desc.workEnergyPerTick = 360000L;     // 当前生效：21.6 MW
                desc.idleEnergyPerTick = 7200L;       // 当前生效：432 kW
                desc.isPowerConsumer = true;
                // Power and speed are written in both modes; only the assembler, storage and
                // stacking fields differ below.
                desc.assemblerSpeed = 10000;

                // Storage mode returns from inside this block and never reaches the isAssembler =
                // true line.
                if (HubConst.StorageMode)
                {
                    // 仓库模式：不当制造台，改当仓库
                    desc.isAssembler = false;
                    desc.isStorage = true;
                    // col × row = 栏格数：10×6=60
                    desc.storageCol = 10;
                    desc.storageRow = 6;

                    // 堆叠开关由 HotTune.Stack 决定
                    if (HotTune.Stack)
                    {
                        // Stacked levels are 5 units apart vertically and keep ports or slots
                        // usable, but rotation between levels is off.
                        desc.multiLevel = true;
                        desc.lapJoint = new Vector3(0f, 5f, 0f);   // 叠加间距
                        desc.multiLevelAllowPortsOrSlots = true;
                        desc.multiLevelAllowRotate = false;
                    }
                    else
                    {
                        // All four stacking fields are reset explicitly, so values inherited from
                        // the cloned source do not remain.
                        desc.multiLevel = false;
                        desc.lapJoint = Vector3.zero;
                        desc.multiLevelAllowPortsOrSlots = false;
                        desc.multiLevelAllowRotate = false;
                    }

                    // Reads back the storage fields just written; success also triggers the
                    // one-time stack probe.
                    if (desc.isStorage && desc.storageCol == 10 && desc.storageRow == 6)
                    {
                        Log.LogInfo($"[P0] 仓库字段已写入 {what}：isStorage={desc.isStorage} 格数={desc.storageCol}x{desc.storageRow}={desc.storageCol * desc.storageRow}，isAssembler={desc.isAssembler}，耗电 {desc.workEnergyPerTick}/{desc.idleEnergyPerTick}；堆叠 fields: multiLevel={desc.multiLevel} lapJoint=({desc.lapJoint.x:0.#},{desc.lapJoint.y:0.#},{desc.lapJoint.z:0.#}) allowPorts={desc.multiLevelAllowPortsOrSlots} allowRotate={desc.multiLevelAllowRotate} stack={HotTune.Stack}");
                        ProbeStackPrefabs();
                        return 1;
                    }
                    Log.LogError($"[P0] {what} 的仓库字段回读不一致：isStorage={desc.isStorage} {desc.storageCol}x{desc.storageRow}");
                    return 0;
                }

                // Assembler mode sets only this flag; the storage and stacking fields keep
                // whatever the PrefabDesc already had.
                desc.isAssembler = true;

                // 回读校验：重读字段确认写入成功
                if (desc.workEnergyPerTick == 360000L && desc.idleEnergyPerTick == 7200L)
                {
                    Log.LogInfo($"耗电已写入 {what} 的 PrefabDesc：工作 {desc.workEnergyPerTick} J/tick（{desc.workEnergyPerTick * 60.0 / 1e6:0.0} MW），待机 {desc.idleEnergyPerTick} J/tick（{desc.idleEnergyPerTick * 60.0 / 1e3:0.0} kW）");
                    return 1;
                }
                Log.LogError($"{what} 的耗电回读不一致：期望 {360000L}/{7200L}，实际 {desc.workEnergyPerTick}/{desc.idleEnergyPerTick}");
            }
            catch (Exception ex)
            {
                Log.LogError($"覆写 {what} 的 PrefabDesc 失败：{ex.Message}");
            }
            return 0;
        }

        // 记录染色时实际改到的颜色字段，供日志输出
        private string _lastTintedFields = "";

    }
}
