/*
 * Two Harmony prefixes route inserter deliveries into registered hub entities. Before each
 * inserter tick, every hub rebinds its entity needs. When an inserter then inserts into an entity
 * whose proto matches the runtime hub item, that entity's assemblerId is pointed at the hub's
 * interface slot. Accepted input items go straight into the hub instead of through the game's own
 * logic. Both prefixes do nothing while HotTune.InsertFix is off.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPMolecularHub
{
    /// <summary>
    /// 修正分拣器向分子容器送货的路径。
    /// - Prefix@FactorySystem.GameTickInserters（优先级 800）：每帧先重新绑定
    ///   所有容器实体的 entityNeeds。
    /// - Prefix@PlanetFactory.InsertInto（优先级 800）：目标为已登记的分子容器实体时，
    ///   把 entityPool[e].assemblerId 校正为本座接口槽；若物品是本座入口物品，
    ///   则直接送入容器并返回送入数量，跳过原逻辑。
    /// 两处补丁均受 HotTune.InsertFix 开关控制。
    /// </summary>
    [HarmonyPatch]
    internal static class InsertFixNeedsPatch
    {
        [HarmonyPatch(typeof(FactorySystem), "GameTickInserters", new[] { typeof(long), typeof(bool) })]
        [HarmonyPriority(800)]
        [HarmonyPrefix]
        public static void GameTickInserters_Prefix()
        {
            if (!HotTune.InsertFix) { return; }
            // Exceptions are logged and swallowed, so a bind failure never aborts the inserter
            // tick.
            try { HubRegistry.BindEntityNeedsAll(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[insertfix] 绑定 entityNeeds 失败：" + ex.Message); }
        }
    }

    [HarmonyPatch]
    internal static class InsertFixInsertIntoPatch
    {
        private static MethodBase TargetMethod()
        {
            // Harmony calls this to pick the InsertInto overload whose last parameter is the
            // by-ref remainInc byte.
            return typeof(PlanetFactory).GetMethod("InsertInto", new[]
            {
                typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType()
            });
        }

        [HarmonyPriority(800)]
        [HarmonyPrefix]
        public static bool InsertInto_Prefix(PlanetFactory __instance, int entityId, int offset, int itemId,
                                             byte itemCount, byte itemInc, ref byte remainInc, ref int __result)
        {
            // Returning true lets the original InsertInto run; every guard here falls back to it.
            if (!HotTune.InsertFix || itemCount == 0 || itemId <= 0) { return true; }
            if (__instance == null || __instance.entityPool == null) { return true; }
            if (entityId <= 0 || entityId >= __instance.entityPool.Length) { return true; }
            // protoId 短路：非分子容器零开销直通
            if (HubConst.RuntimeItemId == 0 || __instance.entityPool[entityId].protoId != HubConst.RuntimeItemId) { return true; }
            HubComponent hc = HubRegistry.FindByEntity(__instance, entityId); // 按实体查找本座
            if (hc == null) { return true; }                                  // 未注册：原逻辑不动
            int slot = hc.InterfacePoolId;
            if (slot <= 0) { return true; }                                   // 座未挂：原逻辑不动
            // Rewriting assemblerId keeps the original logic, which still runs for non-input
            // items, aimed at the hub's interface assembler.
            if (__instance.entityPool[entityId].assemblerId != slot)          // 本座接口位陈旧
            {
                __instance.entityPool[entityId].assemblerId = slot;           // 按命名必须指向本座接口槽
            }
            if (hc.IsHubInputItem(itemId))
            {
                int putIn = hc.TryInsertBusItem(itemId, itemCount);
                remainInc = 0;                                                // 不带增产剂
                // __result carries the amount the hub actually took, which may be less than
                // itemCount, and returning false skips the original method.
                __result = putIn;
                hc.NoteInsertFix(itemId, putIn);
                return false;
            }
            return true;                                                      // 非入口物品：原逻辑不动
        }
    }
}
