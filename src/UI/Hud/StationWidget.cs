/*
 * Builds and updates a HUD card for whichever vehicle station the local player holds. The
 * constructor creates every sub-panel once: the driver card, the generic meter row, collector mode
 * and repair, lamp focus and frozen. Each call to Refresh then shows the sub-panels that fit the
 * station, the night/base state, the ice level and the barrel jam, and fills them from the
 * vehicle's replicated values. The frame and title are only redrawn when that combination changes.
 * Held gear and pedal input is released whenever the card hides, changes kind or freezes.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>
    /// Instances are driven from outside: constructed once under a parent rect, then Refresh is
    /// called with the active vehicle, typically every frame, since blinking and timers read
    /// Time.unscaledTime on each call.
    /// </summary>
    public sealed class StationWidget
    {
        /// <summary>
        /// Source of the factory, the skin sprites and fonts, and the Modal flag that blocks repair
        /// clicks.
        /// </summary>
        private readonly HudRoot _hud;
        private readonly UiFactory _f;
        private readonly RectTransform _root;

        /// <summary>
        /// The five sub-panels below overlap inside _root. Refresh toggles them, so more than one
        /// is never meant to be visible for a given state.
        /// </summary>
        private readonly RectTransform _driver;
        private readonly RectTransform _generic;
        private readonly RectTransform _repair;
        private readonly RectTransform _focus;
        private readonly RectTransform _frozen;

        /// <summary>
        /// Labels shared across modes. _main, _value and _footer are rewritten by both the daytime
        /// and base paths, so each path resets font, size and colour it depends on.
        /// </summary>
        private readonly UiLabel _title, _header, _footer, _main, _value, _repairResult;
        private readonly UiLabel _speed, _rpm, _boost, _steeringTitle, _frozenTitle;
        private readonly Image _collectorFrost, _icon, _ring;
        private readonly Image _repairZone, _repairCursor, _hatch, _steering;
        private readonly Image _brakeFill, _gasFill, _clutchFill;
        private readonly UiBar _bar;
        private readonly UiButton _mode;
        /// <summary>
        /// Ten RPM segments, coloured per frame in RefreshDriver by how many HudFormat.RpmSegments
        /// lights.
        /// </summary>
        private readonly Image[] _rpmPips = new Image[10];
        private readonly GearGate _gear;
        private readonly UiPedal _gas, _brake, _clutch;

        private readonly UiLabel _wideText, _focusText;
        private readonly Image _wideFrame, _focusFrame;
        private readonly Image _unlockMarker, _jamMarker;
        /// <summary>
        /// Ten pips used only at night for the gunner tower, lit in proportion to tower ammo.
        /// </summary>
        private readonly Image[] _ammoPips = new Image[10];
        /// <summary>
        /// Unscaled time until which the driver footer shows the gear error. The GearGate callback
        /// sets it three seconds ahead.
        /// </summary>
        private float _gearHintUntil;

        // What the card is currently about. Changing this re-seats the chrome.
        private int _lastKind = -1;

        public StationWidget(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            _f = hud.Factory;

            // Base card is 216 wide. Refresh later resizes its height to 56, 68 or 88 and moves it
            // to match.
            _root = _f.Panel(parent, "StationWidget", 8, -96, 216, 88, new Vector2(0, 0));

            // ---- header row -------------------------------------------------------
            _icon = _f.Icon(_root, "driver", 6, 6);
            _title = _f.Text(_root, "Station title", "Водитель", 26, 6, 100, 16, 12, null, TextAlignmentOptions.MidlineLeft);

            _header = _f.Text(_root, "Station prompt", "", 122, 7, 88, 14,
                8, Palette.Ice6, TextAlignmentOptions.Right);

            // Frost icon sits between title and mode button on the collector card and only appears
            // while the collector has partial ice.
            _collectorFrost = _f.Icon(_root, "frost", 76, 6);
            _collectorFrost.gameObject.SetActive(false);

            // Built at the driver-card height. Refresh repositions it every call so it follows the
            // card's bottom edge.
            _footer = _f.Text(_root, "Station hint", "", 6, 74, 204, 8,
                8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);

            // ---- driver card ------------------------------------------------------
            _driver = _f.Rect(_root, "Driver controls", 6, 6, 204, 76);

            // Boost status sits top-right of the driver card. RefreshDriver hides it while the
            // station has any ice, because the ice percentage takes over the header area.
            _boost = _f.Text(_driver, "Boost", "", 101, 0, 103, 14,
                8, Palette.Olive4, TextAlignmentOptions.Right);

            // The H pattern, with its slots placed from GearGate.Slot.
            var gate = _f.Fill(_driver, "H gate", 3, 19, 56, 50, Palette.Ice1, true);
            _f.Fill(gate.transform, "Neutral channel", 6, 24, 44, 2, Palette.Ice4);
            _f.Fill(gate.transform, "Reverse channel", 5, 6, 2, 19, Palette.Ice4);
            _f.Fill(gate.transform, "First channel", 27, 6, 2, 38, Palette.Ice4);
            _f.Fill(gate.transform, "Third channel", 49, 6, 2, 38, Palette.Ice4);

            var slots = new Image[6];
            for (var gear = ManualTransmission.Reverse; gear <= ManualTransmission.TopGear; gear++)
            {
                // GearGate.Slot returns a position scaled by the gate's 56 by 50 size. Subtracting
                // 5 centres the 10 by 10 slot, e.g. a slot at (0.5, 0.5) lands at (23, 20), the
                // same centre as the lever placed below.
                var at = GearGate.Slot(gear);
                int x = Mathf.RoundToInt(at.x * 56) - 5, y = Mathf.RoundToInt(at.y * 50) - 5;
                var slot = _f.Fill(gate.transform, "Gear " + ManualTransmission.Title(gear), x, y, 10, 10, Palette.Ice2);
                _f.Text(slot.transform, "Number", ManualTransmission.Title(gear), 0, 0, 10, 10, 8, Palette.Ice6, TextAlignmentOptions.Center);
                // The array index is the gear value plus one, so the loop's first gear, Reverse,
                // fills the lowest index.
                slots[gear + 1] = slot;
            }
            // Lever starts at the gate centre (24+4, 21+4 = 28, 25). GearGate moves it between the
            // slot rects passed in.
            var lever = _f.Fill(gate.transform, "Lever", 24, 21, 8, 8, Palette.Fire6);
            _f.Fill(lever.transform, "Lever center", 2, 2, 4, 4, Palette.Rust0);

            _gear = gate.gameObject.AddComponent<GearGate>();
            // The callback is the only writer of _gearHintUntil. It keeps the gear error on the
            // footer for three seconds of unscaled time.
            _gear.Initialize(hud, lever.rectTransform, slots, () => _gearHintUntil = Time.unscaledTime + 3f);

            _speed = _f.Text(_driver, "Speed", "", 68, 18, 42, 18,
                16, null, TextAlignmentOptions.MidlineLeft);
            _f.Text(_driver, "Speed unit", "КМ/Ч", 111, 25, 32, 8,
                8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);

            // Segments are 5 wide on a 7 step, so ten of them span from 69 to 137.
            for (var segment = 0; segment < _rpmPips.Length; segment++)
                _rpmPips[segment] = _f.Fill(_driver, "RPM " + segment, 69 + segment * 7, 40, 5, 6, Palette.Ice1);
            _rpm = _f.Text(_driver, "Engine RPM", "", 68, 49, 82, 8,
                8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);

            _steeringTitle = _f.Text(_driver, "Steering label", "РУЛЬ", 68, 60, 26, 8,
                8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            var track = _f.Fill(_driver, "Steering track", 98, 62, 42, 4, Palette.Ice0);
            _f.Fill(track.transform, "Center mark", 20, -1, 2, 6, Palette.Ice4);
            _steering = _f.Fill(track.transform, "Steering position", 20, -2, 2, 8, Palette.Fire6);

            // Each pedal is a 14 by 33 frame with a 12 wide fill inside. SetPedal resizes the fill
            // so it grows upward from the frame's bottom.
            var clutch = _f.Fill(_driver, "Clutch pedal", 145, 20, 14, 33, Palette.Ice0, true);
            _clutchFill = _f.Fill(clutch.transform, "Clutch pressure", 1, 30, 12, 2, Palette.Fire5);
            _clutch = clutch.gameObject.AddComponent<UiPedal>();
            // The clutch pedal sets Clutch, the other two set Gas true or false, which is what
            // tells the three UiPedal components apart.
            _clutch.Clutch = true;

            var brakePedal = _f.Fill(_driver, "Brake pedal", 166, 20, 14, 33, Palette.Ice0, true);
            _brakeFill = _f.Fill(brakePedal.transform, "Brake pressure", 1, 30, 12, 2, Palette.Danger2);
            _brake = brakePedal.gameObject.AddComponent<UiPedal>();
            _brake.Gas = false;

            var gasPedal = _f.Fill(_driver, "Gas pedal", 187, 20, 14, 33, Palette.Ice0, true);
            _gasFill = _f.Fill(gasPedal.transform, "Gas pressure", 1, 30, 12, 2, Palette.Olive4);
            _gas = gasPedal.gameObject.AddComponent<UiPedal>();
            _gas.Gas = true;

            // Static key hints drawn under the clutch, brake and gas pedals respectively.
            _f.Key(_driver, "C", 146, 56, 12);
            _f.Key(_driver, "S", 167, 56, 12);
            _f.Key(_driver, "W", 188, 56, 12);

            // ---- generic station content -----------------------------------------
            _generic = _f.Rect(_root, "Station status", 6, 25, 204, 20);

            _main = _f.Text(_generic, "Status", "", 0, 0, 204, 16, 12, Palette.Fire6, TextAlignmentOptions.MidlineLeft);
            // Meter used by gunner reload, shooter barrel heat, harpoon tension and, at night,
            // tower ammo. Refresh decides per call whether it is shown.
            _bar = new UiBar(_f, _generic, "Station meter", 42, 4, 132, 8);
            _hatch = _f.Image(_bar.Fill.transform, "Jammed pattern", "ui_hatch_danger", 0, 0, 130, 6);
            // Tiled so the danger pattern repeats rather than stretches when its width is matched
            // to the bar fill.
            _hatch.type = Image.Type.Tiled;

            // Fixed markers at 29 and 130 on the 132 wide bar. They are shown only for the shooter
            // and are not derived from temperature at runtime.
            _unlockMarker = _f.Fill(_bar.Root, "55 C", 29, -1, 1, 10, Palette.Ice6);
            _jamMarker    = _f.Fill(_bar.Root, "180 C", 130, -1, 1, 10, Palette.Danger2);

            _value = _f.Text(_generic, "Meter value", "", 177, 1, 28, 14,
                8, Palette.Ice8, TextAlignmentOptions.Right);

            for (var pip = 0; pip < _ammoPips.Length; pip++)
                _ammoPips[pip] = _f.Fill(_generic, "Ammo pip " + pip, 42 + pip * 8, 2, 6, 10, Palette.Fire5);

            // ---- collector buttons and repair -------------------------------------
            _mode = _f.Button(_root, "Collector mode", "", 115, 6, 95, 16, ToggleRepair);
            // The mode button label uses the small font so the two-option text fits in 95 units.
            _mode.Label.Text.font = hud.Skin.Small8;
            _mode.Label.Text.fontSize = 8;

            _repair = _f.Rect(_root, "Repair challenge", 6, 27, 204, 24);
            var repairBar = _f.Fill(_repair, "Catch green zone", 0, 0, 198, 12, Palette.Ice0, true);
            // Zone width is WindowWidth as a fraction of the 198 wide bar. Refresh moves it each
            // frame so it is centred on the repair target.
            _repairZone = _f.Fill(repairBar.transform, "Target", 0, 1,
                Mathf.RoundToInt(RepairChallenge.WindowWidth * 198), 10, Palette.Olive3);
            _f.Fill(_repairZone.transform, "Left edge", 0, 0, 1, 10, Palette.Olive4);
            _f.Fill(_repairZone.transform, "Right edge",
                Mathf.RoundToInt(RepairChallenge.WindowWidth * 198) - 1, 0, 1, 10, Palette.Olive4);

            _repairCursor = _f.Fill(repairBar.transform, "Cursor", 0, -3, 2, 18, Palette.Fire6);

            // Clicking anywhere on the bar counts as a repair attempt through AttemptRepair.
            repairBar.gameObject.AddComponent<UiActionSurface>().Click = AttemptRepair;
            _repairResult = _f.Text(_repair, "Attempt result", "", 0, 16, 204, 8, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);

            // ---- lamp focus -------------------------------------------------------
            _focus = _f.Rect(_root, "Lamp focus", 6, 26, 204, 17);
            _wideFrame = _f.Image(_focus, "Wide beam", "ui_frame_tag_9s", 0, 0, 66, 16, true);
            _wideText = _f.Text(_wideFrame.transform, "Wide", "ШИРОКИЙ 70°", 3, 1, 60, 14,
                8, Palette.Ice6, TextAlignmentOptions.Center);
            _focusFrame = _f.Image(_focus, "Focused beam", "ui_frame_tag_9s", 70, 0, 60, 16, true);
            _focusText = _f.Text(_focusFrame.transform, "Focus", "ФОКУС 18°", 3, 1, 54, 14,
                8, Palette.Fire6, TextAlignmentOptions.Center);
            // Static lamp panel. Only the highlight of the wide and focused tags changes, in
            // RefreshBase.
            _f.Text(_focus, "Damage bonus", "×1,6 УРОНА", 135, 0, 69, 16,
                8, Palette.Fire6, TextAlignmentOptions.MidlineLeft);

            // ---- frozen station ---------------------------------------------------
            _frozen = _f.Rect(_root, "Frozen station", 6, 25, 204, 20);
            _f.Key(_frozen, "E", 0, 1, 12);
            _frozenTitle = _f.Text(_frozen, "Thaw prompt", "ДЕРЖАТЬ — СКОЛОТЬ ЛЁД", 18, 0, 165, 16,
                12, Palette.Rime4, TextAlignmentOptions.MidlineLeft);
            _f.Image(_frozen, "Ice ring track", "ui_ring_track_16", 186, 0, 16, 16);
            _ring = _f.Image(_frozen, "Ice remaining", "ui_ring_16", 186, 0, 16, 16);
            _ring.type = Image.Type.Filled;
            // Radial fill lets Refresh show ice amount as a ring by setting fillAmount directly to
            // the ice value.
            _ring.fillMethod = Image.FillMethod.Radial360;
            _ring.color = Palette.Rime4;
        }

        /// <summary>
        /// Decides the card layout from station, night and ice, applies shared chrome, then hands
        /// off to RefreshDriver, RefreshBase or the inline gunner, shooter and collector branches.
        /// Each branch returns after writing its own footer.
        /// </summary>
        public void Refresh(VehicleController v, bool visible)
        {
            var station = v.Stations.LocalStation;
            // Hidden when there is no local station, the caller says invisible, or the game is
            // over.
            var show = visible && station != StationId.None && !v.Systems.IsGameOver;
            UiFactory.Show(_root, show);
            // Releasing input here means a pedal or lever held while the card disappears is not
            // left pressed.
            if (!show) { ResetInput(); return; }

            var night = v.IsParkedForNight;
            var tower = night ? BaseTower.ForStation(station) : null;
            // At night the ice comes from the base tower for this station, or 0 when there is
            // none. In the field it comes from the vehicle's per-station ice. A value of 1 or more
            // counts as frozen.
            var ice = night ? (tower != null ? tower.Ice.Value : 0f) : v.Stations.IceOf(station);
            var frozen = ice >= 1f;

            var driving = station == StationId.Driver && !night && !frozen;
            var collecting = station == StationId.Collector && !night && !frozen;
            var repairing = collecting && v.Repair.Repairing.Value;

            // Heights: frozen or night 56, driving 88, collecting 68, otherwise 56.
            var height = frozen || night ? 56 : driving ? 88 : collecting ? 68 : 56;
            // Position y is height plus 8, so a taller card keeps the same 8 unit gap from its
            // anchor.
            _root.anchoredPosition = new Vector2(8, height + 8);
            _root.sizeDelta = new Vector2(216, height);
            // Footer follows the bottom edge, e.g. at 88 it goes to -74 and at 56 to -42.
            _footer.Text.rectTransform.anchoredPosition = new Vector2(6, -(height - 14));

            // Packs station and three flags into one int so a change in any of them is detected.
            // For example, a station whose value is 2 gives 6 at night, 10 frozen, and 18 when
            // jammed in the field.
            var kind = (int)station
                     + (night ? 4 : 0)
                     + (frozen ? 8 : 0)
                     + (v.Weapons.Overheated.Value && station == StationId.Shooter && !night ? 16 : 0);
            if (kind != _lastKind)
            {
                // A different kind means a different set of controls, so any held input is dropped
                // before the chrome is swapped.
                ResetInput();
                _lastKind = kind;
                var jammed = (kind & 16) != 0;
                _root.GetComponent<Image>().sprite = _hud.Skin.Get(jammed ? "ui_frame_panel_danger_9s" : "ui_frame_panel_9s");
                // Icon priority is frost, then danger, then the base or vehicle icon looked up by
                // station value.
                _icon.sprite = _hud.Skin.Get("ui_icon_" + (frozen ? "frost" : jammed ? "danger"
                    : night ? UiTheme.BaseIcons[(int)station] : UiTheme.VehicleIcons[(int)station]));
                _title.Set(frozen ? "ПОСТ ОБЛЕДЕНЕЛ" : jammed ? "ЗАКЛИНИЛО"
                    : night ? StationInfo.BaseTitle(station) : StationInfo.Title(station));
                // The title is widened when frozen or at night, where nothing shares the header
                // row. It is narrowed to 48 for the collector so it does not overlap the frost
                // icon at 76 and the mode button.
                _title.Text.rectTransform.sizeDelta = new Vector2((frozen || night) ? 155 : (collecting ? 48 : 96), 17);
                _title.Color(frozen ? Palette.Rime4 : jammed ? Palette.Danger3 : Palette.Ice8);
            }
            UiFactory.Show(_driver, driving);
            // The generic row stays hidden for the driver at night, where the lamp focus panel
            // replaces it.
            UiFactory.Show(_generic, !driving && !frozen && !repairing && (!night || station != StationId.Driver));
            UiFactory.Show(_repair, repairing);
            UiFactory.Show(_mode, collecting);
            UiFactory.Show(_focus, night && station == StationId.Driver && !frozen);
            UiFactory.Show(_frozen, frozen);

            _header.Show(!driving && !collecting && !frozen && !night);
            // The collector's header is squeezed into 18 units at x 94, just after the frost icon,
            // to hold only the ice percentage.
            _header.Text.rectTransform.anchoredPosition = new Vector2(collecting ? 94 : 122, -7);
            _header.Text.rectTransform.sizeDelta = new Vector2(collecting ? 18 : 88, 14);

            // From 0.7 ice the icon and header blink. floor(time × 4) flips parity every 0.25 s,
            // e.g. time 1.1 gives 4 (shown) and 1.3 gives 5 (hidden).
            UiFactory.Show(_collectorFrost, collecting && ice > 0f && (ice < 0.7f || Mathf.FloorToInt(Time.unscaledTime * 4) % 2 == 0));
            if (ice > 0f && !frozen)
            {
                _header.Show(ice < 0.7f || Mathf.FloorToInt(Time.unscaledTime * 4) % 2 == 0);
                // The percentage is floored, so 0.734 ice reads 73. This overrides the earlier
                // visibility so the ice warning appears even on driver and collector cards.
                _header.Number(collecting ? "{0}%" : "ИНЕЙ {0}%", Mathf.Floor(ice * 100), 0);
                _header.Color(Palette.Rime4);
                if (driving) _boost.Show(false);
            }
            else if (!driving)
            {
                // Without ice, only the two weapon stations get a fire-button prompt. The rest
                // clear the header.
                _header.Set(station switch
                {
                    StationId.Shooter => "ЛКМ ОЧЕРЕДЬ",
                    StationId.Gunner => "ЛКМ ВЫСТРЕЛ",
                    _ => ""
                });
                _header.Color(Palette.Ice6);
            }

            if (frozen)
            {
                // Called every frame while frozen so no control can be held through the ice.
                ResetInput();
                _ring.fillAmount = ice;
                _footer.Set("ОРУЖИЕ И РУЛЬ НЕ РАБОТАЮТ, ПОКА ПОСТ ВО ЛЬДУ");
                _footer.Color(Palette.Rime4);
                return;
            }

            // Restores the normal footer colour that the frozen and collector paths may have
            // changed.
            _footer.Color(Palette.Ice6);

            if (driving) { RefreshDriver(v, ice); return; }
            if (night) { RefreshBase(station, tower); return; }

            var gunner = station == StationId.Gunner;

            // ---- generic controls -------------------------------------------------
            UiFactory.Show(_bar.Root, gunner || station == StationId.Shooter || (collecting && !repairing));
            for (var pip = 0; pip < _ammoPips.Length; pip++) UiFactory.Show(_ammoPips[pip], false);
            UiFactory.Show(_unlockMarker, station == StationId.Shooter);
            UiFactory.Show(_jamMarker, station == StationId.Shooter);

            _main.Show(!repairing);
            // Font and width are reset each call because RefreshBase switches _main to the larger
            // body font for the collector.
            _main.Text.font = _hud.Skin.Small8;
            _main.Text.fontSize = 8;
            _main.Text.rectTransform.sizeDelta = new Vector2(40, 17);
            _value.Show(true);

            if (gunner)
            {
                _main.Set("ЗАРЯД");
                _bar.Set(v.Weapons.ReloadProgress01, Palette.Fire5, Palette.Fire6);

                if (v.Weapons.ReloadProgress01 >= 1f)
                {
                    _value.Set("ГОТОВ");
                    _value.Color(Palette.Olive4);
                }
                else
                {
                    // Rounded to one decimal, e.g. 2.37 s becomes 23.7, then 24, then 2.4.
                    _value.Number("{0:1} С", Mathf.Round(v.Weapons.ReloadSecondsRemaining * 10f) / 10f);
                    _value.Color(Palette.Ice6);
                }

                UiFactory.Show(_hatch, false);
                _footer.Set("НЕ БЛИЖЕ 6,5 М · ВПЛОТНУЮ БЬЁТ СТРЕЛОК");
                return;
            }

            if (station == StationId.Shooter)
            {
                var temperature = v.Weapons.BarrelTemperature.Value;
                var jammedBarrel = v.Weapons.Overheated.Value;
                // "Hot" is a softer warning from UiTheme.BarrelHot. The jam itself comes from the
                // replicated Overheated flag, not from this threshold.
                var hot = temperature >= UiTheme.BarrelHot;

                _main.Set("СТВОЛ");
                _bar.Set(v.Weapons.BarrelHeat01,
                    jammedBarrel ? Palette.Danger2 : hot ? Palette.Fire3 : Palette.Fire4,
                    hot ? Palette.Fire4 : Palette.Fire5);
                _value.Number("{0:0}°C", Mathf.Round(temperature));
                _value.Color(jammedBarrel ? Palette.Danger3 : hot ? Palette.Fire4 : Palette.Ice8);
                UiFactory.Show(_hatch, jammedBarrel);
                // Hatch is resized to the current fill each frame so the jam pattern covers
                // exactly the heated part of the bar.
                _hatch.rectTransform.sizeDelta = _bar.Fill.rectTransform.sizeDelta;
                _footer.Set(jammedBarrel ? "ОСТУДИТЬ ДО 55 °C · КЛИН ОСТЫВАЕТ МЕДЛЕННЕЕ"
                    : hot ? "ГОРЯЧО — ОТПУСТИТЕ НА СЕКУНДУ" : "КОРОТКИЕ ОЧЕРЕДИ · ПРИ 180 °C КЛИН");
                _footer.Color(jammedBarrel ? Palette.Danger3 : hot ? Palette.Fire4 : Palette.Ice6);
                return;
            }

            if (collecting)
            {
                _mode.Label.Set(repairing ? "[E] КРАН | <color=#A2AC83>РЕМОНТ</color>"
                    : "[E] <color=#FFE07A>КРАН</color> | РЕМОНТ");
                _mode.Label.Color(Palette.Ice6);

                if (repairing)
                {
                    var repair = v.Repair;
                    // Offsetting by half the window width places the zone's left edge so the zone
                    // is centred on Target, e.g. Target 0.5 with width 0.2 gives 198 × 0.4 = 79.2,
                    // rounded to 79.
                    _repairZone.rectTransform.anchoredPosition = new Vector2(
                        Mathf.Round(198 * (repair.Target - RepairChallenge.WindowWidth / 2)), -1);
                    // Scaled by 196 rather than 198 so the 2 wide cursor stays inside the bar at
                    // Cursor 1.
                    _repairCursor.rectTransform.anchoredPosition = new Vector2(
                        Mathf.Round(196 * repair.Cursor), 3);

                    // An attempt this round is known by the replicated AttemptedRound matching the
                    // current Round. Until then the prompt asks the player to time the click.
                    var attempted = repair.AttemptedRound.Value == repair.Round;
                    _repairResult.Set(!attempted ? "ЛОВИТЕ МОМЕНТ"
                        : repair.LastSuccess.Value ? "+4 ПОПАДАНИЕ · СЛЕДУЮЩАЯ ЗОНА…" : "МИМО · ЖДИТЕ СЛЕДУЮЩУЮ ЗОНУ");
                    _repairResult.Color(attempted && repair.LastSuccess.Value ? Palette.Olive4 : Palette.Ice6);
                    // Speed for the current round, rounded to two decimals for the footer.
                    _footer.Number("ЛКМ / SPACE В ЗЕЛЁНУЮ ЗОНУ · ×{0:2}",
                        Mathf.Round(RepairChallenge.Speed(repair.Round) * 100f) / 100f);
                    return;
                }

                _main.Set("ТРОС");
                _bar.Set(v.Harpoon.Tension01, Palette.Fire4, Palette.Fire5);
                _value.Number("{0}%", Mathf.Round(v.Harpoon.Tension01 * 100f));
                _value.Color(Palette.Ice8);
                UiFactory.Show(_hatch, false);
                _repairResult.Set("");
                var hook = v.Harpoon.State.Value;
                var harpoon = v.Harpoon;

                // A full cargo hold overrides all hook and magnet hints.
                if (v.Systems.CargoFull)
                {
                    _footer.Set("ТРЮМ ПОЛОН · ДОМОЙ РАЗГРУЗИТЬСЯ");
                    _footer.Color(Palette.Danger3);
                }
                else if (harpoon.MagnetUnlocked)
                {
                    // Once the magnet is unlocked, the hook hint is shortened and combined with
                    // the magnet's readiness or its cooldown rounded up to whole seconds.
                    var hookHint = hook switch
                    {
                        VehicleHarpoon.HookState.Attached => "ТЯНИТЕ ЛКМ",
                        VehicleHarpoon.HookState.Idle => "ЛКМ КРЮК",
                        _ => "КРЮК ЗАНЯТ"
                    };
                    if (harpoon.MagnetReady)
                    {
                        _footer.Set(hookHint + " · ПКМ МАГНИТ ГОТОВ");
                        _footer.Color(Palette.Rime4);
                    }
                    else _footer.Number(hookHint + " · МАГНИТ {0:0} С", Mathf.Ceil(harpoon.MagnetCooldownRemaining));
                }
                else
                {
                    var line = hook switch
                    {
                        VehicleHarpoon.HookState.Flying => "ЛЕТИТ… · SHIFT ОТПУСТИТЬ",
                        VehicleHarpoon.HookState.Attached => "ЗАЦЕПИЛ — ТЯНИТЕ ЛКМ · SHIFT ОТПУСТИТЬ",
                        _ => "ВОЗВРАЩАЕТСЯ · КОТЁЛ ТОПИТ САМ"
                    };
                    // Only the idle hook shows the grab limit. The other states use the line
                    // chosen above.
                    if (hook == VehicleHarpoon.HookState.Idle)
                        _footer.Number("ЛКМ — КРЮК В КУЧИ ЛОМА · ДО {0} ЗА РАЗ", harpoon.GrabCount);
                    else _footer.Set(line);
                }
            }
        }

        /// <summary>
        /// Fills the driver card from the vehicle. It is called only when the local station is
        /// Driver, not parked and not frozen. Ice may still be above 0, which hides boost.
        /// </summary>
        private void RefreshDriver(VehicleController v, float ice)
        {
            _gear.Refresh(v);
            // Speed times 3.6 matches the km/h unit label, e.g. 10 becomes 36.
            _speed.Number("{0:0}", Mathf.Round(v.ReplicatedSpeed * 3.6f));
            var activeSegments = HudFormat.RpmSegments(v.EngineRpm01);
            for (var segment = 0; segment < _rpmPips.Length; segment++)
            {
                // Lit segments are olive for 0 to 2, fire for 3 to 7 and danger for 8 and 9. Unlit
                // 8 and 9 keep a dim danger tint so the red zone is always visible.
                _rpmPips[segment].color =
                    segment >= activeSegments ? (segment >= 8 ? Palette.Danger0 : Palette.Ice1)
                    : segment < 3 ? Palette.Olive4
                    : segment < 8 ? Palette.Fire5
                    : Palette.Danger2;
            }
            // Rounded to the nearest 10, e.g. 2347 becomes 2350.
            _rpm.Number("{0:0} ОБ/МИН", Mathf.Round(v.EngineRpm / 10f) * 10);
            // The track is 42 wide with its centre mark at 20, so steering of 1 puts the marker at
            // 40 and -1 at 0.
            _steering.rectTransform.anchoredPosition = new Vector2(20 + Mathf.Round(v.Steering.Value * 20), 2);
            _steeringTitle.Set("РУЛЬ");
            SetPedal(_clutchFill, v.Clutch.Value);
            SetPedal(_brakeFill, v.Brake.Value);
            SetPedal(_gasFill, v.Throttle.Value);
            _boost.Show(ice <= 0f);
            _boost.Set(v.IsBoosting ? "[SHIFT] БУСТ!" : v.BoostCooldown01 > 0f ? "[SHIFT] БУСТ ОСТЫВАЕТ" : "[SHIFT] БУСТ ГОТОВ");
            _boost.Color(v.IsBoosting ? Palette.Fire6 : v.BoostCooldown01 > 0f ? Palette.Ice6 : Palette.Olive4);

            var showingError = Time.unscaledTime < _gearHintUntil;
            var stalled = !v.EngineRunning.Value;
            // Footer priority: recent gear error, then stalled engine, then clutch at or past
            // ClutchDisengaged, then the default controls hint.
            _footer.Set(showingError ? "! " + v.GearError
                : stalled ? "ЗАГЛОХ · C + E ЗАПУСК · НАЧНИТЕ С 1"
                : v.Clutch.Value >= ManualTransmission.ClutchDisengaged ? "СЦЕПЛЕНИЕ ВЫЖАТО · ВЫБЕРИТЕ ПЕРЕДАЧУ"
                : "C СЦЕПЛЕНИЕ · , / . ПЕРЕДАЧИ · SPACE РУЧНИК");
            _footer.Color(showingError || stalled ? Palette.Danger3 : v.Clutch.Value >= ManualTransmission.ClutchDisengaged ? Palette.Fire6 : Palette.Ice6);
            _rpm.Color(stalled ? Palette.Danger3 : Palette.Ice6);
        }

        /// <summary>
        /// Turns a pedal value into a fill whose height is HudFormat.FillWidth out of 31. It is
        /// placed so the fill grows up from the bottom, e.g. height 31 sits at -1 and height 0 at
        /// -32.
        /// </summary>
        private static void SetPedal(Image fill, float value)
        {
            var height = HudFormat.FillWidth(value, 31);
            fill.rectTransform.anchoredPosition = new Vector2(1, -(32 - height));
            fill.rectTransform.sizeDelta = new Vector2(12, height);
        }

        /// <summary>
        /// Fills the night card. The driver gets the lamp focus toggle, tower stations get ammo,
        /// and other stations with no tower get the porter's crate status.
        /// </summary>
        private void RefreshBase(StationId station, BaseTower tower)
        {
            UiFactory.Show(_unlockMarker, false);
            UiFactory.Show(_jamMarker, false);
            UiFactory.Show(_hatch, false);
            UiFactory.Show(_bar.Root, station == StationId.Shooter);
            _value.Show(station == StationId.Gunner || station == StationId.Shooter);
            // Gunner shows ammo as pips. The shooter uses the bar instead.
            foreach (var pip in _ammoPips) UiFactory.Show(pip, station == StationId.Gunner);

            _main.Show(station != StationId.Driver);
            _main.Text.rectTransform.sizeDelta = new Vector2(station == StationId.Collector ? 204 : 40, 17);
            _main.Text.font = station == StationId.Collector ? _hud.Skin.Body12 : _hud.Skin.Small8;
            _main.Text.fontSize = station == StationId.Collector ? 12 : 8;

            if (station == StationId.Driver)
            {
                // Focus state is read from the lamp singleton. With no lamp the wide beam is shown
                // as selected.
                var focused = BaseLamp.Instance != null && BaseLamp.Instance.Focused;
                _wideText.Color(focused ? Palette.Ice5 : Palette.Fire6);
                _focusText.Color(focused ? Palette.Fire6 : Palette.Ice5);
                _focusFrame.sprite = _hud.Skin.Get(focused ? "ui_frame_focus_9s" : "ui_frame_tag_9s");
                _wideFrame.sprite = _hud.Skin.Get(!focused ? "ui_frame_focus_9s" : "ui_frame_tag_9s");
                _footer.Set("ЛКМ ДЕРЖАТЬ · СВЕТ НЕ РАНИТ — ОТКРЫВАЕТ ЦЕЛИ");
                return;
            }

            if (tower != null)
            {
                _main.Set("БОЕЗАПАС");
                // A destroyed tower is reported before empty ammo. The number is shown only when
                // alive and stocked.
                if (!tower.Structure.IsAlive) { _value.Set("СЛОМАНА"); _value.Color(Palette.Danger3); }
                else if (!tower.HasAmmo) { _value.Set("ПУСТО!"); _value.Color(Palette.Danger3); }
                else { _value.Number("{0}", tower.Ammo.Value); _value.Color(Palette.Fire6); }

                if (station == StationId.Gunner)
                    for (var pip = 0; pip < _ammoPips.Length; pip++)
                        _ammoPips[pip].color = pip < Mathf.CeilToInt(tower.Ammo01 * _ammoPips.Length) ? Palette.Fire5 : Palette.Ice1;
                else _bar.Set(tower.Ammo01, Palette.Fire4, Palette.Fire5);

                _footer.Set(station == StationId.Gunner
                    ? "В ТЕМНОТУ — ВСЛЕПУЮ · СНАРЯДЫ НЕСЁТ ПОДНОСЧИК"
                    : "ПОДНОСЧИК НЕСЁТ ЯЩИК ОТ СКЛАДА");
                return;
            }

            // Reached for a station without a tower at night, showing whether the porter is
            // carrying a crate.
            var porter = BasePorter.Instance;
            _main.Set((porter != null && porter.Carrying.Value) ? "ЯЩИК → К БАШНЕ" : "ЯЩИКИ — У СКЛАДА");
            _footer.Set("WASD ХОДИТЬ · E ДЕРЖАТЬ — ЧИНИТЬ И СБИВАТЬ ЛЁД");
        }

        /// <summary>
        /// Button handler for the collector mode. It re-checks station, freeze and night itself
        /// because a click can arrive when the card state is stale, then asks the server to flip
        /// the mode.
        /// </summary>
        private void ToggleRepair()
        {
            var v = VehicleController.Active;
            if (v == null) return;
            if (v.Stations.LocalStation == StationId.Collector
                && !v.Stations.IsFrozen(StationId.Collector)
                && !v.IsParkedForNight)
                v.Repair.SetModeRpc(!v.Repair.Repairing.Value);
        }

        private void AttemptRepair()
        {
            // Ignored while a modal is open so clicks on a dialog over the card do not count as
            // attempts.
            if (_hud.Modal) return;

            var v = VehicleController.Active;
            if (v == null) return;
            // The attempt is stamped with the network manager's server time, so timing is judged
            // in the shared server timebase rather than local time.
            if (v.Stations.LocalStation == StationId.Collector && v.Repair.Repairing.Value)
                v.Repair.AttemptRpc(v.NetworkManager.ServerTime.Time);
        }

        /// <summary>
        /// Releases the gear lever and all three pedals. It is called when the card hides, changes
        /// kind or freezes so no input stays held across states.
        /// </summary>
        public void ResetInput()
        {
            _gear?.Cancel();
            _gas?.Release();
            _brake?.Release();
            _clutch?.Release();
        }
    }
}
