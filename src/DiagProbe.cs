/*
 * Logs the internal state of the local planet's factory around a single hub to help find a field
 * that should keep changing but does not. Tick is the only entry point and samples at most once
 * per frame. Each sample builds a signature hash for the hub, up to three nearby entities, and up
 * to eight inserters feeding the hub, and it writes a log line only when a signature changes. A
 * one-time, reflection-based dump of pools, entities, power and production stats runs on the first
 * eligible tick. All output shares one static StringBuilder, so text helpers must finish before
 * their caller reuses it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 诊断探针：把工厂内部状态翻译成日志文本，用来抓取"理论上该持续变化、实际上卡住"的那个字段。
    ///
    /// 设计约束：
    ///   1. 跟踪表是固定长度的静态数组；反射只在一次性的状态 dump 中使用。
    ///   2. 采样全程包在 try (Exception) 里，异常只记录前五次，不影响游戏本体。
    ///   3. 日志按"载荷哈希"去重输出，状态不变时不产生任何日志。
    /// </summary>
    internal static class DiagProbe
    {
        // ---------- 跟踪容量 ----------
        private const int MaxTracked = 4;      // 枢纽本体 + 最近的三个实体
        private const int MaxInserters = 8;    // 以枢纽为目标的插臂，最多跟踪八支
        private const int MaxAnimLines = 400;  // 动画日志行数上限
        /// <summary>
        /// Maximum number of [probe-ins] lines logged over the session. Once the cap is reached,
        /// signatures keep updating but nothing more is printed.
        /// </summary>
        private const int MaxInsLines = 240;
        private const int MaxNeedsLines = 120; // needs 日志行数上限，也用作单个池的条目上限

        // 跟踪表
        private static readonly int[] trackEnt = new int[MaxTracked];
        /// <summary>
        /// Parallel arrays indexed by tracking slot. trackEnt holds the entity id, trackSig the
        /// last signature, trackFrame the frame it changed (0 means the slot has not been sampled
        /// yet), and trackText the last rendered line.
        /// </summary>
        private static readonly long[] trackSig = new long[MaxTracked];
        private static readonly int[] trackFrame = new int[MaxTracked];
        private static readonly string[] trackText = new string[MaxTracked];
        private static int trackN;
        private static int trackedHub = -1;
        private static PlanetFactory trackedFactory;

        /// <summary>
        /// Inserter tracking slots, parallel to the entity tables above. insId holds inserter pool
        /// indices, and insN is how many slots are currently in use.
        /// </summary>
        private static readonly int[] insId = new int[MaxInserters];
        private static readonly long[] insSig = new long[MaxInserters];
        private static readonly int[] insFrame = new int[MaxInserters];
        private static readonly string[] insText = new string[MaxInserters];
        private static int insN;

        /// <summary>
        /// Change detection for the hub's entityNeeds array. prevNeedsRef is the identity hash of
        /// the last array seen, prevNeedsHash is a hash of its first six values, and needsInited
        /// forces the very first sample to log.
        /// </summary>
        private static int prevNeedsRef;
        private static long prevNeedsHash;
        private static int needsFrame;
        private static bool needsInited;

        /// <summary>
        /// tickFrame deduplicates calls within a frame. The *Logged counters cap output for the
        /// whole session and are never reset. errorLogged is shared with DumpStats, so together
        /// they emit at most five warnings.
        /// </summary>
        private static int tickFrame = -1;
        private static int animLogged;
        private static int insLogged;
        private static int needsLogged;
        private static bool statsLogged;
        private static int errorLogged;

        /// <summary>
        /// The only builder used for all output. Every writer first sets Length to 0, so a helper
        /// that returns sb.ToString() must be called before the caller clears it.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(512);

        public static void Tick()
        {
            try
            {
                // Nothing below runs unless at least one probe switch is on, so the probe costs
                // nothing when it is disabled.
                if (!HotTune.ProbeAnim && !HotTune.ProbeIns && !HotTune.ProbeStats) return;
                if (GameMain.localPlanet == null) return;
                PlanetFactory pf = GameMain.localPlanet.factory;
                if (pf == null || pf.factorySystem == null || pf.entityPool == null) return;

                int frame = UnityEngine.Time.frameCount;
                // Guards against Tick being called more than once in the same frame. Otherwise the
                // dt values would read +0f and duplicate work would be done.
                if (frame == tickFrame) return;   // 同一帧只采样一次
                tickFrame = frame;

                HubComponent hub = FindHub(pf);
                if (hub == null || hub.entityId <= 0) return;

                // statsLogged is set before dumping, so the heavy dump runs only once even if it
                // throws part way through.
                if (HotTune.ProbeStats && !statsLogged)
                {
                    statsLogged = true;
                    DumpStats(pf, hub);
                }
                if (HotTune.ProbeAnim) ProbeAnim(pf, hub, frame);
                if (HotTune.ProbeIns) ProbeInserter(pf, hub, frame);
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so that a probe failure never reaches the caller. Only
                // the first five across Tick and DumpStats are reported.
                if (errorLogged < 5)
                {
                    errorLogged++;
                    Plugin.Log.LogWarning("[probe] 采样失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the first registered hub whose Factory is this exact factory instance and whose
        /// entityId is positive. Any further hubs on the same planet are ignored, or null is
        /// returned when none match.
        /// </summary>
        private static HubComponent FindHub(PlanetFactory pf)
        {
            List<HubComponent> all = HubRegistry.All;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                HubComponent h = all[i];
                if (h != null && h.Factory == pf && h.entityId > 0) return h;
            }
            return null;
        }

        // ---------- 动画载荷：枢纽本体 + 半径 30 内最近的三个实体 ----------
        private static void ProbeAnim(PlanetFactory pf, HubComponent hub, int frame)
        {
            // Rebuild when the hub entity or its factory changes. Slot 0 always holds the hub, so
            // trackN is at least 1 after a rebuild.
            if (trackedHub != hub.entityId || trackedFactory != pf || trackN <= 0) RebuildTracking(pf, hub);
            // Each tracked entity is logged only when its EntSig changes or on its first sample.
            // For example, if a slot last changed at frame 480 and changes again at frame 500, the
            // line reads "+20f". The first sample always reads "+0f".
            if (trackN <= 0) return;

            for (int i = 0; i < trackN; i++)
            {
                int eid = trackEnt[i];
                // Entities whose id has fallen outside the live range since the rebuild are
                // skipped rather than indexed.
                if (eid <= 0 || eid >= pf.entityCursor) continue;
                long sig = EntSig(pf, eid);
                // trackFrame != 0 separates "never sampled" from "sampled and unchanged", so the
                // first pass always logs even when the signature happens to equal the cleared
                // value 0.
                if (sig == trackSig[i] && trackFrame[i] != 0) continue;
                int dt = trackFrame[i] > 0 ? frame - trackFrame[i] : 0;
                trackSig[i] = sig;
                trackFrame[i] = frame;
                // EntText fills sb and returns a copy, so it must run before sb is cleared on the
                // next lines. The state updates before the cap check keep change detection working
                // after logging stops.
                trackText[i] = EntText(pf, eid);
                if (animLogged >= MaxAnimLines) continue;
                animLogged++;
                sb.Length = 0;
                sb.Append("[probe-anim] +").Append(dt).Append("f ").Append(trackText[i]);
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        /// <summary>
        /// Clears every slot, puts the hub in slot 0, and then appends up to three other live
        /// entities whose squared distance from the hub is at most 900 (radius 30), nearest first.
        /// The slots end in the order hub, nearest, second, third.
        /// </summary>
        private static void RebuildTracking(PlanetFactory pf, HubComponent hub)
        {
            trackedHub = hub.entityId;
            trackedFactory = pf;
            trackN = 0;
            for (int i = 0; i < MaxTracked; i++)
            {
                trackEnt[i] = 0;
                trackSig[i] = 0L;
                trackFrame[i] = 0;
                trackText[i] = null;
            }
            trackEnt[trackN++] = hub.entityId;

            // 半径 30 内，按距离升序取前三
            Vector3 hp = pf.entityPool[hub.entityId].pos;
            float d0 = float.MaxValue, d1 = float.MaxValue, d2 = float.MaxValue;
            int e0 = 0, e1 = 0, e2 = 0;
            // The scan is bounded by both the cursor and the array length, so a cursor beyond the
            // array cannot cause an out-of-range read.
            int cursor = Mathf.Min(pf.entityCursor, pf.entityPool.Length);
            for (int i = 1; i < cursor; i++)
            {
                if (trackN >= MaxTracked) break;
                if (i == hub.entityId) continue;
                EntityData e = pf.entityPool[i];
                // Entries with a non-positive id or protoId are treated as free slots and skipped.
                if (e.id <= 0 || e.protoId <= 0) continue;
                float dx = e.pos.x - hp.x, dy = e.pos.y - hp.y, dz = e.pos.z - hp.z;
                float d = dx * dx + dy * dy + dz * dz;
                // The comparison uses squared distance, so 900 means 30 units. An entity 20 units
                // away (d = 400) is kept, and one 31 units away (d = 961) is dropped.
                if (d > 900f) continue;
                // Insertion into a sorted top three. For example, with distances 100, 25 and 400
                // in scan order: 100 becomes d0; 25 shifts 100 to d1 and becomes d0; 400 is not
                // below 25 or 100, so it fills d2. Ties keep the earlier entity.
                if (d < d0) { d2 = d1; e2 = e1; d1 = d0; e1 = e0; d0 = d; e0 = i; }
                else if (d < d1) { d2 = d1; e2 = e1; d1 = d; e1 = i; }
                else if (d < d2) { d2 = d; e2 = i; }
            }
            // Unfilled candidates stay 0 and are not appended, so trackN ends between 1 and 4.
            if (e0 > 0) trackEnt[trackN++] = e0;
            if (e1 > 0) trackEnt[trackN++] = e1;
            if (e2 > 0) trackEnt[trackN++] = e2;
        }

        /// <summary>
        /// Reinterprets the float's bits as an int rather than rounding it, so any change in the
        /// exact value, however small, changes the hash.
        /// </summary>
        private static int F2I(float f)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
        }

        /// <summary>
        /// One step of a multiply-by-31 polynomial hash. unchecked lets the product wrap on
        /// overflow instead of throwing, even in a checked build context.
        /// </summary>
        private static long H(long h, long v)
        {
            unchecked { return h * 31L + v; }
        }

        // 指纹覆盖标牌、动画、组装机、插臂与供电状态
        private static long EntSig(PlanetFactory pf, int eid)
        {
            // Combines sign, animation state, power (scaled by 100 before taking bits), and the
            // assembler, inserter and power-consumer fields when the entity has them in range. Any
            // change to these values alters the returned signature. Animation time is not
            // included, so a running animation alone does not trigger a log line.
            SignData si = pf.entitySignPool[eid];
            AnimData an = pf.entityAnimPool[eid];
            long h = 17L;
            h = H(h, si.signType);
            h = H(h, si.iconType);
            h = H(h, si.iconId0);
            h = H(h, F2I(si.count0));
            h = H(h, an.state);
            h = H(h, F2I(an.power * 100f));
            EntityData ent = pf.entityPool[eid];
            if (ent.assemblerId > 0 && ent.assemblerId < pf.factorySystem.assemblerPool.Length)
            {
                AssemblerComponent a = pf.factorySystem.assemblerPool[ent.assemblerId];
                h = H(h, a.recipeId);
                h = H(h, a.replicating ? 1 : 0);
            }
            if (ent.inserterId > 0 &&
                pf.factorySystem.inserterPool != null &&
                ent.inserterId < pf.factorySystem.inserterPool.Length)
            {
                InserterComponent ins = pf.factorySystem.inserterPool[ent.inserterId];
                h = H(h, (int)ins.stage);
                h = H(h, ins.itemId);
                h = H(h, ins.pickTarget);
                h = H(h, ins.insertTarget);
                h = H(h, ins.careNeeds ? 1 : 0);
                h = H(h, ins.filter);
            }
            if (ent.powerConId > 0 &&
                pf.powerSystem != null &&
                pf.powerSystem.consumerPool != null &&
                ent.powerConId < pf.powerSystem.consumerPool.Length)
            {
                h = H(h, pf.powerSystem.consumerPool[ent.powerConId].requiredEnergy);
            }
            return h;
        }

        /// <summary>
        /// Renders the same areas that EntSig hashes, plus extra detail such as animation time and
        /// lengths, assembler time, and power network ratios. The result is a single line for the
        /// caller. It writes into the shared sb.
        /// </summary>
        private static string EntText(PlanetFactory pf, int eid)
        {
            EntityData ent = pf.entityPool[eid];
            SignData si = pf.entitySignPool[eid];
            AnimData an = pf.entityAnimPool[eid];
            sb.Length = 0;
            sb.Append("e=").Append(eid).Append(" proto=").Append(ent.protoId);
            sb.Append(" sign=").Append(si.signType).Append('/').Append(si.iconType)
              .Append('/').Append(si.iconId0);
            sb.Append("/c").Append(si.count0.ToString("0"));
            sb.Append(" anim[st=").Append(an.state)
              .Append(" p=").Append(an.power.ToString("0.00"))
              .Append(" t=").Append(an.time.ToString("0.00"))
              .Append(" pre=").Append(an.prepare_length.ToString("0.0"))
              .Append(" wl=").Append(an.working_length.ToString("0.0")).Append(']');
            if (ent.assemblerId > 0 && ent.assemblerId < pf.factorySystem.assemblerPool.Length)
            {
                AssemblerComponent a = pf.factorySystem.assemblerPool[ent.assemblerId];
                sb.Append(" asm[pool=").Append(ent.assemblerId)
                  .Append(" r=").Append(a.recipeId)
                  .Append(a.replicating ? " WORK" : " idle")
                  .Append(" t=").Append(a.time).Append(']');
            }
            if (ent.inserterId > 0 &&
                pf.factorySystem.inserterPool != null &&
                ent.inserterId < pf.factorySystem.inserterPool.Length)
            {
                InserterComponent ins = pf.factorySystem.inserterPool[ent.inserterId];
                sb.Append(" ins[pool=").Append(ent.inserterId)
                  .Append(" st=").Append((int)ins.stage)
                  .Append(" item=").Append(ins.itemId)
                  .Append(" pick=").Append(ins.pickTarget)
                  .Append(" put=").Append(ins.insertTarget)
                  .Append(" care=").Append(ins.careNeeds ? 1 : 0)
                  .Append(" filter=").Append(ins.filter).Append(']');
            }
            if (ent.powerConId > 0 &&
                pf.powerSystem != null &&
                pf.powerSystem.consumerPool != null &&
                ent.powerConId < pf.powerSystem.consumerPool.Length)
            {
                PowerConsumerComponent pc = pf.powerSystem.consumerPool[ent.powerConId];
                sb.Append(" pc[req=").Append(pc.requiredEnergy)
                  .Append(" work=").Append(pc.workEnergyPerTick)
                  .Append(" idle=").Append(pc.idleEnergyPerTick)
                  .Append(" net=").Append(pc.networkId);
                int net = pc.networkId;
                // The network index comes from the consumer, so it is bounds-checked and
                // null-checked before netPool and networkServes are read.
                if (pf.powerSystem.netPool != null &&
                    net >= 0 && net < pf.powerSystem.netPool.Length &&
                    pf.powerSystem.netPool[net] != null)
                {
                    PowerNetwork pn = pf.powerSystem.netPool[net];
                    sb.Append(" ratio=").Append(pn.consumerRatio.ToString("0.000"))
                      .Append(" reqE=").Append(pn.energyRequired)
                      .Append(" servedE=").Append(pn.energyServed);
                }
                if (pf.powerSystem.networkServes != null && net >= 0 && net < pf.powerSystem.networkServes.Length)
                {
                    sb.Append(" serves=").Append(pf.powerSystem.networkServes[net].ToString("0.00"));
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        // ---------- 插臂状态/目标：插臂池里 insertTarget==枢纽 的条目，最多前八 ----------
        private static void ProbeInserter(PlanetFactory pf, HubComponent hub, int frame)
        {
            // First collects up to eight inserter pool indices whose insertTarget is the hub
            // entity, in pool order. Then it logs each one whose InsSig changed since the last
            // sample. Last, it tracks whether the hub's entityNeeds array was replaced or
            // rewritten.
            FactorySystem fs = pf.factorySystem;
            if (fs.inserterPool == null) return;
            int hubEnt = hub.entityId;

            int n = 0;
            int cursor = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
            for (int i = 1; i < cursor; i++)
            {
                if (n >= MaxInserters) break;
                InserterComponent ins = fs.inserterPool[i];
                if (ins.id != i || ins.insertTarget != hubEnt) continue;   // 槽位可能复用
                insId[n++] = i;
            }
            // When the number of matching inserters changes, slots from the new count upward are
            // cleared. Lower slots keep their old signature, but InsSig mixes in entityId, so a
            // different inserter landing in the same slot still registers as a change.
            if (n != insN)
            {
                insN = n;
                for (int i = 0; i < MaxInserters; i++)
                {
                    if (i < insN) continue;
                    insSig[i] = 0L;
                    insFrame[i] = 0;
                    insText[i] = null;
                }
            }

            for (int i = 0; i < insN; i++)
            {
                int pid = insId[i];
                if (pid <= 0 || pid >= fs.inserterCursor) continue;
                InserterComponent ins = fs.inserterPool[pid];
                long sig = InsSig(pf, ins);
                // The same deduplication rule as ProbeAnim: log on the first sample or whenever
                // the signature changes, with dt counted in frames since the previous change.
                if (sig == insSig[i] && insFrame[i] != 0) continue;
                int dt = insFrame[i] > 0 ? frame - insFrame[i] : 0;
                insSig[i] = sig;
                insFrame[i] = frame;
                insText[i] = InsText(pf, pid, ins);
                if (insLogged >= MaxInsLines) continue;
                insLogged++;
                sb.Length = 0;
                sb.Append("[probe-ins] +").Append(dt).Append("f ").Append(insText[i]);
                Plugin.Log.LogInfo(sb.ToString());
            }

            // 枢纽的 entityNeeds：区分两件事：
            //  - 数组被整体替换了（引用变了），
            //  - 数组没换、内容在原地被改写（内容哈希变了）
            if (pf.entityNeeds == null || hubEnt <= 0 || hubEnt >= pf.entityNeeds.Length) return;
            int[] needs = pf.entityNeeds[hubEnt];
            int poolId = hub.InterfacePoolId;
            // The needs array of the hub's interface assembler, if the pool id is in range. It is
            // compared by reference below to show whether the entity and the assembler share one
            // array.
            int[] ifNeeds = poolId > 0 && poolId < fs.assemblerPool.Length
                ? fs.assemblerPool[poolId].needs : null;
            // RuntimeHelpers.GetHashCode is identity-based, so it ignores array contents. A
            // replacement array usually gives a different value even when its contents match. A
            // null array gives 0.
            int refHash = needs != null ? RuntimeHelpers.GetHashCode(needs) : 0;
            long contHash = 0L;
            if (needs != null)
            {
                // Only the first six entries feed the content hash, seeded at 0. Changes beyond
                // index 5 are not detected.
                for (int k = 0; k < needs.Length && k < 6; k++) contHash = H(contHash, needs[k]);
            }
            // Nothing is logged unless this is the first sample or either the reference or the
            // content differs from the last sample.
            if (needsInited && refHash == prevNeedsRef && contHash == prevNeedsHash) return;
            int dtNeeds = needsInited ? frame - needsFrame : 0;
            needsInited = true;
            prevNeedsRef = refHash;
            prevNeedsHash = contHash;
            needsFrame = frame;
            if (needsLogged >= MaxNeedsLines) return;
            needsLogged++;
            sb.Length = 0;
            sb.Append("[probe-needs] +").Append(dtNeeds).Append("f ref=")
              .Append(refHash.ToString("x8")).Append(" sameAsIface=")
              .Append(needs == ifNeeds).Append(" len=")
              .Append(needs != null ? needs.Length : -1).Append(" val=[");
            if (needs != null)
            {
                for (int k = 0; k < needs.Length && k < 6; k++)
                {
                    if (k > 0) sb.Append(',');
                    sb.Append(needs[k]);
                }
            }
            sb.Append("] ifacePool=").Append(poolId);
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Hashes the inserter's identity and configuration (entity, filter, targets, careNeeds)
        /// together with its sign. Unlike EntSig, it leaves out stage and itemId, so a normal
        /// pick-and-place cycle does not trigger a log line.
        /// </summary>
        private static long InsSig(PlanetFactory pf, InserterComponent ins)
        {
            long h = 17L;
            h = H(h, ins.entityId);
            h = H(h, ins.careNeeds ? 1 : 0);
            h = H(h, ins.filter);
            h = H(h, ins.pickTarget);
            h = H(h, ins.insertTarget);
            if (ins.entityId > 0 && ins.entityId < pf.entitySignPool.Length)
            {
                SignData si = pf.entitySignPool[ins.entityId];
                h = H(h, si.signType);
                h = H(h, si.iconType);
                h = H(h, si.iconId0);
            }
            return h;
        }

        /// <summary>
        /// Renders the inserter's fields, including insertTargetTypedId in hex, and its sign when
        /// the entity index is in range. It writes into the shared sb and returns a copy.
        /// </summary>
        private static string InsText(PlanetFactory pf, int poolId, InserterComponent ins)
        {
            sb.Length = 0;
            sb.Append("pool=").Append(poolId).Append(" ent=").Append(ins.entityId)
              .Append(" care=").Append(ins.careNeeds ? 1 : 0)
              .Append(" filter=").Append(ins.filter)
              .Append(" item=").Append(ins.itemId)
              .Append(" stage=").Append((int)ins.stage)
              .Append(" pick=").Append(ins.pickTarget)
              .Append(" put=").Append(ins.insertTarget)
              .Append(" typed=").Append(ins.insertTargetTypedId.ToString("x8"));
            if (ins.entityId > 0 && ins.entityId < pf.entitySignPool.Length)
            {
                SignData si = pf.entitySignPool[ins.entityId];
                sb.Append(" sign=").Append(si.signType).Append('/').Append(si.iconType)
                  .Append('/').Append(si.iconId0);
            }
            return sb.ToString();
        }

        // ---------- 枢纽侧状态 dump ----------

        private static void DumpPools(PlanetFactory pf, HubComponent hub)
        {
            // Runs once from DumpStats. It logs the assembler pool id and recipe bound to each hub
            // slot, and then enumerates the factory pools and the generator pool by reflection. It
            // also dumps the hub entity and every pool entry that points at it, and finally
            // repeats the entity and owner dumps for up to eight inserters targeting the hub.
            FactorySystem fs = pf.factorySystem;
            int hubEnt = hub.entityId;
            // 本枢纽各槽位绑定的 assembler 池号与它的配方
            sb.Length = 0;
            sb.Append("[probe-slots] hub=").Append(hubEnt)
              .Append(" iface=").Append(hub.InterfacePoolId).Append(" slots:");
            for (int s = 0; s < HubConst.SlotCount; s++)
            {
                int pid = hub.GetSlotPoolId(s);
                // Slots with no valid assembler pool id are omitted from the line rather than
                // shown as empty.
                if (pid <= 0 || pid >= fs.assemblerPool.Length) continue;
                AssemblerComponent a = fs.assemblerPool[pid];
                int ap = (a.entityId > 0 && a.entityId < pf.entityPool.Length)
                    ? pf.entityPool[a.entityId].protoId : -1;
                sb.Append(" [").Append(s).Append("]池").Append(pid).Append(":e").Append(a.entityId)
                  .Append(":p").Append(ap).Append(":r").Append(a.recipeId);
            }
            Plugin.Log.LogInfo(sb.ToString());

            // 逐池全枚举，entityId==枢纽 的条目加标记
            DumpPool("assembler", fs, "assemblerPool", "assemblerCursor", pf, hubEnt);
            DumpPool("lab", fs, "labPool", "labCursor", pf, hubEnt);
            DumpPool("miner", fs, "minerPool", "minerCursor", pf, hubEnt);
            DumpPool("ejector", fs, "ejectorPool", "ejectorCursor", pf, hubEnt);
            DumpPool("silo", fs, "siloPool", "siloCursor", pf, hubEnt);
            DumpPool("fractionator", fs, "fractionatorPool", "fractionatorCursor", pf, hubEnt);
            if (pf.powerSystem != null) DumpPool("gen", pf.powerSystem, "genPool", "genCursor", pf, hubEnt);

            DumpEntity(pf, hubEnt);
            DumpOwners(pf, hubEnt);
            if (fs.inserterPool != null)
            {
                int cursor = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
                int n = 0;
                for (int i = 1; i < cursor; i++)
                {
                    if (n >= MaxInserters) break;
                    InserterComponent ins = fs.inserterPool[i];
                    if (ins.id != i || ins.insertTarget != hubEnt) continue;
                    n++;
                    DumpEntity(pf, ins.entityId);
                    DumpOwners(pf, ins.entityId);
                }
            }
        }

        // 反射枚举某个 *Pool[] 的条目，entityId==hubEntity 的加标记
        private static void DumpPool(string tag, object holder, string poolField, string cursorField,
                                     PlanetFactory pf, int hubEntity)
        {
            // Reads the named array and cursor fields by reflection, so one routine covers pools
            // of different element types. If the cursor field is missing, is not an int, or is not
            // positive, the scan falls back to the full array length. Each live entry prints its
            // index, entity, protoId (-1 when the entity is invalid) and recipe when the type has
            // one. Any exception is logged and swallowed.
            if (holder == null) return;
            try
            {
                System.Type t = holder.GetType();
                FieldInfo poolF = t.GetField(poolField, BindingFlags.Public | BindingFlags.Instance);
                if (poolF == null) { Plugin.Log.LogWarning("[probe-pool] 找不到字段 " + poolField); return; }
                Array arr = poolF.GetValue(holder) as Array;
                if (arr == null) return;
                int cursor = arr.Length;
                FieldInfo cf = t.GetField(cursorField, BindingFlags.Public | BindingFlags.Instance);
                if (cf != null && cf.FieldType == typeof(int))
                {
                    int c = (int)cf.GetValue(holder);
                    if (c > 0) cursor = c;
                }
                int max = Mathf.Min(cursor, arr.Length);
                sb.Length = 0;
                sb.Append("[probe-pool] ").Append(tag).Append(" cursor=").Append(cursor).Append(':');
                int found = 0;
                for (int i = 1; i < max; i++)
                {
                    if (found >= MaxNeedsLines) break;
                    object el = arr.GetValue(i);
                    if (el == null) continue;
                    System.Type et = el.GetType();
                    FieldInfo idF = et.GetField("id");
                    FieldInfo entF = et.GetField("entityId");
                    FieldInfo recF = et.GetField("recipeId");
                    int elId = idF != null ? (int)idF.GetValue(el) : -1;
                    // Elements without an id field get -1, which never equals an index of 1 or
                    // more, so those pools print nothing.
                    if (elId != i) continue;   // 槽位可能复用
                    int ent = entF != null ? (int)entF.GetValue(el) : -1;
                    int proto = ent > 0 && ent < pf.entityPool.Length && pf.entityPool[ent].id > 0
                        ? pf.entityPool[ent].protoId : -1;
                    sb.Append(" i").Append(i).Append(":e").Append(ent).Append(":p").Append(proto);
                    if (recF != null) sb.Append(":r").Append((int)recF.GetValue(el));
                    if (ent == hubEntity) sb.Append("<<HUB");
                    found++;
                }
                if (found == 0) sb.Append(" (空)");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[probe-pool] " + tag + " dump 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Prints every public int field of the entity's EntityData whose value is non-zero.
        /// Invalid or free entities (id &lt;= 0) produce no line.
        /// </summary>
        private static void DumpEntity(PlanetFactory pf, int eid)
        {
            try
            {
                if (eid <= 0 || eid >= pf.entityPool.Length) return;
                EntityData ed = pf.entityPool[eid];
                if (ed.id <= 0) return;
                sb.Length = 0;
                sb.Append("[probe-entity] e=").Append(eid).Append(" proto=").Append(ed.protoId)
                  .Append(" model=").Append(ed.modelIndex).Append(" fields:");
                foreach (FieldInfo f in typeof(EntityData).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(int)) continue;
                    int v = (int)f.GetValue(ed);
                    if (v == 0) continue;   // 只记录非零字段
                    sb.Append(' ').Append(f.Name).Append('=').Append(v);
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[probe-entity] dump 失败：" + ex.Message);
            }
        }

        // 找出各池里 entityId 指向这台实体的条目
        private static void DumpOwners(PlanetFactory pf, int eid)
        {
            // Searches each listed pool across its full array length, ignoring any cursor, for
            // live entries (id equal to index) whose entityId is eid. It appends each match as its
            // short name plus index and recipe, or -1 when the type has no recipeId. Any name that
            // is not matched earlier maps to genPool, which is read from powerSystem instead of
            // factorySystem.
            try
            {
                FactorySystem fs = pf.factorySystem;
                sb.Length = 0;
                sb.Append("[probe-owners] e=").Append(eid);
                if (eid > 0 && eid < pf.entityPool.Length) sb.Append(" proto=").Append(pf.entityPool[eid].protoId);
                sb.Append(" owners:");
                string[] names = { "asm", "lab", "miner", "ejector", "silo", "gen" };
                foreach (string nm in names)
                {
                    string field = nm == "asm" ? "assemblerPool" : nm == "lab" ? "labPool" :
                        nm == "miner" ? "minerPool" : nm == "ejector" ? "ejectorPool" :
                        nm == "silo" ? "siloPool" : "genPool";
                    object holder = nm == "gen" ? pf.powerSystem : fs;
                    if (holder == null) continue;
                    FieldInfo f = holder.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance);
                    if (f == null) continue;
                    Array arr = f.GetValue(holder) as Array;
                    if (arr == null) continue;
                    for (int i = 1; i < arr.Length; i++)
                    {
                        object o = arr.GetValue(i);
                        if (o == null) continue;
                        System.Type ot = o.GetType();
                        FieldInfo idF = ot.GetField("id");
                        FieldInfo entF = ot.GetField("entityId");
                        if (idF == null || entF == null) continue;
                        if ((int)idF.GetValue(o) != i || (int)entF.GetValue(o) != eid) continue;
                        FieldInfo recF = ot.GetField("recipeId");
                        sb.Append(' ').Append(nm).Append(i).Append(":r")
                          .Append(recF != null ? (int)recF.GetValue(o) : -1);
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[probe-owners] dump 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// The one-time dump. It runs DumpPools first, then logs the hub's slot pool ids, every
        /// live assembler entry owned by the hub entity, the hub's power consumer and network, the
        /// public fields of this factory's production stats, register values for a fixed list of
        /// item ids, and up to 24 active product entries.
        /// </summary>
        private static void DumpStats(PlanetFactory pf, HubComponent hub)
        {
            try
            {
                FactorySystem fs = pf.factorySystem;
                int hubEnt = hub.entityId;
                DumpPools(pf, hub);

                // 枢纽的槽位与 entityId==枢纽 的 assembler 条目
                sb.Length = 0;
                sb.Append("[probe-stats] hub=").Append(hubEnt)
                  .Append(" iface=").Append(hub.InterfacePoolId)
                  .Append(" cursor=").Append(fs.assemblerCursor)
                  .Append(" slots=[");
                for (int s = 0; s < HubConst.SlotCount; s++)
                {
                    if (s > 0) sb.Append(',');
                    sb.Append(hub.GetSlotPoolId(s));
                }
                sb.Append("] sameEntity=[");
                int cursorMax = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                for (int i = 1; i < cursorMax; i++)
                {
                    AssemblerComponent a = fs.assemblerPool[i];
                    if (a.id != i || a.entityId != hubEnt) continue;
                    sb.Append(i).Append(":r").Append(a.recipeId)
                      .Append(a.replicating ? ":W" : ":I")
                      .Append(":cc").Append(a.cycleCount)
                      .Append(":pc").Append(a.pcId)
                      .Append(":n").Append(a.needs == null ? -1 : a.needs.Length)
                      .Append(":s").Append(a.served == null ? -1 : a.served.Length)
                      .Append(' ');
                }
                sb.Append(']');
                Plugin.Log.LogInfo(sb.ToString());

                // 枢纽的供电消费者与所在电网
                int pconId = pf.entityPool[hubEnt].powerConId;
                if (pconId > 0 && pf.powerSystem != null && pconId < pf.powerSystem.consumerPool.Length)
                {
                    PowerConsumerComponent pc = pf.powerSystem.consumerPool[pconId];
                    sb.Length = 0;
                    sb.Append("[probe-stats] power pc=").Append(pconId)
                      .Append(" entity=").Append(pc.entityId)
                      .Append(" net=").Append(pc.networkId)
                      .Append(" req=").Append(pc.requiredEnergy)
                      .Append(" work=").Append(pc.workEnergyPerTick)
                      .Append(" idle=").Append(pc.idleEnergyPerTick);
                    int net = pc.networkId;
                    if (pf.powerSystem.netPool != null &&
                        net >= 0 && net < pf.powerSystem.netPool.Length &&
                        pf.powerSystem.netPool[net] != null)
                    {
                        PowerNetwork pn = pf.powerSystem.netPool[net];
                        sb.Append(" ratio=").Append(pn.consumerRatio.ToString("0.000000"))
                          .Append(" genRatio=").Append(pn.generaterRatio.ToString("0.000000"))
                          .Append(" reqE=").Append(pn.energyRequired)
                          .Append(" servedE=").Append(pn.energyServed)
                          .Append(" capE=").Append(pn.energyCapacity)
                          .Append(" consumers=").Append(pn.consumers != null ? pn.consumers.Count : -1);
                    }
                    Plugin.Log.LogInfo(sb.ToString());
                }

                // The production stats are looked up by the factory's index, so the whole chain is
                // checked. If any link is missing, the remaining stats sections are skipped.
                if (GameMain.statistics == null ||
                    GameMain.statistics.production == null ||
                    GameMain.statistics.production.factoryStatPool == null ||
                    pf.index < 0 ||
                    pf.index >= GameMain.statistics.production.factoryStatPool.Length)
                    return;
                FactoryProductionStat fp = GameMain.statistics.production.factoryStatPool[pf.index];
                if (fp == null) return;

                // FactoryProductionStat 的公有字段一览
                sb.Length = 0;
                sb.Append("[probe-stats] stat fields: ");
                FieldInfo[] statFields = typeof(FactoryProductionStat).GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < statFields.Length; i++)
                {
                    object v = null;
                    // A field that fails to read is printed as "null" instead of aborting the
                    // dump. Array values print only their length, for example "arr12".
                    try { v = statFields[i].GetValue(fp); } catch {}
                    Array av = v as Array;
                    sb.Append(statFields[i].Name).Append('=')
                      .Append(av != null ? "arr" + av.Length.ToString() : (v == null ? "null" : v.ToString()))
                      .Append(' ');
                }
                Plugin.Log.LogInfo(sb.ToString());

                // 关键物品的产出/消耗注册值
                sb.Length = 0;
                sb.Append("[probe-stats] stat reg: productCursor=").Append(fp.productCursor);
                int[] keyIds = { 1101, 1102, 1104, 1201, 1202, 1203, 1204, 1301 };
                foreach (int id in keyIds)
                {
                    // Prints -1 when a register is missing or the id is beyond its length, which
                    // is different from a real count of 0.
                    int pv = fp.productRegister != null && id < fp.productRegister.Length ? fp.productRegister[id] : -1;
                    int cv = fp.consumeRegister != null && id < fp.consumeRegister.Length ? fp.consumeRegister[id] : -1;
                    sb.Append(' ').Append(id).Append(":p").Append(pv).Append("/c").Append(cv);
                }
                Plugin.Log.LogInfo(sb.ToString());

                // productPool 里非零的条目，最多 24 条
                sb.Length = 0;
                sb.Append("[probe-stats] productPool:");
                int printed = 0;
                if (fp.productPool != null)
                {
                    for (int i = 1; i < fp.productCursor && i < fp.productPool.Length; i++)
                    {
                        if (printed >= 24) break;
                        ProductStat pst = fp.productPool[i];
                        if (pst == null || pst.itemId <= 0) continue;
                        // Entries with zero counts and no positive reference speed are skipped, so
                        // they do not use up the 24-entry budget.
                        if (pst.productionCount == 0 && pst.consumptionCount == 0 &&
                            pst.refProductSpeed <= 0f && pst.refConsumeSpeed <= 0f) continue;
                        sb.Append(" [i").Append(pst.itemId)
                          .Append(" prod").Append(pst.productionCount)
                          .Append("/cons").Append(pst.consumptionCount)
                          .Append("/refP").Append(pst.refProductSpeed.ToString("0.0"))
                          .Append("/refC").Append(pst.refConsumeSpeed.ToString("0.0"))
                          .Append("/sto").Append(pst.storageCount).Append(']');
                        printed++;
                    }
                }
                sb.Append(" nonzero=").Append(printed);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                if (errorLogged < 5)
                {
                    errorLogged++;
                    Plugin.Log.LogWarning("[probe-stats] dump 失败：" + ex.Message);
                }
            }
        }
    }
}
