/*
 * Builds a compact field HUD once in the constructor and then updates it on each Refresh call from
 * the vehicle, game cycle and network state. Refresh chooses between the driving panel and the
 * base-defense panel from whether the vehicle is parked for the night, and hides most widgets
 * while the shop is open. The crew, phase, terrain and hint updaters pack their inputs into an
 * integer key and rewrite labels only when that key changes. OnNews pushes messages into a
 * three-slot queue, which Refresh draws as timed toasts; ClearNews empties it.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Net;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>Compact field HUD: crew roles, phase/raid state, vehicle and base-defense panels, news and diagnostics.</summary>
    public sealed class HudFrame
    {
        private readonly HudRoot _hud;
        private readonly UiFactory _f;
        private readonly RectTransform _crew;
        /// <summary>
        /// One role icon, one player shape and one label per station; RefreshCrew indexes all three
        /// by station number.
        /// </summary>
        private readonly Image[] _roles = new Image[StationInfo.Count];
        private readonly Image[] _shapes = new Image[StationInfo.Count];
        private readonly UiLabel[] _crewLabels = new UiLabel[StationInfo.Count];
        /// <summary>
        /// Cached per-station keys for RefreshCrew; -1 makes the first pass write every slot. The
        /// loop indexes this array by station, so it needs at least StationInfo.Count entries.
        /// </summary>
        private readonly int[] _crewKeys = { -1, -1, -1, -1 };
        private readonly RectTransform _phase, _vehicle, _defense, _debug, _hints;
        private readonly UiLabel _phaseTitle, _phaseSub, _timer, _phaseBottom, _heatValue, _heatTrend, _hullValue, _fuel, _cargo, _surface;
        private readonly UiLabel _lampValue, _cannonValue, _mgValue, _walls, _porter, _nightKills, _scrap, _debugText, _hintText, _buffs;
        private readonly UiBar _hull, _lamp, _mg;
        private readonly HeatZoneBar _heat;
        /// <summary>
        /// One pip per raid burst; RefreshPhase lights them for the raid wave at night or as a
        /// countdown during prep.
        /// </summary>
        private readonly Image[] _raid = new Image[GameCycle.RaidBursts];
        /// <summary>
        /// Ten shell pips; RefreshDefense lights ceil(ammo fraction × 10) of them.
        /// </summary>
        private readonly Image[] _cannon = new Image[10];
        private readonly Image _hullIcon, _phaseIcon, _dayLine, _dayFill, _duskFill, _dayMarker;
        /// <summary>
        /// Packed key of the phase inputs from RefreshPhase; -1 forces the banner to be written on
        /// the first call.
        /// </summary>
        private long _phaseKey = -1;
        /// <summary>
        /// Last surface and hint keys; -1 forces the first write of each.
        /// </summary>
        private int _terrainKey = -1, _hintKey = -1;
        private readonly RectTransform _toastRoot;
        /// <summary>
        /// Index 0 of the toast slots and the parallel arrays below always holds the newest
        /// message; OnNews shifts older ones toward index 2.
        /// </summary>
        private readonly ToastSlot[] _toasts = new ToastSlot[3];
        private readonly string[] _messages = new string[3];
        private readonly Color[] _messageColors = new Color[3];
        private readonly GameCycle.News[] _news = new GameCycle.News[3];
        /// <summary>
        /// Unscaled time at which each message expires.
        /// </summary>
        private readonly float[] _until = new float[3];
        /// <summary>
        /// Frame on which each message arrived; Refresh uses it for a short slide-in offset.
        /// </summary>
        private readonly int[] _frames = new int[3];
        /// <summary>
        /// Heat-trend sampling state, the next time the debug text may be rebuilt, and an
        /// exponentially smoothed FPS.
        /// </summary>
        private float _nextHeatSample, _oldHeat, _heatRate, _nextDebug, _fps;

        private sealed class ToastSlot
        {
            public RectTransform Root;
            public Image Icon;
            public UiLabel Text;
        }

        /// <summary>
        /// Creates every widget once. Later code only changes sprites, colours, text, sizes and
        /// visibility.
        /// </summary>
        public HudFrame(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            _f = hud.Factory;

            _crew = _f.Panel(parent, "CrewStrip", 8, 8, 162, 38);
            for (int i = 0; i < StationInfo.Count; i++)
            {
                // Crew columns are 38 px apart from x=6, so the four stations start at 6, 44, 82
                // and 120.
                int x = 6 + i * 38;
                _roles[i] = _f.Icon(_crew, UiTheme.VehicleIcons[i], x + 10, 5);
                _shapes[i] = _f.Image(_crew, "Player shape", "ui_shape_p" + (i + 1), x + 22, 14, 8, 8, false);
                _crewLabels[i] = _f.Text(_crew, "Crew", "", x, 24, 36, 8, 8, null, TextAlignmentOptions.Center);
            }

            _phase = _f.Panel(parent, "PhaseBanner", 228, 8, 184, 38);
            _phaseIcon = _f.Icon(_phase, "sun", 6, 5);
            _phaseTitle = _f.Text(_phase, "Phase", "ДЕНЬ 1", 26, 5, 68, 16, 12, Palette.Fire6, TextAlignmentOptions.MidlineLeft);
            _phaseSub = _f.Text(_phase, "Wave", "", 82, 7, 52, 12, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            _timer = _f.Text(_phase, "Timer", "4:00", 136, 4, 42, 18, 16, null, TextAlignmentOptions.Right);
            _phaseBottom = _f.Text(_phase, "State", "", 7, 24, 186, 8, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            // The day timeline is 170 px wide. The dusk segment, the elapsed fill and the marker
            // are its children, so RefreshPhase positions them in timeline coordinates.
            _dayLine = _f.Fill(_phase, "Day timeline", 7, 26, 170, 4, Palette.Ice0);
            _duskFill = _f.Fill(_dayLine.transform, "Dusk", 127, 0, 43, 4, Palette.Fire1);
            _dayFill = _f.Fill(_dayLine.transform, "Elapsed", 0, 0, 1, 4, Palette.Ice4);
            _dayMarker = _f.Fill(_dayLine.transform, "Time marker", 0, -2, 2, 8, Palette.Ice8);
            for (int i = 0; i < _raid.Length; i++)
            {
                // Raid pips are 6 px wide with an 8 px pitch, starting at x=60 inside the phase
                // banner.
                _raid[i] = _f.Fill(_phase, "Raid " + i, 60 + i * 8, 26, 6, 4, Palette.Ice1);
            }

            _vehicle = _f.Panel(parent, "VehiclePanel", -184, 8, 176, 64, new Vector2(1, 1));
            _hullIcon = _f.Icon(_vehicle, "hull", 6, 6);
            _hull = new UiBar(_f, _vehicle, "Hull", 26, 10, 110, 8);
            _hullValue = _f.Text(_vehicle, "Hull value", "", 140, 7, 30, 14, 8);
            _f.Icon(_vehicle, "heat", 6, 24);
            _heat = new HeatZoneBar(_f, _vehicle, 26, 28);
            _heatTrend = _f.Text(_vehicle, "Trend", "", 137, 25, 8, 12, 8);
            _heatValue = _f.Text(_vehicle, "Heat value", "", 146, 25, 24, 12, 8);
            _f.Icon(_vehicle, "fuel", 6, 42);
            _fuel = _f.Text(_vehicle, "Fuel", "", 25, 44, 30, 12, 8);
            _f.Icon(_vehicle, "scrap", 56, 42);
            _cargo = _f.Text(_vehicle, "Cargo", "", 75, 44, 30, 12, 8);
            _surface = _f.Text(_vehicle, "Surface", "", 107, 44, 63, 12, 8, Palette.Ice6, TextAlignmentOptions.Right);
            _buffs = _f.Text(_vehicle, "Boosters", "", 6, 60, 164, 10, 8, Palette.Fire6);

            // The defense panel sits where the vehicle panel is; Refresh shows at most one of
            // them.
            _defense = _f.Panel(parent, "BaseDefensePanel", -184, 8, 176, 98, new Vector2(1, 1), false);
            _f.Icon(_defense, "lamp", 6, 6);
            _lamp = new UiBar(_f, _defense, "Lamp health", 26, 10, 110, 8);
            _lampValue = _f.Text(_defense, "Lamp value", "", 140, 7, 30, 12, 8);
            _f.Icon(_defense, "gunner", 6, 24);
            for (int i = 0; i < 10; i++)
            {
                _cannon[i] = _f.Fill(_defense, "Shell " + i, 27 + i * 8, 27, 6, 10, Palette.Fire5);
            }
            _cannonValue = _f.Text(_defense, "Cannon ammo", "", 108, 25, 62, 12, 8, null, TextAlignmentOptions.Right);
            _f.Icon(_defense, "shooter", 6, 42);
            _mg = new UiBar(_f, _defense, "MG ammo", 26, 46, 110, 8);
            _mgValue = _f.Text(_defense, "MG value", "", 140, 43, 30, 12, 8);
            _f.Icon(_defense, "wall", 6, 60);
            _walls = _f.Text(_defense, "Walls", "", 26, 62, 43, 12, 8);
            _f.Icon(_defense, "crate", 73, 60);
            _porter = _f.Text(_defense, "Porter", "", 93, 62, 77, 12, 8, Palette.Ice6);
            _f.Icon(_defense, "skull", 6, 78);
            _nightKills = _f.Text(_defense, "Night kills", "", 26, 80, 25, 12, 8, Palette.Rime4);
            _f.Text(_defense, "Night kills title", "ОТБИТО", 51, 80, 58, 12, 8, Palette.Ice6);
            _f.Icon(_defense, "scrap", 114, 78);
            _scrap = _f.Text(_defense, "Scrap", "", 134, 80, 36, 12, 8, Palette.Fire6);

            _debug = _f.Panel(parent, "Debug F1", 8, 50, 176, 42);
            _debugText = _f.Text(_debug, "Diagnostics", "", 5, 4, 166, 34, 8, Palette.Ice6, TextAlignmentOptions.TopLeft, true);

            _hints = _f.Image(parent, "HintStrip", "ui_frame_tag_9s", -248, -28, 240, 20, true, false).rectTransform;
            // An anchor of (1,0) pins the hint strip to the parent's bottom-right corner.
            _hints.anchorMin = _hints.anchorMax = new Vector2(1, 0);
            _hintText = _f.Text(_hints, "Hints", "", 5, 3, 230, 14, 8, Palette.Ice6, TextAlignmentOptions.Center);

            _toastRoot = _f.Rect(parent, "News", 200, 50, 240, 70);
            for (int i = 0; i < 3; i++)
            {
                // Toast frames are 22 px tall and spaced 24 px apart. Each stays inactive until
                // Refresh finds a live message for its slot.
                RectTransform root = _f.Image(_toastRoot, "Toast " + i, "ui_frame_toast_9s", 0, i * 24, 240, 22, true, false).rectTransform;
                _toasts[i] = new ToastSlot { Root = root, Icon = _f.Icon(root, "sun", 3, 3), Text = _f.Text(root, "Message", "", 23, 3, 212, 16, 8) };
                root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Panel visibility comes first, then the per-section updates. Only the panel that is
        /// visible is refreshed: defense values while parked for the night, vehicle values
        /// otherwise.
        /// </summary>
        public void Refresh(NetBootstrap bootstrap, VehicleController vehicle, GameCycle cycle, bool shop)
        {
            bool night = vehicle.IsParkedForNight;
            UiFactory.Show(_vehicle, !night && !shop);
            UiFactory.Show(_defense, night && !shop);
            RefreshCrew(vehicle, night);
            RefreshPhase(cycle, vehicle);
            if (night) RefreshDefense(cycle);
            else RefreshVehicle(vehicle);

            // Selects the hint text: 0 when the shop is closed, 2 in the morning, 3 on a non-host
            // client, 4 during prep, and 1 otherwise. The morning check comes before the host
            // check, so a host also gets hint 2 in the morning.
            int hintKey = !cycle.ShopOpen ? 0 : cycle.Phase.Value == CyclePhase.Morning ? 2 : !bootstrap.Network.IsHost ? 3 : cycle.IsPrep ? 4 : 1;
            if (_hintKey != hintKey)
            {
                _hintKey = hintKey;
                // Hints 2 and 3 share the same text.
                _hintText.Set(hintKey == 4 ? "[TAB] МАСТЕРСКИЕ   [N] НОЧЬ   [ESC] ПАУЗА" :
                    hintKey == 1 ? "[TAB] МАСТЕРСКИЕ   [N] СБОРЫ   [ESC] ПАУЗА" : hintKey == 2 || hintKey == 3 ? "[TAB] МАСТЕРСКИЕ   [ESC] ПАУЗА" : "[1–4] ПОСТ   [M] ЗВУК   [ESC] ПАУЗА");
            }
            UiFactory.Show(_toastRoot, !shop);
            UiFactory.Show(_hints, !shop);
            // Centres the 240 px toast column. For example, a HUD width of 640 gives floor(320) −
            // 120 = 200.
            _toastRoot.anchoredPosition = new Vector2(Mathf.Floor(_hud.Size.x / 2) - 120, -50);
            for (int i = 0; i < 3; i++)
            {
                // A slot is shown only while its message is non-null and unexpired; ClearNews
                // nulls messages to hide them at once.
                bool visible = _messages[i] != null && Time.unscaledTime < _until[i];
                UiFactory.Show(_toasts[i].Root, visible);
                if (visible)
                {
                    ToastSlot slot = _toasts[i];
                    slot.Text.Set(_messages[i]);
                    // Only the newest toast keeps its own colour; older ones fade to the neutral
                    // tone.
                    slot.Text.Color(i == 0 ? _messageColors[i] : Palette.Ice6);
                    slot.Icon.sprite = _hud.Skin.Get(NewsIcon(_news[i]));
                    // Slots stack downward 24 px apart. A new message starts 4 px lower, and the
                    // offset shrinks by 1 px per frame, so it reaches rest after four frames.
                    slot.Root.anchoredPosition = new Vector2(0, -i * 24 + Mathf.Max(0, 4 - (Time.frameCount - _frames[i])));
                }
            }

            UiFactory.Show(_debug, _hud.DebugOpen);
            // The smoothing runs on every call, even while diagnostics are hidden, so the value is
            // already settled when the panel opens. Max guards against a zero frame delta.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), .05f);
            if (_hud.DebugOpen && Time.unscaledTime >= _nextDebug)
            {
                // Diagnostics are rebuilt at most twice per second to keep string formatting
                // cheap.
                _nextDebug = Time.unscaledTime + .5f;
                int visible = 0;
                foreach (EnemyBase enemy in EnemyBase.All) if (enemy.IsVisible) visible++;
                ulong rtt = 0;
                // RTT is queried only on a non-server peer, measured to the server. The server,
                // and any transport that is not UnityTransport, report 0.
                if (!bootstrap.Network.IsServer)
                {
                    UnityTransport transport = bootstrap.Network.NetworkConfig.NetworkTransport as UnityTransport;
                    rtt = transport != null ? transport.GetCurrentRtt(NetworkManager.ServerClientId) : 0;
                }
                _debugText.Set($"{(bootstrap.Network.IsHost ? "ХОСТ" : "КЛИЕНТ")} · ПИНГ {rtt} МС · {CrewPlayer.HumanCount}/4 · {_fps:0} FPS\nИЗМОРОЗЬ {Enemies.AliveCount} · ВИДНО {visible} · УБИТО {vehicle.Systems.Kills.Value}\n{(bootstrap.Network.IsHost ? "<color=#F9B347>N НОЧЬ · F5 ФАЗА · F6 +50 ЛОМА</color>" : "F1 — СКРЫТЬ ОТЛАДКУ")}");
            }
        }

        /// <summary>
        /// Each station's key packs the night flag into bit 0, the occupant number from bit 1, the
        /// bot flag as 32 and the local-player flag as 64. For example, a local human player 3 at
        /// night gives 1|6|64 = 71, and an empty slot by day gives 0.
        /// </summary>
        private void RefreshCrew(VehicleController v, bool night)
        {
            for (int i = 0; i < StationInfo.Count; i++)
            {
                bool present = v.Stations.TryGetOccupant((StationId)i, out CrewPlayer occupant);
                int key = (night ? 1 : 0) | (present ? occupant.Number.Value << 1 : 0) | (present && occupant.IsBot ? 32 : 0) | (present && occupant == CrewPlayer.Local ? 64 : 0);
                if (_crewKeys[i] == key) continue;
                _crewKeys[i] = key;
                // At night the role icons switch from the vehicle set to the base set.
                _roles[i].sprite = _hud.Skin.Get("ui_icon_" + (night ? UiTheme.BaseIcons[i] : UiTheme.VehicleIcons[i]));
                _roles[i].color = present ? Color.white : Palette.Dusk3;
                UiFactory.Show(_shapes[i], present);
                if (present) _shapes[i].sprite = _hud.Skin.Get("ui_shape_p" + occupant.Number.Value);
                _crewLabels[i].Set(HudFormat.Crew(present ? occupant.Number.Value : 0, present && occupant.IsBot, present && occupant == CrewPlayer.Local));
                _crewLabels[i].Color(present ? occupant.Color : Palette.Dusk3);
            }
        }

        /// <summary>
        /// "Cold" means night while the vehicle is away from home. It widens the banner to 200 px
        /// and switches it to the danger frame.
        /// </summary>
        private void RefreshPhase(GameCycle c, VehicleController v)
        {
            bool cold = c.IsNight && !c.VehicleHome.Value;
            int width = cold ? 200 : 184;
            _phase.sizeDelta = new Vector2(width, 38);
            // Centres the banner: with a HUD width of 640 and a cold banner, the x position is 320
            // − 100 = 220.
            _phase.anchoredPosition = new Vector2(Mathf.Floor(_hud.Size.x / 2) - width / 2, -8);
            _phase.GetComponent<Image>().sprite = _hud.Skin.Get(cold ? "ui_frame_panel_danger_9s" : "ui_frame_panel_9s");
            // Key layout: phase in bits 0–2, day from bit 3, cargo-full at bit 12, remaining
            // seconds (rounded up) from bit 22, dusk at 40, home at 41, raid wave from 42, and
            // rounded cold damage from 47. Each field must fit below the next field's shift or
            // changes collide. Because the seconds are rounded up, the banner redraws about once
            // per second.
            long key = (int)c.Phase.Value | ((long)c.Day.Value << 3) | (v.Systems.CargoFull ? 1L << 12 : 0) | ((long)Mathf.CeilToInt(c.PhaseRemaining) << 22) |
                (c.IsDusk ? 1L << 40 : 0) | (c.VehicleHome.Value ? 1L << 41 : 0) | ((long)c.RaidWave.Value << 42) | ((long)Mathf.RoundToInt(HeatModel.NightColdDamage(v.Systems.Heat.Value)) << 47);
            if (_phaseKey != key)
            {
                _phaseKey = key;
                bool prep = c.IsPrep;
                // Colour priority: cold first, then night or prep, then dusk, then the normal day
                // colour.
                Color title = cold ? Palette.Danger3 : c.IsNight || prep ? Palette.Rime4 : c.IsDusk ? Palette.Fire4 : Palette.Fire6;
                _phaseTitle.Color(title);
                // The prep timer turns to the danger colour once 5 seconds or fewer remain.
                _timer.Color(prep ? c.PhaseRemaining <= 5 ? Palette.Danger3 : Palette.Rime4 : c.IsDusk ? Palette.Fire4 : Palette.Ice8);
                _phaseTitle.Text.rectTransform.sizeDelta = new Vector2(cold ? 132 : 68, 17);
                _phaseTitle.Set(cold ? "НОЧЬ В ПУСТОШИ" : c.IsNight ? $"НОЧЬ {c.Day.Value}" : prep ? "СБОРЫ" : c.Phase.Value == CyclePhase.Morning ? $"УТРО · ДЕНЬ {c.Day.Value}" : c.IsDusk ? "ТЕМНЕЕТ" : $"ДЕНЬ {c.Day.Value}");
                // Morning overrides the earlier title width of 68 or 132 px with 110 px, to fit
                // the longer morning title.
                if (c.Phase.Value == CyclePhase.Morning) _phaseTitle.Text.rectTransform.sizeDelta = new Vector2(110, 17);
                _phaseSub.Show(!cold && c.Phase.Value != CyclePhase.Morning);
                _phaseSub.Set(c.IsNight ? "ДО РАССВЕТА" : prep ? "ДО НОЧИ" : c.VehicleHome.Value ? "ДОМА" : v.Systems.CargoFull ? "ТРЮМ ПОЛОН" : "ОХОТА");
                _phaseSub.Color(!c.IsNight && !c.VehicleHome.Value && v.Systems.CargoFull ? Palette.Danger3 : Palette.Ice6);
                // Keeps the timer 48 px from the banner's right edge whichever width is in use.
                _timer.Text.rectTransform.anchoredPosition = new Vector2(width - 48, -4);
                _timer.Set(HudFormat.Time(c.PhaseRemaining));
                _phaseIcon.sprite = _hud.Skin.Get("ui_icon_" + (cold ? "danger" : c.IsNight ? "moon" : prep ? "wrench" : c.IsDusk ? "lamp" : "sun"));
                _phaseBottom.Set(cold ? $"МОРОЗ -{HeatModel.NightColdDamage(v.Systems.Heat.Value):0}/С · ТОЛЬКО ФАРЫ · К ФОНАРЮ!" :
                    c.IsNight ? $"РАШ {c.RaidWave.Value}/15" : prep ? "ПРОКАЧКА" : "ВЫЕЗД ЗА ВОРОТА ИЛИ ПО ТАЙМЕРУ");
                _phaseBottom.Color(cold ? Palette.Danger3 : Palette.Ice6);
                // In the Day phase the timeline replaces the bottom text line; every other phase
                // shows the text instead.
                UiFactory.Show(_dayLine, c.Phase.Value == CyclePhase.Day);
                _phaseBottom.Show(c.Phase.Value != CyclePhase.Day);
                // During prep the pips count down the remaining fraction: for example, 30 s left
                // of 60 with N bursts lights ceil(N/2). At night the count is the raid wave.
                // Max(1, …) prevents division by zero.
                int count = prep ? Mathf.CeilToInt(c.PhaseRemaining / Mathf.Max(1, c.PhaseDuration.Value) * GameCycle.RaidBursts) : c.RaidWave.Value;
                for (int i = 0; i < GameCycle.RaidBursts; i++)
                {
                    UiFactory.Show(_raid[i], (c.IsNight && !cold) || prep);
                    _raid[i].color = i < count ? Palette.Rime4 : Palette.Ice1;
                }
            }
            // The timeline sits outside the key check, so it moves on every call rather than once
            // per second.
            if (c.Phase.Value == CyclePhase.Day)
            {
                int fill = HudFormat.FillWidth(c.PhaseElapsed / Mathf.Max(1, c.PhaseDuration.Value), 170);
                _dayFill.rectTransform.sizeDelta = new Vector2(fill, 4);
                _dayFill.color = c.IsDusk ? Palette.Fire4 : Palette.Ice4;
                // The dusk segment covers the last DuskDuration of the phase. For example, 60 s of
                // dusk in a 240 s day passes fraction 0.75 to FillWidth. Min clamps the fraction
                // so that a dusk longer than the day starts at 0.
                int start = HudFormat.FillWidth(1 - Mathf.Min(1, CycleClock.DuskDuration / Mathf.Max(1, c.PhaseDuration.Value)), 170);
                _duskFill.rectTransform.anchoredPosition = new Vector2(start, 0);
                _duskFill.rectTransform.sizeDelta = new Vector2(170 - start, 4);
                _dayMarker.rectTransform.anchoredPosition = new Vector2(fill, 2);
            }
        }

        /// <summary>
        /// Hull counts as low below 25% of MaxHull, which changes the bar colours and makes the
        /// icon blink.
        /// </summary>
        private void RefreshVehicle(VehicleController v)
        {
            VehicleSystems s = v.Systems;
            bool low = s.Hull.Value / s.MaxHull < .25f;
            _hull.Set(s.Hull.Value / s.MaxHull, low ? Palette.Danger2 : Palette.Olive3, low ? Palette.Danger3 : Palette.Olive4);
            // floor(t × 4) % 2 flips every 0.25 s, so the icon shows the danger colour half the
            // time.
            _hullIcon.color = low && Mathf.FloorToInt(Time.unscaledTime * 4) % 2 == 0 ? Palette.Danger3 : Color.white;
            _hullValue.Number("{0:0}", Mathf.Ceil(s.Hull.Value));
            _heat.Set(s.Heat.Value);
            // Every 0.5 s the heat change is converted to units per second. For example, a rise
            // from 40 to 41 gives 2 and shows ↑. A rate with magnitude below 0.5 shows no arrow.
            if (Time.unscaledTime >= _nextHeatSample) { _heatRate = (s.Heat.Value - _oldHeat) / .5f; _oldHeat = s.Heat.Value; _nextHeatSample = Time.unscaledTime + .5f; _heatTrend.Set(Mathf.Abs(_heatRate) < .5f ? "" : _heatRate > 0 ? "↑" : "↓"); _heatTrend.Color(_heatRate > 0 ? Palette.Olive4 : Palette.Ice6); }
            _heatValue.Number("{0:0}", Mathf.Round(s.Heat.Value));
            _fuel.Number("{0}/{1}", s.Fuel.Value, s.FuelCapacity);
            _cargo.Number("{0}/{1}", s.Scrap.Value, s.CargoCapacity);
            _cargo.Color(s.CargoFull ? Palette.Danger3 : Palette.Ice8);
            float speed = s.SpeedBuffRemaining, attack = s.DamageBuffRemaining;
            bool buff = speed > 0 || attack > 0;
            // The panel grows 10 px to fit the booster line at y=60, and shrinks back when no
            // booster is active.
            _vehicle.sizeDelta = new Vector2(176, buff ? 74 : 64);
            _buffs.Show(buff);
            // When both boosters are active, both are listed. Otherwise only the active one is
            // shown; Max picks its remaining time because the other is not positive.
            if (buff) _buffs.Set(speed > 0 && attack > 0 ? $"{HudFormat.Booster(BoosterKind.Speed, speed)} · {HudFormat.Booster(BoosterKind.Damage, attack)}" : HudFormat.Booster(speed > 0 ? BoosterKind.Speed : BoosterKind.Damage, Mathf.Max(speed, attack)));
            // Being on the track gets key 100; otherwise the key is the surface enum value. This
            // relies on no surface value being 100.
            int terrainKey = v.NetOnTrack.Value ? 100 : (int)v.NetSurface.Value;
            if (_terrainKey != terrainKey)
            {
                _terrainKey = terrainKey;
                // Snow and deep snow have custom labels; other surfaces use their upper-cased
                // title.
                _surface.Set(terrainKey == 100 ? "КОЛЕЯ" : v.NetSurface.Value == SurfaceType.Snow ? "ЦЕЛИНА" : v.NetSurface.Value == SurfaceType.Deep ? "ГЛУБ. СНЕГ" : SurfaceModel.Title(v.NetSurface.Value).ToUpperInvariant());
            }
        }

        /// <summary>
        /// If the lamp or a tower is missing, its widgets keep whatever they last showed.
        /// </summary>
        private void RefreshDefense(GameCycle c)
        {
            BaseStructure lamp = BaseStructure.Lamp;
            if (lamp != null)
            {
                // The lamp bar turns to the danger colour below 30% health.
                _lamp.Set(lamp.Health01, lamp.Health01 < .3f ? Palette.Danger2 : Palette.Fire5, Palette.Fire6);
                _lampValue.Number("{0:0}", Mathf.Ceil(lamp.Health.Value));
            }
            BaseTower cannon = BaseTower.Get(BaseTower.Weapon.Cannon), mg = BaseTower.Get(BaseTower.Weapon.MachineGun);
            if (cannon != null)
            {
                // Lit shells = ceil(fraction × 10). For example, 0.34 lights 4, and any ammo above
                // zero lights at least one.
                for (int i = 0; i < 10; i++) _cannon[i].color = i < Mathf.CeilToInt(cannon.Ammo01 * 10) ? Palette.Fire5 : Palette.Ice1;
                // When the cannon is broken, frozen or empty, the pips hide and the label widens
                // from x=26 to 144 px to hold the status text.
                bool unusable = !cannon.Structure.IsAlive || cannon.IsFrozen || !cannon.HasAmmo;
                for (int i = 0; i < 10; i++) UiFactory.Show(_cannon[i], !unusable);
                _cannonValue.Text.rectTransform.anchoredPosition = new Vector2(unusable ? 26 : 108, -25);
                _cannonValue.Text.rectTransform.sizeDelta = new Vector2(unusable ? 144 : 62, 14);
                TowerValue(_cannonValue, cannon);
            }
            if (mg != null)
            {
                bool unusable = !mg.Structure.IsAlive || mg.IsFrozen || !mg.HasAmmo;
                UiFactory.Show(_mg.Root, !unusable);
                _mgValue.Text.rectTransform.anchoredPosition = new Vector2(unusable ? 26 : 140, -43);
                _mgValue.Text.rectTransform.sizeDelta = new Vector2(unusable ? 144 : 30, 14);
                // Status text is left-aligned across the widened label, while the ammo count stays
                // right-aligned beside the bar.
                _mgValue.Text.alignment = unusable ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;
                _mg.Set(mg.Ammo01, mg.HasAmmo ? Palette.Fire5 : Palette.Danger2, Palette.Fire6);
                TowerValue(_mgValue, mg);
            }
            // C# evaluates arguments left to right, so CountAliveWalls runs and sets total before
            // total is read as the second argument.
            _walls.Number("{0}/{1}", BaseStructure.CountAliveWalls(out int total), total);
            BasePorter porter = BasePorter.Instance;
            // Porter status priority: stunned, then repairing, then carrying, then idle. A missing
            // porter shows a dash.
            _porter.Set(porter == null ? "—" : porter.Stunned.Value ? "ОГЛУШЁН!" : porter.Working.Value ? "ЧИНИТ" : porter.Carrying.Value ? "НЕСЁТ ЯЩИК" : "НАЛЕГКЕ");
            // The colours follow the same priority order as the status text.
            _porter.Color(porter != null && porter.Stunned.Value ? Palette.Danger3 : porter != null && porter.Working.Value ? Palette.Olive4 : porter != null && porter.Carrying.Value ? Palette.Fire6 : Palette.Ice6);
            _nightKills.Number("{0}", c.NightKills.Value);
            _scrap.Number("{0}", c.Scrap.Value);
        }

        /// <summary>
        /// Tower status priority: broken, then frozen, then out of ammo; otherwise the label shows
        /// the round count.
        /// </summary>
        private static void TowerValue(UiLabel label, BaseTower t)
        {
            if (!t.Structure.IsAlive) { label.Set("СЛОМАНА"); label.Color(Palette.Danger3); }
            else if (t.IsFrozen) { label.Set("ВО ЛЬДУ (E)"); label.Color(Palette.Rime4); }
            else if (!t.HasAmmo) { label.Set("ПУСТО!"); label.Color(Palette.Danger3); }
            else { label.Number("{0}", t.Ammo.Value); label.Color(Palette.Ice8); }
        }

        /// <summary>
        /// Upgrade news is ignored. Other news shifts slots 0 and 1 down, dropping the oldest in
        /// slot 2, and lands in slot 0 for 5 seconds of unscaled time. The text is upper-cased, so
        /// it must not be null.
        /// </summary>
        public void OnNews(GameCycle.News news, string text, Color color)
        {
            if (news == GameCycle.News.Upgraded) return;
            for (int i = 2; i > 0; i--) { _messages[i] = _messages[i - 1]; _news[i] = _news[i - 1]; _messageColors[i] = _messageColors[i - 1]; _until[i] = _until[i - 1]; _frames[i] = _frames[i - 1]; }
            _messages[0] = text.ToUpperInvariant(); _news[0] = news; _messageColors[0] = color;
            _until[0] = Time.unscaledTime + 5;
            _frames[0] = Time.frameCount;
        }

        /// <summary>
        /// Only the messages are nulled. That is enough to hide every toast, because Refresh tests
        /// for null before using the other arrays.
        /// </summary>
        public void ClearNews() { for (int i = 0; i < 3; i++) _messages[i] = null; }
        /// <summary>
        /// Maps each news kind to a toast icon; kinds not listed fall back to the sun.
        /// </summary>
        private static string NewsIcon(GameCycle.News n) => n == GameCycle.News.Dusk ? "ui_icon_lamp" : n == GameCycle.News.NightHome ? "ui_icon_moon" : n == GameCycle.News.NightAway ? "ui_icon_danger" : n == GameCycle.News.Home || n == GameCycle.News.Unloaded ? "ui_icon_scrap" : n == GameCycle.News.Upgraded ? "ui_icon_wrench" : n == GameCycle.News.Booster ? "ui_icon_heat" : n == GameCycle.News.CargoFull ? "ui_icon_danger" : n == GameCycle.News.Prep ? "ui_icon_wrench" : n == GameCycle.News.Event || n == GameCycle.News.EventOver ? "ui_icon_scrap" : "ui_icon_sun";
    }
}
