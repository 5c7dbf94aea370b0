/*
 * Draws a heat gauge: a 110 by 8 frame around a 108-pixel track split into three coloured zones,
 * each with its own fill and one-pixel shine strip, plus a tall marker. Set turns one heat value
 * into a single fill that runs left to right across the zones, with the marker at its edge.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>A 3-segment gauge: Cold reading, the safe range, and Hot reading.</summary>
    public sealed class HeatZoneBar
    {
        private readonly RectTransform _marker;
        private readonly Image[] _fill = new Image[3];
        private readonly Image[] _shine = new Image[3];
        private readonly int[] _width = new int[3];

        public HeatZoneBar(UiFactory f, Transform parent, int x, int y)
        {
            var bar = f.Fill(parent, "Heat zones", x, y, 110, 8, Palette.Ice0, false);
            HudFormat.HeatWidths(108, out _width[0], out _width[1], out _width[2]);
            var tints = new[] { Palette.Ice3, Palette.Rust1, Palette.Fire1 };
            int ox = 1;
            for (int z = 0; z < 3; z++)
            {
                f.Fill(bar.transform, "Zone background", ox, 1, _width[z], 6, tints[z], false);
                _fill[z] = f.Fill(bar.transform, "Zone fill", ox, 1, 1, 6, z == 1 ? Palette.Fire3 : z == 0 ? Palette.Ice5 : Palette.Fire5, false);
                _shine[z] = f.Fill(_fill[z].transform, "Zone shine", 0, 0, 1, 1, z == 1 ? Palette.Fire4 : z == 0 ? Palette.Ice6 : Palette.Fire6, false);
                ox += _width[z];
                // The separator is drawn over the last pixel column of each of the first two
                // zones.
                if (z < 2) f.Fill(bar.transform, "Separator", ox - 1, 0, 1, 8, Palette.Ice0, false);
            }
            _marker = f.Fill(bar.transform, "Heat marker", 1, -2, 2, 12, Palette.Ice8, false).rectTransform;
        }

        public void Set(float heat)
        {
            int target = HudFormat.FillWidth(heat / HeatModel.Max, 108);
            int zoneStart = 0;
            for (int z = 0; z < 3; z++)
            {
                // Each zone takes the part of the total target that falls inside its own span:
                // with widths 30, 48 and 30 and a target of 50, zone 0 gets 30, zone 1 gets 20 and
                // zone 2 gets 0.
                int width = Mathf.Clamp(target - zoneStart, 0, _width[z]);
                _fill[z].enabled = _shine[z].enabled = width > 0;
                _fill[z].rectTransform.sizeDelta = new Vector2(width, 6);
                _shine[z].rectTransform.sizeDelta = new Vector2(width, 1);
                zoneStart += _width[z];
            }
            _marker.anchoredPosition = new Vector2(1 + target, 2);
        }
    }
}
