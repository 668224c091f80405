/*
 * Central constants for the hub plugin: identifiers, slot and energy tuning, copy-paste payload
 * pieces, tint colours and recipe-type filters. Nearly everything is const or readonly.
 * RuntimeItemId, RuntimeRecipeId and HubRecipeType are plain static fields initialised from the
 * const defaults, so they can be reassigned at run time. The paste code compares ghosts against
 * RuntimeItemId rather than ItemId.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DSPMolecularHub
{
    internal static class HubConst
    {
        public const string GUID = "org.telremex.dsp.molecularhub";
        public const string NAME = "Molecular Assembly Hub";
        public const string VERSION = "0.1.9";
        public const string BuildStamp = "v0.1.9-release";
        public const string KEYWORD = "molecularhub";

        public const int ItemId = 6007;
        public const int ModelId = 666;
        public const int RecipeId = 163;
        public const int TechId = 1993;
        public const int BuildIndex = 810;
        public const string ComponentKey = "MolecularAssemblyHub";

        // 原版制造台 Mk.IV
        public const int VanillaMk4ModelId = 456;
        public const int VanillaMk4ItemId = 2318;
        public const string VanillaMk4Prefab = "Entities/Prefabs/assembler-mk-4";
        public const string VanillaMk4Icon = "Icons/ItemRecipe/assembler-4";

        public const int BlueAssemblerId = 2305;
        public const int QuantumChipId = 1305;
        public const int WhiteClawId = 2014;
        public const int UniverseMatrixId = 6006;
        public const int UniverseMatrixTechId = 1508;
        public const int MatrixCount = 2000;
        public const long HashNeeded = 18000000L;
        public const int TechPreTechId = 1705;

        /// <summary>
        /// Also the exact field count of a copy payload: Encode writes this many values and
        /// TryDecode rejects any other count.
        /// </summary>
        public const int SlotCount = 8;
        public const float SlotSpeed = 1f;
        public const int SlotSpeedInt = 10000;
        public const long WorkEnergyPerTick = 360000L;
        public const long IdleEnergyPerTick = 7200L;
        public const int MaxItemId = 12000;
        public const int BusCapPerItem = 2000;
        public const int MaxNeedsPerSlot = 6;
        public const int UiRowCells = 8;

        // 复制 / 粘贴载荷
        public const string CopyPayloadMagic = "MHUB1:";
        public const int CopyPayloadFieldCount = 8;
        /// <summary>
        /// Inclusive ceiling per recipe id: Encode returns null and TryDecode fails for anything
        /// larger, so 1000000 passes and 1000001 does not.
        /// </summary>
        public const int CopyPayloadMaxRecipeId = 1000000;
        public const string CopyPasteTuneKey = "copypaste";
        public const string CopyTipKey = "molecularHubCopyMessage";
        public const string PasteTipKey = "molecularHubPasteMessage";

        public const string TintHexTeal = "#0B8C7A";
        public const string TintHexGold = "#ECBD34";

        /// <summary>
        /// Rejects only these four types and accepts every other value, so it admits types that
        /// AllowedRecipeTypes does not list.
        /// </summary>
        public static bool IsRecipeTypeAllowed(ERecipeType type)
        {
            if (type == ERecipeType.None
                || type == ERecipeType.PhotonStore
                || type == ERecipeType.Fractionate
                || type == ERecipeType.Research)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// These start equal to ItemId and RecipeId. The paste prefix matches prebuild protoIds
        /// against RuntimeItemId, so reassigning it changes which ghosts count as hubs.
        /// </summary>
        public static int RuntimeItemId = ItemId;
        public static int RuntimeRecipeId = RecipeId;

        public static readonly Vector2 TechPosition = new Vector2(72f, -4f);
        public static readonly Color TintTeal = new Color(0.043f, 0.549f, 0.478f, 1f);
        public static readonly Color TintGold = new Color(0.925f, 0.741f, 0.204f, 1f);

        public static readonly HashSet<ERecipeType> AllowedRecipeTypes = new HashSet<ERecipeType>
        {
            ERecipeType.Assemble,
            ERecipeType.Chemical,
            ERecipeType.Refine,
            ERecipeType.Smelt
        };

        public static ERecipeType HubRecipeType = ERecipeType.Assemble;
    }
}
