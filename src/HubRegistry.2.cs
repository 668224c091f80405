/*
 * Keeps the runtime state of every hub in two collections that must stay in step: a per-factory
 * map from entity id to HubComponent, and a flat list that per-frame and cleanup code walks.
 * Lookups create state lazily through EnsureHub when the entity's item proto id equals
 * HubConst.RuntimeItemId, and evict cached hubs whose IsAlive check fails. Three cleanup passes
 * scan the factory's assembler pool and delete, through FactorySystem.RemoveAssemblerComponent,
 * entries their entity does not reference, each pass under its own rules for hubs and ownership.
 * Save collects each hub's recipes and bus data per planet for HubSaveStore, and ApplySaved later
 * pushes the matching planet section back through EnsureHub.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>
    /// 枢纽登记表：按星球与实体 id 管理全部枢纽的运行时状态。
    /// </summary>
    internal static class HubRegistry
    {
        /// <summary>
        /// Per-planet map from entity id to hub. The same HubComponent objects are also held in
        /// all, so creation, removal and clearing update both collections.
        /// </summary>
        private static readonly Dictionary<PlanetFactory, Dictionary<int, HubComponent>> byFactory =
            new Dictionary<PlanetFactory, Dictionary<int, HubComponent>>();
        /// <summary>
        /// Flat list of hubs from every registered factory, walked by BindEntityNeedsAll and the
        /// ownership checks; each loop filters by Factory itself.
        /// </summary>
        private static readonly List<HubComponent> all = new List<HubComponent>();
        private static readonly List<int> pendingRemoval = new List<int>();

        /// <summary>全部枢纽的只读视图</summary>
        public static List<HubComponent> All { get { return all; } }

        /// <summary>把本帧的运行结果发布给游戏与 UI；已失效的枢纽就地丢弃</summary>
        public static void BindEntityNeedsAll()
        {
            // Walks backwards because DropQuiet removes the current element from all; counting
            // down keeps the indices still to visit valid.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                HubComponent hub = all[i];
                // Hubs without a factory are skipped but stay in the list.
                if (hub == null || hub.Factory == null) { continue; }
                if (!hub.IsAlive()) { DropQuiet(hub); continue; }
                hub.BindEntityNeeds();
            }
        }

        /// <summary>
        /// 把本星球上“没有任何存活枢纽拥有”的装配组件从池里删掉。
        ///
        /// 做法是：遍历装配池，凡 <c>id</c> 自洽、且既不被任一存活枢纽的
        /// <see cref="HubComponent.GetSlotPoolId"/> 或接口池位持有、所指实体也不以
        /// <c>assemblerId</c> 引用它的，就判定为孤儿并删除。所指实体是枢纽建筑
        /// 却尚无枢纽状态时不动。
        /// </summary>
        public static int CleanupOrphanAssemblers(PlanetFactory factory)
        {
            // Returns 0 and changes nothing when the factory or any pool it needs is missing.
            if (factory == null || factory.factorySystem == null || factory.entityPool == null)
            {
                return 0;
            }
            FactorySystem fs = factory.factorySystem;
            if (fs.assemblerPool == null) { return 0; }

            // 收集所有存活枢纽在本星球仍持有的装配组件池位。
            List<int> owned = new List<int>(16);
            for (int i = 0; i < all.Count; i++)
            {
                HubComponent hub = all[i];
                if (hub == null || hub.Factory != factory) { continue; }
                for (int s = 0; s < HubConst.SlotCount; s++)
                {
                    int poolId = hub.GetSlotPoolId(s);
                    // Only positive pool ids are recorded; pool index 0 is never scanned below
                    // either, since that loop starts at 1.
                    if (poolId > 0) { owned.Add(poolId); }
                }
                {
                    int poolId = hub.InterfacePoolId;
                    if (poolId > 0) { owned.Add(poolId); }
                }
            }

            int removed = 0;
            // The scan bound is the smaller of the cursor and the array length, so a cursor past
            // the array end cannot index out of range.
            int count = Math.Min(fs.assemblerCursor, fs.assemblerPool.Length);
            for (int i = 1; i < count; i++)
            {
                AssemblerComponent a = fs.assemblerPool[i];
                if (a.id != i) { continue; }              // 本身已是空位，框架自理
                if (owned.Contains(i)) { continue; }       // 被存活枢纽认领，绝不动
                int eid = a.entityId;
                // 实体若仍指向这个池位，说明它是某个现存实体的合法组件（可能不是枢纽），不动。
                if (eid > 0 && eid < factory.entityPool.Length &&
                    factory.entityPool[eid].id > 0 &&
                    factory.entityPool[eid].assemblerId == i) { continue; }
                // 指向的实体是枢纽建筑却没有枢纽状态，这里不动。
                if (eid > 0 && eid < factory.entityPool.Length &&
                    factory.entityPool[eid].id > 0 &&
                    factory.entityPool[eid].protoId == HubConst.RuntimeItemId &&
                    !(byFactory.TryGetValue(factory, out Dictionary<int, HubComponent> map) && map.ContainsKey(eid))) { continue; }

                // Proto and recipe ids are read before removal only for the log line; -1 marks an
                // entity id outside the pool. Example: pool entry 12 with entityId 40, where
                // entity 40 has assemblerId 7 and a non-hub proto, is unowned, not referenced and
                // not a stateless hub, so it is removed.
                int protoId = (eid > 0 && eid < factory.entityPool.Length) ? factory.entityPool[eid].protoId : -1;
                int recipeId = a.recipeId;
                // 复用框架自己的回收入口，由它完成闹钟与增产统计的清理。
                fs.RemoveAssemblerComponent(i);
                removed++;
                Plugin.Log.LogInfo("[cleanup] 删除孤儿装配组件：池 " + i + " entityId=" + eid
                                   + " proto=" + protoId + " recipe=" + recipeId + "（实体并不拥有它，旧版 bug 遗留）");
            }
            if (removed > 0)
            {
                Plugin.Log.LogWarning("[cleanup] 本次共删除 " + removed + " 个孤儿装配组件（它们此前把标志/生产统计写到错误实体上）。");
            }
            return removed;
        }

        /// <summary>清理挂在非枢纽实体上、却不被该实体引用的残留装配组件。</summary>
        public static int CleanupDanglingComponents(PlanetFactory factory)
        {
            if (factory == null || factory.factorySystem == null || factory.entityPool == null) { return 0; }
            FactorySystem fs = factory.factorySystem;
            if (fs.assemblerPool == null) { return 0; }

            int removed = 0;
            int count = Math.Min(fs.assemblerCursor, fs.assemblerPool.Length);
            for (int i = 1; i < count; i++)
            {
                AssemblerComponent a = fs.assemblerPool[i];
                if (a.id != i) { continue; }               // 池 id 不匹配的视为空位，跳过
                int eid = a.entityId;
                // Entries whose entity id is out of range or whose entity slot is empty are left
                // alone here, whereas CleanupOrphanAssemblers deletes such entries when no hub
                // owns them.
                if (eid <= 0 || eid >= factory.entityPool.Length || factory.entityPool[eid].id <= 0) { continue; }
                if (factory.entityPool[eid].assemblerId == i) { continue; } // 引用正确，无需处理
                // The hub test goes through LDB.items; any exception during the lookup counts as
                // "not a hub", so the component is then removed.
                bool isHub = false;
                try
                {
                    ItemProto ip = LDB.items.Select(factory.entityPool[eid].protoId);
                    isHub = (ip != null) && (ip.ID == HubConst.RuntimeItemId);
                }
                catch { isHub = false; }
                if (isHub) { continue; }                   // 是枢纽实体，不动

                // No hub-ownership check is made here; only the proto of the entity the component
                // points at decides.
                fs.RemoveAssemblerComponent(i);            // 官方接口，移除那个未经实体引用的组件
                removed++;
            }
            if (removed > 0)
            {
                Plugin.Log.LogWarning("[cleanup] 清理了 " + removed + " 个挂在非枢纽实体上的残留装配组件（旧版拆除 bug 遗留）。");
            }
            return removed;
        }

        /// <summary>在枢纽建筑落地前，清理同实体 id 上未被实体引用的残留装配组件。</summary>
        public static int CleanupStaleForNewEntity(PlanetFactory factory, int entityId)
        {
            if (factory == null || factory.factorySystem == null || factory.entityPool == null) { return 0; }
            if (entityId <= 0 || entityId >= factory.entityPool.Length) { return 0; }
            FactorySystem fs = factory.factorySystem;
            if (fs.assemblerPool == null) { return 0; }

            // When the entity has no assembler this is 0, which the loop never visits, so every
            // entry with this entity id is then a candidate.
            int referenced = factory.entityPool[entityId].assemblerId; // 实体实际引用的池位（若有）
            int removed = 0;
            int count = Math.Min(fs.assemblerCursor, fs.assemblerPool.Length);
            for (int i = 1; i < count; i++)
            {
                AssemblerComponent a = fs.assemblerPool[i];
                if (a.id != i) { continue; }
                // 候选：同实体 id，但不被该实体引用、亦不被任何存活枢纽持有的条目
                if (a.entityId == entityId && i != referenced && !IsOwnedByLiveHub(factory, i))
                {
                    // With a main player present, an entry that has a recipe, progress or any
                    // positive counter first goes through TakeBackItems_Assembler; its exceptions
                    // are swallowed so removal still happens. Without a player, removal proceeds
                    // without that call.
                    Player pl = GameMain.mainPlayer;
                    if (pl != null)
                    {
                        if (a.recipeId > 0 || a.time > 0 || HasStock(a))
                        {
                            try { fs.TakeBackItems_Assembler(pl, i); } catch { }
                        }
                    }
                    fs.RemoveAssemblerComponent(i);
                    removed++;
                }
            }
            if (removed > 0)
            {
                Plugin.Log.LogWarning("[cleanup] 新枢纽（实体 " + entityId + "）落地前清理了 " + removed + " 个同 id 残留装配组件（旧版拆除 bug 遗留，避免继承配方/材料）。");
            }
            return removed;
        }

        /// <summary>
        /// True when any element of the served, incServed or produced array is positive.
        /// </summary>
        private static bool HasStock(AssemblerComponent a)
        {
            return AnyPositive(a.served) || AnyPositive(a.incServed) || AnyPositive(a.produced);
        }

        private static bool AnyPositive(int[] arr)
        {
            // A null array counts as holding nothing.
            if (arr == null) { return false; }
            for (int i = 0; i < arr.Length; i++) { if (arr[i] > 0) { return true; } }
            return false;
        }

        /// <summary>
        /// Same ownership rule as the owned list in CleanupOrphanAssemblers: any hub in all on this
        /// factory whose slot pool ids or interface pool id equals the given id; returns at the
        /// first match.
        /// </summary>
        private static bool IsOwnedByLiveHub(PlanetFactory factory, int poolId)
        {
            for (int i = 0; i < all.Count; i++)
            {
                HubComponent hub = all[i];
                if (hub == null || hub.Factory != factory) { continue; }
                for (int s = 0; s < HubConst.SlotCount; s++)
                {
                    if (hub.GetSlotPoolId(s) == poolId) { return true; }
                }
                if (hub.InterfacePoolId == poolId) { return true; }
            }
            return false;
        }

        /// <summary>丢弃一台枢纽的状态而不释放它的组件池位。</summary>
        public static void DropQuiet(HubComponent hub)
        {
            if (hub == null) { return; }
            PlanetFactory factory = hub.Factory;
            Dictionary<int, HubComponent> map;
            HubComponent entry;
            // The map entry is removed only when it is this exact object, so a different hub
            // registered later under the same entity id is kept; the list removal below is
            // unconditional.
            if (factory != null && byFactory.TryGetValue(factory, out map) && map.TryGetValue(hub.entityId, out entry) && ReferenceEquals(entry, hub))
            {
                map.Remove(hub.entityId);
            }
            all.Remove(hub);
        }

        /// <summary>按实体 id 取枢纽；必要时为它建立运行时状态。</summary>
        /// <remarks>
        /// 作为兜底，遇到尚未接入的枢纽建筑时会就地建立状态。
        /// </remarks>
        public static HubComponent FindByEntity(PlanetFactory factory, int entityId)
        {
            // Invalid ids, a missing pool and empty entity slots return null without touching the
            // registry.
            if (factory == null || entityId <= 0) { return null; }
            if (factory.entityPool == null || entityId >= factory.entityPool.Length) { return null; }
            if (factory.entityPool[entityId].id <= 0) { return null; }
            Dictionary<int, HubComponent> map;
            HubComponent hub;
            if (byFactory.TryGetValue(factory, out map) && map.TryGetValue(entityId, out hub) && hub != null)
            {
                // A dead cached hub is evicted from both collections before falling through to the
                // building check.
                if (hub.IsAlive()) { return hub; }
                map.Remove(entityId);
                all.Remove(hub);
            }
            // Non-hub entities give null; hub buildings get fresh state from EnsureHub, which
            // repeats the bounds checks.
            if (!IsHubBuilding(factory, entityId)) { return null; }
            return EnsureHub(factory, entityId);
        }

        /// <summary>判定某实体是否枢纽</summary>
        public static bool IsHubEntity(PlanetFactory factory, int entityId)
        {
            // Goes through FindByEntity, so it can create hub state as a side effect.
            return FindByEntity(factory, entityId) != null;
        }

        /// <summary>判定某实体在该星球上是否枢纽建筑</summary>
        public static bool IsHubBuilding(PlanetFactory factory, int entityId)
        {
            // Caller must already have checked that entityPool is non-null and entityId lies
            // within it; FindByEntity and EnsureHub do so first.
            ItemProto proto = LDB.items.Select(factory.entityPool[entityId].protoId);
            return proto != null && proto.ID == HubConst.RuntimeItemId;
        }

        /// <summary>若该实体是枢纽建筑则取得（必要时创建）其运行时状态</summary>
        public static HubComponent EnsureHub(PlanetFactory factory, int entityId)
        {
            if (factory == null || entityId <= 0) return null;
            if (factory.entityPool == null || entityId >= factory.entityPool.Length) return null;
            if (factory.entityPool[entityId].id <= 0) return null;          // 已拆除/已复用的空位
            if (factory.factorySystem == null) return null;
            if (!IsHubBuilding(factory, entityId)) return null;
            Dictionary<int, HubComponent> map;
            // The per-factory map is created on first use.
            if (!byFactory.TryGetValue(factory, out map))
            {
                map = new Dictionary<int, HubComponent>();
                byFactory[factory] = map;
            }
            HubComponent hub;
            if (map.TryGetValue(entityId, out hub) && hub != null)
            {
                if (hub.IsAlive()) return hub;
                map.Remove(entityId);
                all.Remove(hub);
            }
            // The new hub goes into the map before Init and into the list after it even when Init
            // throws; the exception is only logged.
            hub = new HubComponent();
            hub.entityId = entityId;
            map[entityId] = hub;
            try { hub.Init(factory); }
            catch (Exception ex) { Plugin.Log.LogError("枢纽初始化异常：" + ex); }
            // Contains guard keeps a hub from being listed twice.
            if (!all.Contains(hub)) { all.Add(hub); }
            return hub;
        }

        /// <summary>拆除枢纽时释放其全部供货通道并清理状态</summary>
        public static void RemoveEntity(PlanetFactory factory, int entityId)
        {
            // Unknown factories or entity ids are a no-op.
            if (factory == null) { return; }
            Dictionary<int, HubComponent> map;
            if (!byFactory.TryGetValue(factory, out map)) { return; }
            HubComponent hub;
            if (!map.TryGetValue(entityId, out hub) || hub == null) { return; }
            // OnRemoved failures are logged and the state is still removed from both collections.
            try { hub.OnRemoved(factory); }
            catch (Exception ex) { Plugin.Log.LogError("枢纽拆除异常：" + ex); }
            map.Remove(entityId);
            all.Remove(hub);
        }

        /// <summary>丢弃某星球上的全部枢纽状态</summary>
        public static void ClearFactory(PlanetFactory factory)
        {
            if (factory == null) { return; }
            Dictionary<int, HubComponent> map;
            if (!byFactory.TryGetValue(factory, out map)) { return; }
            // Removes only this factory's hubs from all; hubs of other factories stay.
            foreach (KeyValuePair<int, HubComponent> kv in map)
            {
                if (kv.Value != null) { all.Remove(kv.Value); }
            }
            byFactory.Remove(factory);
        }

        /// <summary>丢弃全部枢纽状态</summary>
        public static void ClearAll()
        {
            foreach (KeyValuePair<PlanetFactory, Dictionary<int, HubComponent>> kv in byFactory)
            {
                foreach (KeyValuePair<int, HubComponent> hv in kv.Value)
                {
                    if (hv.Value != null) { all.Remove(hv.Value); }
                }
            }
            byFactory.Clear();
            all.Clear();
        }

        /// <summary>某工厂上枢纽的数量</summary>
        public static int CountIn(PlanetFactory factory)
        {
            Dictionary<int, HubComponent> map;
            // Counts map entries, including hubs that have not been checked with IsAlive.
            return (factory != null && byFactory.TryGetValue(factory, out map)) ? map.Count : 0;
        }

        // ------------------------------------------------------------------
        // 存档附加数据：枢纽状态写成“存档文件尾部附加段”（见 HubSaveStore），
        // 按星系种子与星球索引配对，不会把一个星球的枢纽配置套到别的星球上。
        // ------------------------------------------------------------------

        [Serializable]
        internal class HubSave
        {
            /// <summary>
            /// Record serialised by JsonUtility through HubSaveStore; the arrays start empty so a
            /// new record has no null fields. busItems and busCounts are filled together by
            /// ExportBus and handed back together to ImportBus.
            /// </summary>
            public int entityId;
            public int[] recipes = new int[0];
            public int[] busItems = new int[0];
            public int[] busCounts = new int[0];
        }

        /// <summary>以“星系种子-星球”为键生成存档归属标签（读档时据此取回对应段）</summary>
        private static string KeyFor(int planetIndex)
        {
            // Example: galaxy seed 1234 and planet index 3 give "seed1234-planet3"; seed 0 is used
            // when game data is missing, and "default" when reading it throws.
            try
            {
                int seed = GameMain.data != null && GameMain.data.gameDesc != null ? GameMain.data.gameDesc.galaxySeed : 0;
                return "seed" + seed + "-planet" + planetIndex;
            }
            catch { return "default"; }
        }

        private static int PlanetIndexOf(PlanetFactory factory)
        {
            // Gives -1 when the factory or its planet is null or reading the index throws.
            try { return factory != null && factory.planet != null ? factory.planet.index : -1; } catch { return -1; }
        }

        /// <summary>写出某星球全部枢纽状态（附加到本次存档文件尾部）。</summary>
        public static void Save(PlanetFactory factory, string saveFilePath)
        {
            try
            {
                if (factory == null) { return; }
                int pi = PlanetIndexOf(factory);
                string key = KeyFor(pi);
                List<HubSave> saves = new List<HubSave>();
                Dictionary<int, HubComponent> map;
                // Every non-null map entry is saved under its map key as entity id; no IsAlive
                // filter is applied.
                if (byFactory.TryGetValue(factory, out map) && map != null)
                {
                    foreach (KeyValuePair<int, HubComponent> kv in map)
                    {
                        HubComponent hub = kv.Value;
                        if (hub == null) { continue; }
                        HubSave s = new HubSave();
                        s.entityId = kv.Key;
                        s.recipes = hub.ExportRecipes();
                        hub.ExportBus(out s.busItems, out s.busCounts);
                        saves.Add(s);
                    }
                }
                bool appended = false;
                // Without a save path nothing is written, but the log line still reports the hub
                // count.
                if (!string.IsNullOrEmpty(saveFilePath))
                {
                    HubSaveStore.PlanetSection section = new HubSaveStore.PlanetSection();
                    section.planetIndex = pi;
                    section.key = key;
                    section.hubs = saves;
                    appended = HubSaveStore.SaveTrailer(saveFilePath, section);
                }
                Plugin.Log.LogInfo("枢纽存档已写入（" + saves.Count + " 台，planet=" + pi + "，key=" + key
                                   + "，存档附加数据=" + (appended ? "成功" : "未写入") + "）。");
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽存档写入失败：" + ex); }
        }

        /// <summary>把存档里的枢纽状态套回（读档完成后调用）。</summary>
        public static void ApplySaved(PlanetFactory factory)
        {
            try
            {
                if (factory == null) { return; }
                int pi = PlanetIndexOf(factory);
                // The section is found by planet index, then must carry the same seed-planet key,
                // so a section written under another galaxy seed is ignored.
                HubSaveStore.PlanetSection section = HubSaveStore.PendingSection(pi);
                if (section == null || section.key != KeyFor(pi)) { return; }
                List<HubSave> saves = section.hubs ?? new List<HubSave>();
                int applied = 0;
                for (int i = 0; i < saves.Count; i++)
                {
                    HubSave s = saves[i];
                    if (s == null || s.entityId <= 0) { continue; }
                    // EnsureHub gives null when the saved entity id is no longer a hub building,
                    // so such records are skipped and not counted.
                    HubComponent hub = EnsureHub(factory, s.entityId);
                    if (hub != null)
                    {
                        hub.ImportRecipes(s.recipes);
                        hub.ImportBus(s.busItems, s.busCounts);
                        applied++;
                    }
                }
                if (applied > 0) Plugin.Log.LogInfo("已从存档附加数据恢复 " + applied + " 台配置（planet=" + pi + "）。");
            }
            catch (Exception ex) { Plugin.Log.LogError("枢纽存档套用失败：" + ex); }
        }
    }
}
