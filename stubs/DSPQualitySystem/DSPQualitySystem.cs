// Stand-in for the DSPQualitySystem mod: building quality per entity, its speed bonus and the quality roll of a production cycle.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace DSPQualitySystem
{
    public static class QualityConfig
    {
        public static ConfigEntry<bool> SpeedBonus = new ConfigEntry<bool>(true);
        /// <summary>"sqrt" or "linear".</summary>
        public static ConfigEntry<string> SpeedBonusMode = new ConfigEntry<string>("sqrt");
        public static ConfigEntry<float> SpeedPerPoint = new ConfigEntry<float>(2f);
        public static ConfigEntry<float> MaxSpeedBonus = new ConfigEntry<float>(50f);
        public static ConfigEntry<int> DoubleUpgradeAt = new ConfigEntry<int>(10);
        public static ConfigEntry<int> ExtraUpgradeAbove = new ConfigEntry<int>(6);

        public static int DoubleUpgradeAtClamped { get { return Math.Clamp(DoubleUpgradeAt.Value, 0, QualityRules.MaxLevel); } }
        public static int ExtraUpgradeAboveClamped { get { return Math.Clamp(ExtraUpgradeAbove.Value, 0, QualityRules.MaxLevel); } }
    }

    /// <summary>Quality points of each building, by planet and entity.</summary>
    public static class QualityData
    {
        private static readonly Dictionary<(int, int), byte> buildingInc = new Dictionary<(int, int), byte>();

        public static byte GetBuildingInc(int planetId, int entityId) { return buildingInc.TryGetValue((planetId, entityId), out byte v) ? v : (byte)0; }

        public static void SetBuildingInc(int planetId, int entityId, byte points) { buildingInc[(planetId, entityId)] = points; }
    }

    public static class QualityMath
    {
        /// <summary>Speed multiplier for a building's quality points: perPoint percent a point (a point's square root with isSqrt), at most maxBonus percent.</summary>
        public static float SpeedFactorFor(int buildingInc, bool isSqrt, float perPoint, float maxBonus)
        {
            if (buildingInc <= 0) return 1f;
            float bonus = perPoint * (isSqrt ? (float)Math.Sqrt(buildingInc) : buildingInc);
            return 1f + Math.Min(bonus, maxBonus) / 100f;
        }

        /// <summary>Speed bonus in percent under the current config; 0 while SpeedBonus is off.</summary>
        public static double SpeedBonusFrom(int buildingInc)
        {
            if (!QualityConfig.SpeedBonus.Value) return 0d;
            bool isSqrt = !string.Equals(QualityConfig.SpeedBonusMode.Value, "linear", StringComparison.OrdinalIgnoreCase);
            return (SpeedFactorFor(buildingInc, isSqrt, QualityConfig.SpeedPerPoint.Value, QualityConfig.MaxSpeedBonus.Value) - 1f) * 100d;
        }
    }

    public static class QualityRules
    {
        public const int MaxLevel = 10;
        private static readonly Random random = new Random();

        /// <summary>
        /// Level of a cycle's products made from inputs of inputLevel in the building: from DoubleUpgradeAt quality
        /// points it rises by 2; otherwise one roll at the building's bonus percent, two above ExtraUpgradeAbove.
        /// </summary>
        public static int RollCycleQuality(int planetId, int entityId, int inputLevel)
        {
            int points = QualityData.GetBuildingInc(planetId, entityId);
            int level = Math.Clamp(inputLevel, 0, MaxLevel);
            if (points <= 0 || level <= 0) return level;
            int doubleAt = QualityConfig.DoubleUpgradeAtClamped;
            if (doubleAt > 0 && points >= doubleAt) return Math.Min(level + 2, MaxLevel);
            double pct = QualityMath.SpeedBonusFrom(points);
            int rolls = points > QualityConfig.ExtraUpgradeAboveClamped ? 2 : 1;
            for (int i = 0; i < rolls && level < MaxLevel; i++)
                if (random.NextDouble() * 100d < pct) level++;
            return level;
        }
    }
}
