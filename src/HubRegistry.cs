/*
 * Tracks hub components in two structures: a per-factory map from entity id to hub, and a flat
 * list spanning all factories. Registration, removal and clears update both together and mark or
 * unmark the entity in InserterNeeds. Lookups treat the factory's entityPool as authoritative: a
 * dead entity is never a hub, stale entries are removed when found, and a live but unregistered
 * hub building is registered on demand through EnsureHub. Three cleanup passes scan the assembler
 * pool for components their entity does not point back to. Save registers and exports every hub on
 * a planet into a section keyed by galaxy seed and planet index, and ApplySaved restores hubs from
 * the matching pending section.
 */
using System;
using System.Collections.Generic;

namespace DSPMolecularHub;

/// <summary>
/// 枢纽的注册表：按星球登记、查询、清理残留装配组件，以及存档读写。
/// </summary>
internal static class HubRegistry
{
    /// <summary>
    /// Per-factory index from entity id to hub. RemoveEntity, DropQuiet, ClearFactory and ClearAll
    /// remove entries from this map and from `all` together.
    /// </summary>
    private static readonly Dictionary<PlanetFactory, Dictionary<int, HubComponent>> byFactory = new();
    /// <summary>
    /// Flat list across all factories, exposed as All. Scans that care about one factory filter by
    /// hub.Factory.
    /// </summary>
    private static readonly List<HubComponent> all = new();
    private static readonly List<int> pendingRemoval = new();

    public static List<HubComponent> All => all;

    /// <summary>
    /// Walks backwards so DropQuiet can remove list entries during the loop. Hubs whose entity is
    /// no longer alive are dropped without OnRemoved being called.
    /// </summary>
    public static void BindEntityNeedsAll()
    {
        for (int i = all.Count - 1; i >= 0; i--)
        {
            var hub = all[i];
            if (hub != null && hub.Factory != null && !hub.IsAlive())
            {
                DropQuiet(hub);
            }
        }
    }

    /// <summary>
    /// 删除既不属于本星球已登记枢纽、也不被其实体指向的装配组件。
    /// 带配方且已无实体的游离装配组件保留，等枢纽重连后继续使用。
    /// </summary>
    public static int CleanupOrphanAssemblers(PlanetFactory factory)
    {
        if (factory == null || factory.factorySystem == null || factory.entityPool == null)
        {
            return 0;
        }
        var fs = factory.factorySystem;
        if (fs.assemblerPool == null)
        {
            return 0;
        }

        // 收集本星球当前所有已登记枢纽用到的池内索引：那些索引上的装配组件合法存在。
        var keep = new List<int>(16);
        for (int i = 0; i < all.Count; i++)
        {
            var hub = all[i];
            if (hub == null || hub.Factory != factory)
            {
                continue;
            }
            for (int s = 0; s < HubConst.SlotCount; s++)
            {
                int poolId = hub.GetSlotPoolId(s);
                if (poolId > 0)
                {
                    keep.Add(poolId);
                }
            }
            int ifacePoolId = hub.InterfacePoolId;
            if (ifacePoolId > 0)
            {
                keep.Add(ifacePoolId);
            }
        }

        int removed = 0;
        // Scans pool slots below the cursor, skipping index 0. A slot counts as live only when its
        // id equals its index.
        int limit = Math.Min(fs.assemblerCursor, fs.assemblerPool.Length);
        for (int index = 1; index < limit; index++)
        {
            ref var a = ref fs.assemblerPool[index];
            if (a.id != index || keep.Contains(index))
            {
                continue;
            }
            int entityId = a.entityId;
            if (a.recipeId > 0 && entityId <= 0)
            {
                // 有配方、旧实体已不在：保留，等枢纽重连继续用。
                Plugin.Log.LogInfo(string.Format(
                    "[cleanup] 保留带配方的游离装配组件：池 {0} recipe={1}（等枢纽重连）",
                    index, a.recipeId));
                continue;
            }
            // Consistent means the entity is live and points back to this assembler. Such
            // components belong to ordinary buildings and are kept.
            bool consistent = entityId > 0
                && entityId < factory.entityPool.Length
                && factory.entityPool[entityId].id > 0
                && factory.entityPool[entityId].assemblerId == index;
            // Example: an assembler at pool 12 whose entityId 40 now points to assembler 30 is
            // removed, unless entity 40 is a live hub building that has not been registered. The
            // same removal happens for a component with no recipe and no entity.
            if (!consistent)
            {
                // 实体仍是枢纽建筑、却未能登记为枢纽：保留。
                if (entityId > 0
                    && entityId < factory.entityPool.Length
                    && factory.entityPool[entityId].id > 0
                    && factory.entityPool[entityId].protoId == HubConst.RuntimeItemId
                    && !(byFactory.TryGetValue(factory, out var registered) && registered.ContainsKey(entityId)))
                {
                    continue;
                }
                // Read before removal for the log line only; -1 means the entity id is zero,
                // negative or out of range.
                int protoId = entityId > 0 && entityId < factory.entityPool.Length
                    ? factory.entityPool[entityId].protoId
                    : -1;
                int recipe = a.recipeId;
                fs.RemoveAssemblerComponent(index);
                removed++;
                Plugin.Log.LogInfo(string.Format(
                    "[cleanup] 删除孤儿装配组件：池 {0} entityId={1} proto={2} recipe={3}（实体并不拥有它，旧版 bug 遗留）",
                    index,
                    entityId,
                    protoId,
                    recipe));
            }
        }
        if (removed > 0)
        {
            Plugin.Log.LogWarning(string.Format(
                "[cleanup] 本次共删除 {0} 个孤儿装配组件（它们此前把标志/生产统计写到错误实体上）。",
                removed));
        }
        return removed;
    }

