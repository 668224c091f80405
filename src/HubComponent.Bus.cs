/*
 * Runs a multi-slot production hub on top of the game's assembler components. An item-indexed bus
 * array holds stock that all recipe slots share. Each tick, InternalUpdate drains every slot's
 * input surplus to the bus and tops it back up around the native assembler update. UpdateNeeds
 * picks up to a fixed number of input items to advertise, debounced through wantTicks and
 * starvedTicks. UpdateHubInputIds then writes them into a pseudo-recipe on a separate interface
 * component and points factory.entityNeeds at a needs array so sorters can deliver.
 * TryInsertBusItem, PushToBus, FeedFromBus and ConsumeFromStock change the bus under busLock, and
 * ExportBus/ImportBus turn it into pairs of arrays and back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 枢纽机器的运行时数据：
    /// 底层是挂在同一实体上的 8 个原生装配机组件（AssemblerComponent）作为配方槽位，
    /// 外加一个接口位组件供分拣器交互；槽位之间通过内部总线共享物料。
    /// </summary>
    internal sealed partial class HubComponent
    {

        /// <summary>
        /// Number of valid leading entries in sorterNeeds; RebuildSorterNeeds sets it and
        /// IsHubInputItem scans only that prefix.
        /// </summary>
        private int sorterNeedCount;
        /// <summary>
        /// Caps NoteInsertFix output at 20 lines per hub instance.
        /// </summary>
        private int insertFixLogCount;

        // 无统计对象时使用的暂存寄存器
        private static readonly int[] TempRegister = new int[HubConst.MaxItemId];
/// <summary>
/// CountInSlots logs at most 60 forced-overflow messages per instance.
/// </summary>
private int exportOverflowLogCount;   // 诊断：中间品溢出日志上限
/// <summary>
/// Counts only while HubWindow.DebugEnabled is on, and stops logging after 200 changes.
/// </summary>
private int needsChangeLogCount;      // 诊断：needs 变更日志上限
        private int probeTick;
        private int ttsTicks;

        private int ifaceProbeTick;   // 低频接口位探针

        // 供给轮询起点，避免槽0永远优先
        private int feedRotation;
        /// <summary>
        /// Reset to 0 when nothing is excluded, so a set that is excluded again later is logged
        /// again.
        /// </summary>
        private int lastInternalExcludedHash; // 内部可产品未申报日志去重指纹
        private int lastEncCount;             // 上帧 encIds 长度（探针查看用）
        private int lastExcludedHash;         // 排除日志去重指纹
        private int needsAssertFailCount;     // 接口位 needs/requires 断言失败日志去重计数
        /// <summary>
        /// When set, UpdateHubInputIds rebuilds the interface recipe even if the advertised list
        /// did not change; the rebuild clears it.
        /// </summary>
        private bool inputMapDirty;

        /// <summary>
        /// RebuildInterfaceRecipe compares this recipe's products with the new ones to decide
        /// whether to reallocate the interface buffers.
        /// </summary>
        private RecipeExecuteData interfaceRecipeOld;
        // 接口位 assemblerId 缓存：EntityData.assemblerId 不可靠，缺失时复用
        private int cachedInterfaceId;

        // 接口位的伪配方：requires 即对外申报的输入物品
        private RecipeExecuteData interfaceRecipe;

        /// <summary>
        /// Stops the over-request warning after 30 lines.
        /// </summary>
        private int consumeShortLogCount;   // ConsumeFromStock 请求超可用的日志计数
        private int producedLossLogCount;   // TransferToSlots 输出取走量对不上的日志计数

        /// <summary>
        /// The bus is indexed directly by item id; a missing bus or an out-of-range id reads as 0
        /// instead of throwing.
        /// </summary>
        public int GetBusCount(int itemId)
        {
            if (this.bus == null || itemId <= 0 || itemId >= this.bus.Length) return 0;
            return this.bus[itemId];
        }

        // ---------- UI 读取接口 ----------

        public int AdvertisedCount
        {
            // Counts entries up to the first zero; UpdateHubInputIds packs needs at the front, so
            // for [5,7,0,0,0,0] this returns 2.
            get
            {
                if (this.hubInputIds == null) return 0;
                int n = 0;
                while (n < this.hubInputIds.Length && this.hubInputIds[n] > 0) n++;
                return n;
            }
        }

        /// <summary>
        /// Returns 0 for an out-of-range index as well as for an empty entry.
        /// </summary>
        public int GetAdvertisedItem(int index)
        {
            if (this.hubInputIds == null || index < 0 || index >= this.hubInputIds.Length) return 0;
            return this.hubInputIds[index];
        }

        /// <summary>填充槽位需要、但当前未在接口位申报的物品。</summary>
        public int FillUnadvertisedInputs(int[] items, int max)
        {
            // Walks the first RequiredInputTypeCount entries of uiReqTypes, skips those already in
            // hubInputIds and writes at most max ids into items; the caller's array must hold max
            // entries. The return value is how many were written.
            if (items == null || max <= 0) return 0;
            int required = this.RequiredInputTypeCount();
            int n = 0;
            for (int i = 0; i < required && n < max; i++)
            {
                int itemId = this.uiReqTypes[i];
                if (Contains(this.hubInputIds, this.hubInputIds.Length, itemId)) continue;
                items[n++] = itemId;
            }
            return n;
        }

        // ---------- 分拣器需求列表 ----------

        /// <summary>物品是否在分拣器需求列表中。</summary>
        public bool IsHubInputItem(int itemId)
        {
            // Linear scan of the live prefix only; ids ≤ 0 never match, so the zero padding past
            // sorterNeedCount is never reported.
            if (itemId <= 0) return false;
            for (int i = 0; i < this.sorterNeedCount; i++)
                if (this.sorterNeeds[i] == itemId) return true;
            return false;
        }

        /// <summary>
        /// 重建分拣器用的需求列表 = 接口位申报列表 + 本枢纽所有槽位配方输入的并集（去重）。
        /// </summary>
        public void RebuildSorterNeeds()
        {
            // Advertised items go first so they keep the front positions, then the inputs of every
            // slot recipe, looked up through LDB by recipe id. Duplicates are skipped by a linear
            // scan, and filling stops when the fixed-size array is full.
            int n = 0;
            for (int i = 0; i < this.hubInputIds.Length && n < this.sorterNeeds.Length; i++)
            {
                int itemId = this.hubInputIds[i];
                if (itemId <= 0) continue;
                bool duplicate = false;
                for (int j = 0; j < n; j++)
                    if (this.sorterNeeds[j] == itemId) { duplicate = true; break; }
                if (!duplicate) this.sorterNeeds[n++] = itemId;
            }
            for (int slot = 0; slot < HubConst.SlotCount && n < this.sorterNeeds.Length; slot++)
            {
                int recipeId = this.GetSlotRecipe(slot);
                if (recipeId <= 0) continue;
                RecipeProto rp = LDB.recipes.Select(recipeId);
                if (rp == null || rp.Items == null) continue;
                for (int i = 0; i < rp.Items.Length && n < this.sorterNeeds.Length; i++)
                {
                    int itemId = rp.Items[i];
                    if (itemId <= 0) continue;
                    bool duplicate = false;
                    for (int j = 0; j < n; j++)
                        if (this.sorterNeeds[j] == itemId) { duplicate = true; break; }
                    if (!duplicate) this.sorterNeeds[n++] = itemId;
                }
            }
            // Zeroes the tail because the same array is handed out by reference through
            // entityNeeds, and a shorter list must not leave stale ids behind.
            for (int i = n; i < this.sorterNeeds.Length; i++)
                this.sorterNeeds[i] = 0;
            this.sorterNeedCount = n;
        }

        /// <summary>
        /// 把实体的 assemblerId 指回接口位，并让本实体的 entityNeeds 条目指向分拣器需求列表。
        /// </summary>
        public void BindEntityNeeds()
        {
            // Does nothing without a factory or entity; any exception inside is swallowed so a bad
            // pool index cannot abort the caller.
            if (this.factory == null || this.entityId <= 0) return;
            try
            {
                int slotId = this.InterfaceSlotId();
                // Points the entity back at the interface component, not at one of the recipe
                // slots, and writes only when the value differs.
                if (slotId > 0 && this.factory.entityPool[this.entityId].assemblerId != slotId)
                    this.factory.entityPool[this.entityId].assemblerId = slotId;
                int[][] entityNeeds = this.factory.entityNeeds;
                // The entry holds the sorterNeeds array itself, so later in-place rebuilds are
                // visible without rebinding. UpdateHubInputIds and ReassertNeedsBinding point the
                // same entry at the interface's needs array instead, so whichever ran last
                // decides.
                if (entityNeeds != null && this.entityId < entityNeeds.Length)
                    entityNeeds[this.entityId] = this.sorterNeeds;
            }
            catch
            {
            }
        }

        /// <summary>把一件投入物直接送进本枢纽的内部总线，返回接收数量。</summary>
        public int TryInsertBusItem(int itemId, int count)
        {
            // All or nothing: either the whole count is accepted or 0 is returned. With a cap of
            // 100 and 98 stored, a count of 3 is rejected whole and the sorter keeps the item.
            if (itemId <= 0 || count <= 0 || itemId >= HubConst.MaxItemId) return 0;
            // Makes sure the bus exists before its length is checked.
            this.EnsureBus();
            if (itemId >= this.bus.Length) return 0;
            lock (this.busLock)
            {
                // The capacity check and the add happen inside the same lock, so two concurrent
                // inserts cannot both pass the check against the same old count.
                if (HotTune.BusCap - this.bus[itemId] < count) return 0; // 总线满就拒收，交回分拣器
                this.bus[itemId] += count;
            }
            return count;
        }

        /// <summary>诊断：记录一次投料短路（按实体限条数）。</summary>
        public void NoteInsertFix(int itemId, int accepted)
        {
            // Diagnostics only; an accepted count of 0 is reported as a full-bus rejection.
            if (this.insertFixLogCount >= 20) return;
            this.insertFixLogCount++;
            Plugin.Log.LogInfo("[insertfix] 分拣器投料短路：item=" + itemId + " x" + accepted
                + " → " + (accepted > 0 ? "已进内部总线" : "总线满拒收")
                + "（entity " + this.entityId + "）");
        }

        private void EnsureBus()
        {
            // A null or too-short bus is replaced by a new zeroed array, so counts held in a
            // shorter one are not carried over.
            if (this.bus == null || this.bus.Length < HubConst.MaxItemId) this.bus = new int[HubConst.MaxItemId];
        }

        /// <summary>
        /// 专用驱动：每个有配方的槽位先排水、喂料，再跑原生 InternalUpdate，最后再喂料。
        /// </summary>
        public int InternalUpdate(float power, PlanetFactory planet)
        {
            // Stores the planet as this.factory on every call, so helpers that read this.factory
            // (IsInternalNeed, InterfaceSlotId and others) use the current planet.
            this.factory = planet;
            FactorySystem fs = planet.factorySystem;
            if (fs == null) return 0;
            // Production and consumption go to the planet's statistics registers when they exist.
            // Otherwise they go to the static TempRegister, which all hubs share and nothing reads
            // here.
            FactoryProductionStat stats = (GameMain.statistics != null)
                ? GameMain.statistics.production.factoryStatPool[planet.index] : null;
            int[] pr = (stats != null) ? stats.productRegister : TempRegister;
            int[] co = (stats != null) ? stats.consumeRegister : TempRegister;
            int ran = 0;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent slot;
                // AssemblerComponent is a struct, so slot is a local copy of the pool entry; only
                // slots with a recipe and execute data take part.
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                ran++;
                // Order matters: the surplus is drained first so the bus holds it, inputs are
                // topped up so the native update sees full buffers, and inputs are topped up again
                // afterward so this tick's consumption is replaced before the next tick.
                this.PushToBus(fs, i, ref slot);
                this.FeedFromBus(fs, i, ref slot);
                // Both speed fields are overwritten every tick, so a changed HotTune value applies
                // on the next update.
                slot.speed = HotTune.SlotSpeedInt;
                slot.speedOverride = HotTune.SlotSpeedInt;
                // The native update consumes served inputs, fills produced outputs and writes
                // counts into pr/co.
                slot.InternalUpdate(power, pr, co);
                this.FeedFromBus(fs, i, ref slot);
                // Taken after the second feed, so the UI shows the buffer level the slot will
                // start the next tick with.
                this.SnapshotServed(i, ref slot);
            }
            this.RefreshHubSign();
            // Returns 1 when at least one slot had a recipe, 0 when none did.
            return ran > 0 ? 1 : 0;
        }

        /// <summary>把槽位输入缓冲里超出保有量的部分回收进总线（受总线上限约束）。</summary>
        private void PushToBus(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            // The amount kept per input is one shared hold for all inputs, or a per-input hold
            // when Rebalance is on; anything above it moves to the bus. Example: served 150 and
            // keep 60 give an extra of 90, but with only 40 free below BusCap just 40 move and 110
            // stay in the slot.
            int[] requires = slot.recipeExecuteData.requires;
            int[] counts = slot.recipeExecuteData.requireCounts;
            // A slot without a served buffer has nothing to drain.
            if (slot.served == null) return;
            int hold = HotTune.Rebalance ? 0 : ServedHoldSize(counts);
            for (int j = 0; j < requires.Length && j < slot.served.Length; j++)
            {
                int keep = HotTune.Rebalance ? ServedHoldSizeAt(counts, j) : hold;
                int extra = slot.served[j] - keep;
                if (extra <= 0) continue;
                int itemId = requires[j];
                if (itemId <= 0 || itemId >= this.bus.Length) continue;
                lock (this.busLock)
                {
                    // Clamps the move to the room left below BusCap; a full bus leaves the surplus
                    // in the slot.
                    if (this.bus[itemId] + extra > HotTune.BusCap)
                        extra = Mathf.Max(0, HotTune.BusCap - this.bus[itemId]);
                    // continue inside the lock skips this input; the lock is released as control
                    // leaves the block.
                    if (extra <= 0) continue;
                    this.bus[itemId] += extra;
                }
                slot.served[j] -= extra;
                // The matching incServed is cleared only when the input buffer is empty; a partial
                // drain leaves it as it was.
                if (slot.served[j] == 0) slot.incServed[j] = 0;
            }
            // The slot is written back even when nothing moved.
            this.WriteSlot(fs, index, ref slot);
        }

        /// <summary>从总线向槽位输入缓冲补料，补到保有量为止（Rebalance 时每次最多补一份配方量）。</summary>
        private void FeedFromBus(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            // Tops each input up to its keep level from the bus: want = keep − served, give =
            // min(want, bus). Example: keep 60, served 25 and bus 100 give 35. With Rebalance and
            // a recipe count of 2, only 2 are given per call, so slots share a scarce item in
            // small portions.
            int[] requires = slot.recipeExecuteData.requires;
            int[] counts = slot.recipeExecuteData.requireCounts;
            if (slot.served == null) return;
            int hold = HotTune.Rebalance ? 0 : ServedHoldSize(counts);
            for (int j = 0; j < requires.Length && j < slot.served.Length; j++)
            {
                int itemId = requires[j];
                if (itemId <= 0 || itemId >= this.bus.Length) continue;
                int want = (HotTune.Rebalance ? ServedHoldSizeAt(counts, j) : hold) - slot.served[j];
                if (want <= 0) continue;
                int give = Mathf.Min(want, this.bus[itemId]);
                if (HotTune.Rebalance && give > 0)
                {
                    // A missing or non-positive recipe count is treated as 1.
                    int per = (j < counts.Length && counts[j] > 0) ? counts[j] : 1;
                    give = Mathf.Min(give, per);
                }
                if (give <= 0) continue;
                lock (this.busLock)
                {
                    // The bus count is read again under the lock because it may have changed since
                    // the unlocked read above; the give only shrinks, never grows.
                    if (give > this.bus[itemId]) give = this.bus[itemId];
                    if (give <= 0) continue;
                    this.bus[itemId] -= give;
                }
                slot.served[j] += give;
            }
            this.WriteSlot(fs, index, ref slot);
        }

        /// <summary>
        /// 公平喂料：每轮按“缺口/保有量”从大到小依次给各槽位补料，起点轮换。
        /// </summary>
        private void FeedAllFromBusFair(FactorySystem fs)
        {
            // Feeds every slot with a recipe once per call, most starved first. Each round picks
            // the unfilled slot with the highest deficit score. Ties go to the first slot in
            // rotation order because the comparison is strict, and feedRotation moves the starting
            // slot by one each call.
            int n = this.slotIds.Length;
            bool[] filled = new bool[n];
            for (int c = 0; c < n; c++)
            {
                int best = -1;
                // Starting at −1 lets a slot with a score of 0 still be picked, so every eligible
                // slot gets its feed call.
                float bestScore = -1f;
                for (int k = 0; k < n; k++)
                {
                    int i = (this.feedRotation + k) % n;
                    if (filled[i]) continue;
                    AssemblerComponent comp;
                    if (!this.TryGetSlotRef(fs, i, out comp)) continue;
                    if (comp.recipeId == 0 || comp.recipeExecuteData == null) continue;
                    float score = SlotDeficitScore(ref comp);
                    if (score > bestScore) { bestScore = score; best = i; }
                }
                // No eligible slot is left, so the remaining rounds are skipped.
                if (best < 0) break;
                filled[best] = true;
                AssemblerComponent slot;
                if (this.TryGetSlotRef(fs, best, out slot))
                    this.FeedFromBus(fs, best, ref slot);
            }
            this.feedRotation = (this.feedRotation + 1) % n;
        }

        /// <summary>槽位各输入项缺口占保有量比例之和。</summary>
        private static float SlotDeficitScore(ref AssemblerComponent slot)
        {
            // Adds gap / hold for each input that is below its hold; inputs at or above it add
            // nothing. Example: holds 60 and 40 with served 30 and 40 give 0.5 + 0 = 0.5.
            int[] requires = slot.recipeExecuteData.requires;
            int[] counts = slot.recipeExecuteData.requireCounts;
            if (requires == null || counts == null || slot.served == null) return 0f;
            float score = 0f;
            for (int j = 0; j < requires.Length && j < counts.Length && j < slot.served.Length; j++)
            {
                int hold = ServedHoldSizeAt(counts, j);
                if (hold <= 0) continue;
                int gap = hold - slot.served[j];
                if (gap > 0) score += (float)gap / (float)hold;
            }
            return score;
        }

        /// <summary>
        /// Keeps 20 times the largest recipe count, with a minimum of 60. Counts [2,5] give 100;
        /// [1] gives 20, which is raised to 60. maxCount starts at 1, so an empty array also gives
        /// 60.
        /// </summary>
        private static int ServedHoldSize(int[] requireCounts)
        {
            int maxCount = 1;
            for (int i = 0; i < requireCounts.Length; i++)
                if (requireCounts[i] > maxCount) maxCount = requireCounts[i];
            return Mathf.Max(maxCount * 20, 60);
        }

        /// <summary>物品是否由本枢纽某个有配方的槽位产出。</summary>
        private bool IsInternalProduct(int itemId)
        {
            // Scans every slot's products on each call; an unset factory system means no item
            // counts as internal.
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return false;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent comp;
                if (!this.TryGetSlotRef(fs, i, out comp)) continue;
                if (comp.recipeId == 0 || comp.recipeExecuteData == null) continue;
                int[] products = comp.recipeExecuteData.products;
                if (products == null) continue;
                for (int j = 0; j < products.Length; j++)
                    if (products[j] == itemId) return true;
            }
            return false;
        }

        /// <summary>物品是否被本枢纽某个有配方的槽位消耗。</summary>
        private bool IsInternalNeed(int itemId)
        {
            // Same scan as IsInternalProduct but over inputs; PushProductsToBus and CountInSlots
            // use it to decide whether an output is an intermediate.
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return false;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent comp;
                if (!this.TryGetSlotRef(fs, i, out comp)) continue;
                if (comp.recipeId == 0 || comp.recipeExecuteData == null) continue;
                int[] requires = comp.recipeExecuteData.requires;
                if (requires == null) continue;
                for (int j = 0; j < requires.Length; j++)
                    if (requires[j] == itemId) return true;
            }
            return false;
        }

        /// <summary>8 个槽位配方对某物品每轮的需求量之和。</summary>
        private int InternalDemand(int itemId)
        {
            // Sums per-cycle inputs over all slots; a non-positive count adds 1. Example: one slot
            // needing 2 and another needing 3 of the same item give 5.
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return 0;
            int demand = 0;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent comp;
                if (!this.TryGetSlotRef(fs, i, out comp)) continue;
                if (comp.recipeId == 0 || comp.recipeExecuteData == null) continue;
                int[] requires = comp.recipeExecuteData.requires;
                int[] counts = comp.recipeExecuteData.requireCounts;
                if (requires == null || counts == null) continue;
                for (int j = 0; j < requires.Length && j < counts.Length; j++)
                    if (requires[j] == itemId) demand += (counts[j] > 0) ? counts[j] : 1;
            }
            return demand;
        }

        /// <summary>槽位产物中本枢纽其它槽位需要的部分收进总线（受总线与产物上限约束），返回搬入数量。</summary>
        private int PushProductsToBus(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            // Returns the number of items moved.
            if (slot.produced == null || slot.recipeExecuteData == null) return 0;
            int[] products = slot.recipeExecuteData.products;
            if (products == null) return 0;
            int moved = 0;
            for (int j = 0; j < products.Length && j < slot.produced.Length; j++)
            {
                int itemId = products[j];
                if (itemId <= 0 || itemId >= this.bus.Length) continue;
                int have = slot.produced[j];
                // Only outputs that some slot consumes go to the bus; final products stay in
                // produced for export.
                if (have <= 0 || !this.IsInternalNeed(itemId)) continue;
                // Room is limited by the smaller of BusCap and ProductCap. Example: produced 30,
                // bus 45 and a smaller cap of 50 give a take of 5, leaving 25 in the slot.
                int room = Mathf.Min(HotTune.BusCap, HotTune.ProductCap) - this.bus[itemId];
                int take = Mathf.Min(have, room);
                if (take <= 0) continue;
                this.bus[itemId] += take;
                slot.produced[j] -= take;
                moved += take;
            }
            // The slot is written back only when something moved.
            if (moved > 0) this.WriteSlot(fs, index, ref slot);
            return moved;
        }

        // ---------- served 快照 ----------

        /// <summary>记录槽位当前 served[] 快照（每槽固定 6 输入）；UI/调试读取用。</summary>
        private readonly int[] servedSnapshot = new int[48]; // 8 slot × 6 input

        /// <summary>
        /// Slot s, input i is stored at s × MaxNeedsPerSlot + i; inputs the slot lacks are recorded
        /// as 0.
        /// </summary>
        private void SnapshotServed(int slotIndex, ref AssemblerComponent slot)
        {
            int baseIdx = slotIndex * HubConst.MaxNeedsPerSlot;
            for (int i = 0; i < HubConst.MaxNeedsPerSlot; i++)
                servedSnapshot[baseIdx + i] = (slot.served != null && i < slot.served.Length) ? slot.served[i] : 0;
        }

        /// <summary>读取某槽某输入项的 served 快照值。</summary>
        public int GetServedSnapshot(int slotIndex, int itemIndex)
        {
            // Only the combined index is range-checked; an index outside the array reads as 0.
            int idx = slotIndex * HubConst.MaxNeedsPerSlot + itemIndex;
            if (idx < 0 || idx >= servedSnapshot.Length) return 0;
            return servedSnapshot[idx];
        }

        /// <summary>
        /// 固定写入工作/待机功耗，不调用 SetRequiredEnergy。
        /// </summary>
        public void UpdatePowerState(ref PowerConsumerComponent component)
        {
            // Fills hubPcId from the entity's power consumer id the first time it is unset, then
            // sets both energy fields to fixed constants on every call.
            if (this.hubPcId <= 0 && this.factory != null)
                this.hubPcId = this.factory.entityPool[this.entityId].powerConId;
            component.workEnergyPerTick = HubConst.WorkEnergyPerTick;
            component.idleEnergyPerTick = HubConst.IdleEnergyPerTick;
        }

        /// <summary>
        /// 需求向量：每轮计算对外申报的输入物品（最多 6 种）。
        /// 缺口越大、被越多槽位需要的物品越优先；已申报的保持原位。
        /// </summary>
        public int[] UpdateNeeds()
        {
            // Steps: collect candidate inputs from all slots, update the starvation and want
            // counters, exclude items the hub makes and holds enough of, keep already advertised
            // items in order, fill the free places, log, update UI counts, then publish.
            this.EnsureBus();
            // needsCache is reused and returned by reference; it is zeroed first so an early
            // return yields an empty list.
            for (int i = 0; i < this.needsCache.Length; i++) this.needsCache[i] = 0;

            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return this.needsCache;

            // 收集：遍历 8 槽配方，统计每种输入物品的需求份数与最小存量
            Array.Clear(this.candIds, 0, this.candIds.Length);
            // The candidate arrays are instance fields reused on every call, so they are cleared
            // before use.
            Array.Clear(this.candCount, 0, this.candCount.Length);
            Array.Clear(this.candStock, 0, this.candStock.Length);
            Array.Clear(this.candUsed, 0, this.candUsed.Length);
            Array.Clear(this.candExcluded, 0, this.candExcluded.Length);
            Array.Clear(this.starvedNow, 0, this.starvedNow.Length);
            // candN counts distinct candidates; encN counts every distinct required item,
            // including ones that do not become candidates.
            int candN = 0;
            int encN = 0;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                int[] requires = slot.recipeExecuteData.requires;
                for (int j = 0; j < requires.Length; j++)
                {
                    int itemId = requires[j];
                    if (itemId <= 0 || itemId >= this.bus.Length) continue;
                    // Items needed per cycle for this input; a missing or non-positive count
                    // becomes 1.
                    int need = (slot.recipeExecuteData.requireCounts != null
                                && j < slot.recipeExecuteData.requireCounts.Length
                                && slot.recipeExecuteData.requireCounts[j] > 0)
                                ? slot.recipeExecuteData.requireCounts[j] : 1;

                    // 槽位已缓存的 served 不够一份配方量即视为饥饿
                    if (slot.served == null || j >= slot.served.Length || slot.served[j] < need)
                        starvedNow[itemId] = 1;

                    // 登记全部需求物品（含被排除项），供 UI 统计
                    if (IndexOf(this.encIds, encN, itemId) < 0 && encN < this.encIds.Length)
                        this.encIds[encN++] = itemId;

                    // Whether to ask for an item depends on the hub-wide buffer level, not on this
                    // slot's served count.
                    int buffered = this.HubBuffered(itemId);
                    // Enters the candidates when the buffer is below max(count × RequestMul,
                    // RequestFloor).
                    bool passInput = buffered < HubRequestThreshold(slot, j);
                    // starvedTicks carries over from earlier calls, so five straight starved calls
                    // force the item in even when the bus looks full.
                    if (!passInput && HotTune.Rebalance && starvedTicks[itemId] >= 5)
                        passInput = true; // 持续饥饿时强制进入候选
                    // Used for hysteresis: an advertised item stays a candidate longer than a new
                    // one.
                    bool advertised = Contains(this.hubInputIds, this.hubInputIds.Length, itemId);
                    if (!passInput)
                    {
                        // 申报去抖：已申报的物品在存量低于较低地板前继续保留
                        if (!advertised || this.wantTicks[itemId] <= 0) continue;
                        // Exit floor = RequestFloor + max(1, RequestFloor / 4). With RequestFloor
                        // 20 it is 25, so an advertised item that drops out once the buffer passes
                        // 20 stays until it reaches 25; with RequestFloor 2 it is 3.
                        int deFloor = HotTune.RequestFloor + Mathf.Max(1, HotTune.RequestFloor / 4);
                        if (buffered >= deFloor) continue;
                    }

                    // Candidates are merged per item across slots: candCount counts the (slot,
                    // input) pairs that want it, and candStock keeps the lowest buffer level seen.
                    int ci = IndexOf(this.candIds, candN, itemId);
                    if (ci < 0)
                    {
                        // Distinct items beyond the 48 candidate places are dropped for this call.
                        if (candN >= this.candIds.Length) continue;
                        ci = candN++;
                        this.candIds[ci] = itemId;
                        this.candCount[ci] = 0;
                        this.candStock[ci] = buffered;
                    }
                    this.candCount[ci]++;
                    if (buffered < this.candStock[ci]) this.candStock[ci] = buffered; // 取各槽中最饥饿的口径
                }
            }

            // 饥饿与申报去抖计数
            for (int i = 0; i < encN; i++)
            {
                // Counters change only for items some slot still requires. starvedTicks counts up
                // to 1000 and resets when the item is fed; wantTicks moves up or down by 1 within
                // 0..100.
                int itemId = this.encIds[i];
                if (starvedNow[itemId] == 1) { if (starvedTicks[itemId] < 1000) starvedTicks[itemId]++; }
                else starvedTicks[itemId] = 0;
                bool inCand = false;
                for (int j = 0; j < candN; j++) { if (this.candIds[j] == itemId) { inCand = true; break; } }
                if (inCand) { if (wantTicks[itemId] < 100) wantTicks[itemId]++; }
                else if (wantTicks[itemId] > 0) wantTicks[itemId]--;
            }
            lastEncCount = encN;

            // 本枢纽就能产出、且总线存量已足够的物品不对外申报
            int excludedHash = 17;
            // Rolling ×31 hash of the excluded ids in candidate order, used only to avoid
            // repeating the log line.
            int excludedCount = 0;
            // Exclusion runs only in Rebalance mode; otherwise items the hub makes can still be
            // advertised.
            if (HotTune.Rebalance)
            {
                for (int j = 0; j < candN; j++)
                {
                    int itemId = this.candIds[j];
                    if (!this.IsInternalProduct(itemId)) continue;
                    // 需求感知阈值：总线存量 ≥ 4×需求（下限 20）才排除
                    int demand = InternalDemand(itemId);
                    if (demand < 1) demand = 1;
                    // Excluded once the bus holds at least max(4 × demand, 20). Demand 3 gives 20;
                    // demand 8 gives 32.
                    int threshold = Mathf.Max(demand * 4, 20);
                    if (this.bus[itemId] >= threshold)
                    {
                        this.candExcluded[j] = 1;
                        excludedHash = excludedHash * 31 + itemId;
                        excludedCount++;
                    }
                }
            }
            // Logs once per distinct excluded set.
            if (excludedCount > 0 && excludedHash != this.lastInternalExcludedHash)
            {
                this.lastInternalExcludedHash = excludedHash;
                System.Text.StringBuilder inB = new System.Text.StringBuilder(160);
                inB.Append("内部可产，不对外申报[");
                bool needComma = false;
                for (int j = 0; j < candN; j++)
                {
                    if (this.candExcluded[j] == 0) continue;
                    if (needComma) inB.Append(',');
                    needComma = true;
                    inB.Append(this.candIds[j]);
                }
                inB.Append("]（总线存量已高于喂料阈值，改由内部总线直连供给）");
                Plugin.Log.LogInfo(inB.ToString());
            }
            else if (excludedCount == 0) this.lastInternalExcludedHash = 0;
                // 已申报且仍在候选里的物品按原位次保留
            int needN = 0;
            // Walks the old advertised list in order, so items that are still valid candidates
            // keep their relative order and are packed to the front; items that dropped out leave
            // their place to the fill step.
            for (int i = 0; i < this.hubInputIds.Length; i++)
            {
                int itemId = this.hubInputIds[i];
                if (itemId <= 0) continue;
                int ci = IndexOf(this.candIds, candN, itemId);
                if (ci >= 0 && this.candUsed[ci] == 0 && this.candExcluded[ci] == 0)
                {
                    this.candUsed[ci] = 1;
                    this.needsCache[needN++] = itemId;
                }
            }
            // 空位按需求份数、再按存量补位；只补持续进入候选足够久的项
            while (needN < this.needsCache.Length)
            {
                // Picks the candidate wanted by most (slot, input) pairs, and on a tie the one
                // with the lower buffer level. A new candidate must have been a candidate on at
                // least 5 calls, counting this one, so short spikes do not change the list.
                int best = -1;
                for (int j = 0; j < candN; j++)
                {
                    if (this.candUsed[j] != 0 || this.candExcluded[j] != 0) continue;
                    if (this.wantTicks[this.candIds[j]] < 5) continue;
                    if (best < 0) { best = j; continue; }
                    if (this.candCount[j] > this.candCount[best]) best = j;
                    else if (this.candCount[j] == this.candCount[best]
                        && this.candStock[j] < this.candStock[best]) best = j;
                }
                // No eligible candidate is left; the remaining places stay 0.
                if (best < 0) break;
                this.candUsed[best] = 1;
                this.needsCache[needN++] = this.candIds[best];
            }
            // 溢出日志：候选超过接口上限时输出；指纹去重
            int eligibleN = 0;
            // More eligible candidates than advertised ones means some were left out, either for
            // lack of room or because they are still waiting out their wantTicks.
            for (int j = 0; j < candN; j++) if (this.candExcluded[j] == 0) eligibleN++;
            if (eligibleN > needN)
            {
                // The hash covers both the left-out and the advertised ids, so a change in either
                // logs again.
                int h = 17;
                for (int j = 0; j < candN; j++)
                    if (this.candUsed[j] == 0 && this.candExcluded[j] == 0) h = h * 31 + this.candIds[j];
                for (int i = 0; i < needN; i++) h = h * 31 + this.needsCache[i];
                if (h != this.lastExcludedHash)
                {
                    this.lastExcludedHash = h;
                    System.Text.StringBuilder eb = new System.Text.StringBuilder(200);
                    eb.Append("可对外申报的输入物品种类超过接口上限 6：本轮申报[");
                    for (int i = 0; i < needN; i++)
                    {
                        if (i > 0) eb.Append(',');
                        eb.Append(this.needsCache[i]);
                    }
                    eb.Append("]，未申报[");
                    bool needComma = false;
                    for (int j = 0; j < candN; j++)
                    {
                        if (this.candUsed[j] != 0 || this.candExcluded[j] != 0) continue;
                        if (needComma) eb.Append(',');
                        needComma = true;
                        eb.Append(this.candIds[j]).Append("(缺口").Append(this.candStock[j]).Append(')');
                    }
                    // The message's wording depends on the InsertFix setting.
                    eb.Append(HotTune.InsertFix
                        ? "]/v0.1.6：未申报物品已由 insertfix 接管（分拣器仍可直接送入内部总线），仅此提示。"
                        : "]。这些物品的分拣器暂时送不进来 —— 请把 8 个槽位的输入种类收敛到 ≤6。");
                    Plugin.Log.LogInfo(eb.ToString());
                }
            }
            else this.lastExcludedHash = 0;
            // UI 统计
            this.uiAllInputCount = encN;
            // encN counts every required item; the external count leaves out items a slot
            // produces. Left-out external ids are listed up to the size of uiUnadvExternalIds.
            this.uiExternalInputCount = 0;
            this.uiUnadvExternalCount = 0;
            for (int i = 0; i < encN; i++) if (!IsInternalProduct(encIds[i])) this.uiExternalInputCount++;
            for (int j = 0; j < candN; j++)
            {
                if (candExcluded[j] != 0 || candUsed[j] != 0) continue;
                int itemId = candIds[j];
                if (this.IsInternalProduct(itemId)) continue;
                if (this.uiUnadvExternalCount >= this.uiUnadvExternalIds.Length) break;
                this.uiUnadvExternalIds[this.uiUnadvExternalCount++] = itemId;
            }

            // Publishes the list first; RebuildSorterNeeds then builds its list from the new
            // hubInputIds, and BindEntityNeeds points entityNeeds at sorterNeeds, replacing the
            // binding UpdateHubInputIds just made. Exceptions in these two calls are swallowed.
            this.UpdateHubInputIds(this.needsCache, needN);
            try
            {
                this.RebuildSorterNeeds();
                this.BindEntityNeeds();
            }
            catch
            {
            }
            // Returns the shared needsCache, which the next call overwrites.
            return this.needsCache;
        }

        /// <summary>
        /// Request threshold = max(recipe count × RequestMul, RequestFloor); an index past the
        /// counts array uses 1. Example: count 2, RequestMul 3 and RequestFloor 10 give 10.
        /// </summary>
        private static int HubRequestThreshold(AssemblerComponent slot, int k)
        {
            int[] counts = slot.recipeExecuteData.requireCounts;
            return Mathf.Max(((k < counts.Length) ? counts[k] : 1) * HotTune.RequestMul, HotTune.RequestFloor);
        }

        /// <summary>
        /// 更新申报列表；有变化时重建接口位配方，并把 needs 镜像到接口位组件与 entityNeeds。
        /// </summary>
        private void UpdateHubInputIds(int[] needs, int needCount)
        {
            // Copies needs into hubInputIds and pads with 0. It counts as changed when
            // inputMapDirty is set, no interface recipe exists yet, or any entry differs.
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return;
            bool changed = this.inputMapDirty || this.interfaceRecipe == null;
            for (int i = 0; i < this.hubInputIds.Length; i++)
            {
                int v = (i < needCount) ? needs[i] : 0;
                if (this.hubInputIds[i] != v) { this.hubInputIds[i] = v; changed = true; }
            }
            if (!changed) return;
            this.inputMapDirty = false;
            // Debug log, limited to 200 entries per instance.
            if (HubWindow.DebugEnabled && this.needsChangeLogCount < 200)
            {
                this.needsChangeLogCount++;
                StringBuilder nc = new StringBuilder(80);
                nc.Append("[needs] 申报变更 frame=").Append(Time.frameCount).Append(" list=[");
                for (int i = 0; i < this.hubInputIds.Length; i++)
                {
                    if (i > 0) nc.Append(',');
                    nc.Append(this.hubInputIds[i]);
                }
                nc.Append(']');
                Plugin.Log.LogInfo(nc.ToString());
            }
            // The recipe is rebuilt before needs are mirrored, so the interface's requires and
            // needs list the same items.
            this.RebuildInterfaceRecipe(fs);
            int slot = this.InterfaceSlotId();
            if (slot > 0 && slot < fs.assemblerPool.Length)
            {
                // Struct copy: the edits reach the pool only through the assignment back below.
                AssemblerComponent comp = fs.assemblerPool[slot];
                // The needs array is replaced only when its length differs; otherwise it is
                // overwritten in place, so existing references to it see the new ids.
                if (comp.needs == null || comp.needs.Length != this.hubInputIds.Length)
                    comp.needs = new int[this.hubInputIds.Length];
                for (int i = 0; i < comp.needs.Length; i++) comp.needs[i] = this.hubInputIds[i];
                fs.assemblerPool[slot] = comp;
                try
                {
                    int[][] entityNeeds = this.factory.entityNeeds;
                    if (entityNeeds != null && this.entityId > 0 && this.entityId < entityNeeds.Length)
                        entityNeeds[this.entityId] = comp.needs;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 重建接口位配方：
        /// - requires = 申报列表（数量为 1 或 0）；
        /// - products = 各槽位产物去重后的前 6 种（数量 1）。
        /// 缓冲长度或产物集合变化时，先把旧 served 退回总线再重建缓冲。
        /// </summary>
        private void RebuildInterfaceRecipe(FactorySystem fs)
        {
            // requires mirrors the advertised list, with count 1 for a real item and 0 for an
            // empty place. products are the first k distinct outputs in slot order, gathered from
            // every slot with execute data, whether or not it has a recipe id.
            int k = HubConst.MaxAdvertisedNeeds;
            int[] requires = new int[k];
            int[] counts = new int[k];
            for (int i = 0; i < k; i++)
            {
                requires[i] = this.hubInputIds[i];
                counts[i] = (requires[i] > 0) ? 1 : 0;
            }
            int[] products = new int[k];
            int[] pcounts = new int[k];
            int pn = 0;
            if (fs != null)
            {
                for (int i = 0; i < HubConst.SlotCount && pn < k; i++)
                {
                    AssemblerComponent slot;
                    if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                    if (slot.recipeExecuteData == null) continue;
                    int[] pp = slot.recipeExecuteData.products;
                    for (int j = 0; j < pp.Length && pn < k; j++)
                    {
                        int pid = pp[j];
                        if (pid <= 0 || Contains(products, pn, pid)) continue;
                        products[pn] = pid;
                        pcounts[pn] = 1;
                        pn++;
                    }
                }
            }
            this.interfaceRecipe = new RecipeExecuteData(requires, counts, products, pcounts, 1, 0, false);
            if (this.factory != null && this.factory.factorySystem != null)
            {
                int slot = this.InterfaceSlotId();
                if (slot > 0 && slot < this.factory.factorySystem.assemblerPool.Length)
                {
                    AssemblerComponent itf = this.factory.factorySystem.assemblerPool[slot];
                    RecipeExecuteData oldRecipe = this.interfaceRecipeOld;
                    // The old buffers can be kept only if their lengths match the new requires and
                    // products.
                    bool buffersFit = (itf.served != null && itf.served.Length == requires.Length
                        && itf.produced != null && itf.produced.Length == products.Length);
                    // With no earlier recipe this is false, so the first rebuild always allocates
                    // fresh buffers.
                    bool sameProducts = SameInts(products, (oldRecipe != null) ? oldRecipe.products : null);
                    if (!buffersFit || !sameProducts)
                    {
                        // 先把旧 served 退还总线，再重建缓冲
                        if (itf.served != null && this.hubInputIds != null)
                        {
                            // Before fresh buffers replace the old ones, each served count is
                            // returned to the bus by position against hubInputIds, clamped to the
                            // room below BusCap; anything that does not fit is logged and dropped.
                            int cnt = Mathf.Min(itf.served.Length, this.hubInputIds.Length);
                            for (int si = 0; si < cnt; si++)
                            {
                                int val = itf.served[si];
                                int itemId = this.hubInputIds[si];
                                if (val > 0 && itemId > 0 && itemId < this.bus.Length)
                                {
                                    int free = HotTune.BusCap - this.bus[itemId];
                                    int give = Mathf.Min(val, free);
                                    if (give > 0) { this.bus[itemId] += give; itf.served[si] -= give; }
                                    if (itf.served[si] > 0)
                                    {
                                        Plugin.Log.LogWarning("[loss] 接口重建：item=" + itemId + " 有 " + itf.served[si] + " 个塞不进总线（busCap 满），已丢弃（请把该物品留空位）");
                                        itf.served[si] = 0;
                                    }
                                }
                            }
                        }
                        // New zeroed buffers; slotLastProduced is cleared together with the
                        // produced buffer.
                        itf.served = new int[requires.Length];
                        itf.incServed = new int[requires.Length];
                        itf.produced = new int[products.Length];
                        for (int pi = 0; pi < this.slotLastProduced.Length; pi++) this.slotLastProduced[pi] = 0;
                    }
                    // The new recipe is attached even when the old buffers are kept.
                    itf.recipeExecuteData = this.interfaceRecipe;
                    this.factory.factorySystem.assemblerPool[slot] = itf;
                }
            }
            this.interfaceRecipeOld = this.interfaceRecipe;
        }

        /// <summary>
        /// A null array never compares equal, even to another null.
        /// </summary>
        private static bool SameInts(int[] a, int[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>守恒探针：逐项打印总线、槽内输入、接口缓冲、槽产物与生产统计。</summary>
        private void LogConservationProbe(FactorySystem fs)
        {
            // Gathers up to 48 distinct item ids from slot inputs and outputs plus a few fixed
            // ids. For each id it logs bus stock, slot input buffers, interface buffers, slot
            // outputs and the statistics registers; any exception becomes a warning.
            try
            {
                // 收集物品集合：8 槽输入 + 8 槽产物 + 三种常用物品
                const int MAX = 48;
                int[] idsArr = new int[MAX];
                int nIds = 0;
                for (int i = 0; i < HubConst.SlotCount; i++)
                {
                    AssemblerComponent slot;
                    if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                    if (slot.recipeExecuteData == null) continue;
                    int[] reqs = slot.recipeExecuteData.requires;
                    int[] prods = slot.recipeExecuteData.products;
                    if (reqs != null)
                        for (int j = 0; j < reqs.Length; j++) AddUnique(idsArr, ref nIds, reqs[j]);
                    if (prods != null)
                        for (int j = 0; j < prods.Length; j++) AddUnique(idsArr, ref nIds, prods[j]);
                }
                AddUnique(idsArr, ref nIds, 1101);
                AddUnique(idsArr, ref nIds, 1102);
                AddUnique(idsArr, ref nIds, 1104);
                FactoryProductionStat stats = (GameMain.statistics != null)
                    ? GameMain.statistics.production.factoryStatPool[this.factory.index] : null;
                int ifSlot = this.InterfaceSlotId();
                // With no interface component a default struct is used; its served is null, so the
                // interface column reads 0.
                AssemblerComponent ifc = (ifSlot > 0 && ifSlot < fs.assemblerPool.Length)
                    ? fs.assemblerPool[ifSlot] : default(AssemblerComponent);
                StringBuilder b = new StringBuilder(512);
                b.Append("守恒探针 ");
                for (int k = 0; k < nIds; k++)
                {
                    int it = idsArr[k];
                    if (it <= 0 || it >= this.bus.Length) continue;
                    int slotIn = 0, slotOut = 0;
                    for (int i = 0; i < HubConst.SlotCount; i++)
                    {
                        AssemblerComponent slot;
                        if (this.TryGetSlotRef(fs, i, out slot) && slot.recipeExecuteData != null)
                        {
                            int[] reqs = slot.recipeExecuteData.requires;
                            int[] prods = slot.recipeExecuteData.products;
                            if (slot.served != null && reqs != null)
                                for (int j = 0; j < reqs.Length && j < slot.served.Length; j++)
                                    if (reqs[j] == it) slotIn += slot.served[j];
                            if (slot.produced != null && prods != null)
                                for (int j = 0; j < prods.Length && j < slot.produced.Length; j++)
                                    if (prods[j] == it) slotOut += slot.produced[j];
                        }
                    }
                    int ifOut = 0;
                    if (ifc.served != null && this.hubInputIds != null)
                    {
                        for (int j = 0; j < this.hubInputIds.Length && j < ifc.served.Length; j++)
                            if (this.hubInputIds[j] == it) ifOut += ifc.served[j];
                    }
                    int stP = (stats != null && stats.productRegister != null && it < stats.productRegister.Length) ? stats.productRegister[it] : 0;
                    int stC = (stats != null && stats.consumeRegister != null && it < stats.consumeRegister.Length) ? stats.consumeRegister[it] : 0;
                    b.AppendFormat("[{0}]总线{1}/槽内{2}/接口{3}/槽产物{4}/统计产{5}/统计耗{6} ", it, bus[it], slotIn, ifOut, slotOut, stP, stC);
                }
                b.AppendFormat(" 输出累计[1201]={0}[1202]={1}[1203]={2}", outTaken[0x4B1], outTaken[0x4B2], outTaken[0x4B3]);
                Plugin.Log.LogInfo(b.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("守恒探针失败：" + e.Message);
            }
        }

        /// <summary>
        /// Ignores ids ≤ 0 and duplicates, and drops values silently once the array is full.
        /// </summary>
        private static void AddUnique(int[] arr, ref int n, int v)
        {
            if (v <= 0) return;
            for (int i = 0; i < n; i++) if (arr[i] == v) return;
            if (n < arr.Length) arr[n++] = v;
        }

        /// <summary>缓冲探针：打印调参值与各槽位每项输入的保有量/申报阈值。</summary>
        private void LogBufferProbe(FactorySystem fs)
        {
            try
            {
                StringBuilder b = new StringBuilder(360);
                // Effective speed = SlotSpeedInt / 10000 × writers, where writers is 1 in vanilla
                // drive and 3 otherwise. SlotSpeedInt 10000 under the mod's drive gives 3.00x.
                int writers = HotTune.VanillaDrive ? 1 : 3;
                float effSpeed = HotTune.SlotSpeedInt / 10000f * writers;
                b.AppendFormat("缓冲探针 有效速度={0:0.00}x（写入者={1}） slotSpeed={2} holdMul={3} productCap={4} busCap={5} requestMul={6} requestFloor={7} rebalance={8} drive={9} |",
                    effSpeed, writers, HotTune.SlotSpeedInt, HotTune.HoldMul, HotTune.ProductCap, HotTune.BusCap,
                    HotTune.RequestMul, HotTune.RequestFloor, HotTune.Rebalance ? 1 : 0, HotTune.VanillaDrive ? "vanilla" : "mod");
                for (int i = 0; i < HubConst.SlotCount; i++)
                {
                    AssemblerComponent slot;
                    if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                    if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                    int[] reqs = slot.recipeExecuteData.requires;
                    int[] counts = slot.recipeExecuteData.requireCounts;
                    if (reqs == null || counts == null) continue;
                    b.AppendFormat(" 槽{0} r{1} hold[", i, slot.recipeId);
                    // Each input is printed as item:hold/threshold, giving the level it is topped
                    // up to and the level below which it is requested.
                    for (int j = 0; j < reqs.Length && j < counts.Length; j++)
                        b.Append(reqs[j]).Append(':').Append(ServedHoldSizeAt(counts, j)).Append('/').Append(HubRequestThreshold(slot, j)).Append(' ');
                    b.Append(']');
                }
                Plugin.Log.LogInfo(b.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("缓冲探针失败：" + e.Message);
            }
        }

        // ---------- 接口位 ----------

        /// <summary>初始化接口位组件：无配方、零速度，挂上接口位伪配方与缓冲。</summary>
        private void SetupHubInterfaceSlot()
        {
            // Assumes factory is set. Points the entity at the interface component, builds the
            // recipe, then gives the component fresh buffers sized to that recipe, no recipe id
            // and zero speed, and writes it back to the pool.
            FactorySystem fs = this.factory.factorySystem;
            int iSlot = this.InterfaceSlotId();
            if (iSlot <= 0 || iSlot >= fs.assemblerPool.Length)
            {
                Plugin.Log.LogError("枢纽接口位取不到 assemblerId，分拣器将无法与枢纽交互。");
                return;
            }
            this.factory.entityPool[this.entityId].assemblerId = iSlot;
            // Runs UpdateNeeds and rebuilds the recipe, so interfaceRecipe is non-null before its
            // arrays are sized.
            this.EnsureInterfaceRecipe();
            AssemblerComponent itf = fs.assemblerPool[iSlot];
            itf.served = new int[this.interfaceRecipe.requires.Length];
            itf.incServed = new int[this.interfaceRecipe.requires.Length];
            itf.produced = new int[this.interfaceRecipe.products.Length];
            itf.needs = new int[HubConst.MaxAdvertisedNeeds];
            itf.recipeId = 0;
            itf.recipeType = ERecipeType.None;
            itf.speed = 0;
            itf.speedOverride = 0;
            itf.recipeExecuteData = this.interfaceRecipe;
            itf.pcId = this.hubPcId;
            fs.assemblerPool[iSlot] = itf;
            // Run again once the fresh buffers are in place. needsCache is zero-padded, so passing
            // the full length as the count is harmless.
            this.UpdateHubInputIds(this.UpdateNeeds(), HubConst.MaxAdvertisedNeeds);
        }

        /// <summary>
        /// 定位接口位：依次尝试实体的 assemblerId、缓存 id、扫描同实体且不属于槽位的组件。
        /// </summary>
        private int InterfaceSlotId()
        {
            // Accepts an id only if it is in range, the pool entry's own id matches (a live
            // entry), it belongs to this entity and it is not one of the recipe slots. It tries
            // the entity's assemblerId, then the cached id, then a scan, and writes the winner
            // back to entityPool and the cache.
            FactorySystem fs = this.factory.factorySystem;
            if (fs == null || fs.assemblerPool == null || this.factory.entityPool == null) return 0;
            int id = this.factory.entityPool[this.entityId].assemblerId;
            if (id > 0 && id < fs.assemblerPool.Length && fs.assemblerPool[id].id == id
                && fs.assemblerPool[id].entityId == this.entityId && !this.IsOurSlotId(id))
            {
                this.cachedInterfaceId = id;
                return id;
            }
            int cached = this.cachedInterfaceId;
            if (cached > 0 && cached < fs.assemblerPool.Length && fs.assemblerPool[cached].id == cached
                && fs.assemblerPool[cached].entityId == this.entityId && !this.IsOurSlotId(cached))
            {
                this.factory.entityPool[this.entityId].assemblerId = cached;
                return cached;
            }
            // Fallback scan from 1 to assemblerCursor; the first match wins and is logged. Returns
            // 0 if nothing matches.
            for (int i = 1; i < fs.assemblerCursor && i < fs.assemblerPool.Length; i++)
            {
                if (fs.assemblerPool[i].id == i && fs.assemblerPool[i].entityId == this.entityId && !this.IsOurSlotId(i))
                {
                    this.factory.entityPool[this.entityId].assemblerId = i;
                    this.cachedInterfaceId = i;
                    Plugin.Log.LogInfo("枢纽接口位由扫描兜底定位到 assemblerId=" + i);
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Separates the interface component from the recipe slots that belong to the same entity.
        /// </summary>
        private bool IsOurSlotId(int id)
        {
            if (id <= 0 || this.slotIds == null) return false;
            for (int i = 0; i < this.slotIds.Length; i++)
                if (this.slotIds[i] == id) return true;
            return false;
        }

        /// <summary>
        /// UpdateHubInputIds already rebuilds when the list changed; the recipe is then rebuilt
        /// again either way, so callers always get a recipe that matches the current slots.
        /// </summary>
        private void EnsureInterfaceRecipe()
        {
            this.UpdateHubInputIds(this.UpdateNeeds(), HubConst.MaxAdvertisedNeeds);
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs != null) this.RebuildInterfaceRecipe2(fs);
        }

        private void RebuildInterfaceRecipe2(FactorySystem fs)
        {
            this.RebuildInterfaceRecipe(fs);
        }

        /// <summary>
        /// 可对外提供的某产物数量 = 总线 + 各槽产物；
        /// 若也是内部需要的中间品：导出时扣除内部保留量，不导出时只有总线接近上限才放行。
        /// </summary>
        private int CountInSlots(FactorySystem fs, int itemId)
        {
            // Available amount = bus + every slot's produced count for the item. For an
            // intermediate, ExportIntermediates subtracts a reserve of max(ChainReserve × demand,
            // 10). Otherwise nothing is exported until the bus reaches 90% of ProductCap, and then
            // the full total is. Example: bus 40, produced 15, demand 3 and ChainReserve 5 give a
            // reserve of 15 and an export of 40.
            int total = (this.bus != null && itemId > 0 && itemId < this.bus.Length) ? this.bus[itemId] : 0;
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeExecuteData == null || slot.produced == null) continue;
                int[] products = slot.recipeExecuteData.products;
                for (int j = 0; j < products.Length && j < slot.produced.Length; j++)
                    if (products[j] == itemId) total += slot.produced[j];
            }
            if (this.IsInternalNeed(itemId))
            {
                int demand = this.InternalDemand(itemId);
                if (demand < 1) demand = 1;
                int reserve = Mathf.Max(HotTune.ChainReserve * demand, 10);
                if (HotTune.ExportIntermediates)
                {
                    total = Mathf.Max(0, total - reserve);
                }
                else
                {
                    int stock = (this.bus != null && itemId < this.bus.Length) ? this.bus[itemId] : 0;
                    // The threshold is truncated: a ProductCap of 105 gives 94.
                    if (stock >= (int)(HotTune.ProductCap * 0.9f))
                    {
                        if (this.exportOverflowLogCount < 60)
                        {
                            this.exportOverflowLogCount++;
                            Plugin.Log.LogInfo("[export] 中间品总线接近上限，强制溢出：item=" + itemId + " stock=" + stock);
                        }
                    }
                    else
                    {
                        total = 0;
                    }
                }
            }
            return total;
        }

        /// <summary>重新把本实体的 entityNeeds 条目指向接口位的 needs 数组。</summary>
        public void ReassertNeedsBinding()
        {
            // Points entityNeeds back at the interface's needs array rather than sorterNeeds; it
            // returns without change if the interface or its needs array is missing, and errors
            // are swallowed.
            try
            {
                FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
                if (fs == null) return;
                int iSlot = this.InterfaceSlotId();
                if (iSlot <= 0 || iSlot >= fs.assemblerPool.Length) return;
                AssemblerComponent itf = fs.assemblerPool[iSlot];
                if (itf.needs == null) return;
                int[][] entityNeeds = this.factory.entityNeeds;
                if (entityNeeds != null && this.entityId > 0 && this.entityId < entityNeeds.Length)
                    entityNeeds[this.entityId] = itf.needs;
            }
            catch
            {
            }
        }

        /// <summary>从槽位产物、再从总线扣除 count 件物品（不超过可用量），返回实际扣除数。</summary>
        private int ConsumeFromStock(FactorySystem fs, int itemId, int count)
        {
            // The request is clamped to CountInSlots, so any intermediate reserve is protected.
            // Outputs are taken slot by slot, then from the bus. Example: request 20 with 12
            // available is clamped to 12; slots give 5 and 4, the bus gives 3, and 12 is returned.
            if (count <= 0) return 0;
            int available = this.CountInSlots(fs, itemId);
            if (count > available)
            {
                if (this.consumeShortLogCount < 30)
                {
                    this.consumeShortLogCount++;
                    Plugin.Log.LogWarning("[loss] ConsumeFromStock 请求超过库存：item=" + itemId + " 请求=" + count
                        + " 可用=" + available + "（已按可用量扣减）");
                }
                count = available;
            }
            // The return value is requested minus what could not be taken.
            int requested = count;
            for (int i = 0; i < HubConst.SlotCount && count > 0; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeExecuteData == null || slot.produced == null) continue;
                int[] products = slot.recipeExecuteData.products;
                for (int j = 0; j < products.Length && j < slot.produced.Length && count > 0; j++)
                {
                    if (products[j] == itemId && slot.produced[j] > 0)
                    {
                        int c = Mathf.Min(slot.produced[j], count);
                        slot.produced[j] -= c;
                        count -= c;
                    }
                }
                // Every slot visited is written back, changed or not.
                this.WriteSlot(fs, i, ref slot);
            }
            if (count > 0 && this.bus != null && itemId > 0 && itemId < this.bus.Length)
            {
                lock (this.busLock)
                {
                    int c = Mathf.Min(this.bus[itemId], count);
                    this.bus[itemId] -= c;
                    count -= c;
                }
            }
            return requested - count;
        }

        /// <summary>
        /// First pass counts items with positive stock, second pass fills arrays of exactly that
        /// size; item 0 and empty items are left out.
        /// </summary>
        public void ExportBus(out int[] items, out int[] counts)
        {
            this.EnsureBus();
            int n = 0;
            for (int itemId = 1; itemId < this.bus.Length; itemId++)
                if (this.bus[itemId] > 0) n++;
            items = new int[n];
            counts = new int[n];
            int k = 0;
            for (int itemId = 1; itemId < this.bus.Length; itemId++)
            {
                if (this.bus[itemId] > 0)
                {
                    items[k] = itemId;
                    counts[k] = this.bus[itemId];
                    k++;
                }
            }
        }

        /// <summary>
        /// Overwrites the counts of listed items and leaves all others as they were; out-of-range
        /// ids are ignored, and counts are not clamped to BusCap.
        /// </summary>
        public void ImportBus(int[] items, int[] counts)
        {
            if (items == null || counts == null) return;
            this.EnsureBus();
            for (int i = 0; i < items.Length && i < counts.Length; i++)
            {
                int itemId = items[i];
                if (itemId > 0 && itemId < this.bus.Length) this.bus[itemId] = counts[i];
            }
        }

        // ---------- 内部总线 ----------
        private int[] bus = new int[HubConst.MaxItemId];
        /// <summary>
        /// Guards the read-modify-write of bus counts in the insert, push, feed and consume paths.
        /// </summary>
        private readonly object busLock = new object();

        /// <summary>
        /// Handed to entityNeeds by reference, so it is readonly and always rebuilt in place rather
        /// than replaced.
        /// </summary>
        private readonly int[] sorterNeeds = new int[16];
        private readonly int[] lastProbeTime = new int[HubConst.SlotCount];
        /// <summary>
        /// needsCache is UpdateNeeds' result buffer; hubInputIds is the published list and decides
        /// whether the interface recipe is rebuilt.
        /// </summary>
        private readonly int[] needsCache = new int[HubConst.MaxAdvertisedNeeds];
        private readonly int[] hubInputIds = new int[HubConst.MaxAdvertisedNeeds];
        /// <summary>
        /// Parallel arrays indexed by candidate position, with room for 48 distinct candidates per
        /// UpdateNeeds call.
        /// </summary>
        private readonly int[] candIds = new int[48];
        private readonly int[] candCount = new int[48];
        private readonly int[] candStock = new int[48];
        private readonly int[] candUsed = new int[48];
        private readonly int[] candExcluded = new int[48];
        private readonly int[] wantTicks = new int[HubConst.MaxItemId]; // 去抖计数
        private readonly int[] encIds = new int[48];
        /// <summary>
        /// Indexed by item id: starvedTicks persists across calls, while starvedNow is scratch
        /// cleared on each UpdateNeeds.
        /// </summary>
        private readonly int[] starvedTicks = new int[HubConst.MaxItemId];
        private readonly int[] starvedNow = new int[HubConst.MaxItemId];
        /// <summary>
        /// Cleared whenever the interface buffers are reallocated.
        /// </summary>
        private readonly int[] slotLastProduced = new int[6];
        private readonly int[] lastCycle = new int[HubConst.SlotCount];
        private readonly bool[] cycleInit = new bool[HubConst.SlotCount];
        /// <summary>
        /// Indexed by item id; the conservation probe prints entries from it.
        /// </summary>
        private readonly int[] outTaken = new int[HubConst.MaxItemId];
    }
}
