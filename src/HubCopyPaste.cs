/*
 * Extends the game's building copy/paste so that a hub's per-slot recipes travel inside the
 * BuildingParameters content string as an encoded payload. Install patches the copy, paste,
 * prebuild-apply, tip-text, build-close and SetEmpty methods with Harmony, one target at a time,
 * so a missing target only disables that one link. Copying a built hub writes the encoded recipes
 * into content, and pasting decodes them onto a built hub. When prebuild content that carries a
 * payload is applied to a new entity, the payload is stashed per factory and entity until Consume
 * applies it. Two static flags record whether the latest copy or paste involved a hub, so the tip
 * postfixes can swap in their own text, and leftover payloads are wiped from cleared instances and
 * the build template.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DSPMolecularHub;

internal static class HubCopyPaste
{
    /// <summary>
    /// Per-factory limit on stashed payloads. When a factory reaches this many entries, SetPending
    /// clears that factory's whole map, so unconsumed payloads cannot pile up without bound.
    /// </summary>
    private const int PendingCap = 64;

    /// <summary>
    /// Payloads waiting for Consume, keyed by factory and then by entity id. The prebuild-apply
    /// prefix fills it and TryTakePending drains it; an inner map is removed as soon as it becomes
    /// empty.
    /// </summary>
    private static readonly Dictionary<PlanetFactory, Dictionary<int, string>> pending =
        new Dictionary<PlanetFactory, Dictionary<int, string>>();

    /// <summary>
    /// Set before anything else is attempted, so a second Install call does nothing even if the
    /// first one bailed out early.
    /// </summary>
    private static bool installed;
    /// <summary>
    /// Starts true and is overwritten from HotTune in Install. While it is false, every patch body
    /// returns at once and Consume does nothing.
    /// </summary>
    private static bool enabled = true;
    /// <summary>
    /// Hold only the outcome of the most recent paste and copy. The tip-text postfixes read them to
    /// decide whether to replace the game's text.
    /// </summary>
    private static bool lastPasteHitHub;
    private static bool lastCopyHitHub;

    public static void Install()
    {
        if (installed)
        {
            return;
        }
        installed = true;

        // A failed poll is only logged. The flag below is still read, so it takes whatever value
        // HotTune already holds.
        try
        {
            HotTune.Poll();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[copypaste] 读取 hot-tune 失败：" + ex.Message);
        }

        enabled = HotTune.CopyPaste;
        if (!enabled)
        {
            Plugin.Log.LogInfo("[copypaste] hot-tune copypaste=0：本次会话不安装复制/粘贴补丁。");
            return;
        }

        // Each patch below is installed separately and counted as ok or fail. One missing or
        // throwing target leaves the others active, and that link keeps the game's own behaviour.
        Harmony harmony;
        try
        {
            harmony = new Harmony("org.telremex.dsp.molecularhub.copypaste");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[copypaste] 创建 Harmony 实例失败：" + ex.Message);
            return;
        }

        int ok = 0;
        int fail = 0;

        if (InstallOne(harmony, nameof(BuildingParameters.CopyFromFactoryObject),
                null, nameof(Postfix_CopyFromFactoryObject)))
        { ok++; } else { fail++; }

        if (InstallOne(harmony, nameof(BuildingParameters.PasteToFactoryObject),
                nameof(Prefix_PasteToFactoryObject), null))
        { ok++; } else { fail++; }

        if (InstallOne(harmony, nameof(BuildingParameters.ApplyPrebuildParametersToEntity),
                nameof(Prefix_ApplyPrebuildParametersToEntity), null))
        { ok++; } else { fail++; }

        if (InstallOne(harmony, nameof(BuildingParameters.CopiedTipText),
                null, nameof(Postfix_CopiedTipText)))
        { ok++; } else { fail++; }

        if (InstallOne(harmony, nameof(BuildingParameters.PastedTipText),
                null, nameof(Postfix_PastedTipText)))
        { ok++; } else { fail++; }

        // Both close variants get the same postfix, so the template is cleared whichever way the
        // build tool closes.
        if (InstallOneOn(harmony, typeof(PlayerAction_Build), "Close",
                null, nameof(Postfix_BuildClosed)))
        { ok++; } else { fail++; }

        if (InstallOneOn(harmony, typeof(PlayerAction_Build), "CloseWithoutResetAxes",
                null, nameof(Postfix_BuildClosed)))
        { ok++; } else { fail++; }

        if (InstallOne(harmony, nameof(BuildingParameters.SetEmpty),
                null, nameof(Postfix_SetEmpty)))
        { ok++; } else { fail++; }

        Plugin.Log.LogDebug(string.Format("[copypaste] 补丁安装完成：成功 {0} / 失败 {1}", ok, fail));
    }

    /// <summary>
    /// Shorthand for patches whose target method is on BuildingParameters.
    /// </summary>
    private static bool InstallOne(Harmony harmony, string methodName, string prefixName, string postfixName)
    {
        return InstallOneOn(harmony, typeof(BuildingParameters), methodName, prefixName, postfixName);
    }

    /// <summary>
    /// Resolves the target method and the named prefix/postfix on this class by reflection. It
    /// returns false without patching if any of them is missing, and a null name means that side is
    /// left unpatched. Any exception, including one from Harmony.Patch, is logged and returned as
    /// false.
    /// </summary>
    private static bool InstallOneOn(Harmony harmony, Type targetType, string methodName, string prefixName,
        string postfixName)
    {
        try
        {
            var target = AccessTools.Method(targetType, methodName);
            if (target == null)
            {
                Plugin.Log.LogError("[copypaste] 目标方法不存在，跳过：" + methodName + "（该链路降级为原版）");
                return false;
            }

            HarmonyMethod prefix = null;
            HarmonyMethod postfix = null;
            if (prefixName != null)
            {
                var m = AccessTools.Method(typeof(HubCopyPaste), prefixName);
                if (m == null)
                {
                    Plugin.Log.LogError("[copypaste] prefix 方法不存在：" + prefixName);
                    return false;
                }
                prefix = new HarmonyMethod(m);
            }
            if (postfixName != null)
            {
                var m = AccessTools.Method(typeof(HubCopyPaste), postfixName);
                if (m == null)
                {
                    Plugin.Log.LogError("[copypaste] postfix 方法不存在：" + postfixName);
                    return false;
                }
                postfix = new HarmonyMethod(m);
            }

            harmony.Patch(target, prefix, postfix);
            Plugin.Log.LogDebug("[copypaste] 已安装 " + methodName
                + (prefixName != null ? " + prefix" : "")
                + (postfixName != null ? " + postfix" : ""));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[copypaste] 安装 " + methodName + " 失败（降级为原版行为）："
                + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes the magic prefix followed by the first SlotCount ids as comma-separated
    /// invariant-culture decimals. Negative ids become 0, and any id above CopyPayloadMaxRecipeId
    /// aborts with null; null or short arrays also give null, and elements past SlotCount are
    /// ignored. Example with three slots: {5, -1, 12} becomes the prefix plus "5,0,12".
    /// </summary>
    public static string Encode(int[] recipes)
    {
        if (recipes == null || recipes.Length < HubConst.SlotCount)
        {
            return null;
        }
        // Assumes about seven characters per slot; this is only an initial capacity, and the
        // builder grows if needed.
        var sb = new System.Text.StringBuilder(HubConst.CopyPayloadMagic.Length + HubConst.SlotCount * 7);
        sb.Append(HubConst.CopyPayloadMagic);
        for (int i = 0; i < HubConst.SlotCount; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            int v = recipes[i];
            if (v < 0)
            {
                v = 0;
            }
            if (v > HubConst.CopyPayloadMaxRecipeId)
            {
                return null;
            }
            sb.Append(v.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Strict inverse of Encode. It requires the prefix followed by exactly SlotCount
    /// comma-separated tokens of ASCII digits, each no larger than CopyPayloadMaxRecipeId. Signs,
    /// spaces, empty tokens, and too few or too many tokens all fail, and recipes stays null on any
    /// failure.
    /// </summary>
    public static bool TryDecode(string content, out int[] recipes)
    {
        recipes = null;
        if (string.IsNullOrEmpty(content))
        {
            return false;
        }
        // A string that is only the prefix has no tokens, so it is rejected here.
        if (content.Length <= HubConst.CopyPayloadMagic.Length)
        {
            return false;
        }
        if (string.CompareOrdinal(content, 0, HubConst.CopyPayloadMagic, 0, HubConst.CopyPayloadMagic.Length) != 0)
        {
            return false;
        }

        var output = new int[HubConst.SlotCount];
        int count = 0;
        int tokenStart = HubConst.CopyPayloadMagic.Length;
        do
        {
            int comma = content.IndexOf(',', tokenStart);
            int tokenEnd = comma < 0 ? content.Length : comma;
            // Catches empty tokens, such as two adjacent commas or a comma straight after the
            // prefix.
            if (tokenEnd <= tokenStart)
            {
                return false;
            }
            long acc = 0;
            for (int i = tokenStart; i < tokenEnd; i++)
            {
                char c = content[i];
                if (c < '0' || c > '9')
                {
                    return false;
                }
                acc = acc * 10 + (c - '0');
                // Checked after every digit, so a long run of digits is rejected before acc can
                // grow past the limit.
                if (acc > HubConst.CopyPayloadMaxRecipeId)
                {
                    return false;
                }
            }
            // Rejects a token beyond the last slot before it would be written into output.
            if (count >= HubConst.SlotCount)
            {
                return false;
            }
            output[count++] = (int)acc;
            // On the last token the payload is valid only if every slot was filled; with three
            // slots, prefix plus "1,2" fails.
            if (comma < 0)
            {
                if (count != HubConst.SlotCount)
                {
                    return false;
                }
                recipes = output;
                return true;
            }
            tokenStart = comma + 1;
        } while (tokenStart < content.Length);

        // Reached only when the string ends in a comma, which leaves a trailing empty token.
        return false;
    }

    /// <summary>
    /// 判定一段蓝图字符串是不是枢纽的复制载荷。
    /// </summary>
    public static bool IsPayload(string content)
    {
        // Any exception thrown during decoding counts as not a payload, so patch code can use this
        // as a plain test.
        try { return TryDecode(content, out _); } catch { return false; }
    }

    /// <summary>
    /// Runs after the game's copy. For a live hub with at least one non-zero recipe, it replaces
    /// content with the payload and forces the result to true. For any other target it only strips
    /// a leftover payload and leaves the game's copied content alone. An empty hub clears content,
    /// and failures keep the game's result.
    /// </summary>
    private static void Postfix_CopyFromFactoryObject(ref BuildingParameters __instance, int objectId,
        PlanetFactory factory, ref bool __result)
    {
        if (!enabled)
        {
            return;
        }
        try
        {
            // Prebuild ids (zero or below) count as not a hub. FindByEntity can also register an
            // unregistered hub building during this lookup.
            var hub = objectId > 0 && factory != null ? HubRegistry.FindByEntity(factory, objectId) : null;
            if (hub == null)
            {
                // 复制到的不是枢纽且当前内容是载荷：清空。
                if (IsPayload(__instance.content))
                {
                    __instance.content = string.Empty;
                }
                lastCopyHitHub = false;
                return;
            }
            // A hub counts as empty when none of its exported recipe ids is positive.
            var recipes = hub.ExportRecipes();
            bool any = false;
            for (int i = 0; i < recipes.Length; i++)
            {
                if (recipes[i] > 0)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                // 复制到的是一台空枢纽：不产生载荷，清掉可能的残留。
                __instance.content = string.Empty;
                lastCopyHitHub = false;
                Plugin.Log.LogDebug("[copypaste] 复制到的是空枢纽（8 槽全空），不写载荷");
                return;
            }
            // Encode returns null when an id exceeds the payload limit or too few slots were
            // exported. In that case no payload is written and the game's copy result stands.
            string payload = Encode(recipes);
            if (payload == null)
            {
                lastCopyHitHub = false;
                return;
            }
            __instance.content = payload;
            // Forces success so the copy counts regardless of what the game's own copy returned
            // for this entity.
            __result = true;
            lastCopyHitHub = true;
            Plugin.Log.LogDebug("[copypaste] 已复制枢纽 " + objectId + " 的配方：" + payload);
        }
        catch (Exception ex)
        {
            lastCopyHitHub = false;
            Plugin.Log.LogWarning("[copypaste] 复制配方失败（本次按原版行为）：" + ex.Message);
        }
    }

    /// <summary>
    /// Returning false skips the game's paste. Outcomes: id 0 or no factory runs the game's paste.
    /// A built non-hub runs it unless content is a hub payload. A built hub accepts only a payload,
    /// applied via ApplyRecipesExact with the result forced true. A non-hub ghost pastes only
    /// non-payload content, and a hub ghost never pastes. Exceptions fall back to the game's paste.
    /// </summary>
    private static bool Prefix_PasteToFactoryObject(ref BuildingParameters __instance, int objectId,
        PlanetFactory factory, ref bool __result)
    {
        if (!enabled)
        {
            return true;
        }
        // Cleared before any early return, so a stale success never reaches the pasted tip text.
        lastPasteHitHub = false;
        if (objectId == 0 || factory == null)
        {
            return true;
        }

        // Decoded up front because every branch below depends on whether content is a payload.
        bool payload = TryDecode(__instance.content, out var recipes);
        try
        {
            if (objectId > 0)
            {
                var hub = HubRegistry.FindByEntity(factory, objectId);
                if (hub == null)
                {
                    if (payload)
                    {
                        // 载荷只能粘到枢纽上；粘到别的实体时不让它伤到原版逻辑。
                        Plugin.Log.LogDebug("[copypaste] 粘贴目标不是枢纽，忽略枢纽配方载荷");
                        return false;
                    }
                    return true;
                }
                // Non-payload content is swallowed, so the game's own paste is never applied to a
                // hub.
                if (!payload)
                {
                    Plugin.Log.LogDebug("[copypaste] 粘贴目标枢纽，但剪贴板不是枢纽配方载荷：忽略");
                    return false;
                }
                // ApplyRecipesExact returns the number of slots it wrote; that count is only
                // logged.
                int wrote = hub.ApplyRecipesExact(recipes);
                __result = true;
                lastPasteHitHub = true;
                Plugin.Log.LogInfo("[copypaste] 粘贴到已建成枢纽 " + objectId + "，写入 " + wrote + " 个槽位");
                return false;
            }
            else
            {
                // Negative ids address prebuilds, so -5 means prebuildPool[5]. The slot counts as
                // a hub ghost only if it is in range, still live (its id equals its index) and its
                // protoId is the hub item.
                var ghostIndex = -objectId;
                bool isHubGhost = false;
                if (factory.prebuildPool != null && ghostIndex > 0 && ghostIndex < factory.prebuildPool.Length)
                {
                    ref var pb = ref factory.prebuildPool[ghostIndex];
                    if (pb.id == ghostIndex)
                    {
                        isHubGhost = pb.protoId == HubConst.RuntimeItemId;
                    }
                }
                if (!isHubGhost)
                {
                    // For other ghosts, ordinary content pastes normally while a payload is
                    // blocked.
                    return !payload;
                }
                // For a hub ghost both branches skip the game's paste, so the ghost's parameters
                // are left unchanged.
                if (!payload)
                {
                    return false;
                }
                Plugin.Log.LogDebug("[copypaste] 目标是枢纽幽灵（未落地），不执行粘贴：" + ghostIndex);
                return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[copypaste] 粘贴配方失败（本次按原版行为）：" + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Runs before the game applies a prebuild's content to the entity it became. A payload is
    /// copied into the pending store under that entity id. Because this prefix returns void, the
    /// game's own apply still runs.
    /// </summary>
    private static void Prefix_ApplyPrebuildParametersToEntity(int entityId, string content, PlanetFactory factory)
    {
        if (!enabled || factory == null || entityId <= 0)
        {
            return;
        }
        try
        {
            if (IsPayload(content))
            {
                SetPending(factory, entityId, content);
                Plugin.Log.LogDebug("[copypaste] 暂存载荷：实体 " + entityId);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[copypaste] 暂存载荷失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Removes the pending entry before decoding it. A payload that fails to decode, or whose
    /// entity is not a hub, is therefore discarded rather than kept for a retry. Entities with
    /// nothing stashed are ignored.
    /// </summary>
    public static void Consume(PlanetFactory factory, int entityId)
    {
        if (!enabled || factory == null || entityId <= 0)
        {
            return;
        }
        if (!TryTakePending(factory, entityId, out var payload))
        {
            return;
        }
        try
        {
            if (TryDecode(payload, out var recipes))
            {
                // EnsureHub registers the hub if needed and returns null for an entity that is not
                // a live hub building.
                var hub = HubRegistry.EnsureHub(factory, entityId);
                if (hub == null)
                {
                    Plugin.Log.LogDebug("[copypaste] 落地消费：实体 " + entityId + " 不是枢纽，丢弃载荷");
                    return;
                }
                int wrote = hub.ApplyRecipesExact(recipes);
                Plugin.Log.LogInfo("[copypaste] 落地消费：实体 " + entityId + " 写入 " + wrote + " 个槽位");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[copypaste] 落地套用配方失败（该建筑保持原版状态）：" + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the game's copy tip only when the latest copy wrote a hub payload; the paste tip
    /// below works the same way from the paste flag.
    /// </summary>
    private static void Postfix_CopiedTipText(ref BuildingParameters __instance, ref string __result)
    {
        if (!enabled || !lastCopyHitHub)
        {
            return;
        }
        __result = Tip(HubConst.CopyTipKey, "已复制分子装配枢纽的 8 条槽位配方");
    }

    private static void Postfix_PastedTipText(ref BuildingParameters __instance, ref string __result)
    {
        if (!enabled || !lastPasteHitHub)
        {
            return;
        }
        __result = Tip(HubConst.PasteTipKey, "已粘贴 8 条槽位配方到分子装配枢纽");
    }

    /// <summary>
    /// Removes a payload left on the shared static build template, so the template's next use
    /// starts without it. Also resets the copy-tip flag.
    /// </summary>
    private static void Postfix_BuildClosed()
    {
        if (!enabled)
        {
            return;
        }
        // 关闭建造器时清掉模板上的残留载荷。
        try
        {
            if (IsPayload(BuildingParameters.template.content))
            {
                BuildingParameters.template.content = string.Empty;
            }
            lastCopyHitHub = false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[copypaste] 清理建造模板残留载荷失败：" + ex.Message);
        }
    }

    /// <summary>
    /// After the game's SetEmpty runs, any hub payload still in content is removed as well; errors
    /// are ignored.
    /// </summary>
    private static void Postfix_SetEmpty(ref BuildingParameters __instance)
    {
        if (!enabled)
        {
            return;
        }
        // 实例被清空时一并清掉残留的枢纽载荷。
        try
        {
            if (IsPayload(__instance.content))
            {
                __instance.content = string.Empty;
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Uses the translation unless it throws, comes back empty, or equals the key unchanged; in
    /// those cases the built-in fallback text is returned.
    /// </summary>
    private static string Tip(string key, string fallback)
    {
        try
        {
            var s = Localization.Translate(key);
            if (!string.IsNullOrEmpty(s) && s != key)
            {
                return s;
            }
        }
        catch
        {
            // ignored
        }
        return fallback;
    }

    // ----- 外层暂存 -----

    private static void SetPending(PlanetFactory factory, int entityId, string payload)
    {
        // Creates the factory's map on first use. At PendingCap entries the whole map is cleared
        // before inserting, which drops every unconsumed payload for that factory, and a repeated
        // entity id overwrites its earlier payload.
        if (!pending.TryGetValue(factory, out var dict) || dict == null)
        {
            dict = new Dictionary<int, string>();
            pending[factory] = dict;
        }
        if (dict.Count >= PendingCap)
        {
            dict.Clear();
        }
        dict[entityId] = payload;
    }

    /// <summary>
    /// Removes the entry it returns, and the factory's map once that map is empty, so each stashed
    /// payload is handed out at most once.
    /// </summary>
    private static bool TryTakePending(PlanetFactory factory, int entityId, out string payload)
    {
        payload = null;
        if (!pending.TryGetValue(factory, out var dict) || dict == null)
        {
            return false;
        }
        if (!dict.TryGetValue(entityId, out payload))
        {
            return false;
        }
        dict.Remove(entityId);
        if (dict.Count == 0)
        {
            pending.Remove(factory);
        }
        return true;
    }

    /// <summary>
    /// A null factory clears stashed payloads for every factory; otherwise only that factory's
    /// payloads are dropped.
    /// </summary>
    public static void ClearPending(PlanetFactory factory)
    {
        try
        {
            if (factory == null)
            {
                pending.Clear();
            }
            else
            {
                pending.Remove(factory);
            }
        }
        catch
        {
            // ignored
        }
    }
}
