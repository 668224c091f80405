/*
 * Wraps a BepInEx ManualLogSource stored in Raw and filters output by HubWindow.DebugEnabled. With
 * debug on, every call is written. With debug off, LogInfo and LogDebug drop everything, while
 * LogMessage, LogTune and the shared LogWarning/LogError path each get a small budget of lines.
 */
using BepInEx.Logging;

namespace DSPMolecularHub
{
    /// <summary>
    /// 包一层 BepInEx.Logging.ManualLogSource 做日志分流。
    /// 总闸（HubWindow.DebugEnabled）关闭时：Info/Debug 静默；加载回显、调参回显、警告/错误各有少量保底条数；
    /// 打开时全量写入。
    /// </summary>
    internal sealed class HubLog
    {
        internal static ManualLogSource Raw;
        /// <summary>
        /// The counters grow on every write, including writes made while debug is on, and are never
        /// reset. A budget spent in debug mode is therefore gone after debug is switched off.
        /// </summary>
        private static int loadUsed, tuneUsed, alertUsed;
        /// <summary>
        /// Warnings and errors share alertUsed, so only two of them in total get through without
        /// debug.
        /// </summary>
        private const int LoadCap = 2, TuneCap = 1, AlertCap = 2;
        /// <summary>
        /// If reading the window flag throws, the flag is treated as off.
        /// </summary>
        internal static bool DebugOn { get { try { return HubWindow.DebugEnabled; } catch { return false; } } }
        public void LogInfo(object data) { if (Raw != null && DebugOn) Raw.LogInfo(data); }
        public void LogDebug(object data) { if (Raw != null && DebugOn) Raw.LogDebug(data); }
        /// <summary>
        /// LogMessage and LogTune write at info level on the underlying source.
        /// </summary>
        public void LogMessage(object data) { if (Raw != null && (DebugOn || loadUsed < LoadCap)) { loadUsed++; Raw.LogInfo(data); } }
        public void LogTune(object data) { if (Raw != null && (DebugOn || tuneUsed < TuneCap)) { tuneUsed++; Raw.LogInfo(data); } }
        public void LogWarning(object data) { if (Raw != null && (DebugOn || alertUsed < AlertCap)) { alertUsed++; Raw.LogWarning(data); } }
        public void LogError(object data) { if (Raw != null && (DebugOn || alertUsed < AlertCap)) { alertUsed++; Raw.LogError(data); } }
    }
}
