/*
 * Keeps the hub's advertised entityNeeds and the careNeeds flag of inserters whose insertTarget is
 * a hub in step with NeedsEnabled. A Harmony postfix on FactorySystem.SetInserterInsertTarget
 * reacts after the game assigns a target, while RebindInserters and RebindAll do the same for one
 * hub or a whole factory. With the switch off, each of these ends in RestoreVanillaInserters,
 * which zeroes the hub's needs and clears careNeeds. With it on, they call PushNeedsToEntity and
 * set careNeeds. A per-factory set of marked hub entities is kept by MarkHub, UnmarkHub,
 * ClearFactory and ClearAll and is queried by IsHubTarget.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DSPMolecularHub
{
    // ========================================================================
    //  分拣器 careNeeds + 枢纽 entityNeeds 广告。
    //
    //  原版分拣器设置目标后会重算 careNeeds，所以必须在其之后覆盖。
    //
    //  NeedsEnabled 关闭时：清空枢纽 needs，并把指向枢纽的分拣器 careNeeds
    //  关掉，回到原版入库逻辑。
    //  NeedsEnabled 开启时：推送枢纽广告，并为指向枢纽的分拣器打开 careNeeds。
    // ========================================================================

    internal static class InserterNeeds
    {
        // 开关恒关：现阶段保留代码入口只为暴露接口给未来逻辑使用。
        internal static readonly bool NeedsEnabled = false;

        // 回退到原版：
        //   1) 枢纽 needs 清零
        //   2) 所有指向枢纽的分拣器 careNeeds=false，回到原版入库逻辑
        internal static void RestoreVanillaInserters(PlanetFactory factory, int hubEntityId)
        {
            if (factory == null || factory.factorySystem == null || hubEntityId <= 0) return;

            // 枢纽 needs 先清零。
            if (factory.entityNeeds != null && hubEntityId < factory.entityNeeds.Length && factory.entityNeeds[hubEntityId] != null)
            {
                var nd = factory.entityNeeds[hubEntityId];
                // Every slot of the hub's needs array is zeroed in place. The array itself stays
                // attached to the entity.
                for (int i = 0; i < nd.Length; i++) nd[i] = 0;
            }

            // 扫描所有分拣器，辨认 insertTarget==枢纽 的关 careNeeds。
            FactorySystem fs = factory.factorySystem;
            if (fs.inserterPool == null) return;
            // The loop is bounded by both the cursor and the pool length. Slot 0 is skipped
            // because ids start at 1.
            int end = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
            int restored = 0;
            for (int i = 1; i < end; i++)
            {
                var ins = fs.inserterPool[i];
                // An id mismatch marks an unused slot. Inserters already off are skipped, so
                // repeated calls change nothing.
                if (ins.id != i || ins.insertTarget != hubEntityId || !ins.careNeeds) continue;
                ins.careNeeds = false; // ins.needs 保留
                // The modified local copy is written back so the change lands in the pool entry.
                fs.inserterPool[i] = ins;
                restored++;
            }
            if (restored > 0)
            {
                // rebindLogs is shared with RebindInserters, so the two together print at most 20
                // of these lines.
                if (rebindLogs++ < 20) Plugin.Log.LogInfo(
                    $"[needs] 枢纽 {hubEntityId}：{restored} 个分拣器恢复原版入库逻辑（careNeeds=false，广告已清空）");
            }
        }

        // 按工厂记录已标记的枢纽实体
        private static readonly Dictionary<PlanetFactory, HashSet<int>> hubs =
            new Dictionary<PlanetFactory, HashSet<int>>();

        internal static void MarkHub(PlanetFactory factory, int entityId)
        {
            if (factory == null || entityId <= 0) return;
            HashSet<int> set;
            if (!hubs.TryGetValue(factory, out set))
            {
                set = new HashSet<int>();
                hubs[factory] = set;
            }
            // HashSet.Add returns false for an id that is already marked, so marking the same hub
            // again does not rebind.
            if (set.Add(entityId)) RebindInserters(factory, entityId);
        }

        internal static void UnmarkHub(PlanetFactory factory, int entityId)
        {
            HashSet<int> set;
            // Only the record is removed. Inserters and needs of that entity are left as they are.
            if (factory != null && hubs.TryGetValue(factory, out set)) set.Remove(entityId);
        }

        internal static void ClearAll() { hubs.Clear(); }

        internal static void ClearFactory(PlanetFactory factory)
        {
            if (factory != null) hubs.Remove(factory);
        }

        internal static bool IsHubTarget(PlanetFactory factory, int entityId)
        {
            HashSet<int> set;
            return factory != null && entityId > 0 && hubs.TryGetValue(factory, out set) && set.Contains(entityId);
        }

        // 仅靠 insertTarget 辨认枢纽分拣器
        internal static void RebindInserters(PlanetFactory factory, int hubEntityId)
        {
            if (factory == null || factory.factorySystem == null || hubEntityId <= 0) return;
            FactorySystem fs = factory.factorySystem;
            if (fs.inserterPool == null) return;
            // A marked entity that HubRegistry does not know is left untouched.
            var hub = HubRegistry.FindByEntity(factory, hubEntityId);
            if (hub == null) return;

            if (!NeedsEnabled)
            {
                // 只处理 insertTarget==hubEntityId 的分拣器，其它一律不碰。
                RestoreVanillaInserters(factory, hubEntityId);
                return;
            }

            // The hub's needs are pushed before any inserter starts caring about them.
            hub.PushNeedsToEntity();

            int opened = 0;
            int end = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
            for (int i = 1; i < end; i++)
            {
                InserterComponent ins = fs.inserterPool[i];
                if (ins.id != i || ins.insertTarget != hubEntityId || ins.careNeeds) continue;
                ins.careNeeds = true; // ins.needs 保留
                fs.inserterPool[i] = ins;
                opened++;
            }
            if (opened > 0 && rebindLogs++ < 20)
            {
                Plugin.Log.LogInfo(
                    $"[needs] 枢纽 {hubEntityId}：为 {opened} 个分拣器打开 careNeeds，广告={JoinItems(hub.BuildAdvertisedNeeds())}");
            }
        }

        // 新档/读档：扫全部分拣器
        internal static void RebindAll(PlanetFactory factory)
        {
            if (factory == null || factory.factorySystem == null) return;
            FactorySystem fs = factory.factorySystem;
            if (fs.inserterPool == null) return;
            if (!NeedsEnabled)
            {
                // With the switch off, only hubs in the registry that belong to this factory are
                // restored.
                List<HubComponent> hubList = HubRegistry.All;
                if (hubList != null)
                {
                    for (int i = 0; i < hubList.Count; i++)
                    {
                        HubComponent h = hubList[i];
                        if (h != null && h.Factory == factory && h.entityId > 0)
                            RestoreVanillaInserters(factory, h.entityId);
                    }
                }
                return;
            }

            int opened = 0;
            int end = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
            for (int i = 1; i < end; i++)
            {
                InserterComponent ins = fs.inserterPool[i];
                if (ins.id != i || ins.insertTarget <= 0) continue;
                HubComponent hub = HubRegistry.FindByEntity(factory, ins.insertTarget);
                if (hub == null) continue;
                // The push happens once per inserter that points at a hub, so a hub with three
                // such inserters pushes three times.
                hub.PushNeedsToEntity();
                if (!ins.careNeeds)
                {
                    ins.careNeeds = true;
                    fs.inserterPool[i] = ins;
                    opened++;
                }
            }
            if (opened > 0)
                Plugin.Log.LogInfo($"[needs] 读档兜底：为 {opened} 个指向枢纽的分拣器补开 careNeeds");
        }

        internal static void RefreshAll()
        {
            if (!NeedsEnabled) return;
            List<HubComponent> all = HubRegistry.All;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                HubComponent h = all[i];
                if (h == null || h.entityId <= 0) continue;
                // Each hub gets its own try block, so one failing push does not stop the rest.
                // Warnings are capped at five in total.
                try { h.PushNeedsToEntity(); }
                catch (Exception ex) { if (errorLogs++ < 5) Plugin.Log.LogWarning("[needs] 刷新广告失败：" + ex.Message); }
            }
        }

        internal static string JoinItems(int[] array)
        {
            if (array == null || array.Length == 0) return "空";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(48);
            for (int i = 0; i < array.Length; i++)
            {
                // Non-positive ids are skipped. [0, 1101, -1, 1102] gives "1101,1102", and an
                // array with no positive id gives an empty string, not "空".
                if (array[i] <= 0) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(array[i]);
            }
            return sb.ToString();
        }

        private static int errorLogs;
        private static int rebindLogs;
    }

    // SetInserterInsertTarget 完成后按开关处理指向枢纽的分拣器 careNeeds。
    [HarmonyPatch]
    internal static class InserterNeedsPatch
    {
        [HarmonyPatch(typeof(FactorySystem), "SetInserterInsertTarget")]
        [HarmonyPostfix]
        public static void SetInserterInsertTarget_Postfix(FactorySystem __instance, int inserterId, int insertTarget, int offset)
        {
            try
            {
                if (__instance == null || inserterId <= 0 || insertTarget <= 0) return;
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.entityPool == null || insertTarget >= factory.entityPool.Length) return;
                // The entity slot's id must equal the target, which rules out a freed entity.
                if (factory.entityPool[insertTarget].id != insertTarget) return;
                HubComponent hub = HubRegistry.FindByEntity(factory, insertTarget);
                if (hub == null) return;

                if (!InserterNeeds.NeedsEnabled)
                {
                    // This rescans every inserter aimed at the hub, not only the one just
                    // retargeted.
                    InserterNeeds.RestoreVanillaInserters(factory, insertTarget);
                    return;
                }

                hub.PushNeedsToEntity();
                // The inserter id is checked against the pool bounds and its slot id before the
                // flag is set.
                if (__instance.inserterPool != null && inserterId < __instance.inserterPool.Length && __instance.inserterPool[inserterId].id == inserterId &&
                    !__instance.inserterPool[inserterId].careNeeds)
                {
                    InserterComponent ins = __instance.inserterPool[inserterId];
                    ins.careNeeds = true;
                    __instance.inserterPool[inserterId] = ins;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at most five times, and the exception never reaches the
                // game's own call.
                if (InsertPatchErrors++ < 5) Plugin.Log.LogWarning("[needs] SetInserterInsertTarget postfix 失败：" + ex.Message);
            }
        }

        private static int InsertPatchErrors;
    }
}
