/*
 * Keeps the mod's per-planet hub data in an extra block appended to the save file, after the
 * length that the file header records at offset 6. TrailerFile holds every planet's hubs as flat
 * parallel arrays that Unity's JsonUtility can serialize. BuildSection cuts one planet's hubs out
 * of those arrays, and RemoveSection followed by AppendSection replaces one planet's data. On
 * load, BeginLoad reads the newest block into static state and PendingSection hands out sections
 * per planet. On save, SaveTrailer merges one section into that state and serializes it;
 * AppendTrailer then writes the block, checks it and rolls the file back if the check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace DSPMolecularHub
{
    // ============================================================
    // 自己的存档附加数据
    //
    // 枢纽们的配方、缓冲区等等写进 .dsv 尾部的 trailer 区：游戏读档只读到 headerLen 为止，
    // headerLen 之后追加的字节游戏读不到，也不影响游戏正式字段。
    //
    // trailer 区格式（存档尾部，从后往前读）:
    //   [ JSON 负载 (UTF-8) ][ payloadLen (4字节, LE) ]["MHUBTRL1" (8字节 ASCII)]
    //   + 头部 6..14 的 Int64 = 本次写完之后整文件总长，写完回头自动改。
    //
    // 为什么 payloadLen 紧贴魔数:
    //   这样从魔数往前看 4 字节就知道「负载起点 = 长度字段起点 − payloadLen」，
    //   读起来便宜。
    //
    // JSON 体格式选 [Serializable] 类 + Unity JsonUtility。
    //
    // 约定:
    //   - 没有 trailer:当作旧存档（不报错）。
    //   - MAGIC 缺失或 JSON 损了:退回空（和之前没装过模组的行为一样），**不** 截断存档。
    //   - 各星球段按需读（见 BuildSection）。
    //   - 追加前先校验文件长度等于头部 int64，不一致就不写。
    // ============================================================
    internal static class HubSaveStore
    {
        /// <summary>
        /// Eight ASCII bytes that end every block; the reader finds a block by searching backwards
        /// for them, directly after the 4-byte payload length.
        /// </summary>
        private const string TrailerMagic = "MHUBTRL1";
        /// <summary>
        /// Only the last 4 MiB of the file are searched. A block whose payload plus its 12 bytes of
        /// length and marker is larger than this is never found, and reading returns null.
        /// </summary>
        private const int TrailerScanWindow = 4 * 1024 * 1024;
        /// <summary>
        /// Byte offset of the Int64 total-length field in the save header. The field covers bytes 6
        /// to 13, which is why AppendTrailer needs a file longer than 14 bytes.
        /// </summary>
        private const int HeaderLengthOffset = 6;

        // ---- JSON 存储体（serializable 字段） ----

        [Serializable]
        internal class TrailerFile
        {
            /// <summary>
            /// SaveTrailer sets this to 5 on every save, whatever version the loaded block had.
            /// </summary>
            public int version = 5;

            // 每星球一段。用数组 + parallel fields，JsonUtility 直接就能对位读写。
            public int[] planetIndex = new int[0];
            /// <summary>
            /// Parallel to planetIndex: entry j of both arrays belongs to the same section, and a
            /// missing key reads back as an empty string.
            /// </summary>
            public string[] key = new string[0];               // PlanetSection.key

            // parallel hub 表（同一 planetIndex）：
            public int[] hubPlanetIndex = new int[0];
            /// <summary>
            /// The hub table has one row per hub, in the order sections were appended. Row i owns
            /// hubPlanetIndex[i], hubEntityId[i] and hubBusLen[i], its recipes and slot pool ids at
            /// i*8 to i*8+7, and its feed levels at i*64 to i*64+63.
            /// </summary>
            public int[] hubEntityId = new int[0];
            public int[] hubRecipes = new int[0];   // flat 8 × hubCount
            public int[] hubSlotPoolIds = new int[0];   // flat 8 × hubCount
            public int[] hubFeedLevels = new int[0];  // flat 64 × hubCount
            /// <summary>
            /// A row's bus entries have no stored start; the start is the sum of hubBusLen over all
            /// earlier rows, so rows cannot be reordered without moving their bus entries too.
            /// </summary>
            public int[] hubBusLen = new int[0];   // 每个 hub 的总线视图长度

            // 总线视图总长度 hubTotalBus；flat bus*：长度 = hubTotalBus
            public int[] hubBusItems = new int[0];
            /// <summary>
            /// Parallel to hubBusItems; both arrays are as long as the sum of hubBusLen.
            /// </summary>
            public int[] hubBusCounts = new int[0];

            /// <summary>
            /// Counts sections by planetIndex alone; a null array counts as zero sections.
            /// </summary>
            internal int SectionCount { get { return planetIndex == null ? 0 : planetIndex.Length; } }

            // O(n)，n = 星球段数（几十），不用优化。
            private int FindSection(int sectionPlanetIndex)
            {
                // Returns the first match. SaveTrailer removes a planet's section before appending
                // it, so the blocks it writes hold one entry per planet.
                if (planetIndex == null) return -1;
                for (int i = 0; i < planetIndex.Length; i++)
                    if (planetIndex[i] == sectionPlanetIndex) return i;
                return -1;
            }

            /// <summary>按需构建某段 PlanetSection（只构建它自己的 hub 切片，不先全量展开整文件 hub 表）。</summary>
            internal PlanetSection BuildSection(int sectionPlanetIndex)
            {
                int j = FindSection(sectionPlanetIndex);
                if (j < 0) return null;

                var sec = new PlanetSection();
                sec.planetIndex = sectionPlanetIndex;
                // A key array shorter than planetIndex yields an empty key rather than an
                // exception.
                sec.key = key != null && j < key.Length ? key[j] : "";

                // bus0 is the running start of row i's bus entries, and every row advances it,
                // matching or not. Example: rows A (planet 1, bus length 3), B (planet 2, length
                // 2) and C (planet 1, length 4). Building planet 2 skips A with bus0 = 3, so B
                // reads bus entries 3 and 4, and its recipes from 8 to 15 because it is row 1.
                int bus0 = 0;
                int n = hubEntityId != null ? hubEntityId.Length : 0;
                for (int i = 0; i < n; i++)
                {
                    int len = hubBusLen != null && i < hubBusLen.Length ? hubBusLen[i] : 0;
                    // Rows past the end of hubPlanetIndex never match, so they only count toward
                    // the bus offset.
                    bool mine = hubPlanetIndex != null && i < hubPlanetIndex.Length && hubPlanetIndex[i] == sectionPlanetIndex;
                    if (!mine) { bus0 += len; continue; }

                    var h = new HubRegistry.HubSave();
                    h.entityId = hubEntityId[i];
                    h.recipes = new int[8];
                    h.slotPoolIds = new int[8];
                    h.feedLevels = new int[64];
                    for (int k = 0; k < 8; k++)
                    {
                        // Values past the end of a flat array read as 0 for recipes and slots and
                        // as -1 for feed levels. A short or null array therefore still gives
                        // full-size arrays of 8 and 64 entries.
                        h.recipes[k] = hubRecipes != null && i * 8 + k < hubRecipes.Length ? hubRecipes[i * 8 + k] : 0;
                        h.slotPoolIds[k] = hubSlotPoolIds != null && i * 8 + k < hubSlotPoolIds.Length ? hubSlotPoolIds[i * 8 + k] : 0;
                    }
                    for (int k = 0; k < 64; k++)
                        h.feedLevels[k] = hubFeedLevels != null && i * 64 + k < hubFeedLevels.Length ? hubFeedLevels[i * 64 + k] : -1;
                    // The bus arrays are sized from hubBusLen, and entries beyond the end of the
                    // flat bus arrays read as 0.
                    h.busItems = new int[len];
                    h.busCounts = new int[len];
                    for (int k = 0; k < len; k++)
                    {
                        h.busItems[k] = hubBusItems != null && bus0 + k < hubBusItems.Length ? hubBusItems[bus0 + k] : 0;
                        h.busCounts[k] = hubBusCounts != null && bus0 + k < hubBusCounts.Length ? hubBusCounts[bus0 + k] : 0;
                    }
                    bus0 += len;
                    sec.hubs.Add(h);
                }
                return sec;
            }

            /// <summary>
            /// Rebuilds every array without the planet's section entry and without the hub rows
            /// tagged with its planet index. Nothing changes when the planet has no section.
            /// </summary>
            internal void RemoveSection(int sectionPlanetIndex)
            {
                int j = FindSection(sectionPlanetIndex);
                if (j < 0) return;

                var planets = new List<int>(planetIndex);
                var keys = new List<string>(key != null ? key : new string[0]);
                planets.RemoveAt(j);
                // When j falls past the end of a key array that is shorter than planetIndex, the
                // key array is left as it is.
                if (j < keys.Count) keys.RemoveAt(j);
                planetIndex = planets.ToArray();
                key = keys.ToArray();

                // flat 数组同步剔除：复制并建新数组
                var hpl = new List<int>();
                var hei = new List<int>();
                var hre = new List<int>();
                var hsl = new List<int>();
                var hfd = new List<int>();
                var hln = new List<int>();
                var hbi = new List<int>();
                var hbc = new List<int>();

                // Skipped rows still advance bus0 by their length, as in BuildSection, so each
                // kept row copies its own bus entries.
                int bus0 = 0;
                int n = hubEntityId != null ? hubEntityId.Length : 0;
                for (int i = 0; i < n; i++)
                {
                    int len = hubBusLen != null && i < hubBusLen.Length ? hubBusLen[i] : 0;
                    bool mine = hubPlanetIndex[i] == sectionPlanetIndex;
                    if (mine) { bus0 += len; continue; }

                    hpl.Add(hubPlanetIndex[i]);
                    hei.Add(hubEntityId[i]);
                    for (int k = 0; k < 8; k++)
                    {
                        // Missing values are filled the same way as in BuildSection. The rebuilt
                        // arrays are therefore full length: 8 and 64 entries per kept row, and bus
                        // arrays as long as the sum of the kept lengths.
                        hre.Add(hubRecipes != null && i * 8 + k < hubRecipes.Length ? hubRecipes[i * 8 + k] : 0);
                        hsl.Add(hubSlotPoolIds != null && i * 8 + k < hubSlotPoolIds.Length ? hubSlotPoolIds[i * 8 + k] : 0);
                    }
                    for (int k = 0; k < 64; k++)
                        hfd.Add(hubFeedLevels != null && i * 64 + k < hubFeedLevels.Length ? hubFeedLevels[i * 64 + k] : -1);
                    hln.Add(len);
                    for (int k = 0; k < len; k++)
                    {
                        hbi.Add(hubBusItems != null && bus0 + k < hubBusItems.Length ? hubBusItems[bus0 + k] : 0);
                        hbc.Add(hubBusCounts != null && bus0 + k < hubBusCounts.Length ? hubBusCounts[bus0 + k] : 0);
                    }
                    bus0 += len;
                }

                // The arrays are replaced only after the loop, so the loop reads the old arrays
                // throughout.
                hubPlanetIndex = hpl.ToArray();
                hubEntityId = hei.ToArray();
                hubRecipes = hre.ToArray();
                hubSlotPoolIds = hsl.ToArray();
                hubFeedLevels = hfd.ToArray();
                hubBusLen = hln.ToArray();
                hubBusItems = hbi.ToArray();
                hubBusCounts = hbc.ToArray();
            }

            // parallel 数组扩容：new T[a.Length + extra]，并复制旧内容
            private static T[] Grow<T>(T[] source, int extra)
            {
                // A null source counts as empty, and the result is always a new array, even when
                // extra is 0.
                int oldLen = source != null ? source.Length : 0;
                var neu = new T[oldLen + extra];
                if (oldLen > 0) Array.Copy(source, neu, oldLen);
                return neu;
            }

            /// <summary>
            /// Adds the section as the last entry and its hubs as the last rows, growing each array
            /// first. A null section is ignored. A null hub becomes a row with entity id 0, zero
            /// recipes and slots, feed levels of -1 and no bus entries.
            /// </summary>
            internal void AppendSection(PlanetSection section)
            {
                if (section == null) return;

                int n = SectionCount;
                planetIndex = Grow<int>(planetIndex, 1);
                key = Grow<string>(key, 1);
                planetIndex[n] = section.planetIndex;
                key[n] = section.key ?? "";

                int hn = section.hubs != null ? section.hubs.Count : 0;
                // baseHub and baseBus are the old lengths, so the new rows and bus entries start
                // directly after the existing ones.
                int baseHub = hubEntityId != null ? hubEntityId.Length : 0;
                int baseBus = hubBusItems != null ? hubBusItems.Length : 0;

                hubPlanetIndex = Grow<int>(hubPlanetIndex, hn);
                hubEntityId = Grow<int>(hubEntityId, hn);
                hubRecipes = Grow<int>(hubRecipes, hn * 8);
                hubSlotPoolIds = Grow<int>(hubSlotPoolIds, hn * 8);
                hubFeedLevels = Grow<int>(hubFeedLevels, hn * 64);
                hubBusLen = Grow<int>(hubBusLen, hn);

                for (int k = 0; k < hn; k++)
                {
                    HubRegistry.HubSave h = section.hubs[k];
                    int i = baseHub + k;

                    hubPlanetIndex[i] = section.planetIndex;
                    hubEntityId[i] = h != null ? h.entityId : 0;
                    for (int r = 0; r < 8; r++)
                    {
                        hubRecipes[i * 8 + r] = h != null && h.recipes != null && r < h.recipes.Length ? h.recipes[r] : 0;
                        hubSlotPoolIds[i * 8 + r] = h != null && h.slotPoolIds != null && r < h.slotPoolIds.Length ? h.slotPoolIds[r] : 0;
                    }
                    for (int f = 0; f < 64; f++)
                        hubFeedLevels[i * 64 + f] = h != null && h.feedLevels != null && f < h.feedLevels.Length ? h.feedLevels[f] : -1;

                    // The bus length comes from busItems alone. If busCounts is shorter than
                    // busItems it is padded with 0, and extra counts are dropped.
                    int len = h != null && h.busItems != null ? h.busItems.Length : 0;
                    hubBusLen[i] = len;
                    // The bus arrays grow once per hub, by that hub's length, before its entries
                    // are copied in from baseBus onward.
                    hubBusItems = Grow<int>(hubBusItems, len);
                    hubBusCounts = Grow<int>(hubBusCounts, len);
                    for (int b = 0; b < len; b++)
                    {
                        hubBusItems[baseBus + b] = h.busItems[b];
                        hubBusCounts[baseBus + b] = h.busCounts != null && b < h.busCounts.Length ? h.busCounts[b] : 0;
                    }
                    baseBus += len;
                }
            }
        }

        [Serializable]
        internal class PlanetSection
        {
            public int planetIndex = -1;
            public string key = "";
            /// <summary>
            /// BuildSection fills each HubSave with 8 recipes, 8 slot pool ids, 64 feed levels and
            /// bus arrays of equal length. AppendSection accepts any lengths and pads or cuts them
            /// to those sizes.
            /// </summary>
            public List<HubRegistry.HubSave> hubs = new List<HubRegistry.HubSave>();
        }

        // ============================================================
        // 读档侧:
        //   `BeginLoad(saveName)` 把存档里的 trailer 读出来挂到 `pending`；
        //   之后 `PendingSection` 按星球取出对应的段。
        // ============================================================
        private static TrailerFile pending;
        /// <summary>
        /// pending is the block handed out by PendingSection, and loaded is the base that
        /// SaveTrailer merges into. BeginLoad sets both to the same object, and each path records
        /// which save file its block came from.
        /// </summary>
        private static string pendingPath;
        private static TrailerFile loaded;
        private static string loadedPath;
        internal static bool HasPending { get { return pending != null; } }

        /// <summary>
        /// Builds the path from the game's save folder, the name passed through one of two
        /// name-cleaning helpers chosen by GameSave.AllowRecursive, and the save extension. Returns
        /// null for an empty name or if any step throws.
        /// </summary>
        internal static string SaveFilePath(string saveName)
        {
            try
            {
                if (string.IsNullOrEmpty(saveName)) return null;
                var name = GameSave.AllowRecursive
                         ? CommonUtils.ValidPathedFileName(saveName)
                         : CommonUtils.ValidFileName(saveName);
                return GameConfig.gameSaveFolder + name + GameSave.saveExt;
            }
            catch (Exception e) { Plugin.Log.LogWarning("解析存档路径失败：" + e.Message); return null; }
        }

        /// <summary>读档开始时调一次，把 trailer 里所有星球的段读出挂在 pending 上。</summary>
        internal static void BeginLoad(string saveName)
        {
            // All four statics are cleared first, so a failed or empty read never leaves the
            // previous save's data in place.
            pending = null; pendingPath = null;
            loaded = null; loadedPath = null;
            try
            {
                var path = SaveFilePath(saveName);
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                var blob = ReadTrailer(path);
                // A block with no sections is treated the same as having no block at all.
                if (blob == null || blob.SectionCount == 0) return;
                pending = blob; pendingPath = path; loaded = blob; loadedPath = path;
                Plugin.Log.LogDebug(string.Format("存档附加数据已读到：{0} 个星球段，version={1}（{2}）。", blob.SectionCount, blob.version, Path.GetFileName(path)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("读取存档附加数据失败：" + e.Message); }
        }

        /// <summary>
        /// Only logs; it changes no state.
        /// </summary>
        internal static void EndLoad()
        {
            if (pending != null)
                Plugin.Log.LogDebug(string.Format("读档附加数据解析完成：{0} 个星球段。", pending.SectionCount));
        }

        /// <summary>按星球取出当前存档里的那一段（没有返回 null）。</summary>
        internal static PlanetSection PendingSection(int planetIndex)
        {
            // After a successful save, pending is null but pendingPath remains. The next call
            // therefore rereads the file and gets the newest block, the one just written.
            if (pending == null && !string.IsNullOrEmpty(pendingPath))
                pending = ReadTrailer(pendingPath);
            if (pending == null || pending.SectionCount == 0) return null;
            return pending.BuildSection(planetIndex);
        }

        // 写档：把 `section` 合并进已有的 trailer 数据，整体追加到存档尾部。
        //   - 追加前校验头部记录的长度和文件长度一致，不一致就不写。
        //   - 写完自校验，失败则回滚头部和文件长度。
        internal static bool SaveTrailer(string savePath, PlanetSection section)
        {
            if (string.IsNullOrEmpty(savePath) || section == null) return false;
            try
            {
                if (!File.Exists(savePath)) return false;

                // 读档时读到的数据作为合并底稿；没有就从文件读，再没有（比如旧档）给个空的。
                var merged = (loaded != null && loadedPath == savePath)
                             ? loaded
                             : (ReadTrailer(savePath) ?? new TrailerFile());

                // When the path matches, the merge base is the loaded object itself, so it is
                // changed in place. Removing the planet first means a saved planet moves to the
                // end and never appears twice.
                merged.RemoveSection(section.planetIndex);
                merged.AppendSection(section);
                merged.version = 5;

                string json = JsonUtility.ToJson(merged);
                if (string.IsNullOrEmpty(json)) return false;

                Plugin.Log.LogDebug(string.Format("[save] 附加数据序列化：{0} 台枢纽，{1} 字符，version={2}", section.hubs?.Count ?? 0, json.Length, merged.version));
                // On success the merged block becomes the base for later saves, and pending is
                // dropped so that PendingSection rereads from disk.
                if (AppendTrailer(savePath, json))
                {
                    loaded = merged; loadedPath = savePath;
                    pending = null;
                    return true;
                }
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("写入存档附加数据失败：" + e.Message); return false; }
        }

        // 头部 6..14 是 Int64 文件总长。追加前以它为准：文件长度必须等于 headerLen，
        // 否则不写，避免把 trailer 写进正式区。
        private static bool AppendTrailer(string path, string json)
        {
            // The block written after the current end is the UTF-8 payload, then its byte count as
            // 4 bytes from BitConverter, then the 8 marker bytes.
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] magic = Encoding.ASCII.GetBytes(TrailerMagic);
            byte[] lenBuf = BitConverter.GetBytes(body.Length);

            // FileShare.Read lets others open the file for reading while it is being changed, but
            // lets no other writer in.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                long total = f.Length;
                if (total <= 14) return false; // 连头部长度字段都不完整 → 不碰

                // 校验头部里记的文件长度 == 实际长度。
                var hbuf = new byte[8];
                f.Seek(HeaderLengthOffset, SeekOrigin.Begin);
                if (f.Read(hbuf, 0, 8) != 8) return false;
                long headerLen = BitConverter.ToInt64(hbuf, 0);
                // The header length is updated after each save, so a file that already has blocks
                // still passes this check. The new block goes after the old ones, and ReadTrailer
                // then picks the last one.
                if (headerLen != total) return false;

                // 新 trailer 接在 EOF 之后。
                f.Seek(headerLen, SeekOrigin.Begin);

                f.Write(body, 0, body.Length);
                f.Write(lenBuf, 0, 4);
                f.Write(magic, 0, magic.Length);

                // Example: a 1000-byte file with a 200-byte payload grows to 1000 + 200 + 4 + 8 =
                // 1212 bytes, and 1212 is written into the header.
                long totalWithTrailer = f.Length;

                // 把头部长度改成「游戏正式部 + 新 trailer」的总长。
                byte[] newTotal = BitConverter.GetBytes(totalWithTrailer);
                f.Seek(HeaderLengthOffset, SeekOrigin.Begin);
                f.Write(newTotal, 0, 8);
                // Flush(true) pushes the bytes to disk before they are read back for the check.
                f.Flush(true);

                // 自校验：文件末尾是 长度 + MAGIC，头部长度等于新总长。
                bool verified = false;
                try
                {
                    // The last 12 bytes must be the payload length followed by the marker, and the
                    // header is read back too. All three must match for the write to count.
                    f.Seek(totalWithTrailer - 12, SeekOrigin.Begin);
                    var check = new byte[12];
                    if (f.Read(check, 0, 12) == 12)
                    {
                        bool magicOk = true;
                        for (int i = 0; i < 8; i++) if (check[4 + i] != magic[i]) { magicOk = false; break; }
                        int stored = BitConverter.ToInt32(check, 0);
                        f.Seek(HeaderLengthOffset, SeekOrigin.Begin);
                        var hback = new byte[8];
                        f.Read(hback, 0, 8);
                        long headerBack = BitConverter.ToInt64(hback, 0);

                        verified = magicOk && stored == body.Length && headerBack == totalWithTrailer;
                    }
                }
                catch { verified = false; }

                if (!verified)
                {
                    // 校验失败 → 把头回滚到旧 headerLen、把文件截回原长。
                    try
                    {
                        f.Seek(HeaderLengthOffset, SeekOrigin.Begin);
                        // hbuf still holds the header bytes read before writing, so restoring them
                        // and truncating to total leaves the file as it was.
                        f.Write(hbuf, 0, 8);
                        f.SetLength(total);
                        f.Flush(true);
                    }
                    catch { }
                    // Errors during the rollback are swallowed, so this warning is logged and
                    // false is returned either way.
                    Plugin.Log.LogWarning("存档附加数据写入后自校验失败，已回滚（存档本身未受影响）。");
                    return false;
                }
                return true;
            }
        }

        // ============================================================
        // 读侧。
        // ============================================================

        /// <summary>
        /// 从文件尾部读 trailer；没有或损坏时返回 null。
        /// </summary>
        private static TrailerFile ReadTrailer(string path)
        {
            try
            {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long len = f.Length;
                    if (len < 21) return null; // 太短，不可能带 trailer

                    // trailer 在物理 EOF，只扫最后一段（上限 TrailerScanWindow），不把整个存档读进内存。
                    int scan = (int)Math.Min(TrailerScanWindow, len);
                    long startOffset = len - scan;

                    var tail = new byte[scan];
                    f.Seek(startOffset, SeekOrigin.Begin);

                    int read = 0;
                    // Read may return fewer bytes than asked, so this loops until the window is
                    // full; a short read rejects the whole file.
                    while (read < scan)
                    {
                        int r = f.Read(tail, read, scan - read);
                        if (r <= 0) break;
                        read += r;
                    }
                    if (read != scan) return null;

                    var magic = Encoding.ASCII.GetBytes(TrailerMagic);
                    // 从尾段后往前找 MAGIC，取最后一段能解析的。
                    for (int m = scan - magic.Length; m >= 12; m--)
                    {
                        // m walks from the last possible marker position down to 12. The newest
                        // block is tried first, and if it cannot be parsed the search falls back
                        // to an earlier block.
                        bool hit = true;
                        for (int i = 0; i < magic.Length; i++) if (tail[m + i] != magic[i]) { hit = false; break; }
                        if (!hit) continue;

                        // MAGIC(8) 前面是 payloadLen(4) + body...
                        int lenStart = m - 4;
                        if (lenStart < 0) continue;
                        int payloadLen = BitConverter.ToInt32(tail, lenStart);

                        // 负载起点 = 长度字段起点 − payloadLen（相对尾段缓冲首端）。
                        int bodyStart = lenStart - payloadLen;
                        // Example: a marker at m = 500 with a stored length of 100 gives lenStart
                        // 496 and bodyStart 396, so bytes 396 to 495 are parsed. A length of 0 or
                        // less, or one reaching before the window, skips this hit.
                        if (payloadLen <= 0 || bodyStart < 0) continue;

                        string json;
                        try { json = Encoding.UTF8.GetString(tail, bodyStart, payloadLen); }
                        catch { continue; }

                        // JSON 应以 `{` 起头。
                        if (string.IsNullOrEmpty(json) || json[0] != '{') continue;

                        try
                        {
                            // Any payload that starts with { and parses is accepted, even if its
                            // arrays are short or missing, because the readers in TrailerFile pad
                            // such gaps.
                            var obj = JsonUtility.FromJson<TrailerFile>(json);
                            if (obj != null) return obj;
                        }
                        catch { /* JSON 损了：继续往前找 */ }
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any I/O error ends here and is logged at debug level only, so a save without mod
                // data loads quietly.
                Plugin.Log.LogDebug("未读到存档附加数据（当作旧存档）：" + e.Message);
                return null;
            }
        }
    }
}
