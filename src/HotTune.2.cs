/*
 * Lets settings be changed while the game runs by reading hot-tune.txt from the plugin folder into
 * public static fields that other code reads directly. Poll is meant to be called repeatedly; it
 * throttles itself to one check per 250 ms and re-reads the file only on the first successful
 * check or when its last-write time changes. Apply then parses the lines into the fields. It
 * changes only keys that are present and valid, so a key removed from the file keeps its last
 * applied value rather than returning to its default. It logs the full state on the first load and
 * only the changed keys afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DSPMolecularHub {
    // 在线调参：游戏运行期间热加载，改完即生效，无需重启。
    // 文件：插件目录下的 hot-tune.txt（缺失则用编译期默认值）。
    // 语法：每行 key = value（开关 0/1 true/false on/off；数值为整数；# 或 ; 开头为注释）；
    // 每 250 ms 检测一次修改时间，变化即解析并自动套用：
    //
    // 【调试开关】
    //   debug        调试窗口开关。
    //   drive        分拣器选股算法：vanilla = 原版 / mod = Mod（也收 0/1）。默认 vanilla。
    //   rebalance    产物配额重平衡：true 开启 / false 关闭。默认 true。
    //   chain        自跑 49.5/s 下一级规划：true 开启 / false 关闭。默认 true。
    //   insertFix    放入侧交付拦截：true 开 / false 关。默认 true（键 stackfix 同样作用于此开关）。
    //   copyPaste    蓝图抄底：true 开 / false 关。默认 true。
    //   animFix      分拣器动画补齐：true 开 / false 原版。默认 true。
    //   powerFix     分拣器能量保障：true 开 / false 原版。默认 false。
    //   probeAnim    【探针】动画探针。默认 false。
    //   probeIns     【探针】插入探针。默认 false。
    //   probeStats   【探针】统计 I/O 探针。默认 false。
    //   exportIntermediates 中间产物输出。默认 true。
    //
    // 【调试参数】
    //   tick         调度器总开关（1/0 或 true/false）。默认开启。
    //   holdMul      入仓容量倍数阈值（≥1）。默认 4。
    //   holdFloor    入仓阈值下限（≥0）。默认 4。
    //   busCap       大总线预留对照上限（≥1）。默认 2000。
    //   productCap   永久产物上限（≥1）。默认 60。
    //   chainReserve 自跑 49.5/s 级：最少库存下限（≥1）。默认 4。
    //   requestMul   到达地请求量倍数（≥1）。默认 4。
    //   requestFloor 到达地请求量下限（≥0），0=不设下限。默认 50。
    //   slotspeed    大包传送速度（≥1）。默认 10000。
  static class HotTune {
    // 调试开关（true/false 或 0/1）
    public static bool TickEnabled = true;               // tick：调度器总开关
    public static bool VanillaDrive = true;              // 分拣器方针：drive = vanilla（原版）
    public static bool Rebalance = true;                 // 产物配额重平衡
    public static bool Chain = true;                     // 自跑 49.5/s 下一级规划
    public static bool InsertFix = true;                 // 分拣器插入侧交付拦截
    public static bool CopyPaste = true;                 // copypaste：蓝图抄底复制
    public static bool AnimFix = true;                   // animFix：分拣器动画补齐
    public static bool PowerFix = false;                 // powerFix：分拣器能量保障
    // 探针开关（默认关）
    public static bool ProbeAnim = false;                // probeAnim：动画探针
    public static bool ProbeIns = false;                 // probeIns：插入探针
    public static bool ExportIntermediates = true;       // exportIntermediates：中间产物输出

        public static bool ProbeStats = false;               // probeStats：统计 I/O 探针（0=原版，1=ports）

    public static int HoldMul = 4;                       // holdMul：入仓容量倍数阈值
    public static int HoldFloor = 4;                     // holdFloor：入仓阈值下限
    public static int ProductCap = 60;                   // productCap：永久产物上限
    public static int ChainReserve = 4;                  // chainReserve：自跑 49.5/s 级最少库存下限
    public static int BusCap = 2000;                     // busCap：大总线预留对照上限

    public static int SlotSpeedInt = 10000;              // slotspeed：大包传送速度
    public static int RequestMul = 4;                    // requestMul：到达地请求量倍数
    public static int RequestFloor = 50;                 // requestFloor：到达地请求量下限

    /// <summary>
    /// Last-write time of the version last read; compared with the file's current time to detect
    /// edits.
    /// </summary>
    private static DateTime lastWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Earliest time the next check may run; set before the try block, so a check that throws still
    /// waits the full 250 ms.
    /// </summary>
    private static DateTime nextPollUtc = DateTime.MinValue;
    /// <summary>
    /// Set once and never cleared, so the missing-file notice appears a single time per session
    /// even if the file comes and goes.
    /// </summary>
    private static bool absentLogged;
    /// <summary>
    /// Forces the first read to apply even if the file's timestamp happens to equal the stored one,
    /// and marks that read for the full "loaded" log line.
    /// </summary>
    private static bool firstPoll = true;

    /// <summary>
    /// Rebuilt on every access from Plugin.PluginDir rather than cached.
    /// </summary>
    public static string FilePath { get { return Path.Combine(Plugin.PluginDir, "hot-tune.txt"); } }

    // 每 250 毫秒至多检一次；文件修改时间变化即解析并应用（首次检测即生效）。
    public static void Poll() {
      var now = DateTime.UtcNow;
      if (now < nextPollUtc) return;
      nextPollUtc = now.AddMilliseconds(250);
      try {
        // A missing file leaves all fields as they are, whether those are defaults or values from
        // an earlier load.
        if (!File.Exists(FilePath)) {
          if (!absentLogged) {
            absentLogged = true;
            Plugin.Log.LogTune("[hot-tune] 未发现 " + FilePath + " —— 使用编译期默认值；写入该文件即可在线调参，无需重启游戏。");
          }
          return;
        }
        var w = File.GetLastWriteTimeUtc(FilePath);
        if (!firstPoll && w == lastWriteUtc) return;
        // The file is read before the timestamp and the first-poll flag are stored, so a read
        // that throws is retried on the next poll.
        string[] lines = File.ReadAllLines(FilePath);
        lastWriteUtc = w;
        bool first = firstPoll;
        firstPoll = false;
        Apply(lines, first);
      } catch (Exception ex) {
        Plugin.Log.LogWarning("[hot-tune] 读取失败：" + ex.Message);
      }
    }
    /// <summary>
    /// Lines are applied in order, so a key that appears twice ends with its last valid value; for
    /// example, holdMul = 6 followed by holdMul = 8 leaves 8, though both changes are logged.
    /// </summary>
    static void Apply(string[] lines, bool first) {
      var changed = new List<string>();
      var unknown = new List<string>();
      foreach (var raw in lines) {
        if (raw == null) continue;
        var line = raw.Trim();
        // Blank lines and lines starting with # or ; are skipped after trimming, so indented
        // comments are ignored too.
        if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
        int eq = line.IndexOf('=');
        // Skips lines with no '=' (eq is -1) and lines with an empty key (eq is 0); the split uses
        // the first '=', so any later '=' stays part of the value.
        if (eq <= 0) continue;
        // Keys are lowercased, so holdMul, HOLDMUL and holdmul all match; values are not
        // lowercased, and the parsers handle case themselves.
        string key = line.Substring(0, eq).Trim().ToLowerInvariant();
        string val = line.Substring(eq + 1).Trim();
        if (val.Length == 0) continue;
        switch (key) {
          // Each case changes the field and records it only if the value parses and differs from
          // the current one. Unparsable or out-of-range values are dropped silently and are not
          // listed as unknown.
          case "tick":         if (TryBool(val, out var tk) && tk != TickEnabled) { TickEnabled = tk; changed.Add("tick=" + (tk ? 1 : 0)); } break;
          case "debug":     if (TryBool(val, out var b)  && b  != HubWindow.DebugEnabled)  { HubWindow.DebugEnabled  = b;  changed.Add("debug="    + (b  ? 1 : 0)); } break;
          case "drive":     if (TryDrive(val, out var d) && d  != VanillaDrive)          { VanillaDrive              = d; changed.Add("drive="    + (d ? "vanilla" : "mod")); } break;
          case "rebalance": if (TryBool(val, out var r)  && r  != Rebalance)             { Rebalance              = r; changed.Add("rebalance=" + (r ? 1 : 0)); } break;
          case "chain":     if (TryBool(val, out var c)  && c  != Chain)                 { Chain                  = c; changed.Add("chain="     + (c ? 1 : 0)); } break;
          case "exportintermediates": if (TryBool(val, out var ei) && ei != ExportIntermediates) { ExportIntermediates = ei; changed.Add("exportIntermediates=" + (ei ? 1 : 0)); } break;
          // Range checks reject rather than clamp: holdMul = 0 fails m >= 1, so the previous
          // HoldMul stays in effect.
          case "holdmul":      if (TryInt(val, out var m)  && m  >= 1 && m  != HoldMul)      { HoldMul                = m;   changed.Add("holdMul="     + m); } break;
          case "holdfloor":    if (TryInt(val, out var fl) && fl >= 0 && fl != HoldFloor)     { HoldFloor              = fl;  changed.Add("holdFloor="   + fl); } break;
          case "productcap":   if (TryInt(val, out var pc) && pc >= 1 && pc != ProductCap)     { ProductCap             = pc;  changed.Add("productCap="  + pc); } break;
          case "chainreserve": if (TryInt(val, out var cr) && cr>= 1 && cr != ChainReserve)    { ChainReserve           = cr;  changed.Add("chainReserve="+ cr); } break;
          case "probestats": if (TryBool(val, out var ps) && ps != ProbeStats) { ProbeStats = ps; changed.Add("probeStats=" + (ps ? 1 : 0)); } break;
          case "slotspeed":    if (TryInt(val, out var ss) && ss >= 1 && ss != SlotSpeedInt)  { SlotSpeedInt           = ss;  changed.Add("slotSpeed="  + ss); } break;
          case "buscap":       if (TryInt(val, out var bc) && bc >= 1 && bc != BusCap)         { BusCap                 = bc;  changed.Add("busCap="     + bc); } break;
          case "requestmul":   if (TryInt(val, out var qm) && qm >= 1 && qm != RequestMul)     { RequestMul             = qm;  changed.Add("requestMul=" + qm); } break;
          case "requestfloor": if (TryInt(val, out var qf) && qf >= 0 && qf != RequestFloor)   { RequestFloor           = qf;  changed.Add("requestFloor="+ qf); } break;
          case "animfix":      if (TryBool(val, out var af) && af != AnimFix)                     { AnimFix                = af;  changed.Add("animFix="     + (af ? 1 : 0)); } break;
          case "powerfix":     if (TryBool(val, out var pwf)&& pwf != PowerFix)                  { PowerFix               = pwf; changed.Add("powerFix="    + (pwf ? 1 : 0)); } break;
          case "probeanim":    if (TryBool(val, out var pa)  && pa  != ProbeAnim)                { ProbeAnim              = pa;  changed.Add("probeAnim="   + (pa ? 1 : 0)); } break;
          case "probeins":     if (TryBool(val, out var pi)  && pi  != ProbeIns)                 { ProbeIns               = pi;  changed.Add("probeIns="    + (pi ? 1 : 0)); } break;
          case "insertfix":
          // Both key spellings set InsertFix and both log as insertfix=, so a change made through
          // stackfix appears under the other name.
          case "stackfix":     if (TryBool(val, out var fx)  && fx  != InsertFix)              { InsertFix              = fx;  changed.Add("insertfix="   + (fx ? 1 : 0)); } break;
          case "copypaste":    if (TryBool(val, out var cp)  && cp  != CopyPaste)             { CopyPaste              = cp;  changed.Add("copypaste="  + (cp ? 1 : 0)); } break;
          default:             unknown.Add(key); break;
        }
      }
      // Built from the live fields after all lines are applied, so it shows the complete current
      // state, including keys the file does not mention.
      string state = string.Format(
        "tick={0} debug={1} drive={2} rebalance={3} chain={4} holdMul={5} holdFloor={6} productCap={7} chainReserve={8} exportIntermediates={9} slotSpeed={10} busCap={11} requestMul={12} requestFloor={13} animFix={14} powerFix={15} probeAnim={16} probeIns={17} probeStats={18} copypaste={19}",
        TickEnabled ? 1 : 0, HubWindow.DebugEnabled ? 1 : 0, VanillaDrive ? "vanilla" : "mod",
        Rebalance ? 1 : 0, Chain ? 1 : 0,
        HoldMul, HoldFloor, ProductCap, ChainReserve, ExportIntermediates ? 1 : 0, SlotSpeedInt, BusCap, RequestMul, RequestFloor, AnimFix ? 1 : 0, PowerFix ? 1 : 0, ProbeAnim ? 1 : 0, ProbeIns ? 1 : 0, ProbeStats ? 1 : 0, CopyPaste ? 1 : 0);
      // Only the first load prints the state when nothing changed; later edits that leave every
      // value the same log nothing except unknown keys.
      if (first) Plugin.Log.LogTune("[hot-tune] 已加载 " + FilePath + " -> " + state);
      else if (changed.Count > 0) Plugin.Log.LogInfo("[hot-tune] 在线更新（无需重启游戏）：" + string.Join(", ", changed.ToArray()) + " | 当前 " + state);
      // Unknown keys are reported on every load that contains them, not just once.
      if (unknown.Count > 0) Plugin.Log.LogInfo("[hot-tune] 忽略未知键：" + string.Join(", ", unknown.ToArray()));
    }
    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so "+8" parses to 8.
    /// Thousands separators, decimals and values outside the int range fail, which leaves the
    /// setting unchanged.
    /// </summary>
    static bool TryInt(string s, out int v) {
      return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }
    /// <summary>
    /// Accepts only the exact digits 1 and 0 and the words true/false/on/off in any case. Values
    /// such as yes or 2 return false, and the caller then ignores the line.
    /// </summary>
    static bool TryBool(string s, out bool v) {
      v = false;
      if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase)) { v = true; return true; }
      if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase)) { v = false; return true; }
      return false;
    }
    // drive 既收 vanilla/mod 字符串，也收 0/1（与其他布尔键一致）。v=true = vanilla（原版）。
    static bool TryDrive(string s, out bool vanilla) {
      vanilla = false;
      if (s.Equals("vanilla", StringComparison.OrdinalIgnoreCase)) { vanilla = true; return true; }
      if (s.Equals("mod", StringComparison.OrdinalIgnoreCase))     { vanilla = false; return true; }
      // Falls back to the boolean forms, so drive = 1 or on selects vanilla and drive = 0 or off
      // selects mod.
      return TryBool(s, out vanilla);
    }
  }
}
