/*
 * Holds HUD-wide constants, colour roles that map onto Palette entries, and icon name lists.
 * WorldHud uses Margin as the left bound when it places edge arrows.
 */
using GarteTo.Core;
using UnityEngine;
namespace GarteTo.UI.Hud
{
    /// <summary>
    /// Shared native UI geometry, contrast and icon identities.
    /// </summary>
    public static class UiTheme
    {
        public const int Width = 640;
        public const int Height = 360;
        public const int Margin = 8;
        public const float BarrelHot = 140f;

        public static Color Outline => Palette.Ice0;
        public static Color Panel => Palette.Ice2;
        public static Color Text => Palette.Ice8;
        public static Color Secondary => Palette.Ice6;
        public static Color Action => Palette.Fire6;

        /// <summary>
        /// Each list holds four icon names in a fixed order; both lists share "gunner" and
        /// "shooter" at indices 1 and 2.
        /// </summary>
        public static readonly string[] VehicleIcons = { "driver", "gunner", "shooter", "collector" };
        public static readonly string[] BaseIcons = { "lamp", "gunner", "shooter", "crate" };
    }
}
