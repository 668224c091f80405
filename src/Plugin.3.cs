/*
 * Adds a production building through the content-registration library and tunes it after loading
 * finishes. In Awake, diagnostics are logged first. Then, inside a mod-load scope, text, a model
 * cloned from model 456, an item, a recipe and a tech are registered. After that, Harmony patches
 * are applied and the helper hooks are installed. When the registry reports that loading finished,
 * a one-shot handler overrides power and speed, sets the description fields, copies the assembler
 * recipe type, recolors the model and builds the icon. The static hubItem ties these stages
 * together: when model registration fails it stays null, and the later steps skip or log errors.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CommonAPI;
using CommonAPI.Systems;

namespace DSPMolecularHub
{
    [BepInPlugin("org.telremex.dsp.molecularhub", "Molecular Assembly Hub", "0.1.9")]
    [BepInDependency("dsp.common-api.CommonAPI")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool")]
    [CommonAPISubmoduleDependency("ProtoRegistry", "LocalizationModule")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Awake sets HubLog.Raw to this plugin's BepInEx logger before the first message is
        /// written through this instance.
        /// </summary>
        internal static HubLog Log = new HubLog();
        /// <summary>
        /// Static guard so the body of OnLoadingFinished runs at most once per process, even if the
        /// event fires again.
        /// </summary>
        private static bool modelReady = false;
        /// <summary>
        /// Assigned only in RegisterContent, and stays null when model registration fails; Update
        /// then returns early and ApplyDescFields and AttachComponentDesc bail out.
        /// </summary>
        private static ItemProto hubItem;
        /// <summary>
        /// These flags are instance fields that are never reset, so each Update alignment happens
        /// once per game session, not once per loaded save.
        /// </summary>
        private bool recipeTierRechecked = false;   // 存档载入后补一次配方等级对齐
        private bool recipeTierAlignedInGame = false; // 进游戏后强制再对齐一次

        void Awake()
        {
            HubLog.Raw = base.Logger;
            Log.LogMessage("Molecular Assembly Hub 0.1.9 loading...");
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string buildStamp = "unknown";
            // The timestamp is only used for the log line; any file error leaves "unknown".
            try { buildStamp = File.GetLastWriteTime(dllPath).ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
            Log.LogMessage($"构建指纹 build=v0.1.9-release | 文件时间={buildStamp} | 路径={dllPath} | ID 规划：物品 6007 / 模型 666 / 配方 163 / 科技 1993 | 注册结果见后续（debug=1 查看）");

            // Every registration call runs inside the scope opened for this plugin ID, and the
            // using block closes it before the patches are applied.
            using (ProtoRegistry.StartModLoad("org.telremex.dsp.molecularhub"))
            {
                LogPluginDir();
                // Called before RegisterContent, which refers to the text keys by name.
                RegisterLocalization();
                RegisterContent();
            }

            var harmony = new Harmony("org.telremex.dsp.molecularhub");
            // Applies every Harmony patch class found in this assembly.
            harmony.PatchAll(typeof(Plugin).Assembly);
            HubCopyPaste.Install();
            HubText.Install();
            InserterBuildTipPatch.Install();
            // Hooked to Unity's per-canvas-render callback, in addition to the ForceHubSignStable
            // call made each frame in Update.
            UnityEngine.Canvas.willRenderCanvases += Patches.ForceHubSignStableRender;
            CompatProbe.Install();
            // Work that edits prefab descriptions is deferred to this event instead of running in
            // Awake.
            ProtoRegistry.onLoadingFinished += OnLoadingFinished;
            Log.LogInfo("Molecular Assembly Hub 0.1.9 loaded.");
        }

        void Update()
        {
            // These three calls run every frame, whether or not content registration succeeded.
            HotTune.Poll();
            Patches.ForceHubSignStable();
            CompatProbe.SelfTest();
            // With no registered item there is nothing to align, so both later passes are skipped.
            if (hubItem == null) return;

            // 存档载入后（GameMain.history 就绪）再对齐一次配方等级。
            if (!recipeTierRechecked && GameMain.history != null)
            {
                // The flag is set before the call, so an alignment that throws is not retried
                // every frame; the second block follows the same pattern.
                recipeTierRechecked = true;
                try { AlignRecipeTypeWithBlackMachine(); }
                catch (Exception e) { Log.LogWarning("运行时对齐配方等级失败（不影响生产）：" + e.Message); }
            }
            // 进游戏（主角色已生成）后再强制对齐一次，把枢纽拉到黑台 Mk.IV 的同一等级
            if (!recipeTierAlignedInGame && GameMain.mainPlayer != null)
            {
                recipeTierAlignedInGame = true;
                try { AlignRecipeTypeWithBlackMachine(); }
                catch (Exception e) { Log.LogWarning("进游戏后对齐配方等级失败（不影响生产）：" + e.Message); }
            }
        }

        private void LogPluginDir()
        {
            // 这里只做诊断日志，不写入任何图标资源。
            var pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log.LogInfo($"插件目录：{pluginFolder}");
        }

        private void RegisterLocalization()
        {
            HubText.Register();
        }

        private void RegisterContent()
        {
            var hubModel = RegisterHubModel();
            // Returning here leaves hubItem null and skips setting RuntimeItemId and
            // RuntimeRecipeId.
            if (hubModel == null)
            {
                Log.LogError("枢纽模型注册失败，已中止内容注册（避免注册出半残建筑把存档打崩）。");
                return;
            }

            // The recipe below reuses this position through item.GridIndex.
            var index = ProtoRegistry.GetGridIndex(2, 14, 1);
            var item = ProtoRegistry.RegisterItem(
                6007,
                "molecularHubName",
                "molecularHubDesc",
                "Icons/ItemRecipe/assembler-4",   // 借用制造台 Mk.IV 的图标
                index,
                50,                                // stackSize
                EItemType.Production,              // 生产建筑分类
                ProtoRegistry.GetDefaultIconDesc(HubConst.TintTeal, HubConst.TintGold));
            // From here on the code relies on item.ID rather than the requested 6007, and the log
            // line below prints both.
            hubItem = item;
            HubConst.RuntimeItemId = item.ID;   // 运行期全程使用真实 ID

            ProtoRegistry.AddModelToItemProto(hubModel, item, new[] { 1 }, 810);

            // The requirement arrays are parallel: 8 of item 2305, 16 of 1305 and 20 of 2014 make
            // one hub, so indices must line up.
            var hubRecipeReqItems = new[] { 2305, 1305, 2014 };
            var hubRecipeReqCounts = new[] { 8, 16, 20 };
            var hubRecipeResProto = new[] { item.ID };
            var hubRecipeResCounts = new[] { 1 };
            var recipe = ProtoRegistry.RegisterRecipe(
                163,
                ERecipeType.Assemble,              // 制造台配方
                240,                                // TimeSpend
                hubRecipeReqItems,
                hubRecipeReqCounts,
                hubRecipeResProto,
                hubRecipeResCounts,
                "molecularHubRecipeDesc",
                0,
                item.GridIndex,
                "molecularHubName",
                ""
            );
            // Stored next to RuntimeItemId so other code can look up the recipe by the ID actually
            // returned.
            HubConst.RuntimeRecipeId = recipe.ID;

            // Tech 1993 unlocks only the recipe just registered, passed by its returned ID rather
            // than 163.
            var tech = ProtoRegistry.RegisterTech(
                1993,
                "molecularHubName",
                "molecularHubTechDesc",
                "molecularHubTechConclusion",
                "Icons/ItemRecipe/assembler-4",     // 科技图标：借用制造台 Mk.IV（与物品一致）
                new[] { 1705 },
                new[] { 6006 },
                new[] { 2000 },
                18000000L,                          // 研究消耗哈希
                new[] { recipe.ID },
                HubConst.TechPosition               // position：科技树图标位置
            );
            // 保底：强制写一次前置科技
            tech.PreTechs = new[] { 1705 };
            // With implicit prerequisites cleared, 1705 is the only prerequisite left.
            tech.PreTechsImplicit = new int[0];

            Log.LogInfo($"已注册：请求 ID 物品 6007 / 配方 163；运行期真实 ID 物品 {item.ID} / 配方 {recipe.ID}；模型 666；科技 1993");

            // 打印出 LDB 里实际注册后的 ID，方便直接在游戏日志里核对有没有被别的模组占走。
            Log.LogInfo($"ID 自检：物品 {item.ID} / 模型 666（原版模型数 {LDB.models.dataArray.Length}，安全上界 {LDB.models.dataArray.Length + 64}）/ 配方 {recipe.ID} / 科技 1993");
        }

        /// <summary>
        /// 模型注册：以制造台 Mk.IV（模型 456）为底模做克隆，注册为模型 666，
        /// 并复制底模的耐久、对象类型、渲染类型、旋转对称与排序。
        /// 克隆前先做 ID 容量预检。
        /// </summary>
        private ModelProto RegisterHubModel()
        {
            // Model 456 supplies both the prefab path and the stats copied onto the clone.
            var baseModel = LDB.models.Select(456);
            if (baseModel == null)
            {
                Log.LogError($"找不到制造台 Mk.IV 的模型（model {456.ToString()}）！");
                return null;
            }

            // 先做容量预检：超出安全上界会造成存档崩溃。
            if (!CheckModelIdFits())
                return null;

            // The clone points at the base prefab with no material override, so its look matches
            // the base until FinalizeHubModel recolors it.
            var clone = ProtoRegistry.RegisterModel(
                666,
                baseModel.PrefabPath,     // 指向制造台 Mk.IV 的同一个 prefab
                null,                     // 材质稍后由 TintClone 统一染青金色
                0);
            // A null result is returned unchanged, and RegisterContent aborts on it.
            if (clone != null)
            {
                clone.HpMax = baseModel.HpMax;
                clone.HpUpgrade = baseModel.HpUpgrade;
                clone.HpRecover = baseModel.HpRecover;
                clone.ObjectType = baseModel.ObjectType;
                clone.RendererType = baseModel.RendererType;
                clone.RotSymmetry = baseModel.RotSymmetry;
                clone.Order = baseModel.Order;
            }

            return clone;
        }

        /// <summary>
        /// 容量预检：模型 ID 必须小于「原版模型数 + 64」，否则放弃注册模型。
        /// </summary>
        private bool CheckModelIdFits()
        {
            // Worked example: with 700 models the bound is 764 and 666 passes; with 600 it is 664
            // and the model is refused.
            int vanillaModelCount = LDB.models.dataArray.Length;
            int maxSafe = vanillaModelCount + 64;
            if (666 < maxSafe)
                return true;

            Log.LogError($"模型 ID 666 超出原版安全上界 {maxSafe}（= 原版模型数 {vanillaModelCount} + 64）。" +
                $"继续注册会让进入存档时抛 IndexOutOfRangeException，已放弃注册模型。" +
                $"请把 HubConst.ModelId 改成一个小于 {maxSafe} 的空闲值（例如原版最大模型 ID + 1）。");
            return false;
        }

        /// <summary>插件 DLL 所在目录</summary>
        public static string PluginDir
        {
            get
            {
                // Falls back to "." if the assembly location cannot be turned into a directory.
                try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
                catch { return "."; }
            }
        }

        /// <summary>
        /// 数据加载完成后触发（只执行一次）：
        /// 覆写枢纽的耗电/速度、设置属性表、对齐配方等级、把模型材质染成青金色，最后生成物品图标。
        /// </summary>
        private void OnLoadingFinished()
        {
            if (modelReady) return;
            // The flag is set before any step runs. Each step below has its own try, so one
            // failure still lets the later ones run.
            modelReady = true;

            // 覆写枢纽模型与物品 PrefabDesc 的耗电 / 速度
            try { AttachComponentDesc(hubItem); }
            catch (Exception e) { Log.LogError("挂载枢纽自定义组件失败：" + e); }

            // 写入枢纽属性表（DescFields）：耐久度 / 制造速度 / 工作功率 / 待机功率
            try { ApplyDescFields(); }
            catch (Exception e) { Log.LogWarning("设置物品属性表失败（不影响功能）：" + e.Message); }

            // 把枢纽工作时的配方等级对齐到「黑台 Mk.IV」
            try { AlignRecipeTypeWithBlackMachine(); }
            catch (Exception e) { Log.LogWarning("对齐黑台配方等级失败（不影响生产）：" + e.Message); }

            // 执行染色
            try { FinalizeHubModel(); }
            catch (Exception e) { Log.LogError("枢纽模型染色失败：" + e); }

            // 物品图标染色（失败不影响功能）
            try { HubIcon.Apply(hubItem); }
            catch (Exception e) { Log.LogWarning("生成青金色图标失败（不影响功能）：" + e.Message); }
        }

        /// <summary>
        /// 设置枢纽物品的属性表（DescFields）：
        /// 耐久度 / 制造速度 / 工作功率 / 待机功率。
        /// </summary>
        private void ApplyDescFields()
        {
            if (hubItem == null) return;
            // Replaces any existing array with these four field codes, in this order.
            hubItem.DescFields = new[] { 23, 22, 11, 12 };
            Log.LogInfo("已设置枢纽属性表：耐久度 / 制造速度 / 工作功率 / 待机功率（DescFields=[23,22,11,12]）。");
        }

        /// <summary>
        /// 对齐枢纽的工作配方等级：优先取物品 2318 的 assemblerRecipeType，
        /// 取不到时退回模型 456，再写入枢纽物品与模型 666 的 PrefabDesc。
        /// </summary>
        private void AlignRecipeTypeWithBlackMachine()
        {
            // Fallback chain: item 2318's prefabDesc, then model 456's, then Assemble.
            var type = ERecipeType.Assemble;    // 最终兜底
            var bmk4 = LDB.items.Select(2318);   // 黑台 Mk.IV
            if (bmk4 != null && bmk4.prefabDesc != null)
            {
                type = bmk4.prefabDesc.assemblerRecipeType;   // 以游戏返回值为准
            }
            else
            {
                var bmk4Model = LDB.models.Select(456);
                if (bmk4Model != null && bmk4Model.prefabDesc != null)
                    type = bmk4Model.prefabDesc.assemblerRecipeType;
            }
            HubConst.HubRecipeType = type;

            // 把枢纽物品和模型自带的 PrefabDesc.assemblerRecipeType 也写成同一值
            int syncedCount = 0;
            // syncedCount ends at 0, 1 or 2, depending on which PrefabDescs exist at call time.
            if (hubItem != null && hubItem.prefabDesc != null)
            {
                hubItem.prefabDesc.assemblerRecipeType = type;
                syncedCount++;
            }
            var hubModelProto = LDB.models.Select(666);
            if (hubModelProto != null && hubModelProto.prefabDesc != null)
            {
                hubModelProto.prefabDesc.assemblerRecipeType = type;
                syncedCount++;
            }
            Log.LogInfo($"配方等级对齐黑台：Mk.IV(物品{2318}/模型{456}) 运行期 assemblerRecipeType={(int)type}({type})，已写入枢纽 PrefabDesc {syncedCount} 处；生产速度仍为 slotSpeed=10000（1×，drive={(HotTune.VanillaDrive ? "vanilla" : "mod")}，未改动）");

            // 排错日志：列出几种制造台的最终配方等级，确认枢纽的等级跟黑台 Mk.IV 一致
            try
            {
                // Diagnostic only: each ID prints its recipe type as an int, or "null" when the
                // item or its prefabDesc is missing. Any exception here is swallowed.
                var ids = new[] { 2318, 2305, 2315, 2317, 2319, 6215 };
                string parts = "";
                for (int i = 0; i < ids.Length; i++)
                {
                    var p = LDB.items.Select(ids[i]);
                    parts += $"{ids[i]}={(p != null && p.prefabDesc != null ? ((int)p.prefabDesc.assemblerRecipeType).ToString() : "null")} ";
                }
                Log.LogInfo("各制造台运行期 assemblerRecipeType：" + parts.Trim());
            }
            catch { }
        }

        /// <summary>
        /// 把枢纽模型（666）的每个材质球（含各级 LOD）克隆成青金色进行染色（纯视觉）。
        /// </summary>
        private void FinalizeHubModel()
        {
            var model = LDB.models.Select(666);
            // Needs the prefab to exist; otherwise the error is logged and no material is touched.
            if (model == null || model.prefabDesc == null || model.prefabDesc.prefab == null)
            {
                Log.LogError("枢纽模型没有加载出 PrefabDesc，无法染色。");
                return;
            }

            var desc = model.prefabDesc;
            int tintedCount = 0;
            if (desc.materials != null)
            {
                // Each non-null material is replaced in place by a tinted copy. Null entries stay
                // null and are not counted.
                for (int i = 0; i < desc.materials.Length; i++)
                {
                    var mat = TintClone(desc.materials[i], i, desc.materials.Length);
                    if (mat != null)
                    {
                        desc.materials[i] = mat;
                        tintedCount++;
                    }
                }
            }
            if (desc.lodMaterials != null)
            {
                // LOD arrays are tinted the same way, with gold or teal picked by index within
                // each LOD array; null LOD arrays are skipped.
                for (int lod = 0; lod < desc.lodMaterials.Length; lod++)
                {
                    var lodMats = desc.lodMaterials[lod];
                    if (lodMats == null) continue;
                    for (int i = 0; i < lodMats.Length; i++)
                    {
                        var mat = TintClone(lodMats[i], i, lodMats.Length);
                        if (mat != null)
                        {
                            lodMats[i] = mat;
                            tintedCount++;
                        }
                    }
                }
            }
            // _lastTintedFields builds up across every TintClone call in this run, so it lists the
            // touched properties per material.
            Log.LogInfo($"枢纽模型已染成青金色（材质 {tintedCount} 份，含颜色字段 {_lastTintedFields}）");
        }

        /// <summary>排错用：最近一次染色实际遇到的材质颜色字段</summary>
        private string _lastTintedFields = "";

        private UnityEngine.Material TintClone(UnityEngine.Material src, int index, int count)
        {
            if (src == null) return null;
            // The copy constructor leaves the source material unmodified; only the copy is
            // recolored.
            var mat = new UnityEngine.Material(src);

            // count>1 时：末项 → TintGold，其余 → TintTeal。
            var tint = (count > 1 && index == count - 1) ? HubConst.TintGold : HubConst.TintTeal;
            var touched = new System.Collections.Generic.List<string>();
            // Only properties the shader declares are set; HasProperty skips the others, and
            // per-property exceptions are ignored.
            string[] shaderColorProps = new[] {
                "_Color",
                "_BaseColor",
                "_TintColor",
                "_TintColor1",
                "_RimColor",
                "_EmissionColor",
                "_LabColor7",
            };
            foreach (var prop in shaderColorProps)
            {
                try
                {
                    if (!mat.HasProperty(prop)) continue;
                    // The two tint properties get tint × 1.35. This scales all four channels
                    // including alpha, so components can exceed 1.
                    UnityEngine.Color c;
                    if (prop == "_TintColor" || prop == "_TintColor1")
                        c = tint * 1.35f;   // 高光字段提亮一点
                    else
                        c = tint;
                    mat.SetColor(prop, c);
                    touched.Add(prop);
                }
                catch { }
            }
            // Appends only while the string is under 200 characters, so it can pass 200 by one
            // entry. With two materials it reads like "_Color/_EmissionColor,_Color".
            if (_lastTintedFields.Length < 200)
                _lastTintedFields = (_lastTintedFields.Length == 0 ? "" : _lastTintedFields + ",") + string.Join("/", touched.ToArray());

            var orig = src.name;
            // The suffix makes the clone distinguishable from the source by name.
            mat.name = $"{orig}-molecularhub";
            return mat;
        }

        /// <summary>
        /// 覆写枢纽模型（666）与物品的 PrefabDesc：耗电与速度。
        /// </summary>
        private void AttachComponentDesc(ItemProto item)
        {
            if (item == null)
            {
                Log.LogError("枢纽物品为空，无法覆写耗电/速度！");
                return;
            }

            // The model may be missing; WriteEnergy is only called for the descriptors that exist.
            var model = LDB.models.Select(666);

            int ok = 0;
            // Each successful write returns 1, so ok counts 0–2; only 0 is treated as a failure.
            if (model != null && model.prefabDesc != null) ok += WriteEnergy(model.prefabDesc, $"模型 {666.ToString()}");
            if (item.prefabDesc != null) ok += WriteEnergy(item.prefabDesc, $"物品 {item.ID.ToString()}");
            if (ok == 0)
            {
                Log.LogError("枢纽 PrefabDesc 全都为空，耗电/速度无法覆写！");
                return;
            }
            // Worked numbers: 360000 J/tick × 60 / 1e6 = 21.6 MW, and 7200 × 60 / 1000 = 432.0 kW.
            Log.LogInfo($"枢纽：物品 {item.ID}，模型中 666，耗电 360000 J/tick（{360000L * 60.0 / 1e6:0.0} MW），待机 7200 J/tick（{7200L * 60.0 / 1000.0:0.0} kW），每槽速度 10000");
        }

        /// <summary>
        /// 统一写 PrefabDesc：耗电 + 速度 +（isAssembler/isPowerConsumer=true），并回读校验耗电。
        /// </summary>
        private int WriteEnergy(PrefabDesc desc, string what)
        {
            try
            {
                desc.workEnergyPerTick = 360000L;
                desc.idleEnergyPerTick = 7200L;
                // Both flags are forced on, whatever the descriptor held before.
                desc.isAssembler = true;
                desc.isPowerConsumer = true;
                desc.assemblerSpeed = 10000;   // 速度写 1× 基础值
                // Only the two energy fields are read back; speed and flags are not checked.
                if (desc.workEnergyPerTick == 360000L && desc.idleEnergyPerTick == 7200L)
                {
                    Log.LogInfo($"耗电已写入 {what} 的 PrefabDesc：工作 {desc.workEnergyPerTick} J/tick（{desc.workEnergyPerTick * 60.0 / 1e6:0.0} MW），待机 {desc.idleEnergyPerTick} J/tick（{desc.idleEnergyPerTick * 60.0 / 1000.0:0.0} kW）");
                    return 1;
                }
                Log.LogError($"{what} 的耗电回读不一致：期望 360000/7200，实际 {desc.workEnergyPerTick}/{desc.idleEnergyPerTick}");
            }
            catch (Exception e) { Log.LogError("覆写 " + what + " 的 PrefabDesc 失败：" + e.Message); }
            // Reached on a read-back mismatch or an exception, so the caller does not count this
            // descriptor.
            return 0;
        }

    }
}