    /// <summary>
    /// 清理挂在非枢纽实体上、但该实体并不指向的装配组件。
    /// </summary>
    public static int CleanupDanglingComponents(PlanetFactory factory)
    {
        if (factory == null || factory.factorySystem == null || factory.entityPool == null)
        {
            return 0;
        }
        var fs = factory.factorySystem;
        if (fs.assemblerPool == null)
        {
            return 0;
        }

        int removed = 0;
        int limit = Math.Min(fs.assemblerCursor, fs.assemblerPool.Length);
        for (int index = 1; index < limit; index++)
        {
            ref var a = ref fs.assemblerPool[index];
            if (a.id != index)
            {
                continue;
            }
            int entityId = a.entityId;
            // Unlike CleanupOrphanAssemblers, this pass ignores hub registration. It removes a
            // component only when its live entity points elsewhere and is not a hub building, so
            // components without a live entity are never touched here.
            if (entityId <= 0 || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id <= 0)
            {
                continue;
            }
            if (factory.entityPool[entityId].assemblerId == index)
            {
                continue;
            }
            bool isHub;
            try
            {
                // If the item lookup throws, the entity counts as not a hub and the component is
                // removed.
                var proto = LDB.items.Select(factory.entityPool[entityId].protoId);
                isHub = proto != null && proto.ID == HubConst.RuntimeItemId;
            }
            catch
            {
                isHub = false;
            }
            // 枢纽实体上的装配组件：保留。
            if (isHub)
            {
                continue;
            }
            fs.RemoveAssemblerComponent(index);
            removed++;
        }

        if (removed > 0)
        {
            Plugin.Log.LogWarning(string.Format(
                "[cleanup] 清理了 {0} 个挂在非枢纽实体上的残留装配组件（旧版拆除 bug 遗留）。",
                removed));
        }
        return removed;
    }

    /// <summary>
    /// 新枢纽落地前，清理仍指向同一实体 id、但不属于它也不属于任何已登记枢纽的残留装配组件；
    /// 其中的物品先退还给玩家。
    /// </summary>
    public static int CleanupStaleForNewEntity(PlanetFactory factory, int entityId)
    {
        if (factory == null || factory.factorySystem == null || factory.entityPool == null)
        {
            return 0;
        }
        if (entityId <= 0 || entityId >= factory.entityPool.Length)
        {
            return 0;
        }
        var fs = factory.factorySystem;
        if (fs.assemblerPool == null)
        {
            return 0;
        }

        // The entity's own assembler, read before the scan, is always skipped. So is any pool
        // index used by a registered hub's slots or interface in this factory.
        int ownAssemblerId = factory.entityPool[entityId].assemblerId;
        int removed = 0;
        int limit = Math.Min(fs.assemblerCursor, fs.assemblerPool.Length);
        for (int index = 1; index < limit; index++)
        {
            var a = fs.assemblerPool[index];
            if (a.id != index || a.entityId != entityId || index == ownAssemblerId
                || IsOwnedByLiveHub(factory, index))
            {
                continue;
            }
            var player = GameMain.mainPlayer;
            // Items are returned to the main player only when the component has a recipe, progress
            // time, or any positive served, incServed or produced count. A failure while returning
            // them is ignored and the component is still removed.
            if (player != null && (a.recipeId > 0 || a.time > 0 || HasStock(a)))
            {
                try
                {
                    fs.TakeBackItems_Assembler(player, index);
                }
                catch
                {
                    // ignored
                }
            }
            fs.RemoveAssemblerComponent(index);
            removed++;
        }

        if (removed > 0)
        {
            Plugin.Log.LogWarning(string.Format(
                "[cleanup] 新枢纽（实体 {0}）落地前清理了 {1} 个同 id 残留装配组件（旧版拆除 bug 遗留，避免继承配方/材料）。",
                entityId, removed));
        }
        return removed;
    }

