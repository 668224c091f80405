/*
 * Harmony patches on UIStorageWindow block the filter buttons, the capacity slider and sorting
 * when the open window shows hub storage. A postfix sets that storage's type back to Filtered
 * after the window switches storage. Hub storage is recognized by looking up the window's
 * storageId in HubRegistry on the player's factory, or on the local planet's factory when there is
 * no player. Each prefix returns Allow's result, and false makes Harmony skip the original
 * handler.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>枢纽仓库在原版 UI 里暴露的原生交互。全部拦掉——
    /// 玩家在这里改分配表会被枢纽覆盖，彻底关掉干净。</summary>
    [HarmonyPatch]
    internal static class StorageWindowGuardPatch
    {
        /// <summary>
        /// Shared cap for block and failure log lines together. After 20 they stop, though the
        /// counter keeps increasing.
        /// </summary>
        private static int blockedLogs = 0;

        private static bool IsHubStorage(UIStorageWindow window)
        {
            // A storageId of 0 or less means no storage is shown.
            if (window == null || window.storageId <= 0) return false;
            PlanetFactory factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : GameMain.localPlanet?.factory;
            if (factory == null) return false;
            return HubRegistry.FindByStorageId(factory, window.storageId) != null;
        }

        private static bool Allow(UIStorageWindow window, string what)
        {
            try
            {
                // Returning true runs the original handler, so non-hub windows are never affected.
                if (!IsHubStorage(window) || HotTune.Debug) return true;   // debug=1 时放行原版按钮，便于观察
                if (blockedLogs++ < 20) Plugin.Log.LogInfo($"[ui] 已拦截枢纽仓库的「{what}」操作（避免破坏分配表；debug=1 可临时放行）");
                return false;
            }
            catch (Exception ex)
            {
                if (blockedLogs++ < 20) Plugin.Log.LogWarning($"[ui] 拦截仓库操作失败：{ex.Message}");
                // On an error the original handler runs, so a failed check does not block ordinary
                // storage windows.
                return true;
            }
        }

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton0Click"), HarmonyPrefix]
        public static bool OnFilterButton0Click_Prefix(UIStorageWindow __instance, int obj) => Allow(__instance, "筛选器");

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton1Click"), HarmonyPrefix]
        public static bool OnFilterButton1Click_Prefix(UIStorageWindow __instance, int obj) => Allow(__instance, "筛选器");

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton2Click"), HarmonyPrefix]
        public static bool OnFilterButton2Click_Prefix(UIStorageWindow __instance, int obj) => Allow(__instance, "筛选器");

        [HarmonyPatch(typeof(UIStorageWindow), "OnFilterButton3Click"), HarmonyPrefix]
        public static bool OnFilterButton3Click_Prefix(UIStorageWindow __instance, int obj) => Allow(__instance, "筛选器");

        [HarmonyPatch(typeof(UIStorageWindow), "OnBansSliderValueChange"), HarmonyPrefix]
        public static bool OnBansSliderValueChange_Prefix(UIStorageWindow __instance, float value) => Allow(__instance, "容量滑块");

        [HarmonyPatch(typeof(UIStorageWindow), "OnSortClick"), HarmonyPrefix]
        public static bool OnSortClick_Prefix(UIStorageWindow __instance) => Allow(__instance, "整理");

        /// <summary>兜底：原版 UIStorageWindow.OnStorageIdChange 会改掉 factoryStorage.storagePool[id].type，
        /// 这里把它恢复成 Filtered。只改 type 字段，不碰仓库内容。</summary>
        [HarmonyPatch(typeof(UIStorageWindow), "OnStorageIdChange"), HarmonyPostfix]
        public static void OnStorageIdChange_Postfix(UIStorageWindow __instance)
        {
            try
            {
                if (!IsHubStorage(__instance)) return;
                PlanetFactory factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : GameMain.localPlanet?.factory;
                if (factory?.factoryStorage == null || factory.factoryStorage.storagePool == null) return;
                int id = __instance.storageId;
                // The bounds and null checks keep an out-of-range or empty pool slot from
                // throwing; only a type other than Filtered is rewritten, and the contents stay
                // untouched.
                if (id > 0 && id < factory.factoryStorage.storagePool.Length && factory.factoryStorage.storagePool[id] != null
                    && factory.factoryStorage.storagePool[id].type != EStorageType.Filtered)
                {
                    factory.factoryStorage.storagePool[id].type = EStorageType.Filtered;
                    Plugin.Log.LogWarning($"[ui] 枢纽仓库 storageId={id} 的 type 被原版改回，已恢复 Filtered");
                }
            }
            catch (Exception ex)
            {
                if (blockedLogs++ < 20) Plugin.Log.LogWarning($"[ui] 恢复仓库 type 失败：{ex.Message}");
            }
        }
    }
}
