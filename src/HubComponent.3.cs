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
    internal sealed class HubComponent
    {
        public int entityId;

        private int sorterNeedCount;
        private int insertFixLogCount;
        private int uiReqTypeCount;
        private int uiUnadvExternalCount;
        private int uiExternalInputCount;
        private int uiAllInputCount;
        private int hubPcId;

        // 8 个槽位在 assemblerPool 中的池 id
        private int[] slotIds = new int[8];

        private PlanetFactory factory;

        // 无统计对象时使用的暂存寄存器
        private static readonly int[] TempRegister = new int[12000];

private int signLogCount;             // 诊断：sign 压制命中日志上限
private int exportOverflowLogCount;   // 诊断：中间品溢出日志上限
private int needsChangeLogCount;      // 诊断：needs 变更日志上限
        private int probeTick;
        private int ttsTicks;

        private int ifaceProbeTick;   // 低频接口位探针

        // 供给轮询起点，避免槽0永远优先
        private int feedRotation;
        private int lastInternalExcludedHash; // 内部可产品未申报日志去重指纹
        private readonly int[] lastSeenRecipe = new int[8]; // §K 外部改配方检测用
        private int lastEncCount;             // 上帧 encIds 长度（探针查看用）
        private int lastExcludedHash;         // §B 排除日志去重指纹
        private int needsAssertFailCount;     // R1 接口位 needs/requires 断言失败日志去重计数
        private bool inputMapDirty;

        private RecipeExecuteData interfaceRecipeOld;
        // 接口位 assemblerId 缓存：EntityData.assemblerId 不可靠，缺失时复用
        private int cachedInterfaceId;

        // 接口位的伪配方：requires 即对外申报的输入物品
        private RecipeExecuteData interfaceRecipe;

        private float hubAnimTime;
        private bool hubAnimInit;
        private int hubNormErrorCount;  // NormalizeVisuals 异常日志去重计数

        private int consumeShortLogCount;   // ConsumeFromStock 请求超可用的日志计数
        private int producedLossLogCount;   // TransferToSlots 输出取走量对不上的日志计数

        public PlanetFactory Factory
        {
            get { return this.factory; }
        }

        public int GetBusCount(int itemId)
        {
            if (this.bus == null || itemId <= 0 || itemId >= this.bus.Length) return 0;
            return this.bus[itemId];
        }

        // ---------- UI 读取接口 ----------

        public int AdvertisedCount
        {
            get
            {
                if (this.hubInputIds == null) return 0;
                int n = 0;
                while (n < this.hubInputIds.Length && this.hubInputIds[n] > 0) n++;
                return n;
            }
        }

        public int GetAdvertisedItem(int index)
        {
            if (this.hubInputIds == null || index < 0 || index >= this.hubInputIds.Length) return 0;
            return this.hubInputIds[index];
        }

        public int GetHubStock(int itemId)
        {
            return this.HubBuffered(itemId);
        }

        /// <summary>把已生产且暂存在槽位与内部总线里的产品填入预览（最多 max 项），返回项数。
        /// 数量 = 各已配方槽 produced + 总线内部存量。</summary>
        public int CollectProducts(int[] items, int[] counts, int max)
        {
            if (items == null || counts == null || max <= 0) return 0;
            if (items.Length < max || counts.Length < max) return 0;
            this.EnsureBus();
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            int n = 0;
            if (fs != null)
            {
                for (int slot = 0; slot < this.slotIds.Length; slot++)
                {
                    AssemblerComponent comp;
                    if (!this.TryGetSlotRef(fs, slot, out comp)) continue;
                    if (comp.recipeExecuteData == null || comp.produced == null) continue;
                    int[] products = comp.recipeExecuteData.products;
                    if (products == null) continue;
                    int len = Mathf.Min(products.Length, comp.produced.Length);
                    for (int p = 0; p < len; p++)
                    {
                        int itemId = products[p];
                        if (itemId <= 0) continue;
                        int idx = -1;
                        for (int q = 0; q < n; q++)
                            if (items[q] == itemId) { idx = q; break; }
                        if (idx < 0)
                        {
                            // Once max distinct items are listed, further item kinds are skipped.
                            // The totals of items already listed can still grow.
                            if (n >= max) continue;
                            idx = n;
                            items[idx] = itemId;
                            counts[idx] = 0;
                            n++;
                        }
                        counts[idx] += comp.produced[p];
                    }
                }
            }
            for (int t = 0; t < n; t++)
            {
                int itemId = items[t];
                if (itemId > 0 && this.bus != null && itemId < this.bus.Length)
                    counts[t] += this.bus[itemId];
            }
            // Entries after the returned count are zeroed, so the caller's arrays never show stale
            // items.
            for (int z = n; z < max; z++)
            {
                items[z] = 0;
                counts[z] = 0;
            }
            return n;
        }

        /// <summary>统计 8 个槽位配方需求的物品种类（去重），结果存入 uiReqTypes。</summary>
        public int RequiredInputTypeCount()
        {
            this.uiReqTypeCount = 0;
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return 0;
            for (int slot = 0; slot < 8; slot++)
            {
                AssemblerComponent comp;
                if (!this.TryGetSlotRef(fs, slot, out comp)) continue;
                if (comp.recipeExecuteData == null || comp.recipeExecuteData.requires == null) continue;
                foreach (int itemId in comp.recipeExecuteData.requires)
                {
                    if (itemId <= 0) continue;
                    if (IndexOf(this.uiReqTypes, this.uiReqTypeCount, itemId) >= 0) continue;
                    // At 48 distinct item kinds the list stops growing, and the remaining needs of
                    // that slot are skipped.
                    if (this.uiReqTypeCount >= this.uiReqTypes.Length) break;
                    this.uiReqTypes[this.uiReqTypeCount++] = itemId;
                }
            }
            return this.uiReqTypeCount;
        }

        /// <summary>填充槽位需要、但当前未在接口位申报的物品。</summary>
        public int FillUnadvertisedInputs(int[] items, int max)
        {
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

        /// <summary>UI 用：按 8 个槽里的实际配方需求填充需求物品表（已申报的排在前面）。</summary>
        public int FillRequiredInputs(int[] items, int max)
        {
            if (items == null || max <= 0) return 0;
            int required = this.RequiredInputTypeCount();
            int n = 0;
            // Advertised items that a slot still needs come first, then the other needs, with
            // duplicates skipped.
            for (int i = 0; i < this.hubInputIds.Length && n < max; i++)
            {
                int itemId = this.hubInputIds[i];
                if (itemId <= 0 || IndexOf(this.uiReqTypes, required, itemId) < 0) continue;
                if (Contains(items, n, itemId)) continue;
                items[n++] = itemId;
            }
            for (int i = 0; i < required && n < max; i++)
            {
                int itemId = this.uiReqTypes[i];
                if (Contains(items, n, itemId)) continue;
                items[n++] = itemId;
            }
            return n;
        }

        public bool IsAdvertisedItem(int itemId)
        {
            if (itemId <= 0) return false;
            return Contains(this.hubInputIds, this.hubInputIds.Length, itemId);
        }

        public int ExternalInputTypeCount { get { return this.uiExternalInputCount; } }
        public int AllInputTypeCount { get { return this.uiAllInputCount; } }

        public int GetUnadvertisedExternalInputs(int[] items, int max)
        {
            if (items == null || max <= 0) return 0;
            int n = Mathf.Min(this.uiUnadvExternalCount, max);
            for (int i = 0; i < n; i++) items[i] = this.uiUnadvExternalIds[i];
            return n;
        }

        /// <summary>
        /// UI 取走产品库存：先从各槽 produced 扣，再从内部总线兜底。
        /// 返回实际取走数量。
        /// </summary>
        public int TakeProductStock(int itemId, int max)
        {
            if (itemId <= 0 || max <= 0) return 0;
            this.EnsureBus();
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            int taken = 0;
            if (fs != null)
            {
                for (int slot = 0; slot < this.slotIds.Length && taken < max; slot++)
                {
                    AssemblerComponent comp;
                    if (!this.TryGetSlotRef(fs, slot, out comp)) continue;
                    if (comp.recipeExecuteData == null || comp.produced == null) continue;
                    int[] products = comp.recipeExecuteData.products;
                    if (products == null) continue;
                    bool dirty = false;
                    int len = Mathf.Min(products.Length, comp.produced.Length);
                    for (int p = 0; p < len && taken < max; p++)
                    {
                        if (products[p] == itemId && comp.produced[p] > 0)
                        {
                            int c = Mathf.Min(comp.produced[p], max - taken);
                            comp.produced[p] -= c;
                            taken += c;
                            dirty = true;
                        }
                    }
                    // A slot is written back only if its produced counts changed, because the
                    // component is a copied struct.
                    if (dirty) this.WriteSlot(fs, slot, ref comp);
                }
            }
            // The store is used only for whatever the product buffers could not supply.
            if (taken < max && this.bus != null && itemId < this.bus.Length)
            {
                lock (this.busLock)
                {
                    int c = Mathf.Min(this.bus[itemId], max - taken);
                    if (c > 0)
                    {
                        this.bus[itemId] -= c;
                        taken += c;
                    }
                }
            }
            return taken;
        }

        /// <summary>UI 取出库存：依次从总线、接口位、各槽位输入缓冲扣除。</summary>
        public int TakeStock(int itemId, int max)
        {
            if (itemId <= 0 || max <= 0 || this.bus == null || itemId >= this.bus.Length) return 0;
            int taken = 0;
            lock (this.busLock)
            {
                int c = Mathf.Min(this.bus[itemId], max);
                if (c > 0) { this.bus[itemId] -= c; taken += c; }
            }
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null || taken >= max) return taken;

            int slotId = this.InterfaceSlotId();
            if (slotId > 0 && slotId < fs.assemblerPool.Length && this.hubInputIds != null)
            {
                AssemblerComponent comp = fs.assemblerPool[slotId];
                if (comp.served != null)
                {
                    for (int k = 0; k < this.hubInputIds.Length && k < comp.served.Length && taken < max; k++)
                    {
                        if (this.hubInputIds[k] != itemId || comp.served[k] <= 0) continue;
                        int c = Mathf.Min(comp.served[k], max - taken);
                        comp.served[k] -= c;
                        if (comp.served[k] == 0 && comp.incServed != null && k < comp.incServed.Length) comp.incServed[k] = 0;
                        taken += c;
                    }
                    // The interface copy is written back even when nothing was taken, because the
                    // struct was copied.
                    fs.assemblerPool[slotId] = comp;
                }
            }
            if (taken >= max) return taken;
            for (int s = 0; s < 8 && taken < max; s++)
            {
                AssemblerComponent comp;
                if (!this.TryGetSlotRef(fs, s, out comp) || comp.recipeExecuteData == null || comp.served == null) continue;
                int[] requires = comp.recipeExecuteData.requires;
                if (requires == null) continue;
                bool dirty = false;
                for (int k = 0; k < requires.Length && k < comp.served.Length && taken < max; k++)
                {
                    if (requires[k] != itemId || comp.served[k] <= 0) continue;
                    int c = Mathf.Min(comp.served[k], max - taken);
                    comp.served[k] -= c;
                    if (comp.served[k] == 0 && comp.incServed != null && k < comp.incServed.Length) comp.incServed[k] = 0;
                    taken += c;
                    dirty = true;
                }
                if (dirty) this.WriteSlot(fs, s, ref comp);
            }
            return taken;
        }

        /// <summary>把物品加回内部总线（不超过总线上限）。</summary>
        public void GiveBack(int itemId, int count)
        {
            if (itemId <= 0 || count <= 0 || this.bus == null || itemId >= this.bus.Length) return;
            lock (this.busLock)
            {
                // Returned items are capped at BusCap. Anything over the cap is not stored
                // anywhere.
                int free = HotTune.BusCap - this.bus[itemId];
                if (free > 0) this.bus[itemId] += Mathf.Min(free, count);
            }
        }

        // ---------- 分拣器需求列表 ----------

        /// <summary>物品是否在分拣器需求列表中。</summary>
        public bool IsHubInputItem(int itemId)
        {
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
            int n = 0;
            // Advertised items come first and slot recipe inputs after, with duplicates skipped.
            // The list is capped at 16 and the rest is zero-filled, so old entries do not linger.
            for (int i = 0; i < this.hubInputIds.Length && n < this.sorterNeeds.Length; i++)
            {
                int itemId = this.hubInputIds[i];
                if (itemId <= 0) continue;
                bool duplicate = false;
                for (int j = 0; j < n; j++)
                    if (this.sorterNeeds[j] == itemId) { duplicate = true; break; }
                if (!duplicate) this.sorterNeeds[n++] = itemId;
            }
            for (int slot = 0; slot < 8 && n < this.sorterNeeds.Length; slot++)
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
            for (int i = n; i < this.sorterNeeds.Length; i++)
                this.sorterNeeds[i] = 0;
            this.sorterNeedCount = n;
        }

        /// <summary>
        /// 把实体的 assemblerId 指回接口位，并让本实体的 entityNeeds 条目指向分拣器需求列表。
        /// </summary>
        public void BindEntityNeeds()
        {
            if (this.factory == null || this.entityId <= 0) return;
            try
            {
                int slotId = this.InterfaceSlotId();
                // Only a positive interface id is written back. With no interface found, the
                // entity's assemblerId is left as it is.
                if (slotId > 0 && this.factory.entityPool[this.entityId].assemblerId != slotId)
                    this.factory.entityPool[this.entityId].assemblerId = slotId;
                int[][] entityNeeds = this.factory.entityNeeds;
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
            // The 12000 bound matches the store size set by EnsureBus.
            if (itemId <= 0 || count <= 0 || itemId >= 12000) return 0;
            this.EnsureBus();
            if (itemId >= this.bus.Length) return 0;
            lock (this.busLock)
            {
                // The insert is all or nothing. If the whole count does not fit under BusCap, it
                // is rejected and returns 0, so the sorter keeps its item.
                if (HotTune.BusCap - this.bus[itemId] < count) return 0; // 总线满就拒收，交回分拣器
                this.bus[itemId] += count;
            }
            return count;
        }

        /// <summary>诊断：记录一次投料短路（按实体限条数）。</summary>
        public void NoteInsertFix(int itemId, int accepted)
        {
            if (this.insertFixLogCount >= 20) return;
            this.insertFixLogCount++;
            Plugin.Log.LogInfo("[insertfix] 分拣器投料短路：item=" + itemId + " x" + accepted
                + " → " + (accepted > 0 ? "已进内部总线" : "总线满拒收")
                + "（entity " + this.entityId + "）");
        }

        // ---------- GUI 读数源 ----------

        public int WorkingSlotCount
        {
            get
            {
                int n = 0;
                FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
                if (fs == null) return 0;
                for (int i = 0; i < this.slotIds.Length; i++)
                {
                    AssemblerComponent comp;
                    if (this.TryGetSlotRef(fs, i, out comp) && comp.recipeId != 0 && comp.replicating) n++;
                }
                return n;
            }
        }

        public int OccupiedSlotCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < 8; i++)
                    if (this.GetSlotRecipe(i) != 0) n++;
                return n;
            }
        }

        // ---------- 生命周期 ----------

