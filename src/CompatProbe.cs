/*
 * Stops a CommonAPI Select postfix from running by giving it a Harmony prefix, then logs once how
 * many of three database Select lookups threw. Install and SelfTest each run their body at most
 * once, guarded by static flags, while SelfTest keeps a start time and call counter across calls.
 */
using System;
using HarmonyLib;

namespace DSPMolecularHub
{
    // 停用 CommonAPI 在 ProtoSet.Select 上的后缀 ChangeSelectDefault，随后自检 Select 是否仍抛异常。
    internal static class CompatProbe
    {
        private static DateTime startedUtc = DateTime.MinValue;
        private static bool installed, selfTestDone;
        private static int frames;

        public static void Install()
        {
            if (installed) return;
            // The flag is set before the try, so a failed or skipped install is never retried.
            installed = true;
            try
            {
                var t = AccessTools.TypeByName("CommonAPI.Patches.ProtoSet_Patch");
                if (t == null) { Plugin.Log.LogWarning("[compat-probe] 未找到 CommonAPI.Patches.ProtoSet_Patch（CommonAPI 未安装？），跳过"); return; }
                var m = AccessTools.Method(t, "ChangeSelectDefault");
                if (m == null) { Plugin.Log.LogWarning("[compat-probe] 未找到 ChangeSelectDefault，跳过"); return; }
                new Harmony("org.telremex.dsp.molecularhub.compatprobe").Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(CompatProbe), nameof(SkipBrokenPostfix))));
                Plugin.Log.LogInfo("[compat-probe] 已停用 CommonAPI 的 Select 后缀 ChangeSelectDefault（它在 0.10.35.29151 上无条件抛 NRE；本环境没有移除任何原版 proto，停用无副作用）");
            }
            catch (Exception e) { Plugin.Log.LogError("[compat-probe] 安装失败：" + e); }
        }

        /// <summary>
        /// A Harmony prefix that returns false makes Harmony skip the patched method's body.
        /// </summary>
        public static bool SkipBrokenPostfix() { return false; }

        public static void SelfTest()
        {
            if (selfTestDone) return;
            // MinValue means not started, so the clock begins at the first SelfTest call.
            if (startedUtc == DateTime.MinValue) startedUtc = DateTime.UtcNow;
            // Only every 30th call goes on: calls 0, 30, 60 and so on.
            if ((frames++ % 30) != 0) return;
            double sec = (DateTime.UtcNow - startedUtc).TotalSeconds;
            bool inGame = false;
            try { inGame = GameMain.data != null; } catch { }
            if (!inGame && sec < 10) return;             // 未进入游戏时先等待 10 秒
            int faults = 0;
            ItemProto ore = null, hub = null; RecipeProto rec = null;
            // Each lookup is caught on its own, so faults counts the throwing calls, from 0 to 3.
            try { ore = LDB.items.Select(1001); } catch { faults++; }
            try { hub = LDB.items.Select(HubConst.RuntimeItemId); } catch { faults++; }
            try { rec = LDB.recipes.Select(HubConst.RuntimeRecipeId); } catch { faults++; }
            // While the hub item is null, the test retries until 60 seconds have passed and then
            // reports anyway.
            if (hub == null && sec < 60) return;          // 等运行期型录并入后再下结论
            // The flag is set before logging, so an error while logging does not repeat the test.
            selfTestDone = true;
            try { Plugin.Log.LogInfo("[compat-probe] Select 自检：异常 " + faults + " 次（关键指标，应为 0）；铁块1001=" + (ore == null ? "null" : "ok") + "；枢纽物品" + HubConst.RuntimeItemId + "=" + (hub == null ? "null" : "ok") + "；枢纽配方" + HubConst.RuntimeRecipeId + "=" + (rec == null ? "null" : "ok") + "；游戏内=" + inGame + "，用时 " + (int)sec + "s"); }
            catch (Exception e) { Plugin.Log.LogError("[compat-probe] 自检输出失败：" + e); }
        }
    }
}
