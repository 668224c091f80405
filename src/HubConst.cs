/*
 * Central constants for the hub: identifiers, borrowed model references, slot and bus limits,
 * storage grid size, clipboard payload format, tech tree placement and icon tint colors. A few
 * members are mutable statics (the runtime IDs, StorageMode and HubRecipeType) that start from
 * these values and can be reassigned at runtime. HotTune copies SlotSpeedInt and BusCapPerItem as
 * its starting values. IsRecipeTypeAllowed filters recipe types by exclusion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DSPMolecularHub
{
    /// <summary>
    /// 枢纽的全局常量。
    /// </summary>
    internal static class HubConst
    {
        public const string GUID = "org.telremex.dsp.molecularhub";
        public const string NAME = "Molecular Assembly Hub";
        public const string VERSION = "0.2.0";
        public const string PluginVersion = "0.2.0";    // 产品版本
        public const string BuildStamp = "v0.2.0-storage"; // 内部构建戳
        public const string KEYWORD = "molecularhub";

        // --- 实体 ID ---
        public const int ItemId = 6007;
        public const int ModelId = 666;
        public const int RecipeId = 163;
        public const int TechId = 1993;
        public const int BuildIndex = 810;
        public const string ComponentKey = "MolecularAssemblyHub"; // 序列化槽位

        // 原版借用体（制造台 Mk.IV）
        public const int VanillaMk4ModelId = 456;
        public const int VanillaMk4ItemId = 2318;
        public const string VanillaMk4Prefab = "Entities/Prefabs/assembler-mk-4";
        public const string VanillaMk4Icon = "Icons/ItemRecipe/assembler-4";

        // --- 物品与科技常量 ---
        public const int BlueAssemblerId = 2305;
        public const long HashNeeded = 18000L;

        // --- 插槽阵列 ---
        public const int SlotCount = 8;
        public const float SlotSpeed = 1f;
        /// <summary>
        /// HotTune.SlotSpeedInt starts from this value. The integer form keeps speed math in whole
        /// numbers, e.g. 5000 = 0.50×.
        /// </summary>
        public const int SlotSpeedInt = 10000;      // 整数口径，1.00× = 10000
        public const long WorkEnergyPerTick = 360000L;
        public const long IdleEnergyPerTick = 7200L;

        // --- 总线 ---
        public const int MaxItemId = 12000;         // itemId < 12000
        public const int BusCapPerItem = 2000;
        public const int MaxNeedsPerSlot = 6;

        // --- 存储 ---
        public const int StorageCol = 10;                                       // 10 列
        public const int StorageRow = 6;                                        // 6 行
        /// <summary>
        /// 10 columns × 6 rows = 60 grids.
        /// </summary>
        public const int GridCount = StorageCol * StorageRow;
        public const int ReservedGrids = 2;
        public const float StackLapJointY = 5.0f;

        public const int AllocVersion = 1;
        public const int MaxAdvertisedNeeds = 6;

        // --- 剪贴板 ---
        public const int UiRowCells = 8;
        /// <summary>
        /// Prefix that marks copy/paste payload strings.
        /// </summary>
        public const string CopyPayloadMagic = "MHUB1:";
        public const int CopyPayloadFieldCount = 8;
        public const int CopyPayloadMaxRecipeId = 1000000;
        /// <summary>
        /// The same key string that HotTune.Apply matches for the CopyPaste switch.
        /// </summary>
        public const string CopyPasteTuneKey = "copypaste";
        public const string CopyTipKey = "molecularHubCopyMessage";    // 复制提示的键
        public const string PasteTipKey = "molecularHubPasteMessage";  // 粘贴提示的键

        /// <summary>
        /// Works by exclusion: None, PhotonStore, Fractionate and Research are rejected and any
        /// other type passes. This accepts more than the four types listed in AllowedRecipeTypes
        /// below.
        /// </summary>
        public static bool IsRecipeTypeAllowed(ERecipeType type)
        {
            if (type == ERecipeType.None) return false;
            if (type == ERecipeType.PhotonStore || type == ERecipeType.Fractionate) return false;
            if (type == ERecipeType.Research) return false;
            return true;
        }

        // 运行期使用的 ID
        public static int RuntimeItemId = ItemId;
        public static int RuntimeRecipeId = RecipeId;

        // --- 科技树位置 ---
        public static readonly Vector2 TechPosition = new Vector2(72f, -4f);
        public const int TechPreTechId = 1705;
        public const int QuantumChipId = 1305;
        public const int WhiteClawId = 2014;
        public const int UniverseMatrixId = 6006;
        public const int UniverseMatrixTechId = 1508;
        public const int MatrixItemPoints = 2000;

        // --- 存储模式 ---
        public static bool StorageMode = true;       // 默认开启

        // --- 图标着色（蓝绿 / 金） ---
        public static readonly Color TintTeal = new Color(0.043f, 0.549f, 0.478f, 1f);
        public static readonly Color TintGold = new Color(0.925f, 0.741f, 0.204f, 1f);
        /// <summary>
        /// Hex forms of the two tint colors above, e.g. 0x0B/255 ≈ 0.043, 0x8C/255 ≈ 0.549 and
        /// 0x7A/255 ≈ 0.478 for teal.
        /// </summary>
        public const string TintHexTeal = "#0B8C7A";
        public const string TintHexGold = "#ECBD34";

        public static readonly HashSet<ERecipeType> AllowedRecipeTypes = new HashSet<ERecipeType>
        {
            ERecipeType.Assemble, ERecipeType.Chemical,
            ERecipeType.Refine, ERecipeType.Smelt
        };
        public static ERecipeType HubRecipeType = ERecipeType.Assemble;
    }
}
