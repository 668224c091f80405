/*
 * Provides the hub's display strings in Chinese and English. Register hands each table entry to
 * CommonAPI's localization module. Install adds two Harmony postfixes: one makes
 * Localization.Translate return the table text for any key in Table by the current language, and
 * the other replaces the hub item's assembler-speed property text. Install patches once per
 * process, and any patch that fails is logged and skipped without stopping the other.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;

namespace DSPMolecularHub
{
    // 文案层：
    //   1) 全部文案通过 CommonAPI ModLocalization 注册（英文、中文）。
    //   2) Harmony 后缀拦 Localization.Translate，表内的键按当前语言直接输出；
    //      另拦 ItemProto.GetPropValue，改写枢纽的装配速度属性行。
    internal static class HubText
    {
        /// <summary>
        /// PostfixGetPropValue compares DescFields entries with this value to find the hub's
        /// assembler-speed row.
        /// </summary>
        private const int PropIndexAssemblerSpeed = 22;

        /// <summary>
        /// Each value is a pair: index 0 is Chinese and index 1 is English. Register and
        /// PostfixTranslate both rely on this order.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            // 枢纽本体名称
            { "molecularHubName",       new[] { "分子装配枢纽", "Molecular Assembly Hub" } },

            // 配方名、配方描述、物品描述
            { "molecularHubNameRecipe", new[] { "分子装配枢纽", "Molecular Assembly Hub" } }, // 和 molecularHubName 共用一份译名
            { "molecularHubRecipeDesc", new[] { "分子装配枢纽", "Molecular Assembly Hub" } },
            { "molecularHubDesc",       new[] { "把八道工序折叠进一台建筑：八个配方槽共用一条分子级内部总线，任一槽的产物无需传送带即可被其它槽直接取用，八条工序并行运行。",
                                                "Folds eight production steps into one building. The eight recipe slots share a molecular-level internal bus: any slot's product feeds the other slots directly, without belts — eight processes run in parallel." } },

            { "molecularHubTechDesc",
              new[] { "分子装配把宏观的物流问题降维成微观的搬运问题：分子筛先把原料拆解成分子单元，分子轨道再携带这些单元在八个装配腔之间转移、就位、键合，产物在同一腔内直接进入下一道工序。通道本身即分子级，因此不需要传送带。",
                      "Molecular assembly reduces macro logistics to micro transport: molecular sieves break feedstock into molecular units, and molecular orbitals carry them between eight assembly chambers to be positioned and bonded. A product passes into the next step within the same chamber — the channel itself is molecular, so no belts are needed." } }, // 科技简介
            { "molecularHubTechConclusion",
              new[] { "解锁：分子装配枢纽——用分子轨道取代传送带，把八道工序装进一台机器。",
                      "Unlocks: Molecular Assembly Hub — replacing belts with molecular orbitals to fit eight processes into one machine." } }, // 科技结论

            // 复制/粘贴槽位配方提示
            { "molecularHubCopyMessage",
              new[] { "已复制分子装配枢纽的 8 条槽位配方", "Copied 8 slot recipes of the Molecular Assembly Hub" } },
            { "molecularHubPasteMessage",
              new[] { "已粘贴 8 条槽位配方到分子装配枢纽", "Pasted 8 slot recipes to the Molecular Assembly Hub" } },
        };

        private static bool installed;

        // 用 CommonAPI 注册表内全部文案（英文、中文），单条失败只记警告。
        internal static void Register()
        {
            foreach (KeyValuePair<string, string[]> kv in Table)
            {
                try
                {
                    // Passes the English text (index 1) before the Chinese text (index 0); the
                    // last argument is an empty string.
                    LocalizationModule.RegisterTranslation(kv.Key, kv.Value[1], kv.Value[0], "");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("注册文案失败 " + kv.Key + "：" + e.Message);
                }
            }
        }

        // 补丁失败时 TryInstall 捕获异常后降级即可，不影响其它功能
        internal static void Install()
        {
            // The flag is set before patching, so a failed patch is not tried again by a second
            // Install call.
            if (installed) return;
            installed = true;

            Harmony harmony = new Harmony("org.telremex.dsp.molecularhub.text");
            TryInstall(harmony, typeof(Localization), "Translate", new[] { typeof(string) }, nameof(PostfixTranslate));
            // The target is found by its exact parameter types (int, StringBuilder, int); if none
            // matches, TryInstall logs a warning and skips it.
            TryInstall(harmony, typeof(ItemProto), "GetPropValue", new[] { typeof(int), typeof(StringBuilder), typeof(int) }, nameof(PostfixGetPropValue));
        }

        private static void TryInstall(Harmony harmony, Type type, string method, Type[] args, string postfix)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, method, args);
                if (original == null) { Plugin.Log.LogWarning("[text] 找不到补丁目标：" + type.Name + "." + method); return; }
                // The postfix is found by name among HubText's static non-public methods, so a
                // renamed handler would not be found.
                MethodInfo post = typeof(HubText).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(original, postfix: new HarmonyMethod(post));
                Plugin.Log.LogInfo("[text] 已补丁：" + type.Name + "." + method);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[text] 补丁 " + method + " 失败（该功能降级）：" + e.Message);
            }
        }

        // 表内的键按当前语言输出（2052 = 简体中文，其余用英文）；其它键不动。
        private static void PostfixTranslate(string s, ref string __result)
        {
            string[] pair;
            // A null key, or a key not in Table, leaves the game's own translation in place.
            if (s == null || !Table.TryGetValue(s, out pair)) return;
            __result = Localization.CurrentLanguageLCID == 2052 ? pair[0] : pair[1];
        }

        // 枢纽物品的装配速度属性行固定显示「1x8」；其它物品走原版取值。
        private static void PostfixGetPropValue(ItemProto __instance, int index, ref string __result)
        {
            // Only the hub's runtime item id is changed; every other item keeps its own value.
            if (__instance == null || __instance.ID != HubConst.RuntimeItemId) return;
            int[] fields = __instance.DescFields;
            if (fields == null || index < 0 || index >= fields.Length) return;
            // Only the row whose field id marks assembler speed is overwritten; other rows of the
            // hub item keep their own value.
            if (fields[index] == PropIndexAssemblerSpeed) __result = "1x8";
        }
    }
}