    /// <summary>
    /// True when any of the three count arrays has a positive entry; AnyPositive treats a null
    /// array as empty.
    /// </summary>
    private static bool HasStock(AssemblerComponent a)
    {
        return AnyPositive(a.served) || AnyPositive(a.incServed) || AnyPositive(a.produced);
    }

    private static bool AnyPositive(int[] arr)
    {
        if (arr == null)
        {
            return false;
        }
        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i] > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Applies the same ownership test that CleanupOrphanAssemblers uses to build its keep list:
    /// the slot pool ids and interface pool id of every registered hub in this factory. It does not
    /// check whether those hubs are alive.
    /// </summary>
    private static bool IsOwnedByLiveHub(PlanetFactory factory, int poolId)
    {
        for (int i = 0; i < all.Count; i++)
        {
            var hub = all[i];
            if (hub == null || hub.Factory != factory)
            {
                continue;
            }
            for (int s = 0; s < HubConst.SlotCount; s++)
            {
                if (hub.GetSlotPoolId(s) == poolId)
                {
                    return true;
                }
            }
            if (hub.InterfacePoolId == poolId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes the hub from both indexes and unmarks it in InserterNeeds, without calling
    /// OnRemoved. The map entry is removed only if it still holds this exact instance, so a newer
    /// hub registered under the same entity id survives.
    /// </summary>
    public static void DropQuiet(HubComponent hub)
    {
        if (hub == null)
        {
            return;
        }
        var factory = hub.Factory;
        if (factory != null && byFactory.TryGetValue(factory, out var dict)
            && dict.TryGetValue(hub.entityId, out var cur) && cur == hub)
        {
            dict.Remove(hub.entityId);
        }
        all.Remove(hub);
        InserterNeeds.UnmarkHub(factory, hub.entityId);
    }

    // 查找

    public static HubComponent FindByStorageId(PlanetFactory factory, int storageId)
    {
        if (factory == null || storageId <= 0 || factory.entityPool == null)
        {
            return null;
        }
        for (int i = 0; i < all.Count; i++)
        {
            var hub = all[i];
            if (hub == null || hub.Factory != factory)
            {
                continue;
            }
            int entityId = hub.entityId;
            if (entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                continue;
            }
            if (factory.entityPool[entityId].id != entityId)
            {
                continue;
            }
            if (factory.entityPool[entityId].storageId == storageId)
            {
                return hub;
            }
        }
        return null;
    }

    /// <summary>
    /// 通过实体 ID 查枢纽。返回非空 → 该实体是枢纽；null → 不是。
    /// </summary>
    public static HubComponent FindByEntity(PlanetFactory factory, int entityId)
    {
        if (factory == null || entityId <= 0)
        {
            return null;
        }
        // 以 entityPool 为权威：该实体必须仍存活才认作枢纽。
        if (factory.entityPool == null || entityId >= factory.entityPool.Length)
        {
            return null;
        }
        if (factory.entityPool[entityId].id <= 0)
        {
            return null;
        }

        // A registered hub is returned only if IsAlive. Otherwise it is removed from both indexes
        // and the lookup falls through to re-registration below.
        if (byFactory.TryGetValue(factory, out var dict)
            && dict.TryGetValue(entityId, out var hub)
            && hub != null)
        {
            if (hub.IsAlive())
            {
                return hub;
            }
            // 脏条目：清除
            dict.Remove(entityId);
            all.Remove(hub);
        }

        // 兜底：即使枢纽尚未登记，只要实体确实是枢纽建筑就登记并返回。
        if (!IsHubBuilding(factory, entityId))
        {
            return null;
        }
        // This fallback gives the lookup a side effect: calling it on an unregistered hub building
        // creates and initialises a hub. The same applies to IsHubEntity.
        return EnsureHub(factory, entityId);
    }

    public static bool IsHubEntity(PlanetFactory factory, int entityId)
    {
        return FindByEntity(factory, entityId) != null;
    }

    /// <summary>
    /// Identifies a hub by resolving the entity's protoId through LDB.items and comparing the item
    /// ID. Callers must already have checked that the entity id is inside entityPool.
    /// </summary>
    public static bool IsHubBuilding(PlanetFactory factory, int entityId)
    {
        var proto = LDB.items.Select(factory.entityPool[entityId].protoId);
        return proto != null && proto.ID == HubConst.RuntimeItemId;
    }

    // 登记

    /// <summary>登记（或取出）一个枢纽。仅在确认存活且是枢纽建筑时创建。</summary>
    public static HubComponent EnsureHub(PlanetFactory factory, int entityId)
    {
        if (factory == null || entityId <= 0)
        {
            return null;
        }
        if (factory.entityPool == null || entityId >= factory.entityPool.Length)
        {
            return null;
        }
        // 实体已不存活 → 不登记。
        if (factory.entityPool[entityId].id <= 0)
        {
            return null;
        }
        if (factory.factorySystem == null)
        {
            return null;
        }
        if (!IsHubBuilding(factory, entityId))
        {
            return null;
        }

        if (!byFactory.TryGetValue(factory, out var dict))
        {
            dict = new Dictionary<int, HubComponent>();
            byFactory[factory] = dict;
        }
        if (dict.TryGetValue(entityId, out var hub) && hub != null)
        {
            if (hub.IsAlive())
            {
                return hub;
            }
            dict.Remove(entityId);
            all.Remove(hub);
        }

        // The new hub is indexed before Init runs. If Init throws, the exception is logged and
        // registration continues, so the hub is still listed, marked in InserterNeeds and
        // returned.
        hub = new HubComponent
        {
            entityId = entityId,
        };
        dict[entityId] = hub;
        try
        {
            hub.Init(factory);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("枢纽初始化异常：" + ex);
        }
        if (!all.Contains(hub))
        {
            all.Add(hub);
        }
        InserterNeeds.MarkHub(factory, entityId);
        return hub;
    }

    /// <summary>
    /// Unlike DropQuiet, this first lets the hub tear down through OnRemoved. An exception there is
    /// logged and removal still completes. Unregistered entity ids are ignored.
    /// </summary>
    public static void RemoveEntity(PlanetFactory factory, int entityId)
    {
        if (factory == null)
        {
            return;
        }
        if (!byFactory.TryGetValue(factory, out var dict))
        {
            return;
        }
        if (!dict.TryGetValue(entityId, out var hub) || hub == null)
        {
            return;
        }
        try
        {
            hub.OnRemoved(factory);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("枢纽拆除异常：" + ex);
        }
        dict.Remove(entityId);
        all.Remove(hub);
        InserterNeeds.UnmarkHub(factory, entityId);
    }

    /// <summary>
    /// Forgets the factory's hubs and its InserterNeeds data without calling OnRemoved on any of
    /// them.
    /// </summary>
    public static void ClearFactory(PlanetFactory factory)
    {
        if (factory == null || !byFactory.TryGetValue(factory, out var dict))
        {
            return;
        }
        foreach (var kv in dict)
        {
            if (kv.Value != null)
            {
                all.Remove(kv.Value);
            }
        }
        byFactory.Remove(factory);
        InserterNeeds.ClearFactory(factory);
    }

    /// <summary>
    /// Removes each indexed hub from the list and then clears the list anyway, so any hub present
    /// only in `all` is dropped as well.
    /// </summary>
    public static void ClearAll()
    {
        foreach (var kv in byFactory)
        {
            foreach (var hub in kv.Value.Values)
            {
                if (hub != null)
                {
                    all.Remove(hub);
                }
            }
        }
        byFactory.Clear();
        all.Clear();
        InserterNeeds.ClearAll();
    }

    /// <summary>
    /// Counts registry entries only; entity liveness is not checked here.
    /// </summary>
    public static int CountIn(PlanetFactory factory)
    {
        if (factory == null || !byFactory.TryGetValue(factory, out var dict))
        {
            return 0;
        }
        return dict.Count;
    }

    // 存档（Save / ApplySaved）

    private static string KeyFor(int planetIndex)
    {
        // Builds the section key from galaxy seed and planet index; seed 42 and planet 3 give
        // "seed42-planet3". Seed 0 is used when game data is missing, and any exception yields
        // "default". ApplySaved accepts only a section whose key matches, so data written under
        // another seed is ignored.
        try
        {
            int seed = GameMain.data != null && GameMain.data.gameDesc != null
                ? GameMain.data.gameDesc.galaxySeed
                : 0;
            return "seed" + seed + "-planet" + planetIndex;
        }
        catch { }
        return "default";
    }

    private static int PlanetIndexOf(PlanetFactory factory)
    {
        // -1 stands for no planet or a lookup failure, and it still goes into the key.
        try { return factory != null && factory.planet != null ? factory.planet.index : -1; }
        catch { return -1; }
    }

    /// <summary>
    /// 把本星球所有枢纽的配方与槽位池索引写入存档附加数据。
    /// </summary>
    public static void Save(PlanetFactory factory, string saveFilePath)
    {
        try
        {
            if (factory == null)
            {
                return;
            }
            int planetIndex = PlanetIndexOf(factory);
            string key = KeyFor(planetIndex);

            // Registers every live hub-building entity first, so hubs that were never looked up
            // this session are still saved.
            if (factory.entityPool != null && factory.factorySystem != null)
            {
                int limit = Math.Min(factory.entityCursor, factory.entityPool.Length);
                for (int entityId = 1; entityId < limit; entityId++)
                {
                    if (factory.entityPool[entityId].id != entityId)
                    {
                        continue;
                    }
                    if (factory.entityPool[entityId].protoId != HubConst.RuntimeItemId)
                    {
                        continue;
                    }
                    EnsureHub(factory, entityId);
                }
            }

            // Exports every entry in the factory's index, including ones registered earlier, and
            // takes the map's key as the saved entity id.
            var hubs = new List<HubSave>();
            if (byFactory.TryGetValue(factory, out var dict) && dict != null)
            {
                foreach (var kv in dict)
                {
                    var hub = kv.Value;
                    if (hub == null)
                    {
                        continue;
                    }
                    hubs.Add(new HubSave
                    {
                        entityId = kv.Key,
                        recipes = hub.ExportRecipes(),
                        slotPoolIds = hub.ExportSlotPoolIds(),
                        feedLevels = hub.ExportSlotFeedLevels(),
                        busItems = new int[0],
                        busCounts = new int[0],
                    });
                }
            }

            bool modDataSaved = false;
            // Without a save file path nothing is written, and the log reports the data as not
            // written.
            if (!string.IsNullOrEmpty(saveFilePath))
            {
                var section = new HubSaveStore.PlanetSection
                {
                    planetIndex = planetIndex,
                    key = key,
                    hubs = hubs,
                };
                modDataSaved = HubSaveStore.SaveTrailer(saveFilePath, section);
            }

            Plugin.Log.LogInfo(string.Format(
                "枢纽存档已写入（{0} 台，planet={1}，key={2}，存档附加数据={3}）。",
                hubs.Count, planetIndex, key, modDataSaved ? "成功" : "未写入"));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("枢纽存档写入失败：" + ex);
        }
    }

    public static void ApplySaved(PlanetFactory factory)
    {
        try
        {
            if (factory == null)
            {
                return;
            }
            int planetIndex = PlanetIndexOf(factory);

            // Uses only the pending section for this planet index, and only if its key matches the
            // current seed and index.
            var section = HubSaveStore.PendingSection(planetIndex);
            if (section == null || section.key != KeyFor(planetIndex))
            {
                return;
            }

            var hubs = section.hubs ?? new List<HubSave>();
            int restored = 0;
            for (int i = 0; i < hubs.Count; i++)
            {
                var rec = hubs[i];
                // Records with no entity id, or whose entity is no longer a live hub building
                // (EnsureHub returns null), are skipped and not counted as restored.
                if (rec == null || rec.entityId <= 0)
                {
                    continue;
                }
                var hub = EnsureHub(factory, rec.entityId);
                if (hub == null)
                {
                    continue;
                }
                // Slot pool ids are adopted first, then recipes and feed levels are imported, and
                // legacy bus contents come last when present.
                hub.AdoptSlotPoolIds(rec.slotPoolIds);
                hub.ImportRecipes(rec.recipes);
                hub.AdoptSlotFeedLevels(rec.feedLevels);
                // 旧存档里的总线物品：迁入枢纽。
                if (rec.busItems != null && rec.busCounts != null && rec.busItems.Length != 0)
                {
                    hub.ImportLegacyBus(rec.busItems, rec.busCounts);
                }
                restored++;
            }
            if (restored > 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "已从存档附加数据恢复 {0} 台配置（planet={1}）。",
                    restored, planetIndex));
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("枢纽存档套用失败：" + ex);
        }
    }

    /// <summary>
    /// Serializable per-hub record. Its arrays start out empty, so a newly constructed record never
    /// holds null arrays.
    /// </summary>
    [Serializable]
    internal class HubSave
    {
        public int entityId;
        public int[] recipes = new int[0];
        public int[] slotPoolIds = new int[0];
        public int[] feedLevels = new int[0];
        // 旧版总线物品字段：新存档写空数组，仅用于读取旧存档。
        public int[] busItems = new int[0];
        public int[] busCounts = new int[0];
    }
}