public void Init(PlanetFactory planet)
        {
            this.factory = planet;
            this.EnsureBus();
            if (planet.factorySystem == null) return;
            this.hubPcId = planet.entityPool[this.entityId].powerConId;
            this.LogInitDiag("F1-前（创建槽位前）");
            // 先找回接口位；找不到才新建
            if (this.InterfaceSlotId() <= 0)
            {
                int slotId = planet.factorySystem.NewAssemblerComponent(this.entityId, 10000);
                if (slotId > 0)
                {
                    planet.entityPool[this.entityId].assemblerId = slotId;
                    this.cachedInterfaceId = slotId;
                    Plugin.Log.LogInfo("[问题3] 接口位组件缺失，已补建 assemblerId=" + slotId + "（实体 " + this.entityId + "）");
                }
            }
            this.SetupHubInterfaceSlot();
            // 先按本实体已有的池组件恢复 slotIds，没有对应组件的槽位才新建
            this.ReuseExistingSlots();
            for (int i = 0; i < 8; i++)
            {
                this.EnsureSlot(i);
            }
            this.ApplyHubEnergyDeclaration();
            this.LogInitDiag("F1-后（槽位创建并恢复 assemblerId 后）");
            if (HubWindow.Instance != null) HubWindow.Instance.LogSlotIds(this);
            Plugin.Log.LogInfo("枢纽组件就绪：实体 " + this.entityId + "，pcId=" + this.hubPcId + "，接口位 "
                + "assemblerId=" + planet.entityPool[this.entityId].assemblerId + "，槽位 " + 8 + " 个。");
        }

        public void OnAdded(PrebuildData data, PlanetFactory planet)
        {
            this.Init(planet);
        }

        /// <summary>拆除时：退还全部缓存，释放 8 个槽位组件与接口位组件。</summary>
        public void OnRemoved(PlanetFactory planet)
        {
            FactorySystem fs = (planet != null) ? planet.factorySystem : null;
            int iSlot = 0;
            try { iSlot = this.InterfaceSlotId(); } catch { }
            // 退还槽位与接口位的全部缓存以及内部总线
            try { this.RefundAllToPlayer(fs); }
            catch (Exception e) { Plugin.Log.LogWarning("拆除枢纽退还物品失败（部分物品可能丢失）：" + e.Message); }
            if (fs != null && this.slotIds != null)
            {
                for (int i = 0; i < this.slotIds.Length; i++)
                {
                    if (this.slotIds[i] > 0)
                    {
                        // The slot components are removed first. The interface is removed
                        // afterwards only if it is still alive, so a freed id is never removed
                        // twice.
                        fs.RemoveAssemblerComponent(this.slotIds[i]);
                        this.slotIds[i] = 0;
                    }
                }
            }
            if (fs != null && iSlot > 0 && iSlot < fs.assemblerPool.Length && fs.assemblerPool[iSlot].id == iSlot)
                fs.RemoveAssemblerComponent(iSlot);
            // 已删除的接口位不能继续被实体引用
            try
            {
                if (this.factory != null && this.factory.entityPool != null
                    && this.entityId > 0 && this.entityId < this.factory.entityPool.Length)
                    this.factory.entityPool[this.entityId].assemblerId = 0;
            }
            catch { }
            this.cachedInterfaceId = 0;

            // The store was already paid out by the refund, and clearing it again covers a refund
            // that failed partway.
            if (this.bus != null) Array.Clear(this.bus, 0, this.bus.Length);
            this.factory = null;
        }

        /// <summary>
        /// 清空引用、槽位 id 与内部总线（不释放池组件）。
        /// </summary>
        public void Free()
        {
            this.factory = null;
            this.hubPcId = 0;
            if (this.slotIds != null) Array.Clear(this.slotIds, 0, this.slotIds.Length);
            if (this.bus != null) Array.Clear(this.bus, 0, this.bus.Length);
        }

        // ---------- 拆除退还辅助 ----------

        private static void GiveToPlayer(Player player, int itemId, int count, int objId)
        {
            if (player == null || itemId <= 0 || count <= 0) return;
            try
            {
                int left = player.TryAddItemToPackage(itemId, count, 0, true, objId, false);
                // What does not fit in the package is passed to UIItemup.Up with the count that
                // was left over.
                if (left > 0) UIItemup.Up(itemId, left);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("退还物品失败 item=" + itemId + "：" + e.Message);
            }
        }

        private void RefundAllToPlayer(FactorySystem fs)
        {
            Player player = GameMain.mainPlayer;
            if (player == null || fs == null) return;
            int objId = this.entityId;
            // 槽位组件用原生接口退还（TakeBackItems_Assembler 处理输入与产物）
            if (this.slotIds != null)
            {
                for (int i = 0; i < this.slotIds.Length; i++)
                {
                    int id = this.slotIds[i];
                    if (id <= 0 || id >= fs.assemblerPool.Length) continue;
                    try { fs.TakeBackItems_Assembler(player, id); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("退还槽位 " + i + " 缓存失败：" + e.Message);
                    }
                }
            }
            // 接口位组件：served[i] 对应 hubInputIds[i] 的物品
            int iSlot = this.InterfaceSlotId();
            // Interface buffer position k holds the item at hubInputIds[k], so the refund relies
            // on the two staying aligned.
            if (iSlot > 0 && iSlot < fs.assemblerPool.Length && this.hubInputIds != null)
            {
                AssemblerComponent itf = fs.assemblerPool[iSlot];
                if (itf.served != null)
                {
                    int n = Mathf.Min(itf.served.Length, this.hubInputIds.Length);
                    bool dirty = false;
                    for (int k = 0; k < n; k++)
                    {
                        int cnt = itf.served[k];
                        int itemId = this.hubInputIds[k];
                        if (cnt > 0 && itemId > 0)
                        {
                            GiveToPlayer(player, itemId, cnt, objId);
                            itf.served[k] = 0;
                            if (itf.incServed != null && k < itf.incServed.Length) itf.incServed[k] = 0;
                            dirty = true;
                        }
                    }
                    if (dirty) fs.assemblerPool[iSlot] = itf;
                }
            }
            // 内部总线上的所有物品都退给玩家
            this.EnsureBus();
            if (this.bus != null)
            {
                lock (this.busLock)
                {
                    for (int itemId = 1; itemId < this.bus.Length; itemId++)
                    {
                        int cnt = this.bus[itemId];
                        if (cnt <= 0) continue;
                        GiveToPlayer(player, itemId, cnt, objId);
                        this.bus[itemId] = 0;
                    }
                }
            }
        }

        private void EnsureBus()
        {
            // The store is reallocated only if it is missing or too small. Reallocating discards
            // its contents.
            if (this.bus == null || this.bus.Length < 12000) this.bus = new int[12000];
        }

        // ---------- 实体信号（物品图标 + 数量徽章） ----------
        private void RefreshHubSign()
        {
            if (this.factory == null || this.entityId <= 0) return;
            // Writing to an entity id that was removed and then reused would change another
            // building's sign.
            if (!this.IsAlive()) return; // 已拆除或池对象已被复用时不写信号
            SignData[] signPool = this.factory.entitySignPool;
            if (signPool == null || this.entityId >= signPool.Length) return;

            int firstRecipe = 0;
            int occupied = 0;
            for (int i = 0; i < 8; i++)
            {
                int r = this.GetSlotRecipe(i);
                if (r != 0)
                {
                    if (firstRecipe == 0) firstRecipe = r;
                    occupied++;
                }
            }

            // signType 压制为 0；要在下面“数据没变就跳过”之前做
            if (signPool[this.entityId].signType != 0u)
            {
                if (this.signLogCount < 120)
                {
                    this.signLogCount++;
                    Plugin.Log.LogInfo("[sign] 枢纽实体 signType=" + signPool[this.entityId].signType + " → 压制为 0（隐藏）");
                }
                signPool[this.entityId].signType = 0u;
            }

            // 数量与第一个配方都没变时就不再写池
            if (signPool[this.entityId].count0 == occupied && this.lastSignFirst == firstRecipe) return;
            this.lastSignFirst = firstRecipe;

            signPool[this.entityId].iconType = (uint)(firstRecipe > 0 ? 2 : 0);
            signPool[this.entityId].iconId0 = (uint)firstRecipe;
            signPool[this.entityId].count0 = occupied;
        }

        // ---------- 槽位管理 ----------

        private void EnsureSlot(int index)
        {
            if (this.factory == null || this.factory.factorySystem == null) return;
            FactorySystem fs = this.factory.factorySystem;
            if (index < 0 || index >= 8) return;
            int id = this.slotIds[index];
            if (id > 0 && id < fs.assemblerPool.Length && fs.assemblerPool[id].id == id
                && fs.assemblerPool[id].entityId == this.entityId) return;
            int iSlot = this.InterfaceSlotId();
            // This is captured before the allocation so it can be restored if no live interface
            // component exists.
            int oldEntityAssemblerId = this.factory.entityPool[this.entityId].assemblerId;
            id = fs.NewAssemblerComponent(this.entityId, 10000);
            if (id <= 0)
            {
                Plugin.Log.LogError("枢纽槽位 " + index + " 分配 assemblerPool 组件失败（返回 " + id + "），该槽位本次不可用。");
                return;
            }
            // NewAssemblerComponent 会改写 entityPool[entityId].assemblerId，这里把它恢复为接口位
            if (iSlot > 0 && iSlot < fs.assemblerPool.Length && fs.assemblerPool[iSlot].id == iSlot)
            {
                this.factory.entityPool[this.entityId].assemblerId = iSlot;
                this.cachedInterfaceId = iSlot;
            }
            else
                this.factory.entityPool[this.entityId].assemblerId = oldEntityAssemblerId;
            fs.assemblerPool[id].pcId = this.hubPcId;
            this.slotIds[index] = id;
        }

        /// <summary>
        /// 读档重建时：把本实体已存在的池组件（接口位除外）按 id 升序分配给尚未持有 id 的槽位。
        /// </summary>
        private void ReuseExistingSlots()
        {
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return;
            int iSlot = this.InterfaceSlotId();
            if (iSlot <= 0) return;
            // 从池头扫描同实体组件，最多收集 16 个候选
            const int MAX_CAND = 16;
            int[] cand = new int[MAX_CAND];
            int cn = 0;
            // The scan is bounded by assemblerCursor, because entries at or past it have never
            // been handed out.
            int cur = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
            for (int id = 1; id < cur && cn < MAX_CAND; id++)
            {
                if (fs.assemblerPool[id].id == id && fs.assemblerPool[id].entityId == this.entityId && id != iSlot)
                    cand[cn++] = id;
            }
            if (cn == 0) return;
            Array.Sort(cand, 0, cn);
            int reused = 0;
            for (int i = 0; i < 8 && i < cn; i++)
            {
                // A slot that already holds an id keeps it. Only empty slots take candidates, in
                // ascending pool id order.
                if (this.slotIds[i] > 0) continue; // 不动槽位已持有的 id
                this.slotIds[i] = cand[i];
                reused++;
            }
            if (reused > 0) Plugin.Log.LogInfo("[F1] 复用读档里已存在的槽位组件 " + reused + " 个（避免每次读档重复创建导致 pool 膨胀）。");
        }

        /// <summary>诊断：记录 Init 创建槽位前后 assemblerId、assemblerCursor 与同实体组件。</summary>
        private void LogInitDiag(string tag)
        {
            try
            {
                FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
                if (fs == null) { Plugin.Log.LogInfo("[F1] " + tag + "：factorySystem=null"); return; }
                int eid = this.factory.entityPool[this.entityId].assemblerId;
                StringBuilder sb = new StringBuilder(320);
                sb.Append("[F1] ").Append(tag).Append("：entityPool.assemblerId=").Append(eid)
                  .Append("，assemblerCursor=").Append(fs.assemblerCursor).Append("，slotIds=[");
                for (int i = 0; i < 8; i++) { if (i > 0) sb.Append(','); sb.Append(this.slotIds[i]); }
                sb.Append("]，slotRecipes=[");
                for (int i = 0; i < 8; i++) { if (i > 0) sb.Append(','); sb.Append(this.GetSlotRecipe(i)); }
                sb.Append(']');
                sb.Append("，同实体组件=[");
                bool first = true;
                int cur = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                for (int id = 1; id < cur; id++)
                {
                    if (fs.assemblerPool[id].id == id && fs.assemblerPool[id].entityId == this.entityId)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(id).Append(':').Append(fs.assemblerPool[id].recipeId).Append(':').Append(fs.assemblerPool[id].served == null ? -1 : fs.assemblerPool[id].served.Length);
                    }
                }
                sb.Append(']');
                // 同实体、R==0 且 served==null 的原生装配机候选（排除当前接口位）
                int rCand = -1;
                int curC = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                for (int id = 1; id < curC; id++)
                {
                    if (fs.assemblerPool[id].id == id && fs.assemblerPool[id].entityId == this.entityId && id != eid
                        && fs.assemblerPool[id].recipeId == 0 && fs.assemblerPool[id].served == null) { rCand = id; break; }
                }
                if (eid > 0 && eid < fs.assemblerPool.Length && fs.assemblerPool[eid].id == eid)
                {
                    AssemblerComponent iCheck = fs.assemblerPool[eid];
                    sb.Append("，接口有效性：id=").Append(eid).Append(" recipeId=").Append(iCheck.recipeId)
                      .Append(" entityId=").Append(iCheck.entityId)
                      .Append(" servedLen=").Append(iCheck.served == null ? -1 : iCheck.served.Length)
                      .Append(" needsLen=").Append(iCheck.needs == null ? -1 : iCheck.needs.Length)
                      .Append(" assemblerId字段=").Append(this.factory.entityPool[this.entityId].assemblerId)
                      .Append(" entityNeeds同引用=");
                    bool match = false;
                    try
                    {
                        int[][] en = this.factory.entityNeeds;
                        match = (en != null && this.entityId > 0 && this.entityId < en.Length && en[this.entityId] == iCheck.needs);
                    }
                    catch { }
                    sb.Append(match);
                }
                sb.Append("，原生装配候选(recipeId=0且served=null)=").Append(rCand);
                // 接口位与槽位的冲突（应总为 False）
                bool ifaceInSlots = false;
                for (int i = 0; i < 8; i++) if (this.slotIds[i] == eid) ifaceInSlots = true;
                sb.Append("，接口位与槽位冲突=").Append(ifaceInSlots);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogInfo("[F1] 诊断日志失败：" + e.Message); }
        }

        public int GetSlotRecipe(int index)
        {
            AssemblerComponent comp;
            if (!this.TryGetSlotRef(this.factory != null ? this.factory.factorySystem : null, index, out comp)) return 0;
            return comp.recipeId;
        }

        /// <summary>
        /// 设置槽位配方。退还旧配方缓存 → SetRecipe → 清空输入/产物缓冲 → 标记接口位配方需重建。
        /// </summary>
        public void SetSlotRecipe(int index, int recipeId, bool refund = true)
        {
            if (this.factory == null || index < 0 || index >= 8) return;
            this.EnsureSlot(index);
            FactorySystem fs = this.factory.factorySystem;
            int id = this.slotIds[index];
            if (id <= 0 || id >= fs.assemblerPool.Length) return;
            // 只接受 HubConst.IsRecipeTypeAllowed 允许的配方类型；拒绝就直接返回、不动现状
            if (recipeId > 0)
            {
                RecipeProto rp = LDB.recipes.Select(recipeId);
                if (rp == null || !HubConst.IsRecipeTypeAllowed(rp.Type))
                {
                    Plugin.Log.LogInfo("分子装配枢纽拒绝配方 " + recipeId + "（类型 "
                        + (rp != null ? rp.Type.ToString() : "null")
                        + "）：分馏/研究/光子存储类配方需要专用机器逻辑，其它类型（含 MOD 扩展类型）都允许。");
                    return;
                }
            }
            // Setting the same recipe again is a no-op apart from recording it. This keeps the
            // buffers and is not treated as an outside change.
            int prev = fs.assemblerPool[id].recipeId;
            if (prev == recipeId)
            {
                this.lastSeenRecipe[index] = recipeId; // §K 内部切换同步记账
                return;
            }

            // 退还旧配方缓存的物料（served 输入 + produced 产物）
            if (refund && prev > 0)
            {
                Player p = GameMain.mainPlayer;
                if (p != null)
                {
                    try { fs.TakeBackItems_Assembler(p, id); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("退还槽位缓存物品失败：" + e.Message);
                    }
                }
            }

            fs.assemblerPool[id].SetRecipe(recipeId, this.factory.entitySignPool);
            fs.assemblerPool[id].pcId = this.hubPcId;
            // 清空输入与产物缓冲
            if (fs.assemblerPool[id].served != null)
                Array.Clear(fs.assemblerPool[id].served, 0, fs.assemblerPool[id].served.Length);
            if (fs.assemblerPool[id].incServed != null)
                Array.Clear(fs.assemblerPool[id].incServed, 0, fs.assemblerPool[id].incServed.Length);
            if (fs.assemblerPool[id].produced != null)
                Array.Clear(fs.assemblerPool[id].produced, 0, fs.assemblerPool[id].produced.Length);
            fs.assemblerPool[id].time = 0;

            // 配方归零时清空申报列表
            if (recipeId == 0)
            {
                for (int i = 0; i < this.hubInputIds.Length; i++)
                    this.hubInputIds[i] = 0;
            }
            // 接口位配方需重建
            this.interfaceRecipe = null;
            this.inputMapDirty = true;
            // The recipe is recorded as seen, so the outside-change check does not clear the slot
            // again on the next tick.
            this.lastSeenRecipe[index] = recipeId; // §K 槽位自身操作同步记账（不触发外部改变逻辑）
            Plugin.Log.LogInfo("SetSlotRecipe：槽位 " + index + "（assemblerPool id=" + id + "）设为配方 " + recipeId + "，回读 " + fs.assemblerPool[id].recipeId + "，已清空输入缓冲");
            this.RefreshHubSign();
        }

        // ---------- 池 id 查询 ----------

        /// <summary>返回槽位在 assemblerPool 中的池 id（-1 表示下标无效，0 表示槽位尚未创建）。</summary>
        public int GetSlotPoolId(int index)
        {
            if (this.slotIds == null || index < 0 || index >= this.slotIds.Length) return -1;
            return this.slotIds[index];
        }

        /// <summary>接口位在 assemblerPool 中的池 id（-1 表示无工厂或查询失败）。隔离探针/诊断用。</summary>
        public int InterfacePoolId
        {
            get
            {
                try { return this.factory != null ? this.InterfaceSlotId() : -1; }
                catch { return -1; }
            }
        }

        // ---------- 状态检查 ----------

        public bool IsAlive()
        {
            if (this.factory == null || this.factory.entityPool == null) return false;
            if (this.entityId <= 0 || this.entityId >= this.factory.entityPool.Length) return false;
            if (this.factory.entityPool[this.entityId].id != this.entityId) return false;
            try
            {
                ItemProto ip = LDB.items.Select((int)this.factory.entityPool[this.entityId].protoId);
                return ip != null && ip.ID == HubConst.RuntimeItemId;
            }
            catch
            {
                return false;
            }
        }

        // ---------- 生产循环 ----------
        public bool TryGetSlot(int index, out AssemblerComponent slot)
        {
            return this.TryGetSlotRef(this.factory != null ? this.factory.factorySystem : null, index, out slot);
        }

        private bool TryGetSlotRef(FactorySystem fs, int index, out AssemblerComponent slot)
        {
            slot = default(AssemblerComponent);
            if (fs == null || this.slotIds == null || index < 0 || index >= this.slotIds.Length) return false;
            int id = this.slotIds[index];
            // The pool id must be in range and must still hold a live component with that id.
            if (id <= 0 || fs.assemblerPool == null || id >= fs.assemblerPool.Length) return false;
            if (fs.assemblerPool[id].id != id) return false;
            slot = fs.assemblerPool[id];
            return true;
        }

        /// <summary>
        /// 专用驱动：每个有配方的槽位先排水、喂料，再跑原生 InternalUpdate，最后再喂料。
        /// </summary>
        public int InternalUpdate(float power, PlanetFactory planet)
        {
            this.factory = planet;
            FactorySystem fs = planet.factorySystem;
            if (fs == null) return 0;
            FactoryProductionStat stats = (GameMain.statistics != null)
                ? GameMain.statistics.production.factoryStatPool[planet.index] : null;
            int[] pr = (stats != null) ? stats.productRegister : TempRegister;
            int[] co = (stats != null) ? stats.consumeRegister : TempRegister;
            int ran = 0;
            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                ran++;
                this.PushToBus(fs, i, ref slot);
                this.FeedFromBus(fs, i, ref slot);
                slot.speed = HotTune.SlotSpeedInt;
                slot.speedOverride = HotTune.SlotSpeedInt;
                slot.InternalUpdate(power, pr, co);
                this.FeedFromBus(fs, i, ref slot);
                this.SnapshotServed(i, ref slot);
            }
            this.RefreshHubSign();
            return ran > 0 ? 1 : 0;
        }

        /// <summary>把槽位输入缓冲里超出保有量的部分回收进总线（受总线上限约束）。</summary>
        private void PushToBus(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            int[] requires = slot.recipeExecuteData.requires;
            int[] counts = slot.recipeExecuteData.requireCounts;
            if (slot.served == null) return;
            // When Rebalance is off, every input of the slot keeps the same amount, based on the
            // largest requireCount. When it is on, each input keeps its own amount.
            int hold = HotTune.Rebalance ? 0 : ServedHoldSize(counts);
            for (int j = 0; j < requires.Length && j < slot.served.Length; j++)
            {
                int keep = HotTune.Rebalance ? ServedHoldSizeAt(counts, j) : hold;
                // Only the part above the kept amount is sent to the store. If the store is near
                // its cap, only what fits is moved and the rest stays in the slot.
                int extra = slot.served[j] - keep;
                if (extra <= 0) continue;
                int itemId = requires[j];
                if (itemId <= 0 || itemId >= this.bus.Length) continue;
                lock (this.busLock)
                {
                    if (this.bus[itemId] + extra > HotTune.BusCap)
                        extra = Mathf.Max(0, HotTune.BusCap - this.bus[itemId]);
                    if (extra <= 0) continue;
                    this.bus[itemId] += extra;
                }
                slot.served[j] -= extra;
                // Once an input buffer is empty, its proliferator count is cleared so it does not
                // carry over to new items.
                if (slot.served[j] == 0) slot.incServed[j] = 0;
            }
            this.WriteSlot(fs, index, ref slot);
        }

        /// <summary>从总线向槽位输入缓冲补料，补到保有量为止（Rebalance 时每次最多补一份配方量）。</summary>
        private void FeedFromBus(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            int[] requires = slot.recipeExecuteData.requires;
            int[] counts = slot.recipeExecuteData.requireCounts;
            if (slot.served == null) return;
            int hold = HotTune.Rebalance ? 0 : ServedHoldSize(counts);
            for (int j = 0; j < requires.Length && j < slot.served.Length; j++)
            {
                int itemId = requires[j];
                if (itemId <= 0 || itemId >= this.bus.Length) continue;
                // The request fills up to the kept amount. With Rebalance on, each call adds at
                // most one recipe's worth, so the fair pass spreads scarce stock across slots.
                int want = (HotTune.Rebalance ? ServedHoldSizeAt(counts, j) : hold) - slot.served[j];
                if (want <= 0) continue;
                int give = Mathf.Min(want, this.bus[itemId]);
                if (HotTune.Rebalance && give > 0)
                {
                    int per = (j < counts.Length && counts[j] > 0) ? counts[j] : 1;
                    give = Mathf.Min(give, per);
                }
                if (give <= 0) continue;
                lock (this.busLock)
                {
                    // The amount is checked again under the lock, because the store can change
                    // between the unlocked read and the lock.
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
            int n = this.slotIds.Length;
            bool[] filled = new bool[n];
            for (int c = 0; c < n; c++)
            {
                int best = -1;
                float bestScore = -1f;
                for (int k = 0; k < n; k++)
                {
                    // The scan starts from a rotating offset, so slots with equal scores take
                    // turns being fed first.
                    int i = (this.feedRotation + k) % n;
                    if (filled[i]) continue;
                    AssemblerComponent comp;
                    if (!this.TryGetSlotRef(fs, i, out comp)) continue;
                    if (comp.recipeId == 0 || comp.recipeExecuteData == null) continue;
                    float score = SlotDeficitScore(ref comp);
                    // A strictly greater score is needed to replace the best so far, so the first
                    // slot in rotation order wins a tie.
                    if (score > bestScore) { bestScore = score; best = i; }
                }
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
            int[] requires = slot.recipeExecuteData.requires;
            int[] counts = slot.recipeExecuteData.requireCounts;
            if (requires == null || counts == null || slot.served == null) return 0f;
            float score = 0f;
            for (int j = 0; j < requires.Length && j < counts.Length && j < slot.served.Length; j++)
            {
                int hold = ServedHoldSizeAt(counts, j);
                if (hold <= 0) continue;
                int gap = hold - slot.served[j];
                // The score adds up each input's shortfall as a fraction of what it should keep.
                // For example, keeping 40 while holding 10 adds 0.75. Slots with several empty
                // inputs score higher.
                if (gap > 0) score += (float)gap / (float)hold;
            }
            return score;
        }

        private static int ServedHoldSize(int[] requireCounts)
        {
            int maxCount = 1;
            for (int i = 0; i < requireCounts.Length; i++)
                if (requireCounts[i] > maxCount) maxCount = requireCounts[i];
            // The kept amount is 20 times the largest requireCount, with a minimum of 60. For
            // example, a largest count of 2 gives 40, which is raised to 60.
            return Mathf.Max(maxCount * 20, 60);
        }

        private static int ServedHoldSizeAt(int[] requireCounts, int k)
        {
            int count = (k < requireCounts.Length) ? requireCounts[k] : 1;
            if (count < 1) count = 1;
            // For example, a count of 3 with HoldMul 10 and HoldFloor 40 gives max(30, 40) = 40.
            return Mathf.Max(count * HotTune.HoldMul, HotTune.HoldFloor);
        }

        /// <summary>物品是否由本枢纽某个有配方的槽位产出。</summary>
        private bool IsInternalProduct(int itemId)
        {
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return false;
            for (int i = 0; i < 8; i++)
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
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return false;
            for (int i = 0; i < 8; i++)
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
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return 0;
            int demand = 0;
            for (int i = 0; i < 8; i++)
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
            if (slot.produced == null || slot.recipeExecuteData == null) return 0;
            int[] products = slot.recipeExecuteData.products;
            if (products == null) return 0;
            int moved = 0;
            for (int j = 0; j < products.Length && j < slot.produced.Length; j++)
            {
                int itemId = products[j];
                if (itemId <= 0 || itemId >= this.bus.Length) continue;
                int have = slot.produced[j];
                // Only products that another slot here consumes are moved. Final products stay in
                // produced for the interface to offer.
                if (have <= 0 || !this.IsInternalNeed(itemId)) continue;
                // Room for an intermediate product is limited by the smaller of BusCap and
                // ProductCap, so the store holds no more of a chained product than ProductCap.
                int room = Mathf.Min(HotTune.BusCap, HotTune.ProductCap) - this.bus[itemId];
                int take = Mathf.Min(have, room);
                if (take <= 0) continue;
                // Unlike the other store writes, this one is made without taking busLock.
                this.bus[itemId] += take;
                slot.produced[j] -= take;
                moved += take;
            }
            if (moved > 0) this.WriteSlot(fs, index, ref slot);
            return moved;
        }

        /// <summary>槽位是值类型，修改后必须写回 assemblerPool。</summary>
        private void WriteSlot(FactorySystem fs, int index, ref AssemblerComponent slot)
        {
            int id = this.slotIds[index];
            if (id > 0 && fs.assemblerPool != null && id < fs.assemblerPool.Length)
                fs.assemblerPool[id] = slot;
        }

        // ---------- served 快照 ----------

        /// <summary>记录槽位当前 served[] 快照（每槽固定 6 输入）；UI/调试读取用。</summary>
        private readonly int[] servedSnapshot = new int[48]; // 8 slot × 6 input

        private void SnapshotServed(int slotIndex, ref AssemblerComponent slot)
        {
            // The snapshot holds 6 inputs per slot. Inputs past the sixth are not recorded.
            int baseIdx = slotIndex * 6;
            for (int i = 0; i < 6; i++)
                servedSnapshot[baseIdx + i] = (slot.served != null && i < slot.served.Length) ? slot.served[i] : 0;
        }

        /// <summary>读取某槽某输入项的 served 快照值。</summary>
        public int GetServedSnapshot(int slotIndex, int itemIndex)
        {
            // Out-of-range indexes return 0 instead of throwing.
            int idx = slotIndex * 6 + itemIndex;
            if (idx < 0 || idx >= servedSnapshot.Length) return 0;
            return servedSnapshot[idx];
        }

        /// <summary>
        /// 给枢纽的 PowerConsumerComponent 写入工作/待机功耗。
        /// </summary>
        public void ApplyHubEnergyDeclaration()
        {
            if (this.factory == null) return;
            if (this.hubPcId <= 0) this.hubPcId = this.factory.entityPool[this.entityId].powerConId;
            if (this.hubPcId <= 0) return;
            PowerConsumerComponent[] pool = this.factory.powerSystem.consumerPool;
            if (pool == null || this.hubPcId >= pool.Length || pool[this.hubPcId].id != this.hubPcId) return;
            // The power values are fixed constants, not derived from the recipes or the number of
            // active slots.
            pool[this.hubPcId].workEnergyPerTick = 360000L;
            pool[this.hubPcId].idleEnergyPerTick = 7200L;
        }

        /// <summary>
        /// 固定写入工作/待机功耗，不调用 SetRequiredEnergy。
        /// </summary>
        public void UpdatePowerState(ref PowerConsumerComponent component)
        {
            if (this.hubPcId <= 0 && this.factory != null)
                this.hubPcId = this.factory.entityPool[this.entityId].powerConId;
            component.workEnergyPerTick = 360000L;
            component.idleEnergyPerTick = 7200L;
        }

        /// <summary>
        /// 需求向量：每轮计算对外申报的输入物品（最多 6 种）。
        /// 缺口越大、被越多槽位需要的物品越优先；已申报的保持原位。
        /// </summary>
        public int[] UpdateNeeds()
        {
            this.EnsureBus();
            for (int i = 0; i < this.needsCache.Length; i++) this.needsCache[i] = 0;

            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return this.needsCache;

            // 收集：遍历 8 槽配方，统计每种输入物品的需求份数与最小存量
            Array.Clear(this.candIds, 0, this.candIds.Length);
            Array.Clear(this.candCount, 0, this.candCount.Length);
            Array.Clear(this.candStock, 0, this.candStock.Length);
            Array.Clear(this.candUsed, 0, this.candUsed.Length);
            Array.Clear(this.candExcluded, 0, this.candExcluded.Length);
            Array.Clear(this.starvedNow, 0, this.starvedNow.Length);
            int candN = 0;
            int encN = 0;
            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                int[] requires = slot.recipeExecuteData.requires;
                for (int j = 0; j < requires.Length; j++)
                {
                    int itemId = requires[j];
                    if (itemId <= 0 || itemId >= this.bus.Length) continue;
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

                    int buffered = this.HubBuffered(itemId);
                    bool passInput = buffered < HubRequestThreshold(slot, j);
                    // After 5 or more ticks of starvation, an item is forced into the candidates
                    // even when the stock counts say there is enough. The total stock can sit in
                    // other slots or on the store while this slot's own input buffer is empty.
                    if (!passInput && HotTune.Rebalance && starvedTicks[itemId] >= 5)
                        passInput = true; // 持续饥饿时强制进入候选
                    bool advertised = Contains(this.hubInputIds, this.hubInputIds.Length, itemId);
                    if (!passInput)
                    {
                        // 申报去抖：已申报的物品在存量低于较低地板前继续保留
                        if (!advertised || this.wantTicks[itemId] <= 0) continue;
                        int deFloor = HotTune.RequestFloor + Mathf.Max(1, HotTune.RequestFloor / 4);
                        if (buffered >= deFloor) continue;
                    }

                    int ci = IndexOf(this.candIds, candN, itemId);
                    if (ci < 0)
                    {
                        if (candN >= this.candIds.Length) continue;
                        ci = candN++;
                        this.candIds[ci] = itemId;
                        this.candCount[ci] = 0;
                        this.candStock[ci] = buffered;
                    }
                    this.candCount[ci]++;
                    // When several slots need the same item, the candidate keeps the lowest stock
                    // seen. Since every slot reads the same total stock, this value is the same
                    // for each slot unless the slots differ.
                    if (buffered < this.candStock[ci]) this.candStock[ci] = buffered; // 取各槽中最饥饿的口径
                }
            }

            // 饥饿与申报去抖计数
            for (int i = 0; i < encN; i++)
            {
                int itemId = this.encIds[i];
                // The starve counter stops at 1000 and the want counter at 100, so neither can
                // overflow. The want counter counts down one step per tick, which gives the
                // debounce its decay.
                if (starvedNow[itemId] == 1) { if (starvedTicks[itemId] < 1000) starvedTicks[itemId]++; }
                else starvedTicks[itemId] = 0;
                bool inCand = false;
                for (int j = 0; j < candN; j++) { if (this.candIds[j] == itemId) { inCand = true; break; } }
                if (inCand) { if (wantTicks[itemId] < 100) wantTicks[itemId]++; }
                else if (wantTicks[itemId] > 0) wantTicks[itemId]--;
            }
            lastEncCount = encN;

            // 本枢纽就能产出、且总线存量已足够的物品不对外申报
            int gH = 17;
            int gHits = 0;
            if (HotTune.Rebalance)
            {
                for (int j = 0; j < candN; j++)
                {
                    int itemId = this.candIds[j];
                    if (!this.IsInternalProduct(itemId)) continue;
                    // 需求感知阈值：总线存量 ≥ 4×需求（下限 20）才排除
                    int demand = InternalDemand(itemId);
                    if (demand < 1) demand = 1;
                    int threshold = Mathf.Max(demand * 4, 20);
                    if (this.bus[itemId] >= threshold)
                    {
                        this.candExcluded[j] = 1;
                        // This is a fingerprint of the excluded set, used only to avoid logging
                        // the same list every tick.
                        gH = gH * 31 + itemId;
                        gHits++;
                    }
                }
            }
            if (gHits > 0 && gH != this.lastInternalExcludedHash)
            {
                this.lastInternalExcludedHash = gH;
                System.Text.StringBuilder inB = new System.Text.StringBuilder(160);
                inB.Append("内部可产，不对外申报[");
                bool withCommaI = false;
                for (int j = 0; j < candN; j++)
                {
                    if (this.candExcluded[j] == 0) continue;
                    if (withCommaI) inB.Append(',');
                    withCommaI = true;
                    inB.Append(this.candIds[j]);
                }
                inB.Append("]（总线存量已高于喂料阈值，改由内部总线直连供给）");
                Plugin.Log.LogInfo(inB.ToString());
            }
            else if (gHits == 0) this.lastInternalExcludedHash = 0;
                // 已申报且仍在候选里的物品按原位次保留
            int m = 0;
            for (int i = 0; i < this.hubInputIds.Length; i++)
            {
                int itemId = this.hubInputIds[i];
                if (itemId <= 0) continue;
                int ci = IndexOf(this.candIds, candN, itemId);
                if (ci >= 0 && this.candUsed[ci] == 0 && this.candExcluded[ci] == 0)
                {
                    this.candUsed[ci] = 1;
                    this.needsCache[m++] = itemId;
                }
            }
            // 空位按需求份数、再按存量补位；只补持续进入候选足够久的项
            while (m < this.needsCache.Length)
            {
                int best = -1;
                for (int j = 0; j < candN; j++)
                {
                    if (this.candUsed[j] != 0 || this.candExcluded[j] != 0) continue;
                    // A new entry fills an empty position only after it has been a candidate for 5
                    // ticks. Ties are settled first by how many slots need the item, then by the
                    // lower stock.
                    if (this.wantTicks[this.candIds[j]] < 5) continue;
                    if (best < 0) { best = j; continue; }
                    if (this.candCount[j] > this.candCount[best]) best = j;
                    else if (this.candCount[j] == this.candCount[best]
                        && this.candStock[j] < this.candStock[best]) best = j;
                }
                if (best < 0) break;
                this.candUsed[best] = 1;
                this.needsCache[m++] = this.candIds[best];
            }
            // §B 溢出日志：候选超过接口上限时输出；指纹去重
            int excN = 0;
            for (int j = 0; j < candN; j++) if (this.candExcluded[j] == 0) excN++;
            // This runs when more items qualify than the 6 interface positions allow. The log line
            // lists the ones left out. Its hash covers both lists, so it prints again only when
            // either list changes.
            if (excN > m)
            {
                int h = 17;
                for (int j = 0; j < candN; j++)
                    if (this.candUsed[j] == 0 && this.candExcluded[j] == 0) h = h * 31 + this.candIds[j];
                for (int i = 0; i < m; i++) h = h * 31 + this.needsCache[i];
                if (h != this.lastExcludedHash)
                {
                    this.lastExcludedHash = h;
                    System.Text.StringBuilder eb = new System.Text.StringBuilder(200);
                    eb.Append("可对外申报的输入物品种类超过接口上限 6：本轮申报[");
                    for (int i = 0; i < m; i++)
                    {
                        if (i > 0) eb.Append(',');
                        eb.Append(this.needsCache[i]);
                    }
                    eb.Append("]，未申报[");
                    bool withCommaL = false;
                    for (int j = 0; j < candN; j++)
                    {
                        if (this.candUsed[j] != 0 || this.candExcluded[j] != 0) continue;
                        if (withCommaL) eb.Append(',');
                        withCommaL = true;
                        eb.Append(this.candIds[j]).Append("(缺口").Append(this.candStock[j]).Append(')');
                    }
                    eb.Append(HotTune.InsertFix
                        ? "]/v0.1.6：未申报物品已由 insertfix 接管（分拣器仍可直接送入内部总线），仅此提示。"
                        : "]。这些物品的分拣器暂时送不进来 —— 请把 8 个槽位的输入种类收敛到 ≤6。");
                    Plugin.Log.LogInfo(eb.ToString());
                }
            }
            else this.lastExcludedHash = 0;
            // UI 统计
            this.uiAllInputCount = encN;
            this.uiExternalInputCount = 0;
            this.uiUnadvExternalCount = 0;
            for (int i = 0; i < encN; i++) if (!IsInternalProduct(encIds[i])) this.uiExternalInputCount++;
            for (int j = 0; j < candN; j++)
            {
                if (candExcluded[j] != 0 || candUsed[j] != 0) continue;
                int _u = candIds[j];
                if (this.IsInternalProduct(_u)) continue;
                if (this.uiUnadvExternalCount >= this.uiUnadvExternalIds.Length) break;
                this.uiUnadvExternalIds[this.uiUnadvExternalCount++] = _u;
            }

            // The entityNeeds binding is refreshed after the advertised list. If
            // RebuildSorterNeeds or BindEntityNeeds throws, the exception is swallowed so the tick
            // is not interrupted.
            this.UpdateHubInputIds(this.needsCache, m);
            try
            {
                this.RebuildSorterNeeds();
                this.BindEntityNeeds();
            }
            catch
            {
            }
            return this.needsCache;
        }

        /// <summary>本枢纽内部某物品的存量（内部总线 + 各槽输入缓冲 + 接口位缓冲），用于缺口判定。</summary>
        private int HubBuffered(int itemId)
        {
            int stock = 0;
            // Total stock counts the store, the slots' input buffers and the interface buffers,
            // but not product buffers.
            if (itemId > 0 && itemId < this.bus.Length) stock += this.bus[itemId];
            FactorySystem fsb = (this.factory != null) ? this.factory.factorySystem : null;
            if (fsb == null) return stock;
            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fsb, i, out slot)) continue;
                if (slot.recipeExecuteData == null || slot.served == null) continue;
                int[] requires = slot.recipeExecuteData.requires;
                for (int j = 0; j < requires.Length && j < slot.served.Length; j++)
                {
                    if (requires[j] == itemId) stock += slot.served[j];
                }
            }
            int iSlot = this.InterfaceSlotId();
            if (iSlot > 0 && iSlot < fsb.assemblerPool.Length && this.hubInputIds != null
                && fsb.assemblerPool[iSlot].served != null)
            {
                int[] served = fsb.assemblerPool[iSlot].served;
                for (int k = 0; k < this.hubInputIds.Length && k < served.Length; k++)
                    if (this.hubInputIds[k] == itemId) stock += served[k];
            }
            return stock;
        }

        private static int HubRequestThreshold(AssemblerComponent slot, int k)
        {
            int[] counts = slot.recipeExecuteData.requireCounts;
            // An item is wanted from outside while total hub stock is below requireCount times
            // RequestMul, with RequestFloor as the minimum.
            return Mathf.Max(((k < counts.Length) ? counts[k] : 1) * HotTune.RequestMul, HotTune.RequestFloor);
        }

        private static bool Contains(int[] arr, int length, int value)
        {
            for (int i = 0; i < length; i++)
                if (arr[i] == value) return true;
            return false;
        }

        private static int IndexOf(int[] arr, int length, int value)
        {
            for (int i = 0; i < length; i++)
                if (arr[i] == value) return i;
            return -1;
        }

        /// <summary>
        /// 更新申报列表；有变化时重建接口位配方，并把 needs 镜像到接口位组件与 entityNeeds。
        /// </summary>
        private void UpdateHubInputIds(int[] needs, int needCount)
        {
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            if (fs == null) return;
            // A dirty flag or a missing interface recipe forces a rebuild even when the id list is
            // unchanged, for example after a slot changes recipe.
            bool changed = this.inputMapDirty || this.interfaceRecipe == null;
            for (int i = 0; i < this.hubInputIds.Length; i++)
            {
                int v = (i < needCount) ? needs[i] : 0;
                if (this.hubInputIds[i] != v) { this.hubInputIds[i] = v; changed = true; }
            }
            if (!changed) return;
            this.inputMapDirty = false;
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
            this.RebuildInterfaceRecipe(fs);
            int slot = this.InterfaceSlotId();
            if (slot > 0 && slot < fs.assemblerPool.Length)
            {
                AssemblerComponent comp = fs.assemblerPool[slot];
                // The needs array is replaced only when its length differs. The same array is then
                // shared with entityNeeds, so sorters read the live contents.
                if (comp.needs == null || comp.needs.Length != this.hubInputIds.Length)
                    comp.needs = new int[this.hubInputIds.Length];
                for (int i = 0; i < comp.needs.Length; i++) comp.needs[i] = this.hubInputIds[i];
                fs.assemblerPool[slot] = comp;
                try
                {
                    int[][] entityNeedsI = this.factory.entityNeeds;
                    // entityNeeds points at the interface needs array here. BindEntityNeeds later
                    // in the same tick points it at sorterNeeds instead, so the last writer
                    // decides which list sorters see.
                    if (entityNeedsI != null && this.entityId > 0 && this.entityId < entityNeedsI.Length)
                        entityNeedsI[this.entityId] = comp.needs;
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
            int k = 6;
            int[] requires = new int[k];
            int[] counts = new int[k];
            for (int i = 0; i < k; i++)
            {
                // Interface requires match hubInputIds position by position, with a count of 1 for
                // a filled position and 0 for an empty one. The probe assertions check that this
                // rule holds.
                requires[i] = this.hubInputIds[i];
                counts[i] = (requires[i] > 0) ? 1 : 0;
            }
            int[] products = new int[k];
            int[] pcounts = new int[k];
            int pn = 0;
            if (fs != null)
            {
                for (int i = 0; i < 8 && pn < k; i++)
                {
                    AssemblerComponent slot;
                    if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                    if (slot.recipeExecuteData == null) continue;
                    int[] pp = slot.recipeExecuteData.products;
                    // At most 6 distinct products are exposed, taken in slot order then product
                    // order. Products from slots after that are not offered through the interface.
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
                    RecipeExecuteData oldD = this.interfaceRecipeOld;
                    bool wantServed = (itf.served != null && itf.served.Length == requires.Length
                        && itf.produced != null && itf.produced.Length == products.Length);
                    bool sameProducts = SameInts(products, (oldD != null) ? oldD.products : null);
                    // The interface buffers are reallocated only when their length or the product
                    // set changes. That keeps input already delivered by sorters in place across
                    // ordinary need updates.
                    if (!wantServed || !sameProducts)
                    {
                        // 先把旧 served 退还总线，再重建缓冲
                        if (itf.served != null && this.hubInputIds != null)
                        {
                            int cnt = Mathf.Min(itf.served.Length, this.hubInputIds.Length);
                            for (int si = 0; si < cnt; si++)
                            {
                                int val = itf.served[si];
                                int itemId = this.hubInputIds[si];
                                if (val > 0 && itemId > 0 && itemId < this.bus.Length)
                                {
                                    // Input the store cannot hold is dropped here, not refunded.
                                    // The warning records the count lost.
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
                        itf.served = new int[requires.Length];
                        itf.incServed = new int[requires.Length];
                        itf.produced = new int[products.Length];
                        // The output buffer was just replaced with a fresh zeroed array, so the
                        // last-shown counts are reset as well. Otherwise the next tick would read
                        // old minus zero as a large pickup and remove stock nobody took.
                        for (int pi = 0; pi < this.slotLastProduced.Length; pi++) this.slotLastProduced[pi] = 0;
                    }
                    itf.recipeExecuteData = this.interfaceRecipe;
                    this.factory.factorySystem.assemblerPool[slot] = itf;
                }
            }
            this.interfaceRecipeOld = this.interfaceRecipe;
        }

        private static bool SameInts(int[] a, int[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        private void DetectExternalRecipeChanges() {
        FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
        if (fs == null || fs.assemblerPool == null) return;
        bool changed = false;
        for (int i = 0; i < this.slotIds.Length; i++) {
            int poolId = this.slotIds[i];
            if (poolId <= 0 || poolId >= fs.assemblerPool.Length) continue;
            if (fs.assemblerPool[poolId].id != poolId
                || fs.assemblerPool[poolId].entityId != this.entityId) continue;
            int cur = fs.assemblerPool[poolId].recipeId;
            // A recipe that differs from the last one recorded means it was changed by something
            // outside SetSlotRecipe. The slot's buffers are cleared without any refund.
            if (cur == this.lastSeenRecipe[i]) continue;
            this.lastSeenRecipe[i] = cur;
            AssemblerComponent comp = fs.assemblerPool[poolId];
            if (comp.served != null) Array.Clear(comp.served, 0, comp.served.Length);
            if (comp.incServed != null) Array.Clear(comp.incServed, 0, comp.incServed.Length);
            if (comp.produced != null) Array.Clear(comp.produced, 0, comp.produced.Length);
            comp.time = 0;
            fs.assemblerPool[poolId] = comp;
            changed = true;
            Plugin.Log.LogInfo("[recipe] 槽位 " + i + "（池 " + poolId + "）配方被外部改为 " + cur
                + "：已清空输入/产物缓冲并重映射接口");
        }
        if (changed) { this.interfaceRecipe = null; this.inputMapDirty = true; this.RefreshHubSign(); }
    }

        // =========================================================================
        // 每 tick 主循环：接口位缓冲收进总线 → 更新申报 → 接口位产物结算 → 槽位喂料/生产/排水。
        // =========================================================================
        public void TransferToSlots()
        {
            this.EnsureBus();
            FactorySystem fs = (this.factory != null) ? this.factory.factorySystem : null;
            // 入口计数（每 300 次打一次），带上关键门控状态
            if (HubWindow.DebugEnabled)
            {
                if ((this.ttsTicks++ % 300) == 0)
                {
                    Plugin.Log.LogInfo("TransferToSlots 入口：第 " + this.ttsTicks + " 次，entityId=" + this.entityId
                        + "，factory=" + (this.factory == null ? "null" : "ok")
                        + "，fs=" + (fs == null ? "null" : "ok")
                        + "，assemblerCursor=" + (fs == null ? -1 : fs.assemblerCursor)
                        + "，drive=" + (HotTune.VanillaDrive ? "vanilla" : "mod"));
                }
            }
            if (fs == null) return;

            // Outside changes are handled first in the tick, so the need update and feeding see
            // the cleared buffers and the rebuilt interface.
            this.DetectExternalRecipeChanges(); // §K

            // 1) 把接口位输入缓冲里的物品收进总线
            int ipc = 0; // 本次从接口位搬入总线的物品计数
            int iSlot = this.InterfaceSlotId();
            if (iSlot > 0 && iSlot < fs.assemblerPool.Length)
            {
                AssemblerComponent itf = fs.assemblerPool[iSlot];
                if (itf.served != null && this.hubInputIds != null)
                {
                    int n = Mathf.Min(itf.served.Length, this.hubInputIds.Length);
                    for (int k = 0; k < n; k++)
                    {
                        int cnt = itf.served[k];
                        if (cnt <= 0) continue;
                        int itemId = this.hubInputIds[k];
                        if (itemId <= 0 || itemId >= this.bus.Length) continue;
                        int free = HotTune.BusCap - this.bus[itemId];
                        int take = Mathf.Min(cnt, free);
                        if (take <= 0) continue;
                        this.bus[itemId] += take;
                        ipc += take;
                        itf.served[k] -= take;
                        // incServed is reset even when the interface buffer still holds some of
                        // the item, for example because the store was full.
                        itf.incServed[k] = 0;
                    }
                    // The interface is written back only when something moved. Otherwise the pool
                    // entry is already up to date.
                    if (ipc > 0) fs.assemblerPool[iSlot] = itf;
                }
            }

            // 2) 用当前总线/槽位重算对外申报
            this.UpdateNeeds();

            // 3) 接口位探针与产物结算
            if (iSlot > 0 && iSlot < fs.assemblerPool.Length)
            {
                AssemblerComponent itf = fs.assemblerPool[iSlot];
                if (HubWindow.DebugEnabled && (this.ifaceProbeTick % 60) == 0
                    && itf.served != null && this.hubInputIds != null)
                {
                    System.Text.StringBuilder ifB = new System.Text.StringBuilder(320);
                    ifB.AppendFormat("接口位探针 池{0} cursor={1} drive={2} needs=[",
                        iSlot, fs.assemblerCursor, HotTune.VanillaDrive ? "vanilla" : "mod");
                    for (int i = 0; i < this.needsCache.Length && this.needsCache[i] > 0; i++) ifB.Append(this.needsCache[i]).Append(' ');
                    ifB.Append("] hubInputIds=[");
                    for (int i = 0; i < this.hubInputIds.Length; i++)
                        ifB.Append(this.hubInputIds[i]).Append(' ');
                    ifB.Append("] served=[");
                    int nser = Mathf.Min(itf.served.Length, (this.hubInputIds != null) ? this.hubInputIds.Length : 0);
                    for (int k = 0; k < nser; k++)
                        ifB.AppendFormat("{0}:{1} ", this.hubInputIds[k], itf.served[k]);
                    ifB.AppendFormat("] produced=[");
                    if (itf.produced != null)
                        for (int i = 0; i < itf.produced.Length; i++)
                            ifB.Append(itf.produced[i]).Append(' ');
                    ifB.AppendFormat("] 本次搬入总线={0} 总线[1101]={1}[1102]={2}[1104]={3} 接口needs=[",
                        ipc,
                        this.bus[1101], this.bus[1102], this.bus[1104]);
                    int[] und = itf.needs;
                    if (und != null) { for (int i = 0; i < und.Length; i++) ifB.Append(und[i]).Append(' '); }
                    ifB.Append("] starvedTicks=[");
                    for (int si = 0; si < this.lastEncCount && si < this.encIds.Length; si++)
                    {
                        int id = this.encIds[si];
                        int s = this.starvedTicks[id];
                        if (s > 0) ifB.Append(id).Append(':').Append(s).Append(' ');
                    }
                    // R1 断言：needs 指针绑定未被改写
                    bool linked = false;
                    try
                    {
                        int[][] en6 = this.factory != null ? this.factory.entityNeeds : null;
                        if (en6 != null && this.entityId > 0 && this.entityId < en6.Length && und != null)
                            linked = (en6[this.entityId] == und) || (HotTune.InsertFix && en6[this.entityId] == this.sorterNeeds);
                    }
                    catch { }
                    bool reqEq = true;
                    if (this.interfaceRecipe != null && und != null)
                    {
                        // Only the positions that both arrays have are compared.
                        int qn = Mathf.Min(this.interfaceRecipe.requires.Length, und.Length);
                        for (int i = 0; i < qn; i++)
                            if (this.interfaceRecipe.requires[i] != und[i]) { reqEq = false; break; }
                    }
                    // E2 断言：requires 与 hubInputIds 一致，数量为 0/1
                    bool tailZero = true;
                    if (this.interfaceRecipe != null && this.interfaceRecipe.requires != null && this.hubInputIds != null)
                    {
                        int[] rq = this.interfaceRecipe.requires;
                        int[] rc = this.interfaceRecipe.requireCounts;
                        for (int ti = 0; ti < rq.Length; ti++)
                        {
                            int want = (ti < this.hubInputIds.Length) ? this.hubInputIds[ti] : 0;
                            if (rq[ti] != want) { tailZero = false; break; }
                            int wc = (want > 0) ? 1 : 0;
                            if (rc != null && ti < rc.Length && rc[ti] != wc) { tailZero = false; break; }
                        }
                    }
                    // 报告接口位是否是同实体组件里 id 最大的
                    int maxEnt = -1;
                    int curC = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                    for (int id = 1; id < curC; id++)
                        if (fs.assemblerPool[id].id == id && fs.assemblerPool[id].entityId == this.entityId && id > maxEnt) maxEnt = id;
                    // The probe reports whether the interface has the highest id among this
                    // entity's components.
                    bool ifaceMax = (iSlot == maxEnt);
                    ifB.Append("] needsLinkedToEntityNeeds=").Append(linked)
                       .Append(" requires==needs=").Append(reqEq)
                       .Append(" requires-tail-all-zero=").Append(tailZero)
                       .Append(" 接口id=").Append(iSlot)
                       .Append(" maxSameEntityId=").Append(maxEnt)
                       .Append(" 接口id最大=").Append(ifaceMax);
                    if (!linked || !reqEq)
                    {
                        this.needsAssertFailCount++;
                        ifB.Append(" ASSERT_FAIL=").Append(this.needsAssertFailCount);
                    }
                    Plugin.Log.LogInfo(ifB.ToString());
                    if (!linked || !reqEq)
                    {
                        if (this.needsAssertFailCount <= 3)
                            Plugin.Log.LogInfo("[R1] 接口位 needs/requires 断言失败：needsLinkedToEntityNeeds=" + linked
                                + " requires==needs=" + reqEq + "（entityPool.assemblerId=" + this.factory.entityPool[this.entityId].assemblerId + "）");
                    }
                }
                this.ifaceProbeTick++;
                // 接口位 produced 展示可供外部取走的库存（最多 10）；
                // 外部取走的差额从槽位产物/总线扣除
                if (itf.produced != null && this.interfaceRecipe != null)
                {
                    int np = Mathf.Min(itf.produced.Length, this.interfaceRecipe.products.Length);
                    for (int k = 0; k < np; k++)
                    {
                        int itemId = this.interfaceRecipe.products[k];
                        if (itemId <= 0) {
                            itf.produced[k] = 0;
                            this.slotLastProduced[k] = 0;
                            continue;
                        }
                        // 被取走件数 = 上轮展示量 - 本轮剩余
                        int consumed = this.slotLastProduced[k] - itf.produced[k];
                        if (consumed > 0)
                        {
                            int drained = this.ConsumeFromStock(fs, itemId, consumed);
                            if (drained != consumed && this.producedLossLogCount < 20)
                            {
                                this.producedLossLogCount++;
                                Plugin.Log.LogWarning("[loss] 输出取走量对不上：item=" + itemId + " 判定=" + consumed
                                    + " 实扣=" + drained + "（检查接口 produced 重建/清零）");
                            }
                            if (itemId > 0 && itemId < this.outTaken.Length) this.outTaken[itemId] += drained;
                        }
                        // The amount shown is capped at 10, so at most 10 can leave through the
                        // interface in one tick, however much stock there is.
                        int cur = Mathf.Min(this.CountInSlots(fs, itemId), 10);
                        itf.produced[k] = cur;
                        this.slotLastProduced[k] = cur;
                    }
                }
                // The interface is written back unconditionally, because its product counts were
                // recomputed above.
                fs.assemblerPool[iSlot] = itf;
            }

            // 4) 供电比例
            float ratio = 1f;
            try
            {
                int pcId = (this.hubPcId > 0) ? this.hubPcId : this.factory.entityPool[this.entityId].powerConId;
                PowerSystem ps = this.factory.powerSystem;
                if (ps != null && pcId > 0 && pcId < ps.consumerPool.Length && ps.netPool != null)
                {
                    int netId = ps.consumerPool[pcId].networkId;
                    if (netId > 0 && netId < ps.netPool.Length)
                        ratio = (float)ps.netPool[netId].consumerRatio;
                }
            }
            catch
            {
            }

            FactoryProductionStat stats = (GameMain.statistics != null)
                ? GameMain.statistics.production.factoryStatPool[this.factory.index] : null;
            int[] pr = (stats != null) ? stats.productRegister : TempRegister;
            int[] co = (stats != null) ? stats.consumeRegister : TempRegister;
            int ran = 0, total = 0, pushed = 0;
            StringBuilder tsB = (HubWindow.DebugEnabled && (this.probeTick % 60) == 0) ? new StringBuilder(1024) : null;

            // 先把各槽已有的、内部需要的产物推进总线
            if (HotTune.Chain)
            {
                for (int i = 0; i < 8; i++)
                {
                    AssemblerComponent st;
                    if (!this.TryGetSlotRef(fs, i, out st)) continue;
                    if (st.recipeId == 0 || st.recipeExecuteData == null) continue;
                    pushed += this.PushProductsToBus(fs, i, ref st);
                }
            }
            // 公平喂料：缺口最大的槽位优先
            if (HotTune.Rebalance)
                this.FeedAllFromBusFair(fs);

            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                total++;
                int prodCycle = slot.cycleCount;
                // Without this first-tick guard, the full cycle count so far would be added to the
                // output total on the first tick.
                if (!this.cycleInit[i])
                {
                    this.cycleInit[i] = true;
                    this.lastCycle[i] = prodCycle;
                }
                else
                {
                    // This counts finished cycles since the last tick. The first tick only records
                    // a baseline, so already finished cycles are not counted as new output.
                    int dc = prodCycle - this.lastCycle[i];
                    if (dc > 0) ran += dc;
                    this.lastCycle[i] = prodCycle;
                }

                int iter = 0;
                if (HotTune.VanillaDrive)
                {
                    // 原版驱动：只设速度并搬运物料，生产由游戏自己推进
                    slot.speed = HotTune.SlotSpeedInt;
                    slot.speedOverride = HotTune.SlotSpeedInt;
                    this.FeedFromBus(fs, i, ref slot);
                    this.PushToBus(fs, i, ref slot);
                    this.FeedFromBus(fs, i, ref slot);
                    if (HotTune.Chain) pushed += this.PushProductsToBus(fs, i, ref slot);
                }
                else
                {
                    // This feed runs before InternalUpdate so the slot can start a cycle this tick
                    // even if its buffer was empty.
                    this.FeedFromBus(fs, i, ref slot);

                    // 按供电比例推进进度，再跑原生 InternalUpdate
                    slot.speed = HotTune.SlotSpeedInt;
                    slot.speedOverride = HotTune.SlotSpeedInt;
                    // Under mod drive, progress is added here in addition to what InternalUpdate
                    // adds itself, but only when the power ratio is above 0.1. The buffer probe
                    // counts the writers as 3 for this reason.
                    if (slot.replicating && ratio > 0.1f)
                        slot.time += (int)(ratio * HotTune.SlotSpeedInt);
                    iter = (int)slot.InternalUpdate(ratio, pr, co);
                    ran += iter;

                    // 产物中内部用到的先回总线
                    if (HotTune.Chain) pushed += this.PushProductsToBus(fs, i, ref slot);
                    this.PushToBus(fs, i, ref slot);
                    this.FeedFromBus(fs, i, ref slot);
                }
                // 发布 served 快照；写回槽位
                this.SnapshotServed(i, ref slot);
                this.WriteSlot(fs, i, ref slot);
                if (tsB != null)
                {
                    int st = slot.recipeExecuteData.timeSpend;
                    int prog = slot.time - this.lastProbeTime[i];
                    // The progress delta wraps around timeSpend when a cycle completes during the
                    // tick.
                    if (prog < 0) prog += st;
                    tsB.AppendFormat("槽{0}(池{1}) r{2} 进行={3} 进度={4}/{5} 增量={6} 推进={7} 供电={8:0.00} ", i, slotIds[i], slot.recipeId, slot.replicating, slot.time, st, prog, slot.speedOverride, ratio);
                    if (slot.served != null && slot.recipeExecuteData.requires != null)
                    {
                        tsB.Append("输入[");
                        for (int j = 0; j < slot.recipeExecuteData.requires.Length && j < slot.served.Length; j++)
                            tsB.AppendFormat("{0}:{1}/{2} ", slot.recipeExecuteData.requires[j], slot.served[j], slot.recipeExecuteData.requireCounts[j]);
                        tsB.Append("] ");
                    }
                    if (slot.produced != null)
                    {
                        int s = 0;
                        for (int k = 0; k < slot.produced.Length; k++) s += slot.produced[k];
                        tsB.Append("产出合计=").Append(s).Append(' ');
                    }
                    tsB.Append("本轮=").Append(iter).Append(" | ");
                }
                this.lastProbeTime[i] = slot.time;
            }
            if (tsB != null) Plugin.Log.LogInfo("生产探针 " + tsB.ToString());

            if (HubWindow.DebugEnabled && (this.probeTick % 120) == 0)
            {
                Plugin.Log.LogInfo("生产循环验证：本次 TransferToSlots 遍历了 " + total + " 个有配方的槽位，累计产出 " + ran
                    + "，drive=" + (HotTune.VanillaDrive ? "vanilla" : "mod")
                    + "，assemblerCursor=" + fs.assemblerCursor
                    + "，chain搬入=" + pushed + "，rebalance=" + (HotTune.Rebalance ? 1 : 0));
                this.LogConservationProbe(fs);
                this.LogBufferProbe(fs);
            }

            this.RefreshHubSign();
            this.probeTick++;
        }

        /// <summary>守恒探针：逐项打印总线、槽内输入、接口缓冲、槽产物与生产统计。</summary>
        private void LogConservationProbe(FactorySystem fs)
        {
            try
            {
                // 收集物品集合：8 槽输入 + 8 槽产物 + 三种常用物品
                const int MAX = 48;
                int[] idsArr = new int[MAX];
                int nIds = 0;
                for (int i = 0; i < 8; i++)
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
                AssemblerComponent ifc = (ifSlot > 0 && ifSlot < fs.assemblerPool.Length)
                    ? fs.assemblerPool[ifSlot] : default(AssemblerComponent);
                StringBuilder b = new StringBuilder(512);
                b.Append("守恒探针 ");
                for (int k = 0; k < nIds; k++)
                {
                    // Items are listed once across inputs and products, up to 48.
                    int it = idsArr[k];
                    if (it <= 0 || it >= this.bus.Length) continue;
                    int slotIn = 0, slotOut = 0;
                    for (int i = 0; i < 8; i++)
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
                int writers = HotTune.VanillaDrive ? 1 : 3;
                // The effective speed shown is SlotSpeedInt divided by 10000, multiplied by the
                // number of writers per tick.
                float effSpeed = HotTune.SlotSpeedInt / 10000f * writers;
                b.AppendFormat("缓冲探针 有效速度={0:0.00}x（写入者={1}） slotSpeed={2} holdMul={3} productCap={4} busCap={5} requestMul={6} requestFloor={7} rebalance={8} drive={9} |",
                    effSpeed, writers, HotTune.SlotSpeedInt, HotTune.HoldMul, HotTune.ProductCap, HotTune.BusCap,
                    HotTune.RequestMul, HotTune.RequestFloor, HotTune.Rebalance ? 1 : 0, HotTune.VanillaDrive ? "vanilla" : "mod");
                for (int i = 0; i < 8; i++)
                {
                    AssemblerComponent slot;
                    if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                    if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                    int[] reqs = slot.recipeExecuteData.requires;
                    int[] counts = slot.recipeExecuteData.requireCounts;
                    if (reqs == null || counts == null) continue;
                    b.AppendFormat(" 槽{0} r{1} hold[", i, slot.recipeId);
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
            FactorySystem fs = this.factory.factorySystem;
            int iSlot = this.InterfaceSlotId();
            if (iSlot <= 0 || iSlot >= fs.assemblerPool.Length)
            {
                Plugin.Log.LogError("枢纽接口位取不到 assemblerId，分拣器将无法与枢纽交互。");
                return;
            }
            this.factory.entityPool[this.entityId].assemblerId = iSlot;
            this.EnsureInterfaceRecipe();
            AssemblerComponent itf = fs.assemblerPool[iSlot];
            itf.served = new int[this.interfaceRecipe.requires.Length];
            itf.incServed = new int[this.interfaceRecipe.requires.Length];
            itf.produced = new int[this.interfaceRecipe.products.Length];
            itf.needs = new int[6];
            itf.recipeId = 0;
            itf.recipeType = ERecipeType.None;
            itf.speed = 0;
            itf.speedOverride = 0;
            itf.recipeExecuteData = this.interfaceRecipe;
            itf.pcId = this.hubPcId;
            fs.assemblerPool[iSlot] = itf;
            this.UpdateHubInputIds(this.UpdateNeeds(), 6);
        }

        /// <summary>
        /// 定位接口位：依次尝试实体的 assemblerId、缓存 id、扫描同实体且不属于槽位的组件。
        /// </summary>
        private int InterfaceSlotId()
        {
            FactorySystem fs = this.factory.factorySystem;
            if (fs == null || fs.assemblerPool == null || this.factory.entityPool == null) return 0;
            // The lookup order is: the entity's assemblerId, then the cached id, then a scan of
            // the pool. Each candidate must be alive, belong to this entity and not be one of the
            // 8 slot ids. A hit is written back, so the entity and the cache agree.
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
            // In the fallback scan, the first component of this entity that is not a slot becomes
            // the interface. This relies on slotIds already holding every slot component.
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

        private bool IsOurSlotId(int id)
        {
            if (id <= 0 || this.slotIds == null) return false;
            for (int i = 0; i < this.slotIds.Length; i++)
                if (this.slotIds[i] == id) return true;
            return false;
        }

        private void EnsureInterfaceRecipe()
        {
            this.UpdateHubInputIds(this.UpdateNeeds(), 6);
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
            int total = (this.bus != null && itemId > 0 && itemId < this.bus.Length) ? this.bus[itemId] : 0;
            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeExecuteData == null || slot.produced == null) continue;
                int[] products = slot.recipeExecuteData.products;
                for (int j = 0; j < products.Length && j < slot.produced.Length; j++)
                    if (products[j] == itemId) total += slot.produced[j];
            }
            // An item that this hub also consumes is offered outside only as far as the rules
            // below allow, so the internal chain is not starved.
            if (this.IsInternalNeed(itemId))
            {
                int demand = this.InternalDemand(itemId);
                if (demand < 1) demand = 1;
                // The reserve kept back is ChainReserve times the demand, with a minimum of 10.
                // When intermediates are exported, only the amount above that reserve is offered.
                int reserve = Mathf.Max(HotTune.ChainReserve * demand, 10);
                if (HotTune.ExportIntermediates)
                {
                    total = Mathf.Max(0, total - reserve);
                }
                else
                {
                    int stock = (this.bus != null && itemId < this.bus.Length) ? this.bus[itemId] : 0;
                    // When intermediates are not exported, the whole amount stays internal until
                    // the store reaches 90% of ProductCap. At that point the full count is
                    // offered, so the chain does not stall at the cap.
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

        /// <summary>每帧最多一次：按槽位工作状态归一化功耗、动画与实体信号。</summary>
        public void NormalizeVisuals()
        {
            try
            {
                if (this.factory == null || this.entityId <= 0) return;
                FactorySystem fs = this.factory.factorySystem;
                if (fs == null) return;
                AnimData[] animPool = this.factory.entityAnimPool;
                if (animPool == null || this.entityId >= animPool.Length) return;
                int frame = Time.frameCount;
                // This runs at most once per frame, so several calls in one frame do not advance
                // the animation more than once.
                if (frame == this.hubNormFrame) return;
                this.hubNormFrame = frame;

                bool working = false;
                int firstRecipe = 0;
                int occupied = 0;
                for (int i = 0; i < 8; i++)
                {
                    int id = this.slotIds[i];
                    if (id <= 0 || id >= fs.assemblerPool.Length) continue;
                    AssemblerComponent comp = fs.assemblerPool[id];
                    if (comp.id != id || comp.entityId != this.entityId) continue;
                    if (comp.replicating) working = true;
                    if (comp.recipeId > 0)
                    {
                        if (firstRecipe == 0) firstRecipe = comp.recipeId;
                        occupied++;
                    }
                }

                float power = 1f;
                PowerSystem ps = this.factory.powerSystem;
                int pcId = (this.factory.entityPool != null) ? this.factory.entityPool[this.entityId].powerConId : 0;
                if (ps != null && ps.consumerPool != null && pcId > 0 && pcId < ps.consumerPool.Length && ps.consumerPool[pcId].id == pcId)
                {
                    PowerConsumerComponent pc = ps.consumerPool[pcId];
                    int netId = pc.networkId;
                    if (ps.networkServes != null && netId >= 0 && netId < ps.networkServes.Length)
                        power = ps.networkServes[netId];
                    if (HotTune.PowerFix)
                    {
                        if (pc.workEnergyPerTick <= 0L) pc.workEnergyPerTick = 360000L;
                        if (pc.idleEnergyPerTick <= 0L) pc.idleEnergyPerTick = 7200L;
                        // When PowerFix is on, any non-positive energy value is replaced by the
                        // fixed constants. Demand then follows whether any slot is working.
                        pc.SetRequiredEnergy(working, 1000);
                        ps.consumerPool[pcId] = pc;
                    }
                }

                if (HotTune.AnimFix)
                {
                    AnimData anim = animPool[this.entityId];
                    if (!this.hubAnimInit)
                    {
                        this.hubAnimInit = true;
                        this.hubAnimTime = anim.time;
                    }
                    // The animation step is one 60th of a second scaled by network power. At zero
                    // power it stops.
                    float step = 0.016666668f * power;
                    uint state = working ? 1u : 0u;
                    if (state == 1u)
                    {
                        this.hubAnimTime += step;
                        float loop = anim.prepare_length + anim.working_length;
                        // Past the end of the loop, time wraps back by one working length. This
                        // stays in the working phase and does not replay prepare.
                        if (loop > 0.001f && this.hubAnimTime > loop)
                        {
                            if (anim.working_length > 0.001f) this.hubAnimTime -= anim.working_length;
                            else this.hubAnimTime = anim.prepare_length;
                        }
                    }
                    else if (this.hubAnimTime > 0f)
                    {
                        // When idle inside the prepare phase, time runs back toward 0. When idle
                        // past prepare, it runs on to the end of the loop and then parks at the
                        // end of prepare.
                        if (this.hubAnimTime <= anim.prepare_length)
                        {
                            this.hubAnimTime -= step;
                            if (this.hubAnimTime < 0f) this.hubAnimTime = 0f;
                        }
                        else
                        {
                            this.hubAnimTime += step;
                            if (this.hubAnimTime > anim.prepare_length + anim.working_length)
                                this.hubAnimTime = anim.prepare_length;
                        }
                    }
                    anim.state = state;
                    anim.power = power;
                    anim.time = this.hubAnimTime;
                    animPool[this.entityId] = anim;
                }

                SignData[] signPool = this.factory.entitySignPool;
                if (signPool != null && this.entityId < signPool.Length)
                {
                    if (signPool[this.entityId].signType != 0u) signPool[this.entityId].signType = 0u;
                    uint iconType = (uint)(firstRecipe > 0 ? 2 : 0);
                    if (signPool[this.entityId].iconType != iconType || (int)signPool[this.entityId].iconId0 != firstRecipe
                        || signPool[this.entityId].count0 != occupied)
                    {
                        signPool[this.entityId].iconType = iconType;
                        signPool[this.entityId].iconId0 = (uint)firstRecipe;
                        signPool[this.entityId].count0 = occupied;
                    }
                }
            }
            catch (Exception e)
            {
                if (this.hubNormErrorCount < 3)
                {
                    this.hubNormErrorCount++;
                    Plugin.Log.LogWarning("[visual] 归一失败：" + e.Message);
                }
            }
        }

        /// <summary>从槽位产物、再从总线扣除 count 件物品（不超过可用量），返回实际扣除数。</summary>
        private int ConsumeFromStock(FactorySystem fs, int itemId, int count)
        {
            if (count <= 0) return 0;
            int available = this.CountInSlots(fs, itemId);
            // The request is cut down to what CountInSlots reports as available. Any reserved part
            // of an intermediate therefore cannot be taken through this path.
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
            int requested = count;
            // Product buffers are emptied first, in slot order, and the store is used only for
            // whatever is still owed.
            for (int i = 0; i < 8 && count > 0; i++)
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
                // Each slot is written back even when nothing was taken from it. This is harmless,
                // because the struct was copied unchanged.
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

        // ---------- 配方与总线的导入导出 ----------

        public int[] ExportRecipes()
        {
            int[] recipes = new int[8];
            for (int i = 0; i < 8; i++) recipes[i] = this.GetSlotRecipe(i);
            return recipes;
        }

        public void ImportRecipes(int[] recipes)
        {
            if (recipes == null) return;
            for (int i = 0; i < 8 && i < recipes.Length; i++)
            {
                // Zero entries are skipped, so importing keeps the existing recipes for those
                // slots. No refund is made.
                if (recipes[i] > 0) this.SetSlotRecipe(i, recipes[i], false);
            }
        }

        /// <summary>按给定列表逐槽设置配方（未解锁的跳过），返回设置的槽位数。</summary>
        public int ApplyRecipesExact(int[] recipes)
        {
            if (this.factory == null || recipes == null) return 0;
            FactorySystem fs = this.factory.factorySystem;
            if (fs == null) return 0;
            GameHistoryData history = GameMain.history;
            Player player = GameMain.mainPlayer;
            int applied = 0;
            int skipped = 0;
            for (int i = 0; i < 8; i++)
            {
                int recipeId = (i < recipes.Length) ? recipes[i] : 0;
                if (recipeId < 0) recipeId = 0;
                // A locked recipe leaves its slot unchanged, and that slot is not counted as
                // applied.
                if (recipeId > 0 && history != null && !history.RecipeUnlocked(recipeId))
                {
                    skipped++;
                    continue;
                }
                int poolId = this.GetSlotPoolId(i);
                if (poolId > 0 && poolId < fs.assemblerPool.Length && fs.assemblerPool[poolId].recipeId > 0 && player != null)
                {
                    // This refunds first. SetSlotRecipe may refund again, but it finds the buffers
                    // already taken back.
                    try { fs.TakeBackItems_Assembler(player, poolId); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("粘贴前退还槽位 " + i + " 的缓存物品失败：" + e.Message);
                    }
                }
                this.SetSlotRecipe(i, recipeId, true);
                applied++;
            }
            if (skipped > 0) Plugin.Log.LogInfo("[copypaste] 有 " + skipped + " 条配方尚未解锁，已跳过对应槽位");
            return applied;
        }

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

        public void ImportBus(int[] items, int[] counts)
        {
            if (items == null || counts == null) return;
            this.EnsureBus();
            for (int i = 0; i < items.Length && i < counts.Length; i++)
            {
                int itemId = items[i];
                // An import replaces each listed count exactly, with no check against BusCap.
                if (itemId > 0 && itemId < this.bus.Length) this.bus[itemId] = counts[i];
            }
        }

        /// <summary>从玩家背包把槽位需要的物品补进总线（不超过总线上限），返回补入总数。</summary>
        public int QuickFill(Player player, List<int> wantedCache)
        {
            if (player == null || this.factory == null) return 0;
            this.EnsureBus();
            FactorySystem fs = this.factory.factorySystem;
            if (fs == null) return 0;
            wantedCache.Clear();
            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeId == 0 || slot.recipeExecuteData == null) continue;
                foreach (int itemId in slot.recipeExecuteData.requires)
                {
                    if (itemId > 0 && !wantedCache.Contains(itemId)) wantedCache.Add(itemId);
                }
            }
            if (wantedCache.Count == 0) return 0;
            int filled = 0;
            for (int i = 0; i < wantedCache.Count; i++)
            {
                int itemId = wantedCache[i];
                // Filling stops at BusCap for each item. The proliferator level of the taken items
                // is discarded.
                int room = HotTune.BusCap - this.bus[itemId];
                if (room <= 0) continue;
                int have = player.package.GetItemCount(itemId);
                int want = Mathf.Min(room, have);
                if (want <= 0) continue;
                int takeId = itemId;
                int takeCount = want;
                int inc;
                player.package.TakeTailItems(ref takeId, ref takeCount, out inc, false);
                // The item is added to the store using the count actually taken, which can be less
                // than the count asked for.
                if (takeCount > 0)
                {
                    this.bus[itemId] += takeCount;
                    filled += takeCount;
                }
            }
            return filled;
        }

        /// <summary>把总线中不是槽位输入的物品取到玩家背包，返回取出总数。</summary>
        public int QuickTakeOut(Player player)
        {
            if (player == null) return 0;
            this.EnsureBus();
            FactorySystem fs = this.factory.factorySystem;
            int taken = 0;
            for (int itemId = 1; itemId < this.bus.Length; itemId++)
            {
                int cnt = this.bus[itemId];
                // Items that any slot consumes stay on the store. Only products and leftovers are
                // handed out.
                if (cnt <= 0 || this.IsSlotInput(itemId, fs)) continue;
                // Only the amount actually added to the package is removed from the store.
                // Whatever the package could not hold stays on the store.
                int added = player.TryAddItemToPackage(itemId, cnt, 0, false, 0, false);
                if (added > 0)
                {
                    this.bus[itemId] -= added;
                    taken += added;
                }
            }
            return taken;
        }

        private bool IsSlotInput(int itemId, FactorySystem fs)
        {
            if (fs == null) return false;
            for (int i = 0; i < 8; i++)
            {
                AssemblerComponent slot;
                if (!this.TryGetSlotRef(fs, i, out slot)) continue;
                if (slot.recipeExecuteData == null) continue;
                foreach (int req in slot.recipeExecuteData.requires)
                    if (req == itemId) return true;
            }
            return false;
        }

        // ---------- 内部总线 ----------
        private int[] bus = new int[12000];
        private readonly object busLock = new object();

        private readonly int[] sorterNeeds = new int[16];
        private readonly int[] uiReqTypes = new int[48];
        private readonly int[] uiUnadvExternalIds = new int[16];
        private int lastSignFirst = -1;
        private readonly int[] lastProbeTime = new int[8];
        private readonly int[] needsCache = new int[6];
        private readonly int[] hubInputIds = new int[6];
        private readonly int[] candIds = new int[48];
        private readonly int[] candCount = new int[48];
        private readonly int[] candStock = new int[48];
        private readonly int[] candUsed = new int[48];
        private readonly int[] candExcluded = new int[48];
        private readonly int[] wantTicks = new int[12000]; // §D 去抖计数
        private readonly int[] encIds = new int[48];
        private readonly int[] starvedTicks = new int[12000];
        private readonly int[] starvedNow = new int[12000];
        private readonly int[] slotLastProduced = new int[6];
        private readonly int[] lastCycle = new int[8];
        private readonly bool[] cycleInit = new bool[8];
        private readonly int[] outTaken = new int[12000];
        private int hubNormFrame = -1;
    }
}
