/*
 * Samples a running factory for debugging, but only while one of the HotTune probe flags is set.
 * Tick runs at most once per frame: it finds the first hub on the local planet's factory and runs
 * each enabled probe against it. The stats probe fires once and dumps component pools, owners, the
 * hub's power network and the planet's production statistics, mostly through reflection. The
 * animation and inserter probes keep a hash signature per tracked entity or inserter slot and log
 * a line only when that signature changes, prefixed with the frame gap since the previous change.
 * All text goes through one shared StringBuilder, so each helper clears it first and callers store
 * the returned string before reusing it.
 */
using System;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace DSPMolecularHub {
    // 诊断探针：仅在玩家主动开启时采样，不常驻输出。
    //   探针A：枢纽及最近的邻近实体的 (Sign, AnimData, worker, 电力) 签名差分，签名变化就记一行
    //           （距上次变化多少帧 + 实体文本）。
    //   探针B：枚举 inserterPool 中 insertTarget == 枢纽实体的分拣器，对其签名差分，变化就记一行。
    //   探针C：池内容转储 + 本地星球统计对象转储（一次性）。
    //   探针D：枢纽 entityNeeds 数组的引用与内容差分。
    // 每种日志行类型独立限频。
    internal static class DiagProbe {
        /// <summary>
        /// Tracking capacity: the hub itself plus up to three neighbours, matching the best, second
        /// and third candidates kept in RebuildTracking.
        /// </summary>
        private const int MaxTracked = 4;
        /// <summary>
        /// At most eight inserters aimed at the hub are diffed or dumped; any further ones, in pool
        /// order, are ignored.
        /// </summary>
        private const int MaxInserters = 8;
        /// <summary>
        /// Per-type line caps; the counters are never reset in this class, so once a cap is reached
        /// that probe stays silent for the rest of the process.
        /// </summary>
        private const int MaxAnimLines = 400;
        private const int MaxInsLines = 240;
        /// <summary>
        /// MaxNeedsLines also caps the number of entries written per pool line in DumpPool.
        /// </summary>
        private const int MaxNeedsLines = 120;
        // 每种日志类型独立限频：动画/分拣器/needs 各自计数。
        private static int animLogged;
        /// <summary>
        /// Set before DumpStats runs, so the one-shot dump is not retried even if it throws.
        /// </summary>
        private static bool statsLogged;
        /// <summary>
        /// Shared by Tick and DumpStats, so at most five sampling or stats warnings are logged in
        /// total.
        /// </summary>
        private static int errorLogged;

        // ---- 探针A：动画签名差分状态 ----
        private static readonly int[] trackEnt = new int[MaxTracked];
        /// <summary>
        /// Parallel to trackEnt: the last signature and the frame of its last change for each slot.
        /// A frame of 0 marks a slot not yet sampled, which forces a baseline line.
        /// </summary>
        private static readonly long[] trackSig = new long[MaxTracked];
        private static readonly int[] trackFrame = new int[MaxTracked];
        /// <summary>
        /// Holds a stored copy of the entity text, taken before sb is cleared again to build the
        /// log prefix.
        /// </summary>
        private static readonly string[] trackText = new string[MaxTracked];
        /// <summary>
        /// -1 never matches a real hub entity id, so the first ProbeAnim call always rebuilds the
        /// tracking set.
        /// </summary>
        private static int trackedHub = -1;
        /// <summary>
        /// Compared by reference, so switching to another planet's factory also triggers a rebuild.
        /// </summary>
        private static PlanetFactory trackedFactory;
        private static int trackN;
        // ---- 探针B：分拣器条目差分状态 ----
        private static readonly int[] insId = new int[MaxInserters];
        private static readonly long[] insSig = new long[MaxInserters];
        private static readonly int[] insFrame = new int[MaxInserters];
        private static readonly string[] insText = new string[MaxInserters];
        /// <summary>
        /// Number of inserter slots in use; slots beyond it are cleared when the count changes.
        /// </summary>
        private static int insN;
        // ---- 探针D：枢纽 needs 数组差分状态 ----
        private static int prevNeedsRef;
        private static long prevNeedsHash;
        private static int needsFrame;
        /// <summary>
        /// False until the first needs sample, which is always logged with a +0f delta as a
        /// baseline.
        /// </summary>
        private static bool needsInited;
        // 每帧只采样一次。
        private static int tickFrame = -1;
        /// <summary>
        /// Single reused builder for every formatter; EntText and InsText return its contents, and
        /// callers must store the result before the next helper clears it.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(512);

        public static void Tick() {
            try {
                // Any one of the three flags enables sampling; ProbeStats on its own runs only the
                // one-time dump.
                if (!HotTune.ProbeAnim && !HotTune.ProbeIns && !HotTune.ProbeStats) {
                    // 诊断默认关闭，避免常规游戏也每帧定位枢纽。
                    return;
                }
                if (GameMain.localPlanet == null) {
                    return;
                }
                PlanetFactory pf = GameMain.localPlanet.factory;
                if (pf == null || pf.factorySystem == null || pf.entityPool == null) {
                    return;
                }
                int frame = Time.frameCount;
                if (frame == tickFrame) {
                    return; // 已为这一帧采过样
                }
                tickFrame = frame;
                // Only the first hub on this factory is probed; if there are several, the registry
                // order decides which one.
                HubComponent hub = FindHub(pf);
                if (hub == null || hub.entityId <= 0) {
                    return;
                }
                if (HotTune.ProbeStats && !statsLogged) {
                    statsLogged = true;
                    DumpStats(pf, hub); // 一次性转储组件池与本地星球生产统计
                }
                if (HotTune.ProbeAnim) {
                    ProbeAnim(pf, hub, frame); // 探针A：枢纽与邻近实体的动画/工作态差分
                }
                if (HotTune.ProbeIns) {
                    ProbeInserter(pf, hub, frame); // 探针B+D：每个指向枢纽的分拣器差分（含池id），以及枢纽 needs 差分
                }
            } catch (Exception ex) {
                // tickFrame was already set for this frame, so after a failure the next frame
                // samples again; warnings stop after five.
                if (errorLogged < 5) { errorLogged++; Plugin.Log.LogWarning($"[probe] 采样失败：{ex.Message}"); }
            }
        }

        /// <summary>
        /// Linear scan of the process-wide registry; returns null when the registry is missing or
        /// no hub with a positive entity id belongs to pf.
        /// </summary>
        private static HubComponent FindHub(PlanetFactory pf) {
            System.Collections.Generic.List<HubComponent> all = HubRegistry.All;
            if (all == null) { return null; }
            for (int i = 0; i < all.Count; i++) {
                HubComponent h = all[i];
                // HubRegistry.All 是位于任意星球的全部枢纽的进程级总表——
                // 必须先过滤到 pf 上的枢纽
                if (h != null && ReferenceEquals(h.Factory, pf) && h.entityId > 0) { return h; }
            }
            return null;
        }

        private static void ProbeAnim(PlanetFactory pf, HubComponent hub, int frame) {
            // Rebuilds when the hub or factory changes. trackN is at least 1 after any rebuild
            // because the hub always takes slot 0.
            if (trackedHub != hub.entityId || trackedFactory != pf || trackN <= 0) {
                RebuildTracking(pf, hub);
            }
            if (trackN <= 0) { return; }
            for (int i = 0; i < trackN; i++) {
                int eid = trackEnt[i];
                // Slots whose entity id lies outside the factory's current range are skipped
                // rather than cleared.
                if (eid <= 0 || eid >= pf.entityCursor) { continue; }
                long sig = EntSig(pf, eid);
                // A slot with frame 0 is always logged once, even if its signature happens to
                // equal the stored 0, which gives a baseline line.
                if (sig == trackSig[i] && trackFrame[i] != 0) { continue; }
                // Example: the last change was at frame 1200 and it is now frame 1290, so the line
                // reads "+90f". A slot's first line shows +0f.
                int dFrame = trackFrame[i] > 0 ? frame - trackFrame[i] : 0;
                trackSig[i] = sig;
                trackFrame[i] = frame;
                trackText[i] = EntText(pf, eid);
                // The cap only suppresses output; the signature and frame are still updated, so
                // later gaps are still measured from the true last change.
                if (animLogged < MaxAnimLines) {
                    animLogged++;
                    sb.Length = 0;
                    sb.Append("[probe-anim] +").Append(dFrame).Append("f ").Append(trackText[i]);
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
        }

        // 追踪集：枢纽自身 + 30m 内最近的三个邻近实体。
        private static void RebuildTracking(PlanetFactory pf, HubComponent hub) {
            trackedHub = hub.entityId;
            trackedFactory = pf;
            // All slots are wiped, so neighbours from a previous hub never linger beyond trackN.
            trackN = 0;
            for (int s = 0; s < MaxTracked; s++) {
                trackEnt[s] = 0; trackSig[s] = 0L; trackFrame[s] = 0; trackText[s] = null;
            }
            trackEnt[trackN++] = hub.entityId;
            // Distances are measured from the hub's stored position in entityPool.
            Vector3 p = pf.entityPool[hub.entityId].pos;
            // 候选 (entity, 距离平方)
            float bestD = float.MaxValue, secD = float.MaxValue, thirdD = float.MaxValue;
            int bestE = 0, secE = 0, thirdE = 0;
            // Bounded by both the cursor and the array length, so a cursor larger than the pool
            // cannot index past its end.
            int n = Mathf.Min(pf.entityCursor, pf.entityPool.Length);
            for (int e = 1; e < n && trackN < MaxTracked; e++) {
                if (e == hub.entityId) { continue; }
                EntityData d = pf.entityPool[e];
                // Skips slots without a positive id or prototype id.
                if (d.id <= 0 || d.protoId <= 0) { continue; }
                float dx = d.pos.x - p.x, dy = d.pos.y - p.y, dz = d.pos.z - p.z;
                // Uses squared distance to avoid a square root; 900 is 30 × 30, so the cutoff is a
                // 30-unit radius.
                float dist = dx * dx + dy * dy + dz * dz;
                if (dist > 900f) { continue; } // >30m 不采
                // Keeps the three smallest distances as a sorted shift register. Example:
                // distances 16, 4 and 25 arriving in that order end as best 4, second 16, third
                // 25. Because the comparison is strict, ties keep the earlier entity ahead.
                if (dist < bestD) { thirdD = secD; thirdE = secE; secD = bestD; secE = bestE; bestD = dist; bestE = e; }
                else if (dist < secD) { thirdD = secD; thirdE = secE; secD = dist; secE = e; }
                else if (dist < thirdD) { thirdD = dist; thirdE = e; }
            }
            // Entity indices start at 1, so a zero candidate means fewer neighbours were in range
            // and that slot is left out.
            if (bestE > 0) { trackEnt[trackN++] = bestE; }
            if (secE > 0) { trackEnt[trackN++] = secE; }
            if (thirdE > 0) { trackEnt[trackN++] = thirdE; }
        }

        /// <summary>
        /// Reinterprets the float's raw bits as an int, so any change at all alters the hash; +0
        /// and -0 also hash differently.
        /// </summary>
        private static int F2I(float f) { return System.BitConverter.ToInt32(System.BitConverter.GetBytes(f), 0); }
        /// <summary>
        /// Polynomial hash step that wraps on overflow in C#'s default unchecked context; for
        /// example, H(17, 2) = 17 * 31 + 2 = 529.
        /// </summary>
        private static long H(long h, long v) { return h * 31L + v; }

        // 跟踪实体的签名：图标 + 动画 + worker 配方/工作态 + 分拣器状态/筛选 + 电力消费者。
        private static long EntSig(PlanetFactory pf, int eid) {
            ref readonly SignData sgn = ref pf.entitySignPool[eid];
            ref readonly AnimData an = ref pf.entityAnimPool[eid];
            // Seeded with 17. Each value is folded in through H, so the order of the fields
            // affects the result.
            long h = 17L;
            h = H(h, sgn.signType);
            h = H(h, sgn.iconType);
            h = H(h, sgn.iconId0);
            h = H(h, F2I(sgn.count0));
            h = H(h, an.state);
            // power is scaled by 100 and then passed through F2I. Because F2I uses the raw bits,
            // the scaling does not coarsen the comparison.
            h = H(h, F2I(an.power * 100f));
            EntityData ed = pf.entityPool[eid];
            // Assembler, inserter and power-consumer data are mixed in only when the entity has
            // one and its id lies inside that pool. Otherwise only the sign and animation data are
            // hashed.
            if (ed.assemblerId > 0 && ed.assemblerId < pf.factorySystem.assemblerPool.Length) {
                AssemblerComponent asm = pf.factorySystem.assemblerPool[ed.assemblerId];
                h = H(h, asm.recipeId);
                h = H(h, asm.replicating ? 1 : 0);
            }
            if (ed.inserterId > 0 && pf.factorySystem.inserterPool != null && ed.inserterId < pf.factorySystem.inserterPool.Length) {
                InserterComponent ins = pf.factorySystem.inserterPool[ed.inserterId];
                h = H(h, (int)ins.stage);
                h = H(h, ins.itemId);
                h = H(h, ins.pickTarget);
                h = H(h, ins.insertTarget);
                h = H(h, ins.careNeeds ? 1 : 0);
                h = H(h, ins.filter);
            }
            // Including requiredEnergy means any change in the energy a consumer demands counts as
            // a signature change.
            if (ed.powerConId > 0 && pf.powerSystem != null && pf.powerSystem.consumerPool != null && ed.powerConId < pf.powerSystem.consumerPool.Length) {
                PowerConsumerComponent pc = pf.powerSystem.consumerPool[ed.powerConId];
                h = H(h, pc.requiredEnergy);
                h = H(h, pc.networkId);
            }
            return h;
        }

        /// <summary>
        /// Formats the fields EntSig hashes, plus animation time and lengths and power network
        /// figures. It writes into the shared sb and returns its string.
        /// </summary>
        private static string EntText(PlanetFactory pf, int eid) {
            EntityData ed = pf.entityPool[eid];
            ref readonly SignData sgn = ref pf.entitySignPool[eid];
            ref readonly AnimData an = ref pf.entityAnimPool[eid];
            sb.Length = 0;
            sb.Append("e=").Append(eid).Append(" proto=").Append(ed.protoId);
            sb.Append(" sign=").Append(sgn.signType).Append('/').Append(sgn.iconType).Append('/').Append(sgn.iconId0);
            sb.Append('/').Append("c").Append(sgn.count0.ToString("0"));
            sb.Append(" anim[st=").Append(an.state).Append(" p=").Append(an.power.ToString("0.00"));
            sb.Append(" t=").Append(an.time.ToString("0.00")).Append(" pre=").Append(an.prepare_length.ToString("0.0"));
            sb.Append(" wl=").Append(an.working_length.ToString("0.0")).Append(']');
            if (ed.assemblerId > 0 && ed.assemblerId < pf.factorySystem.assemblerPool.Length) {
                AssemblerComponent asm = pf.factorySystem.assemblerPool[ed.assemblerId];
                sb.Append(" asm[pool=").Append(ed.assemblerId).Append(" r=").Append(asm.recipeId).Append(asm.replicating ? " WORK" : " idle");
                sb.Append(" t=").Append(asm.time).Append(']');
            }
            if (ed.inserterId > 0 && pf.factorySystem.inserterPool != null && ed.inserterId < pf.factorySystem.inserterPool.Length) {
                ref InserterComponent ins = ref pf.factorySystem.inserterPool[ed.inserterId];
                sb.Append(" ins[pool=").Append(ed.inserterId).Append(" st=").Append((int)ins.stage).Append(" item=").Append(ins.itemId);
                sb.Append(" pick=").Append(ins.pickTarget).Append(" put=").Append(ins.insertTarget).Append(" care=").Append(ins.careNeeds ? 1 : 0).Append(" filter=").Append(ins.filter).Append(']');
            }
            if (ed.powerConId > 0 && pf.powerSystem != null && pf.powerSystem.consumerPool != null && ed.powerConId < pf.powerSystem.consumerPool.Length) {
                PowerConsumerComponent pc = pf.powerSystem.consumerPool[ed.powerConId];
                sb.Append(" pc[req=").Append(pc.requiredEnergy).Append(" work=").Append(pc.workEnergyPerTick).Append(" idle=").Append(pc.idleEnergyPerTick).Append(" net=").Append(pc.networkId);
                int nid = pc.networkId;
                // Network figures are added only when the network id indexes a non-null netPool
                // entry; serves comes from a separate array with its own bounds check.
                if (pf.powerSystem.netPool != null && nid >= 0 && nid < pf.powerSystem.netPool.Length && pf.powerSystem.netPool[nid] != null) {
                    PowerNetwork nw = pf.powerSystem.netPool[nid];
                    sb.Append(" ratio=").Append(nw.consumerRatio.ToString("0.000"));
                    sb.Append(" reqE=").Append(nw.energyRequired).Append(" servedE=").Append(nw.energyServed);
                }
                if (pf.powerSystem.networkServes != null && nid >= 0 && nid < pf.powerSystem.networkServes.Length) {
                    sb.Append(" serves=").Append(pf.powerSystem.networkServes[nid].ToString("0.00"));
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        private static int insLogged;
        private static int needsLogged;
        // 收集指向枢纽的分拣器（最多 MaxInserters 个），按槽位保留签名，只在签名变化时为该槽位写一行。
        private static void ProbeInserter(PlanetFactory pf, HubComponent hub, int frame) {
            FactorySystem fs = pf.factorySystem;
            if (fs.inserterPool == null) { return; }
            int hubEid = hub.entityId;
            int found = 0;
            // The scan stops after MaxInserters matches, so with more than eight inserters on the
            // hub only the lowest pool ids are tracked.
            int n = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
            for (int i = 1; i < n && found < MaxInserters; i++) {
                InserterComponent ins = fs.inserterPool[i];
                // An entry whose id differs from its index is treated as unused and skipped.
                if (ins.id != i) { continue; }
                if (ins.insertTarget != hubEid) { continue; }
                insId[found] = i;
                found++;
            }
            // Slots are reset only when the count changes. If the set changes but the count stays
            // the same, the entityId folded into InsSig normally still makes that slot's signature
            // differ.
            if (found != insN) {
                insN = found;
                for (int s = 0; s < MaxInserters; s++) {
                    if (s >= insN) { insSig[s] = 0L; insFrame[s] = 0; insText[s] = null; }
                }
            }
            for (int i = 0; i < insN; i++) {
                int eid = insId[i];
                // insId holds inserter pool ids, not entity ids, despite the name eid.
                if (eid <= 0 || eid >= fs.inserterCursor) { continue; }
                ref InserterComponent ins = ref fs.inserterPool[eid];
                // ins is a ref into the pool; InsSig and InsText receive it by value.
                long sig = InsSig(pf, ins);
                if (sig == insSig[i] && insFrame[i] != 0) { continue; }
                int dFrame = insFrame[i] > 0 ? frame - insFrame[i] : 0;
                insSig[i] = sig;
                insFrame[i] = frame;
                // The text is stored before sb is cleared for the prefix, as in ProbeAnim.
                insText[i] = InsText(pf, eid, ins);
                if (insLogged < MaxInsLines) {
                    insLogged++;
                    sb.Length = 0;
                    sb.Append("[probe-ins] +").Append(dFrame).Append("f ").Append(insText[i]);
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }

            // 探针D：枢纽 entityNeeds 数组的引用与前 6 个值差分，并对照接口组装机的 needs 是否为同一数组。
            if (pf.entityNeeds == null) { return; }
            if (hubEid <= 0 || hubEid >= pf.entityNeeds.Length) { return; }
            // entityNeeds is indexed by entity id. The interface assembler's needs array is looked
            // up by the hub's interface pool id so the two can be compared.
            int[] eNeeds = pf.entityNeeds[hubEid];
            int poolId = hub.InterfacePoolId;
            int[] iNeeds = poolId > 0 && poolId < fs.assemblerPool.Length
                ? fs.assemblerPool[poolId].needs : null;
            // RuntimeHelpers.GetHashCode gives an identity hash that ignores contents, so a
            // replaced array normally shows a new ref even when its values are equal; null maps to
            // 0.
            int refId = eNeeds != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(eNeeds) : 0;
            // Seeded with 0 rather than 17 and limited to the first six entries; for example,
            // values [3,0] hash to (0*31+3)*31+0 = 93.
            long valHash = 0L;
            if (eNeeds != null) {
                for (int i = 0; i < eNeeds.Length && i < 6; i++) { valHash = H(valHash, eNeeds[i]); }
            }
            // An unchanged reference with unchanged values writes nothing and leaves needsFrame at
            // the last change.
            if (needsInited && refId == prevNeedsRef && valHash == prevNeedsHash) { return; }
            int needsDelta = needsInited ? frame - needsFrame : 0;
            needsInited = true;
            prevNeedsRef = refId;
            prevNeedsHash = valHash;
            needsFrame = frame;
            // Past the cap, the state above has already been updated, so only the output stops.
            if (needsLogged >= MaxNeedsLines) { return; }
            needsLogged++;
            sb.Length = 0;
            sb.Append("[probe-needs] +").Append(needsDelta).Append("f ").Append("ref=").Append(refId.ToString("x8"));
            // True when the hub entity's needs array is the very object the interface assembler
            // uses; it is also true when both are null.
            sb.Append(" sameAsIface=").Append(ReferenceEquals(eNeeds, iNeeds));
            sb.Append(" len=").Append(eNeeds != null ? eNeeds.Length : -1).Append(" val=[");
            if (eNeeds != null) {
                for (int i = 0; i < eNeeds.Length && i < 6; i++) { if (i > 0) { sb.Append(','); } sb.Append(eNeeds[i]); }
            }
            sb.Append("] ifacePool=").Append(poolId);
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Signature of an inserter's configuration: entity, care flag, filter, pick and insert
        /// targets, and sign. It leaves out stage and itemId, so ordinary pick-and-drop cycling
        /// produces no lines.
        /// </summary>
        private static long InsSig(PlanetFactory pf, InserterComponent ins) {
            long h = 17L;
            h = H(h, ins.entityId);
            h = H(h, ins.careNeeds ? 1 : 0);
            h = H(h, ins.filter);
            h = H(h, ins.pickTarget);
            h = H(h, ins.insertTarget);
            // Sign data is mixed in only when the inserter's entity id indexes entitySignPool.
            if (ins.entityId > 0 && ins.entityId < pf.entitySignPool.Length) {
                ref readonly SignData sgn = ref pf.entitySignPool[ins.entityId];
                h = H(h, sgn.signType);
                h = H(h, sgn.iconType);
                h = H(h, sgn.iconId0);
            }
            return h;
        }

        /// <summary>
        /// poolId is the inserter pool index, printed alongside the entity id; insertTargetTypedId
        /// is shown as 8 hex digits.
        /// </summary>
        private static string InsText(PlanetFactory pf, int poolId, InserterComponent ins) {
            sb.Length = 0;
            sb.Append("pool=").Append(poolId).Append(" ent=").Append(ins.entityId);
            sb.Append(" care=").Append(ins.careNeeds ? 1 : 0);
            sb.Append(" filter=").Append(ins.filter);
            sb.Append(" item=").Append(ins.itemId).Append(" stage=").Append((int)ins.stage);
            sb.Append(" pick=").Append(ins.pickTarget).Append(" put=").Append(ins.insertTarget);
            sb.Append(" typed=").Append(ins.insertTargetTypedId.ToString("x8"));
            if (ins.entityId > 0 && ins.entityId < pf.entitySignPool.Length) {
                ref readonly SignData sgn = ref pf.entitySignPool[ins.entityId];
                sb.Append(" sign=").Append(sgn.signType).Append('/').Append(sgn.iconType).Append('/').Append(sgn.iconId0);
            }
            return sb.ToString();
        }

        // ---- 探针C：池内容转储（一次性）+ 本地星球统计对象转储（一次性）
        private static void DumpPools(PlanetFactory pf, HubComponent hub) {
            // Called only from DumpStats. It logs the hub's slot map, then each component pool,
            // then the hub entity and its owners, then the same for each inserter feeding the hub.
            FactorySystem fs = pf.factorySystem;
            int e = hub.entityId;
            // 先记录枢纽接口与 8 个槽位对应的组装机池条目，再逐池转储。
            sb.Length = 0;
            sb.Append("[probe-slots] hub=").Append(e).Append(" iface=").Append(hub.InterfacePoolId).Append(" slots:");
            // Slots whose pool id is zero or out of range are left off the line. pe is -1 when the
            // assembler's entity id is outside entityPool.
            for (int s = 0; s < HubConst.SlotCount; s++) {
                int sp = hub.GetSlotPoolId(s);
                if (sp > 0 && sp < fs.assemblerPool.Length) {
                    ref AssemblerComponent asm = ref fs.assemblerPool[sp];
                    int pe = asm.entityId > 0 && asm.entityId < pf.entityPool.Length ? pf.entityPool[asm.entityId].protoId : -1;
                    sb.Append(" [").Append(s).Append("]池").Append(sp).Append(":e").Append(asm.entityId)
                        .Append(":p").Append(pe).Append(":r").Append(asm.recipeId);
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
            // Pool and cursor are passed by field name and read through reflection, so a missing
            // field logs a warning and skips only that pool.
            DumpPool("assembler", fs, "assemblerPool", "assemblerCursor", pf, e);
            DumpPool("lab", fs, "labPool", "labCursor", pf, e);
            DumpPool("miner", fs, "minerPool", "minerCursor", pf, e);
            DumpPool("ejector", fs, "ejectorPool", "ejectorCursor", pf, e);
            DumpPool("silo", fs, "siloPool", "siloCursor", pf, e);
            DumpPool("fractionator", fs, "fractionatorPool", "fractionatorCursor", pf, e);
            if (pf.powerSystem != null) {
                DumpPool("gen", pf.powerSystem, "genPool", "genCursor", pf, e);
            }
            DumpEntity(pf, e);
            DumpOwners(pf, e);
            if (fs.inserterPool != null) {
                int n = Mathf.Min(fs.inserterCursor, fs.inserterPool.Length);
                int found = 0;
                // Uses the same selection rule as ProbeInserter: live entries targeting the hub,
                // at most eight.
                for (int i = 1; i < n && found < MaxInserters; i++) {
                    InserterComponent ins = fs.inserterPool[i];
                    if (ins.id != i || ins.insertTarget != e) { continue; }
                    found++;
                    DumpEntity(pf, ins.entityId);
                    DumpOwners(pf, ins.entityId);
                }
            }
        }

        /// <summary>
        /// Reflective dump of one pool. It reads the array and cursor fields from holder, walks
        /// indices from 1, and prints id, entity, prototype and recipe for live entries.
        /// </summary>
        private static void DumpPool(string tag, object holder, string poolField, string cursorField, PlanetFactory pf, int hubEntity) {
            if (holder == null) { return; }
            try {
                Type ht = holder.GetType();
                FieldInfo poolF = ht.GetField(poolField, BindingFlags.Instance | BindingFlags.Public);
                if (poolF == null) {
                    Plugin.Log.LogWarning("[probe-pool] 找不到字段 " + poolField);
                    return;
                }
                Array pool = poolF.GetValue(holder) as Array;
                if (pool == null) { return; }
                // Falls back to the array length when the cursor field is missing, is not an int,
                // or is not positive.
                int cursor = pool.Length;
                FieldInfo cf = ht.GetField(cursorField, BindingFlags.Instance | BindingFlags.Public);
                if (cf != null && cf.FieldType == typeof(int)) {
                    int c = (int)cf.GetValue(holder);
                    if (c > 0) { cursor = c; }
                }
                int n = Mathf.Min(cursor, pool.Length);
                sb.Length = 0;
                sb.Append("[probe-pool] ").Append(tag).Append(" cursor=").Append(cursor).Append(':');
                int found = 0;
                for (int i = 1; i < n && found < MaxNeedsLines; i++) {
                    // For struct pools, GetValue returns a boxed copy, so item is never null
                    // there; the null check applies to arrays of references.
                    object item = pool.GetValue(i);
                    if (item == null) { continue; }
                    Type it = item.GetType();
                    FieldInfo idF = it.GetField("id");
                    // Entries without an id field read as -1 and are skipped, as are entries whose
                    // id does not match their index.
                    if (((idF != null) ? (int)idF.GetValue(item) : -1) != i) { continue; }
                    FieldInfo eidF = it.GetField("entityId");
                    int eid = (eidF != null) ? (int)eidF.GetValue(item) : -1;
                    int pe = -1;
                    // pe stays -1 when the entity id is out of range or points at a slot with no
                    // positive id.
                    if (eid > 0 && eid < pf.entityPool.Length && pf.entityPool[eid].id > 0) {
                        pe = pf.entityPool[eid].protoId;
                    }
                    FieldInfo recF = it.GetField("recipeId");
                    sb.Append(" i").Append(i).Append(":e").Append(eid).Append(":p").Append(pe);
                    if (recF != null) { sb.Append(":r").Append((int)recF.GetValue(item)); }
                    // <<HUB marks entries whose entity is the hub.
                    if (eid == hubEntity) { sb.Append("<<HUB"); }
                    found++;
                }
                if (found == 0) { sb.Append(" (空)"); }
                Plugin.Log.LogInfo(sb.ToString());
            } catch (Exception ex) {
                // Each pool has its own catch, so one failing pool does not stop the remaining
                // dumps.
                Plugin.Log.LogWarning("[probe-pool] " + tag + " dump 失败：" + ex.Message);
            }
        }

        private static void DumpEntity(PlanetFactory pf, int eid) {
            // 转储实体的全部非零 int 字段。
            try {
                // Out-of-range or empty entity ids produce no line.
                if (eid <= 0 || eid >= pf.entityPool.Length) { return; }
                ref EntityData ed = ref pf.entityPool[eid];
                if (ed.id <= 0) { return; }
                sb.Length = 0;
                sb.Append("[probe-entity] e=").Append(eid).Append(" proto=").Append(ed.protoId);
                sb.Append(" model=").Append(ed.modelIndex).Append(" fields:");
                FieldInfo[] fs = typeof(EntityData).GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo f in fs) {
                    if (f.FieldType != typeof(int)) { continue; }
                    // GetValue boxes ed, so each field is read from a boxed snapshot of the
                    // struct.
                    int v = (int)f.GetValue(ed);
                    if (v != 0) { sb.Append(' ').Append(f.Name).Append('=').Append(v); }
                }
                Plugin.Log.LogInfo(sb.ToString());
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[probe-entity] dump 失败：" + ex.Message);
            }
        }

        private static void DumpOwners(PlanetFactory pf, int eid) {
            // 扫描各组件池中 entityId == eid 的条目。
            // 标签：asm = assembler，lab，miner，ejector，silo，gen = generator(power)。
            try {
                FactorySystem fs = pf.factorySystem;
                sb.Length = 0;
                sb.Append("[probe-owners] e=").Append(eid);
                if (eid > 0 && eid < pf.entityPool.Length) { sb.Append(" proto=").Append(pf.entityPool[eid].protoId); }
                sb.Append(" owners:");
                string[] tags = { "asm", "lab", "miner", "ejector", "silo", "gen" };
                for (int t = 0; t < tags.Length; t++) {
                    string tag = tags[t];
                    // Maps each tag to its pool field name; anything that is not one of the first
                    // five falls through to genPool.
                    string pfld = tag == "asm" ? "assemblerPool" : tag == "lab" ? "labPool" : tag == "miner" ? "minerPool" : tag == "ejector" ? "ejectorPool" : tag == "silo" ? "siloPool" : "genPool";
                    // gen reads from powerSystem. When powerSystem is null it falls back to
                    // FactorySystem, and if that type has no genPool field the tag is skipped.
                    object holder = tag == "gen" && pf.powerSystem != null ? (object)pf.powerSystem : fs;
                    FieldInfo pff = holder.GetType().GetField(pfld, BindingFlags.Instance | BindingFlags.Public);
                    if (pff == null) { continue; }
                    Array pool = pff.GetValue(holder) as Array;
                    if (pool == null) { continue; }
                    // Walks the full array length, not a cursor, so every allocated slot is
                    // checked.
                    for (int i = 1; i < pool.Length; i++) {
                        object item = pool.GetValue(i);
                        if (item == null) { continue; }
                        Type it = item.GetType();
                        FieldInfo idF = it.GetField("id");
                        FieldInfo eidF = it.GetField("entityId");
                        // Entries must have both id and entityId fields, be live (id equals index)
                        // and belong to eid. The recipe prints as -1 when the type has no recipeId
                        // field.
                        if (idF == null || eidF == null) { continue; }
                        if (((int)idF.GetValue(item)) != i) { continue; }
                        if (((int)eidF.GetValue(item)) != eid) { continue; }
                        FieldInfo recF = it.GetField("recipeId");
                        sb.Append(' ').Append(tag).Append(i).Append(":r").Append(recF != null ? (int)recF.GetValue(item) : -1);
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[probe-owners] dump 失败：" + ex.Message);
            }
        }

        private static void DumpStats(PlanetFactory pf, HubComponent hub) {
            // 池转储 + 枢纽槽位/同实体组装机 + 电力消费者 + 本地星球生产统计。
            try {
                // Runs once from Tick. All sections share one try, so an exception stops the
                // remaining sections and counts toward the five shared warnings.
                FactorySystem fs = pf.factorySystem;
                int e = hub.entityId;
                DumpPools(pf, hub);
                sb.Length = 0;
                sb.Append("[probe-stats] hub=").Append(e).Append(" iface=").Append(hub.InterfacePoolId).Append(" cursor=").Append(fs.assemblerCursor).Append(" slots=[");
                // Slot pool ids are listed raw, zeros included, in slot order.
                for (int s = 0; s < HubConst.SlotCount; s++) {
                    if (s > 0) { sb.Append(','); }
                    sb.Append(hub.GetSlotPoolId(s));
                }
                sb.Append("] sameEntity=[");
                int n = Mathf.Min(fs.assemblerCursor, fs.assemblerPool.Length);
                for (int i = 1; i < n; i++) {
                    ref AssemblerComponent asm = ref fs.assemblerPool[i];
                    if (asm.id != i || asm.entityId != e) { continue; }
                    sb.Append(i).Append(":r").Append(asm.recipeId).Append(asm.replicating ? ":W" : ":I");
                    sb.Append(":cc").Append(asm.cycleCount).Append(":pc").Append(asm.pcId).Append(":n").Append(asm.needs != null ? asm.needs.Length : -1).Append(":s").Append(asm.served != null ? asm.served.Length : -1).Append(' ');
                }
                sb.Append(']');
                Plugin.Log.LogInfo(sb.ToString());
                // 枢纽的电力消费者及其所在电网
                int pcId = pf.entityPool[e].powerConId;
                // Requires the hub entity to have a power consumer id inside consumerPool.
                if (pcId > 0 && pf.powerSystem != null && pcId < pf.powerSystem.consumerPool.Length) {
                    PowerConsumerComponent g = pf.powerSystem.consumerPool[pcId];
                    sb.Length = 0;
                    sb.Append("[probe-stats] power pc=").Append(pcId).Append(" entity=").Append(g.entityId);
                    sb.Append(" net=").Append(g.networkId).Append(" req=").Append(g.requiredEnergy).Append(" work=").Append(g.workEnergyPerTick).Append(" idle=").Append(g.idleEnergyPerTick);
                    int nid = g.networkId;
                    // Network details are printed only when the id indexes a non-null netPool
                    // entry.
                    if (pf.powerSystem.netPool != null && nid >= 0 && nid < pf.powerSystem.netPool.Length && pf.powerSystem.netPool[nid] != null) {
                        PowerNetwork net = pf.powerSystem.netPool[nid];
                        sb.Append(" ratio=").Append(net.consumerRatio.ToString("0.000000"));
                        sb.Append(" genRatio=").Append(net.generaterRatio.ToString("0.000000"));
                        sb.Append(" reqE=").Append(net.energyRequired).Append(" servedE=").Append(net.energyServed).Append(" capE=").Append(net.energyCapacity);
                        sb.Append(" consumers=").Append(net.consumers != null ? net.consumers.Count : -1);
                    }
                    Plugin.Log.LogInfo(sb.ToString());
                }
                // 本地星球的生产统计对象：公开字段、若干物品的注册表、非零产物池条目。
                if (GameMain.statistics != null && GameMain.statistics.production != null && GameMain.statistics.production.factoryStatPool != null && pf.index >= 0 && pf.index < GameMain.statistics.production.factoryStatPool.Length) {
                    FactoryProductionStat fops = GameMain.statistics.production.factoryStatPool[pf.index];
                    if (fops != null) {
                        sb.Length = 0;
                        sb.Append("[probe-stats] stat fields: ");
                        FieldInfo[] sfs = typeof(FactoryProductionStat).GetFields(BindingFlags.Instance | BindingFlags.Public);
                        for (int k = 0; k < sfs.Length; k++) {
                            object v = null;
                            // A field that throws on read is printed as null; array fields print
                            // only as "arr" plus their length.
                            try { v = sfs[k].GetValue(fops); } catch { }
                            Array arr = v as Array;
                            sb.Append(sfs[k].Name).Append('=');
                            sb.Append(arr != null ? ("arr" + arr.Length) : (v == null ? "null" : v.ToString())).Append(' ');
                        }
                        Plugin.Log.LogInfo(sb.ToString());
                        sb.Length = 0;
                        sb.Append("[probe-stats] stat reg: productCursor=").Append(fops.productCursor);
                        // Fixed list of item ids. Each prints its product and consume register
                        // values, or -1 when a register is missing or too short for that id.
                        int[] ips = { 1101, 1102, 1104, 1201, 1202, 1203, 1204, 1301 };
                        for (int k = 0; k < ips.Length; k++) {
                            int ip = ips[k];
                            int p = fops.productRegister != null && ip < fops.productRegister.Length ? fops.productRegister[ip] : -1;
                            int c = fops.consumeRegister != null && ip < fops.consumeRegister.Length ? fops.consumeRegister[ip] : -1;
                            sb.Append(' ').Append(ip).Append(":p").Append(p).Append("/c").Append(c);
                        }
                        Plugin.Log.LogInfo(sb.ToString());
                        // 产物池中有产出/消耗/参考速度的条目（最多 24 个）
                        sb.Length = 0;
                        sb.Append("[probe-stats] productPool:");
                        int shown = 0;
                        if (fops.productPool != null) {
                            // Walks from index 1 up to productCursor and shows at most 24 entries
                            // that have counts or positive reference speeds; nonzero reports how
                            // many were shown.
                            for (int k = 1; k < fops.productCursor && k < fops.productPool.Length && shown < 24; k++) {
                                ProductStat ps = fops.productPool[k];
                                if (ps == null || ps.itemId <= 0) { continue; }
                                if (ps.productionCount == 0 && ps.consumptionCount == 0 && ps.refProductSpeed <= 0f && ps.refConsumeSpeed <= 0f) { continue; }
                                sb.Append(" [i").Append(ps.itemId).Append(" prod").Append(ps.productionCount).Append("/cons").Append(ps.consumptionCount).Append("/refP").Append(ps.refProductSpeed.ToString("0.0")).Append("/refC").Append(ps.refConsumeSpeed.ToString("0.0")).Append("/sto").Append(ps.storageCount).Append(']');
                                shown++;
                            }
                        }
                        sb.Append(" nonzero=").Append(shown);
                        Plugin.Log.LogInfo(sb.ToString());
                    }
                }
            } catch (Exception ex) {
                if (errorLogged < 5) { errorLogged++; Plugin.Log.LogWarning("[probe-stats] dump 失败：" + ex.Message); }
            }
        }
    }
}
