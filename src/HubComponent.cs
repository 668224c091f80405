/*
 * Runs one hub entity whose eight recipe slots are assembler-pool entries referenced only by
 * index, while one storage component holds every item the hub owns. A recipe edit is planned
 * first, then applied as a filter layout on the storage, then recorded, and only then written into
 * the pool, so a rejected layout leaves the slot unchanged. Each drive tick locks the storage,
 * tops up every slot's served buffer and moves produced items into matching filtered grids. Slot
 * structs are copied out of the pool and scalar changes must be written back. Inc levels are
 * tracked per slot input, and an optional quality assembly found by reflection can raise product
 * levels and slot speed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 分子汇枢纽实体的核心组件。
    /// 1）枢纽自带一个物理仓库（60 格），按「输入格 + 产物格 + 预留格」切分：
    ///    输入格 = 各槽配方输入的并集（按 id 排序），产物格 = 各槽配方产物的并集，
    ///    预留格固定 2 格；三者之和不得超过仓库格数，放不下时先去掉与输入重复的产物。
    /// 2）驱动 tick 从仓库按 requireCounts × HoldMul 的上限给槽位补料，并把槽位产物搬回对应筛选格。
    /// 3）改配方时重建分配：新布局下没有筛选格的旧库存、共享格不足时多出的库存都退回玩家背包。
    /// 4）配方变化后刷新 entityNeeds，外部分拣器才会按需投料。
    /// </summary>
    internal sealed partial class HubComponent
    {
        // ====== 分配状态（只读暴露） ======
        private bool allocOk;
        /// <summary>
        /// Empty while allocOk is true; RecordAllocation stores the failure text here so the debug
        /// panel and JSON can show why the last rebuild was rejected.
        /// </summary>
        private string allocReason = "";
        /// <summary>
        /// Bumped by every RecordAllocation call, successful or not, so two debug snapshots can be
        /// told apart even when the layout itself did not change.
        /// </summary>
        private int allocRevision;
        /// <summary>当前分配快照（按格位置：>0 = 筛选物品 id）。</summary>
        private int[] allocFilters = new int[HubConst.GridCount];
        /// <summary>
        /// Number of leading grids that hold inputs; AppendAllocationJson labels grid g as input
        /// when g is below this value and as product otherwise.
        /// </summary>
        private int allocInputCount;
        private int allocProductCount;
        /// <summary>
        /// RecordAllocation always resets this to 2; it is the reserved count reported in the debug
        /// output, not a value derived from the storage.
        /// </summary>
        private int allocReservedCount = HubConst.ReservedGrids;
        /// <summary>分配表是否健康（只读）。</summary>
        public bool GridAllocationOk => allocOk;
        /// <summary>分配失败原因（只读）。</summary>
        public string GridAllocationReason => allocReason;

        // ====== 生命周期 / 字段 ======
        public int entityId;
        // 该实体在 FactorySystem.assemblerPool 中的槽位（poolId）。0 表示尚未创建。
        private int[] slotIds = new int[HubConst.SlotCount];
        // 上一次观测到的槽位配方快照，用于检测配方被外部改写。
        private readonly int[] lastSeenRecipe = new int[HubConst.SlotCount];
        // 枢纽绑定的物理仓库。
        private StorageComponent storage;

        // UI 用的输入物品统计缓存
        private int uiReqTypeCount;
        /// <summary>
        /// Distinct input item ids across all slots, filled by RequiredInputTypeCount; only the
        /// first uiReqTypeCount entries are meaningful, and kinds beyond 48 are dropped.
        /// </summary>
        private readonly int[] uiReqTypes = new int[48];
        /// <summary>
        /// Inputs that no slot produces and that have zero units in storage, capped at 16 entries.
        /// </summary>
        private readonly int[] uiUnadvExternalIds = new int[16];
        private int uiUnadvExternalCount;
        private int uiExternalInputCount;
        private int uiAllInputCount;

        /// <summary>
        /// Read from the entity in Init before ReuseExistingSlots runs, because that claim rule
        /// compares each pool entry's pcId against it.
        /// </summary>
        private int hubPcId; // 枢纽实体的 powerConId（槽位组件共用）

        // 所属行星工厂
        private PlanetFactory factory;

        // 广告牌去抖缓存：签名与上一次相同时跳过写入。
        private int lastSignFirst = -1;
        /// <summary>
        /// Caps the suppression debug message at 120 lines per hub so a repeatedly reset signType
        /// cannot flood the log.
        /// </summary>
        private int signLogCount;

        // ---- 视觉归一化 ----
        private int hubNormFrame = -1;
        /// <summary>
        /// Lock object used only when the factory has no entity mutex for the storage's entity; it
        /// belongs to this hub, so it serialises only this hub's own calls.
        /// </summary>
        private readonly object feederMutexFallback = new object();
        /// <summary>
        /// Animation clock owned by this hub; NormalizeVisuals advances it and writes it into the
        /// anim pool, after hubAnimInit has seeded it once from the pool's own time.
        /// </summary>
        private float hubAnimTime;
        private bool hubAnimInit;
        private int hubNormErrorCount;
        private int feederTickLogs;

        /// <summary>单槽输入格的最大物品种数。</summary>
        private const int MaxInputsPerSlot = 8;

        // ---- DSPQualitySystem 反射缓存 ----
        private static System.Reflection.MethodInfo qsRollCycleQuality;
        /// <summary>
        /// Log counters such as this one cap repeated debug lines; they are static, so each cap is
        /// shared by every hub.
        /// </summary>
        private static int qsUpgradeLogs;
        private static bool qsSpeedLookupDone;
        private static int qsSpeedLogs;

        /// <summary>
        /// Static reflection handles into the optional quality assembly; each stays null when the
        /// type or method is absent, and every caller then falls back to a neutral result.
        /// </summary>
        private static System.Reflection.MethodInfo qsGetBuildingInc;
        private static System.Reflection.MethodInfo qsSpeedFactorFor;
        private static System.Reflection.MethodInfo qsSpeedBonusFrom;

        /// <summary>
        /// Caches the Value property of the last config holder type read; QsValueOf looks it up again
        /// for a holder of another type.
        /// </summary>
        private static System.Reflection.PropertyInfo qsValueProp;
        private static object qsSpeedBonusSwitch;
        private static object qsSpeedMode;
        private static object qsSpeedPerPoint;
        private static object qsSpeedMaxBonus;
        /// <summary>
        /// Set once the upgrade lookup has succeeded or used up its five tries;
        /// InitQsUpgradeReflection returns at once afterwards.
        /// </summary>
        private static bool qsUpgradeLookupDone;
        private static int qsUpgradeLookupTries;
        private static int qsUpgradeWarned;

        /// <summary>
        /// Reads each of the eight slots through GetSlotRecipe, so a slot without a valid pool
        /// entry reads as 0 and is ignored by planning.
        /// </summary>
        private int[] SnapshotRecipes()
        {
            int[] recipes = new int[HubConst.SlotCount];
            for (int i = 0; i < recipes.Length; i++)
            {
                recipes[i] = GetSlotRecipe(i);
            }
            return recipes;
        }

        /// <summary>
        /// Builds a filter layout from a recipe array without changing anything: the sorted union
        /// of inputs comes first, the union of products follows, and every later grid stays 0 for
        /// unfiltered items. Recipe ids that are 0 or unknown to LDB are skipped. Example with 60
        /// grids and 2 reserved: 40 inputs plus 20 products need 62 grids and fail the first check;
        /// if 3 products are also inputs they are dropped, 40 + 17 + 2 = 59 fits, and grids 0..39
        /// take inputs, 40..56 products, while 57..59 stay 0.
        /// </summary>
        private bool TryPlanAllocation(int[] recipes, out int[] filters, out string reason, out int inputCount, out int productCount)
            {
            filters = null;
            reason = "";
            inputCount = 0;
            productCount = 0;
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null)
            {
                reason = "仓库组件不存在";
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            if (size <= 1)
            {
                reason = "仓库格数不足";
                return false;
            }
            // At most 2 reserved grids and never all of them, so a 2-grid storage reserves 1.
            int reserved = Mathf.Min(HubConst.ReservedGrids, size - 1);

            // 收集并集（去重 / 0 跳过），输入按 id 排序
            List<int> inputs = new List<int>(32);
            List<int> products = new List<int>(32);
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                int rid = recipes != null && i < recipes.Length ? recipes[i] : 0;
                if (rid <= 0) continue;
                RecipeProto proto = LDB.recipes.Select(rid);
                if (proto == null) continue;
                if (proto.Items != null)
                {
                    for (int k = 0; k < proto.Items.Length; k++)
                    {
                        int id = proto.Items[k];
                        // The linear Contains check drops duplicates and keeps first-seen order;
                        // with at most eight recipes the lists stay small.
                        if (id > 0 && !inputs.Contains(id)) inputs.Add(id);
                    }
                }
                if (proto.Results != null)
                {
                    for (int k = 0; k < proto.Results.Length; k++)
                    {
                        int id = proto.Results[k];
                        if (id > 0 && !products.Contains(id)) products.Add(id);
                    }
                }
            }
            // Sorting only the inputs makes their grid order independent of which slot a recipe
            // sits in; products keep first-seen slot order.
            inputs.Sort();

            if (!CheckAllocationCapacity(inputs.Count, products.Count, size, reserved, out reason))
            {
                // 容量不够时，与输入同 id 的产物共用输入格，剔掉这些产物种类后再校验一次。
                for (int x = products.Count - 1; x >= 0; x--)
                {
                    // Walking backwards lets RemoveAt run without skipping the next entry. A
                    // product that is also an input gets no grid of its own, and
                    // AddProductToFilteredGrid then stores it in that input's grid.
                    if (inputs.Contains(products[x])) products.RemoveAt(x);
                }
                if (!CheckAllocationCapacity(inputs.Count, products.Count, size, reserved, out reason))
                {
                    return false;
                }
            }

            // The array is sized to the storage, so TryApplyAllocation's length check passes for
            // the same storage; unused positions default to 0.
            int[] built = new int[size];
            int idx = 0;
            for (int i = 0; i < inputs.Count; i++) built[idx++] = inputs[i];
            for (int i = 0; i < products.Count; i++) built[idx++] = products[i];
            filters = built;
            inputCount = inputs.Count;
            productCount = products.Count;
            return true;
        }

        /// <summary>
        /// Rewrites the storage to a planned filter layout while keeping its items. Under the
        /// storage lock it totals old stock per item, checks that the part not covered by the
        /// item's new filtered grids fits in the unfiltered grids, and returns whole stacks to the
        /// player when it does not. It then clears every grid, sets the filters and adds the old
        /// stock back. With returnOrphansToPlayer, items that get no filtered grid go to the player
        /// instead of free grids. It returns false before touching any grid when even those returns
        /// cannot make room.
        /// </summary>
        private bool TryApplyAllocation(int[] filters, out string reason, bool returnOrphansToPlayer = false)
        {
            reason = "";
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null || filters == null)
            {
                reason = "仓库组件或分配表为空";
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            // A shorter array would leave later grids without a filter decision; planned arrays
            // are always built at the storage's size.
            if (filters.Length < size)
            {
                reason = "分配表长度小于仓库格数";
                return false;
            }

            // Held for the whole rebuild so a drive tick or another storage user cannot see the
            // storage half cleared.
            lock (StorageMutex(st))
            {
                // 快照旧库存（同种物品合并计数）
                List<int> oldItems = new List<int>(16);
                List<int> oldCounts = new List<int>(16);
                List<int> oldInc = new List<int>(16);
                // Counts and inc of one item spread over several grids are merged, so an item
                // filling three grids becomes one entry with the combined count.
                for (int g = 0; g < size; g++)
                {
                    var grid = st.grids[g];
                    if (grid.count > 0 && grid.itemId > 0)
                    {
                        int li = oldItems.IndexOf(grid.itemId);
                        if (li < 0)
                        {
                            oldItems.Add(grid.itemId);
                            oldCounts.Add(grid.count);
                            oldInc.Add(grid.inc);
                        }
                        else
                        {
                            oldCounts[li] += grid.count;
                            oldInc[li] += grid.inc;
                        }
                    }
                }

                int freeGridsNow = 0;
                // Grids with filter 0, reserved ones included, are the only place for stock beyond
                // an item's own filtered grids.
                for (int i = 0; i < size; i++) if (filters[i] == 0) freeGridsNow++;

                // 旧库存超出新筛选格容量的部分需要占用共享空格
                int stacksNeedingFreeGrids = 0;
                for (int i = 0; i < oldItems.Count; i++)
                {
                    int t = oldItems[i];
                    int filtered = 0;
                    for (int g = 0; g < size; g++) if (filters[g] == t) filtered++;
                    ItemProto ip = LDB.items.Select(t);
                    int stackSize = (ip != null && ip.StackSize > 0) ? ip.StackSize : 1;
                    // Assumes each filtered grid holds one full stack. Example: 250 units with a
                    // stack size of 100 and one filtered grid leave 150, which need (150 + 99) /
                    // 100 = 2 free grids.
                    int uncovered = Math.Max(0, oldCounts[i] - filtered * stackSize);
                    stacksNeedingFreeGrids += (uncovered + stackSize - 1) / stackSize;
                }
                // A positive value is the number of whole stacks that must leave the storage for
                // the layout to apply.
                int overflow = stacksNeedingFreeGrids - freeGridsNow;
                List<int> yankedItems = null;
                List<int> yankedCounts = null;
                List<int> yankedInc = null;
                if (overflow > 0)
                {
                    // 共享空格不够：把超出的旧库存按整堆退回玩家
                    for (int i = 0; i < oldItems.Count && overflow > 0; i++)
                    {
                        int ti = oldItems[i];
                        int filtered = 0;
                        for (int g = 0; g < size; g++) if (filters[g] == ti) filtered++;
                        ItemProto ip = LDB.items.Select(ti);
                        int stackSize = (ip != null && ip.StackSize > 0) ? ip.StackSize : 1;
                        int uncovered = Math.Max(0, oldCounts[i] - filtered * stackSize);
                        // Each pass removes at most one stack and frees one grid. Continuing the
                        // example, an overflow of 1 takes 100 of the 150 uncovered units and
                        // leaves 150 in the snapshot.
                        while (overflow > 0 && uncovered > 0 && oldCounts[i] > 0)
                        {
                            int yank = Math.Min(Math.Min(uncovered, stackSize), oldCounts[i]);
                            if (yankedItems == null) { yankedItems = new List<int>(4); yankedCounts = new List<int>(4); yankedInc = new List<int>(4); }
                            // The stack leaves with its share of the item's inc.
                            int yankInc = oldInc[i] * yank / oldCounts[i];
                            yankedItems.Add(ti);
                            yankedCounts.Add(yank);
                            yankedInc.Add(yankInc);
                            oldCounts[i] -= yank;
                            oldInc[i] -= yankInc;
                            uncovered -= yank;
                            overflow--;
                        }
                    }
                    // Reached only when every item's uncovered stock has been taken and grids are
                    // still short; no grid has been changed yet at this point, and the collected
                    // lists are not handed out.
                    if (overflow > 0)
                    {
                        reason = $"现有物品还需要 {stacksNeedingFreeGrids} 个共享空格，新布局只剩 {freeGridsNow} 个（仓库 {size} 格，其中筛选格 {size - freeGridsNow} 格）";
                        return false;
                    }
                }

                // Setting bans to the full size shuts automation out of every grid while the
                // layout is rebuilt; RefreshAutomationLimit below narrows it back to the filtered
                // front part.
                st.SetBans(size);

                // 清空所有格子
                for (int g = 0; g < size; g++)
                {
                    st.grids[g].count = 0;
                    st.grids[g].inc = 0;
                    st.grids[g].itemId = 0;
                    st.grids[g].stackSize = 0;
                }
                // The storage type is switched to filtered delivery so the per-grid filters set
                // next take effect.
                st.type = EStorageType.DeliveryFiltered;
                for (int g = 0; g < size; g++)
                {
                    int f = filters[g];
                    ItemProto ip = f > 0 ? LDB.items.Select(f) : null;
                    // Filtered grids get the item's stack size as capacity; grids with filter 0
                    // get 0.
                    int stackSize = (ip != null && ip.StackSize > 0) ? ip.StackSize : 0;
                    st.SetFilterDirect(g, f, stackSize);
                }
                // Must follow the filter writes, since it derives the limit from the last grid
                // whose filter is set.
                RefreshAutomationLimit();

                int overflowRefunded = 0;
                // 旧库存回填；新布局下没有筛选格的物品在改配方时退回玩家
                List<int> leftoverItems = null;
                List<int> leftoverCounts = null;
                for (int i = 0; i < oldItems.Count; i++)
                {
                    bool present = false;
                    for (int g = 0; g < size; g++) { if (filters[g] == oldItems[i]) { present = true; break; } }
                    // Only recipe edits pass returnOrphansToPlayer; a rebuild from Init, loading
                    // or pasting keeps such items in free grids.
                    if (!present && returnOrphansToPlayer && oldCounts[i] > 0)
                    {
                        if (leftoverItems == null) { leftoverItems = new List<int>(4); leftoverCounts = new List<int>(4); }
                        leftoverItems.Add(oldItems[i]);
                        leftoverCounts.Add(oldCounts[i]);
                        oldInc[i] = 0;
                        oldCounts[i] = 0;
                        continue;
                    }
                    // After the capacity check the full count is expected to fit; any shortfall is
                    // logged and added to overflowRefunded, which makes the method return false
                    // after the refunds.
                    int added = st.AddItem(oldItems[i], oldCounts[i], oldInc[i], out _, false);
                    overflowRefunded += oldCounts[i] - added;
                    if (added < oldCounts[i])
                    {
                        Plugin.Log.LogError($"[alloc] 回填物品 {oldItems[i]} 丢失 {oldCounts[i] - added} 个（容量校验漏判，属 BUG）");
                    }
                }

                st.ResetOptimizationFlags();
                st.NotifyStorageChange();
                // Items are handed to the player only after the storage is consistent again; both
                // helpers ignore null lists.
                GiveOverflowToPlayer(yankedItems, yankedCounts, yankedInc);
                GiveOrphanItemsToPlayer(leftoverItems, leftoverCounts);
                if (overflowRefunded > 0)
                {
                    reason = "回填阶段丢失物品（BUG）";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 按最后一个筛选格的位置同步仓库 bans：只允许自动化访问筛选格所在的前段。
        /// </summary>
        internal void RefreshAutomationLimit()
        {
            // The limit is the position just past the last filtered grid, not the number of
            // filtered grids. Example: filters in grids 0..56 of a 60-grid storage give
            // automationCap 57 and bans 3, so automation reaches grids 0..56. A storage with no
            // filters gets bans equal to its size.
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null)
            {
                return;
            }

            int size = Mathf.Min(st.size, st.grids.Length);
            int automationCap = 0;
            for (int g = 0; g < size; g++)
            {
                if (st.grids[g].filter > 0)
                {
                    automationCap = g + 1;
                }
            }

            int bans = size - automationCap;
            // Written only on change, so the debug line appears once per real change.
            if (st.bans != bans)
            {
                st.SetBans(bans);
                Plugin.Log.LogDebug($"[alloc] 仓库自动化输入限制：实体 {entityId} 允许前 {automationCap}/{size} 格（bans={bans}，已筛选 {automationCap} 格）");
            }
        }

        /// <summary>共享格不足时退出的旧库存：归还玩家背包。</summary>
        private void GiveOverflowToPlayer(List<int> items, List<int> counts, List<int> incs)
        {
            // Entries with count 0 are skipped; the warning and popup appear only when units were
            // handed over, and given counts the units requested, not those the package accepted.
            // Popup failures are swallowed.
            if (items == null || counts == null || items.Count == 0) return;

            Player p = GameMain.mainPlayer;
            int given = 0;
            if (p != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (counts[i] > 0)
                    {
                        GiveToPlayer(p, items[i], counts[i], incs[i], entityId);
                        given += counts[i];
                    }
                }
            }

            if (given > 0)
            {
                Plugin.Log.LogWarning($"[alloc] 仓库共享格不足：已把 {given} 个现有库存退回玩家背包，保证配方变更生效（实体 {entityId}）");
                try { UIRealtimeTip.Popup(Localization.Translate($"仓库格不足，{given} 个库存已退回背包"), true, 0); } catch { }
            }
        }

        /// <summary>新布局下没有筛选格的旧库存：改配方时退回玩家背包。</summary>
        private void GiveOrphanItemsToPlayer(List<int> items, List<int> counts)
        {
            // Same flow as GiveOverflowToPlayer but logged at debug level, since returning items
            // of removed recipes is the normal outcome of a recipe change.
            if (items == null || counts == null || items.Count == 0) return;

            Player p = GameMain.mainPlayer;
            int given = 0;
            if (p != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (counts[i] > 0)
                    {
                        GiveToPlayer(p, items[i], counts[i], entityId);
                        given += counts[i];
                    }
                }
            }

            if (given > 0)
            {
                Plugin.Log.LogDebug($"[alloc] 改配方：旧配方独有的 {given} 个库存已退回玩家背包（实体 {entityId}）");
                try { UIRealtimeTip.Popup(Localization.Translate($"旧配方库存 {given} 个已退回背包"), true, 0); } catch { }
            }
        }

        /// <summary>
        /// Pure arithmetic shared by planning and the debug helper. Example: 30 inputs, 25 products
        /// and 2 reserved need 57 grids, which fits 60; 35 + 25 + 2 = 62 does not and yields the
        /// reason text.
        /// </summary>
        private static bool CheckAllocationCapacity(int inputCount, int productCount, int size, int reserved, out string reason)
        {
            if (inputCount + productCount + reserved > size)
            {
                reason = $"需要 {inputCount}（输入）+ {productCount}（产物）+ {reserved}（预留）= {inputCount + productCount + reserved} 格，超过仓库 {size} 格";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>调试：按计数判断分配容量（不构造数组）。</summary>
        public bool DebugPlanCapacity(int inputCount, int productCount, out string reason)
        {
            // Uses the same reserved rule as TryPlanAllocation, so a count-based forecast matches
            // what planning would decide for the same sizes.
            StorageComponent st = EnsureStorage();
            if (st == null)
            {
                reason = "仓库组件不存在";
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            int reserved = Mathf.Min(HubConst.ReservedGrids, size - 1);
            return CheckAllocationCapacity(inputCount, productCount, size, reserved, out reason);
        }

        /// <summary>
        /// 旧版总线库存迁移：优先入仓，入仓不下的退回玩家。
        /// </summary>
        public void ImportLegacyBus(int[] items, int[] counts)
        {
            // Entries with id or count at or below 0 are skipped. Each entry goes to the storage
            // first through AddToStorage, which respects the current filters, and only the
            // remainder is handed to the player; both totals feed a single debug line.
            if (items == null || counts == null) return;
            Player p = GameMain.mainPlayer;
            int stored = 0;
            int refunded = 0;
            for (int i = 0; i < items.Length && i < counts.Length; i++)
            {
                int itemId = items[i];
                int count = counts[i];
                if (itemId <= 0 || count <= 0) continue;
                int s = AddToStorage(itemId, count, 0);
                stored += s;
                int lost = count - s;
                if (lost > 0 && p != null)
                {
                    GiveToPlayer(p, itemId, lost, entityId); // 仓库格不够的余量送回玩家
                    refunded += lost;
                }
            }
            if (stored > 0 || refunded > 0)
            {
                Plugin.Log.LogDebug($"[save] v2 总线余量迁移（实体 {entityId}）：入仓 {stored}，退玩家 {refunded}");
            }
        }

        // ====== 调试接口 ======

        public string BuildDebugPanelText()
        {
            // Text for the debug panel: allocation state, advertised needs and sorter counts,
            // occupied grids with up to ten filter and count entries, and the raw served,
            // incServed and produced buffers of slots that have a recipe.
            var sb = new StringBuilder(768);
            sb.Append("分配：").Append(allocOk ? "ok" : "FAIL");
            if (!allocOk && !string.IsNullOrEmpty(allocReason)) sb.Append("（").Append(allocReason).Append("）");
            sb.Append("；输入 ").Append(allocInputCount).Append(" 格 / 产物 ").Append(allocProductCount)
              .Append(" 格 / 预留 ").Append(allocReservedCount).Append("；rev ").Append(allocRevision);
            sb.Append('\n').Append("需求广告：[").Append(InserterNeeds.JoinItems(BuildAdvertisedNeeds())).Append(']');
            int careNeeds = CountCareInserters(out int targets);
            sb.Append("；指向本枢纽分拣器 ").Append(targets).Append("（careNeeds ").Append(careNeeds).Append("）");
            StorageComponent st = EnsureStorage();
            if (st != null)
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                int used = 0, total = 0;
                // used counts grids holding anything; total sums their units.
                for (int g = 0; g < size; g++) if (st.grids[g].count > 0) { used++; total += st.grids[g].count; }
                sb.Append('\n').Append("仓库：").Append(used).Append('/').Append(size).Append(" 格有货，合计 ").Append(total).Append(" 个；明细 ");
                int shown = 0;
                // At most ten grids with a filter or stock are itemised, scanning from grid 0.
                for (int g = 0; g < size && shown < 10; g++)
                {
                    var grid = st.grids[g];
                    if (grid.count > 0 || grid.filter > 0)
                    {
                        sb.Append('[').Append(g).Append("]f").Append(grid.filter).Append('x').Append(grid.count).Append(' ');
                        shown++;
                    }
                }
            }
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (fs != null)
            {
                sb.Append('\n').Append("槽位：");
                for (int s = 0; s < slotIds.Length; s++)
                {
                    if (TryGetSlotRef(fs, s, out var slot))
                    {
                        if (slot.recipeId == 0) continue;
                        sb.Append('[').Append(s).Append("]r").Append(slot.recipeId)
                          .Append(" s=").Append(JoinInts(slot.served))
                          .Append(" i=").Append(JoinInts(slot.incServed))
                          .Append(" p=").Append(JoinInts(slot.produced))
                          .Append(' ');
                    }
                }
            }
            sb.Append('\n').Append("驱动耗时：").Append(Patches.LastDriveMs.ToString("F2")).Append(" ms；累计 ").Append(Patches.DriveTicks).Append(" 次");
            return sb.ToString();
        }

        /// <summary>
        /// Returns "-" for a null array, so the panel can tell a missing buffer from an empty one,
        /// which yields an empty string.
        /// </summary>
        private static string JoinInts(int[] array)
        {
            if (array == null) return "-";
            var sb = new StringBuilder(16);
            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(array[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 调试：按给定配方快照预测分配，不改动实体。
        /// </summary>
        public bool DebugPlanAllocation(int[] recipes, out string reason)
        {
            // Forecast only: the planned filters and counts are dropped and nothing is applied.
            int[] filters;
            int inputCount, productCount;
            return TryPlanAllocation(recipes, out filters, out reason, out inputCount, out productCount);
        }

        /// <summary>
        /// 按当前配方快照重建分配。失败时记录失败状态。
        /// </summary>
        public bool TryRebuildAllocation(out string reason)
        {
            // Plans from the slots' current recipes, applies without returning orphans and records
            // the outcome; a failure at either step records an empty layout with its reason. The
            // entity's advertised needs are refreshed only on success.
            reason = "";
            int[] recipes = SnapshotRecipes();
            int[] filters;
            int inputCount, productCount;
            if (!TryPlanAllocation(recipes, out filters, out reason, out inputCount, out productCount))
            {
                RecordAllocation(null, 0, 0, false, reason);
                return false;
            }
            if (!TryApplyAllocation(filters, out reason, false))
            {
                RecordAllocation(null, 0, 0, false, reason);
                return false;
            }

            RecordAllocation(filters, inputCount, productCount, true, "");
            PushNeedsToEntity();
            Plugin.Log.LogDebug($"[alloc] 实体 {entityId} 分配重建：输入 {inputCount} 格 / 产物 {productCount} 格 / 预留 {2} 格；仓库 type={(storage != null ? storage.type.ToString() : "null")}（r{allocRevision}）");
            return true;
        }

        /// <summary>
        /// 设置槽位配方。成功时保证仓库分配合法；分配失败时不改配方。
        /// </summary>
        public bool TrySetSlotRecipe(int index, int recipeId, out string reason, bool refund = true)
        {
            // The slot's pool entry is created first if missing, the recipe type is checked, and
            // an unchanged recipe returns at once. Otherwise the old recipe's buffers go back to
            // storage or the player before planning, so they are part of the stock the new layout
            // must hold. The pool recipe is written only after planning and applying succeed;
            // recipeId 0 clears the slot.
            reason = "";
            if (factory == null || factory.factorySystem == null || index < 0 || index >= slotIds.Length)
            {
                reason = "枢纽尚未就绪";
                return false;
            }

            EnsureSlot(index);
            FactorySystem fs = factory.factorySystem;
            int pid = slotIds[index];
            // The pool entry must be live after EnsureSlot; a failed creation leaves pid at 0 and
            // stops here.
            if (pid <= 0 || pid >= fs.assemblerPool.Length || fs.assemblerPool[pid].id != pid)
            {
                reason = "槽位组件无效";
                return false;
            }

            if (recipeId > 0)
            {
                RecipeProto newProto = LDB.recipes.Select(recipeId);
                // Recipe id 0 skips this check, which is how a slot is cleared.
                if (newProto == null || !HubConst.IsRecipeTypeAllowed(newProto.Type))
                {
                    reason = "配方不存在或类型不允许";
                    return false;
                }
            }

            int old = fs.assemblerPool[pid].recipeId;
            if (old == recipeId)
            {
                // Keeps DetectExternalRecipeChanges from treating this recipe as an outside edit.
                lastSeenRecipe[index] = recipeId;
                return true;
            }

            if (refund && old > 0)
            {
                Player p = GameMain.mainPlayer;
                if (p != null)
                {
                    RefundSlotToStorageOrPlayer(fs, p, pid);
                }
            }

            // Planning uses the snapshot with this slot already replaced, so items of the old
            // recipe that no other slot uses get no filtered grid.
            int[] recipes = SnapshotRecipes();
            recipes[index] = recipeId;

            int[] filters;
            int inputCount, productCount;
            if (!TryPlanAllocation(recipes, out filters, out reason, out inputCount, out productCount))
            {
                RecordAllocation(null, 0, 0, false, reason);
                Plugin.Log.LogWarning($"[alloc] 拒绝配方变更（槽位 {index}：{old} → {recipeId}）：{reason}");
                return false;
            }

            // Passing true hands orphaned items to the player, so stock of the replaced recipe
            // leaves the hub instead of occupying free grids.
            if (!TryApplyAllocation(filters, out string applyReason, true))
            {
                reason = applyReason;
                RecordAllocation(null, 0, 0, false, applyReason);
                Plugin.Log.LogWarning($"[alloc] 分配应用失败（槽位 {index}：{old} → {recipeId}）：{applyReason}");
                return false;
            }

            RecordAllocation(filters, inputCount, productCount, true, "");
            ApplyRecipeToPool(index, pid, recipeId);
            Plugin.Log.LogDebug($"[alloc] 槽位 {index} 配方 {old} → {recipeId}；分配：输入 {inputCount} 格 / 产物 {productCount} 格 / 预留 {2} 格（r{allocRevision}）");
            return true;
        }

        /// <summary>
        /// Writes the recipe into the pool entry and sets the shared hub pcId again after
        /// SetRecipe, then clears served, incServed and produced and resets time so leftovers of
        /// the previous recipe are not counted for the new one. The sign and the entity's needs are
        /// refreshed last because both read the slots' recipes.
        /// </summary>
        private void ApplyRecipeToPool(int index, int poolId, int recipeId)
        {
            FactorySystem fs = factory.factorySystem;
            fs.assemblerPool[poolId].SetRecipe(recipeId, factory.entitySignPool);
            fs.assemblerPool[poolId].pcId = hubPcId;
            // 重置缓冲（避免残留上一配方的输入/产出污染新配方）
            if (fs.assemblerPool[poolId].served != null) System.Array.Clear(fs.assemblerPool[poolId].served, 0, fs.assemblerPool[poolId].served.Length);
            if (fs.assemblerPool[poolId].incServed != null) System.Array.Clear(fs.assemblerPool[poolId].incServed, 0, fs.assemblerPool[poolId].incServed.Length);
            if (fs.assemblerPool[poolId].produced != null) System.Array.Clear(fs.assemblerPool[poolId].produced, 0, fs.assemblerPool[poolId].produced.Length);
            fs.assemblerPool[poolId].time = 0;
            lastSeenRecipe[index] = recipeId;
            RefreshHubSign();
            PushNeedsToEntity();
        }

        /// <summary>
        /// Stores a copy so later edits to the caller's array cannot change the snapshot; a failed
        /// attempt stores a zero-filled 60-entry array.
        /// </summary>
        private void RecordAllocation(int[] filters, int inputCount, int productCount, bool ok, string reason)
        {
            if (filters != null)
            {
                allocFilters = new int[filters.Length];
                System.Array.Copy(filters, allocFilters, filters.Length);
            }
            else
            {
                allocFilters = new int[HubConst.GridCount];
            }
            allocInputCount = inputCount;
            allocProductCount = productCount;
            allocReservedCount = HubConst.ReservedGrids;
            allocOk = ok;
            allocReason = reason ?? "";
            allocRevision++;
        }

        /// <summary>调试：分配信息 JSON 输出。</summary>
        public void AppendAllocationJson(StringBuilder sb)
        {
            // Grid entries come from the recorded snapshot, not the live filters, with live counts
            // added when storage exists. The reserved list names the last indices, for example
            // [59,58] for a 60-grid storage.
            StorageComponent st = (factory != null) ? EnsureStorage() : null;
            int size = st != null ? Mathf.Min(st.size, st.grids.Length) : 0;
            sb.Append("{\"ok\":").Append(allocOk ? "true" : "false");
            sb.Append(",\"revision\":").Append(allocRevision);
            sb.Append(",\"size\":").Append(size);
            sb.Append(",\"inputCount\":").Append(allocInputCount);
            sb.Append(",\"productCount\":").Append(allocProductCount);
            sb.Append(",\"reservedCount\":").Append(allocReservedCount);
            if (!allocOk && !string.IsNullOrEmpty(allocReason)) sb.Append(",\"reason\":\"").Append(HubDebug.Escape(allocReason)).Append("\"");
            sb.Append(",\"grids\":[");
            int emitted = 0;
            for (int g = 0; g < size; g++)
            {
                int f = g < allocFilters.Length ? allocFilters[g] : 0;
                if (f <= 0) continue;
                if (emitted++ > 0) sb.Append(',');
                string role = g < allocInputCount ? "input" : "product";
                sb.Append("{\"i\":").Append(g).Append(",\"item\":").Append(f).Append(",\"role\":\"").Append(role).Append("\"");
                if (st != null) sb.Append(",\"count\":").Append(st.grids[g].count);
                sb.Append('}');
            }
            sb.Append("],\"reservedGrids\":[");
            // Stops early for storages smaller than the reserved count, so no negative index is
            // written.
            for (int k = 0; k < allocReservedCount && (size - 1 - k) >= 0; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(size - 1 - k);
            }
            sb.Append("]}");
        }

        /// <summary>统计实体内物品总数（仓库 + 槽位 served/produced）。</summary>
        public int DebugTotalItems()
        {
            // Counts grids under the storage lock, then adds every slot's served and produced
            // buffers without it; units a slot consumed into a running cycle are not included.
            int total = 0;
            StorageComponent st = (factory != null) ? EnsureStorage() : null;
            if (st != null)
            {
                lock (StorageMutex(st))
                {
                    int cap = Mathf.Min(st.size, st.grids.Length);
                    for (int g = 0; g < cap; g++)
                    {
                        if (st.grids[g].count > 0) total += st.grids[g].count;
                    }
                }
            }

            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    if (TryGetSlotRef(fs, s, out var slot))
                    {
                        if (slot.served != null)
                        {
                            for (int k = 0; k < slot.served.Length; k++) total += slot.served[k];
                        }
                        if (slot.produced != null)
                        {
                            for (int k = 0; k < slot.produced.Length; k++) total += slot.produced[k];
                        }
                    }
                }
            }
            return total;
        }

        public PlanetFactory Factory => factory;
        /// <summary>枢纽输入里非自产的外部输入类型数。</summary>
        public int ExternalInputTypeCount => uiExternalInputCount;
        /// <summary>枢纽输入物品类型总数。</summary>
        public int AllInputTypeCount => uiAllInputCount;
        /// <summary>当前正在工作的配方槽数。</summary>
        public int WorkingSlotCount
        {
            get
            {
                // A slot counts as working only when it has a recipe and the pool's replicating
                // flag is set.
                int work = 0;
                FactorySystem fs = (factory != null) ? factory.factorySystem : null;
                if (fs == null) return 0;
                for (int s = 0; s < slotIds.Length; s++)
                {
                    if (TryGetSlotRef(fs, s, out var slot) && slot.recipeId != 0 && slot.replicating)
                        work++;
                }
                return work;
            }
        }
        /// <summary>已经设置了配方的槽数量。</summary>
        public int OccupiedSlotCount
        {
            get
            {
                int occ = 0;
                for (int s = 0; s < HubConst.SlotCount; s++) if (GetSlotRecipe(s) != 0) occ++;
                return occ;
            }
        }
        public int InterfacePoolId => -1;

        /// <summary>
        /// Called with the planet factory when the entity is added; all setup is in Init.
        /// </summary>
        public void OnAdded(PrebuildData data, PlanetFactory planet)
        {
            Init(planet);
        }

        /// 把物品退还给玩家背包（背包放不下的由游戏按丢弃处理）。
        internal static void GiveToPlayer(Player player, int itemId, int count, int objId)
        {
            // Hands items over with zero inc.
            GiveToPlayer(player, itemId, count, 0, objId);
        }

        internal static void GiveToPlayer(Player player, int itemId, int count, int inc, int objId)
        {
            // Negative inc is clamped to 0 and any exception from the package is logged instead of
            // thrown, so refund loops continue with the next item.
            if (player == null || itemId <= 0 || count <= 0) return;
            try
            {
                if (inc < 0) inc = 0;
                int added = player.TryAddItemToPackage(itemId, count, inc, true, objId, false);
                // Only units actually accepted trigger the pickup popup.
                if (added > 0)
                {
                    UIItemup.Up(itemId, added); // 效果提示
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"退还物品失败 item={itemId}：{e.Message}");
            }
        }

        // ----------------------------------------------------------------------
        // 内部实现
        // ----------------------------------------------------------------------

        /// 聚合广告牌：压制原生 signType，只显示第一个槽位配方图标和已占用槽位数。
        /// 去抖：签名与上次相同则跳过写入。
        private void RefreshHubSign()
        {
            // Shows the first slot's recipe icon and the number of occupied slots, forcing the
            // native signType to 0.
            if (factory == null || entityId <= 0) return;
            if (!IsAlive()) return; // 实体已拆除，不得把广告牌写到重用该 entityId 的实体上
            SignData[] signPool = factory.entitySignPool;
            if (signPool == null || entityId >= signPool.Length) return;

            int firstRecipe = 0;
            int occupied = 0;
                    for (int s = 0; s < HubConst.SlotCount; s++)
                    {
                        int rid = GetSlotRecipe(s);
                        if (rid != 0)
                        {
                            if (firstRecipe == 0) firstRecipe = rid;
                            occupied++;
                        }
                    }

            if (signPool[entityId].signType != 0)
            {
                if (signLogCount < 120)
                {
                    signLogCount++;
                    Plugin.Log.LogDebug($"[sign] 枢纽实体 signType={signPool[entityId].signType} → 压制为 0（隐藏）");
                }
                    signPool[entityId].signType = 0;
            }

            // 去抖：签名没变就跳过写入
            if (signPool[entityId].count0 != occupied || lastSignFirst != firstRecipe)
            {
                lastSignFirst = firstRecipe;
                signPool[entityId].iconType = firstRecipe > 0 ? 2u : 0u;
                signPool[entityId].iconId0 = (uint)firstRecipe;
                signPool[entityId].count0 = occupied;
                    }
                }

        // --- 仓库层 ------------------------------------------------------------

        /// <summary>仓库操作使用实体锁；取不到时使用组件自带的锁。</summary>
        private object StorageMutex(StorageComponent st)
        {
            // Prefers the factory's per-entity mutex for the storage's entity, so this hub and
            // other code locking that entity share one object. C# locks are reentrant, so nested
            // calls such as AddProductToFilteredGrid inside StorageTick do not deadlock.
            if (factory != null && factory.entityMutexs != null && st != null)
            {
                int eid = st.entityId;
                if (eid > 0 && eid < factory.entityMutexs.Length && factory.entityMutexs[eid] != null)
                {
                    return factory.entityMutexs[eid];
                }
            }
            return feederMutexFallback;
        }

        /// <summary>
        /// 取得枢纽的物理仓库；实体上没有有效仓库时补建一个 60 格仓库。
        /// </summary>
        private StorageComponent EnsureStorage()
        {
            // Returns the storage named by the entity's storageId when that pool entry is live,
            // refreshing the cached field on each call; otherwise creates a 60-grid storage for
            // the entity. Any exception is logged and yields null, so every caller handles null.
            try
            {
                if (factory == null || factory.entityPool == null || factory.factoryStorage == null || entityId <= 0 || entityId >= factory.entityPool.Length)
                {
                    return null;
                }
                StorageComponent[] sp = factory.factoryStorage.storagePool;
                int sid = factory.entityPool[entityId].storageId;
                if (sid > 0 && sp != null && sid < sp.Length && sp[sid] != null && sp[sid].id == sid)
                {
                    storage = sp[sid];
                    return storage;
                }
                // NewStorageComponent 可能返回 null；记录日志并返回 null，让调用方容错。
                StorageComponent sc = factory.factoryStorage.NewStorageComponent(entityId, HubConst.GridCount);
                if (sc == null)
                {
                    Plugin.Log.LogError($"[P0] 枢纽实体 {entityId} 补建储藏组件失败（返回空）");
                    return null;
                }
                storage = sc;
                // InitConn errors are logged and the new storage is still returned.
                try { sc.InitConn(); } catch (Exception eIc) { Plugin.Log.LogWarning($"[P0] 储藏组件 InitConn 失败：{eIc.Message}"); }
                Plugin.Log.LogDebug($"[P0] 为枢纽实体 {entityId} 补建储藏组件：storageId={factory.entityPool[entityId].storageId}，size={sc.size}");
                return storage;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[P0] EnsureStorage 异常：{e}");
                return null;
            }
        }

        /// <summary>清除实体上的 assemblerId，槽位组件不挂在实体上。</summary>
        private void DetachEntityAssembler()
        {
            // Slots are not attached to the entity, so a non-zero assemblerId left over from
            // component creation is cleared.
            if (factory == null || factory.entityPool == null || entityId <= 0 || entityId >= factory.entityPool.Length) return;
            if (factory.entityPool[entityId].assemblerId != 0)
            {
                factory.entityPool[entityId].assemblerId = 0;
            }
        }

        /// <summary>一键诊断只读 JSON。</summary>
        public void AppendDebugJson(StringBuilder sb)
        {
            // Builds a diagnostic JSON object; when the entity index is out of range a default
            // EntityData supplies zeros. Storage falls back to the pool entry named by storageId
            // when the cached field is null, and only grids with an item, filter or count are
            // listed.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            EntityData ed = (factory != null && factory.entityPool != null && entityId > 0 && entityId < factory.entityPool.Length)
                ? factory.entityPool[entityId]
                : default(EntityData);

            sb.Append("{\"entityId\":").Append(entityId);
            sb.Append(",\"planet\":").Append(factory != null && factory.planet != null ? factory.planet.id : -1);
            sb.Append(",\"protoId\":").Append(ed.protoId);
            sb.Append(",\"assemblerId\":").Append(ed.assemblerId);
            sb.Append(",\"storageId\":").Append(ed.storageId);
            sb.Append(",\"powerConId\":").Append(ed.powerConId);
            sb.Append(",\"pos\":[");
            HubDebug.AppendFloat(sb, ed.pos.x); sb.Append(',');
            HubDebug.AppendFloat(sb, ed.pos.y); sb.Append(',');
            HubDebug.AppendFloat(sb, ed.pos.z); sb.Append(']');

            sb.Append(",\"storage\":");
            StorageComponent st = storage;
            if (st == null && factory != null && factory.factoryStorage != null && factory.factoryStorage.storagePool != null && ed.storageId > 0 && ed.storageId < factory.factoryStorage.storagePool.Length)
            {
                st = factory.factoryStorage.storagePool[ed.storageId];
            }
            if (st == null)
            {
                sb.Append("null");
            }
            else
            {
                sb.Append("{\"id\":").Append(st.id);
                sb.Append(",\"size\":").Append(st.size);
                sb.Append(",\"type\":").Append((int)st.type);
                sb.Append(",\"bans\":").Append(st.bans);
                sb.Append(",\"grids\":[");
                int emitted = 0;
                int storageSize = Math.Min(st.size, st.grids != null ? st.grids.Length : 0);
                for (int g = 0; g < storageSize; g++)
                {
                    StorageComponent.GRID grid = st.grids[g];
                    if (grid.itemId <= 0 && grid.filter <= 0 && grid.count <= 0) continue;
                    if (emitted++ > 0) sb.Append(',');
                    sb.Append("{\"i\":").Append(g);
                    sb.Append(",\"item\":").Append(grid.itemId);
                    sb.Append(",\"filter\":").Append(grid.filter);
                    sb.Append(",\"count\":").Append(grid.count);
                    sb.Append(",\"inc\":").Append(grid.inc);
                    sb.Append(",\"stack\":").Append(grid.stackSize).Append('}');
                }
                sb.Append("]}");
            }

            sb.Append(",\"slots\":[");
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                if (i > 0) sb.Append(',');
                // All eight slots are listed; pool details are added only for live entries whose
                // id matches.
                int poolId = slotIds[i];
                sb.Append("{\"i\":").Append(i).Append(",\"pool\":").Append(poolId);
                if (fs != null && poolId > 0 && poolId < fs.assemblerPool.Length && fs.assemblerPool[poolId].id == poolId)
                {
                    AssemblerComponent a = fs.assemblerPool[poolId];
                    sb.Append(",\"poolEntityId\":").Append(a.entityId);
                    sb.Append(",\"pcId\":").Append(a.pcId);
                    sb.Append(",\"recipe\":").Append(a.recipeId);
                    sb.Append(",\"recipeType\":").Append((int)a.recipeType);
                    sb.Append(",\"time\":").Append(a.time);
                    sb.Append(",\"speed\":").Append(a.speed);
                    sb.Append(",\"served\":"); HubDebug.AppendIntArray(sb, a.served);
                    sb.Append(",\"incServed\":"); HubDebug.AppendIntArray(sb, a.incServed);
                    sb.Append(",\"produced\":"); HubDebug.AppendIntArray(sb, a.produced);
                    // slotFeedLevels[i] stays null until the slot is first fed.
                    sb.Append(",\"feed\":"); HubDebug.AppendIntArray(sb, slotFeedLevels[i]);
                    sb.Append(",\"inputLevel\":").Append(SlotInputLevel(i, ref a));
                    sb.Append(",\"needs\":"); HubDebug.AppendIntArray(sb, a.needs);
                    if (a.recipeExecuteData != null)
                    {
                        sb.Append(",\"requires\":"); HubDebug.AppendIntArray(sb, a.recipeExecuteData.requires);
                        sb.Append(",\"requireCounts\":"); HubDebug.AppendIntArray(sb, a.recipeExecuteData.requireCounts);
                        sb.Append(",\"products\":"); HubDebug.AppendIntArray(sb, a.recipeExecuteData.products);
                        sb.Append(",\"productCounts\":"); HubDebug.AppendIntArray(sb, a.recipeExecuteData.productCounts);
                    }
                }
                sb.Append('}');
            }
            sb.Append("],\"alloc\":");
            AppendAllocationJson(sb);
            sb.Append(",\"needs\":"); HubDebug.AppendIntArray(sb, BuildAdvertisedNeeds());
            int careNeeds = CountCareInserters(out int targetCount);
            sb.Append(",\"careInserters\":").Append(careNeeds).Append(",\"inserterTargets\":").Append(targetCount);
            sb.Append('}');
        }

        // --- 槽位级投喂等级缓存（每槽每输入格，-1 = 未知） ------

        private readonly int[][] slotFeedLevels = new int[HubConst.SlotCount][];

        /// <summary>
        /// Refreshes the input cache, then copies ids; n is limited by max, the cached count and
        /// the array length, so a short array is never overrun.
        /// </summary>
        public int FillRequiredInputs(int[] items, int max)
        {
            if (items == null || max <= 0) return 0;
            RequiredInputTypeCount();
            int n = Mathf.Min(Mathf.Min(max, uiReqTypeCount), items.Length);
            for (int i = 0; i < n; i++) items[i] = uiReqTypes[i];
            return n;
        }
        /// <summary>
        /// True only for an input that no slot produces, so intermediates made inside the hub are
        /// not advertised.
        /// </summary>
        public bool IsAdvertisedItem(int itemId)
        {
            if (itemId <= 0) return false;
            RequiredInputTypeCount();
            return IndexOf(uiReqTypes, uiReqTypeCount, itemId) >= 0 && !IsSlotProductItem(itemId);
        }
        /// <summary>
        /// 外部输入中仓库里完全没有库存的物品（最多 max 种）。
        /// </summary>
        public int GetUnadvertisedExternalInputs(int[] arr, int max)
        {
            // Recomputes the cache first, so stock changes since the last call are reflected.
            if (arr == null || max <= 0) return 0;
            RequiredInputTypeCount();
            int n = Mathf.Min(Mathf.Min(max, uiUnadvExternalCount), arr.Length);
            for (int i = 0; i < n; i++) arr[i] = uiUnadvExternalIds[i];
            return n;
        }

        public int TakeProductStock(int itemId, int max)
        {
            int inc;
            return TakeProductStock(itemId, max, out inc);
        }

        /// <summary>
        /// 优先从物理仓库取出产物；仓库不足时，再从槽位 produced 里扣除。
        /// inc 为实际取出的增产点数。
        /// </summary>
        public int TakeProductStock(int itemId, int max, out int inc)
        {
            // Stored units come first with their recorded inc. The rest is taken straight from
            // slot produced buffers, each unit charged the slot's input level, passed through the
            // quality roll when positive. Example: taking 5 units directly at level 2 adds 10 inc
            // unless the roll raises the level.
            inc = 0;
            // 先取仓库里的
            int got = TakeFromStorage(itemId, max, out inc);
            if (got >= max) return got;
            // 再取槽位 produced 的
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            StorageComponent st = EnsureStorage();
            if (fs == null || st == null) return got;
            for (int i = 0; i < slotIds.Length && got < max; i++)
            {
                if (!TryGetSlotRef(fs, i, out var slot)) continue;
                if (slot.recipeExecuteData == null || slot.produced == null) continue;
                int[] products = slot.recipeExecuteData.products;
                if (products == null) continue;
                for (int k = 0; k < products.Length && k < slot.produced.Length && got < max; k++)
                {
                    if (products[k] == itemId && slot.produced[k] > 0)
                    {
                        int take = Mathf.Min(slot.produced[k], max - got);
                        int incLevel = SlotInputLevel(i, ref slot);
                        if (incLevel > 0)
                        {
                            int planetId = (factory != null && factory.planet != null) ? factory.planet.id : -1;
                            if (planetId > 0)
                            {
                                incLevel = QsUpgradeQuality(planetId, entityId, incLevel);
                            }
                        }
                        slot.produced[k] -= take;
                        got += take;
                        inc += incLevel * take;
                        // The slot is a copy from the pool, so each change is written back before
                        // the next product entry.
                        WriteSlot(fs, i, ref slot);
                    }
                }
            }
            return got;
        }

        /// <summary>取出缓冲里可用的某物品（优先物理仓库格，再槽位 served）。</summary>
        public int TakeStock(int itemId, int max)
        {
            int inc;
            return TakeStock(itemId, max, out inc);
        }
        /// <summary>
        /// Same two-stage order as TakeProductStock but on the input side: storage first, then slot
        /// served buffers. Units taken from a buffer carry a rounded share of its incServed.
        /// Example: served 10 with incServed 30, taking 4 gives (30 × 4 + 5) / 10 = 12, leaving 6
        /// units with 18 inc.
        /// </summary>
        public int TakeStock(int itemId, int max, out int inc)
        {
            inc = 0;
            // 物理仓库格
            int got = TakeFromStorage(itemId, max, out inc);
            if (got >= max) return got;
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null) return got;
            for (int i = 0; i < slotIds.Length && got < max; i++)
            {
                if (!TryGetSlotRef(fs, i, out var slot)) continue;
                if (slot.recipeExecuteData == null || slot.served == null) continue;
                int[] req = slot.recipeExecuteData.requires;
                if (req == null) continue;
                for (int k = 0; k < req.Length && k < slot.served.Length && got < max; k++)
                {
                    if (req[k] == itemId && slot.served[k] > 0)
                    {
                        int take = Mathf.Min(slot.served[k], max - got);
                        int fullCount = slot.served[k];
                        int incPart = 0;
                        if (slot.incServed != null && k < slot.incServed.Length && fullCount > 0)
                        {
                            incPart = (slot.incServed[k] * take + (fullCount >> 1)) / fullCount;
                            // Keeps rounding from taking more inc than the buffer holds.
                            if (incPart > slot.incServed[k]) incPart = slot.incServed[k];
                            slot.incServed[k] -= incPart;
                        }
                        slot.served[k] -= take;
                        got += take;
                        inc += incPart;
                        WriteSlot(fs, i, ref slot);
                    }
                }
            }
            return got;
        }

        /// <summary>把物品放回仓库，返回实际写入数。</summary>
        public int GiveBack(int itemId, int count)
        {
            return GiveBack(itemId, count, 0);
        }

        /// <summary>
        /// Negative inc is passed as 0; the return value is what fitted under the current filters,
        /// and the caller keeps the rest.
        /// </summary>
        public int GiveBack(int itemId, int count, int inc)
        {
            if (itemId <= 0 || count <= 0) return 0;
            return AddToStorage(itemId, count, inc < 0 ? 0 : inc);
        }

        // --- 共用 ---------------------------------------------------------------

        public void Init(PlanetFactory planet)
        {
            // Order matters: hubPcId is read before ReuseExistingSlots claims entries by that
            // pcId, storage exists before the rebuild moves stock, every slot exists before
            // recipes are snapshotted, and outside recipe changes are detected before the layout
            // is rebuilt. A missing factory system stops setup right after the factory is stored.
            factory = planet;
            if (factory == null || factory.factorySystem == null) return;
            // 记下枢纽实体的 powerConId
            if (entityId > 0 && factory.entityPool != null && entityId < factory.entityPool.Length)
            {
                hubPcId = factory.entityPool[entityId].powerConId;
            }
            EnsureStorage();
            // 工厂里已有本实体分配过的装配组件时直接复用
            ReuseExistingSlots();
            for (int i = 0; i < slotIds.Length; i++) EnsureSlot(i);
            DetachEntityAssembler();
            ApplyHubEnergyDeclaration();
            DetectExternalRecipeChanges();
            // 按当前槽位配方重建分配表
            string allocReason;
            // Failures are only logged; the hub keeps running with allocOk false and an empty
            // recorded layout.
            if (!TryRebuildAllocation(out allocReason) && !string.IsNullOrEmpty(allocReason))
            {
                Plugin.Log.LogWarning($"[alloc] 实体 {entityId} 初始化时重建分配失败：{allocReason}");
            }
            LogInitDiag("init");
        }

        /// <summary>如果该实体在工厂里已经有之前分配过的装配机组件，直接认领，避免重复分配。</summary>
        private void ReuseExistingSlots()
        {
            // Scans live pool entries from 1 up to assemblerCursor that are not yet registered,
            // claiming those tied to this entity or, in storage mode, detached entries carrying
            // this hub's pcId. Each claim fills the first empty slot index and records its recipe
            // in lastSeenRecipe. The scan stops once all eight slots are filled.
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (fs == null || fs.assemblerPool == null) return;
            for (int i = 1; i < Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length); i++)
            {
                // 跳过已经在 slotIds 中的组件
                if (fs.assemblerPool[i].id == i && !IsSlotRegistered(i))
                    {
                        bool claim = (fs.assemblerPool[i].entityId == entityId);
                        // In storage mode slot entries carry entityId 0, so the shared pcId is the
                        // only link back to this hub.
                        if (!claim && HubConst.StorageMode)
                        {
                            // 独立装配组件没有 entity，靠 pcId 认领
                            claim = fs.assemblerPool[i].entityId == 0 &&
                                    fs.assemblerPool[i].pcId == hubPcId;
                        }
                        if (claim)
                        {
                            int idx = Array.IndexOf(slotIds, 0);
                            if (idx < 0) break; // 槽位已满
                            if (fs.assemblerPool[i].entityId > 0 && fs.assemblerPool[i].entityId < factory.entityPool.Length)
                            {
                                factory.entityPool[fs.assemblerPool[i].entityId].assemblerId = 0; // 纠正旧引用
                            }
                            slotIds[idx] = i;
                            lastSeenRecipe[idx] = fs.assemblerPool[i].recipeId;
                            // Claimed entries are stamped with the hub pcId and, in storage mode,
                            // detached: the state EnsureSlot creates and accepts in each mode.
                            if (HubConst.StorageMode) fs.assemblerPool[i].entityId = 0;
                            fs.assemblerPool[i].pcId = hubPcId;
                        }
                    }
            }
        }

        /// <summary>
        /// Linear check over the eight slot pool ids; the caller's scan starts at 1, so an empty
        /// slot's 0 never matches.
        /// </summary>
        private bool IsSlotRegistered(int poolId)
        {
            for (int i = 0; i < slotIds.Length; i++)
                if (slotIds[i] == poolId) return true;
            return false;
        }

        /// <summary>
        /// Refunds run first while slot pool entries still exist; a refund exception is logged and
        /// removal continues, so pool entries are still released and the entity's assemblerId
        /// cleared.
        /// </summary>
        public void OnRemoved(PlanetFactory planet)
        {
            FactorySystem fs = (planet != null) ? planet.factorySystem : null;
            // 拆除时把物品退还玩家
            try { RefundAllToPlayer(fs); }
            catch (Exception e) { Plugin.Log.LogWarning($"[P1] 拆除枢纽退还物品失败（可能部分丢失）：{e}"); }
            // 回收槽位装配组件
            if (fs != null)
            {
                for (int i = 0; i < slotIds.Length; i++)
                {
                    if (slotIds[i] > 0)
                    {
                        fs.RemoveAssemblerComponent(slotIds[i]);
                        slotIds[i] = 0;
                    }
                }
            }
            // Wrapped in its own try so a failure here cannot stop the factory reference from
            // being dropped.
            try { if (factory != null && factory.entityPool != null && entityId > 0 && entityId < factory.entityPool.Length) factory.entityPool[entityId].assemblerId = 0; } catch { }
            factory = null;
        }

        /// <summary>
        /// Drops references and slot ids without touching the pool or storage; slotFeedLevels and
        /// the allocation snapshot are not cleared.
        /// </summary>
        public void Free()
        {
            factory = null;
            hubPcId = 0;
            storage = null;
            if (slotIds != null) Array.Clear(slotIds, 0, slotIds.Length);
            if (lastSeenRecipe != null) Array.Clear(lastSeenRecipe, 0, lastSeenRecipe.Length);
        }

        // ----------------------------------------------------------------------
        // 退还 / 一键操作
        // ----------------------------------------------------------------------

        /// 当前仓库是否还有至少一个空格。
        public bool HasFreeGrid()
        {
            // A grid counts as free when its count is 0 even if it carries a filter, so this says
            // nothing about room for a particular item.
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null) return false;
            int size = Mathf.Min(st.size, st.grids.Length);
            for (int i = 0; i < size; i++)
            {
                if (st.grids[i].count <= 0) return true;
            }
            return false;
        }

        /// 拆除时先把槽位缓冲退回仓库，再把仓库里的物品全部退还玩家背包（保留增产点数）。
        private void RefundAllToPlayer(FactorySystem fs)
        {
            // Slots go first so their buffers land in storage, then every stocked grid is emptied
            // into the player's package with its inc. Filtered grids keep their filter item and
            // stack size; unfiltered grids are reset fully. Without a main player nothing is
            // refunded.
            Player p = GameMain.mainPlayer;
            if (p == null) return;
            int objId = entityId;

            if (fs != null)
            {
                for (int i = 0; i < slotIds.Length; i++)
                {
                    int poolId = slotIds[i];
                    // Entries out of range or no longer live are skipped.
                    if (poolId <= 0 || poolId >= fs.assemblerPool.Length || fs.assemblerPool[poolId].id != poolId) continue;
                    RefundSlotToStorageOrPlayer(fs, p, poolId);
                }
            }
            StorageComponent st = EnsureStorage();
            if (st == null) return;
            lock (StorageMutex(st))
            {
                int cap = Mathf.Min(st.size, st.grids.Length);
                for (int g = 0; g < cap; g++)
                {
                    if (st.grids[g].count > 0 && st.grids[g].itemId > 0)
                    {
                        int it = st.grids[g].itemId;
                        int total = st.grids[g].count;
                        int inc = st.grids[g].inc;
                        st.grids[g].count = 0;
                        st.grids[g].inc = 0;
                        // Resetting itemId to the filter keeps a filtered grid bound to its item;
                        // for unfiltered grids this writes 0.
                        st.grids[g].itemId = st.grids[g].filter;
                        if (st.grids[g].filter == 0) st.grids[g].stackSize = 0;
                        GiveToPlayer(p, it, total, inc, objId);
                    }
                }
                st.lastFullItem = -1;
                st.NotifyStorageChange();
            }
        }

        /// <summary>把一个槽位的 served、进行中的消耗和 produced 退回仓库，仓库放不下的退玩家；
        /// 然后清空槽位缓冲并重置进度。</summary>
        private void RefundSlotToStorageOrPlayer(FactorySystem fs, Player mainPlayer, int poolId)
        {
            // Empties a slot in three parts: served units with their incServed, the inputs of a
            // cycle in progress when time is above 0, valued at the slot input level, and produced
            // units at that level. Each part goes to storage first and the remainder to the player
            // with a proportional share of the inc. Buffers and progress are then cleared on a
            // fresh copy from the pool.
            if (fs == null || poolId <= 0 || poolId >= fs.assemblerPool.Length) return;
            AssemblerComponent slot = fs.assemblerPool[poolId];
            if (slot.id != poolId) return;
            int slotIndex = SlotIndexOfPool(poolId);
            // Taken before anything is cleared, since the level is derived from feed records or
            // from served and incServed.
            int incLevel = slotIndex >= 0 ? SlotInputLevel(slotIndex, ref slot) : 0;

            RecipeExecuteData red = slot.recipeExecuteData;
            if (red != null)
            {
                int[] req = red.requires;
                int[] reqC = red.requireCounts;
                // 1) served 缓冲（保留 incServed）
                if (req != null && slot.served != null)
                {
                    for (int i = 0; i < req.Length && i < slot.served.Length; i++)
                    {
                        int s = slot.served[i];
                        if (req[i] > 0 && s > 0)
                        {
                            int inc = slot.incServed != null && i < slot.incServed.Length ? slot.incServed[i] : 0;
                            int stored = AddToStorage(req[i], s, inc);
                            if (stored < s)
                            {
                                int back = s - stored;
                                // Example: 20 served with 60 inc and 15 stored leave 5 for the
                                // player with 60 × 5 / 20 = 15 inc.
                                GiveToPlayer(mainPlayer, req[i], back, inc * back / s, entityId);
                            }
                        }
                    }
                }
                // 2) 进行中的消耗（time>0 时已从 served 扣掉但尚未产出）
                if (slot.time > 0 && req != null && reqC != null)
                {
                    for (int i = 0; i < req.Length && i < reqC.Length; i++)
                    {
                        int c = reqC[i];
                        if (req[i] > 0 && c > 0)
                        {
                            // Each requireCounts unit is charged the slot level; with level 3 and
                            // a count of 2 the storage receives 2 units carrying 6 inc.
                            int inc = incLevel * c;
                            int stored = AddToStorage(req[i], c, inc);
                            if (stored < c)
                            {
                                int back = c - stored;
                                GiveToPlayer(mainPlayer, req[i], back, inc * back / c, entityId);
                            }
                        }
                    }
                }
                // 3) produced 缓冲
                int[] products = red.products;
                if (products != null && slot.produced != null)
                {
                    for (int i = 0; i < products.Length && i < slot.produced.Length; i++)
                    {
                        int p = slot.produced[i];
                        if (products[i] > 0 && p > 0)
                        {
                            int inc = incLevel * p;
                            int stored = AddToStorage(products[i], p, inc);
                            if (stored < p)
                            {
                                int back = p - stored;
                                GiveToPlayer(mainPlayer, products[i], back, inc * back / p, entityId);
                            }
                        }
                    }
                }
            }

            // Re-read from the pool rather than reusing the earlier copy; the arrays are shared
            // references, so clearing them also empties the buffers the earlier copy points at.
            AssemblerComponent cleared = fs.assemblerPool[poolId];
            if (cleared.served != null) System.Array.Clear(cleared.served, 0, cleared.served.Length);
            if (cleared.incServed != null) System.Array.Clear(cleared.incServed, 0, cleared.incServed.Length);
            if (cleared.produced != null) System.Array.Clear(cleared.produced, 0, cleared.produced.Length);
            cleared.time = 0;
            cleared.replicating = false;
            fs.assemblerPool[poolId] = cleared;
        }

        /// <summary>
        /// Returns -1 when the pool id belongs to none of the eight slots; callers then use level
        /// 0.
        /// </summary>
        private int SlotIndexOfPool(int poolId)
        {
            for (int i = 0; i < slotIds.Length; i++)
            {
                if (slotIds[i] == poolId) return i;
            }
            return -1;
        }

        /// <summary>按池索引把一个槽位的缓冲物品退回仓库（仓库放不下的退玩家）。</summary>
        public bool RefundSlotBufferByPool(int poolId)
        {
            // Checks only that the pool entry is live, not that it belongs to this hub; exceptions
            // are logged and reported as false.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null || poolId <= 0 || poolId >= fs.assemblerPool.Length || fs.assemblerPool[poolId].id != poolId) return false;
            try
            {
                RefundSlotToStorageOrPlayer(fs, GameMain.mainPlayer, poolId);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[P1] 槽位 {poolId} 缓存物品退还失败：{e.Message}");
                return false;
            }
        }

        // --- 诊断 --------------------------------------------------------

        private void LogInitDiag(string tag)
        {
            // Writes one debug line with the entity's assemblerId, the assembler cursor, slot ids
            // and recipes, pool entries still tied to this entity, and whether the assemblerId
            // entry coincides with a slot; it only reads the pools, and any exception is logged.
            try
            {
                FactorySystem fs = (factory != null) ? factory.factorySystem : null;
                if (fs == null) { Plugin.Log.LogDebug($"[F1] {tag}：factorySystem=null"); return; }
                int assemblerId = factory.entityPool[entityId].assemblerId;
                var sb = new StringBuilder(320);
                sb.Append("[F1] ").Append(tag).Append("：entityPool.assemblerId=").Append(assemblerId)
                  .Append("，assemblerCursor=").Append(fs.assemblerCursor).Append("，slotIds=[");
                for (int i = 0; i < HubConst.SlotCount; i++) { if (i > 0) sb.Append(','); sb.Append(slotIds[i]); }
                sb.Append("]，slotRecipes=[");
                for (int i = 0; i < HubConst.SlotCount; i++) { if (i > 0) sb.Append(','); sb.Append(GetSlotRecipe(i)); }
                sb.Append(']');
                // 同实体组件：id:recipeId:servedLen
                sb.Append("，同实体组件=[");
                bool firstSame = true;
                int scanLimit = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                for (int p = 1; p < scanLimit; p++)
                    if (fs.assemblerPool[p].id == p && fs.assemblerPool[p].entityId == entityId)
                    { if (!firstSame) sb.Append(','); firstSame = false;
                      sb.Append(p).Append(':').Append(fs.assemblerPool[p].recipeId).Append(':')
                        .Append(fs.assemblerPool[p].served == null ? -1 : fs.assemblerPool[p].served.Length); }
                sb.Append(']');
                // 候选扫描：同实体、未设配方且 served==null 的组件（只读）
                int candidate = -1;
                for (int p = 1; p < scanLimit; p++)
                    if (fs.assemblerPool[p].id == p && fs.assemblerPool[p].entityId == entityId
                        && p != assemblerId && fs.assemblerPool[p].recipeId == 0 && fs.assemblerPool[p].served == null)
                    { candidate = p; break; }
                if (assemblerId > 0 && assemblerId < fs.assemblerPool.Length && fs.assemblerPool[assemblerId].id == assemblerId)
                {
                    AssemblerComponent ta = fs.assemblerPool[assemblerId];
                    sb.Append("，接口有效性：id=").Append(assemblerId)
                      .Append(" recipeId=").Append(ta.recipeId)
                      .Append(" entityId=").Append(ta.entityId)
                      .Append(" servedLen=").Append(ta.served == null ? -1 : ta.served.Length)
                      .Append(" needsLen=").Append(ta.needs == null ? -1 : ta.needs.Length)
                      .Append(" assemblerId字段=").Append(factory.entityPool[entityId].assemblerId)
                      .Append(" entityNeeds同引用=");
                    bool sameNeeds = false;
                    try
                    {
                        int[][] needs = factory.entityNeeds;
                        sameNeeds = needs != null && entityId > 0 && entityId < needs.Length && needs[entityId] == ta.needs;
                    }
                    catch { }
                    sb.Append(sameNeeds);
                }
                sb.Append("，原生装配候选(recipeId=0且served=null)=").Append(candidate);
                bool aliased = false;
                for (int s = 0; s < HubConst.SlotCount; s++) if (slotIds[s] == assemblerId) aliased = true;
                sb.Append("，接口位与槽位冲突=").Append(aliased);
                if (aliased) Plugin.Log.LogDebug(sb.ToString()); else Plugin.Log.LogDebug(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogDebug($"[F1] 诊断日志失败：{e.Message}"); }
        }

        /// <summary>槽位当前配方；槽位无效时返回 0。</summary>
        public int GetSlotRecipe(int index)
        {
            // Returns 0 when the factory, slot id or pool entry is missing, which planning and the
            // sign treat as an empty slot.
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (!TryGetSlotRef(fs, index, out var slot)) return 0;
            return slot.recipeId;
        }

        /// <summary>返回槽位池索引；-1 表示槽位下标无效。</summary>
        public int GetSlotPoolId(int index)
        {
            // Returns the stored index as is, so 0 means the slot has no component yet.
            if (slotIds == null || index < 0 || index >= slotIds.Length) return -1;
            return slotIds[index];
        }

        /// <summary>实体是否仍有效且仍是分子汇枢纽。</summary>
        public bool IsAlive()
        {
            // Requires a live entity whose proto's item id matches the hub item, so a reused
            // entity id belonging to another building fails.
            if (factory == null || factory.entityPool == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            if (factory.entityPool[entityId].id != entityId) return false;
            try
            {
                var proto = LDB.items.Select(factory.entityPool[entityId].protoId);
                return proto != null && proto.ID == HubConst.RuntimeItemId;
            }
            catch { return false; }
        }

        /// <summary>取槽位组件副本。</summary>
        public bool TryGetSlot(int index, out AssemblerComponent slot)
        {
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            return TryGetSlotRef(fs, index, out slot);
        }

        // 取槽位组件副本；修改后需用 WriteSlot 写回
        private bool TryGetSlotRef(FactorySystem fs, int index, out AssemblerComponent slot)
        {
            // Returns a struct copy of the pool entry; array fields such as served still point at
            // the pool's arrays, but scalar changes such as time or speed reach the pool only
            // through WriteSlot.
            slot = default(AssemblerComponent);
            if (fs == null || slotIds == null || index < 0 || index >= slotIds.Length) return false;
            int poolId = slotIds[index];
            if (poolId <= 0 || fs.assemblerPool == null || poolId >= fs.assemblerPool.Length) return false;
            if (fs.assemblerPool[poolId].id != poolId) return false;
            slot = fs.assemblerPool[poolId];
            return true;
        }

        // 单物品上限：requireCounts[k] × HotTune.HoldMul，下限 HotTune.HoldFloor。
        private static int ServedHoldSizeAt(int[] requireCounts, int k)
        {
            // A missing or non-positive requireCounts entry counts as 1. With a multiplier of 3
            // and a floor of 4, a count of 2 caps served at 6 and a count of 1 at 4.
            int req = (k < requireCounts.Length) ? requireCounts[k] : 1;
            if (req < 1) req = 1;
            int target = req * HotTune.HoldMul;
            return Mathf.Max(target, HotTune.HoldFloor);
        }

        /// <summary>
        /// Writes only when the slot's pool id is in range; it does not recheck the entry's id.
        /// </summary>
        private void WriteSlot(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            int poolId = slotIds[index];
            if (poolId > 0 && fs.assemblerPool != null && poolId < fs.assemblerPool.Length)
                fs.assemblerPool[poolId] = slot;
        }

        /// <summary>写入枢纽耗电组件的工作/待机功率。</summary>
        public void ApplyHubEnergyDeclaration()
        {
            // Reads hubPcId from the entity when it is not known yet, then writes the fixed work
            // and idle energy values, only when that consumer entry is live.
            if (factory == null) return;
            if (hubPcId <= 0) hubPcId = factory.entityPool[entityId].powerConId;
            if (hubPcId > 0)
            {
                PowerConsumerComponent[] pcs = factory.powerSystem.consumerPool;
                if (pcs != null && hubPcId < pcs.Length && pcs[hubPcId].id == hubPcId)
                {
                    pcs[hubPcId].workEnergyPerTick = HubConst.WorkEnergyPerTick;
                    pcs[hubPcId].idleEnergyPerTick = HubConst.IdleEnergyPerTick;
                }
            }
        }

        // --- 数组小工具 ----------------------------------------------------------

        private static bool Contains(int[] arr, int length, int value)
        {
            // Only the first length entries are searched, so stale values past the cached count
            // are ignored.
            for (int i = 0; i < length; i++) if (arr[i] == value) return true;
            return false;
        }

        private static int IndexOf(int[] arr, int length, int value)
        {
            for (int i = 0; i < length; i++) if (arr[i] == value) return i;
            return -1;
        }

        /// <summary>
        /// 视觉归一化：按槽位工作状态驱动动画、维持耗电声明、写聚合广告牌。
        /// 同一帧内多次调用只有首次生效。
        /// </summary>
        public void NormalizeVisuals()
        {
            // Once per frame: checks whether any slot is replicating, reads the power network's
            // satisfaction ratio, optionally keeps the consumer's energy values and demand in
            // step, advances the hub's animation clock and writes the aggregated sign. Exceptions
            // are logged at most three times per hub.
            try
            {
                if (factory == null || entityId <= 0) return;
                FactorySystem fs = factory.factorySystem;
                if (fs == null) return;
                 AnimData[] anim = factory.entityAnimPool;
                if (anim == null || entityId >= anim.Length) return;

                int curFrame = UnityEngine.Time.frameCount;
                // frameCount stops several callers in one frame from advancing the clock more than
                // once.
                if (curFrame == hubNormFrame) return;       // 本帧已归一过
                hubNormFrame = curFrame;

                bool anySlotWorking = false;
                int firstRecipe = 0;
                int occupiedSlots = 0;
                for (int s = 0; s < HubConst.SlotCount; s++)
                {
                    int poolId = slotIds[s];
                    if (poolId > 0 && poolId < fs.assemblerPool.Length)
                    {
                        AssemblerComponent slot = fs.assemblerPool[poolId];
                        // Only entries tied to this entity count here (detached ones in storage mode).
                        if (slot.id == poolId && (slot.entityId == entityId || (HubConst.StorageMode && slot.entityId == 0)))
                        {
                            if (slot.replicating) anySlotWorking = true;
                            if (slot.recipeId > 0)
                            {
                                if (firstRecipe == 0) firstRecipe = slot.recipeId;
                                occupiedSlots++;
                            }
                        }
                    }
                }

                float powerFactor = 1f;
                PowerSystem psys = factory.powerSystem;
                // The pcId is read from the entity each frame rather than from hubPcId.
                int pcId0 = (factory.entityPool != null) ? factory.entityPool[entityId].powerConId : 0;
                if (psys != null && psys.consumerPool != null && pcId0 > 0 && pcId0 < psys.consumerPool.Length
                    && psys.consumerPool[pcId0].id == pcId0)
                {
                    PowerConsumerComponent pc = psys.consumerPool[pcId0];
                    int networkId = pc.networkId;
                    if (psys.networkServes != null && networkId >= 0 && networkId < psys.networkServes.Length)
                        powerFactor = psys.networkServes[networkId];
                    if (HotTune.PowerFix)
                    {
                        if (pc.workEnergyPerTick <= 0L) pc.workEnergyPerTick = HubConst.WorkEnergyPerTick;
                        if (pc.idleEnergyPerTick <= 0L) pc.idleEnergyPerTick = HubConst.IdleEnergyPerTick;
                        // Demand is switched by whether any slot is working, and the local copy is
                        // then written back to the pool.
                        pc.SetRequiredEnergy(anySlotWorking, 1000);
                        psys.consumerPool[pcId0] = pc;
                    }
                }

                // 1) 动画按槽位工作状态推进
                if (HotTune.AnimFix)
                {
                    AnimData a = anim[entityId];
                    if (!hubAnimInit) { hubAnimInit = true; hubAnimTime = a.time; } // 首帧采集动画位相基准

                    // Example: at full power the clock moves 1/60 per tick, so a cycle of 1
                    // prepare plus 2 working takes 180 ticks the first time; on wrap the working
                    // length is subtracted, so later loops replay only the working phase.
                    float per = 0.01666667f * powerFactor;    // 一 tick：1/60 × 电网满足率
                    int targState = anySlotWorking ? 1 : 0;
                    if (targState == 1)
                    {
                        hubAnimTime += per;
                        float cycle = a.prepare_length + a.working_length;
                        // A cycle below 0.001 disables wrapping.
                        if (cycle > 0.001f && hubAnimTime > cycle)
                        {
                            if (a.working_length > 0.001f) hubAnimTime -= a.working_length;
                            else hubAnimTime = a.prepare_length;
                        }
                    }
                    else if (hubAnimTime > 0f)
                    {
                        if (hubAnimTime <= a.prepare_length)
                        {
                            hubAnimTime -= per;
                            if (hubAnimTime < 0f) hubAnimTime = 0f;
                        }
                        else
                        {
                            hubAnimTime += per;
                            if (hubAnimTime > a.prepare_length + a.working_length)
                                hubAnimTime = a.prepare_length;
                        }
                    }
                    // state is 1 while any slot works, else 0; power carries the network ratio.
                    a.state = (uint)targState;
                    a.power = powerFactor;
                    a.time = hubAnimTime;
                    anim[entityId] = a;
                }

                // 2) 广告牌：原生 signType 压制为 0，只写聚合广告牌
                SignData[] signPool = factory.entitySignPool;
                if (signPool != null && entityId < signPool.Length)
                {
                    // Applies RefreshHubSign's rule without its debounce field, counting only
                    // slots whose entry is tied to this entity.
                    if (signPool[entityId].signType != 0) signPool[entityId].signType = 0;
                    uint iType = (uint)(firstRecipe > 0 ? 2 : 0);
                    if (signPool[entityId].iconType != iType || (int)signPool[entityId].iconId0 != firstRecipe || signPool[entityId].count0 != occupiedSlots)
                    { signPool[entityId].iconType = iType; signPool[entityId].iconId0 = (uint)firstRecipe; signPool[entityId].count0 = occupiedSlots; }
                }
            }
            catch (Exception e)
            {
                if (hubNormErrorCount < 3) { hubNormErrorCount++; Plugin.Log.LogWarning($"[visual] 归一失败：{e.Message}"); }
            }
        }

        /// <summary>
        /// 8 个槽位配方快照。
        /// </summary>
        public int[] ExportRecipes()
        {
            // Same per-slot read as SnapshotRecipes; invalid slots export 0.
            int[] recipes = new int[HubConst.SlotCount];
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                recipes[i] = GetSlotRecipe(i);
            }
            return recipes;
        }

        /// <summary>
        /// 导出 8 个配方槽当前的 assemblerPool 下标（写档用，读档按下标重连）。
        /// </summary>
        public int[] ExportSlotPoolIds()
        {
            // Slots without a component export 0, so loading can tell them apart.
            int[] ids = new int[HubConst.SlotCount];
            for (int i = 0; i < HubConst.SlotCount; i++) ids[i] = GetSlotPoolId(i);
            return ids;
        }

        /// <summary>
        /// 按存档里记录的池下标认领槽位组件（读档用）：池里仍是对应 id 且未挂在其他实体上才认领。
        /// </summary>
        public void AdoptSlotPoolIds(int[] ids)
        {
            // Slot i receives ids[i] directly, keeping slot positions from the save; only live
            // entries without an entity are adopted, matching how EnsureSlot leaves storage-mode
            // slots.
            if (ids == null || factory == null || factory.factorySystem == null) return;
            FactorySystem fs = factory.factorySystem;
            if (fs.assemblerPool == null) return;
            int adopted = 0;
            for (int i = 0; i < HubConst.SlotCount && i < ids.Length; i++)
            {
                int poolId = ids[i];
                if (poolId <= 0 || poolId >= fs.assemblerPool.Length) continue;
                if (fs.assemblerPool[poolId].id != poolId) continue;
                if (fs.assemblerPool[poolId].entityId > 0) continue; // 已挂在别的实体上
                slotIds[i] = poolId;
                adopted++;
            }
            if (adopted > 0) Plugin.Log.LogDebug($"[save] 实体 {entityId}：按存档槽位下标重连 {adopted} 个配方槽");
        }

        /// <summary>读档恢复 8 个槽位配方（不退还缓冲），然后重建分配。</summary>
        public void ImportRecipes(int[] recipes)
        {
            // Slots are set one by one with refund off because their buffers come from the save;
            // each accepted change already rebuilds the layout, and one more rebuild follows.
            // Entries of 0 are skipped, so they do not clear a slot.
            if (recipes == null) return;
            for (int i = 0; i < HubConst.SlotCount && i < recipes.Length; i++)
            {
                if (recipes[i] > 0) SetSlotRecipe(i, recipes[i], false);
            }
            string reason;
            if (!TryRebuildAllocation(out reason) && !string.IsNullOrEmpty(reason))
                Plugin.Log.LogWarning($"[alloc] 实体 {entityId} 读档恢复配方后重建分配失败：{reason}");
        }

        /// <summary>粘贴槽位配方：跳过未解锁的配方，先退还槽位缓存物品再设配方。</summary>
        public int ApplyRecipesExact(int[] recipes)
        {
            // Locked recipes are skipped and leave their slot as it is; every other slot, id 0
            // included, is set after the game's own take-back has emptied a slot that had a
            // recipe. The return value counts slots set, whether or not TrySetSlotRecipe accepted
            // the change.
            if (factory == null || recipes == null) return 0;
            FactorySystem fs = factory.factorySystem;
            if (fs == null) return 0;
            GameHistoryData history = GameMain.history;
            Player mainPlayer = GameMain.mainPlayer;
            int applied = 0;
            int skippedLocked = 0;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                int rid = (i < recipes.Length) ? recipes[i] : 0;
                if (rid < 0) rid = 0;
                if (rid > 0 && history != null && !history.RecipeUnlocked(rid))
                {
                    skippedLocked++;
                    continue;
                }
                int pid = GetSlotPoolId(i);
                if (pid > 0 && pid < fs.assemblerPool.Length && fs.assemblerPool[pid].recipeId > 0 && mainPlayer != null)
                {
                    try { fs.TakeBackItems_Assembler(mainPlayer, pid); }
                    catch (Exception e) { Plugin.Log.LogWarning($"粘贴前退还槽位 {i} 的缓存物品失败：{e.Message}"); }
                }
                SetSlotRecipe(i, rid);
                applied++;
            }
            if (skippedLocked > 0) Plugin.Log.LogDebug($"[copypaste] 有 {skippedLocked} 条配方尚未解锁，已跳过对应槽位");
            string allocReason;
            if (!TryRebuildAllocation(out allocReason) && !string.IsNullOrEmpty(allocReason))
                Plugin.Log.LogWarning($"[alloc] 实体 {entityId} 粘贴恢复配方后重建分配失败：{allocReason}");
            return applied;
        }

        /// <summary>
        /// 每个驱动 tick 执行一次：
        ///   1) 从仓库给每个槽位补投喂缓冲（上限见 ServedHoldSizeAt）；
        ///   2) 把槽位 produced 产物搬回仓库的对应筛选格（满则留在 produced）。
        /// 返回本 tick 入库的产物数。
        /// </summary>
        public int StorageTick()
            {
            // Holds the storage lock across all slots so feeding and product moves see a stable
            // storage; slots without a recipe or execute data are skipped.
            StorageComponent st = EnsureStorage();
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (st == null || fs == null) return 0;
            int stored = 0;
            lock (StorageMutex(st))
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    if (!TryGetSlotRef(fs, s, out var slot)) continue;
                    if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                    FeedSlotFromStorage(st, s, ref slot);
                    stored += PushSlotProductsToStorage(st, s, ref slot);
                }
                // Reset after each pass, as every other storage write in this class does.
                st.lastFullItem = -1;
            }
            if (feederTickLogs < 3)
            {
                feederTickLogs++;
                Plugin.Log.LogDebug($"[P1] 仓库驱动 tick：实体 {entityId}，size={st.size}，本 tick 入库 {stored}");
            }
            return stored;
            }

        /// <summary>
            /// 从仓库补投喂到槽位 served：每个输入补到 ServedHoldSizeAt 的上限，
            /// incServed 随物品带入，并记录该输入的增产等级。
            /// </summary>
            private void FeedSlotFromStorage(StorageComponent st, int index, ref AssemblerComponent slot)
            {
            // Each requires entry is topped up to ServedHoldSizeAt with whatever the storage can
            // give. The fed batch's inc level is rounded from its inc total, clamped to
            // 0..MaxIncLevel and overwrites that input's feed level. Example: 7 units carrying 20
            // inc give (20 + 3) / 7 = 3.
            int[] req = slot.recipeExecuteData.requires;
            int[] reqC = slot.recipeExecuteData.requireCounts;
            if (req == null || slot.served == null) return;
            bool changed = false;
            for (int k = 0; k < req.Length && k < slot.served.Length; k++)
            {
                int itemId = req[k];
                if (itemId <= 0) continue;
                int target = ServedHoldSizeAt(reqC, k);
                int need = target - slot.served[k];
                if (need <= 0) continue;
                int incGot;
                // TakeItem returns the units actually taken, which can be fewer than need; a
                // partial feed still counts.
                int got = st.TakeItem(itemId, need, out incGot);
                if (got > 0)
                {
                    slot.served[k] += got;
                    if (slot.incServed != null && k < slot.incServed.Length) slot.incServed[k] += incGot;
                    int incLevel = (incGot + (got >> 1)) / got; // 四舍五入
                    int maxIdx = MaxIncLevel();
                    if (incLevel > maxIdx) incLevel = maxIdx;
                    if (incLevel < 0) incLevel = 0;
                    // The per-slot level row is created on first feed with every entry -1
                    // (unknown).
                    if (slotFeedLevels[index] == null)
                    {
                        int[] lv = new int[MaxInputsPerSlot];
                        for (int i = 0; i < MaxInputsPerSlot; i++) lv[i] = -1;
                        slotFeedLevels[index] = lv;
                    }
                    if (k < slotFeedLevels[index].Length)
                        slotFeedLevels[index][k] = incLevel;
                    changed = true;
                }
            }
            // Written back once per slot, and only when at least one input was fed.
            if (changed) WriteSlot(factory.factorySystem, index, ref slot);
        }

        // 把产物写到仓库中第一个未满的「filter == itemId」格子，不改变格子 filter；
        // 没有可用格时返回 0。
        private int AddProductToFilteredGrid(StorageComponent st, int itemId, int count, int incLevel)
        {
            // Fills one grid per call: the first filtered grid for the item with room takes as
            // much as fits, its inc grows by level × units, and the rest stays with the caller.
            // Example: 150 produced into a grid of stack 100 holding 40 moves 60; the remainder
            // waits for the next call.
            if (st == null || st.grids == null || itemId <= 0 || count <= 0) return 0;
            lock (StorageMutex(st))
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                for (int g = 0; g < size; g++)
                {
                    if (st.grids[g].filter != itemId) continue;
                    // A stackSize of 0 counts as 1, so such a grid takes at most one unit.
                    int cap = st.grids[g].stackSize > 0 ? st.grids[g].stackSize : 1;
                    if (st.grids[g].count >= cap) continue;
                    int hold = Mathf.Min(count, cap - st.grids[g].count);
                    st.grids[g].itemId = itemId;
                    st.grids[g].count += hold;
                    if (incLevel > 0) st.grids[g].inc += hold * incLevel;
                    st.lastFullItem = -1;
                    st.NotifyStorageChange();
                    return hold;
                }
            }
            return 0; // 无可用筛选格
        }

        /// <summary>
        /// Falls back to 10 when the table is missing or empty or reading it throws.
        /// </summary>
        private static int MaxIncLevel()    // Cargo.incTable 的最大索引
        {
            try { if (Cargo.incTable != null && Cargo.incTable.Length > 0) return Cargo.incTable.Length - 1; }
            catch { }
            return 10;
        }

        /// <summary>
        /// 槽位当前等效输入增产等级：各输入格等级的最小值（投喂记录优先，否则按 incServed/served 推算）。
        /// 所有输入等级都未知时返回 0。
        /// </summary>
        private int SlotInputLevel(int slotIndex, ref AssemblerComponent slot)
        {
            // The lowest known input level wins, each clamped to MaxIncLevel. Example: feed
            // records [2, -1] with the second input derived as 4 from served and incServed give 2;
            // an input with no record and an empty buffer is ignored.
            RecipeExecuteData red = slot.recipeExecuteData;
            int[] req = (red != null) ? red.requires : null;
            if (req == null) return 0;
            int[] feed = slotFeedLevels[slotIndex];
            int maxIdx = MaxIncLevel();
            int level = maxIdx;
            bool any = false;
            for (int k = 0; k < req.Length; k++)
            {
                if (req[k] <= 0) continue;
                int l = (feed != null && k < feed.Length) ? feed[k] : -1;
                if (l < 0) l = DerivedServedLevel(ref slot, k);
                if (l < 0) continue; // unknown → ignore
                if (l > MaxIncLevel()) l = MaxIncLevel();
                if (l < level) level = l;
                any = true;
            }
            return any ? level : 0;
        }

        /// <summary>
        /// Returns -1 for an empty buffer, 0 when units carry no inc, otherwise the rounded
        /// average. Example: 25 inc over 10 units gives (25 + 5) / 10 = 3.
        /// </summary>
        private static int DerivedServedLevel(ref AssemblerComponent slot, int i)
        {
            if (slot.served == null || i < 0 || i >= slot.served.Length) return -1;
            int served = slot.served[i];
            if (served <= 0) return -1;
            int inc = (slot.incServed != null && i < slot.incServed.Length) ? slot.incServed[i] : 0;
            if (inc <= 0) return 0;
            return (inc + (served >> 1)) / served;
        }

        /// <summary>投喂等级快照：8 槽 × 8 需料格展平为 64 格（未知 = -1）。</summary>
        public int[] ExportSlotFeedLevels()
        {
            // Row s occupies flat[s*8] to flat[s*8+7]; missing rows and positions export -1.
            int[] flat = new int[HubConst.SlotCount * MaxInputsPerSlot];
            for (int s = 0; s < HubConst.SlotCount; s++)
            {
                int[] row = slotFeedLevels[s];
                for (int k = 0; k < MaxInputsPerSlot; k++)
                    flat[s * MaxInputsPerSlot + k] = (row != null && k < row.Length) ? row[k] : -1;
            }
            return flat;
        }

        /// <summary>读档恢复：按 64 格展平数组还原投喂等级（clamp 到 0~MaxIncLevel）。</summary>
        public void AdoptSlotFeedLevels(int[] flat)
        {
            // Arrays shorter than 64 are ignored entirely; negative values restore as unknown and
            // values above MaxIncLevel are capped.
            if (flat == null || flat.Length < HubConst.SlotCount * MaxInputsPerSlot) return;
            int maxIdx = MaxIncLevel();
            for (int s = 0; s < HubConst.SlotCount; s++)
            {
                int[] row = slotFeedLevels[s];
                if (row == null) { row = new int[MaxInputsPerSlot]; for (int k = 0; k < MaxInputsPerSlot; k++) row[k] = -1; slotFeedLevels[s] = row; }
                for (int k = 0; k < MaxInputsPerSlot && k < row.Length; k++)
                {
                    int v = flat[s * MaxInputsPerSlot + k];
                    if (v < 0) { row[k] = -1; continue; }
                    row[k] = (v > maxIdx) ? maxIdx : v;
                }
            }
        }

        /// <summary>
        /// 产物增产等级升品判定：优先调用 DSPQualitySystem 的 QualityRules.RollCycleQuality，
        /// 取不到时使用本地同规则 roll。
        /// </summary>
        private static int QsUpgradeQuality(int planetId, int entityId, int inputLevel)
        {
            // Levels of 0 or less pass through. The external roll is used when found and it
            // returns an int; any other result or an exception falls through to the local roll.
            if (inputLevel <= 0) return inputLevel;
            InitQsUpgradeReflection();
            if (qsRollCycleQuality != null)
            {
                try
                {
                    object r = qsRollCycleQuality.Invoke(null, new object[] { planetId, entityId, inputLevel });
                    if (r is int) return (int)r;
                }
                catch { }
            }

            return QsLocalCycleUpgrade(planetId, entityId, inputLevel);
        }

        /// <summary>
        /// Scans loaded non-dynamic assemblies for the rules type. Unsuccessful lookups are retried
        /// on later calls up to five times, then abandoned; success ends the retries at once.
        /// </summary>
        private static void InitQsUpgradeReflection()
        {
            if (qsUpgradeLookupDone) return;
            if (qsUpgradeLookupTries >= 5) { qsUpgradeLookupDone = true; return; }
            qsUpgradeLookupTries++;
            try
            {
                Type t = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int k = 0; k < assemblies.Length && t == null; k++)
                {
                    try
                    {
                        if (assemblies[k] != null && !assemblies[k].IsDynamic)
                            t = assemblies[k].GetType("DSPQualitySystem.QualityRules", false);
                    }
                    catch { }
                }
                if (t != null)
                {
                    qsRollCycleQuality = t.GetMethod("RollCycleQuality",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(int), typeof(int), typeof(int) }, null);
                }

                if (qsRollCycleQuality != null)
                {
                    qsUpgradeLookupDone = true;
                    Plugin.Log.LogDebug("[inc] 已接入 DSPQualitySystem 的升品 roll（RollCycleQuality）");
                }
                else if (qsUpgradeWarned++ < 3)
                {
                    Plugin.Log.LogWarning($"[inc] 未找到 QualityRules.RollCycleQuality（第 {qsUpgradeLookupTries} 次），改用本地同规则升品 roll");
                }
            }
            catch { }
        }

        /// <summary>
        /// 本地升品概率（百分比）：取 QualityMath.SpeedBonusFrom(buildingInc)，取不到时为 0。
        /// </summary>
        private static float QsUpgradeChancePercent(int buildingInc)
        {
            // The percent chance comes from the external bonus function; 0 when it is unavailable,
            // which disables local upgrades.
            if (qsSpeedBonusFrom == null) InitQsQualityReflection();
            if (qsSpeedBonusFrom != null)
            {
                try
                {
                    object r = qsSpeedBonusFrom.Invoke(null, new object[] { buildingInc });
                    if (r is double) return (float)(double)r;
                }
                catch { }
            }
            return 0f;
        }

        /// <summary>
        /// Local roll used when no external roll is found. No building quality, or a level already
        /// at MaxIncLevel, leaves the level unchanged. With the default thresholds 10 and 6: a
        /// building value of 10 or more adds exactly 2 levels, 7 to 9 allows two independent rolls
        /// at pct percent, and 6 or less one roll; the result is capped at MaxIncLevel.
        /// </summary>
        private static int QsLocalCycleUpgrade(int planetId, int entityId, int inputLevel)
        {
            int buildingInc = QsBuildingInc(planetId, entityId);
            if (buildingInc <= 0) return inputLevel; // 无建筑品质即不升

            float pct = QsUpgradeChancePercent(buildingInc);
            int maxIdx = MaxIncLevel();
            int level = inputLevel < 0 ? 0 : inputLevel;
            if (level > maxIdx) level = maxIdx;
            // A level at the cap returns before any roll or config lookup.
            if (level >= maxIdx) return level;

            // Thresholds come from the quality config when it exposes int properties with these
            // names.
            int doubleAt = QsIntConfig("DoubleUpgradeAtClamped", 10);
            int extraAbove = QsIntConfig("ExtraUpgradeAboveClamped", 6);
            int extraTimes = (doubleAt > 0 && buildingInc >= doubleAt) ? 2
                : ((extraAbove > 0 && buildingInc > extraAbove) ? 1 : 0);
            if (extraTimes >= 2)
            {
                level += 2;
            }
            else
            {
                // The second roll runs only while the level is still below the cap, so two hits
                // raise it by 2.
                if (pct > 0f && UnityEngine.Random.Range(0f, 100f) < pct) level++;
                if (extraTimes >= 1 && level < maxIdx && pct > 0f && UnityEngine.Random.Range(0f, 100f) < pct) level++;
            }
            if (level > maxIdx) level = maxIdx;
            if (level < 0) level = 0;
            return level;
        }

        /// <summary>
        /// Searches the assemblies on every call without caching; a missing type, property or
        /// non-int value returns defaultValue.
        /// </summary>
        private static int QsIntConfig(string propName, int defaultValue)
        {
            try
            {
                Type t = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int k = 0; k < assemblies.Length && t == null; k++)
                {
                    try
                    {
                        if (assemblies[k] != null && !assemblies[k].IsDynamic)
                            t = assemblies[k].GetType("DSPQualitySystem.QualityConfig", false);
                    }
                    catch { }
                }
                if (t != null)
                {
                    PropertyInfo p = t.GetProperty(propName,
                        BindingFlags.Public | BindingFlags.Static);
                    if (p != null)
                    {
                        object v = p.GetValue(null, null);
                        if (v is int) return (int)v;
                    }
                }
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Runs its lookup only once, even when nothing is found. Config fields are stored as
        /// holder objects whose Value QsValueOf reads later.
        /// </summary>
        private static void InitQsQualityReflection()
        {
            if (qsSpeedLookupDone) return;
            qsSpeedLookupDone = true;
            try
            {
                Type dataType = null, mathType = null, cfgType = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int k = 0; k < assemblies.Length; k++)
                {
                    try
                    {
                        Assembly a = assemblies[k];
                        if (a == null || a.IsDynamic) continue;
                        if (dataType == null) dataType = a.GetType("DSPQualitySystem.QualityData", false);
                        if (mathType == null) mathType = a.GetType("DSPQualitySystem.QualityMath", false);
                        if (cfgType == null) cfgType = a.GetType("DSPQualitySystem.QualityConfig", false);
                    }
                    catch { }
                }
                if (dataType != null)
                {
                    qsGetBuildingInc = dataType.GetMethod("GetBuildingInc",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(int), typeof(int) }, null);
                }
                if (mathType != null)
                {
                    qsSpeedFactorFor = mathType.GetMethod("SpeedFactorFor",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(int), typeof(bool), typeof(float), typeof(float) }, null);
                    qsSpeedBonusFrom = mathType.GetMethod("SpeedBonusFrom",
                        BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(int) }, null);
                }
                if (cfgType != null)
                {
                    FieldInfo f;
                    f = cfgType.GetField("SpeedBonus", BindingFlags.Public | BindingFlags.Static);
                    if (f != null) qsSpeedBonusSwitch = f.GetValue(null);
                    f = cfgType.GetField("SpeedBonusMode", BindingFlags.Public | BindingFlags.Static);
                    if (f != null) qsSpeedMode = f.GetValue(null);
                    f = cfgType.GetField("SpeedPerPoint", BindingFlags.Public | BindingFlags.Static);
                    if (f != null) qsSpeedPerPoint = f.GetValue(null);
                    f = cfgType.GetField("MaxSpeedBonus", BindingFlags.Public | BindingFlags.Static);
                    if (f != null) qsSpeedMaxBonus = f.GetValue(null);
                }
            }
            catch { }
            if (qsGetBuildingInc != null)
            {
                if (qsSpeedFactorFor != null || qsSpeedBonusFrom != null)
                    Plugin.Log.LogDebug("[inc] 已接入 DSPQualitySystem 的建筑品质加速（ReadBuildingInc + SpeedFactor）");
            }
        }

        // —— QS 的 ConfigEntry<bool>/<float> 需要取 .Value（通用反射）——

        private static object QsValueOf(object holder)
        {
            // Returns null for a null holder or when no Value property is found.
            if (holder == null) return null;
            try
            {
                if (qsValueProp == null || qsValueProp.ReflectedType != holder.GetType()) qsValueProp = holder.GetType().GetProperty("Value");
                if (qsValueProp != null) return qsValueProp.GetValue(holder, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 通过 QualityData.GetBuildingInc 读取建筑品质；取不到时返回 0。
        /// </summary>
        internal static int QsBuildingInc(int planetId, int entityId)
        {
            // Accepts byte or int results; planet and entity ids must be positive, and anything
            // else gives 0.
            InitQsQualityReflection();
            if (qsGetBuildingInc == null || planetId <= 0 || entityId <= 0) return 0;
            try
            {
                object r = qsGetBuildingInc.Invoke(null, new object[] { planetId, entityId });
                if (r is byte) return (byte)r;
                if (r is int) return (int)r;
            }
            catch { }
            return 0;
        }

        /// <summary>返回建筑品质对应的速度倍率（≥1）。
        /// 优先 QualityMath.SpeedFactorFor，其次 1 + SpeedBonusFrom/100；SpeedBonus 关闭时为 1。
        /// </summary>
        private static float QsSpeedFactor(int buildingInc)
        {
            // Prefers the external factor function, passing isSqrt (true unless the mode reads
            // "linear"), the per-point bonus and the cap, with 2 and 50 used when those configs
            // cannot be read. A non-positive result falls back to 1 + percent / 100, so 25 percent
            // gives 1.25; a disabled switch or any failure gives 1.
            if (buildingInc <= 0) return 1f;
            try
            {
                object sw = QsValueOf(qsSpeedBonusSwitch);
                if (sw is bool && !(bool)sw) return 1f; // SpeedBonus 关
                if (qsSpeedFactorFor != null)
                {
                    bool isSqrt = true;
                    object modeVal = QsValueOf(qsSpeedMode);
                    if (modeVal is string)
                        isSqrt = !string.Equals((string)modeVal, "linear", StringComparison.OrdinalIgnoreCase);
                    object pp = QsValueOf(qsSpeedPerPoint);
                    object mb = QsValueOf(qsSpeedMaxBonus);
                    float per = (pp is float) ? (float)pp : 2f;
                    float max = (mb is float) ? (float)mb : 50f;
                    object r = qsSpeedFactorFor.Invoke(null, new object[] { buildingInc, isSqrt, per, max });
                    if (r is float)
                    {
                        float f = (float)r;
                        if (f > 0f) return f;
                    }
                }
                if (qsSpeedBonusFrom != null)
                {
                    object r = qsSpeedBonusFrom.Invoke(null, new object[] { buildingInc }); // 百分比加成 ≥0
                    if (r is double) return (float)(1d + (double)r / 100d);
                }
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// 建筑品质加速：按 QsSpeedFactor 把所有槽位的 speed 设为 10000 × 倍率。
        /// </summary>
            internal void ApplyQualitySpeedBonus()
            {
            // Sets every slot's speed from the hub's building quality; nothing changes when the
            // quality data function is missing. Example: a factor of 1.25 gives (int)(10000 × 1.25
            // + 0.5) = 12500, while factors up to 1.0001 keep 10000.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null || factory.planet == null) return;
            InitQsQualityReflection();
            if (qsGetBuildingInc == null) return;
            int bi = QsBuildingInc(factory.planet.id, entityId);
            float factor = QsSpeedFactor(bi);
            // 槽位标准速度 10000
            const int baseSpeed = HubConst.SlotSpeedInt;
            int targ = (factor > 1.0001f) ? (int)(baseSpeed * factor + 0.5f) : baseSpeed;
            for (int s = 0; s < slotIds.Length; s++)
                {
                    if (!TryGetSlotRef(fs, s, out var slot)) continue;
                if (slot.speed != targ)
                    {
                        slot.speed = targ;
                    WriteSlot(fs, s, ref slot);
                    if (HotTune.Debug && qsSpeedLogs < 20)
                        {
                            qsSpeedLogs++;
                        Plugin.Log.LogDebug($"[inc] 枢纽 {entityId} 品质 {bi} 点 → 槽位 {s} 速度 {baseSpeed} → {targ}（×{factor:0.###}）");
                        }
                    }
                }
            }

        /// <summary>把槽位产出物写入仓库对应筛选格，产物增产等级按输入等级（可能经升品判定）计算。</summary>
        private int PushSlotProductsToStorage(StorageComponent st, int index, ref AssemblerComponent slot)
        {
            // The product level is the slot's input level, possibly raised by one quality roll per
            // call, and all products moved in this call share it. Products stay in produced when
            // no filtered grid has room.
            int[] products = slot.recipeExecuteData.products;
            if (products == null || slot.produced == null) return 0;
            int stored = 0;
            int incLevel = SlotInputLevel(index, ref slot);
            int outLevel = incLevel;
            if (incLevel > 0)
            {
                int planetId = (factory != null && factory.planet != null) ? factory.planet.id : -1;
                if (planetId > 0)
                {
                    outLevel = QsUpgradeQuality(planetId, entityId, incLevel);
                }
            }
            if (outLevel != incLevel)
            {
                if (HotTune.Debug && qsUpgradeLogs < 30)
                {
                    qsUpgradeLogs++;
                    Plugin.Log.LogDebug($"[inc] 槽位 {index} 升品命中：输入等级 {incLevel} → 产物等级 {outLevel}（枢纽 {entityId}）");
                }
            }
            for (int i = 0; i < products.Length && i < slot.produced.Length; i++)
            {
                int itemId = products[i];
                int hold = slot.produced[i];
                if (itemId <= 0 || hold <= 0) continue;
                // 满仓/无筛选格时返回 0，产物留在 produced
                int moved = AddProductToFilteredGrid(st, itemId, hold, outLevel);
                if (moved > 0)
                {
                    slot.produced[i] -= moved;
                    stored += moved;
                }
            }
            // Written back once per slot, only when something moved.
            if (stored > 0) WriteSlot(factory.factorySystem, index, ref slot);
            return stored;
        }

        // 统计仓库中某物品的总数（只算实际有货的格）
        private int CountGrids(StorageComponent st, int itemId)
        {
            // Counts by each grid's current itemId, not its filter, so empty filtered grids add
            // nothing.
            if (st == null || st.grids == null || itemId <= 0) return 0;
            int total = 0;
            int size = Mathf.Min(st.size, st.grids.Length);
            for (int g = 0; g < size; g++)
            {
                if (st.grids[g].count <= 0) continue;
                if (st.grids[g].itemId != itemId) continue;
                total += st.grids[g].count;
            }
            return total;
        }

        // 从仓库取出 itemId 最多 max 个，返回实际取出数
        private int TakeFromStorage(int itemId, int max, out int inc)
        {
            // TakeItem runs under the storage lock; inc returns the inc carried by the units
            // taken.
            inc = 0;
            if (itemId <= 0 || max <= 0) return 0;
            StorageComponent st = EnsureStorage();
            if (st == null) return 0;
            lock (StorageMutex(st))
            {
                int got = st.TakeItem(itemId, max, out inc);
                if (got > 0) st.lastFullItem = -1;
                return got;
            }
        }

        // 把物品写入仓库，返回实际写入数
        private int AddToStorage(int itemId, int count, int inc)
        {
            // AddItem places units where the storage's filters allow; the caller must handle any
            // remainder.
            if (itemId <= 0 || count <= 0) return 0;
            StorageComponent st = EnsureStorage();
            if (st == null) return 0;
            lock (StorageMutex(st))
            {
                int added = st.AddItem(itemId, count, inc, out _, false);
                if (added > 0) st.lastFullItem = -1;
                return added;
            }
        }

        /// <summary>
        /// 枢纽内某物品的数量：仓库格里的份数 + 槽位 served 中待消耗的份数。
        /// </summary>
        public int GetHubStock(int itemId)
        {
            return HubBuffered(itemId);
        }

        /// <summary>
        /// Counts stored units under the lock, then adds the served buffers of every slot whose
        /// recipe requires the item; produced buffers are not included.
        /// </summary>
        private int HubBuffered(int itemId)
        {
            int total = 0;
            if (itemId > 0)
            {
                StorageComponent st = EnsureStorage();
                if (st != null)
                {
                    lock (StorageMutex(st))
                    {
                        total += CountGrids(st, itemId);
                    }
                }
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null) return total;
            for (int s = 0; s < slotIds.Length; s++)
            {
                if (!TryGetSlotRef(fs, s, out var slot)) continue;
                if (slot.recipeExecuteData == null || slot.served == null) continue;
                int[] req = slot.recipeExecuteData.requires;
                if (req == null) continue;
                for (int k = 0; k < req.Length && k < slot.served.Length; k++)
                {
                    if (req[k] == itemId) total += slot.served[k];
                }
            }
            return total;
        }

        /// <summary>收集各槽位产物种类及数量（槽位 produced + 仓库库存），最多 max 种。</summary>
        public int CollectProducts(int[] items, int[] counts, int max)
        {
            // Both arrays must hold at least max entries or nothing is collected. Product kinds
            // are gathered in first-seen slot order with produced units summed across slots, then
            // each kind's stored units are added, and entries from n to max are zeroed.
            if (items == null || counts == null || max <= 0 || items.Length < max || counts.Length < max) return 0;
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            int n = 0;
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    if (!TryGetSlotRef(fs, s, out var slot)) continue;
                    if (slot.recipeExecuteData == null || slot.produced == null) continue;
                    int[] prod = slot.recipeExecuteData.products;
                    if (prod == null) continue;
                    for (int k = 0; k < prod.Length && k < slot.produced.Length; k++)
                    {
                        int id = prod[k];
                        if (id <= 0) continue;
                        int entry = IndexOf(items, n, id);
                        // A new kind takes the next index; once max kinds are known, further kinds
                        // are skipped.
                        if (entry < 0) { if (n >= max) continue; entry = n; items[entry] = id; counts[entry] = 0; n++; }
                        counts[entry] += slot.produced[k];
                    }
                }
            }
            StorageComponent st = EnsureStorage();
            if (st != null)
            {
                lock (StorageMutex(st))
                {
                    for (int i = 0; i < n; i++) counts[i] += CountGrids(st, items[i]);
                }
            }
            for (int i = n; i < max; i++) { items[i] = 0; counts[i] = 0; }
            return n;
        }

        /// <summary>
        /// 重算 UI 输入物品缓存：所有槽位输入种类、其中非自产的外部输入、以及仓库里没有库存的外部输入。
        /// 返回输入种类数。
        /// </summary>
        public int RequiredInputTypeCount()
        {
            // Rebuilds all four UI caches from scratch. Example: slots needing items 1, 2 and 3,
            // where 2 is also a slot product and only 1 is in stock, give 3 input kinds, 2
            // external inputs and one unadvertised entry, item 3.
            uiReqTypeCount = 0;
            uiAllInputCount = 0;
            uiExternalInputCount = 0;
            uiUnadvExternalCount = 0;
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    if (!TryGetSlotRef(fs, s, out var slot)) continue;
                    if (slot.recipeExecuteData == null) continue;
                    int[] req = slot.recipeExecuteData.requires;
                    if (req == null) continue;
                    for (int i = 0; i < req.Length; i++)
                    {
                        int id = req[i];
                        if (id <= 0) continue;
                        // Contains searches only the filled prefix, so the array needs no clearing
                        // between calls.
                        if (uiReqTypeCount < uiReqTypes.Length && !Contains(uiReqTypes, uiReqTypeCount, id))
                        {
                            uiReqTypes[uiReqTypeCount++] = id;
                        }
                    }
                }
            }
            uiAllInputCount = uiReqTypeCount;
            StorageComponent st = EnsureStorage();
            for (int k = 0; k < uiReqTypeCount; k++)
            {
                int id = uiReqTypes[k];
                if (IsSlotProductItem(id)) continue; // 自产的中间件不算外部输入
                uiExternalInputCount++;
                int stock = 0;
                if (st != null)
                {
                    lock (StorageMutex(st))
                    {
                        stock = CountGrids(st, id);
                    }
                }
                if (stock <= 0 && uiUnadvExternalCount < uiUnadvExternalIds.Length)
                    uiUnadvExternalIds[uiUnadvExternalCount++] = id;
            }
            return uiReqTypeCount;
        }

        /// <summary>
        /// Keeps a live slot component, re-stamping the hub pcId in storage mode; otherwise creates
        /// one. NewAssemblerComponent overwrites the entity's assemblerId, so the old value is
        /// saved and restored around the call. On failure slotIds keeps its old value and the error
        /// is logged.
        /// </summary>
        private void EnsureSlot(int index)
        {
            if (factory == null || factory.factorySystem == null) return;
            FactorySystem fs = factory.factorySystem;
            if (index < 0 || index >= HubConst.SlotCount) return;
            int poolId = slotIds[index];
            if (poolId > 0 && poolId < fs.assemblerPool.Length && fs.assemblerPool[poolId].id == poolId
                && (fs.assemblerPool[poolId].entityId == entityId
                    || (HubConst.StorageMode && fs.assemblerPool[poolId].entityId == 0)))
            {
                // 已有有效组件
                if (HubConst.StorageMode) fs.assemblerPool[poolId].pcId = hubPcId;
                return;
            }
            if (HubConst.StorageMode)
            {
                // 新建独立装配组件（entityId=0，共用枢纽 pcId）；NewAssemblerComponent 会覆盖实体的 assemblerId，需还原
                int keptAssemblerId = factory.entityPool[entityId].assemblerId;
            int slotId = fs.NewAssemblerComponent(entityId, HubConst.SlotSpeedInt);
            factory.entityPool[entityId].assemblerId = keptAssemblerId;
                if (slotId <= 0)
                {
                    Plugin.Log.LogError($"[P0] 枢纽槽位 {index} 分配 assemblerPool 组件失败（返回 {slotId}），该槽位本次不可用。");
                    return;
                }
                // The detached entry keeps entityId 0, which EnsureSlot's validity check and
                // AdoptSlotPoolIds both accept.
                fs.assemblerPool[slotId].entityId = 0;
                fs.assemblerPool[slotId].pcId = hubPcId;
                slotIds[index] = slotId;
                Plugin.Log.LogDebug($"[P0] 槽位 {index} 组件已脱离实体：pool={slotId}，entityId=0，pcId={hubPcId}");
                return;
            }

            // 先备份 entity.assemblerId，NewAssemblerComponent 会覆盖它
            int savedAssemblerId = factory.entityPool[entityId].assemblerId;
                poolId = fs.NewAssemblerComponent(entityId, HubConst.SlotSpeedInt);
                if (poolId <= 0)
                {
                    Plugin.Log.LogError($"枢纽槽位 {index} 分配 assemblerPool 组件失败（返回 {poolId}），该槽位本次不可用。");
                    return;
                }
            factory.entityPool[entityId].assemblerId = savedAssemblerId;
            fs.assemblerPool[poolId].pcId = hubPcId;
            slotIds[index] = poolId;
        }

        /// <summary>
        /// Failures that carry a reason are logged and otherwise ignored.
        /// </summary>
        public void SetSlotRecipe(int index, int recipeId, bool refund = true)
        {
            string reason;
            if (!TrySetSlotRecipe(index, recipeId, out reason, refund) && !string.IsNullOrEmpty(reason))
                Plugin.Log.LogWarning($"[alloc] 槽位 {index} 设为配方 {recipeId} 失败：{reason}");
        }

        /// <summary>
        /// 检测槽位配方是否被外部改写；改写时清空该槽位缓冲与进度，并刷新广告牌。
        /// 工作台镜像编辑期间跳过。
        /// </summary>
        private void DetectExternalRecipeChanges()
        {
            // Compares each live slot's recipe with lastSeenRecipe; a mismatch means it was
            // changed outside TrySetSlotRecipe, so buffers and progress are dropped and the new
            // value is remembered. Items in those buffers are cleared, not refunded.
            if (HubWindow.IsSlotMirrorActive) return;
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null || fs.assemblerPool == null) return;
            bool healed = false;
            for (int s = 0; s < slotIds.Length; s++)
            {
                int poolId = slotIds[s];
                if (poolId <= 0 || poolId >= fs.assemblerPool.Length) continue;
                if (fs.assemblerPool[poolId].id != poolId) continue;
                int rid = fs.assemblerPool[poolId].recipeId;
                if (rid != lastSeenRecipe[s])
                {
                    lastSeenRecipe[s] = rid;
                    AssemblerComponent slot = fs.assemblerPool[poolId];
                    if (slot.served != null) System.Array.Clear(slot.served, 0, slot.served.Length);
                    if (slot.incServed != null) System.Array.Clear(slot.incServed, 0, slot.incServed.Length);
                    if (slot.produced != null) System.Array.Clear(slot.produced, 0, slot.produced.Length);
                    slot.time = 0;
                    fs.assemblerPool[poolId] = slot;
                    healed = true;
                    Plugin.Log.LogDebug($"[recipe] 槽位 {s}（池 {poolId}）配方被外部改为 {rid}：已清空缓冲");
                }
            }
            if (healed) RefreshHubSign();
        }

        /// 给槽位补料 / 回收产物的入口，等同于执行一次仓库驱动。
        public void TransferToSlots()
        {
            StorageTick();
        }

        /// <summary>
        /// 快捷存物：把主背包里「当前被活跃配方需求的物品」搬进仓库。
        /// 仅收纳 <see cref="IsAdvertisedItem"/> 命中且背包非空的物品；仓库放不下的退回背包。
        /// </summary>
        public int QuickFill(Player player, IList<int> packageCache)
        {
            // Only ids listed in packageCache are considered, and each must be an input no slot
            // produces. The whole package count is taken, offered to storage with its inc, and the
            // remainder handed back without inc.
            if (player == null || packageCache == null || factory == null || player.package == null) return 0;
            RequiredInputTypeCount();
            int sent = 0;
            for (int i = 0; i < packageCache.Count; i++)
            {
                int itemId = packageCache[i];
                if (itemId <= 0 || !IsAdvertisedItem(itemId)) continue;
                int cnt = player.package.GetItemCount(itemId);
                if (cnt <= 0) continue;
                int inc;
                int got = player.package.TakeItem(itemId, cnt, out inc);
                if (got <= 0) continue;
                int stored = AddToStorage(itemId, got, inc);
                sent += stored;
                if (stored < got)
                {
                    GiveToPlayer(player, itemId, got - stored, entityId);
                }
            }
            return sent;
        }

        /// <summary>
        /// 快捷取出：把仓库里的物品搬回玩家背包（每种最多 2000 个）。
        /// </summary>
        public int QuickTakeOut(Player player)
        {
            // Distinct stocked item ids are gathered under the lock, then each is taken outside
            // it, up to 2000 units per id, and handed to the player.
            if (player == null || player.package == null) return 0;
            StorageComponent st = EnsureStorage();
            if (st == null) return 0;
            int[] bufItems = new int[st.size];
            int n = 0;
            lock (StorageMutex(st))
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                for (int g = 0; g < size; g++)
                {
                    int itemId = st.grids[g].itemId;
                    if (st.grids[g].count <= 0 || itemId <= 0 || Contains(bufItems, n, itemId)) continue;
                    if (n >= bufItems.Length) break;
                    bufItems[n++] = itemId;
                }
            }
            int routed = 0;
            for (int i = 0; i < n; i++)
            {
                int itemId = bufItems[i];
                int inc;
                int got = TakeFromStorage(itemId, 2000, out inc);
                if (got > 0)
                {
                    GiveToPlayer(player, itemId, got, inc, entityId);
                    routed += got;
                }
            }
            return routed;
        }

        /// <summary>
        /// 该物品是否是任一槽位配方的输入。
        /// </summary>
        public bool IsSlotInput(int itemId)
        {
            // Unlike IsAdvertisedItem, items also produced inside the hub count here.
            if (itemId <= 0) return false;
            RequiredInputTypeCount();
            return IndexOf(uiReqTypes, uiReqTypeCount, itemId) >= 0;
        }

        /// <summary>该物品是否是任一槽位配方的产物。</summary>
        private bool IsSlotProductItem(int itemId)
        {
            // Scans the live slots' product lists directly instead of a cache.
            if (itemId <= 0) return false;
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (fs == null) return false;
            for (int s = 0; s < slotIds.Length; s++)
            {
                if (TryGetSlotRef(fs, s, out var slot))
                {
                    if (slot.recipeExecuteData != null)
                    {
                        int[] prod = slot.recipeExecuteData.products;
                        if (prod != null && IndexOf(prod, prod.Length, itemId) >= 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 把当前需求广告写入 factory.entityNeeds，外部分拣器据此投料。
        /// </summary>
        public void PushNeedsToEntity()
        {
            // Each call installs a new array; it is refreshed after rebuilds and recipe changes.
            if (factory == null || factory.entityNeeds == null || entityId <= 0 || entityId >= factory.entityNeeds.Length) return;
            factory.entityNeeds[entityId] = BuildAdvertisedNeeds();
        }

        /// <summary>统计指向本枢纽的分拣器：targetCount 为总数，返回值为其中 careNeeds 的数量。</summary>
        public int CountCareInserters(out int targetCount)
            {
            // Scans live inserters up to inserterCursor whose insertTarget is this entity.
            targetCount = 0;
            int care = 0;
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (fs?.inserterPool == null) return 0;
            int cursor = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
            for (int i = 1; i < cursor; i++)
            {
                if (fs.inserterPool[i].id != i || fs.inserterPool[i].insertTarget != entityId) continue;
                targetCount++;
                if (fs.inserterPool[i].careNeeds) care++;
            }
            return care;
        }


        /// <summary>
        /// Reading this may create the storage through EnsureStorage; returns 0 when none exists.
        /// </summary>
        public int StorageEntityId
        {
            get
            {
                StorageComponent st = EnsureStorage();
                return st == null ? 0 : st.entityId;
            }
        }

        /// <summary>仓库里该物品的筛选格是否还有空间。</summary>
        public bool HasAutomationInputSpace(int itemId)
        {
            // One filtered grid with room is enough even when other grids for the item are full; a
            // stackSize of 0 counts as capacity 1.
            if (itemId <= 0) return false;
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null) return false;
            int size = Mathf.Min(st.size, st.grids.Length);
            for (int i = 0; i < size; i++)
            {
                StorageComponent.GRID grid = st.grids[i];
                if (grid.filter != itemId) continue;
                int cap = grid.stackSize > 0 ? grid.stackSize : 1;
                if (grid.count < cap) return true;
            }
            return false;
        }

        /// <summary>
        /// 需求广告：对筛选格还有空间的输入累计「requireCounts × 4 − 库存」的缺口（至少 1），
        /// 取缺口最大的至多 6 种（缺口相同时 id 小的优先）。
        /// </summary>
        public int[] BuildAdvertisedNeeds()
        {
            // Sums a deficit per input kind across slots, then picks the largest. Example:
            // requireCounts 2 gives a target of 8, so 3 in stock leave 5 and 10 in stock still
            // count 1; the same item in two slots adds both. Inputs whose filtered grids are full
            // are left out, at most 32 kinds are tracked, and unused result entries stay 0.
            int[] ids = new int[HubConst.MaxAdvertisedNeeds];
            FactorySystem fs = (factory != null) ? factory.factorySystem : null;
            if (fs == null) return ids;
            StorageComponent st = EnsureStorage();

            int[] kind = new int[32];
            int[] need = new int[32];
            int kinds = 0;
            for (int s = 0; s < slotIds.Length; s++)
            {
                if (!TryGetSlotRef(fs, s, out var slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                int[] req = slot.recipeExecuteData.requires;
                int[] reqCounts = slot.recipeExecuteData.requireCounts;
                if (req == null) continue;
                for (int k = 0; k < req.Length; k++)
                {
                    int itemId = req[k];
                    if (itemId <= 0) continue;
                    int reqCount = (reqCounts != null && k < reqCounts.Length && reqCounts[k] > 0) ? reqCounts[k] : 1;
                    // 筛选格已满的输入不再广告
                    if (!HasAutomationInputSpace(itemId)) continue;
                    int target = reqCount * 4;
                    int stock = 0;
                    if (st != null) stock = CountGrids(st, itemId);
                    int deficit = target - stock;
                    if (deficit <= 0) deficit = 1; // 还有空格就至少广告一份
                    int idx = -1;
                    for (int j = 0; j < kinds; j++) { if (kind[j] == itemId) { idx = j; break; } }
                    // Kinds beyond the 32 tracked are skipped.
                    if (idx < 0) { if (kinds >= kind.Length) continue; idx = kinds++; kind[idx] = itemId; need[idx] = 0; }
                    need[idx] += deficit;
                }
            }

            // 选 ≤6 种缺口最大的输入
            for (int sel = 0; sel < HubConst.MaxAdvertisedNeeds; sel++)
            {
                int best = -1;
                for (int j = 0; j < kinds; j++)
                {
                    // Ties go to the smaller id, and zeroing the chosen entry removes it from
                    // later rounds. Example: deficits of 5 for id 9, 5 for id 4 and 3 for id 7
                    // select 4, then 9, then 7.
                    if (need[j] > 0 && (best < 0 || need[j] > need[best] || (need[j] == need[best] && kind[j] < kind[best]))) best = j;
                }
                if (best < 0) break;
                ids[sel] = kind[best];
                need[best] = 0;
            }
            return ids;
        }
    }
}
