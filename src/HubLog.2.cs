/*
 * Throttles the plugin's log output. Info and Debug pass only while the debug window flag is on.
 * Load, tune and alert messages each pass up to a fixed count and are dropped after that, unless
 * debug is on. Every method does nothing until Raw is assigned.
 */
using BepInEx.Logging;

namespace DSPMolecularHub
{
    /// <summary>
    /// 包装 BepInEx 日志并自行节流。
    /// Info/Debug 仅在调试开启时输出；加载、旋钮、告警三类各有条数上限，
    /// 调试开启时不受上限限制。
    /// </summary>
    internal sealed class HubLog
    {
        internal static ManualLogSource Raw;

        // 调试窗口开启时无条件放行，与节流并行。
        internal static bool DebugOn
        {
            // Any exception while reading the window flag counts as debug off, so logging never
            // throws from here.
            get { try { return HubWindow.DebugEnabled; } catch { return false; } }
        }

        private static int loadUsed;
        private static int tuneUsed;
        private static int alertUsed;
        private const int LoadCap = 2;   // 2 加载
        private const int TuneCap = 1;   // 1 旋钮快照
        private const int AlertCap = 2;  // 2 告警

        public void LogInfo(object data)  { if (Raw != null && DebugOn) Raw.LogInfo(data); }
        public void LogDebug(object data) { if (Raw != null && DebugOn) Raw.LogDebug(data); }
        public void LogMessage(object data)
        {
            if (Raw == null) { return; }
            // The counter rises even while debug is on, so those messages use up the cap too; for
            // example, two messages logged during debug leave none for later.
            if (DebugOn || loadUsed < LoadCap) { loadUsed++; Raw.LogInfo(data); }
        }
        public void LogTune(object data)
        {
            if (Raw == null) { return; }
            if (DebugOn || tuneUsed < TuneCap) { tuneUsed++; Raw.LogInfo(data); }
        }
        public void LogWarning(object data)
        {
            if (Raw == null) { return; }
            // Warnings and errors share alertUsed, so two alerts of either kind exhaust the cap
            // for both.
            if (DebugOn || alertUsed < AlertCap) { alertUsed++; Raw.LogWarning(data); }
        }
        public void LogError(object data)
        {
            if (Raw == null) { return; }
            if (DebugOn || alertUsed < AlertCap) { alertUsed++; Raw.LogError(data); }
        }
    }
}
