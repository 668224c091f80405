/*
 * Stores hub data as a JSON trailer appended after the game's own save bytes, holding one section
 * per planet inside a single TrailerFile. Saving merges the new planet section into the previous
 * trailer (the cached one or one read back from disk), appends the whole trailer again, patches
 * the header's total-length field, then re-reads it and rolls back on mismatch. Because
 * HubRegistry saves one planet per call, a file can hold several trailers, each a superset of the
 * previous; reading scans backwards so the newest wins. BeginLoad fills pending and loaded,
 * HubRegistry.ApplySaved pulls sections via PendingSection, and a successful save clears pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 把枢纽数据写进存档文件尾部，作为一段带标记与长度的**附加段**，
    /// 不接入框架自己的存档序列化。
    ///
    /// 段格式（均为小端）：
    ///   [框架存档内容][JSON 负载 UTF-8][负载长度 int32][标记 "MHUBTRL1"(8B)]
    /// 写入后同时更新头部记录的文件总长。读取时只在文件末尾 4MB 窗口内
    /// 从后向前找标记。
    /// </summary>
    internal static class HubSaveStore
    {
        /// <summary>附加段读取结果：某一颗星球的枢纽数据集合</summary>
        [Serializable]
        internal class PlanetSection
        {
            /// <summary>星球 index</summary>
            public int planetIndex = -1;
            /// <summary>配对指纹：星系种子 + 星球索引</summary>
            public string key = "";
            /// <summary>本星球上的全部枢纽快照</summary>
            public List<HubRegistry.HubSave> hubs = new List<HubRegistry.HubSave>();
        }

        /// <summary>整份附加段的外壳（按星球分段，多星球共存互不覆盖）</summary>
        [Serializable]
        internal class TrailerFile
        {
            /// <summary>段格式版本</summary>
            public int version = 2;
            /// <summary>各星球的枢纽快照</summary>
            public List<PlanetSection> planets = new List<PlanetSection>();
        }

        /// <summary>标记（8 字节 ASCII）</summary>
        private const string TrailerMagic = "MHUBTRL1";
        /// <summary>只在文件尾部这一段里找标记</summary>
        private const int TrailerScanWindow = 4 * 1024 * 1024;
        /// <summary>头部存储的“文件总长”字段偏移</summary>
        private const int HeaderLengthOffset = 6;

        /// <summary>读档时暂存的附加段</summary>
        private static TrailerFile pending;
        /// <summary>暂存段所属的存档文件路径（暂存被清空后据此补读）</summary>
        private static string pendingPath;
        /// <summary>最近一次成功读到的附加段（同一会话的连续存档可直接复用，避免每次都整体重读）</summary>
        private static TrailerFile loaded;
        /// <summary>最近一次成功读到的附加段所属的存档文件路径</summary>
        private static string loadedPath;

        /// <summary>是否仍有未套用段。</summary>
        internal static bool HasPending { get { return pending != null; } }

        /// <summary>根据框架传入的存档名解析出磁盘路径（可带子文件夹层级）。</summary>
        internal static string SaveFilePath(string saveName)
        {
            try
            {
                if (string.IsNullOrEmpty(saveName)) { return null; }
                // With GameSave.AllowRecursive the path-preserving validator is used, so save
                // names in subfolders keep their folder part.
                string valid = GameSave.AllowRecursive ? CommonUtils.ValidPathedFileName(saveName) : CommonUtils.ValidFileName(saveName);
                return GameConfig.gameSaveFolder + valid + GameSave.saveExt;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("解析存档路径失败：" + ex.Message); return null; }
        }

        /// <summary>读档开始前调用：直接从存档文件尾部读出附加段。</summary>
        internal static void BeginLoad(string saveName)
        {
            // All cached state is reset first so a trailer from an earlier save cannot be applied
            // to this one.
            pending = null;
            pendingPath = null;
            loaded = null;
            loadedPath = null;
            try
            {
                string path = SaveFilePath(saveName);
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) { return; }
                TrailerFile file = ReadTrailer(path);
                // A trailer with no planet sections leaves pending null, so HasPending stays
                // false.
                if (file == null || file.planets == null || file.planets.Count == 0) { return; }
                pending = file;
                pendingPath = path;
                loaded = file;
                loadedPath = path;
                Plugin.Log.LogInfo("存档附加数据已读到：" + file.planets.Count + " 个星球段（" + System.IO.Path.GetFileName(path) + "）。");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("读取存档附加数据失败：" + ex.Message); }
        }

        /// <summary>读档流程结束后的收尾日志</summary>
        internal static void EndLoad()
        {
            if (pending != null && pending.planets != null)
            {
                Plugin.Log.LogInfo("读档附加数据解析完成：" + pending.planets.Count + " 个星球段。");
            }
        }

        /// <summary>取待套用段里指定星球的那一份（必要时按读档源路径补读一次）。</summary>
        internal static PlanetSection PendingSection(int planetIndex)
        {
            // After a save has cleared pending, the trailer is read again from the load path,
            // since pendingPath is kept.
            if (pending == null && !string.IsNullOrEmpty(pendingPath)) { pending = ReadTrailer(pendingPath); }
            if (pending == null || pending.planets == null) { return null; }
            for (int i = 0; i < pending.planets.Count; i++)
            {
                PlanetSection s = pending.planets[i];
                if (s != null && s.planetIndex == planetIndex) { return s; }
            }
            return null;
        }

        /// <summary>把一段枢纽数据附加到刚生成的存档文件尾部。</summary>
        internal static bool SaveTrailer(string savePath, PlanetSection section)
        {
            if (string.IsNullOrEmpty(savePath) || section == null) { return false; }
            try
            {
                if (!System.IO.File.Exists(savePath)) { return false; }
                // Reusing loaded for the same path lets consecutive per-planet saves build on the
                // trailer just written without re-reading the file.
                TrailerFile file = (loaded != null && loadedPath == savePath) ? loaded : (ReadTrailer(savePath) ?? new TrailerFile());
                if (file.planets == null) { file.planets = new List<PlanetSection>(); }
                // Drops older sections with the same planet index or the same non-empty key, so
                // each planet appears once in the merged trailer.
                file.planets.RemoveAll(x => x != null && (x.planetIndex == section.planetIndex || (x.key == section.key && section.key.Length > 0)));
                file.planets.Add(section);
                string json = JsonUtility.ToJson(file);
                if (string.IsNullOrEmpty(json)) { return false; }
                bool ok = AppendTrailer(savePath, json);
                if (ok)
                {
                    loaded = file;
                    loadedPath = savePath;
                    // pending is cleared only on success; loaded now reflects exactly what was
                    // written.
                    pending = null;
                }
                return ok;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("写入存档附加数据失败：" + ex.Message); return false; }
        }

        // ------------------------------------------------------------------
        // 底层：直接读写文件尾部
        // ------------------------------------------------------------------

        /// <summary>把序列化好的枢纽状态附加到文件尾部（带自校验与回滚）。</summary>
        private static bool AppendTrailer(string path, string json)
        {
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(json);
            byte[] magic = System.Text.Encoding.ASCII.GetBytes(TrailerMagic);
            // Four-byte length of the UTF-8 payload, which may differ from the JSON's character
            // count.
            byte[] lenBytes = BitConverter.GetBytes(payload.Length);
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
            {
                long oldLen = stream.Length;
                // Files of 14 bytes or fewer are refused; the 8-byte length field at offset 6
                // alone ends at byte 14.
                if (oldLen <= 14L) { return false; }            // 不可能是一份有效的存档，拒绝改动

                // 记下旧的总长记录，自校验失败时原样回填
                byte[] oldHdr = new byte[8];
                stream.Seek(HeaderLengthOffset, System.IO.SeekOrigin.Begin);
                if (stream.Read(oldHdr, 0, 8) != 8) { return false; }
                // Only a file whose header length matches its real size is touched; an earlier
                // successful append still passes because it rewrote that field.
                if (BitConverter.ToInt64(oldHdr, 0) != oldLen) { return false; }  // 头部校验不过：整份放弃

                // 在原尾后追加 [载荷][长度][标记]，再改写头部总长记录
                stream.Seek(oldLen, System.IO.SeekOrigin.Begin);
                stream.Write(payload, 0, payload.Length);
                stream.Write(lenBytes, 0, 4);
                stream.Write(magic, 0, magic.Length);
                // Example: oldLen 1000 and a 200-byte payload give newLen 1212 (200 + 4 + 8),
                // written back at offset 6.
                long newLen = stream.Length;
                byte[] newHdr = BitConverter.GetBytes(newLen);
                stream.Seek(HeaderLengthOffset, System.IO.SeekOrigin.Begin);
                stream.Write(newHdr, 0, 8);
                // Flushed to disk before the verification read-back.
                stream.Flush(true);

                // 自校验：回读新写入的尾部与头部（失败即回滚，绝不留坏档）
                bool sane = false;
                try
                {
                    // The last 12 bytes must be the 4-byte length followed by the 8-byte marker.
                    stream.Seek(newLen - (4 + 8), System.IO.SeekOrigin.Begin);
                    byte[] tail = new byte[4 + 8];
                    if (stream.Read(tail, 0, tail.Length) == tail.Length)
                    {
                        bool magicOk = true;
                        for (int i = 0; i < 8; i++) { if (tail[4 + i] != magic[i]) { magicOk = false; break; } }
                        int tailLen = BitConverter.ToInt32(tail, 0);
                        stream.Seek(HeaderLengthOffset, System.IO.SeekOrigin.Begin);
                        byte[] total = new byte[8];
                        stream.Read(total, 0, 8);
                        long totalR = BitConverter.ToInt64(total, 0);
                        sane = magicOk && tailLen == payload.Length && totalR == newLen;
                    }
                }
                catch { sane = false; }

                if (!sane)
                {
                    try
                    {
                        stream.Seek(HeaderLengthOffset, System.IO.SeekOrigin.Begin);
                        stream.Write(oldHdr, 0, 8);   // 头部回滚到原始长度
                        // Truncates the appended bytes after the header is restored; rollback
                        // errors are swallowed and the method still returns false.
                        stream.SetLength(oldLen);
                        stream.Flush(true);
                    }
                    catch { }
                    Plugin.Log.LogWarning("存档附加数据写入后自校验失败，已回滚（存档本身未受影响）。");
                    return false;
                }
                return true;
            }
        }

        /// <summary>读出并解析附加段；没有配对数据（原版存档/旧档/损坏）时返回 null，绝不抛出。</summary>
        private static TrailerFile ReadTrailer(string path)
        {
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    long total = stream.Length;
                    // Short files give null.
                    if (total < 21L) { return null; }
                    // The window is the smaller of 4 MiB and the file length, so small files are
                    // read whole; a trailer starting before the window is not found.
                    int window = (int)Math.Min(TrailerScanWindow, total);
                    long start = total - window;
                    byte[] tail = new byte[window];
                    stream.Seek(start, System.IO.SeekOrigin.Begin);
                    int got = 0;
                    // Read may return fewer bytes than asked, so it loops until the window is full
                    // or the stream ends.
                    while (got < window)
                    {
                        int r = stream.Read(tail, got, window - got);
                        if (r <= 0) { break; }
                        got += r;
                    }
                    if (got != window) { return null; }

                    byte[] magic = System.Text.Encoding.ASCII.GetBytes(TrailerMagic);
                    // 从后向前把所有候选都试一遍：标记字节也可能偶然出现在正文里。
                    for (int pos = window - magic.Length; pos >= 12; pos--)
                    {
                        bool hit = true;
                        for (int i = 0; i < magic.Length; i++)
                        {
                            if (tail[pos + i] != magic[i]) { hit = false; break; }
                        }
                        if (!hit) { continue; }
                        int lenPos = pos - 4;
                        if (lenPos < 0) { continue; }
                        int payloadLen = BitConverter.ToInt32(tail, lenPos);
                        int payloadStart = lenPos - payloadLen;
                        if (payloadLen <= 0 || payloadStart < 0) { continue; }
                        string json;
                        try { json = System.Text.Encoding.UTF8.GetString(tail, payloadStart, payloadLen); }
                        catch { continue; }
                        // Text that does not start with '{' cannot be the serialised object and is
                        // skipped before parsing.
                        if (json.Length == 0 || json[0] != '{') { continue; }
                        TrailerFile parsed;
                        try { parsed = JsonUtility.FromJson<TrailerFile>(json); }
                        catch { continue; }
                        // The first candidate from the end that parses is returned, which is the
                        // latest appended trailer.
                        if (parsed != null) { return parsed; }
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any I/O failure is logged at info level and treated as having no trailer.
                Plugin.Log.LogInfo("未读到存档附加数据（当作旧存档）：" + ex.Message);
                return null;
            }
        }
    }
}
