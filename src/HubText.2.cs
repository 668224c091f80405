/*
 * Feeds the mod's bilingual strings to the game in two ways: Register hands each Table entry to
 * LocalizationModule, passing the English text before the Chinese one, and Install adds Harmony
 * postfixes on Localization.Translate and ItemProto.GetPropValue. The Translate postfix overrides
 * results only for keys in Table, choosing the text by the current language id; the GetPropValue
 * postfix rewrites one description property of the hub item. Each patch is installed on its own,
 * so one missing target disables only that feature.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace DSPMolecularHub
{
    /// <summary>
    /// 把本模组新增且必须按语言显示的文案接进游戏自己的本地化通道。
    ///
    /// 文案在启动期经
    /// CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation
    /// 注册，并以后缀补丁挂到游戏的 Localization.Translate 上：
    /// 键命中本模组文案表时按当前语言返回中文或英文。
    /// </summary>
    internal static class HubText
    {
        /// <summary>枢纽条目描述字段中表示装配速度的属性索引</summary>
        private const int PropIndexAssemblerSpeed = 22;

        /// <summary>
        /// Set before patching so a second Install call is a no-op even if the first patching
        /// failed.
        /// </summary>
        private static bool installed;

        /// <summary>把本模组的静态文案登记进 LocalizationModule。（启动期调用）</summary>
        internal static void Register()
        {
            // A failure on one key is logged and the remaining keys are still registered.
            foreach (KeyValuePair<string, string[]> kv in Table)
            {
                try
                {
                    CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation(
                        kv.Key, kv.Value[1], kv.Value[0], "");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("注册文案失败 " + kv.Key + "：" + ex.Message);
                }
            }
        }

        /// <summary>把两处补丁接到游戏上。（启动期调用，安装一次）</summary>
        internal static void Install()
        {
            if (installed) { return; }
            installed = true;
            Harmony harmony = new Harmony("org.telremex.dsp.molecularhub.text");
            TryInstall(harmony, typeof(Localization), "Translate", new Type[] { typeof(string) }, "PostfixTranslate");
            TryInstall(harmony, typeof(ItemProto), "GetPropValue", new Type[] { typeof(int), typeof(StringBuilder), typeof(int) }, "PostfixGetPropValue");
        }

        /// <summary>
        /// The target is resolved by exact parameter types and the postfix by name among HubText's
        /// private static methods; a missing target or any exception logs a warning and leaves that
        /// method unpatched.
        /// </summary>
        private static void TryInstall(Harmony harmony, Type type, string method, Type[] args, string postfix)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method, args);
                if (target == null) { Plugin.Log.LogWarning("[text] 找不到补丁目标：" + type.Name + "." + method); return; }
                MethodInfo patch = typeof(HubText).GetMethod(postfix, BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(patch));
                Plugin.Log.LogInfo("[text] 已补丁：" + type.Name + "." + method);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[text] 补丁 " + method + " 失败（该功能降级）：" + ex.Message);
            }
        }

        /// <summary>
        /// 用模组文案表覆盖 Localization.Translate 的返回值，
        /// 键未命中即原样放行（其它模组与游戏自己的文案互不干扰）。
        /// </summary>
        private static void PostfixTranslate(string s, ref string __result)
        {
            if (s == null) { return; }
            string[] pair;
            if (!Table.TryGetValue(s, out pair)) { return; }
            // LCID 2052 selects index 0, the Chinese text; every other language gets index 1, the
            // English text.
            __result = Localization.CurrentLanguageLCID == 2052 ? pair[0] : pair[1];
        }

        /// <summary>
        /// ItemProto.GetPropValue 的后缀：枢纽条目中装配速度那一项显示为「1x8」。
        /// </summary>
        private static void PostfixGetPropValue(ItemProto __instance, int index, ref string __result)
        {
            // desc[index] holds a property id; only entries equal to PropIndexAssemblerSpeed on
            // the hub item are rewritten. Example: DescFields with 22 at position 3 makes
            // GetPropValue(3, ...) return "1x8", while other positions keep the game's value.
            if (__instance == null || __instance.ID != HubConst.RuntimeItemId) { return; }
            int[] desc = __instance.DescFields;
            if (desc == null || index < 0 || index >= desc.Length) { return; }
            if (desc[index] != PropIndexAssemblerSpeed) { return; }
            __result = "1x8";
        }

        // ---- 文案表（每条：{ 中文, English }）；键即文案 id ----
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "molecularHubName", new[] { "分子装配枢纽", "Molecular Assembly Hub" } },
            { "molecularHubNameRecipe", new[] { "分子装配枢纽", "Molecular Assembly Hub" } },
            { "molecularHubRecipeDesc", new[] { "分子装配枢纽", "Molecular Assembly Hub" } },
            { "molecularHubDesc", new[] { "把八道工序折叠进一台建筑：八个配方槽共用一条分子级内部总线，任一槽的产物无需传送带即可被其它槽直接取用，八条工序并行运行。",
                "Folds eight production steps into one building. The eight recipe slots share a molecular-level internal bus: any slot's product feeds the other slots directly, without belts — eight processes run in parallel." } },
            { "molecularHubTechDesc", new[] { "分子装配把宏观的物流问题降维成微观的搬运问题：分子筛先把原料拆解成分子单元，分子轨道再携带这些单元在八个装配腔之间转移、就位、键合，产物在同一腔内直接进入下一道工序。通道本身即分子级，因此不需要传送带。",
                "Molecular assembly reduces macro logistics to micro transport: molecular sieves break feedstock into molecular units, and molecular orbitals carry them between eight assembly chambers to be positioned and bonded. A product passes into the next step within the same chamber — the channel itself is molecular, so no belts are needed." } },
            { "molecularHubTechConclusion", new[] { "解锁：分子装配枢纽——用分子轨道取代传送带，把八道工序装进一台机器。",
                "Unlocks: Molecular Assembly Hub — replacing belts with molecular orbitals to fit eight processes into one machine." } },
            { "molecularHubCopyMessage", new[] { "已复制分子装配枢纽的 8 条槽位配方", "Copied 8 slot recipes of the Molecular Assembly Hub" } },
            { "molecularHubPasteMessage", new[] { "已粘贴 8 条槽位配方到分子装配枢纽", "Pasted 8 slot recipes to the Molecular Assembly Hub" } },
        };
    }
}
