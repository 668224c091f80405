/*
 * Runs a hub that hosts eight assembler slots behind a single storage entity. slotIds points at
 * entries in the factory's assembler pool, and the entity's storage is split into filtered grids
 * planned from the slots' recipes. StorageTick feeds each slot's ingredients from storage and
 * moves its products into their filter grids. A recipe change goes through TrySetSlotRecipe: it
 * refunds old buffers, plans with TryPlanAllocation, commits with TryApplyAllocation, records the
 * result, then writes the pool recipe. Init must bind the factory first, because nearly every
 * member returns an empty result while factory is null. Most storage changes are made under
 * StorageMutex.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 分子枢纽的核心逻辑：管理 8 个「子槽位」，每个子槽位是一个挂在本枢纽下的真实 AssemblerComponent（recipe + 内部缓冲输入 + 产物输出）。
    /// 物流塔只给枢纽一个实体，但内部像一座小工厂一样逐槽位驱动。
    /// 仅在游戏主线程访问。
    /// </summary>
    internal sealed class HubComponent
    {
        /// <summary>最近一次仓库格分配重建是否成功。</summary>
        public bool GridAllocationOk => allocOk;
        /// <summary>
        /// Holds the failure text from the last RecordAllocation call; a successful record stores
        /// an empty string here.
        /// </summary>
        public string GridAllocationReason => allocReason;

        /// <summary>当前 8 个槽位的配方快照（内部使用）。</summary>
        private int[] SnapshotRecipes()
        {
            // Always eight entries, one per slot. A slot whose pool entry is missing or stale
            // reads as 0 through GetSlotRecipe, so planning treats it as empty.
            int[] recipes = new int[8];
            for (int i = 0; i < recipes.Length; i++)
            {
                recipes[i] = GetSlotRecipe(i);
            }
            return recipes;
        }

        /// <summary>
        /// 只计算仓库格分配，不写入任何物品或状态。
        /// </summary>
        private bool TryPlanAllocation(int[] recipes, out int[] filters, out string reason, out int inputCount, out int productCount)
        {
            // All outputs are reset first, so every early return leaves filters null and both
            // counts zero.
            filters = null;
            reason = "";
            inputCount = 0;
            productCount = 0;
            // EnsureStorage can create a storage component, so even this planning-only path may
            // add one to the factory.
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null)
            {
                reason = "仓库组件不存在";
                return false;
            }
            // Takes the smaller of the declared size and the array length, so a grids array
            // shorter than size is never indexed past its end.
            int size = Mathf.Min(st.size, st.grids.Length);
            if (size <= 1)
            {
                reason = "仓库格数不足";
                return false;
            }
            // Keeps up to two unfiltered grids as shared space but always leaves at least one grid
            // for filters. For example, size 2 reserves 1 and size 60 reserves 2.
            int reservedCount = Mathf.Min(2, size - 1);
            // These two lists act as ordered sets: the Contains checks below keep each item id
            // once, even when several slots use it.
            List<int> inputs = new List<int>(32);
            List<int> products = new List<int>(32);
            for (int slot = 0; slot < 8; slot++)
            {
                // A null or short recipes array makes the missing slots count as empty.
                int recipeId = (recipes != null && slot < recipes.Length) ? recipes[slot] : 0;
                if (recipeId <= 0)
                {
                    continue;
                }
                // A recipe id with no prototype is skipped rather than failing the whole plan.
                RecipeProto proto = LDB.recipes.Select(recipeId);
                if (proto == null)
                {
                    continue;
                }
                if (proto.Items != null)
                {
                    for (int j = 0; j < proto.Items.Length; j++)
                    {
                        int itemId = proto.Items[j];
                        // Because of the duplicate check, two slots sharing an ingredient claim a
                        // single input grid between them.
                        if (itemId > 0 && !inputs.Contains(itemId))
                        {
                            inputs.Add(itemId);
                        }
                    }
                }
                if (proto.Results != null)
                {
                    for (int j = 0; j < proto.Results.Length; j++)
                    {
                        int itemId = proto.Results[j];
                        if (itemId > 0 && !products.Contains(itemId))
                        {
                            products.Add(itemId);
                        }
                    }
                }
            }
            // Only inputs are sorted, while products keep the order in which slots first named
            // them. Inputs fill grids 0 to inputCount-1 and products follow. AppendAllocationJson
            // relies on this layout when it labels a grid's role by its index.
            inputs.Sort();
            // The first check counts an item that is both an input and a product twice. With 60
            // grids and 2 reserved, 40 inputs plus 20 products need 62 and fail. If 5 of those
            // products are also inputs, the retry needs 40 + 15 + 2 = 57 and passes. Dropping
            // products is only tried when the first check fails.
            if (!CheckAllocationCapacity(inputs.Count, products.Count, size, reservedCount, out reason))
            {
                // 同名物同时作为输入和产物时允许共享格，其他物品仍严格互斥。
                for (int i = products.Count - 1; i >= 0; i--)
                {
                    if (inputs.Contains(products[i]))
                    {
                        products.RemoveAt(i);
                    }
                }
                // This second check overwrites reason, so a failure reports the counts after
                // shared items were removed.
                if (!CheckAllocationCapacity(inputs.Count, products.Count, size, reservedCount, out reason))
                {
                    return false;
                }
            }
            // Entries past the inputs and products stay 0, meaning no filter. The capacity check
            // guarantees at least reservedCount trailing zeros.
            int[] newFilters = new int[size];
            int g = 0;
            for (int i = 0; i < inputs.Count; i++)
            {
                newFilters[g++] = inputs[i];
            }
            for (int i = 0; i < products.Count; i++)
            {
                newFilters[g++] = products[i];
            }
            // filters has exactly the planned size, which satisfies TryApplyAllocation's rule that
            // the table covers every grid.
            filters = newFilters;
            inputCount = inputs.Count;
            productCount = products.Count;
            return true;
        }

        /// <summary>
        /// 提交一份已经验证过的仓库格映射。这里才会移动现有库存、退库存。
        /// </summary>
        private bool TryApplyAllocation(int[] filters, out string reason, bool returnOrphansToPlayer = false)
        {
            // Storage is only touched after every capacity test has passed. Any failure before
            // step 4 leaves the grids exactly as they were.
            reason = "";
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null || filters == null)
            {
                reason = "仓库组件或分配表为空";
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            // Rejects a table planned for a smaller storage, because each grid is about to receive
            // a filter from its own entry.
            if (filters.Length < size)
            {
                reason = "分配表长度小于仓库格数";
                return false;
            }
            // The whole read, clear and refill sequence holds the storage mutex, so no other path
            // guarded by it sees grids that are half rebuilt.
            lock (StorageMutex(st))
            {
                // 1) 先按物品汇总现有库存（count + inc）。
                List<int> combIds = new List<int>(16);
                List<int> combCounts = new List<int>(16);
                List<int> combInc = new List<int>(16);
                for (int i = 0; i < size; i++)
                {
                    StorageComponent.GRID g = st.grids[i];
                    if (g.count <= 0 || g.itemId <= 0)
                    {
                        continue;
                    }
                    // A linear search on a small list; each item id appears at most once in
                    // combIds.
                    int existing = combIds.IndexOf(g.itemId);
                    if (existing < 0)
                    {
                        combIds.Add(g.itemId);
                        combCounts.Add(g.count);
                        combInc.Add(g.inc);
                    }
                    else
                    {
                        combCounts[existing] += g.count;
                        combInc[existing] += g.inc;
                    }
                }
                // 2) 统计新布局的共享空格数（无筛选的格），以及各物品超出自己筛选格后还要占用的共享格数：
                //    格数 = Σ ceil(余量 / stackSize)。
                int freeCount = 0;
                // Counts the grids with no filter in the new layout; these are the only places for
                // stock that overflows its own filter grids.
                for (int i = 0; i < size; i++)
                {
                    if (filters[i] == 0)
                    {
                        freeCount++;
                    }
                }
                int nonFilterCapacity = 0;
                // For each stocked item, keep is the number of grids filtered to it, and each of
                // those holds one stack. For example, 2500 items with a stack of 1000 and one
                // filter grid leave 1500, which need ceil(1500/1000) = 2 shared grids.
                for (int k = 0; k < combIds.Count; k++)
                {
                    int itemId = combIds[k];
                    int keep = 0;
                    for (int i = 0; i < size; i++)
                    {
                        if (filters[i] == itemId)
                        {
                            keep++;
                        }
                    }
                    ItemProto proto = LDB.items.Select(itemId);
                    // A missing prototype or a zero stack size counts as 1, so the ceiling
                    // division never divides by zero.
                    int stack = (proto != null && proto.StackSize > 0) ? proto.StackSize : 1;
                    int remain = Math.Max(0, combCounts[k] - keep * stack);
                    nonFilterCapacity += (remain + stack - 1) / stack;
                }
                // A positive value is the number of shared grids the current stock needs beyond
                // what the new layout offers.
                int spilled = nonFilterCapacity - freeCount;
                // 3) 共享空格不够时，把超出的余量记为退玩家的溢出量；仍不够则拒绝。
                List<int> refItems = null;
                List<int> refCounts = null;
                if (spilled > 0)
                {
                    // Each chunk removed is at most one stack and frees one shared grid, so
                    // spilled drops by one per chunk. A partial last chunk, such as the 500 left
                    // from 1500, still frees a whole grid. Items are visited in the order they
                    // were first found in the grids.
                    for (int k = 0; k < combIds.Count && spilled > 0; k++)
                    {
                        int itemId = combIds[k];
                        int keep = 0;
                        for (int i = 0; i < size; i++)
                        {
                            if (filters[i] == itemId)
                            {
                                keep++;
                            }
                        }
                        ItemProto proto = LDB.items.Select(itemId);
                        int stack = (proto != null && proto.StackSize > 0) ? proto.StackSize : 1;
                        int remain = Math.Max(0, combCounts[k] - keep * stack);
                        while (spilled > 0 && remain > 0 && combCounts[k] > 0)
                        {
                            int moveCount = Math.Min(Math.Min(remain, stack), combCounts[k]);
                            if (refItems == null)
                            {
                                refItems = new List<int>(4);
                                refCounts = new List<int>(4);
                            }
                            refItems.Add(itemId);
                            refCounts.Add(moveCount);
                            combCounts[k] -= moveCount;
                            // Takes one inc point off per removed item, floored at zero, so the
                            // pooled inc shrinks along with the count.
                            combInc[k] = Math.Max(0, combInc[k] - moveCount);
                            remain -= moveCount;
                            spilled--;
                        }
                    }
                    // Returns before any grid has been written, so a rejection here leaves the
                    // storage untouched.
                    if (spilled > 0)
                    {
                        reason = string.Format(
                            "现有物品还需要 {0} 个共享空格，新布局只剩 {1} 个（仓库 {2} 格，其中筛选格 {3} 格）",
                            nonFilterCapacity, freeCount, size, size - freeCount);
                        return false;
                    }
                }
                // 4) 先清零 + 设置新筛选，SetFilterDirect 才能识别「格内无该物品 → 绑定新物品」。
                st.SetBans(size);
                for (int i = 0; i < size; i++)
                {
                    st.grids[i].count = 0;
                    st.grids[i].inc = 0;
                    st.grids[i].itemId = 0;
                    st.grids[i].stackSize = 0;
                }
                // The storage is switched to filtered mode before the filters are applied.
                st.type = EStorageType.Filtered;
                for (int i = 0; i < size; i++)
                {
                    int filterId = filters[i];
                    ItemProto proto = filterId > 0 ? LDB.items.Select(filterId) : null;
                    // An entry of 0, or an item with no usable stack size, is passed with stack
                    // size 0.
                    int stackSize = (proto != null && proto.StackSize > 0) ? proto.StackSize : 0;
                    st.SetFilterDirect(i, filterId, stackSize);
                }
                // Recomputes bans from the filters just set. For example, filters in grids 0 to 41
                // of 60 give bans 18.
                RefreshAutomationLimit();
                // 5) 按物品一次性回填。
                int backfillFailed = 0;
                List<int> orphItems = null;
                List<int> orphCounts = null;
                // Backfill uses the counts left after the overflow removal, so stock already set
                // aside for the player is not stored again.
                for (int k = 0; k < combIds.Count; k++)
                {
                    int itemId = combIds[k];
                    bool isFilter = false;
                    for (int i = 0; i < size; i++)
                    {
                        if (filters[i] == itemId)
                        {
                            isFilter = true;
                            break;
                        }
                    }
                    // Only TrySetSlotRecipe passes returnOrphansToPlayer as true. A rebuild
                    // through TryRebuildAllocation keeps the default false, so items with no
                    // filter grid are refilled into the shared grids instead.
                    if (!isFilter && returnOrphansToPlayer && combCounts[k] > 0)
                    {
                        // 改配方孤儿：旧配方独有、无筛选格的物品不入仓，提交后一次性退给玩家。
                        if (orphItems == null)
                        {
                            orphItems = new List<int>(4);
                            orphCounts = new List<int>(4);
                        }
                        orphItems.Add(combIds[k]);
                        orphCounts.Add(combCounts[k]);
                        combInc[k] = 0;
                        combCounts[k] = 0;
                        continue;
                    }
                    // Each item is added in one AddItem call with its pooled inc. Any shortfall is
                    // added to backfillFailed and logged.
                    int added = st.AddItem(combIds[k], combCounts[k], combInc[k], out int _, false);
                    backfillFailed += (combCounts[k] - added);
                    if (added < combCounts[k])
                    {
                        Plugin.Log.LogError(string.Format(
                            "[alloc] 回填物品 {0} 丢失 {1} 个（容量校验漏判，属 BUG）",
                            combIds[k], combCounts[k] - added));
                    }
                }
                // The grids were written directly, so the storage's optimisation flags are reset
                // and a change is announced before anyone reads it.
                st.ResetOptimizationFlags();
                st.NotifyStorageChange();
                // 溢出量与孤儿物品退玩家背包
                GiveOverflowToPlayer(refItems, refCounts);
                GiveOrphanItemsToPlayer(orphItems, orphCounts);
                // 断言：无物品被静默丢弃
                if (backfillFailed > 0)
                {
                    reason = "回填阶段丢失物品（BUG）";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets bans to the number of grids after the last filtered one. Filters up to grid 41 of
        /// 60 give bans 18, and a storage with no filters gets bans equal to its size. SetBans and
        /// the log run only when the value changes. TryApplyAllocation calls this while holding the
        /// storage mutex.
        /// </summary>
        internal void RefreshAutomationLimit()
        {
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null)
            {
                return;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            int maxFilteredIndex = 0;
            for (int i = 0; i < size; i++)
            {
                if (st.grids[i].filter > 0) maxFilteredIndex = i + 1;
            }
            int limit = size - maxFilteredIndex;
            if (st.bans != limit)
            {
                st.SetBans(limit);
                Plugin.Log.LogInfo(string.Format("[alloc] 仓库自动化输入限制：实体 {0} 允许前 {1}/{2} 格（bans={3}，已筛选 {4} 格）", entityId, maxFilteredIndex, size, limit, maxFilteredIndex));
            }
        }

        private void GiveOverflowToPlayer(List<int> items, List<int> counts)
        {
            // items and counts pair by index. With no main player, total stays 0, so neither the
            // warning nor the popup appears.
            if (items == null || counts == null || items.Count == 0)
            {
                return;
            }
            Player player = GameMain.mainPlayer;
            int total = 0;
            if (player != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (counts[i] > 0)
                    {
                        GiveToPlayer(player, items[i], counts[i], entityId);
                        total += counts[i];
                    }
                }
            }
            if (total > 0)
            {
                Plugin.Log.LogWarning(string.Format(
                    "[alloc] 仓库共享格不足：已把 {0} 个现有库存退回玩家背包，保证配方变更生效（实体 {1}）",
                    total, entityId));
                // The popup is wrapped so that a UI failure cannot abort the caller, which may
                // still hold the storage lock.
                try { UIRealtimeTip.Popup(Localization.Translate(string.Format("仓库格不足，{0} 个库存已退回背包", total)), true, 0); } catch { /* UI 不可用不影响退还 */ }
            }
        }

        /// <summary>改配方孤儿：把旧配方独有的库存退回玩家背包。</summary>
        private void GiveOrphanItemsToPlayer(List<int> items, List<int> counts)
        {
            // Same shape as GiveOverflowToPlayer, but it logs at info level because returning
            // these items is the expected result of a recipe change.
            if (items == null || counts == null || items.Count == 0) return;
            Player player = GameMain.mainPlayer;
            int total = 0;
            if (player != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (counts[i] > 0)
                    {
                        GiveToPlayer(player, items[i], counts[i], entityId);
                        total += counts[i];
                    }
                }
            }
            if (total > 0)
            {
                Plugin.Log.LogInfo(string.Format("[alloc] 改配方：旧配方独有的 {0} 个库存已退回玩家背包（实体 {1}）", total, entityId));
                try { UIRealtimeTip.Popup(Localization.Translate(string.Format("旧配方库存 {0} 个已退回背包", total)), true, 0); } catch { /* UI 不可用不影响迁移 */ }
            }
        }
        /// <summary>
        /// Passes when inputs plus products plus reserved fit within size. For example, 30 + 20 + 2
        /// = 52 fits in 60. On success reason is set to an empty string.
        /// </summary>
        private static bool CheckAllocationCapacity(int inputCount, int productCount, int size, int reserved, out string reason)
        {
            if (inputCount + productCount + reserved > size)
            {
                reason = string.Format("需要 {0}（输入）+ {1}（产物）+ {2}（预留）= {3} 格，超过仓库 {4} 格",
                    inputCount, productCount, reserved, inputCount + productCount + reserved, size);
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>只做容量诊断，不改仓库格。</summary>
        public bool DebugPlanCapacity(int inputCount, int productCount, out string reason)
        {
            // Uses the same reserve rule as TryPlanAllocation, so its verdict matches what
            // planning would decide for the same counts.
            StorageComponent st = EnsureStorage();
            if (st == null)
            {
                reason = "仓库组件不存在";
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            int reservedCount = Mathf.Min(2, size - 1);
            return CheckAllocationCapacity(inputCount, productCount, size, reservedCount, out reason);
        }

        /// <summary>把旧版总线留下的物品余量一次性迁入仓库，剩下的交给玩家。</summary>
        public void ImportLegacyBus(int[] items, int[] counts)
        {
            // Each id and count pair, read up to the shorter array, is stored with inc 0 through
            // AddToStorage. Whatever does not fit goes to the main player when one exists. The log
            // appears only if something was stored or returned.
            if (items == null || counts == null)
            {
                return;
            }
            Player player = GameMain.mainPlayer;
            int imported = 0; int refunded = 0;
            for (int i = 0; i < items.Length && i < counts.Length; i++)
            {
                int itemId = items[i]; int count = counts[i];
                if (itemId <= 0 || count <= 0)
                {
                    continue;
                }
                int added = AddToStorage(itemId, count, 0);
                imported += added;
                int remain = count - added;
                if (remain > 0 && player != null)
                {
                    GiveToPlayer(player, itemId, remain, entityId);
                    refunded += remain;
                }
            }
            if (imported > 0 || refunded > 0)
            {
                Plugin.Log.LogInfo(string.Format("[save] v2 总线余量迁移（实体 {0}）：入仓 {1}，退玩家 {2}", entityId, imported, refunded));
            }
        }

        /// <summary>只读诊断面板：一屏看清「现在到底在算什么、仓库里有什么、槽位里有什么」。</summary>
        public string BuildDebugPanelText()
        {
            // Builds four to five newline-separated sections: allocation summary, advertised needs
            // and inserter counts, storage contents, slot buffers and drive timing.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(768);
            sb.Append("分配：").Append(allocOk ? "ok" : "FAIL");
            if (!allocOk && !string.IsNullOrEmpty(allocReason))
            {
                sb.Append('（').Append(allocReason).Append('）');
            }
            sb.Append("；输入 ").Append(allocInputCount)
                .Append(" 格 / 产物 ").Append(allocProductCount)
                .Append(" 格 / 预留 ").Append(allocReservedCount)
                .Append("；rev ").Append(allocRevision);
            sb.Append('\n').Append("需求广告：[").Append(InserterNeeds.JoinItems(BuildAdvertisedNeeds())).Append(']');
            int targets;
            // careNeeds inserters are counted among all inserters whose insert target is this
            // hub's entity.
            int care = CountCareInserters(out targets);
            sb.Append("；指向本枢纽分拣器 ").Append(targets).Append("（careNeeds ").Append(care).Append("）");
            StorageComponent st = EnsureStorage();
            if (st != null)
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                int occupied = 0;
                int stockTotal = 0;
                for (int i = 0; i < size; i++)
                {
                    if (st.grids[i].count > 0)
                    {
                        occupied++;
                        stockTotal += st.grids[i].count;
                    }
                }
                sb.Append('\n').Append("仓库：").Append(occupied).Append('/').Append(size).Append(" 格有货，合计 ").Append(stockTotal).Append(" 个；明细 ");
                int shown = 0;
                // Lists at most ten grids, only those holding stock or carrying a filter, in the
                // form [index]f filter x count.
                for (int i = 0; i < size && shown < 10; i++)
                {
                    StorageComponent.GRID g = st.grids[i];
                    if (g.count > 0 || g.filter > 0)
                    {
                        sb.Append('[').Append(i).Append("]f").Append(g.filter).Append('x').Append(g.count).Append(' ');
                        shown++;
                    }
                }
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs != null)
            {
                sb.Append('\n').Append("槽位：");
                // Only slots with a non-zero recipe appear. s, i and p are the served, incServed
                // and produced arrays, printed by JoinInts.
                for (int s = 0; s < slotIds.Length; s++)
                {
                    AssemblerComponent slot;
                    if (!TryGetSlotRef(fs, s, out slot) || slot.recipeId == 0)
                    {
                        continue;
                    }
                    sb.Append('[').Append(s).Append("]r").Append(slot.recipeId)
                        .Append(" s=").Append(JoinInts(slot.served))
                        .Append(" i=").Append(JoinInts(slot.incServed))
                        .Append(" p=").Append(JoinInts(slot.produced))
                        .Append(' ');
                }
            }
            // The timing figures come from static counters on Patches and are shared by all hubs.
            sb.Append('\n').Append("驱动耗时：").Append(Patches.LastDriveMs.ToString("F2")).Append(" ms；累计 ").Append(Patches.DriveTicks).Append(" 次");
            return sb.ToString();
        }

        /// <summary>
        /// Returns "-" for null; otherwise returns the values joined by commas with no spaces.
        /// </summary>
        private static string JoinInts(int[] array)
        {
            if (array == null)
            {
                return "-";
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(16);
            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(array[i]);
            }
            return sb.ToString();
        }

        /// <summary>只读规划入口。</summary>
        public bool DebugPlanAllocation(int[] recipes, out string reason)
        {
            // Runs only the planning step; the storage itself is never written here.
            int[] filters;
            int inputCount;
            int productCount;
            return TryPlanAllocation(recipes, out filters, out reason, out inputCount, out productCount);
        }

        /// <summary>按当前槽位配方重算仓库格分配。</summary>
        public bool TryRebuildAllocation(out string reason)
        {
            // Plans from the slots' current recipes and commits without returning orphans. Items
            // that lose their filter are therefore refilled into shared grids. Either failure
            // records an empty layout marked not ok, which still bumps the revision.
            reason = "";
            int[] filters;
            int inputCount;
            int productCount;
            if (!TryPlanAllocation(SnapshotRecipes(), out filters, out reason, out inputCount, out productCount))
            {
                RecordAllocation(null, 0, 0, false, reason);
                return false;
            }
            if (!TryApplyAllocation(filters, out reason))
            {
                RecordAllocation(null, 0, 0, false, reason);
                return false;
            }
            RecordAllocation(filters, inputCount, productCount, true, "");
            // Needs are pushed only after a successful commit, so inserters are offered items
            // based on the new filter grids.
            PushNeedsToEntity();
            Plugin.Log.LogInfo(string.Format("[alloc] 实体 {0} 分配重建：输入 {1} 格 / 产物 {2} 格 / 预留 {3} 格；仓库 type={4}（r{5}）",
                entityId, inputCount, productCount, 2, storage != null ? storage.type.ToString() : "null", allocRevision));
            return true;
        }

        /// <summary>设置某槽位的配方（0 = 清空）。</summary>
        public bool TrySetSlotRecipe(int index, int recipeId, out string reason, bool refund = true)
        {
            // Order matters: validate the slot and recipe, refund the old buffers, plan with this
            // slot replaced, commit with orphan return, record, and finally write the recipe into
            // the pool entry.
            reason = "";
            if (factory == null || factory.factorySystem == null || index < 0 || index >= slotIds.Length)
            {
                reason = "枢纽尚未就绪";
                return false;
            }
            // EnsureSlot may allocate a new pool entry, so slotIds[index] is read only after it
            // runs.
            EnsureSlot(index);
            FactorySystem fs = factory.factorySystem;
            int poolId = slotIds[index];
            // The pool id must lie in range and point at a live entry whose id equals its index.
            if (poolId <= 0 || poolId >= fs.assemblerPool.Length || fs.assemblerPool[poolId].id != poolId)
            {
                reason = "槽位组件无效";
                return false;
            }
            if (recipeId > 0)
            {
                RecipeProto rp = LDB.recipes.Select(recipeId);
                // Recipe 0 skips this check and means clearing the slot.
                if (rp == null || !HubConst.IsRecipeTypeAllowed(rp.Type))
                {
                    reason = "配方不存在或类型不允许";
                    return false;
                }
            }
            int oldRecipe = fs.assemblerPool[poolId].recipeId;
            // Setting the recipe a slot already has only resyncs lastSeenRecipe, so
            // DetectExternalRecipeChanges will not treat it as an outside edit.
            if (oldRecipe == recipeId)
            {
                lastSeenRecipe[index] = recipeId;
                return true;
            }

            // 读档恢复（refund=false）时不退旧缓存。
            if (refund && oldRecipe > 0)
            {
                Player player = GameMain.mainPlayer;
                if (player != null)
                {
                    // 旧配方缓冲优先入仓，装不下的退玩家。
                    RefundSlotToStorageOrPlayer(fs, player, poolId);
                }
            }
            // The plan checks capacity for the layout the hub will have after the change, not the
            // current one.
            int[] recipes = SnapshotRecipes();
            recipes[index] = recipeId;
            int[] filters;
            int inputCount;
            int productCount;
            string reason2;
            if (!TryPlanAllocation(recipes, out filters, out reason2, out inputCount, out productCount))
            {
                reason = reason2;
                RecordAllocation(null, 0, 0, false, reason2);
                Plugin.Log.LogWarning(string.Format("[alloc] 拒绝配方变更（槽位 {0}：{1} → {2}）：{3}", index, oldRecipe, recipeId, reason2));
                return false;
            }
            string reason3;
            // Commits with orphan return, so stock that only the old recipe used loses its grid
            // and goes to the player.
            if (!TryApplyAllocation(filters, out reason3, true))
            {
                reason = reason3;
                RecordAllocation(null, 0, 0, false, reason3);
                Plugin.Log.LogWarning(string.Format("[alloc] 分配应用失败（槽位 {0}：{1} → {2}）：{3}", index, oldRecipe, recipeId, reason3));
                return false;
            }
            RecordAllocation(filters, inputCount, productCount, true, "");

            // The pool recipe changes last, after the storage layout for it has been committed and
            // recorded.
            ApplyRecipeToPool(index, poolId, recipeId);
            Plugin.Log.LogInfo(string.Format("[alloc] 槽位 {0} 配方 {1} → {2}；分配：输入 {3} 格 / 产物 {4} 格 / 预留 {5} 格（r{6}）",
                index, oldRecipe, recipeId, inputCount, productCount, 2, allocRevision));
            return true;
        }

        /// <summary>
        /// Sets the recipe on the pool entry and sets pcId back to the hub's power consumer. It
        /// then zeroes served, incServed, produced and time so the new recipe starts empty.
        /// lastSeenRecipe is updated so the change counts as the hub's own.
        /// </summary>
        private void ApplyRecipeToPool(int index, int poolId, int recipeId)
        {
            FactorySystem fs = factory.factorySystem;
            fs.assemblerPool[poolId].SetRecipe(recipeId, factory.entitySignPool);
            fs.assemblerPool[poolId].pcId = hubPcId;
            if (fs.assemblerPool[poolId].served != null) Array.Clear(fs.assemblerPool[poolId].served, 0, fs.assemblerPool[poolId].served.Length);
            if (fs.assemblerPool[poolId].incServed != null) Array.Clear(fs.assemblerPool[poolId].incServed, 0, fs.assemblerPool[poolId].incServed.Length);
            if (fs.assemblerPool[poolId].produced != null) Array.Clear(fs.assemblerPool[poolId].produced, 0, fs.assemblerPool[poolId].produced.Length);
            fs.assemblerPool[poolId].time = 0;
            lastSeenRecipe[index] = recipeId;

            // The sign and the inserter needs both depend on slot recipes, so they are refreshed
            // right after the recipe changes.
            RefreshHubSign();
            PushNeedsToEntity();
        }
        /// <summary>
        /// Every call bumps allocRevision, on success or failure, so the revision counts attempts.
        /// The filters are copied so later changes to the caller's array cannot alter the record.
        /// </summary>
        private void RecordAllocation(int[] filters, int inputCount, int productCount, bool ok, string reason)
        {
            if (filters != null)
            {
                allocFilters = new int[filters.Length];
                Array.Copy(filters, allocFilters, filters.Length);
            }
            else
            {
                // A failed record stores 60 zero filters, so AppendAllocationJson then lists no
                // filtered grids.
                allocFilters = new int[60];
            }
            allocInputCount = inputCount;
            allocProductCount = productCount;
            // Reserved is recorded as 2 on every call.
            allocReservedCount = 2;
            allocOk = ok;
            allocReason = reason ?? "";
            allocRevision++;
        }

        /// <summary>手写 JSON 片段：仓库真实格上限、分配的输入/产物/预留格段。</summary>
        public void AppendAllocationJson(System.Text.StringBuilder sb)
        {
            // Without a factory, size is 0, so the grids and reservedGrids lists come out empty.
            StorageComponent st = factory != null ? EnsureStorage() : null;
            int size = st != null ? Mathf.Min(st.size, st.grids.Length) : 0;
            sb.Append("{\"ok\":").Append(allocOk ? "true" : "false");
            sb.Append(",\"revision\":").Append(allocRevision);
            sb.Append(",\"size\":").Append(size);
            sb.Append(",\"inputCount\":").Append(allocInputCount);
            sb.Append(",\"productCount\":").Append(allocProductCount);
            sb.Append(",\"reservedCount\":").Append(allocReservedCount);
            if (!allocOk && !string.IsNullOrEmpty(allocReason))
            {
                // The reason is escaped by HubDebug.Escape before it is placed inside the quoted
                // string.
                sb.Append(",\"reason\":\"").Append(HubDebug.Escape(allocReason)).Append('"');
            }
            sb.Append(",\"grids\":[");
            int n = 0;
            for (int i = 0; i < size; i++)
            {
                int filter = i < allocFilters.Length ? allocFilters[i] : 0;
                if (filter > 0)
                {
                    if (n++ > 0) sb.Append(',');
                    // Role is decided by index alone: grids below allocInputCount are inputs and
                    // all other filtered grids are products. This matches the inputs-first order
                    // from TryPlanAllocation.
                    string role = i < allocInputCount ? "input" : "product";
                    sb.Append("{\"i\":").Append(i).Append(",\"item\":").Append(filter)
                        .Append(",\"role\":\"").Append(role).Append('"');
                    if (st != null) sb.Append(",\"count\":").Append(st.grids[i].count);
                    sb.Append('}');
                }
            }
            sb.Append("],\"reservedGrids\":[");
            // Lists the last allocReservedCount grid indices, such as 59 and 58 for size 60. The
            // bound stops before a negative index on tiny storages.
            for (int r = 0; r < allocReservedCount && size - 1 - r >= 0; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append(size - 1 - r);
            }
            sb.Append("]}");
        }

        /// <summary>仓库 + 各槽位缓冲的物品总和。</summary>
        public int DebugTotalItems()
        {
            // Storage grids are summed under the mutex; slot served and produced buffers are added
            // without it. incServed is not counted, since it holds inc points rather than items.
            int total = 0;
            StorageComponent st = factory != null ? EnsureStorage() : null;
            if (st != null)
            {
                lock (StorageMutex(st))
                {
                    int size = Mathf.Min(st.size, st.grids.Length);
                    for (int i = 0; i < size; i++)
                    {
                        if (st.grids[i].count > 0) total += st.grids[i].count;
                    }
                }
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    AssemblerComponent slot;
                    if (!TryGetSlotRef(fs, s, out slot))
                    {
                        continue;
                    }
                    if (slot.served != null) for (int k = 0; k < slot.served.Length; k++) total += slot.served[k];
                    if (slot.produced != null) for (int k = 0; k < slot.produced.Length; k++) total += slot.produced[k];
                }
            }
            return total;
        }

        public PlanetFactory Factory => factory;
        /// <summary>
        /// These two values are refreshed only when RequiredInputTypeCount runs; until then they
        /// keep the previous result.
        /// </summary>
        public int ExternalInputTypeCount => uiExternalInputCount;
        public int AllInputTypeCount => uiAllInputCount;

        /// <summary>有配方且 replicating 的槽位数。</summary>
        public int WorkingSlotCount
        {
            get
            {
                // Counts slots with a recipe whose replicating flag is set. With no factory system
                // the count is 0.
                int n = 0;
                FactorySystem fs = factory != null ? factory.factorySystem : null;
                if (fs == null)
                {
                    return 0;
                }
                for (int i = 0; i < slotIds.Length; i++)
                {
                    AssemblerComponent slot;
                    if (TryGetSlotRef(fs, i, out slot) && slot.recipeId != 0 && slot.replicating)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>有非 0 配方的槽位数。</summary>
        public int OccupiedSlotCount
        {
            get
            {
                // Reads through GetSlotRecipe, so slots with stale pool entries count as empty.
                int n = 0;
                for (int i = 0; i < 8; i++)
                {
                    if (GetSlotRecipe(i) != 0) n++;
                }
                return n;
            }
        }

        /// <summary>兼容旧自检调用；不建接口池条目。</summary>
        public int InterfacePoolId => -1;

        /// <summary>
        /// The prebuild data is ignored; adding a hub is the same as Init on the given factory.
        /// </summary>
        public void OnAdded(PrebuildData data, PlanetFactory planet) { Init(planet); }

        /// <summary>通用退还：物品送回玩家背包。</summary>
        internal static void GiveToPlayer(Player player, int itemId, int count, int objId)
        {
            // Returns silently for a null player or a non-positive id or count. Only the amount
            // the package accepted is shown in the pickup display. Exceptions are logged and
            // swallowed, so callers always carry on.
            if (player == null || itemId <= 0 || count <= 0)
            {
                return;
            }
            try
            {
                int added = player.TryAddItemToPackage(itemId, count, 0, true, objId, false);
                if (added > 0)
                {
                    UIItemup.Up(itemId, added);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("退还物品失败 item=" + itemId + "：" + e.Message);
            }
        }

        /// <summary>把枢纽实体的 SignData 改成与当前槽位配方一致（图标 = 第一个非 0 配方，计数 = 有配方的槽位数）。</summary>
        private void RefreshHubSign()
        {
            // Skips hubs whose entity is no longer a live hub entity, or whose sign pool is
            // missing or too short.
            if (factory == null || entityId <= 0 || !IsAlive())
            {
                return;
            }
            SignData[] signs = factory.entitySignPool;
            if (signs == null || entityId >= signs.Length)
            {
                return;
            }

            int firstRecipe = 0;
            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                int r = GetSlotRecipe(i);
                if (r != 0)
                {
                    if (firstRecipe == 0) firstRecipe = r;
                    count++;
                }
            }

            // Any non-zero signType is forced to 0 on every call; only the first 120 such resets
            // per hub are logged.
            if (signs[entityId].signType != 0U)
            {
                // 压制日志：只记前 120 次。
                if (signLogCount < 120)
                {
                    signLogCount++;
                    Plugin.Log.LogInfo("[sign] 枢纽实体 signType=" + signs[entityId].signType + " → 压制为 0（隐藏）");
                }
                signs[entityId].signType = 0U;
            }
            // 仅在有差异时写入
            if (signs[entityId].count0 != count || lastSignFirst != firstRecipe)
            {
                lastSignFirst = firstRecipe;
                // Icon type 2 is used only when a recipe exists; with no recipe both the type and
                // the icon id are 0.
                signs[entityId].iconType = (uint)(firstRecipe > 0 ? 2 : 0);
                signs[entityId].iconId0 = (uint)firstRecipe;  // 用第一个非 0 配方作图标
                signs[entityId].count0 = count;
            }
        }

        /// <summary>
        /// Returns the live storage linked from the entity and refreshes the cached storage field.
        /// When the link is missing or stale, it creates a 60-grid storage. Any exception yields
        /// null.
        /// </summary>
        private StorageComponent EnsureStorage()
        {
            try
            {
                if (factory == null || factory.entityPool == null || factory.factoryStorage == null
                    || entityId <= 0 || entityId >= factory.entityPool.Length)
                {
                    return null;
                }
                StorageComponent[] pool = factory.factoryStorage.storagePool;
                int sid = factory.entityPool[entityId].storageId;
                // The pool entry must be non-null and carry its own index as id; otherwise the
                // link is treated as stale and a new storage is built.
                if (sid > 0 && pool != null && sid < pool.Length && pool[sid] != null && pool[sid].id == sid)
                {
                    storage = pool[sid];
                    return storage;
                }
                // 补建失败必须返回 null，不能返回残留的 storage 引用。
                StorageComponent created = factory.factoryStorage.NewStorageComponent(entityId, 60);
                if (created == null)
                {
                    Plugin.Log.LogError("[P0] 枢纽实体 " + entityId + " 补建储藏组件失败（返回空）");
                    return null;
                }
                storage = created;
                // An InitConn failure is only logged, and the new storage is still returned.
                try { created.InitConn(); } catch (Exception iex) { Plugin.Log.LogWarning("[P0] 储藏组件 InitConn 失败：" + iex.Message); }
                Plugin.Log.LogInfo($"[P0] 为枢纽实体 {entityId} 补建储藏组件：storageId={factory.entityPool[entityId].storageId}，size={created.size}");
                return storage;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[P0] EnsureStorage 异常：" + e);
                return null;
            }
        }

        /// <summary>让枢纽实体不再指向任何装配组件。</summary>
        private void DetachEntityAssembler()
        {
            // Does nothing when the entity index is out of range; otherwise the entity's
            // assemblerId ends up 0.
            if (factory == null || factory.entityPool == null || entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                return;
            }
            if (factory.entityPool[entityId].assemblerId != 0)
            {
                factory.entityPool[entityId].assemblerId = 0;
            }
        }

        /// <summary>只读诊断：导出全部运行态（仓库格、槽位、分配摘要、需求广告、分拣器计数）。</summary>
        public void AppendDebugJson(System.Text.StringBuilder sb)
        {
            // An out-of-range entity yields a default EntityData, so its ids and position print as
            // zeros instead of throwing.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            EntityData entity = (factory != null && factory.entityPool != null
                                 && entityId > 0 && entityId < factory.entityPool.Length)
                                ? factory.entityPool[entityId] : default(EntityData);
            sb.Append("{\"entityId\":").Append(entityId);
            sb.Append(",\"planet\":").Append(factory != null && factory.planet != null ? factory.planet.id : -1);
            sb.Append(",\"protoId\":").Append(entity.protoId);
            sb.Append(",\"assemblerId\":").Append(entity.assemblerId);
            sb.Append(",\"storageId\":").Append(entity.storageId);
            sb.Append(",\"powerConId\":").Append(entity.powerConId);
            sb.Append(",\"pos\":[");
            HubDebug.AppendFloat(sb, entity.pos.x);
            sb.Append(',');
            HubDebug.AppendFloat(sb, entity.pos.y);
            sb.Append(',');
            HubDebug.AppendFloat(sb, entity.pos.z);
            sb.Append("],\"storage\":");
            // Reads the cached storage field and then the pool directly, without EnsureStorage, so
            // dumping state never creates a storage.
            StorageComponent st = storage;
            if (st == null && factory != null && factory.factoryStorage != null
                && factory.factoryStorage.storagePool != null && entity.storageId > 0
                && entity.storageId < factory.factoryStorage.storagePool.Length)
            {
                st = factory.factoryStorage.storagePool[entity.storageId];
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
                int n = 0;
                int limit = Math.Min(st.size, st.grids != null ? st.grids.Length : 0);
                for (int i = 0; i < limit; i++)
                {
                    StorageComponent.GRID g = st.grids[i];
                    // Grids with no item, no filter and no count are left out to keep the dump
                    // short.
                    if (g.itemId <= 0 && g.filter <= 0 && g.count <= 0) continue;
                    if (n++ > 0) sb.Append(',');
                    sb.Append("{\"i\":").Append(i);
                    sb.Append(",\"item\":").Append(g.itemId);
                    sb.Append(",\"filter\":").Append(g.filter);
                    sb.Append(",\"count\":").Append(g.count);
                    sb.Append(",\"inc\":").Append(g.inc);
                    sb.Append(",\"stack\":").Append(g.stackSize);
                    sb.Append('}');
                }
                sb.Append("]}");
            }
            sb.Append(",\"slots\":[");
            // Every one of the eight slots is printed with its pool id. The assembler fields
            // appear only when that pool entry is live.
            for (int s = 0; s < 8; s++)
            {
                if (s > 0) sb.Append(',');
                int poolId = slotIds[s];
                sb.Append("{\"i\":").Append(s).Append(",\"pool\":").Append(poolId);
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
            // The allocation summary is nested as its own object with the same format as
            // AppendAllocationJson.
            AppendAllocationJson(sb);
            sb.Append(",\"needs\":");
            HubDebug.AppendIntArray(sb, BuildAdvertisedNeeds());
            int targets;
            int care = CountCareInserters(out targets);
            sb.Append(",\"careInserters\":").Append(care).Append(",\"inserterTargets\":").Append(targets);
            sb.Append('}');
        }

        /// <summary>
        /// Keeps slotIds[index] pointing at a usable pool entry and creates one only when the
        /// current id is not usable.
        /// </summary>
        private void EnsureSlot(int index)
        {
            if (factory == null || factory.factorySystem == null)
            {
                return;
            }
            FactorySystem fs = factory.factorySystem;
            if (index < 0 || index >= 8)
            {
                return;
            }
            int poolId = slotIds[index];
            // 池位仍有效时直接沿用。
            if (poolId > 0 && poolId < fs.assemblerPool.Length && fs.assemblerPool[poolId].id == poolId
                && (fs.assemblerPool[poolId].entityId == entityId || (HubConst.StorageMode && fs.assemblerPool[poolId].entityId == 0)))
            {
                if (HubConst.StorageMode) fs.assemblerPool[poolId].pcId = hubPcId;
                return;
            }
            if (HubConst.StorageMode)
            {
                // 新建组件后还原实体上的 assemblerId，并把组件从实体脱离。
                int savedAssembler = factory.entityPool[entityId].assemblerId;
                int scratchId = fs.NewAssemblerComponent(entityId, 10000);
                factory.entityPool[entityId].assemblerId = savedAssembler;
                if (scratchId <= 0)
                {
                    Plugin.Log.LogError($"[P0] 枢纽槽位 {index} 分配 assemblerPool 组件失败（返回 {scratchId}），该槽位本次不可用。");
                    return;
                }
                // In storage mode the new entry is detached from the entity and bound to the hub's
                // power consumer.
                fs.assemblerPool[scratchId].entityId = 0;
                fs.assemblerPool[scratchId].pcId = hubPcId;
                slotIds[index] = scratchId;
                Plugin.Log.LogInfo($"[P0] 槽位 {index} 组件已脱离实体：pool={scratchId}，entityId=0，pcId={hubPcId}");
                return;
            }

            // Outside storage mode the new entry keeps the hub's entityId, which is the condition
            // the reuse check above accepts.
            int previousAssemblerId = factory.entityPool[entityId].assemblerId;
            poolId = fs.NewAssemblerComponent(entityId, 10000);
            if (poolId <= 0)
            {
                Plugin.Log.LogError($"枢纽槽位 {index} 分配 assemblerPool 组件失败（返回 {poolId}），该槽位本次不可用。");
                return;
            }
            factory.entityPool[entityId].assemblerId = previousAssemblerId;
            fs.assemblerPool[poolId].pcId = hubPcId;
            slotIds[index] = poolId;
        }

        /// <summary>
        /// Logs the hub's slot ids and recipes, and every pool entry owned by this entity in the
        /// form id:recipe:served length. It also logs details of the entity's own assembler entry
        /// and whether any slot shares that entry. Any exception is logged instead of thrown.
        /// </summary>
        private void LogInitDiag(string tag)
        {
            try
            {
                FactorySystem fs = factory != null ? factory.factorySystem : null;
                if (fs == null)
                {
                    Plugin.Log.LogInfo("[F1] " + tag + "：factorySystem=null");
                    return;
                }
                int entAsm = factory.entityPool[entityId].assemblerId;
                System.Text.StringBuilder sb = new System.Text.StringBuilder(320);
                sb.Append("[F1] ").Append(tag)
                  .Append("：entityPool.assemblerId=").Append(entAsm)
                  .Append("，assemblerCursor=").Append(fs.assemblerCursor)
                  .Append("，slotIds=[");
                for (int s = 0; s < 8; s++)
                {
                    if (s > 0) sb.Append(',');
                    sb.Append(slotIds[s]);
                }
                sb.Append("]，slotRecipes=[");
                for (int s = 0; s < 8; s++)
                {
                    if (s > 0) sb.Append(',');
                    sb.Append(GetSlotRecipe(s));
                }
                sb.Append(']');
                sb.Append("，同实体组件=[");
                bool firstA = true;
                // Only pool indices below assemblerCursor are scanned; index 0 is skipped.
                int scanUpper = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                for (int i = 1; i < scanUpper; i++)
                {
                    if (fs.assemblerPool[i].id == i && fs.assemblerPool[i].entityId == entityId)
                    {
                        if (!firstA) sb.Append(',');
                        firstA = false;
                        sb.Append(i).Append(':').Append(fs.assemblerPool[i].recipeId)
                          .Append(':').Append(fs.assemblerPool[i].served == null ? -1 : fs.assemblerPool[i].served.Length);
                    }
                }
                sb.Append(']');
                int freeAssembler = -1;
                for (int i = 1; i < scanUpper; i++)
                {
                    // The candidate is the first entry owned by this entity, other than the
                    // entity's own assembler, with no recipe and no served array.
                    if (fs.assemblerPool[i].id == i && fs.assemblerPool[i].entityId == entityId
                        && i != entAsm && fs.assemblerPool[i].recipeId == 0 && fs.assemblerPool[i].served == null)
                    {
                        freeAssembler = i;
                        break;
                    }
                }
                if (entAsm > 0 && entAsm < fs.assemblerPool.Length && fs.assemblerPool[entAsm].id == entAsm)
                {
                    AssemblerComponent a = fs.assemblerPool[entAsm];
                    sb.Append("，接口有效性：id=").Append(entAsm)
                      .Append(" recipeId=").Append(a.recipeId)
                      .Append(" entityId=").Append(a.entityId)
                      .Append(" servedLen=").Append(a.served == null ? -1 : a.served.Length)
                      .Append(" needsLen=").Append(a.needs == null ? -1 : a.needs.Length)
                      .Append(" assemblerId字段=").Append(factory.entityPool[entityId].assemblerId)
                      .Append(" entityNeeds同引用=");
                    bool needsSame = false;
                    try
                    {
                        int[][] en = factory.entityNeeds;
                        needsSame = en != null && entityId > 0 && entityId < en.Length && en[entityId] == a.needs;
                    }
                    catch { }
                    sb.Append(needsSame);
                }
                sb.Append("，原生装配候选(recipeId=0且served=null)=").Append(freeAssembler);
                bool conflict = false;
                for (int s = 0; s < 8; s++)
                {
                    if (slotIds[s] == entAsm) conflict = true;
                }
                sb.Append("，接口位与槽位冲突=").Append(conflict);
                if (conflict)
                {
                    Plugin.Log.LogInfo(sb.ToString());
                }
                else
                {
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("[F1] 诊断日志失败：" + e.Message);
            }
        }

        /// <summary>读取某槽位当前配方。</summary>
        public int GetSlotRecipe(int index)
        {
            // Returns 0 when the factory, slot index or pool entry is invalid, which callers treat
            // the same as an empty slot.
            AssemblerComponent slot;
            if (!TryGetSlotRef(factory != null ? factory.factorySystem : null, index, out slot))
            {
                return 0;
            }
            return slot.recipeId;
        }

        public int GetSlotPoolId(int index)
        {
            // Returns -1 for an index outside slotIds and 0 for a slot with no entry yet.
            if (slotIds == null || index < 0 || index >= slotIds.Length)
            {
                return -1;
            }
            return slotIds[index];
        }

        /// <summary>枢纽是否仍绑定在合法的枢纽实体上。</summary>
        public bool IsAlive()
        {
            // A hub is alive only if its entity index is in range, the entry still has that id,
            // and the entity's prototype is the hub item. A lookup exception counts as not alive.
            if (factory == null || factory.entityPool == null)
            {
                return false;
            }
            if (entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                return false;
            }
            if (factory.entityPool[entityId].id != entityId)
            {
                return false;
            }
            try
            {
                ItemProto p = LDB.items.Select(factory.entityPool[entityId].protoId);
                return p != null && p.ID == HubConst.RuntimeItemId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false, with a default slot, whenever the factory is unbound or the pool entry is
        /// invalid.
        /// </summary>
        public bool TryGetSlot(int index, out AssemblerComponent slot)
        {
            return TryGetSlotRef(factory != null ? factory.factorySystem : null, index, out slot);
        }

        /// <summary>
        /// Checks run in order: slot index range, pool id positive and in range, then the entry's
        /// id must equal its index.
        /// </summary>
        private bool TryGetSlotRef(FactorySystem fs, int index, out AssemblerComponent slot)
        {
            slot = default(AssemblerComponent);
            if (fs == null || slotIds == null || index < 0 || index >= slotIds.Length)
            {
                return false;
            }
            int poolId = slotIds[index];
            if (poolId <= 0 || fs.assemblerPool == null || poolId >= fs.assemblerPool.Length)
            {
                return false;
            }
            if (fs.assemblerPool[poolId].id != poolId)
            {
                return false;
            }
            slot = fs.assemblerPool[poolId];
            return true;
        }

        /// <summary>备料目标量：requireCounts[k] × 倍数，且不低于下限。</summary>
        private static int ServedHoldSizeAt(int[] requireCounts, int k)
        {
            // A missing count, or one below 1, is treated as 1. With a count of 2, the target is
            // the larger of 2 × HoldMul and HoldFloor.
            int rc = (k < requireCounts.Length) ? requireCounts[k] : 1;
            if (rc < 1) rc = 1;
            return Mathf.Max(rc * HotTune.HoldMul, HotTune.HoldFloor);
        }

        /// <summary>
        /// Copies the slot value back into its pool entry; callers do this after changing a slot
        /// obtained from TryGetSlotRef. Out-of-range ids are ignored.
        /// </summary>
        private void WriteSlot(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            int poolId = slotIds[index];
            if (poolId > 0 && fs.assemblerPool != null && poolId < fs.assemblerPool.Length)
            {
                fs.assemblerPool[poolId] = slot;
            }
        }

        /// <summary>
        /// 给枢纽实体的耗电组件写入声明功率（工作 360000/tick，待机 7200/tick）。
        /// </summary>
        public void ApplyHubEnergyDeclaration()
        {
            // hubPcId is read from the entity on first use. The two energy values are written only
            // when the consumer entry is live and its id matches.
            if (factory == null)
            {
                return;
            }
            if (hubPcId <= 0)
            {
                hubPcId = factory.entityPool[this.entityId].powerConId;
            }
            if (hubPcId > 0)
            {
                PowerConsumerComponent[] cp = factory.powerSystem.consumerPool;
                if (cp != null && hubPcId < cp.Length && cp[hubPcId].id == hubPcId)
                {
                    cp[hubPcId].workEnergyPerTick = 360000L;
                    cp[hubPcId].idleEnergyPerTick = 7200L;
                }
            }
        }

        /// <summary>
        /// Only the first length entries are searched, so arrays that are partly filled can be
        /// passed with their fill count.
        /// </summary>
        private static bool Contains(int[] arr, int length, int value)
        {
            for (int i = 0; i < length; i++)
            {
                if (arr[i] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same bounded scan as Contains, but returns the position; -1 means the value is absent.
        /// </summary>
        private static int IndexOf(int[] arr, int length, int value)
        {
            for (int i = 0; i < length; i++)
            {
                if (arr[i] == value)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Stores the Time.frameCount of the last run, so several calls in one frame do the work
        /// once.
        /// </summary>
        private int hubNormFrame = -1;  // 同一帧只归一一次
        /// <summary>
        /// Limits visual-update warnings to the first three per hub.
        /// </summary>
        private int hubNormErrorCount = 0;
        /// <summary>
        /// The hub's own animation clock, written into the entity's AnimData each frame.
        /// </summary>
        private float hubAnimTime;
        /// <summary>
        /// The first run seeds hubAnimTime from the entity's current AnimData time.
        /// </summary>
        private bool hubAnimInit;

        /// <summary>
        /// 统一枢纽实体的耗电、动画与标记；同一帧只执行一次。
        /// </summary>
        public void NormalizeVisuals()
        {
            try
            {
                if (factory == null || entityId <= 0)
                {
                    return;
                }
                FactorySystem fs = factory.factorySystem;
                if (fs == null)
                {
                    return;
                }
                AnimData[] anim = factory.entityAnimPool;
                if (anim == null || entityId >= anim.Length)
                {
                    return;
                }
                // Returns early when this frame was already handled.
                int frame = Time.frameCount;
                if (frame == hubNormFrame)
                {
                    return;
                }
                hubNormFrame = frame;

                // 工作中：任一槽位 replicating
                bool working = false;
                int firstRecipe = 0;
                int recipeCount = 0;
                for (int i = 0; i < 8; i++)
                {
                    int pid = slotIds[i];
                    if (pid <= 0 || pid >= fs.assemblerPool.Length)
                    {
                        continue;
                    }
                    AssemblerComponent a = fs.assemblerPool[pid];
                    // Detached entries (entityId 0) are this hub's slots in storage mode.
                    if (a.id != pid || (a.entityId != entityId && !(HubConst.StorageMode && a.entityId == 0)))
                    {
                        continue;
                    }
                    if (a.replicating)
                    {
                        working = true;
                    }
                    if (a.recipeId > 0)
                    {
                        if (firstRecipe == 0) firstRecipe = a.recipeId;
                        recipeCount++;
                    }
                }

                // 电网服务率；开启时按工作态设置耗电需求
                float pw = 1f;
                PowerSystem ps = factory.powerSystem;
                int pcId = factory.entityPool != null ? factory.entityPool[entityId].powerConId : 0;
                if (ps != null && ps.consumerPool != null && pcId > 0 && pcId < ps.consumerPool.Length && ps.consumerPool[pcId].id == pcId)
                {
                    PowerConsumerComponent pc = ps.consumerPool[pcId];
                    int net = pc.networkId;
                    if (ps.networkServes != null && net >= 0 && net < ps.networkServes.Length) pw = ps.networkServes[net];
                    // With PowerFix on, missing work or idle energy is filled with the declared
                    // values. The required energy is then set from the working state and the
                    // consumer is written back to the pool.
                    if (HotTune.PowerFix)
                    {
                        if (pc.workEnergyPerTick <= 0L) pc.workEnergyPerTick = 360000L;
                        if (pc.idleEnergyPerTick <= 0L) pc.idleEnergyPerTick = 7200L;
                        pc.SetRequiredEnergy(working, 1000);
                        ps.consumerPool[pcId] = pc;
                    }
                }

                // 动画：按时间推进，工作时循环，停工时回到起点
                if (HotTune.AnimFix)
                {
                    AnimData ad = anim[entityId];
                    if (!hubAnimInit)
                    {
                        hubAnimInit = true;
                        hubAnimTime = ad.time;
                    }
                    // One frame is 1/60 of a second scaled by power, so at 50% service the
                    // animation advances half as fast.
                    float dt = 0.016666668f * pw;
                    uint wantState = working ? 1u : 0u;
                    if (wantState == 1u)
                    {
                        hubAnimTime += dt;
                        float cycle = ad.prepare_length + ad.working_length;
                        // Past the end of a cycle, the clock steps back one working length, so it
                        // loops inside the working phase. With prepare 1 and working 2, a time of
                        // 3.01 becomes 1.01.
                        if (cycle > 0.001f && hubAnimTime > cycle)
                        {
                            if (ad.working_length > 0.001f) hubAnimTime -= ad.working_length; else hubAnimTime = ad.prepare_length;
                        }
                    }
                    else if (hubAnimTime > 0f)
                    {
                        // When stopped inside the prepare phase, the clock winds back to zero.
                        // When stopped past it, the clock runs forward to the cycle end, snaps to
                        // the prepare length, and winds back on later frames.
                        if (hubAnimTime <= ad.prepare_length)
                        {
                            hubAnimTime -= dt; if (hubAnimTime < 0f) hubAnimTime = 0f;
                        }
                        else
                        {
                            hubAnimTime += dt;
                            if (hubAnimTime > ad.prepare_length + ad.working_length) hubAnimTime = ad.prepare_length;
                        }
                    }
                    ad.state = wantState;
                    ad.power = pw;
                    ad.time = hubAnimTime;
                    anim[entityId] = ad;
                }

                // 标记：压制 signType，图标与计数随槽位配方
                int firstSign = firstRecipe;
                int countThis = recipeCount;
                SignData[] signs = factory.entitySignPool;
                if (signs != null && entityId < signs.Length)
                {
                    if (signs[entityId].signType != 0U)
                    {
                        signs[entityId].signType = 0U;
                    }
                    if (signs[entityId].iconType != (uint)(firstSign > 0 ? 2 : 0)
                        || (int)signs[entityId].iconId0 != firstSign || signs[entityId].count0 != countThis)
                    {
                        signs[entityId].iconType = (uint)(firstSign > 0 ? 2 : 0);
                        signs[entityId].iconId0 = (uint)firstSign;  // 用第一个非 0 槽位配方作图标
                        signs[entityId].count0 = countThis;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends this frame's update; only the first three are logged.
                if (hubNormErrorCount < 3)
                {
                    hubNormErrorCount++;
                    Plugin.Log.LogWarning("[visual] 归一失败：" + e.Message);
                }
            }
        }

        // ---------- 存档 / 蓝图粘贴 ----------

        /// <summary>导出 8 个槽位的配方（供存档）。</summary>
        public int[] ExportRecipes()
        {
            // Slots that are empty or have stale entries export as 0.
            int[] r = new int[8];
            for (int i = 0; i < 8; i++)
            {
                r[i] = GetSlotRecipe(i);
            }
            return r;
        }

        public int[] ExportSlotPoolIds()
        {
            // Each entry is the slot's current pool id, or 0 when it has none.
            int[] ids = new int[8];
            for (int i = 0; i < 8; i++)
            {
                ids[i] = GetSlotPoolId(i);
            }
            return ids;
        }

        /// <summary>同局重载：沿用存档中的 assembler 下标；缺失/冲突的格子留给 Init 重建。</summary>
        public void AdoptSlotPoolIds(int[] ids)
        {
            if (ids == null || factory == null || factory.factorySystem == null)
            {
                return;
            }
            FactorySystem fs = factory.factorySystem;
            if (fs.assemblerPool == null)
            {
                return;
            }
            int adopted = 0;
            for (int i = 0; i < 8 && i < ids.Length; i++)
            {
                int p = ids[i];
                // Accepts a saved id only if the entry is live and not bound to any entity. Other
                // ids leave the slot as it is, for Init to fill.
                if (p > 0 && p < fs.assemblerPool.Length && fs.assemblerPool[p].id == p && fs.assemblerPool[p].entityId <= 0)
                {
                    slotIds[i] = p;
                    adopted++;
                }
            }
            if (adopted > 0)
            {
                Plugin.Log.LogInfo($"[save] 实体 {entityId}：按存档槽位下标重连 {adopted} 个配方槽");
            }
        }

        /// <summary>读档导入：只写入非 0 配方，不退旧缓存。</summary>
        public void ImportRecipes(int[] recipes)
        {
            if (recipes == null)
            {
                return;
            }
            // Zero ids are skipped, so those slots keep whatever recipe they already have. Each
            // non-zero id runs a full plan and apply through SetSlotRecipe without refunds,
            // followed by one rebuild of the whole layout.
            for (int i = 0; i < 8 && i < recipes.Length; i++)
            {
                int id = recipes[i];
                if (id > 0)
                {
                    SetSlotRecipe(i, id, false);
                }
            }
            string reason;
            if (!TryRebuildAllocation(out reason) && !string.IsNullOrEmpty(reason))
            {
                Plugin.Log.LogWarning(string.Format("[alloc] 实体 {0} 读档恢复配方后重建分配失败：", entityId) + reason);
            }
        }

        /// <summary>
        /// 粘贴恢复：与 ImportRecipes 不同，空槽（recipes[i]==0）也会被显式设为 0。
        /// 返回实际应用到的槽数；recipes==null 时不做任何事（保持当前配方）。
        /// </summary>
        public int ApplyRecipesExact(int[] recipes)
        {
            if (factory == null || recipes == null)
            {
                return 0;
            }
            FactorySystem fs = factory.factorySystem;
            if (fs == null)
            {
                return 0;
            }
            GameHistoryData history = GameMain.history;
            Player mainPlayer = GameMain.mainPlayer;
            int applied = 0;
            int skippedLocked = 0;
            // Handles all eight slots, reading missing entries as 0.
            for (int i = 0; i < 8; i++)
            {
                int recipeId = i < recipes.Length ? recipes[i] : 0;
                if (recipeId < 0)
                {
                    recipeId = 0; // 负数按空槽处理
                }
                // Locked recipes are skipped and are not counted in applied.
                if (recipeId > 0 && history != null && !history.RecipeUnlocked(recipeId))
                {
                    // 未解锁的配方不粘贴，跳过该槽并计数。
                    skippedLocked++;
                    continue;
                }
                // 先退还旧配方的缓存物品再换配方
                int poolId = GetSlotPoolId(i);
                if (poolId > 0 && poolId < fs.assemblerPool.Length
                    && fs.assemblerPool[poolId].recipeId > 0 && mainPlayer != null)
                {
                    // Old buffers go straight to the player through the game's own take-back.
                    // SetSlotRecipe below then runs its own refund on the slot.
                    try { fs.TakeBackItems_Assembler(mainPlayer, poolId); }
                    catch (Exception e) { Plugin.Log.LogWarning("粘贴前退还槽位 " + i + " 的缓存物品失败：" + e.Message); }
                }
                // applied counts every slot passed to SetSlotRecipe, whether or not the change was
                // accepted.
                SetSlotRecipe(i, recipeId, true);
                applied++;
            }
            if (skippedLocked > 0)
            {
                Plugin.Log.LogInfo("[copypaste] 有 " + skippedLocked + " 条配方尚未解锁，已跳过对应槽位");
            }
            string reason;
            if (!TryRebuildAllocation(out reason) && !string.IsNullOrEmpty(reason))
            {
                Plugin.Log.LogWarning(string.Format("[alloc] 实体 {0} 粘贴恢复配方后重建分配失败：", entityId) + reason);
            }
            return applied;
        }

        // ---------- 共享仓库驱动 ----------

        /// <summary>
        /// 仓库驱动：按原料目标量从仓库补给各槽位，再把槽位产物放进对应筛选格。
        /// </summary>
        public int StorageTick()
        {
            // Returns the number of product items moved into storage on this tick. Slots without a
            // recipe or execute data are skipped.
            StorageComponent st = EnsureStorage();
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (st == null || fs == null)
            {
                return 0;
            }
            int pushed = 0;
            // Feeding and pushing for every slot share one lock, so storage counts cannot change
            // between the two steps of a slot.
            lock (StorageMutex(st))
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    AssemblerComponent slot;
                    if (!TryGetSlotRef(fs, s, out slot) || slot.recipeId == 0 || slot.recipeExecuteData == null)
                    {
                        continue;
                    }
                    FeedSlotFromStorage(st, s, ref slot);
                    pushed += PushSlotProductsToStorage(st, s, ref slot);
                }
                // Resets lastFullItem to -1 after every tick, whether or not anything moved.
                st.lastFullItem = -1;
            }
            // Only the first three ticks of each hub are logged.
            if (feederTickLogs < 3)
            {
                feederTickLogs++;
                Plugin.Log.LogInfo($"[P1] 仓库驱动 tick：实体 {entityId}，size={st.size}，本 tick 入库 {pushed}");
            }
            return pushed;
        }
        private int feederTickLogs;
        private readonly object feederMutexFallback = new object();
        /// <summary>
        /// Locks on the factory's mutex for the storage's entity, shared with other code that uses
        /// that array. Without one, it falls back to a per-hub object, which only orders calls on
        /// this hub. C# locks can be re-entered, so nested locking from StorageTick is allowed.
        /// </summary>
        private object StorageMutex(StorageComponent st)
        {
            if (factory != null && factory.entityMutexs != null && st != null)
            {
                int sid = st.entityId;
                if (sid > 0 && sid < factory.entityMutexs.Length && factory.entityMutexs[sid] != null)
                {
                    return factory.entityMutexs[sid];
                }
            }
            return feederMutexFallback;
        }
        /// <summary>
        /// For each ingredient, asks storage for the gap between the target hold and what is
        /// served. With a hold of 20 and 7 served, it asks for 13. TakeItem may return fewer, and
        /// the returned inc is added to incServed.
        /// </summary>
        private void FeedSlotFromStorage(StorageComponent st, int index, ref AssemblerComponent slot)
        {
            int[] req = slot.recipeExecuteData.requires;
            int[] reqCounts = slot.recipeExecuteData.requireCounts;
            if (req == null || slot.served == null)
            {
                return;
            }
            bool any = false;
            for (int k = 0; k < req.Length && k < slot.served.Length; k++)
            {
                int itemId = req[k];
                if (itemId <= 0)
                {
                    continue;
                }
                int hold = ServedHoldSizeAt(reqCounts, k);
                int need = hold - slot.served[k];
                if (need <= 0)
                {
                    continue;
                }
                int gotInc;
                int got = st.TakeItem(itemId, need, out gotInc);
                if (got > 0)
                {
                    slot.served[k] += got;
                    if (slot.incServed != null && k < slot.incServed.Length)
                    {
                        slot.incServed[k] += gotInc;
                    }
                    any = true;
                }
            }
            // The slot is written back only if anything was taken.
            if (any)
            {
                WriteSlot(factory.factorySystem, index, ref slot);
            }
        }
        // 产物只放进对应筛选格的第一个未满格，不超过格上限
        private int AddProductToFilteredGrid(StorageComponent st, int itemId, int count)
        {
            // Adds to the first matching filter grid that has space, and only to that one grid per
            // call. With a stack of 100, a count of 95 and 10 offered, it adds 5 and returns 5;
            // the rest stays in produced for a later tick. No inc is added.
            if (st == null || st.grids == null || itemId <= 0 || count <= 0)
            {
                return 0;
            }
            lock (StorageMutex(st))
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                for (int i = 0; i < size; i++)
                {
                    if (st.grids[i].filter != itemId)
                    {
                        continue;
                    }
                    int stack = st.grids[i].stackSize > 0 ? st.grids[i].stackSize : 1;
                    if (st.grids[i].count < stack)
                    {
                        int space = stack - st.grids[i].count;
                        int add = Mathf.Min(count, space);
                        // itemId is set because a filtered grid can be empty with itemId 0, as
                        // after the clear in TryApplyAllocation.
                        st.grids[i].itemId = itemId;
                        st.grids[i].count += add;
                        st.lastFullItem = -1;
                        st.NotifyStorageChange();
                        return add;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Subtracts whatever was stored from produced and returns the total stored for this slot.
        /// </summary>
        private int PushSlotProductsToStorage(StorageComponent st, int index, ref AssemblerComponent slot)
        {
            int[] prod = slot.recipeExecuteData.products;
            if (prod == null || slot.produced == null)
            {
                return 0;
            }
            int pushed = 0;
            for (int k = 0; k < prod.Length && k < slot.produced.Length; k++)
            {
                int itemId = prod[k];
                int c = slot.produced[k];
                if (itemId <= 0 || c <= 0)
                {
                    continue;
                }
                int added = AddProductToFilteredGrid(st, itemId, c);
                if (added > 0)
                {
                    slot.produced[k] -= added;
                    pushed += added;
                }
            }
            if (pushed > 0)
            {
                WriteSlot(factory.factorySystem, index, ref slot);
            }
            return pushed;
        }

        /// <summary>
        /// Matches on itemId, not filter, so stock in shared grids is counted too. It takes no lock
        /// itself; callers hold the mutex.
        /// </summary>
        private int CountGrids(StorageComponent st, int itemId)
        {
            if (st == null || st.grids == null || itemId <= 0)
            {
                return 0;
            }
            int sum = 0;
            int size = Mathf.Min(st.size, st.grids.Length);
            for (int i = 0; i < size; i++)
            {
                if (st.grids[i].count > 0 && st.grids[i].itemId == itemId)
                {
                    sum += st.grids[i].count;
                }
            }
            return sum;
        }

        /// <summary>从仓库取指定物品，inc 随物品一起带出。</summary>
        private int TakeFromStorage(int itemId, int max, out int inc)
        {
            // Takes from any grid holding the item; inc is whatever TakeItem reports for the items
            // taken.
            inc = 0;
            if (itemId <= 0 || max <= 0)
            {
                return 0;
            }
            StorageComponent st = EnsureStorage();
            if (st == null)
            {
                return 0;
            }
            lock (StorageMutex(st))
            {
                int got = st.TakeItem(itemId, max, out inc);
                if (got > 0)
                {
                    st.lastFullItem = -1;
                }
                return got;
            }
        }

        /// <summary>向仓库入库指定物品，inc 是随该物品入库的增产点。返回实际入库数。</summary>
        private int AddToStorage(int itemId, int count, int inc)
        {
            // AddItem may place the items in filter grids or shared grids. realInc is discarded,
            // and the return value is the amount stored.
            if (itemId <= 0 || count <= 0)
            {
                return 0;
            }
            StorageComponent st = EnsureStorage();
            if (st == null)
            {
                return 0;
            }
            lock (StorageMutex(st))
            {
                int realInc;
                int added = st.AddItem(itemId, count, inc, out realInc, false);
                if (added > 0)
                {
                    st.lastFullItem = -1;
                }
                return added;
            }
        }

        /// <summary>该物品在枢纽内的可用量（仓库 + 槽位 served）。</summary>
        public int GetHubStock(int itemId)
        {
            return HubBuffered(itemId);
        }

        /// <summary>仓库中的数量 + 各槽位 served 中该物品的数量。</summary>
        private int HubBuffered(int itemId)
        {
            // Counts storage stock plus served amounts in slots whose recipe needs this item.
            // Produced buffers are not included.
            int sum = 0;
            if (itemId > 0)
            {
                StorageComponent st = EnsureStorage();
                if (st != null)
                {
                    lock (StorageMutex(st))
                    {
                        sum += CountGrids(st, itemId);
                    }
                }
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null)
            {
                return sum;
            }
            for (int s = 0; s < slotIds.Length; s++)
            {
                AssemblerComponent slot;
                if (!TryGetSlotRef(fs, s, out slot) || slot.recipeExecuteData == null || slot.served == null)
                {
                    continue;
                }
                int[] req = slot.recipeExecuteData.requires;
                if (req == null)
                {
                    continue;
                }
                for (int k = 0; k < req.Length && k < slot.served.Length; k++)
                {
                    if (req[k] == itemId)
                    {
                        sum += slot.served[k];
                    }
                }
            }
            return sum;
        }

        // ---------- 产物接口（供物流塔出货） ----------

        /// <summary>
        /// 收集各槽 produced 里的产物种类及数量，再加上仓库中这些产物的库存（只读，不改动任何状态）。
        /// 返回不同物品种类数（&lt;= max），并把 items/counts 前 max 个位置填好。
        /// </summary>
        public int CollectProducts(int[] items, int[] counts, int max)
        {
            // Rejects the request when either array is shorter than max. Once max distinct
            // products have been listed, further new ids are dropped, but listed ones keep
            // accumulating. Storage stock is added afterwards, only for listed items. Entries from
            // n to max-1 are zeroed.
            if (items == null || counts == null || max <= 0 || items.Length < max || counts.Length < max)
            {
                return 0;
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            int n = 0;
            // 槽位 produced：按物品合并计数
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    AssemblerComponent slot;
                    if (!TryGetSlotRef(fs, s, out slot) || slot.recipeExecuteData == null || slot.produced == null)
                    {
                        continue;
                    }
                    int[] prod = slot.recipeExecuteData.products;
                    if (prod == null)
                    {
                        continue;
                    }
                    int pc = Mathf.Min(prod.Length, slot.produced.Length);
                    for (int k = 0; k < pc; k++)
                    {
                        int id = prod[k];
                        if (id <= 0)
                        {
                            continue;
                        }
                        int idx = IndexOf(items, n, id);
                        if (idx < 0)
                        {
                            if (n >= max)
                            {
                                continue;
                            }
                            idx = n;
                            items[n] = id;
                            counts[n] = 0;
                            n++;
                        }
                        counts[idx] += slot.produced[k];
                    }
                }
            }
            // 仓库中的同种产物
            StorageComponent st = EnsureStorage();
            if (st != null)
            {
                lock (StorageMutex(st))
                {
                    for (int i = 0; i < n; i++)
                    {
                        counts[i] += CountGrids(st, items[i]);
                    }
                }
            }
            for (int i = n; i < max; i++)
            {
                items[i] = 0;
                counts[i] = 0;
            }
            return n;
        }

        // ---------- 输入需求 / 共享仓库入库与出库 ----------

        /// <summary>计算枢纽需要的所有输入类型数量（所有配方的并集），并统计外部输入与缺货输入。</summary>
        public int RequiredInputTypeCount()
        {
            // Rebuilds the union of ingredients across slots, up to 48 types in slot order. It
            // then counts external inputs and records, up to 16, those external inputs with zero
            // stock.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            uiReqTypeCount = 0;
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    AssemblerComponent slot;
                    if (!TryGetSlotRef(fs, s, out slot) || slot.recipeExecuteData == null)
                    {
                        continue;
                    }
                    int[] req = slot.recipeExecuteData.requires;
                    if (req == null)
                    {
                        continue;
                    }
                    for (int k = 0; k < req.Length; k++)
                    {
                        int itemId = req[k];
                        if (itemId > 0 && uiReqTypeCount < uiReqTypes.Length && !Contains(uiReqTypes, uiReqTypeCount, itemId))
                        {
                            uiReqTypes[uiReqTypeCount++] = itemId;
                        }
                    }
                }
            }
            uiAllInputCount = uiReqTypeCount;
            StorageComponent st = EnsureStorage();
            // uiExternalInputCount = 不是任一槽位产物的输入类型数（必须外部补给）
            // uiUnadvExternalCount = 其中仓库库存为 0 的
            uiExternalInputCount = 0;
            uiUnadvExternalCount = 0;
            for (int i = 0; i < uiReqTypeCount; i++)
            {
                int itemId = uiReqTypes[i];
                if (!IsSlotProductItem(itemId))
                {
                    uiExternalInputCount++;
                    int stock = 0;
                    // Each stock lookup takes the storage mutex separately.
                    if (st != null) lock (StorageMutex(st)) { stock = CountGrids(st, itemId); }
                    if (stock <= 0 && uiUnadvExternalCount < uiUnadvExternalIds.Length)
                    {
                        uiUnadvExternalIds[uiUnadvExternalCount++] = itemId;
                    }
                }
            }
            return uiReqTypeCount;
        }

        /// <summary>返回所有输入类型(供 UI 广播全部)。</summary>
        public int FillRequiredInputs(int[] items, int max)
        {
            // Refreshes the input list first, then copies the smallest of max, the type count and
            // items.Length.
            if (items == null || max <= 0)
            {
                return 0;
            }
            RequiredInputTypeCount(); // 确保 uiReqTypeCount 已填充
            int n = Mathf.Min(Mathf.Min(max, uiReqTypeCount), items.Length);
            for (int i = 0; i < n; i++)
            {
                items[i] = uiReqTypes[i];
            }
            return n;
        }

        /// <summary>物品是否是本枢纽某槽位的输入。</summary>
        public bool IsSlotInput(int itemId)
        {
            // Recomputes the whole input list on each call.
            if (itemId <= 0) return false;
            RequiredInputTypeCount();
            return IndexOf(uiReqTypes, uiReqTypeCount, itemId) >= 0;
        }

        /// <summary>物品是否是本枢纽某槽位的产物。</summary>
        private bool IsSlotProductItem(int itemId)
        {
            // Looks at every slot's product list, including slots whose recipe id is 0 but still
            // have execute data.
            if (itemId <= 0) return false;
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null) return false;
            for (int s = 0; s < slotIds.Length; s++)
            {
                AssemblerComponent slot;
                if (!TryGetSlotRef(fs, s, out slot) || slot.recipeExecuteData == null) continue;
                int[] prod = slot.recipeExecuteData.products;
                if (prod != null && IndexOf(prod, prod.Length, itemId) >= 0) return true;
            }
            return false;
        }

        /// <summary>物品是否是枢纽的外部输入（是输入且不是任一槽位产物）。</summary>
        public bool IsAdvertisedItem(int itemId)
        {
            // An item made by any slot is never advertised, even if other slots consume it.
            if (itemId <= 0) return false;
            RequiredInputTypeCount();
            return IndexOf(uiReqTypes, uiReqTypeCount, itemId) >= 0 && !IsSlotProductItem(itemId);
        }

        /// <summary>返回仓库中缺货的外部输入。</summary>
        public int GetUnadvertisedExternalInputs(int[] arr, int max)
        {
            if (arr == null || max <= 0)
            {
                return 0;
            }
            // Returns external inputs that currently have no storage stock, up to the 16 recorded.
            RequiredInputTypeCount(); // 确保 uiUnadvExternalCount 已填充
            int n = Mathf.Min(Mathf.Min(max, uiUnadvExternalCount), arr.Length);
            for (int i = 0; i < n; i++)
            {
                arr[i] = uiUnadvExternalIds[i];
            }
            return n;
        }

        /// <summary>
        /// 取产物：先从仓库取，不足时从槽位产物缓冲扣除并计入。
        /// </summary>
        public int TakeProductStock(int itemId, int max)
        {
            // Takes from storage first, then from slot produced buffers in slot order. With max
            // 50, 30 in storage and 40 produced in one slot, it returns 50 and that slot keeps 20.
            // The inc from storage is discarded.
            int total = TakeFromStorage(itemId, max, out _);
            if (total >= max)
            {
                return total;
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            StorageComponent st = EnsureStorage();
            if (fs == null || st == null)
            {
                return total;
            }
            for (int s = 0; s < slotIds.Length && total < max; s++)
            {
                AssemblerComponent slot;
                if (!TryGetSlotRef(fs, s, out slot) || slot.recipeExecuteData == null || slot.produced == null)
                    continue;
                int[] prod = slot.recipeExecuteData.products;
                if (prod == null) continue;
                for (int k = 0; k < prod.Length && k < slot.produced.Length && total < max; k++)
                {
                    if (prod[k] != itemId || slot.produced[k] <= 0)
                        continue;
                    int want = Mathf.Min(slot.produced[k], max - total);
                    int added = want;
                    if (added > 0)
                    {
                        slot.produced[k] -= added;
                        total += added;
                        WriteSlot(fs, s, ref slot);
                    }
                }
            }
            return total;
        }

        /// <summary>取原料：先从仓库取，不足时从槽位原料缓冲扣除并计入。</summary>
        public int TakeStock(int itemId, int max)
        {
            // Same order as TakeProductStock, but the fallback draws on served ingredient buffers.
            // Without a storage, the loop stops at the first matching entry without taking
            // anything.
            int total = TakeFromStorage(itemId, max, out _);
            if (total >= max)
            {
                return total;
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null)
            {
                return total;
            }
            StorageComponent st = EnsureStorage();
            for (int s = 0; s < slotIds.Length && total < max; s++)
            {
                AssemblerComponent slot;
                if (!TryGetSlotRef(fs, s, out slot) || slot.recipeExecuteData == null || slot.served == null)
                    continue;
                int[] req = slot.recipeExecuteData.requires;
                if (req == null) continue;
                for (int k = 0; k < req.Length && k < slot.served.Length && total < max; k++)
                {
                    if (req[k] != itemId || slot.served[k] <= 0)
                        continue;
                    int want = Mathf.Min(slot.served[k], max - total);
                    int added = st != null ? want : 0;
                    if (added <= 0)
                    {
                        break;
                    }
                    slot.served[k] -= added;
                    total += added;
                    WriteSlot(fs, s, ref slot);
                }
            }
            return total;
        }

        /// <summary>把物品退回共享仓库（inc=0）。</summary>
        public int GiveBack(int itemId, int count)
        {
            // Stores with inc 0 and returns the amount that fit; the caller keeps the rest.
            if (itemId <= 0 || count <= 0)
            {
                return 0;
            }
            return AddToStorage(itemId, count, 0);
        }

        // ---------- 生命周期 ----------

        /// <summary>绑定工厂，补齐仓库与槽位，并重建仓库格分配。</summary>
        public void Init(PlanetFactory planet)
        {
            // Order matters: bind the factory, read the power consumer, make sure storage exists,
            // reclaim old pool entries, fill the eight slots, clear the entity's assembler link,
            // and declare power. It then absorbs outside recipe edits, rebuilds the layout from
            // the resulting recipes, and logs the result.
            factory = planet;
            if (factory == null || factory.factorySystem == null)
            {
                return;
            }
            // hubPcId is refreshed here so that slots created or reclaimed below are bound to the
            // current power consumer.
            if (entityId > 0 && factory.entityPool != null && entityId < factory.entityPool.Length)
            {
                hubPcId = factory.entityPool[entityId].powerConId;
            }
            EnsureStorage();
            // 先回收本枢纽遗留的池位，再补齐 8 个槽位；EnsureSlot 只在池位失效时重新分配。
            ReuseExistingSlots();
            for (int i = 0; i < slotIds.Length; i++)
            {
                EnsureSlot(i);
            }
            // Runs after EnsureSlot, so the entity's assemblerId is 0 even if slot creation left
            // it set.
            DetachEntityAssembler();
            ApplyHubEnergyDeclaration();
            // Runs before the rebuild so that buffers of recipes changed elsewhere are cleared
            // before the layout is planned from them.
            DetectExternalRecipeChanges();
            string reason;
            if (!TryRebuildAllocation(out reason) && !string.IsNullOrEmpty(reason))
            {
                Plugin.Log.LogWarning(string.Format("[alloc] 实体 {0} 初始化时重建分配失败：", entityId) + reason);
            }
            LogInitDiag("init");
        }

        /// <summary>
        /// 在补齐 8 个槽位之前，先回收属于本枢纽、但未被任一槽位引用的装配池位：
        /// 解绑实体并登记到空槽位，避免重复分配新池位。
        /// </summary>
        private void ReuseExistingSlots()
        {
            // Scans pool indices 1 to assemblerCursor-1 for live entries that no slot references.
            // An entry belongs to this hub if it is owned by this entity or, in storage mode,
            // detached with this hub's power consumer. Each one fills the first free slot, and the
            // scan stops once all eight slots are filled.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null || fs.assemblerPool == null)
            {
                return;
            }
            for (int i = 1; i < Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length); i++)
            {
                if (fs.assemblerPool[i].id == i && !IsSlotRegistered(i))
                {
                    bool belongs = fs.assemblerPool[i].entityId == entityId;
                    if (!belongs && HubConst.StorageMode)
                    {
                        // 已脱离实体、但耗电组件仍是本枢纽的旧槽也回收。
                        belongs = fs.assemblerPool[i].entityId == 0 && fs.assemblerPool[i].pcId == hubPcId;
                    }
                    if (belongs)
                    {
                        int emptyIdx = System.Array.IndexOf<int>(slotIds, 0);
                        if (emptyIdx < 0)
                        {
                            break; // 8 槽全满，无需再回收
                        }
                        // 清掉实体上残留的 assemblerId，并脱离实体
                        if (fs.assemblerPool[i].entityId > 0 && fs.assemblerPool[i].entityId < factory.entityPool.Length)
                        {
                            // The owning entity's assemblerId is cleared so that entity no longer
                            // points at the slot entry.
                            factory.entityPool[fs.assemblerPool[i].entityId].assemblerId = 0;
                        }
                        slotIds[emptyIdx] = i;
                        // The reclaimed recipe is taken as already seen, so
                        // DetectExternalRecipeChanges does not clear the buffers of this entry.
                        lastSeenRecipe[emptyIdx] = fs.assemblerPool[i].recipeId;
                        // Detached only in storage mode: outside it EnsureSlot keeps entries tied to the entity.
                        if (HubConst.StorageMode) fs.assemblerPool[i].entityId = 0;
                        fs.assemblerPool[i].pcId = hubPcId;
                    }
                }
            }
        }

        /// <summary>
        /// Linear check of all eight slot ids; pool id 0 matches any empty slot.
        /// </summary>
        private bool IsSlotRegistered(int poolId)
        {
            for (int i = 0; i < slotIds.Length; i++)
            {
                if (slotIds[i] == poolId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Refunds run first, while slot ids are still set. RefundAllToPlayer reaches storage
        /// through the factory field, so it must run before factory is set to null at the end.
        /// Refund failures are logged and removal continues.
        /// </summary>
        public void OnRemoved(PlanetFactory planet)
        {
            // 拆除枢纽 → 所有缓冲/库存退还给玩家
            FactorySystem fs = planet != null ? planet.factorySystem : null;
            try { RefundAllToPlayer(fs); } catch (Exception e) { Plugin.Log.LogWarning("[P1] 拆除枢纽退还物品失败（可能部分丢失）：" + e); }
            if (fs != null)
            {
                // 先清掉 slotIds 索引再释放池位
                for (int i = 0; i < slotIds.Length; i++)
                {
                    if (slotIds[i] > 0)
                    {
                        // Each pool entry is removed and its slot id cleared, so nothing later
                        // refers to a freed index.
                        fs.RemoveAssemblerComponent(slotIds[i]);
                        slotIds[i] = 0;
                    }
                }
            }
            // 实体上的 assemblerId 还原为 0
            try
            {
                if (factory != null && factory.entityPool != null && entityId > 0 && entityId < factory.entityPool.Length)
                {
                    factory.entityPool[entityId].assemblerId = 0;
                }
            }
            catch { /* 拆除时实体索引可能已被释放，不影响物品退还 */ }
            factory = null;
        }

        /// <summary>释放本枢纽的引用并清空槽位索引；不退还物品、不删除池位。</summary>
        public void Free()
        {
            // Only drops references and slot indices; stock and pool entries stay where they are.
            factory = null;
            hubPcId = 0;
            storage = null;
            if (slotIds != null) System.Array.Clear(slotIds, 0, slotIds.Length);
            if (lastSeenRecipe != null) System.Array.Clear(lastSeenRecipe, 0, lastSeenRecipe.Length);
        }

        /// <summary>检查仓库是否有空格（仅用于提示）。</summary>
        public bool HasFreeGrid()
        {
            // Any grid with no stock counts, including filtered grids waiting for their item.
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null)
            {
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            for (int i = 0; i < size; i++)
            {
                if (st.grids[i].count <= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>将枢纽槽位缓冲与仓库库存全部退还给玩家（拆除时调用）。</summary>
        private void RefundAllToPlayer(FactorySystem fs)
        {
            // Without a main player nothing is returned. Slot buffers are first moved into
            // storage, or to the player when storage is full; then all storage stock goes to the
            // player. In the end both reach the player.
            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                return;
            }
            int objId = this.entityId;
            // 槽位原料缓冲 + 槽位产物
            if (fs != null)
            {
                for (int s = 0; s < slotIds.Length; s++)
                {
                    int poolId = slotIds[s];
                    if (poolId <= 0 || poolId >= fs.assemblerPool.Length || fs.assemblerPool[poolId].id != poolId)
                    {
                        continue;
                    }
                    RefundSlotToStorageOrPlayer(fs, player, poolId);
                }
            }
            // 仓库 —— 清空并退还玩家
            StorageComponent st = EnsureStorage();
            if (st == null)
            {
                return;
            }
            lock (StorageMutex(st))
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                for (int i = 0; i < size; i++)
                {
                    if (st.grids[i].count > 0 && st.grids[i].itemId > 0)
                    {
                        int itemId = st.grids[i].itemId;
                        int c = st.grids[i].count;
                        st.grids[i].count = 0;
                        st.grids[i].inc = 0;
                        // itemId is reset to the grid's filter so a filtered grid stays bound to
                        // its item. Unfiltered grids also lose their stack size.
                        st.grids[i].itemId = st.grids[i].filter;
                        if (st.grids[i].filter == 0)
                        {
                            st.grids[i].stackSize = 0;
                        }
                        GiveToPlayer(player, itemId, c, objId);
                    }
                }
                st.lastFullItem = -1;
                st.NotifyStorageChange();
            }
        }

        /// <summary>
        /// 退配方时把槽位缓冲（原料带 inc，产物不带）优先入仓，仓库装不下的退玩家背包；
        /// 有物品移出时清空槽位 served/incServed/produced，最后交给原版 TakeBackItems_Assembler。
        /// </summary>
        private void RefundSlotToStorageOrPlayer(FactorySystem fs, Player mainPlayer, int poolId)
        {
            // Served ingredients go to storage with their inc and products go with inc 0; whatever
            // does not fit goes to the player. For example, 30 served with 20 fitting sends 10 to
            // the player. If anything moved, the buffers are zeroed before the game's take-back
            // runs as the final pass.
            AssemblerComponent a = fs.assemblerPool[poolId];
            bool changed = false;
            if (a.recipeExecuteData != null)
            {
                int[] req = a.recipeExecuteData.requires;
                if (req != null && a.served != null)
                {
                    for (int k = 0; k < req.Length && k < a.served.Length; k++)
                    {
                        int c = a.served[k];
                        if (req[k] <= 0 || c <= 0)
                        {
                            continue;
                        }
                        int inc = (a.incServed != null && k < a.incServed.Length) ? a.incServed[k] : 0;
                        int added = AddToStorage(req[k], c, inc);
                        if (added < c)
                        {
                            GiveToPlayer(mainPlayer, req[k], c - added, entityId);
                        }
                        changed = true;
                    }
                }
                int[] prod = a.recipeExecuteData.products;
                if (prod != null && a.produced != null)
                {
                    for (int j = 0; j < prod.Length && j < a.produced.Length; j++)
                    {
                        int c = a.produced[j];
                        if (prod[j] <= 0 || c <= 0)
                        {
                            continue;
                        }
                        int added = AddToStorage(prod[j], c, 0);
                        if (added < c)
                        {
                            GiveToPlayer(mainPlayer, prod[j], c - added, entityId);
                        }
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                AssemblerComponent cleared = fs.assemblerPool[poolId];
                if (cleared.served != null) System.Array.Clear(cleared.served, 0, cleared.served.Length);
                if (cleared.incServed != null) System.Array.Clear(cleared.incServed, 0, cleared.incServed.Length);
                if (cleared.produced != null) System.Array.Clear(cleared.produced, 0, cleared.produced.Length);
                fs.assemblerPool[poolId] = cleared;
            }
            try
            {
                fs.TakeBackItems_Assembler(mainPlayer, poolId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[P1] 槽位 " + poolId + " 缓存物品退还失败：" + e.Message);
            }
        }

        /// <summary>设置某个子槽位的配方（0 = 清空）。池位无效时自动重分配。</summary>
        public void SetSlotRecipe(int index, int recipeId, bool refund = true)
        {
            // A wrapper that drops the result and logs only failures that come with a reason.
            string reason;
            if (!TrySetSlotRecipe(index, recipeId, out reason, refund) && !string.IsNullOrEmpty(reason))
            {
                Plugin.Log.LogWarning(string.Format("[alloc] 槽位 {0} 设为配方 {1} 失败：{2}", index, recipeId, reason));
            }
        }

        /// <summary>
        /// 检测外部是否修改了枢纽槽位的配方；检测到变化后清空该槽的 time/served/incServed/produced。
        /// 镜像模式（HubWindow.IsSlotMirrorActive）下跳过检测。
        /// </summary>
        private void DetectExternalRecipeChanges()
        {
            // Compares each live slot's recipe with lastSeenRecipe. On a difference it takes the
            // new value, zeroes the buffers and time, and writes the entry back. The sign is
            // refreshed only if any slot changed.
            if (HubWindow.IsSlotMirrorActive)
            {
                return;
            }
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null || fs.assemblerPool == null)
            {
                return;
            }
            bool changed = false;
            for (int i = 0; i < slotIds.Length; i++)
            {
                int poolId = slotIds[i];
                if (poolId > 0 && poolId < fs.assemblerPool.Length && fs.assemblerPool[poolId].id == poolId)
                {
                    int current = fs.assemblerPool[poolId].recipeId;
                    if (current != lastSeenRecipe[i])
                    {
                        lastSeenRecipe[i] = current; // 吸收变化，不再误判
                        AssemblerComponent aCh = fs.assemblerPool[poolId];
                        if (aCh.served != null) Array.Clear(aCh.served, 0, aCh.served.Length);
                        if (aCh.incServed != null) Array.Clear(aCh.incServed, 0, aCh.incServed.Length);
                        if (aCh.produced != null) Array.Clear(aCh.produced, 0, aCh.produced.Length);
                        aCh.time = 0;
                        fs.assemblerPool[poolId] = aCh;
                        changed = true;
                        Plugin.Log.LogInfo(
                            $"[recipe] 槽位 {i}（池 {poolId}）配方被外部改为 {current}：已清空缓冲");
                    }
                }
            }
            if (changed)
            {
                RefreshHubSign();
            }
        }

        /// <summary>兼容入口：输入仓库由 StorageTick 驱动。</summary>
        public void TransferToSlots()
        {
            // Kept for older callers; it runs one StorageTick and discards the count.
            StorageTick();
        }

        // ---------- 快捷存取 ----------

        /// <summary>把背包里属于枢纽外部输入的物品一次性转入枢纽仓库，装不下的退回玩家。</summary>
        public int QuickFill(Player player, System.Collections.Generic.IList<int> packageCache)
        {
            // For each id in packageCache that is an advertised external input, takes the player's
            // whole stack and stores it with its inc. Whatever does not fit goes back to the
            // player. A repeated id finds nothing left and is skipped. Returns the amount stored.
            if (player == null || packageCache == null || factory == null || player.package == null)
            {
                return 0;
            }
            RequiredInputTypeCount(); // 刷新枢纽输入
            int added = 0;
            for (int i = 0; i < packageCache.Count; i++)
            {
                int itemId = packageCache[i];
                if (itemId <= 0 || !IsAdvertisedItem(itemId))
                {
                    continue;
                }
                int total = player.package.GetItemCount(itemId);
                if (total <= 0) continue;
                int taken = player.package.TakeItem(itemId, total, out int taken_inc);
                if (taken <= 0) continue;
                int toStore = AddToStorage(itemId, taken, taken_inc);
                added += toStore;
                if (toStore < taken)
                {
                    GiveToPlayer(player, itemId, taken - toStore, entityId);
                }
            }
            return added;
        }

        /// <summary>把枢纽仓库中的所有物品取出并发回玩家背包。</summary>
        public int QuickTakeOut(Player player)
        {
            if (player == null || player.package == null)
            {
                return 0;
            }
            StorageComponent st = EnsureStorage();
            if (st == null)
            {
                return 0;
            }
            // 步骤1:扫描仓库,获取所有非重复物品类型
            int[] itemTypes = new int[st.size];
            int itemTypeCount = 0;
            lock (StorageMutex(st))
            {
                int size = Mathf.Min(st.size, st.grids.Length);
                for (int i = 0; i < size; i++)
                {
                    int itemId = st.grids[i].itemId;
                    if (st.grids[i].count <= 0 || itemId <= 0) continue;
                    if (Contains(itemTypes, itemTypeCount, itemId)) continue;
                    if (itemTypeCount >= itemTypes.Length) break;
                    itemTypes[itemTypeCount++] = itemId;
                }
            }

            // 步骤2:逐个物品类型取出,直接发回玩家
            int moved = 0;
            for (int t = 0; t < itemTypeCount; t++)
            {
                int itemId = itemTypes[t];
                int taken_inc;
                // At most 2000 of each item type are taken in a single call, so any larger amount
                // stays in storage.
                int got = TakeFromStorage(itemId, 2000, out taken_inc);
                if (got > 0)
                {
                    GiveToPlayer(player, itemId, got, entityId);
                    moved += got;
                }
            }
            return moved;
        }

        /// <summary>
        /// 分拣器需求：对每种还有筛选格空间的配方原料，需求 = requireCount × 4 − 仓库已有（至少 1），
        /// 按需求从高到低（同值取物品 ID 小者）取前 6 种。
        /// </summary>
        public int[] BuildAdvertisedNeeds()
        {
            // Sums need across slots: item A used ×2 with 3 in stock gives 8 − 3 = 5, and a second
            // slot using A ×1 adds max(4 − 3, 1) = 1, for 6. Ingredients with no free filter grid
            // are skipped. Up to 32 types are tracked, and unused result entries stay 0.
            int[] needs = new int[6];
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null)
            {
                return needs;
            }
            StorageComponent st = EnsureStorage();
            int[] raw = new int[32];
            int[] counts = new int[32];
            int typeCount = 0;
            for (int s = 0; s < slotIds.Length; s++)
            {
                AssemblerComponent slot;
                if (!TryGetSlotRef(fs, s, out slot) || slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                int[] req = slot.recipeExecuteData.requires;
                int[] reqCounts = slot.recipeExecuteData.requireCounts;
                if (req == null) continue;
                for (int j = 0; j < req.Length; j++)
                {
                    int itemId = req[j];
                    if (itemId <= 0) continue;
                    int rc = (reqCounts != null && j < reqCounts.Length && reqCounts[j] > 0) ? reqCounts[j] : 1;
                    if (!HasAutomationInputSpace(itemId)) continue;
                    int need = rc * 4;
                    if (st != null) need -= CountGrids(st, itemId);
                    if (need <= 0) need = 1;
                    int idx = -1;
                    for (int i = 0; i < typeCount; i++) { if (raw[i] == itemId) { idx = i; break; } }
                    if (idx < 0) { if (typeCount >= raw.Length) continue; idx = typeCount++; raw[idx] = itemId; counts[idx] = 0; }
                    counts[idx] += need;
                }
            }
            for (int n = 0; n < needs.Length; n++)
            {
                int best = -1;
                for (int i = 0; i < typeCount; i++)
                {
                    if (counts[i] <= 0) continue;
                    if (best < 0 || counts[i] > counts[best] || (counts[i] == counts[best] && raw[i] < raw[best]))
                    {
                        best = i;
                    }
                }
                if (best < 0) break;
                needs[n] = raw[best];
                // The chosen count is zeroed so the next pass picks the next highest.
                counts[best] = 0;
            }
            return needs;
        }

        /// <summary>当前仓库实际绑定的实体号。</summary>
        public int StorageEntityId
        {
            // Returns 0 when no storage can be found or created.
            get
            {
                StorageComponent st = EnsureStorage();
                return st == null ? 0 : st.entityId;
            }
        }

        /// <summary>filter 格是否还能收下一份这种输入。</summary>
        public bool HasAutomationInputSpace(int itemId)
        {
            // Only grids filtered to this item count. Space in shared grids is ignored, so once
            // every filter grid is full the item drops out of BuildAdvertisedNeeds.
            if (itemId <= 0)
            {
                return false;
            }
            StorageComponent st = EnsureStorage();
            if (st == null || st.grids == null)
            {
                return false;
            }
            int size = Mathf.Min(st.size, st.grids.Length);
            for (int i = 0; i < size; i++)
            {
                StorageComponent.GRID grid = st.grids[i];
                if (grid.filter != itemId)
                {
                    continue;
                }
                int stack = grid.stackSize > 0 ? grid.stackSize : 1;
                if (grid.count < stack)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>把需求写入实体的 entityNeeds，让分拣器发现枢纽。</summary>
        public void PushNeedsToEntity()
        {
            // Stores a new array on each call, so readers of entityNeeds never see one being
            // filled.
            if (factory == null || factory.entityNeeds == null || entityId <= 0 || entityId >= factory.entityNeeds.Length)
            {
                return;
            }
            factory.entityNeeds[entityId] = BuildAdvertisedNeeds();
        }

        /// <summary>返回指向本枢纽且 careNeeds 的分拣器数，targetCount = 指向本枢纽的所有分拣器总数。</summary>
        public int CountCareInserters(out int targetCount)
        {
            // Scans live inserters at indices 1 to inserterCursor-1. targetCount counts all
            // inserters aimed at this entity, and the return value counts those with careNeeds
            // set.
            targetCount = 0;
            int careCount = 0;
            if (factory == null || factory.factorySystem == null || factory.factorySystem.inserterPool == null) return 0;
            FactorySystem fs = factory.factorySystem;
            for (int i = 1; i < Mathf.Min(fs.inserterCursor, fs.inserterPool.Length); i++)
            {
                if (fs.inserterPool[i].id != i) continue;
                if (fs.inserterPool[i].insertTarget == entityId)
                {
                    targetCount++;
                    if (fs.inserterPool[i].careNeeds) careCount++;
                }
            }
            return careCount;
        }

        // ---------- 字段 ----------

        private bool allocOk;
        /// <summary>
        /// Incremented by every RecordAllocation call; it appears in logs and JSON as a change
        /// counter.
        /// </summary>
        private int allocRevision;
        private int allocInputCount;
        private int allocProductCount;
        /// <summary>
        /// Public so the owner can set it before Init; every entity-pool lookup uses it as an
        /// index.
        /// </summary>
        public int entityId;
        /// <summary>
        /// Cache refreshed by EnsureStorage; AppendDebugJson reads it directly to avoid creating a
        /// storage.
        /// </summary>
        private StorageComponent storage;
        private int uiReqTypeCount;
        private int uiUnadvExternalCount;
        private int uiExternalInputCount;
        private int uiAllInputCount;
        /// <summary>
        /// The hub entity's power consumer id; every slot pool entry is given it as pcId.
        /// </summary>
        private int hubPcId;
        private PlanetFactory factory;
        private int signLogCount;

        private string allocReason = "";
        /// <summary>
        /// The last committed filter table; a failed record resets it to 60 zeros.
        /// </summary>
        private int[] allocFilters = new int[60];
        private int allocReservedCount = 2;

        /// <summary>
        /// Pool ids of the eight slots; 0 means no entry, and ReuseExistingSlots searches for that
        /// value to find a free slot.
        /// </summary>
        private int[] slotIds = new int[8];
        /// <summary>
        /// Recipe per slot as last set or accepted by this hub; a mismatch marks an outside change.
        /// </summary>
        private readonly int[] lastSeenRecipe = new int[8];  // 检测外部配方修改

        /// <summary>
        /// Caps the ingredient union at 48 types; extra types are not listed.
        /// </summary>
        private readonly int[] uiReqTypes = new int[48];
        /// <summary>
        /// Caps the out-of-stock external input list at 16 entries.
        /// </summary>
        private readonly int[] uiUnadvExternalIds = new int[16];
        /// <summary>
        /// Starts at -1 so the first RefreshHubSign always writes the icon fields.
        /// </summary>
        private int lastSignFirst = -1;
    }
}
