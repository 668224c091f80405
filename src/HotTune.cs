/*
 * Holds the live tuning values that other code reads as static fields, and reloads them from a
 * KEY=VALUE text file in the plugin directory while the game runs. Poll is meant to be called
 * repeatedly. It throttles itself to one file check per 250 ms, rereads the file only when its
 * last-write time changes, and hands the lines to Apply. Apply parses each line, updates only the
 * fields whose value differs, and logs the changes and any unrecognised keys. Switching the debug
 * key also flips HubWindow.DebugEnabled, which decides whether HubLog writes info lines at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DSPMolecularHub
{
    /// <summary>
    /// 在线调参：在插件目录放一个 hot-tune.txt（KEY=VALUE，每行一项，# 或 ; 开头是注释）。
    /// 改完存盘，约 0.25s 后生效，无需重启游戏，也无需重编这个 dll。
    /// 未知键会被记进 BepInEx 日志，拼写错一眼就能发现。
    /// </summary>
    internal static class HotTune
    {
        /// <summary>
        /// The start values below apply until the file supplies a key. Removing a key from the file
        /// later does not restore its start value; the last applied value stays.
        /// </summary>
        public static bool TickEnabled = true;
        public static bool VanillaDrive = true;      // 保持原版轨道驱动
        public static bool Rebalance = true;         // 出产/泵/直出余量一并治理
        public static bool Chain = true;             // 链式多线（配额未到上限即开机）
        public static int HoldMul = 4;               // 暂存口 = 驻留上限 × HoldMul
        public static int HoldFloor = 4;
        public static int ProductCap = 60;           // 出产量上限（每中间品静态配额夹的绝对天花板）
        public static int ChainReserve = 4;          // 链式多线：上层中间带的保留小倍数
        public static bool ExportIntermediates = true; // 产物量回流到汇总

        /// <summary>
        /// Both start from the HubConst values. Speed is scaled 10000 per 1.00×, so slotSpeed=15000
        /// means 1.5×.
        /// </summary>
        public static int SlotSpeedInt = HubConst.SlotSpeedInt;      // 1.00× = 10000
        public static int BusCap = HubConst.BusCapPerItem;             // 总线驻留=总线预约的绝对天花板
        public static int RequestMul = 4;                // 总线：base 需求 = provided × 本倍数 × 配方种类数
        public static int RequestFloor = 50;             // 每种基础原料需求的最小值
        public static bool InsertFix = true;
        public static bool CopyPaste = true;         // 框体常驻 [复制][粘贴]
        public static bool AnimFix = true;           // 转速/产线进度用插值
        public static bool PowerFix = false;
        public static bool ProbeAnim = false;        // 枢纽动画子系统只读探针；默认关闭
        public static bool ProbeIns = false;
        public static bool ProbeStats = false;
        public static bool SelfTest = false;        // 自检：在本地行星造一台枢纽并投料
        public static bool Debug = false;           // 调试总闸：开=详细日志+探针+定时快照；关=只保留必要提示
        public static bool Stack = true;            // 枢纽可叠起来

        /// <summary>
        /// Recomputed on every access from Plugin.PluginDir, so Poll always checks the current
        /// plugin directory.
        /// </summary>
        public static string FilePath => Path.Combine(Plugin.PluginDir, "hot-tune.txt");

        /// <summary>
        /// Starts at MinValue so the first read can never be skipped as unchanged; firstPoll forces
        /// the first load regardless.
        /// </summary>
        private static DateTime lastWriteUtc = DateTime.MinValue;
        private static DateTime nextPollUtc = DateTime.MinValue;
        private static bool firstPoll = true;
        /// <summary>
        /// Set once and never cleared, so the missing-file notice is logged at most once per
        /// session, even if the file is deleted after having existed.
        /// </summary>
        private static bool absentLogged;

        // ---- 轮询（内部节流到 ~0.25s） ----
        public static void Poll()
        {
            var now = DateTime.UtcNow;
            if (now < nextPollUtc) return;
            // The next deadline is set before any file access, so a poll that throws still waits
            // 250 ms before the next attempt.
            nextPollUtc = now.AddMilliseconds(250);
            try
            {
                if (!File.Exists(FilePath))
                {
                    if (!absentLogged)
                    {
                        absentLogged = true;
                        Plugin.Log.LogTune("[hot-tune] 未发现 " + FilePath
                                           + " —— 使用编译期默认值；写入该文件即可在线调参，无需重启游戏。");
                    }
                    return;
                }
                var wt = File.GetLastWriteTimeUtc(FilePath);
                // A save that leaves the write time unchanged is not picked up. The first
                // successful poll loads whatever the time is.
                if (!firstPoll && wt == lastWriteUtc) return;
                // Read before the write time is stored, so a read that throws is retried next poll.
                string[] lines = File.ReadAllLines(FilePath);
                lastWriteUtc = wt;
                // Captured before the flag is cleared, so Apply knows to log the full state line
                // instead of only the changes.
                bool first = firstPoll;
                firstPoll = false;
                Apply(lines, first);
            }
            catch (Exception e)
            {
                // The catch covers the existence check, the timestamp, the read and Apply. The
                // warning goes through HubLog's capped alert budget.
                Plugin.Log.LogWarning("[hot-tune] 读取失败：" + e.Message);
            }
        }

        private static void Apply(string[] lines, bool first)
        {
            var changed = new List<string>();
            var unknown = new List<string>();
            foreach (var raw in lines)
            {
                // A null entry is treated as a blank line and skipped.
                var line = raw == null ? "" : raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                int eq = line.IndexOf('=');
                // eq <= 0 drops lines that have no '=' and lines that start with '=', since those
                // have no key.
                if (eq <= 0) continue;
                // Keys are case-insensitive: "HoldMul = 8" becomes key holdmul with value 8.
                var key = line.Substring(0, eq).Trim().ToLowerInvariant();
                var val = line.Substring(eq + 1).Trim();
                // An empty value keeps the current setting.
                if (val.Length == 0) continue;

                // Each matched case ends with continue, which skips the unknown-key list. A known
                // key with an unparsable or out-of-range value is therefore dropped silently
                // rather than reported. When a key repeats, each occurrence is applied in file
                // order, so the last valid one wins.
                switch (key)
                {
                    // 控制类
                    case "tick":
                        if (TryBool(val, out var tick) && tick != TickEnabled) { TickEnabled = tick; changed.Add("tick=" + (tick ? 1 : 0)); }
                        continue;
                    case "drive":
                        // drive accepts vanilla or mod, or any boolean form, where true means
                        // vanilla.
                        if (TryDrive(val, out var vanilla) && vanilla != VanillaDrive)
                        { VanillaDrive = vanilla; changed.Add("drive=" + (vanilla ? "vanilla" : "mod")); }
                        continue;
                    case "rebalance":
                        if (TryBool(val, out var rebalance) && rebalance != Rebalance) { Rebalance = rebalance; changed.Add("rebalance=" + (rebalance ? 1 : 0)); }
                        continue;
                    case "chain":
                        if (TryBool(val, out var chain) && chain != Chain) { Chain = chain; changed.Add("chain=" + (chain ? 1 : 0)); }
                        continue;
                    // 整数类
                    case "holdmul":
                        // holdMul, productCap, chainReserve, slotSpeed, busCap and requestMul must
                        // be above zero; holdFloor and requestFloor may be zero.
                        if (TryInt(val, out var holdMul) && holdMul > 0 && holdMul != HoldMul) { HoldMul = holdMul; changed.Add("holdMul=" + holdMul); }
                        continue;
                    case "holdfloor":
                        if (TryInt(val, out var holdFloor) && holdFloor >= 0 && holdFloor != HoldFloor) { HoldFloor = holdFloor; changed.Add("holdFloor=" + holdFloor); }
                        continue;
                    case "productcap":
                        if (TryInt(val, out var productCap) && productCap > 0 && productCap != ProductCap) { ProductCap = productCap; changed.Add("productCap=" + productCap); }
                        continue;
                    case "chainreserve":
                        if (TryInt(val, out var chainReserve) && chainReserve > 0 && chainReserve != ChainReserve) { ChainReserve = chainReserve; changed.Add("chainReserve=" + chainReserve); }
                        continue;
                    case "exportintermediates":
                        if (TryBool(val, out var exportIntermediates) && exportIntermediates != ExportIntermediates) { ExportIntermediates = exportIntermediates; changed.Add("exportIntermediates=" + (exportIntermediates ? 1 : 0)); }
                        continue;
                    case "slotspeed":
                        if (TryInt(val, out var slotSpeed) && slotSpeed > 0 && slotSpeed != SlotSpeedInt) { SlotSpeedInt = slotSpeed; changed.Add("slotSpeed=" + slotSpeed); }
                        continue;
                    case "buscap":
                        if (TryInt(val, out var busCap) && busCap > 0 && busCap != BusCap) { BusCap = busCap; changed.Add("busCap=" + busCap); }
                        continue;
                    case "requestmul":
                        if (TryInt(val, out var requestMul) && requestMul > 0 && requestMul != RequestMul) { RequestMul = requestMul; changed.Add("requestMul=" + requestMul); }
                        continue;
                    case "requestfloor":
                        if (TryInt(val, out var requestFloor) && requestFloor >= 0 && requestFloor != RequestFloor) { RequestFloor = requestFloor; changed.Add("requestFloor=" + requestFloor); }
                        continue;
                    // 开关类
                    case "insertfix":
                    // stackfix is an alias that sets the same InsertFix flag and is logged as
                    // insertfix.
                    case "stackfix":
                        if (TryBool(val, out var insertFix) && insertFix != InsertFix) { InsertFix = insertFix; changed.Add("insertfix=" + (insertFix ? 1 : 0)); }
                        continue;
                    case "copypaste":
                        if (TryBool(val, out var copyPaste) && copyPaste != CopyPaste) { CopyPaste = copyPaste; changed.Add("copypaste=" + (copyPaste ? 1 : 0)); }
                        continue;
                    case "animfix":
                        if (TryBool(val, out var animFix) && animFix != AnimFix) { AnimFix = animFix; changed.Add("animFix=" + (animFix ? 1 : 0)); }
                        continue;
                    case "powerfix":
                        if (TryBool(val, out var powerFix) && powerFix != PowerFix) { PowerFix = powerFix; changed.Add("powerFix=" + (powerFix ? 1 : 0)); }
                        continue;
                    case "probeanim":
                        if (TryBool(val, out var probeAnim) && probeAnim != ProbeAnim) { ProbeAnim = probeAnim; changed.Add("probeAnim=" + (probeAnim ? 1 : 0)); }
                        continue;
                    case "probeins":
                        if (TryBool(val, out var probeIns) && probeIns != ProbeIns) { ProbeIns = probeIns; changed.Add("probeIns=" + (probeIns ? 1 : 0)); }
                        continue;
                    case "probestats":
                        if (TryBool(val, out var probeStats) && probeStats != ProbeStats) { ProbeStats = probeStats; changed.Add("probeStats=" + (probeStats ? 1 : 0)); }
                        continue;
                    case "selftest":
                        if (TryBool(val, out var selfTest) && selfTest != SelfTest)
                        {
                            SelfTest = selfTest;
                            changed.Add("selftest=" + (selfTest ? 1 : 0));
                            // LogInfo only prints while HubWindow.DebugEnabled is on, so this
                            // notice appears only in debug mode.
                            Plugin.Log.LogInfo(selfTest
                                ? "[P0-TEST] 自检已打开：将在本地行星自动建造一台枢纽并投料观察。"
                                : "[P0-TEST] 自检已关闭。");
                        }
                        continue;
                    case "debug":
                        if (TryBool(val, out var debug) && debug != Debug)
                        {
                            Debug = debug;
                            // This is set before the LogInfo below. Turning debug on makes the
                            // "opened" line visible, while turning it off silences the "closed"
                            // line because DebugOn is already false.
                            HubWindow.DebugEnabled = debug;    // 调试标签可见性跟随
                            changed.Add("debug=" + (debug ? 1 : 0));
                            // Asks HubDebug to write a snapshot on its next Drive tick instead of
                            // waiting for the 300-tick cycle.
                            if (debug) HubDebug.RequestSnapshot();
                            Plugin.Log.LogInfo(debug ? "[dbg] 调试总闸已打开：详细日志 + 自检探针 + 每 300 tick 写枢纽状态快照。"
                                                  : "[dbg] 调试总闸已关闭。");
                        }
                        continue;
                    case "stack":
                        if (TryBool(val, out var stack) && stack != Stack)
                        {
                            Stack = stack;
                            changed.Add("stack=" + (stack ? 1 : 0));
                        }
                        continue;
                }
                // Reached only when no case matched the key.
                unknown.Add(key);
            }
            // Built on every Apply, even when nothing changed, because the first-load branch needs
            // it.
            var state = string.Format(
                "tick={0} debug={1} drive={2} rebalance={3} chain={4} holdMul={5} holdFloor={6} productCap={7} chainReserve={8} exportIntermediates={9} slotSpeed={10} busCap={11} requestMul={12} requestFloor={13} animFix={14} powerFix={15} probeAnim={16} probeIns={17} probeStats={18} copypaste={19} stack={20}",
                TickEnabled ? 1 : 0, Debug ? 1 : 0,
                VanillaDrive ? "vanilla" : "mod", Rebalance ? 1 : 0, Chain ? 1 : 0,
                HoldMul, HoldFloor, ProductCap, ChainReserve, ExportIntermediates ? 1 : 0, SlotSpeedInt, BusCap, RequestMul, RequestFloor,
                AnimFix ? 1 : 0, PowerFix ? 1 : 0, ProbeAnim ? 1 : 0, ProbeIns ? 1 : 0, ProbeStats ? 1 : 0, CopyPaste ? 1 : 0, Stack ? 1 : 0);
            if (first)
            {
                // Needed on first load because the debug case only runs when the file value
                // differs from the current one. A file with debug=0, or no debug key at all, would
                // otherwise leave the window flag untouched.
                HubWindow.DebugEnabled = Debug;      // 首次加载也同步调试标签可见性
                // LogTune lets exactly one line through without debug, so this first-load echo is
                // normally visible.
                Plugin.Log.LogTune("[hot-tune] 已加载 " + FilePath + " -> " + state);
            }
            else if (changed.Count > 0)
            {
                // After the first load, a file change that alters nothing logs nothing. Changes
                // use LogInfo, so they show only in debug mode.
                Plugin.Log.LogInfo("[hot-tune] 在线更新（无需重启游戏）："
                                   + string.Join(", ", changed.ToArray()) + " | 当前 " + state);
            }
            if (unknown.Count > 0)
                Plugin.Log.LogInfo("[hot-tune] 忽略未知键：" + string.Join(", ", unknown.ToArray()));
        }

        private static bool TryInt(string s, out int v)
        {
            // NumberStyles.Integer accepts surrounding whitespace and a leading sign, and rejects
            // thousands separators and decimals. A value outside the int range returns false.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        private static bool TryBool(string s, out bool v)
        {
            v = false;
            // Accepts an exact "1" or "0", plus true/on and false/off in any case. Other words
            // such as "yes" return false and leave the field unchanged.
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)
                         || s.Equals("on", StringComparison.OrdinalIgnoreCase)) { v = true; return true; }
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)
                         || s.Equals("off", StringComparison.OrdinalIgnoreCase)) { v = false; return true; }
            return false;
        }

        private static bool TryDrive(string s, out bool vanilla)
        {
            vanilla = false;
            if (s.Equals("vanilla", StringComparison.OrdinalIgnoreCase)) { vanilla = true; return true; }
            if (s.Equals("mod", StringComparison.OrdinalIgnoreCase)) { vanilla = false; return true; }
            // The fallback makes drive=1 mean vanilla and drive=0 mean mod.
            return TryBool(s, out vanilla);     // drive=1/0 也认
        }
    }
}
