/*
 * Adds a Harmony postfix, resolved entirely by reflection, to IcarusII's EntityTool.BuildData.
 * When BuildData's result describes a molecular hub, the postfix parses the hub's debug JSON into
 * IcarusII's JsonValue type and sets it on that result under "molecularHub". Install tries to
 * patch at once. If the IcarusII assembly or the needed members are not found, it subscribes to
 * AppDomain.AssemblyLoad and retries whenever an assembly whose name contains "IcarusII" loads.
 * Patching tries the named-parameter postfix first, then the __args postfix. Shared static flags
 * gate re-entry and cap logging. TryProbe calls the patched BuildData directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace DSPMolecularHub
{
    /// <summary>
    /// 激弩（IcarusII）电网兼容：把本机 molecularHub 状态并进 EntityTool.BuildData 里的 entityPrebuilds。
    ///
    /// BuildData(PlanetData planet, int entityId, int expectProtoId, HashSet&lt;string&gt; fields) 对
    /// fields == null 时会组出 entityRoughData / entityData / entityPrebuilds（JValue）；我们用 Harmony
    /// postfix 把「自己算的这只分子枢纽的 DebugJson()」解析成 JValue，调
    /// JValue.Set("molecularHub", payload)，电网就带着枢纽状态同步给在线机主。
    ///
    /// 严禁因电网缺失而影响本地游戏：全程 reflection by name、Throw-Nothing；未装激弩 /
    /// 激弩未加载时直接跳过，本地完全等价于以前。
    /// </summary>
    internal static class IcarusInject
    {
        /// <summary>
        /// Harmony id for the named-parameter postfix. The __args fallback uses its own id on the
        /// next line.
        /// </summary>
        private const string HarmonyId = "org.telremex.dsp.molecularhub.icarus";
        private const string HarmonyIdFallback = "org.telremex.dsp.molecularhub.icarus.args";
        /// <summary>
        /// Both type names are looked up as strings inside the IcarusII assembly, so nothing here
        /// references IcarusII at compile time.
        /// </summary>
        private const string EntityToolFullName = "IcarusII.Game.Tools.EntityTool";
        private const string JsonValueFullName = "IcarusII.Common.Json.JsonValue";
        /// <summary>
        /// Key under which the hub payload is set on BuildData's result.
        /// </summary>
        private const string InjectFieldName = "molecularHub";

        /// <summary>
        /// Becomes true only after a patch succeeded in TryInstall. Install, OnAssemblyLoad and
        /// TryProbe all check it.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Makes LogSkip print at most once. OnAssemblyLoad also sets it after a late install.
        /// </summary>
        private static bool skipLogged;
        /// <summary>
        /// Keeps SubscribeAssemblyLoad from adding the handler twice.
        /// </summary>
        private static bool subscribed;
        /// <summary>
        /// Counts successful injections; only the first 20 are logged.
        /// </summary>
        private static int injectCount;
        /// <summary>
        /// One counter shared by three sites with different caps: 3 in OnAssemblyLoad, 5 in Inject
        /// and BuildHubPayload. For example, after three injection failures the load callback no
        /// longer logs, and Inject logs only two more.
        /// </summary>
        private static int failureCount;

        // Cached at install time for the probe path.
        private static Type jsonValueType;
        /// <summary>
        /// Used by TryProbe; assigned only after a patch succeeded.
        /// </summary>
        private static MethodInfo buildDataMethod;

        internal static bool Installed => installed;

        /// <summary>BepInEx load time (Invoked from Plugin.Awake). Never throws.</summary>
        public static void Install()
        {
            if (installed) return;
            try
            {
                // TryInstall returns false both when IcarusII is not loaded and when a required
                // type or method is missing. Both cases fall through to the assembly-load
                // subscription below.
                if (TryInstall()) return;
            }
            catch (Exception e)
            {
                // An exception returns here without subscribing, so no later retry happens.
                LogSkip("[icarus] 注入初始化异常（不影响插件运行）：" + e.Message, true);
                return;
            }

            // IcarusII not loaded yet → wait via AssemblyLoad hook.
            LogSkip("[icarus] 未安装 IcarusII，跳过注入（若其稍后加载会自动补装）", false);
            SubscribeAssemblyLoad();
        }

        private static void LogSkip(string message, bool warning)
        {
            if (skipLogged) return;
            skipLogged = true;
            if (warning) Plugin.Log.LogWarning(message); else Plugin.Log.LogInfo(message);
        }

        /// <summary>Try to find IcarusII + patch its BuildData. Returns true once installed.</summary>
        private static bool TryInstall()
        {
            Assembly icarus = FindIcarusAssembly();
            if (icarus == null) return false;

            Type entityTool = icarus.GetType(EntityToolFullName, false);
            Type jsonValue = icarus.GetType(JsonValueFullName, false);
            if (entityTool == null || jsonValue == null) return false;

            // Static, public or non-public. Several overloads named BuildData would make GetMethod
            // throw, and Install's catch turns that into a warning.
            MethodInfo buildData = entityTool.GetMethod("BuildData",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (buildData == null) return false;

            // Static Parse(string) and instance Set(string, JsonValue) are both required. Without
            // them no payload could be built or attached, so nothing is patched.
            MethodInfo jsonParse = jsonValue.GetMethod("Parse",
                BindingFlags.Static | BindingFlags.Public, null,
                new Type[] { typeof(string) }, null);
            MethodInfo jsonSet = jsonValue.GetMethod("Set",
                BindingFlags.Instance | BindingFlags.Public, null,
                new Type[] { typeof(string), jsonValue }, null);
            if (jsonParse == null || jsonSet == null) return false;

            // Primary: use named parameters (robust against toolchain-reordered arg arrays).
            // Fallback: args-array style. Either way, we never throw out of Harmony.
            if (!TryPatch(icarus, buildData, jsonValue, named: true)
                && !TryPatch(icarus, buildData, jsonValue, named: false))
            {
                return false;
            }

            // These are set only after a patch succeeded; TryProbe checks installed before
            // touching buildDataMethod.
            jsonValueType = jsonValue;
            buildDataMethod = buildData;
            jsonParseMethod = jsonParse;
            jsonSetMethod = jsonSet;
            installed = true;
            Plugin.Log.LogInfo("[icarus] BuildData postfix 已安装（IcarusII "
                + icarus.GetName().Version + " → " + jsonValue.FullName + "）");
            return true;
        }

        private static bool TryPatch(Assembly assembly, MethodInfo buildData, Type valueType, bool named)
        {
            try
            {
                // The helpers are generic so __result can bind to JsonValue without a compile-time
                // reference.
                string helperName = named ? nameof(BuildDataPostfixNamed) : nameof(BuildDataPostfixArgs);
                MethodInfo helper = typeof(IcarusInject).GetMethod(helperName,
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (helper == null) return false;
                // Closing over valueType gives Harmony a __result parameter typed as BuildData's
                // return type.
                MethodInfo closed = helper.MakeGenericMethod(valueType);

                var harmony = new Harmony(named ? HarmonyId : HarmonyIdFallback);
                // If Harmony rejects the postfix, for example because a parameter name does not
                // match, it throws. The catch then logs and returns false so the caller can try
                // the other variant.
                harmony.Patch(buildData, postfix: new HarmonyMethod(closed));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[icarus] " + (named ? "按参数名" : "按 __args") + " 装 postfix 失败：" + e.Message);
                return false;
            }
        }

        private static Assembly FindIcarusAssembly()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies are skipped, and GetName failures skip that assembly instead
                // of aborting the scan.
                if (asm == null || asm.IsDynamic) continue;
                string name;
                try { name = asm.GetName().Name; } catch { continue; }
                // A case-insensitive substring match narrows the candidates. The assembly must
                // also contain EntityTool to be chosen.
                if (name == null || name.IndexOf("IcarusII", StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    if (asm.GetType(EntityToolFullName) != null) return asm;
                }
                catch { }
            }
            return null;
        }

        private static void SubscribeAssemblyLoad()
        {
            if (subscribed) return;
            subscribed = true;
            try
            {
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[icarus] 监听程序集加载失败：" + e.Message);
            }
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            // The handler stays subscribed after installing, so this early return turns later
            // loads into no-ops.
            if (installed) return;
            try
            {
                Assembly asm = args?.LoadedAssembly;
                if (asm == null || asm.IsDynamic) return;
                string name = asm.GetName().Name;
                if (name == null || name.IndexOf("IcarusII", StringComparison.OrdinalIgnoreCase) < 0) return;
                // A matching name only triggers a retry. If TryInstall still fails, a later
                // IcarusII-named load tries again.
                if (TryInstall()) skipLogged = true;
            }
            catch (Exception e)
            {
                if (failureCount < 3)
                {
                    failureCount++;
                    Plugin.Log.LogWarning("[icarus] 程序集加载回调里注入失败：" + e.Message);
                }
            }
        }

        // ---------- Harmony postfix (generic over JValue) ----------

        // Named-parameter variant: parameters are DSP types (PlanetData, HashSet<string>) + IcarusII JValue.
        private static void BuildDataPostfixNamed<T>(T __result, PlanetData planet, int entityId,
            int expectProtoId, HashSet<string> fields)
        {
            // expectProtoId and fields are declared only so the parameter names match BuildData;
            // they are not used.
            Inject(__result, planet, entityId);
        }

        // __args variant: fallback if the BuildData symbol proves unstable. Only reads args[0] (PlanetData)
        // and args[1] (int entityId). No other compile-time references.
        private static void BuildDataPostfixArgs<T>(T __result, object[] __args)
        {
            // Follows BuildData's parameter order: args[0] is the planet and args[1] is the
            // entityId.
            if (__args == null || __args.Length < 2) return;
            // If args[0] is not a PlanetData, the cast yields null and Inject returns without
            // doing anything.
            Inject(__result, __args[0] as PlanetData, Convert.ToInt32(__args[1]));
        }

        private static void Inject<T>(T __result, PlanetData planet, int entityId)
        {
            try
            {
                // An entityId of 0 or less is never looked up.
                if (__result == null || planet == null || entityId <= 0) return;
                PlanetFactory factory = planet.factory;
                if (factory == null) return;
                // Returns null for entities that are not hubs, so BuildData results for every
                // other entity stay untouched.
                HubComponent hub = HubRegistry.FindByEntity(factory, entityId);
                if (hub == null) return;

                object payload = BuildHubPayload(hub);
                if (payload == null) return;

                // Set mutates the returned object itself, so the caller of BuildData receives the
                // added field.
                jsonSetMethod.Invoke(__result, new object[] { InjectFieldName, payload });
                injectCount++;
                if (injectCount <= 20)
                {
                    Plugin.Log.LogInfo("[icarus] BuildData 注入：entity=" + entityId
                        + " storageId=" + GetStorageId(factory, entityId)
                        + " 第 " + injectCount + " 次");
                }
            }
            catch (Exception e)
            {
                if (failureCount < 5)
                {
                    failureCount++;
                    Plugin.Log.LogWarning("[icarus] BuildData 注入失败（第 " + failureCount + " 次）：" + e.Message);
                }
            }
        }

        /// <summary>Capture DebugJson() into a string, then Parse() it as JValue to embed as a nested object.</summary>
        private static object BuildHubPayload(HubComponent hub)
        {
            // If AppendDebugJson throws partway, the partial text is discarded by resetting
            // Length. It is replaced with {"entityId":N,"error":"..."} carrying the escaped
            // message.
            var sb = new StringBuilder(4096);
            try
            {
                hub.AppendDebugJson(sb);
            }
            catch (Exception e)
            {
                // Even an exception message is valid JSON after escaping.
                sb.Length = 0;
                sb.Append("{\"entityId\":").Append(hub.entityId)
                  .Append(",\"error\":\"").Append(HubDebug.Escape(e.Message)).Append("\"}");
            }
            string json = sb.ToString();
            try
            {
                // Returns a JsonValue boxed as object, which Inject passes to Set.
                return jsonParseMethod.Invoke(null, new object[] { json });
            }
            catch (Exception e)
            {
                // After a parse failure, the code falls back to parsing just {"entityId":N}. If
                // that also fails it returns null, and Inject skips the entity.
                if (failureCount < 5)
                {
                    failureCount++;
                    Plugin.Log.LogWarning("[icarus] molecularHub JSON 解析失败，改用最小字段：" + e.Message);
                }
            }
            // Fallback: minimal valid JSON.
            try { return jsonParseMethod.Invoke(null, new object[] { "{\"entityId\":" + hub.entityId + "}" }); }
            catch { return null; }
        }

        /// <summary>
        /// Assigned in TryInstall together with buildDataMethod.
        /// </summary>
        private static MethodInfo jsonParseMethod;
        private static MethodInfo jsonSetMethod;

        /// <summary>
        /// Returns -1 when entityId is outside entityPool or anything throws. The value is used
        /// only in the injection log line.
        /// </summary>
        private static int GetStorageId(PlanetFactory factory, int entityId)
        {
            try
            {
                if (factory != null && factory.entityPool != null && entityId > 0
                    && entityId < factory.entityPool.Length)
                {
                    return factory.entityPool[entityId].storageId;
                }
            }
            catch { }
            return -1;
        }

        // ---------- Probe (returns false on a missing IcarusII) ----------

        /// <summary>
        /// Non-throwing manual BuildData call for a debug probe. Returns false if IcarusII is absent and
        /// sets <paramref name="error" /> to an error string.
        /// </summary>
        internal static bool TryProbe(PlanetData planet, int entityId, out string json, out string error)
        {
            json = null;
            error = null;
            // Without a successful install BuildData is never called, and the error text is
            // returned instead.
            if (!installed || buildDataMethod == null)
            {
                error = "未安装 IcarusII";
                return false;
            }
            try
            {
                // Arguments follow BuildData's order: planet, entityId, expectProtoId 0, fields
                // null. Per the class summary, null fields makes BuildData build every part.
                // Because the method is patched, the postfix runs during this call as well.
                object result = buildDataMethod.Invoke(null, new object[] { planet, entityId, 0, null });
                if (result == null) { error = "BuildData 返回 null"; return false; }
                // The text comes from the result's ToString.
                json = result.ToString();
                return true;
            }
            catch (Exception e)
            {
                // Exceptions thrown inside BuildData arrive wrapped in TargetInvocationException.
                // They are unwrapped so the message names the real failure.
                Exception inner = e is TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException : e;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }
    }
}
