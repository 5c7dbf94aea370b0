/*
 * Turns gameplay values into HUD quantities and labels: segment counts, bar widths, arrow
 * orientation, and Russian-language text for crew, levels, boosters, time and upgrade
 * availability.
 */
using UnityEngine;
using GarteTo.Gameplay;

namespace GarteTo.UI.Hud
{
    public static class HudFormat
    {
        public static int RpmSegments(float rpm)
            => Mathf.RoundToInt(Mathf.Clamp01(rpm) * 10);

        public static int FillWidth(float value, int width)
            => Mathf.RoundToInt(Mathf.Clamp01(value) * Mathf.Max(0, width));

        /// <summary>
        /// Rounds the direction's angle to the nearest 45° step, and the double modulo wraps
        /// negatives into 0..7; for example, (0,-1) gives -90° and then -2, which becomes 6.
        /// </summary>
        public static int ArrowOctant(Vector2 direction)
            => (Mathf.RoundToInt(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg / 45f) % 8 + 8) % 8;

        /// <summary>
        /// Clearing the low bit rounds down to an even octant, so the result is a right-angle
        /// rotation; octant 5 gives 180, with ArrowDiagonal marking the extra 45°.
        /// </summary>
        public static int ArrowRotation(int octant)
            => (octant & 6) * 45;

        public static bool ArrowDiagonal(int octant)
            => (octant & 1) != 0;

        public static string Time(float seconds)
            => CycleClock.Format(seconds);

        public static string Crew(int number, bool bot, bool local)
        {
            // Numbers below 1 mean an empty slot; the local label wins over the bot label.
            return number >= 1
                ? $"P{number}{(local ? " ВЫ" : bot ? " БОТ" : "")}"
                : "СВОБОДНО";
        }

        public static bool UpgradeAvailable(UpgradeId id, int level, int scrap)
            => !UpgradeCatalog.IsMaxed(id, level) && UpgradeCatalog.Cost(id, level + 1).AffordableWith(scrap);

        public static string Level(int level) => $"УР {level}";

        public static string Booster(BoosterKind kind, float seconds)
            => $"{(kind == BoosterKind.Speed ? "ФОРСАЖ" : "ЯРОСТЬ")} {Mathf.CeilToInt(seconds)}С";

        public static void HeatWidths(int width, out int cold, out int normal, out int hot)
        {
            cold = Mathf.RoundToInt(width * (HeatModel.FreezingBelow / HeatModel.Max));
            normal = Mathf.RoundToInt(width * (HeatModel.HotAbove / HeatModel.Max)) - cold;
            // Hot takes the remainder, so the three widths always add up to exactly the given
            // width.
            hot = width - cold - normal;
        }
    }
}
