/*
 * Writes JSON snapshots of every registered hub to hub-debug.json in the plugin directory while
 * HotTune.Debug is on. Drive is meant to run once per logic tick. It counts ticks and writes on a
 * 300-tick cycle or after RequestSnapshot, which HotTune calls when debug is switched on.
 * BuildJson asks each hub in HubRegistry.All to append its own object through AppendDebugJson. The
 * small helpers here give those hubs shared formatting for arrays, floats and escaped strings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DSPMolecularHub
{
    /// <summary>
    /// 调试总闸（<see cref="HotTune.Debug"/>）的快照部分。
    /// 日志的开关走 <see cref="HubLog.DebugOn"/>（HubWindow.DebugEnabled）。
    /// 总闸开时每 300 个 drive tick 写一份枢纽状态 JSON；另可按请求立即写一次。
    /// 快照只在总闸开时写；关时即便有挂起请求也直接丢弃。
    /// </summary>
    internal static class HubDebug
    {
        internal const int SnapshotEveryDriveTicks = 300;

        // 总闸开关：hot-tune.txt 的 debug=。
        public static bool Enabled { get { return HotTune.Debug; } }

        public static string SnapshotPath
        {
            get
            {
                // Falls back to a bare file name, relative to the process working directory, if
                // combining with the plugin directory throws.
                try { return Path.Combine(Plugin.PluginDir, "hub-debug.json"); }
                catch { return "hub-debug.json"; }
            }
        }

        /// <summary>
        /// Advances only while debug is on and is never reset, so the 300-tick cycle resumes where
        /// it left off after debug is toggled.
        /// </summary>
        private static long driveTicks;
        private static bool pendingSnapshot;
        private static int writeFailures;

        /// <summary>请求在下一个 tick 立刻写一次快照。</summary>
        public static void RequestSnapshot() { pendingSnapshot = true; }

        /// <summary>每逻辑 tick 调一次。总闸关时丢弃挂起请求，不做事。</summary>
        public static void Drive()
        {
            // Clearing the request here means a RequestSnapshot made while debug is off never
            // fires later.
            if (!HotTune.Debug) { pendingSnapshot = false; return; }
            driveTicks++;
            // Writes when the count is 1, 301, 601 and so on, so the very first debug tick after
            // load writes at once.
            if (!pendingSnapshot && (driveTicks % SnapshotEveryDriveTicks) != 1) return;
            pendingSnapshot = false;
            try { WriteSnapshot(); writeFailures = 0; }
            catch (Exception ex)
            {
                // Counts consecutive failures, and a success resets it. Only the first three in a
                // row are warned about, and HubLog's alert cap can cut that further when debug is
                // off.
                writeFailures++;
                if (writeFailures <= 3)
                    Plugin.Log.LogWarning("[dbg] 写枢纽调试快照失败（第 " + writeFailures + " 次）：" + ex.Message);
            }
        }

        /// <summary>把已登记枢纽的状态写成 JSON。</summary>
        public static void WriteSnapshot()
        {
            if (!HotTune.Debug) return;
            var sb = new StringBuilder(16 * 1024);
            BuildJson(sb);
            var path = SnapshotPath;
            // Writes UTF-8 without a byte-order mark and overwrites the whole file each time.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            Plugin.Log.LogInfo("[dbg] 枢纽调试快照 -> " + path + "（" + sb.Length + " 字节，" + HubRegistry.All.Count + " 台枢纽）");
        }

        // ---------------- JSON ----------------

        private static void BuildJson(StringBuilder sb)
        {
            sb.Append("{\"version\":\"").Append(HubConst.VERSION)
              .Append("\",\"build\":\"").Append(HubConst.BuildStamp)
              .Append("\",\"storageMode\":").Append(HubConst.StorageMode ? "true" : "false");
            sb.Append(",\"hubs\":[");
            var all = HubRegistry.All;
            bool first = true;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                // Skips empty entries and hubs with no positive entity id. The first flag keeps
                // commas only between objects that were actually written.
                if (c == null || c.entityId <= 0) continue;
                if (!first) sb.Append(',');
                first = false;
                // A hub that throws is written as a small object with its id and escaped message,
                // so the other hubs still appear in the file.
                try { c.AppendDebugJson(sb); }
                catch (Exception ex)
                {
                    sb.Append("{\"entityId\":").Append(c.entityId).Append(",\"error\":\"").Append(Escape(ex.Message)).Append("\"}");
                }
            }
            sb.Append("]}");
        }

        internal static void AppendIntArray(StringBuilder sb, int[] array)
        {
            if (array == null) { sb.Append("null"); return; }
            sb.Append('[');
            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(array[i]);
            }
            sb.Append(']');
        }

        internal static void AppendFloat(StringBuilder sb, float value)
        {
            // "R" with the invariant culture gives a round-trippable value that uses '.' as the
            // decimal separator whatever the system locale is.
            sb.Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        internal static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
