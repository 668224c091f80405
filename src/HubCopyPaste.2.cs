/*
 * Wires the hub's recipe copy and paste into the game's building-parameter clipboard through
 * Harmony patches that share a little static state. Copied recipes travel as text in
 * BuildingParameters.content. Built hubs are written at once, while payloads carried by landing
 * ghosts wait in a per-factory table keyed by entity id until Consume is called for that entity.
 * Two flags record whether the last copy or paste hit a hub, and the tip postfixes read them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace DSPMolecularHub
{
    // ----------------------------------------------------------------------
    // 枢纽独有的「配方载荷复制 / 粘贴」。
    //
    // 复制：BuildingParameters.CopyFromFactoryObject 的 postfix 在目标是枢纽时
    //       把 8 个槽位配方编码成 "MHUB1:" 载荷写进 content。
    // 粘贴：PasteToFactoryObject 的 prefix 对已建成枢纽直接写入配方；
    //       幽灵落地时 ApplyPrebuildParametersToEntity 的 prefix 暂存载荷，
    //       由 Consume 在实体建成后套用。
    // 建造态收尾（Close / CloseWithoutResetAxes）和 SetEmpty 时清掉模板里残留的枢纽载荷。
    //
    // 所有补丁自包 try/catch，失败一律降级为「原版行为」。
    // ----------------------------------------------------------------------
    internal static class HubCopyPaste
    {
        // 待套用表上限：超出就清表，防止条目无限堆积。
        private const int PendingCap = 64;

        /// <summary>
        /// Set before any work, so a later call never retries, even when the first attempt gave up
        /// on creating the Harmony instance.
        /// </summary>
        private static bool installed;
        // CopiedTipText / PastedTipText 据此决定是否接管提示文本。
        private static bool lastPasteHitHub;
        private static bool lastCopyHitHub;

        // factory -> (entityId -> 粘贴时取走的载荷)
        private static readonly Dictionary<PlanetFactory, Dictionary<int, string>> pending =
            new Dictionary<PlanetFactory, Dictionary<int, string>>();

        // 启动时读的一份快照：copypaste=0 就整个模块不生效。
        private static bool enabled = true;

        /// <summary>
        /// Must run before any hub copy or paste can work. When the snapshot says disabled, no
        /// patches are applied and every entry point below returns early.
        /// </summary>
        public static void Install()
        {
            if (installed) return;
            installed = true;
            // A failing poll only logs; the switch is still read from whatever HotTune currently
            // holds.
            try { HotTune.Poll(); }
            catch (Exception e) { Plugin.Log.LogWarning("[copypaste] 读取 hot-tune 失败：" + e.Message); }
            enabled = HotTune.CopyPaste;
            if (!enabled)
            {
                Plugin.Log.LogInfo("[copypaste] hot-tune copypaste=0：本次会话不安装复制/粘贴补丁。");
                return;
            }
            Harmony harmony;
            try { harmony = new Harmony("org.telremex.dsp.molecularhub.copypaste"); }
            catch (Exception e) { Plugin.Log.LogError("[copypaste] 创建 Harmony 实例失败：" + e.Message); return; }

            // 每条目标独立自包：任何一条装不上都只丢那一个功能。
            int ok = 0, bad = 0;
            // Each result feeds the ok/bad tally logged at the end; with all eight hooks in place
            // the log reads 8 / 0.
            if (InstallOne(harmony, "CopyFromFactoryObject", null, "Postfix_CopyFromFactoryObject")) ok++; else bad++;
            if (InstallOne(harmony, "PasteToFactoryObject", "Prefix_PasteToFactoryObject", null)) ok++; else bad++;
            if (InstallOne(harmony, "ApplyPrebuildParametersToEntity", "Prefix_ApplyPrebuildParametersToEntity", null)) ok++; else bad++;
            if (InstallOne(harmony, "CopiedTipText", null, "Postfix_CopiedTipText")) ok++; else bad++;
            if (InstallOne(harmony, "PastedTipText", null, "Postfix_PastedTipText")) ok++; else bad++;
            // 建造态收尾出口。
            if (InstallOneOn(harmony, typeof(PlayerAction_Build), "Close", null, "Postfix_BuildClosed")) ok++; else bad++;
            // Both build-mode exits share one postfix, so leaving build mode either way strips a
            // leftover hub payload from the template.
            if (InstallOneOn(harmony, typeof(PlayerAction_Build), "CloseWithoutResetAxes", null, "Postfix_BuildClosed")) ok++; else bad++;
            // 仅清空记录的路径：不清会把枢纽载荷带到下一次粘贴。
            if (InstallOne(harmony, "SetEmpty", null, "Postfix_SetEmpty")) ok++; else bad++;
            Plugin.Log.LogDebug("[copypaste] 补丁安装完成：成功 " + ok + " / 失败 " + bad);
        }

        /// <summary>
        /// Shorthand for patches whose target lives on BuildingParameters.
        /// </summary>
        private static bool InstallOne(Harmony harmony, string methodName,
            string prefixName, string postfixName)
        {
            return InstallOneOn(harmony, typeof(BuildingParameters), methodName, prefixName, postfixName);
        }

        // 安装自检：方法/补丁缺失会在日志里留痕。
        private static bool InstallOneOn(Harmony harmony, Type targetType, string methodName,
            string prefixName, string postfixName)
        {
            try
            {
                // AccessTools.Method finds the target by name across access levels; a missing
                // target returns false without touching Harmony.
                MethodInfo original = AccessTools.Method(targetType, methodName);
                if (original == null)
                {
                    Plugin.Log.LogError("[copypaste] 目标方法不存在，跳过：" + methodName
                        + "（该链路降级为原版）");
                    return false;
                }
                HarmonyMethod prefix = null;
                HarmonyMethod postfix = null;
                if (prefixName != null)
                {
                    // Patch methods are looked up on this class by their string name, so renaming
                    // a Prefix_ or Postfix_ method without updating the string makes only that
                    // hook fail.
                    MethodInfo pre = AccessTools.Method(typeof(HubCopyPaste), prefixName);
                    if (pre == null) { Plugin.Log.LogError("[copypaste] prefix 方法不存在：" + prefixName); return false; }
                    prefix = new HarmonyMethod(pre);
                }
                if (postfixName != null)
                {
                    MethodInfo post = AccessTools.Method(typeof(HubCopyPaste), postfixName);
                    if (post == null) { Plugin.Log.LogError("[copypaste] postfix 方法不存在：" + postfixName); return false; }
                    postfix = new HarmonyMethod(post);
                }
                // Only reached when every named method resolved; a null prefix or postfix leaves
                // that side unpatched.
                harmony.Patch(original, prefix: prefix, postfix: postfix);
                Plugin.Log.LogDebug("[copypaste] 已安装 " + methodName
                    + (prefixName != null ? " + prefix" : "") + (postfixName != null ? " + postfix" : ""));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[copypaste] 安装 " + methodName + " 失败（降级为原版行为）："
                    + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        // ---------- A. 编解码（8 个非负 recipeId，逗号分隔）----------

        // 格式：^MHUB1:(\d+,){7}\d+$，负数按 0 写出，超过上限则不编码。
        public static string Encode(int[] recipes)
        {
            // Needs at least SlotCount entries; extras past the eighth are ignored. Example: {5,
            // -3, 0, 0, 0, 0, 0, 12} encodes to MHUB1:5,0,0,0,0,0,0,12.
            if (recipes == null || recipes.Length < HubConst.SlotCount) return null;
            StringBuilder sb = new StringBuilder(HubConst.CopyPayloadMagic.Length + HubConst.SlotCount * 7);
            sb.Append(HubConst.CopyPayloadMagic);
            for (int i = 0; i < HubConst.SlotCount; i++)
            {
                if (i > 0) sb.Append(',');
                int v = recipes[i];
                if (v < 0) v = 0;
                // Checked after clamping negatives, so one oversized id voids the whole payload
                // instead of being truncated.
                if (v > HubConst.CopyPayloadMaxRecipeId) return null;
                sb.Append(v.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // 不识别的载荷安静返回 false。
        public static bool TryDecode(string content, out int[] recipes)
        {
            // recipes stays null on every false return, so callers never see a partly filled
            // array.
            recipes = null;
            if (string.IsNullOrEmpty(content)) return false;
            // A bare magic with nothing after it is rejected here, before parsing.
            if (content.Length <= HubConst.CopyPayloadMagic.Length) return false;
            if (string.CompareOrdinal(content, 0, HubConst.CopyPayloadMagic, 0, HubConst.CopyPayloadMagic.Length) != 0) return false;
            int[] tv = new int[HubConst.SlotCount];
            int n = 0;
            // Walks comma-separated fields from just after the magic and parses each by hand as
            // decimal digits, so signs, spaces and culture formats are refused. Leading zeros are
            // accepted: 007 reads as 7.
            int i = HubConst.CopyPayloadMagic.Length;
            while (true)
            {
                int comma = content.IndexOf(',', i);
                int end = (comma < 0) ? content.Length : comma;
                if (end <= i) return false;                          // 空字段
                long v = 0;
                for (int k = i; k < end; k++)
                {
                    char ch = content[k];
                    if (ch < '0' || ch > '9') return false;          // 只收非负整数
                    v = v * 10 + (ch - '0');
                    // Checking after every digit stops as soon as the value passes the ceiling, so
                    // the long accumulator cannot overflow on a very long digit run.
                    if (v > HubConst.CopyPayloadMaxRecipeId) return false;    // 上限挡脏数据
                }
                // Only trips once a ninth field has parsed, so MHUB1:1,2,3,4,5,6,7,8,9 fails here.
                if (n >= HubConst.SlotCount) return false;           // 超 8 段
                tv[n++] = (int)v;
                if (comma < 0) break;
                i = comma + 1;
                // A trailing comma such as ...,8, would leave an empty last field, and it is
                // caught here directly.
                if (i >= content.Length) return false;               // 尾逗号
            }
            // Too few fields, e.g. MHUB1:1,2,3, fail here.
            if (n != HubConst.SlotCount) return false;
            recipes = tv;
            return true;
        }

        public static bool IsPayload(string content)
        {
            // Used as a pure yes/no check before clearing or storing content; the decoded values
            // are thrown away.
            try { int[] tmp; return TryDecode(content, out tmp); }
            catch { return false; }
        }

        // ---------- A'. 复制 postfix ----------

        // 目标是枢纽时写入载荷；目标不是枢纽时只清掉残留的枢纽载荷，其它内容不碰。
        private static void Postfix_CopyFromFactoryObject(ref BuildingParameters __instance,
            int objectId, PlanetFactory factory, ref bool __result)
        {
            if (!enabled) return;
            try
            {
                // Non-positive ids and a null factory skip the registry lookup and take the
                // not-a-hub branch.
                HubComponent hub = (objectId > 0 && factory != null)
                    ? HubRegistry.FindByEntity(factory, objectId) : null;
                if (hub == null)
                {
                    // 复制到的不是枢纽：上一个载荷必须清空，否则会被当成枢纽配方粘出去。
                    if (IsPayload(__instance.content)) __instance.content = string.Empty;
                    lastCopyHitHub = false;
                    return;
                }
                int[] recipes = hub.ExportRecipes();
                bool any = false;
                // A hub counts as empty when no slot holds a positive id, so zeros and negatives
                // alike mean there is nothing to copy.
                for (int i = 0; i < recipes.Length; i++) if (recipes[i] > 0) { any = true; break; }
                if (!any)
                {
                    // 空枢纽：不带一串 0 参与复制 / 粘贴，清空 content。
                    __instance.content = string.Empty;
                    lastCopyHitHub = false;
                    Plugin.Log.LogDebug("[copypaste] 复制到的是空枢纽（8 槽全空），不写载荷");
                    return;
                }
                string payload = Encode(recipes);
                // Encode returns null when any id exceeds the payload ceiling; content then keeps
                // whatever the original method wrote.
                if (payload == null) { lastCopyHitHub = false; return; }
                __instance.content = payload;
                // Overrides the original method's result so the copy reports success.
                __result = true;
                lastCopyHitHub = true;
                Plugin.Log.LogDebug("[copypaste] 已复制枢纽 " + objectId + " 的配方：" + payload);
            }
            catch (Exception e)
            {
                lastCopyHitHub = false;
                Plugin.Log.LogWarning("[copypaste] 复制配方失败（本次按原版行为）：" + e.Message);
            }
        }

        // ---------- B. 粘贴 prefix ----------

        // objectId > 0 是已建成实体，< 0 是幽灵（prebuild）。
        //   已建成枢纽 + 枢纽载荷：写入配方并跳过原版。
        //   已建成枢纽 + 非枢纽载荷：忽略，跳过原版。
        //   非枢纽 + 枢纽载荷：忽略，跳过原版；非枢纽 + 其它内容：交给原版。
        //   枢纽幽灵：不执行粘贴，跳过原版。
        private static bool Prefix_PasteToFactoryObject(ref BuildingParameters __instance,
            int objectId, PlanetFactory factory, ref bool __result)
        {
            if (!enabled) return true;
            // Cleared on every enabled call so the paste tip only changes when this very paste
            // wrote into a hub.
            lastPasteHitHub = false;
            if (objectId == 0 || factory == null) return true;
            int[] recipes;
            // Decoded before the try so both branches can see whether content is a hub payload;
            // TryDecode handles null content itself.
            bool payload = TryDecode(__instance.content, out recipes);
            try
            {
                if (objectId > 0)
                {
                    HubComponent hub = HubRegistry.FindByEntity(factory, objectId);
                    if (hub == null)
                    {
                        // 目标建筑不会吃枢纽载荷：枢纽载荷不交给原版，其它内容留原版。
                        if (payload)
                        {
                            Plugin.Log.LogDebug("[copypaste] 粘贴目标不是枢纽，忽略枢纽配方载荷");
                            return false;
                        }
                        return true;
                    }
                    if (!payload)
                    {
                        // 粘贴目标是已建成枢纽，但剪贴板里不是枢纽的配方载荷。
                        Plugin.Log.LogDebug("[copypaste] 粘贴目标枢纽，但剪贴板不是枢纽配方载荷：忽略");
                        return false;
                    }
                    // The slot count it returns is only used for the log line.
                    int n = hub.ApplyRecipesExact(recipes);
                    __result = true;
                    lastPasteHitHub = true;
                    Plugin.Log.LogInfo("[copypaste] 粘贴到已建成枢纽 " + objectId + "，写入 " + n + " 个槽位");
                    return false;
                }
                // Ghost ids arrive negated: objectId -5 means prebuildPool index 5.
                int prebuildIdx = -objectId;
                bool isHubGhost = false;
                // The index must lie inside the pool and the stored id must equal it, so a slot
                // whose id differs is not taken for a hub ghost. int.MinValue stays negative after
                // negation and fails the > 0 test.
                if (factory.prebuildPool != null && prebuildIdx > 0 && prebuildIdx < factory.prebuildPool.Length
                    && factory.prebuildPool[prebuildIdx].id == prebuildIdx)
                    isHubGhost = factory.prebuildPool[prebuildIdx].protoId == HubConst.RuntimeItemId;
                // For any other ghost, true hands non-hub content to the original paste and false
                // swallows a hub payload.
                if (!isHubGhost) return !payload; // 别的幽灵：枢纽载荷不交给原版
                // A hub ghost therefore never reaches the original paste, with or without a
                // payload.
                if (!payload) return false;
                // 枢纽幽灵：什么都不做。
                Plugin.Log.LogDebug("[copypaste] 目标是枢纽幽灵（未落地），不执行粘贴：" + prebuildIdx);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[copypaste] 粘贴配方失败（本次按原版行为）：" + e.Message);
                return true; // 粘贴失败不否决原版粘贴
            }
        }

        // ---------- C. 落地套用（幽灵建成实体时取走载荷）----------

        private static void Prefix_ApplyPrebuildParametersToEntity(int entityId, string content, PlanetFactory factory)
        {
            // A void prefix, so the original apply always runs as well; this hook only records hub
            // payloads for later.
            if (!enabled || factory == null || entityId <= 0) return;
            // 非枢纽载荷原样放行，不写 pending。
            try
            {
                if (!IsPayload(content)) return;
                // A second payload for the same entity replaces the first.
                SetPending(factory, entityId, content);
                Plugin.Log.LogDebug("[copypaste] 暂存载荷：实体 " + entityId);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[copypaste] 暂存载荷失败：" + e.Message); }
        }

        /// <summary>
        /// Must be called after the entity exists. It takes the payload parked for that entity, so
        /// a second call for the same entity finds nothing and does nothing.
        /// </summary>
        public static void Consume(PlanetFactory factory, int entityId)
        {
            if (!enabled || factory == null || entityId <= 0) return;
            string content;
            // The entry is removed before decoding, so a payload that fails to decode or lands on
            // a non-hub is dropped rather than retried.
            if (!TryTakePending(factory, entityId, out content)) return;
            try
            {
                int[] recipes;
                if (!TryDecode(content, out recipes)) return;
                HubComponent hub = HubRegistry.EnsureHub(factory, entityId);
                if (hub == null)
                {
                    // 落地的建筑不是枢纽：丢弃载荷。
                    Plugin.Log.LogDebug("[copypaste] 落地消费：实体 " + entityId + " 不是枢纽，丢弃载荷");
                    return;
                }
                int n = hub.ApplyRecipesExact(recipes);
                Plugin.Log.LogInfo("[copypaste] 落地消费：实体 " + entityId + " 写入 " + n + " 个槽位");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[copypaste] 落地套用配方失败（该建筑保持原版状态）：" + e.Message);
            }
        }

        // ---------- D. 复制 / 粘贴时的界面提示 ----------

        // 最近一次复制 / 粘贴命中枢纽时接管提示文本；否则保持原版提示。
        private static void Postfix_CopiedTipText(ref BuildingParameters __instance, ref string __result)
        {
            if (!enabled) return;
            // The flag stays set until a later copy misses a hub or build mode closes, so tip
            // requests keep the hub text until then.
            if (!lastCopyHitHub) return;
            __result = Tip(HubConst.CopyTipKey, "已复制分子装配枢纽的 8 条槽位配方");
        }

        private static void Postfix_PastedTipText(ref BuildingParameters __instance, ref string __result)
        {
            if (!enabled) return;
            if (!lastPasteHitHub) return;
            __result = Tip(HubConst.PasteTipKey, "已粘贴 8 条槽位配方到分子装配枢纽");
        }

        // 建造态收尾：清掉模板里残留的枢纽载荷，其它建筑的载荷不动。
        private static void Postfix_BuildClosed()
        {
            if (!enabled) return;
            try
            {
                if (IsPayload(BuildingParameters.template.content))
                    BuildingParameters.template.content = string.Empty;
                // Also drops the copy-tip flag so the next copy tip falls back to the game's text.
                lastCopyHitHub = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[copypaste] 清理建造模板残留载荷失败：" + e.Message); }
        }

        // 仅清空记录的路径：同样只剥枢纽载荷。
        private static void Postfix_SetEmpty(ref BuildingParameters __instance)
        {
            if (!enabled) return;
            try
            {
                if (IsPayload(__instance.content)) __instance.content = string.Empty;
            }
            catch { }
        }

        /// <summary>
        /// Looks up the localized tip and falls back to the built-in text when translation throws,
        /// returns empty, or hands the key back unchanged, which is taken to mean no entry exists.
        /// </summary>
        private static string Tip(string key, string fallback)
        {
            try
            {
                string hit = Localization.Translate(key);
                if (!string.IsNullOrEmpty(hit) && hit != key) return hit;
            }
            catch { }
            return fallback;
        }

        // ---------- 待套用表 ----------

        private static void SetPending(PlanetFactory factory, int entityId, string payload)
        {
            Dictionary<int, string> table;
            // Creates the per-factory table lazily and also replaces a null entry.
            if (!pending.TryGetValue(factory, out table) || table == null)
            {
                table = new Dictionary<int, string>();
                pending[factory] = table;
            }
            // With 64 entries stored, the next store empties the table first and leaves only the
            // new entity's payload.
            if (table.Count >= PendingCap) table.Clear(); // 超上限清表
            table[entityId] = payload;
        }

        private static bool TryTakePending(PlanetFactory factory, int entityId, out string payload)
        {
            payload = null;
            Dictionary<int, string> table;
            if (!pending.TryGetValue(factory, out table) || table == null) return false;
            if (!table.TryGetValue(entityId, out payload)) return false;
            table.Remove(entityId);
            // Drops the factory's table once its last entry is taken, so this path leaves no empty
            // tables behind.
            if (table.Count == 0) pending.Remove(factory);
            return true;
        }

        // 清理该工厂的待套用表；factory 为 null 时清空全部。
        public static void ClearPending(PlanetFactory factory)
        {
            try
            {
                // Null clears every factory at once. Exceptions are swallowed so cleanup never
                // interrupts the caller.
                if (factory == null) { pending.Clear(); return; }
                pending.Remove(factory);
            }
            catch { }
        }
    }
}
