/*
 * WorldHudProjection asks HudRoot to refresh its world projection in LateUpdate, with an execution
 * order of 1100. WorldHud builds a pool of 32 structure bars, four building tags, a home edge
 * arrow and an event marker with its own edge arrow once, all hidden at first. Refresh places them
 * by projecting world points through PixelPerfectRig into HUD units. Off-screen targets are pinned
 * to the screen border by EdgePoint. Arrow sprites and rotations are swapped only when a packed
 * style key changes.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Rendering;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace GarteTo.UI.Hud
{
    /// <summary>
    /// Unity runs this component's events after those with a lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class WorldHudProjection : MonoBehaviour
    {
        public HudRoot Hud;
        private void LateUpdate()
        {
            // Skips the refresh when no HudRoot is assigned or it is disabled.
            if (Hud != null && Hud.enabled) Hud.RefreshWorldProjection();
        }
    }
    public sealed class WorldHud
    {
        private readonly HudRoot _hud;
        private readonly RectTransform _arrowRoot;
        private readonly Image _arrow;
        private readonly Image _arrowTag;
        private readonly UiLabel _distance;
        private readonly RectTransform _eventRoot;
        private readonly RectTransform _eventMark;
        private readonly Image _eventArrow;
        private readonly Image _eventTag;
        private readonly UiLabel _eventText;
        private readonly UiLabel _eventMarkText;
        /// <summary>
        /// Index order is garage, armory, storage, lamp, matching both the names array and the
        /// world points in Refresh.
        /// </summary>
        private readonly RectTransform[] _building = new RectTransform[4];
        /// <summary>
        /// The -1 styles force the first arrow pass to set a sprite and rotation. _eventShown
        /// starts at the enum's default, so the title is written once the active event differs from
        /// it.
        /// </summary>
        private int _arrowStyle = -1;
        private int _eventStyle = -1;
        private DayEventKind _eventShown;

        private sealed class Marker
        {
            public RectTransform Root;
            public UiBar Health;
            public UiBar Ammo;
        }
        /// <summary>
        /// At most 32 structures get bars per refresh; any further structures are skipped.
        /// </summary>
        private readonly Marker[] _bars = new Marker[32];
        public WorldHud(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            UiFactory f = hud.Factory;
            for (int i = 0; i < _bars.Length; i++)
            {
                // Each marker is 34×11: a 5 px health bar at the top and a 4 px ammo bar starting
                // at y 7.
                RectTransform r = f.Rect(parent, "Structure bars " + i, 0, 0, 34, 11);
                _bars[i] = new Marker
                {
                    Root = r,
                    Health = new UiBar(f, r, "Health", 0, 0, 34, 5),
                    Ammo = new UiBar(f, r, "Ammo", 0, 7, 34, 4),
                };
                r.gameObject.SetActive(false);
            }
            string[] names = { "ГАРАЖ", "ОРУЖЕЙНАЯ", "СКЛАД", "ФОНАРЬ" };
            for (int i = 0; i < 4; i++)
            {
                RectTransform tag = f.Image(parent, names[i], "ui_frame_tag_9s", 0, 0, 76, 16, true, false).rectTransform;
                f.Text(tag, "Title", names[i], 3, 1, 70, 14, 8, Palette.Fire6, TextAlignmentOptions.Center);
                _building[i] = tag;
                tag.gameObject.SetActive(false);
            }
            _arrowRoot = f.Rect(parent, "Home edge arrow", 8, 170, 76, 20);
            _arrow = f.Image(_arrowRoot, "Direction", "ui_arrow_e_day", 0, 2, 16, 16);
            // A centre pivot at (8,−10) makes rotation spin the arrow around the middle of its 16
            // px box.
            _arrow.rectTransform.pivot = new Vector2(.5f, .5f);
            _arrow.rectTransform.anchoredPosition = new Vector2(8, -10);
            _arrowTag = f.Image(_arrowRoot, "Distance tag", "ui_frame_tag_9s", 20, 0, 56, 20, true, false);
            f.Icon(_arrowTag.transform, "lamp", 2, 2, 16);
            _distance = f.Text(_arrowTag.transform, "Distance", "", 20, 2, 33, 16, 8, Palette.Fire6);
            _eventRoot = f.Rect(parent, "Event edge arrow", 8, 150, 100, 20);
            _eventArrow = f.Image(_eventRoot, "Direction", "ui_arrow_e_dusk", 0, 2, 16, 16);
            _eventArrow.rectTransform.pivot = new Vector2(.5f, .5f);
            _eventArrow.rectTransform.anchoredPosition = new Vector2(8, -10);
            _eventTag = f.Image(_eventRoot, "Event tag", "ui_frame_tag_9s", 20, 0, 80, 20, true, false);
            f.Icon(_eventTag.transform, "scrap", 2, 2, 16);
            _eventText = f.Text(_eventTag.transform, "Event distance", "", 20, 2, 58, 16, 8, Palette.Fire5);
            // The marker is 84 wide; RefreshEvent subtracts 42 to centre it over the projected
            // point.
            _eventMark = f.Image(parent, "Event marker", "ui_frame_tag_9s", 0, 0, 84, 16, true, false).rectTransform;
            _eventMarkText = f.Text(_eventMark, "Event title", "", 3, 1, 78, 14, 8, Palette.Fire5,
                TextAlignmentOptions.Center);
            _eventRoot.gameObject.SetActive(false);
            _eventMark.gameObject.SetActive(false);
        }

        // Off-screen target: edge point along the direction from the screen center,
        // kept inside the top and bottom HUD bands, and the outward octant.
        private Vector2 EdgePoint(Vector2 target, out int octant)
        {
            Vector2 size = _hud.Size;
            Vector2 half = size * .5f;
            // dir uses y-up for the octant lookup, and step flips it back to the HUD's y-down
            // coordinates.
            Vector2 dir = new Vector2(target.x - half.x, half.y - target.y).normalized;
            octant = HudFormat.ArrowOctant(dir);
            Vector2 step = new Vector2(dir.x, -dir.y);
            // tx and ty are how far along step the point travels to reach the side bounds (Margin
            // and width − 24) and the band bounds (122 and height − 112). For 640×360 and a 45°
            // up-right target, tx ≈ 418.6 and ty ≈ 82.0, so the nearer band wins at about
            // (378,122).
            float tx = Mathf.Abs(step.x) > .001f ? (step.x > 0 ? size.x - 24f - half.x : UiTheme.Margin - half.x) / step.x : float.MaxValue;
            float ty = Mathf.Abs(step.y) > .001f ? (step.y > 0 ? size.y - 112f - half.y : 122f - half.y) / step.y : float.MaxValue;
            // If dir is zero, both distances stay at MaxValue, the step is zero, and the point
            // stays at the centre. The clamps then re-apply the bounds and rounding snaps to whole
            // pixels.
            Vector2 point = half + step * Mathf.Min(Mathf.Abs(tx), Mathf.Abs(ty));
            point.x = Mathf.Clamp(point.x, UiTheme.Margin, size.x - 24f);
            point.y = Mathf.Clamp(point.y, 122f, size.y - 112f);
            return new Vector2(Mathf.Round(point.x), Mathf.Round(point.y));
        }

        // The live event: an on-screen marker while visible, otherwise an edge arrow
        // with the distance to it.
        private void RefreshEvent(PixelPerfectRig rig, VehicleController vehicle, GameCycle cycle, bool workshop)
        {
            DayEventKind kind = cycle.ActiveEvent.Value;
            // The event shows only during Day, with an active event, while the workshop is closed.
            bool show = kind != DayEventKind.None && !workshop && cycle.Phase.Value == CyclePhase.Day;
            if (kind != _eventShown)
            {
                _eventShown = kind;
                _eventMarkText.Set(DayPlan.EventTitle(kind).ToUpperInvariant());
            }
            Vector3 position = cycle.EventPosition.Value;
            bool visible = show && Project(rig, position + Vector3.up * 3.2f, out Vector2 screen);
            UiFactory.Show(_eventMark, visible);
            UiFactory.Show(_eventRoot, show && !visible);
            if (!show) return;
            // When show is false, the call at 372 may be skipped, so screen is not definitely
            // assigned there; projecting again fills it for both branches.
            Project(rig, position + Vector3.up * 3.2f, out screen);
            if (visible)
            {
                _eventMark.anchoredPosition = new Vector2(screen.x - 42f,
                    -screen.y + Mathf.Floor(Time.unscaledTime * 3f) % 2f);
                return;
            }
            Vector2 edge = EdgePoint(screen, out int octant);
            // Diagonal octants use the "ne" sprite and the others use "e", rotated per octant.
            // Both are swapped only when the octant changes.
            if (_eventStyle != octant)
            {
                _eventStyle = octant;
                _eventArrow.sprite = _hud.Skin.Get("ui_arrow_" + (HudFormat.ArrowDiagonal(octant) ? "ne" : "e") + "_dusk");
                _eventArrow.rectTransform.localRotation = Quaternion.Euler(0, 0, HudFormat.ArrowRotation(octant));
            }
            _eventRoot.anchoredPosition = new Vector2(edge.x, -edge.y);
            // On the right half, the 80 px tag moves to the arrow's left (−84) so it stays on
            // screen.
            _eventTag.rectTransform.anchoredPosition = new Vector2(edge.x > _hud.Size.x / 2f ? -84 : 20, 0);
            // The distance is measured on the XZ plane, ignoring height.
            float away = Vector3.Distance(new Vector3(position.x, 0, position.z),
                new Vector3(vehicle.transform.position.x, 0, vehicle.transform.position.z));
            _eventText.Number(ShortTitle(kind) + " {0:0} М", Mathf.Round(away));
        }

        // Short title fits the off-screen tag next to its icon.
        private static string ShortTitle(DayEventKind kind)
        {
            switch (kind)
            {
                case DayEventKind.Caravan: return "КАРАВАН";
                case DayEventKind.GoldenDigger: return "КОВШ";
                case DayEventKind.SupplyDrop: return "СБРОС";
                default: return "";
            }
        }

        public void Refresh(VehicleController vehicle, GameCycle cycle, bool workshop)
        {
            PixelPerfectRig rig = PixelPerfectRig.Instance;
            if (rig == null) return;
            RefreshEvent(rig, vehicle, cycle, workshop);
            int count = 0;
            // Bars appear only while the vehicle is parked for night; otherwise count stays 0 and
            // the loop at 437 hides the whole pool.
            if (vehicle.IsParkedForNight)
            {
                foreach (BaseStructure structure in BaseStructure.All)
                {
                    if (count >= _bars.Length) break;
                    if (!NightVisibility.IsVisible(structure.transform.position)) continue;
                    // A lamp above 99% health gets no bar.
                    if (structure.Kind == StructureKind.Lamp && structure.Health01 > .99f) continue;
                    if (!Project(rig, structure.transform.position +
                        Vector3.up * (structure.TargetHeight + .6f), out Vector2 point)) continue;
                    Marker marker = _bars[count++];
                    UiFactory.Show(marker.Root, true);
                    marker.Root.anchoredPosition = new Vector2(point.x - 17f, -point.y);
                    // A dead structure draws both bar colours in Ice2. A living one turns to the
                    // danger colours below 0.35 health; for example, 0.3 is red and 0.5 is olive.
                    marker.Health.Set(structure.Health01, structure.IsAlive
                        ? (structure.Health01 < .35f ? Palette.Danger2 : Palette.Olive3) : Palette.Ice2,
                        structure.IsAlive
                        ? (structure.Health01 < .35f ? Palette.Danger3 : Palette.Olive4) : Palette.Ice2);
                    // The ammo bar appears only on structures with a BaseTower component.
                    bool hasAmmo = structure.TryGetComponent(out BaseTower tower);
                    UiFactory.Show(marker.Ammo.Root, hasAmmo);
                    if (hasAmmo)
                        marker.Ammo.Set(tower.Ammo01, tower.HasAmmo ? Palette.Fire5 : Palette.Danger2, Palette.Fire6);
                }
            }
            // Hides every pool entry from the last one used up to the end.
            for (int i = count; i < _bars.Length; i++) UiFactory.Show(_bars[i].Root, false);
            for (int i = 0; i < 4; i++)
            {
                // The lamp tag sits 8 units above the base centre; the other tags sit 3.2–3.4
                // units above their buildings.
                Vector3 world = i == 0 ? BaseLayout.Garage + Vector3.up * 3.4f
                    : i == 1 ? BaseLayout.Armory + Vector3.up * 3.4f
                    : i == 2 ? BaseLayout.Storage + Vector3.up * 3.2f
                    : BaseLayout.Center + Vector3.up * 8f;
                // Building tags show only while the workshop is open; the projection is repeated
                // at 448 because the && may skip this one.
                bool show = workshop && Project(rig, world, out Vector2 point);
                UiFactory.Show(_building[i], show);
                if (show)
                {
                    Project(rig, world, out point);
                    _building[i].anchoredPosition = new Vector2(point.x - 38f, -point.y);
                }
            }
            // Home counts as visible when the point 7 units above the base centre projects on
            // screen. The arrow appears only while the vehicle is away and that point is off
            // screen.
            bool visible = Project(rig, BaseLayout.Center + Vector3.up * 7f, out Vector2 screen);
            bool showArrow = !cycle.VehicleHome.Value && !visible;
            UiFactory.Show(_arrowRoot, showArrow);
            if (!showArrow) return;
            Vector2 size = _hud.Size;
            Vector2 edge = EdgePoint(screen, out int octant);
            // Packs the octant with a time-of-day offset (day 0, dusk 8, night 16); for example,
            // night with octant 3 gives 19. Keys stay distinct while octants are below 8.
            int style = octant + (cycle.IsNight ? 16 : cycle.IsDusk ? 8 : 0);
            if (_arrowStyle != style)
            {
                _arrowStyle = style;
                _arrow.sprite = _hud.Skin.Get("ui_arrow_" + (HudFormat.ArrowDiagonal(octant) ? "ne" : "e") +
                    (cycle.IsNight ? "_night" : cycle.IsDusk ? "_dusk" : "_day"));
                _arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, HudFormat.ArrowRotation(octant));
                _distance.Color(cycle.IsNight ? Palette.Danger3 : cycle.IsDusk ? Palette.Fire4 : Palette.Fire6);
            }
            _arrowRoot.anchoredPosition = new Vector2(edge.x, -edge.y);
            // On the right half, the 56 px tag moves to the arrow's left (−60).
            _arrowTag.rectTransform.anchoredPosition = new Vector2(edge.x > size.x / 2f ? -60 : 20, 0);
            _distance.Number("{0:0} М", Mathf.Round(BaseLayout.Distance(vehicle.transform.position)));
            // At night, Floor(t·4) % 2 swaps the tag frame every quarter second to flash it.
            bool alarm = cycle.IsNight && Mathf.FloorToInt(Time.unscaledTime * 4f) % 2 == 0;
            _arrowTag.sprite = _hud.Skin.Get(alarm ? "ui_frame_panel_danger_9s" : "ui_frame_tag_9s");
        }

        private bool Project(PixelPerfectRig rig, Vector3 world, out Vector2 point)
        {
            // point is filled even when the target is off screen, and EdgePoint relies on that.
            // Dividing by Scale turns rig pixels into HUD units, and rounding keeps whole pixels.
            bool visible = rig.WorldToGui(world, out Vector2 pixel);
            point = new Vector2(Mathf.Round(pixel.x / _hud.Scale), Mathf.Round(pixel.y / _hud.Scale));
            return visible;
        }
    }
}
