/*
 * Draws the whole multiplayer HUD each frame with Unity's immediate-mode GUI. It reads state from
 * the network bootstrap, the active vehicle and the game cycle, and sends player actions back
 * through their methods and RPCs. Update handles frame-rate smoothing, toast expiry and the timed
 * opening of the workshop as the cycle phase changes. OnGUI scales everything to a virtual canvas
 * 720 units tall and picks what to draw: the connect panel before a session runs, otherwise the
 * session line, banner, status, crew, station, shop, world tags and toasts, or the game-over card.
 * Every BeginPanel has to be closed by EndPanel. When the scaled width is below 1000 units, the
 * panels stack in a single column.
 */
using System.Collections.Generic;
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Net;
using GarteTo.Rendering;
using UnityEngine;
using Netcode = Unity.Netcode;

namespace GarteTo.UI
{
    /// <summary>
    /// Immediate-mode HUD drawn in the cold winter palette.
    /// </summary>
    public sealed class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Background for panels and tags: the lightest ice tone at 90% opacity, so the scene shows
        /// faintly through.
        /// </summary>
        static readonly Color PanelColor = new(Palette.Ice1.r, Palette.Ice1.g, Palette.Ice1.b, 0.9f);
        /// <summary>
        /// Workshop columns are fixed once from the catalogue. DrawShop puts the income column on
        /// the left and the survival column on the right, or stacks them in the narrow layout.
        /// </summary>
        static readonly UpgradeId[] s_LeftColumn = UpgradeCatalog.IncomeColumn;
        static readonly UpgradeId[] s_RightColumn = UpgradeCatalog.SurvivalColumn;

        /// <summary>
        /// One announcement in the toast stack. Until is in unscaled time, so the toast still
        /// expires when the game is paused or slowed.
        /// </summary>
        struct Toast
        {
            public string Text;
            public Color Color;
            public float Until;
        }

        /// <summary>
        /// Newest toast first. OnAnnounced keeps at most four, and Update drops the expired ones.
        /// </summary>
        readonly List<Toast> _toasts = new();
        /// <summary>
        /// Buffers for the connect-panel text fields. They live here because immediate-mode text
        /// fields keep no state between frames.
        /// </summary>
        string _address = "127.0.0.1";
        string _port = "7777";
        string _roomCode = "";
        /// <summary>
        /// GUI scale factor taken from the screen height. It is recomputed at the start of each
        /// OnGUI, and ToGui and the lamp arrow use it to convert between screen pixels and HUD
        /// units.
        /// </summary>
        float _scale = 1f;

        /// <summary>
        /// True from a left click inside the gear gate until the mouse is released.
        /// </summary>
        bool _draggingGear;
        /// <summary>
        /// Lever position inside the gate, as fractions from 0 to 1 on each axis. It only means
        /// anything while _draggingGear is set.
        /// </summary>
        Vector2 _lever;
        /// <summary>
        /// Message from a refused gear change. It is shown in the driver status line until
        /// _gearHintUntil.
        /// </summary>
        string _gearHint;
        float _gearHintUntil;
        /// <summary>
        /// Unscaled time at which the workshop opens by itself. Positive infinity means no opening
        /// is pending.
        /// </summary>
        float _shopAt = float.PositiveInfinity;
        /// <summary>
        /// Starts at GameOver, so the first Update treats any other phase as a change and sets up
        /// the shop timer for it.
        /// </summary>
        CyclePhase _lastPhase = CyclePhase.GameOver;

        /// <summary>
        /// 0 selects the internet room-code mode and 1 the LAN address mode, as chosen in the
        /// connect toolbar.
        /// </summary>
        int _connectionMode;
        /// <summary>
        /// Stays null until EnsureStyles builds the styles on the first OnGUI.
        /// </summary>
        GUIStyle _label;
        GUIStyle _small;
        GUIStyle _title;
        GUIStyle _big;
        GUIStyle _banner;
        GUIStyle _tag;
        /// <summary>
        /// Smoothed frames per second from Update. _width and _height are the screen size divided
        /// by _scale.
        /// </summary>
        float _fps;
        float _width;
        float _height;
        bool _narrow;
        /// <summary>
        /// The local wish to see the workshop. The shop is only drawn while the cycle also reports
        /// it open.
        /// </summary>
        bool _shopOpen;
        Vector2 _shopScroll;

        /// <summary>
        /// Bottom-left driver cockpit with a steering wheel, clickable pedals with fill bars, rpm
        /// and speed readouts, the draggable gear gate and a status line. The pedal buttons feed
        /// the vehicle's Ui inputs, and the gate changes gear through TrySelectGear.
        /// </summary>
        void DrawDriverControls(VehicleController vehicle)
        {
            float panelWidth = _narrow ? 430f : 650f;
            Rect area = new(20f, _height - 248f, panelWidth, 228f);
            Fill(area, PanelColor);
            GUI.Label(new Rect(area.x + 12f, area.y + 8f, panelWidth - 24f, 25f), "ВОДИТЕЛЬ · механическая коробка", _title);
            GUI.Label(new Rect(area.x + 12f, area.y + 35f, panelWidth - 24f, 32f), "← → руль · W газ · S тормоз · C сцепление · E запуск · мышь рычаг · ,/. передачи", _small);

            // The rim is drawn as 32 straight segments of radius 45, each spanning 11.25 degrees.
            Vector2 wheel = new(area.x + 76f, area.y + 128f);
            for (int i = 0; i < 32; i++)
                DrawLine(wheel + Circle(i / 32f * 360f) * 45f, wheel + Circle((i + 1) / 32f * 360f) * 45f, 5f, Palette.Ice6);
            // Steering.Value is multiplied by 190, so a value of 1 turns the wheel 190 degrees.
            // The three spokes sit 120 degrees apart. The -90 offset points the first spoke
            // straight up at zero steering, because GUI y grows downward.
            float spoke = vehicle.Steering.Value * 190f;
            for (int i = 0; i < 3; i++)
                DrawLine(wheel, wheel + Circle(spoke + i * 120f - 90f) * 41f, 4f, Palette.Rust4);
            Fill(new Rect(wheel.x - 8, wheel.y - 8, 16, 16), Palette.Olive2);
            // Multiplying by 3.6 turns metres per second into kilometres per hour: 10 becomes 36.
            GUI.Label(new Rect(area.x + 25f, area.y + 180f, 110f, 20f), $"{vehicle.ReplicatedSpeed * 3.6f:0} км/ч", _tag);

            float pedalX = area.x + 150f;
            Rect clutch = new(pedalX, area.y + 103f, 30f, 67f);
            Rect brake = new(pedalX + 38f, area.y + 103f, 38f, 67f);
            Rect gas = new(pedalX + 84f, area.y + 103f, 30f, 67f);
            // The pedals are greyed out once the run is over or while the driver post is frozen,
            // so they can't be pressed then.
            GUI.enabled = !vehicle.Systems.IsGameOver && !vehicle.Stations.IsFrozen(StationId.Driver);
            bool useClutch = GUI.RepeatButton(clutch, "C\nСЦЕП");
            bool useBrake = GUI.RepeatButton(brake, "S\nТОРМ");
            bool useGas = GUI.RepeatButton(gas, "W\nГАЗ");
            // GUI.enabled is turned back on right away so that later controls stay active.
            GUI.enabled = true;
            // OnGUI runs several times per frame, once per event. Writing only during Repaint sets
            // each pedal input once per frame: 1 while its button is held, 0 otherwise.
            if (Event.current.type == EventType.Repaint)
            {
                vehicle.UiClutch = useClutch ? 1f : 0f;
                vehicle.UiBrake = useBrake ? 1f : 0f;
                vehicle.UiThrottle = useGas ? 1f : 0f;
            }
            // The thin strips under the pedals show the vehicle's actual brake and throttle
            // values, which need not match the button state.
            Fill(new Rect(brake.x, brake.yMax + 4, brake.width * vehicle.Brake.Value, 4f), Palette.Danger2);
            Fill(new Rect(gas.x, gas.yMax + 4, gas.width * vehicle.Throttle.Value, 4f), Palette.Olive4);
            GUI.Label(new Rect(pedalX - 6, area.y + 180f, 112f, 20f), $"{vehicle.EngineRpm:0} об/мин", _small);

            // The gear gate sits at the right edge of the panel. It is 180 units wide, or 130 in
            // the narrow layout.
            Rect gate = new(area.xMax - (_narrow ? 150f : 210f), area.y + 78f, _narrow ? 130f : 180f, 115f);
            GUI.Label(new Rect(gate.x, gate.y - 20f, gate.width, 20f),
                "Передача: " + ManualTransmission.Title(vehicle.Gear.Value), _tag);
            DrawGearGate(vehicle, gate);

            // A gear-refusal hint wins for its three seconds. After that comes the stalled-engine
            // reminder, and otherwise the general control hint.
            string status = Time.time < _gearHintUntil ? _gearHint
                : !vehicle.EngineRunning.Value ? "ЗАГЛОХ · C + E запуск · начните с первой"
                : "C сцепление · Shift буст · R после остановки";
            GUI.Label(new Rect(area.x + 12f, area.yMax - 25f, panelWidth - 24f, 21f), status, _small);
        }

        /// <summary>
        /// Unit vector for an angle in degrees. In GUI space, 90 degrees points down.
        /// </summary>
        static Vector2 Circle(float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>
        /// Draws a segment by rotating the GUI matrix around point a to the segment's angle. It
        /// then fills a rectangle along the new x axis, centred by half the thickness. The previous
        /// matrix is restored so later drawing is not rotated.
        /// </summary>
        static void DrawLine(Vector2 a, Vector2 b, float thickness, Color color)
        {
            Matrix4x4 old = GUI.matrix;
            Vector2 d = b - a;
            GUI.matrix = old * Matrix4x4.TRS(new Vector3(a.x, a.y, 0f),
                Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one);
            Fill(new Rect(0f, -thickness * 0.5f, d.magnitude, thickness), color);
            GUI.matrix = old;
        }

        /// <summary>
        /// Place of each gear in the H-pattern gate, as fractions of the gate's width and height.
        /// Reverse is top-left, first and second share the middle column, and third and fourth are
        /// on the right. The top row is at .12 and the bottom row at .88. Any other value maps to
        /// the centre of the crossbar.
        /// </summary>
        static Vector2 GearSlot(int gear) => gear switch
        {
            -1 => new Vector2(.12f, .12f),
            1 => new Vector2(.5f, .12f),
            2 => new Vector2(.5f, .88f),
            3 => new Vector2(.88f, .12f),
            4 => new Vector2(.88f, .88f),
            _ => new Vector2(.5f, .5f),
        };

        /// <summary>
        /// Draws the gear gate and runs the lever drag. Pressing inside the gate grabs the lever,
        /// dragging moves it along the slots, and releasing picks the nearest gear. The drag state
        /// is kept in _draggingGear and _lever across the separate mouse events.
        /// </summary>
        void DrawGearGate(VehicleController vehicle, Rect gate)
        {
            Vector2 Point(Vector2 uv) => gate.position + Vector2.Scale(uv, gate.size);
            // Draws the horizontal neutral lane at half height, the stem up to reverse and the two
            // vertical slots. Reverse has only an upper slot.
            DrawLine(Point(new Vector2(.12f, .5f)), Point(new Vector2(.88f, .5f)), 4f, Palette.Ice4);
            DrawLine(Point(GearSlot(-1)), Point(new Vector2(.12f, .5f)), 4f, Palette.Ice4);
            DrawLine(Point(GearSlot(1)), Point(GearSlot(2)), 4f, Palette.Ice4);
            DrawLine(Point(GearSlot(3)), Point(GearSlot(4)), 4f, Palette.Ice4);
            // Every gear from reverse to top gear gets a slot marker, and the current gear's
            // marker is highlighted.
            for (int gear = ManualTransmission.Reverse; gear <= ManualTransmission.TopGear; gear++)
            {
                Vector2 point = Point(GearSlot(gear));
                Rect slot = new(point.x - 12f, point.y - 11f, 24f, 22f);
                Fill(slot, vehicle.Gear.Value == gear ? Palette.Fire3 : Palette.Ice2);
                GUI.Label(slot, ManualTransmission.Title(gear), _tag);
            }
            // The id is requested on every event so that it stays the same between events. Making
            // it the hotControl keeps the drag's mouse events with this control.
            int controlId = GUIUtility.GetControlID("ManualGearLever".GetHashCode(), FocusType.Passive);
            Event e = Event.current;
            // A grab starts from the current gear's slot, so a click without dragging releases
            // back onto the same gear.
            if (e.type == EventType.MouseDown && e.button == 0 && gate.Contains(e.mousePosition))
            {
                _draggingGear = true;
                _lever = GearSlot(vehicle.Gear.Value);
                GUIUtility.hotControl = controlId;
                e.Use();
            }
            if (_draggingGear && e.type == EventType.MouseDrag)
            {
                // Converts the mouse position to gate fractions. Within .14 of the middle row the
                // lever is in the neutral lane: it slides freely between the outer columns, and
                // neutral is requested at once.
                Vector2 relative = (e.mousePosition - gate.position) / gate.size;
                if (Mathf.Abs(relative.y - .5f) < .14f)
                {
                    _lever = new Vector2(Mathf.Clamp(relative.x, .12f, .88f), .5f);
                    vehicle.TrySelectGear(ManualTransmission.Neutral);
                }
                else
                {
                    // Leaving the lane snaps the lever to the nearest column; the thresholds .31
                    // and .69 lie halfway between columns. Once the lever is in a slot, its column
                    // stays fixed. The left column only runs from .12 down to .5, because reverse
                    // has no lower slot. Example: from the lane, a pointer at (.4, .9) snaps to x
                    // .5 and y .88, the second-gear slot.
                    if (Mathf.Abs(_lever.y - .5f) < .14f)
                        _lever.x = relative.x < .31f ? .12f : (relative.x < .69f ? .5f : .88f);
                    _lever.y = Mathf.Clamp(relative.y, .12f, _lever.x < .3f ? .5f : .88f);
                }
                e.Use();
            }
            if (_draggingGear && e.type == EventType.MouseUp)
            {
                // On release the slot nearest by squared distance wins. A tie keeps the earlier,
                // lower gear, because the test is strictly less than.
                int target = ManualTransmission.Neutral; float best = float.MaxValue;
                for (int gear = ManualTransmission.Reverse; gear <= ManualTransmission.TopGear; gear++)
                {
                    float distance = (GearSlot(gear) - _lever).sqrMagnitude;
                    if (distance < best) { best = distance; target = gear; }
                }
                // If the change is refused, the gear stays as it was and the vehicle's error text
                // shows for three seconds.
                if (!vehicle.TrySelectGear(target))
                {
                    _gearHint = vehicle.GearError;
                    _gearHintUntil = Time.time + 3f;
                }
                _draggingGear = false;
                // Clearing hotControl lets other controls receive mouse input again.
                GUIUtility.hotControl = 0;
                e.Use();
            }
            // While dragging, the knob follows the lever; otherwise it sits on the current gear's
            // slot.
            Vector2 knob = Point(_draggingGear ? _lever : GearSlot(vehicle.Gear.Value));
            Fill(new Rect(knob.x - 7, knob.y - 7, 14, 14), Palette.Fire6);
            Fill(new Rect(knob.x - 3, knob.y - 3, 6, 6), Palette.Rust0);
        }

        /// <summary>
        /// Collector controls. A button switches between crane and repair mode through an RPC.
        /// Below it comes either the harpoon status or the repair timing bar.
        /// </summary>
        void DrawRepairControls(VehicleController vehicle)
        {
            var repair = vehicle.Repair;
            // A vehicle without a repair component gets no collector controls.
            if (repair == null) return;
            if (GUILayout.Button(repair.Repairing.Value ? "РЕМОНТ · E → вернуться к крану" : "КРАН · E → заняться ремонтом", GUILayout.Height(25f)))
                repair.SetModeRpc(!repair.Repairing.Value);
            if (!repair.Repairing.Value)
            {
                GUILayout.Label($"Гарпун: {HookTitle(vehicle.Harpoon.State.Value)} · натяжение {vehicle.Harpoon.Tension01 * 100f:0}%", _label);
                GUILayout.Label("Котёл подаёт топливо автоматически. Во время ремонта кран отключён.", _small);
                return;
            }
            GUILayout.Label("ЛКМ / Space — поймать зелёную зону. Одна попытка за проход, +4 корпуса.", _label);
            Rect bar = GUILayoutUtility.GetRect(300f, 24f);
            Fill(bar, Palette.Ice0);
            // The green window is centred on Target and is WindowWidth wide, both as fractions of
            // the bar. For example, Target .6 with width .2 covers 50% to 70% of the bar.
            Fill(new Rect(bar.x + bar.width * (repair.Target - RepairChallenge.WindowWidth * 0.5f), bar.y, bar.width * RepairChallenge.WindowWidth, bar.height), Palette.Olive4);
            Fill(new Rect(bar.x + bar.width * repair.Cursor - 2f, bar.y - 2f, 4f, bar.height + 4f), Palette.Fire6);
            // If AttemptedRound equals Round, this pass has already been tried, so its result is
            // shown. Otherwise the label shows the speed multiplier for the current round.
            GUILayout.Label(repair.AttemptedRound.Value == repair.Round
                ? (repair.LastSuccess.Value ? "Попадание: +4. Следующая зона сейчас появится…" : "Мимо. Ждите следующую зону…")
                : $"Ловите момент · скорость ×{RepairChallenge.Speed(repair.Round):0.00}", _small);
        }

        /// <summary>
        /// The handler is added in OnEnable and removed in OnDisable, so it is registered only
        /// while the HUD is enabled.
        /// </summary>
        void OnEnable() => GameCycle.Announced += OnAnnounced;
        void OnDisable() => GameCycle.Announced -= OnAnnounced;

        void OnAnnounced(string text, Color color)
        {
            // A new announcement goes to the front with a five-second lifetime. Once there are
            // more than four, the oldest one at the end is dropped.
            _toasts.Insert(0, new Toast { Text = text, Color = color, Until = Time.unscaledTime + 5f });
            if (_toasts.Count > 4) _toasts.RemoveAt(_toasts.Count - 1);
        }

        void Update()
        {
            // Exponential smoothing moves the reading 5% toward the current rate each frame. The
            // delta is floored at 0.0001 s so a zero delta can't divide by zero. At a steady 16.7
            // ms frame the reading settles near 60.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f), 0.05f);
            var cycle = GameCycle.Instance;
            var phase = cycle != null ? cycle.Phase.Value : CyclePhase.GameOver;
            // Each phase change is handled once. Entering morning closes the shop and schedules it
            // to open 2.4 s later. Any other phase cancels that schedule, and night or game over
            // also close the shop.
            if (phase != _lastPhase)
            {
                if (phase == CyclePhase.Morning) { _shopOpen = false; _shopAt = Time.unscaledTime + 2.4f; }
                else _shopAt = float.PositiveInfinity;
                if (phase == CyclePhase.Night || phase == CyclePhase.GameOver) _shopOpen = false;
                _lastPhase = phase;
            }
            // The scheduled opening only fires while it is still morning. Tab clears the schedule,
            // so a manual toggle takes precedence.
            if (phase == CyclePhase.Morning && Time.unscaledTime >= _shopAt)
            {
                _shopOpen = true;
                _shopAt = float.PositiveInfinity;
            }
            // Iterates backward so that removing an entry doesn't shift the ones not yet checked.
            for (int i = _toasts.Count - 1; i >= 0; i--)
                if (Time.unscaledTime > _toasts[i].Until) _toasts.RemoveAt(i);
        }

        /// <summary>
        /// Draws the HUD for one GUI event. Order matters: later panels draw over earlier ones, and
        /// each branch returns once its screen is complete.
        /// </summary>
        void OnGUI()
        {
            EnsureStyles();
            // The virtual canvas is 720 units tall. At 1080 pixels high the scale is 1.5, so a
            // 1920-pixel width becomes 1280 units and the layout is wide. A 1024x768 screen gives
            // a scale of about 1.07 and 960 units, which is narrow.
            _scale = Mathf.Clamp(Screen.height / 720f, .6f, 4f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
            _height = Screen.height / _scale;
            _width = Screen.width / _scale;
            _narrow = _width < 1000f;
            // A warm full-screen tint fades in with sunrise, reaching 12% opacity when Sunrise01
            // is 1.
            if (DawnBurnFx.Sunrise01 > 0f)
                Fill(new Rect(0f, 0f, _width, _height), new Color(1f, .78f, .36f, DawnBurnFx.Sunrise01 * .12f));

            var bootstrap = NetBootstrap.Instance;
            // Without a bootstrap only the tint is drawn.
            if (bootstrap == null) return;

            if (!bootstrap.IsRunning)
            {
                DrawConnectPanel(bootstrap);
                return;
            }

            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            // The session line appears as soon as networking runs, even before the vehicle or
            // cycle has spawned.
            DrawSessionPanel(bootstrap, vehicle);
            if (vehicle == null || cycle == null || !cycle.IsSpawned) return;

            // Keys are handled only once the cycle has spawned, since several of them send cycle
            // RPCs.
            HandleKeys(bootstrap, cycle);
            DrawWorldTags(cycle, vehicle);

            if (vehicle.Systems.IsGameOver)
            {
                DrawGameOver(bootstrap, vehicle, cycle);
                return;
            }

            // The shop shows only when the player wants it and the cycle allows it. In the narrow
            // layout it takes the area under the banner, so the status and crew panels are hidden.
            // The station panel is hidden in both layouts.
            bool shopOverlay = _shopOpen && cycle.ShopOpen;
            DrawBanner(bootstrap, cycle, vehicle);
            if (!shopOverlay || !_narrow)
            {
                if (vehicle.IsParkedForNight)
                    DrawBasePanel(cycle);
                else
                    DrawVehiclePanel(vehicle, cycle);
                DrawCrewPanel(vehicle);
            }
            if (!shopOverlay)
                DrawStationPanel(vehicle);
            if (shopOverlay)
                DrawShop(cycle);
            DrawToasts();
        }

        /// <summary>
        /// Screen shown before a session. The host can pick which posts get bots, choose internet
        /// relay or LAN, and press connection buttons that call the bootstrap.
        /// </summary>
        void DrawConnectPanel(NetBootstrap bootstrap)
        {
            BeginPanel(new Rect(20f, 20f, 490f, 510f));
            GUILayout.Label("GarteTo — прототип v0.6", _title);
            GUILayout.Label("Экипаж до 4 человек на одном вездеходе. Днём — вылазка в пустошь за ломом, к ночи — назад к Фонарю, ночью — оборона базы, утром — прокачки.", _label);
            GUILayout.Space(6f);
            GUILayout.Label("Боты на постах (для хоста):", _label);
            GUILayout.BeginHorizontal();
            // Each toggle writes straight into the bootstrap's bot-post array, one entry per post
            // in station order.
            for (int i = 0; i < StationInfo.Count; i++)
                bootstrap.BotStations[i] = GUILayout.Toggle(bootstrap.BotStations[i], StationInfo.Title((StationId)i), GUILayout.Width(105f));
            GUILayout.EndHorizontal();
            GUILayout.Label("Вы займёте первый свободный пост. Пост бота можно занять клавишами 1–4.", _label);
            GUILayout.Space(6f);

            _connectionMode = GUILayout.Toolbar(_connectionMode, new[] { "Интернет · код комнаты", "LAN · IP" });
            GUILayout.Space(6f);
            // The connect buttons are disabled during a connection attempt, leaving only Cancel
            // usable.
            GUI.enabled = !bootstrap.Connecting;
            if (_connectionMode == 0)
            {
                GUILayout.Label("Игра через интернет. Хост создаёт комнату и передаёт код друзьям.", _label);
                if (!bootstrap.CloudConfigured)
                    GUILayout.Label("Интернет пока не настроен: проект нужно связать с Unity Cloud (Services).", _label);
                if (GUILayout.Button("Создать интернет-комнату", GUILayout.Height(34f)))
                    bootstrap.HostRelayAsync();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Код комнаты", _label, GUILayout.Width(110f));
                // The field takes up to 12 characters and is upper-cased every frame, so the code
                // is stored and sent in upper case.
                _roomCode = GUILayout.TextField(_roomCode, 12, GUILayout.Width(220f)).ToUpperInvariant();
                GUILayout.EndHorizontal();
                if (GUILayout.Button("Войти по коду", GUILayout.Height(34f)))
                    bootstrap.JoinRelayAsync(_roomCode);
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Порт", _label, GUILayout.Width(110f));
                _port = GUILayout.TextField(_port, GUILayout.Width(120f));
                GUILayout.EndHorizontal();
                // Because of short-circuit evaluation, the port is parsed only when the button is
                // clicked. An invalid port makes the click do nothing.
                if (GUILayout.Button("Создать игру (хост)", GUILayout.Height(34f)) && ApplyPort(bootstrap))
                    bootstrap.Host();
                GUILayout.Space(8f);
                GUILayout.BeginHorizontal();
                GUILayout.Label("IP хоста", _label, GUILayout.Width(110f));
                _address = GUILayout.TextField(_address, GUILayout.Width(220f));
                GUILayout.EndHorizontal();
                if (GUILayout.Button("Подключиться", GUILayout.Height(34f)) && ApplyPort(bootstrap))
                    bootstrap.Join(_address);
            }
            GUI.enabled = true;
            // Cancel leaves the network session.
            if (bootstrap.Connecting && GUILayout.Button("Отменить"))
                bootstrap.Leave();

            GUILayout.Space(6f);
            if (!string.IsNullOrEmpty(bootstrap.LastMessage))
                GUILayout.Label(bootstrap.LastMessage, _label);
            EndPanel();
        }

        /// <summary>
        /// Copies the port text into the bootstrap. Empty text, non-digits and values above 65535
        /// fail ushort parsing; the method then returns false and leaves the bootstrap's port
        /// unchanged.
        /// </summary>
        bool ApplyPort(NetBootstrap bootstrap)
        {
            if (!ushort.TryParse(_port, out var port)) return false;
            bootstrap.Port = port;
            return true;
        }

        /// <summary>
        /// Keyboard shortcuts read from the current GUI event, so they fire only on KeyDown. Escape
        /// works for anyone; N, F5 and F6 are host-only through the when guards.
        /// </summary>
        void HandleKeys(NetBootstrap bootstrap, GameCycle cycle)
        {
            var e = Event.current;
            if (e.type != EventType.KeyDown) return;
            bool host = bootstrap.Network.IsHost;
            switch (e.keyCode)
            {
                case KeyCode.Escape: bootstrap.Leave(); break;
                // Tab cancels any pending automatic opening and toggles the local shop wish. The
                // event is consumed so other controls don't also react to it.
                case KeyCode.Tab:
                    _shopAt = float.PositiveInfinity;
                    _shopOpen = !_shopOpen;
                    e.Use();
                    break;
                case KeyCode.N when host: cycle.RequestNightRpc(); break;
                case KeyCode.F5 when host: cycle.RequestSkipPhaseRpc(); break;
                case KeyCode.F6 when host: cycle.RequestDebugResourcesRpc(); break;
            }
        }

        /// <summary>
        /// Top-left session line: role, ping, human count, fps, enemy count and kills. Below it
        /// come either the relay room code or the control help, and for the host the host keys.
        /// </summary>
        void DrawSessionPanel(NetBootstrap bootstrap, VehicleController vehicle)
        {
            var manager = bootstrap.Network;
            string role = manager.IsHost ? "хост" : manager.IsServer ? "сервер" : "клиент";
            string ping = "";
            // Round-trip time is queried only on a client that is not the server and uses
            // UnityTransport. It is measured to the server's client id.
            if (!manager.IsServer && manager.NetworkConfig.NetworkTransport is Netcode.Transports.UTP.UnityTransport transport)
                ping = $"  пинг {transport.GetCurrentRtt(Netcode.NetworkManager.ServerClientId)} мс";
            string killSuffix = vehicle != null ? $"  убито {vehicle.Systems.Kills.Value}" : "";
            int visible = 0;
            foreach (var enemy in EnemyBase.All)
                if (enemy.IsVisible) visible++;
            // In the dark only the enemies currently visible are counted; otherwise the count is
            // all living enemies.
            string horde = NightVisibility.IsDark
                ? $"видно {visible}"
                : $"Изморозь {Enemies.AliveCount}";
            BeginPanel(new Rect(20f, 20f, 410f, 76f));
            GUILayout.Label($"{role}{ping}  людей {CrewPlayer.HumanCount}/4  {_fps:0} fps  {horde}{killSuffix}", _small);
            if (bootstrap.ViaRelay)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"Комната {bootstrap.JoinCode}", _small);
                // Copies the join code to the system clipboard.
                if (GUILayout.Button("Копировать код", GUILayout.Width(118f), GUILayout.Height(18f)))
                    GUIUtility.systemCopyBuffer = bootstrap.JoinCode;
                GUILayout.EndHorizontal();
            }
            else
                GUILayout.Label("1–4 пост · E работа · Tab мастерские · M звук " + (GameAudio.Muted ? "выкл" : "вкл") + " · Esc выйти", _small);
            if (manager.IsHost)
                GUILayout.Label("Хост: N ночь (дома) · F5 след. фаза · F6 +20/+20 (отладка)", _small);
            EndPanel();
        }

        /// <summary>
        /// Phase banner. The title, hint and colour depend on the phase, and at night and during
        /// the day also on whether the vehicle is home. The remaining time and the distance to the
        /// lamp go into the texts.
        /// </summary>
        void DrawBanner(NetBootstrap bootstrap, GameCycle cycle, VehicleController vehicle)
        {
            Rect rect = _narrow
                ? new Rect(20f, 102f, 430f, 64f)
                : new Rect(_width * 0.5f - 200f, 20f, 400f, 64f);
            string time = CycleClock.Format(cycle.PhaseRemaining);
            string title;
            string hint;
            Color color;
            bool home = cycle.VehicleHome.Value;
            float toLamp = BaseLayout.Distance(vehicle.transform.position);
            switch (cycle.Phase.Value)
            {
                case CyclePhase.Morning:
                    title = $"УТРО · день {cycle.Day.Value}";
                    hint = $"Tab — мастерские. Выезд через {time} (или раньше — за ворота)";
                    color = Palette.Fire6;
                    break;
                case CyclePhase.Prep:
                    title = $"СБОРЫ · ночь через {time}";
                    hint = "Tab — мастерские. Машина в гараже до ночи";
                    color = Palette.Rime4;
                    break;
                case CyclePhase.Night:
                    if (home)
                    {
                        title = $"НОЧЬ {cycle.Day.Value} · до рассвета {time}";
                        hint = $"РАШ {cycle.RaidWave.Value}/15 · светите целям, башни стреляют!";
                        color = Palette.Rime4;
                    }
                    else
                    {
                        title = $"НОЧЬ! До рассвета {time}";
                        hint = $"Фары — единственный путь. Мороз −{HeatModel.NightColdDamage(vehicle.Systems.Heat.Value):0}/с · к Фонарю {toLamp:0} м!";
                        color = Palette.Danger2;
                    }
                    break;
                // Any phase not listed above is treated as day. Being away from home at dusk
                // switches the banner to the warning colour.
                default:
                    title = $"ДЕНЬ {cycle.Day.Value} · охота на Ржавь · до ночи {time}";
                    if (home)
                        hint = bootstrap.Network.IsHost ? "Дома: Tab — мастерские, N — встретить ночь сейчас" : "Дома: Tab — мастерские. Ночь начнёт хост или таймер";
                    else if (cycle.IsDusk)
                        hint = $"Темнеет! К Фонарю — {toLamp:0} м";
                    else
                        hint = $"Разносите Ржавь, лом — краном. До Фонаря {toLamp:0} м";
                    color = cycle.IsDusk && !home ? Palette.Fire4 : Palette.Ice8;
                    break;
            }
            BeginPanel(rect);
            GUI.color = color; GUILayout.Label(title, _banner); GUI.color = Color.white;
            GUILayout.Label(hint, _small);
            EndPanel();
        }

        /// <summary>
        /// Vehicle readout: hull and heat bars, fuel, cargo, speed, the surface under the wheels
        /// and the base scrap store.
        /// </summary>
        void DrawVehiclePanel(VehicleController vehicle, GameCycle cycle)
        {
            var systems = vehicle.Systems;
            Rect rect = _narrow
                ? new Rect(20f, 172f, 430f, 168f)
                : new Rect(_width - 420f, 20f, 400f, 168f);
            BeginPanel(rect);
            // Hull turns red below 75 points. The threshold is absolute and does not depend on
            // MaxHull.
            Bar("Корпус", systems.Hull.Value / systems.MaxHull, systems.Hull.Value < 75f ? Palette.Danger2 : Palette.Olive4, $"{systems.Hull.Value:0}/{systems.MaxHull:0}");
            // The heat zone picks both the bar colour and the word: hot, freezing or normal.
            var heatZone = HeatModel.Zone(systems.Heat.Value);
            Color heatColor = heatZone == HeatZone.Hot ? Palette.Fire5
                : heatZone == HeatZone.Freezing ? Palette.Ice5 : Palette.Fire3;
            string heatWord = heatZone switch { HeatZone.Hot => "жар!", HeatZone.Freezing => "холод!", _ => "норма" };
            Bar("Жар", systems.Heat.Value / HeatModel.Max, heatColor,
                $"{systems.Heat.Value:0} {heatWord}");
            GUILayout.Label($"Топливо {systems.Fuel.Value}/{systems.FuelCapacity}   Трюм: лом {systems.Scrap.Value}/{systems.CargoCapacity}   {vehicle.ReplicatedSpeed:0.0} м/с", _label);
            GUILayout.Label("Под колёсами: " + SurfaceTitle(vehicle), _label);
            GUI.color = Palette.Fire6;
            GUILayout.Label($"Склад базы: лом {cycle.Scrap.Value}", _label);
            GUI.color = Color.white;
            EndPanel();
        }

        /// <summary>
        /// Driving on a track overrides the surface type. Snow and deep snow have their own
        /// wording; other surfaces use the model's title.
        /// </summary>
        static string SurfaceTitle(VehicleController vehicle)
        {
            if (vehicle.NetOnTrack.Value) return "колея (быстрее)";
            return vehicle.NetSurface.Value switch
            {
                SurfaceType.Snow => "целина",
                SurfaceType.Deep => "глубокий снег",
                _ => SurfaceModel.Title(vehicle.NetSurface.Value),
            };
        }

        /// <summary>
        /// Base defence panel shown while the vehicle is parked for the night. It lists lamp
        /// health, the cannon and machine-gun towers, the wall count, the porter state and the
        /// night's totals.
        /// </summary>
        void DrawBasePanel(GameCycle cycle)
        {
            Rect rect = _narrow
                ? new Rect(20f, 172f, 430f, 196f)
                : new Rect(_width - 320f, 20f, 300f, 196f);
            BeginPanel(rect);
            GUILayout.Label("Оборона базы", _title);
            var lamp = BaseStructure.Lamp;
            if (lamp != null)
                Bar("Фонарь", lamp.Health01, lamp.Health01 < 0.3f ? Palette.Danger2 : Palette.Fire5, $"{lamp.Health.Value:0}/{lamp.MaxHealth:0}", !_narrow);
            TowerBar(BaseTower.Get(BaseTower.Weapon.Cannon), "Пушка", "снар.");
            TowerBar(BaseTower.Get(BaseTower.Weapon.MachineGun), "Пулемёт", "патр.");
            int wallsAlive = BaseStructure.CountAliveWalls(out var wallsTotal);
            var porter = BasePorter.Instance;
            // Porter state in order of precedence: missing, stunned, working, carrying, then idle.
            string porterState = porter == null ? "—"
                : porter.Stunned.Value ? "оглушён!"
                : porter.Working.Value ? "чинит"
                : porter.Carrying.Value ? "несёт ящик"
                : "налегке";
            GUILayout.Label($"Частокол {wallsAlive}/{wallsTotal}   Подносчик: {porterState}", _label);
            GUI.color = Palette.Rime4;
            GUILayout.Label($"Отбито за ночь {cycle.NightKills.Value}   лом {cycle.Scrap.Value}", _label);
            GUI.color = Color.white;
            EndPanel();
        }

        /// <summary>
        /// Ammo bar for one tower; a missing tower draws nothing. The text is, in order of
        /// precedence: broken, frozen, empty, then the ammo count. The bar is red when the tower is
        /// broken or empty.
        /// </summary>
        void TowerBar(BaseTower tower, string title, string unit)
        {
            if (tower == null) return;
            string ammoText = !tower.Structure.IsAlive ? "сломана"
                : tower.IsFrozen ? "во льду (E)"
                : !tower.HasAmmo ? "пусто!"
                : $"{tower.Ammo.Value} {unit}";
            Color color = !tower.HasAmmo || !tower.Structure.IsAlive ? Palette.Danger2
                : tower.IsFrozen ? Palette.Rime4 : Palette.Fire5;
            Bar(title, tower.Ammo01, color, ammoText, !_narrow);
        }

        /// <summary>
        /// Bottom panel for the local post. A driver on the move gets the full cockpit instead, and
        /// a parked vehicle shows base duties.
        /// </summary>
        void DrawStationPanel(VehicleController vehicle)
        {
            StationId station = vehicle.Stations.LocalStation;
            bool parked = vehicle.IsParkedForNight;
            if (!parked && station == StationId.Driver)
            {
                DrawDriverControls(vehicle);
                return;
            }
            // The collector panel is 206 units tall to fit the repair bar; the others are 150.
            float height = !parked && station == StationId.Collector ? 206f : 150f;
            BeginPanel(new Rect(20f, _height - height - 20f, _narrow ? 430f : 660f, height));
            GUILayout.Label("Ваш пост: " + (parked ? StationInfo.BaseTitle(station) : StationInfo.Title(station)), _title);
            GUILayout.Label(parked ? StationInfo.BaseControls(station) : StationInfo.Controls(station), _label);
            // EndPanel has to run before this early return so the area opened by BeginPanel is
            // closed.
            if (parked) { DrawBaseStationStatus(station); EndPanel(); return; }
            // StationId.None is excluded before asking whether the post is frozen.
            if (station != StationId.None && vehicle.Stations.IsFrozen(station))
            {
                GUI.color = Palette.Rime4;
                GUILayout.Label("ПОСТ ОБЛЕДЕНЕЛ — держите E, чтобы сколоть лёд", _label);
                GUI.color = Color.white;
            }

            switch (station)
            {
                case StationId.Gunner:
                    Bar("Перезарядка", vehicle.Weapons.ReloadProgress01, Palette.Fire5, "");
                    break;
                case StationId.Shooter:
                    Bar("Ствол", vehicle.Weapons.BarrelHeat01, vehicle.Weapons.Overheated.Value ? Palette.Danger2 : Palette.Fire5,
                        $"{vehicle.Weapons.BarrelTemperature.Value:0} °C");
                    GUILayout.Label(vehicle.Weapons.Overheated.Value ? "ЗАКЛИНИЛО — остудить до 55 °C. Перегрев восстанавливается дольше!"
                        : vehicle.Weapons.IsJammed ? "Пост во льду — держите E"
                        : "Готов. Короткие очереди сохраняют ствол холодным.", _label);
                    break;
                case StationId.Collector:
                    DrawRepairControls(vehicle);
                    break;
                case StationId.Driver:
                    GUILayout.Label(vehicle.IsBoosting ? "БУСТ!" : vehicle.BoostCooldown01 > 0f ? "Буст перезаряжается" : "Буст готов (Shift)", _label);
                    break;
            }
            EndPanel();
        }

        /// <summary>
        /// Status lines for base duties. For a frozen tower only the ice message is shown, and the
        /// break skips the ammo check.
        /// </summary>
        void DrawBaseStationStatus(StationId station)
        {
            switch (station)
            {
                case StationId.Driver:
                    var lamp = BaseLamp.Instance;
                    GUILayout.Label(lamp != null && lamp.Focused
                        ? "ФОКУС 18° · урон башен по освещённым целям ×1,6"
                        : "Широкий луч 70°. ЛКМ — узкий фокус и усиление урона", _label);
                    break;
                case StationId.Gunner:
                case StationId.Shooter:
                    var tower = BaseTower.ForStation(station);
                    if (tower != null)
                    {
                        if (tower.IsFrozen) { GUILayout.Label("БАШНЯ ВО ЛЬДУ — держите E", _label); break; }
                        if (!tower.HasAmmo) GUILayout.Label("Боезапас пуст — подносчик несёт ящик от склада", _label);
                    }
                    break;
                case StationId.Collector:
                    var porter = BasePorter.Instance;
                    if (porter != null)
                        GUILayout.Label(porter.Carrying.Value ? "Несёте ящик — подбегите к башне" : "Ящики — у склада (сзади Фонаря)", _label);
                    break;
            }
        }

        /// <summary>
        /// Crew list showing who occupies each post, in that player's colour, with the local player
        /// marked. In the narrow layout it is skipped when the height is below 700 units.
        /// </summary>
        void DrawCrewPanel(VehicleController vehicle)
        {
            bool parked = vehicle.IsParkedForNight;
            Rect rect = _narrow
                ? new Rect(20f, 376f, 300f, 150f)
                : new Rect(_width - 320f, _height - 170f, 300f, 150f);
            if (_narrow && _height < 700f) return;
            BeginPanel(rect);
            GUILayout.Label("Экипаж", _title);
            for (int i = 0; i < StationInfo.Count; i++)
            {
                StationId id = (StationId)i;
                string who = "свободно";
                Color color = Palette.Ice6;
                if (vehicle.Stations.TryGetOccupant(id, out var player))
                {
                    who = player.Title + (player == CrewPlayer.Local ? " (вы)" : "");
                    color = player.Color;
                }
                GUI.color = color;
                GUILayout.Label($"{i + 1}. {(parked ? StationInfo.BaseTitle(id) : StationInfo.Title(id))} — {who}", _label);
            }
            GUI.color = Color.white;
            EndPanel();
        }

        /// <summary>
        /// Workshop overlay. In the narrow layout it runs from under the banner to 160 units above
        /// the bottom, with a 200-unit minimum; a height of 600 gives 268. There the columns are
        /// stacked in a scroll view. The wide layout is a fixed 780 by 344 panel with the two
        /// columns side by side.
        /// </summary>
        void DrawShop(GameCycle cycle)
        {
            float width = _narrow ? Mathf.Min(_width - 40f, 430f) : 780f;
            float height = _narrow ? Mathf.Max(200f, _height - 172f - 160f) : 344f;
            Rect rect = _narrow
                ? new Rect(20f, 172f, width, height)
                : new Rect(_width * 0.5f - width * 0.5f, 196f, width, height);
            BeginPanel(rect);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Мастерские базы", _title);
            GUILayout.FlexibleSpace();
            GUI.color = Palette.Fire6;
            GUILayout.Label($"лом {cycle.Scrap.Value}", _title);
            GUI.color = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.Label("Лом — только из Ржави днём. Каждый уровень дороже. Tab — закрыть.", _small);

            if (_narrow)
            {
                _shopScroll = GUILayout.BeginScrollView(_shopScroll);
                DrawShopColumn(cycle, s_LeftColumn);
                DrawShopColumn(cycle, s_RightColumn);
                GUILayout.EndScrollView();
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(width * 0.5f - 16f));
                DrawShopColumn(cycle, s_LeftColumn);
                GUILayout.EndVertical();
                GUILayout.Space(10f);
                GUILayout.BeginVertical();
                DrawShopColumn(cycle, s_RightColumn);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            EndPanel();
        }

        void DrawShopColumn(GameCycle cycle, UpgradeId[] upgrades)
        {
            // The column header uses the group of the first upgrade. The array therefore must not
            // be empty, and all its entries appear under that one group.
            var group = UpgradeCatalog.GroupOf(upgrades[0]);
            GUILayout.Space(4f);
            GUI.color = Palette.Fire5;
            GUILayout.Label(UpgradeCatalog.GroupTitle(group) + " — " + UpgradeCatalog.GroupHint(group), _label);
            GUI.color = Color.white;
            foreach (var id in upgrades)
                DrawUpgradeRow(cycle, id);
        }

        /// <summary>
        /// One upgrade row: title and current level, then the effect of the next level, or of the
        /// current one once maxed, then a buy button priced for the next level. The button is
        /// disabled when base scrap can't cover the cost, and a click sends an upgrade request RPC.
        /// </summary>
        void DrawUpgradeRow(GameCycle cycle, UpgradeId id)
        {
            int level = cycle.Level(id);
            bool maxed = UpgradeCatalog.IsMaxed(id, level);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{UpgradeCatalog.Title(id)} ур. {level}", _label, GUILayout.Width(118f));
            GUILayout.Label(maxed ? UpgradeCatalog.Effect(id, level) : "→ " + UpgradeCatalog.Effect(id, level + 1), _small, GUILayout.Width(170f));
            if (maxed)
                GUILayout.Label("максимум", _small, GUILayout.Width(80f));
            else
            {
                var cost = UpgradeCatalog.Cost(id, level + 1);
                GUI.enabled = cost.AffordableWith(cycle.Scrap.Value);
                if (GUILayout.Button($"{cost.Scrap} л", GUILayout.Width(84f), GUILayout.Height(20f)))
                    cycle.RequestUpgradeRpc(id);
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Overlays anchored to world points through the camera rig. While parked for the night:
        /// health and ammo bars over base structures. While the shop is open: place labels. Away
        /// from home: an edge arrow toward the lamp.
        /// </summary>
        void DrawWorldTags(GameCycle cycle, VehicleController vehicle)
        {
            var rig = PixelPerfectRig.Instance;
            if (rig == null) return;

            if (vehicle.IsParkedForNight)
            {
                foreach (var structure in BaseStructure.All)
                {
                    if (!NightVisibility.IsVisible(structure.transform.position)) continue;
                    // The lamp gets no bar while its health is above 99%.
                    if (structure.Kind == StructureKind.Lamp && structure.Health01 > 0.99f) continue;
                    // Structures whose anchor point doesn't project onto the screen are skipped.
                    if (!ToGui(rig, structure.transform.position + Vector3.up * (structure.TargetHeight + .6f), out var at)) continue;
                    float width = structure.Kind == StructureKind.Lamp ? 34f : 46f;
                    Rect bar = new(at.x - width * .5f, at.y, width, 5f);
                    Fill(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), Palette.Ice0);
                    Fill(new Rect(bar.x, bar.y, bar.width * structure.Health01, bar.height), !structure.IsAlive ? Palette.Ice2 : structure.Health01 < .35f ? Palette.Danger2 : Palette.Olive4);
                    // Only structures that carry a tower component get the second strip for ammo.
                    if (!structure.TryGetComponent<BaseTower>(out var tower)) continue;
                    Rect ammo = new(bar.x, bar.y + 7f, bar.width, 4f);
                    Fill(new Rect(ammo.x - 1f, ammo.y - 1f, ammo.width + 2f, ammo.height + 2f), Palette.Ice0);
                    Fill(new Rect(ammo.x, ammo.y, ammo.width * tower.Ammo01, ammo.height), tower.HasAmmo ? Palette.Fire5 : Palette.Danger2);
                }
                return;
            }

            if (cycle.ShopOpen)
            {
                Tag(rig, BaseLayout.Garage + Vector3.up * 3.4f, "Гараж", Palette.Fire6);
                Tag(rig, BaseLayout.Armory + Vector3.up * 3.4f, "Оружейная", Palette.Fire6);
                Tag(rig, BaseLayout.Storage + Vector3.up * 3.2f, "Склад", Palette.Fire6);
                Tag(rig, BaseLayout.Center + Vector3.up * 8f, "Фонарь", Palette.Fire6);
                return;
            }

            if (!cycle.VehicleHome.Value)
            {
                // The arrow appears only when the lamp point is not visible on screen. Its
                // projected position is still used to aim the arrow.
                if (ToGui(rig, BaseLayout.Center + Vector3.up * 7f, out var lampAt)) return;
                Vector2 center = new(_width * .5f, _height * .5f);
                Vector2 direction = (lampAt - center).normalized;
                float margin = 70f;
                // Works out how far the arrow can travel from screen centre along the direction
                // before it reaches the side margin (70 units), the top (150) or the bottom limit,
                // and takes the nearer one. Example: at 1280 by 720 units with the lamp straight
                // to the right, (1210 − 640) / 1 gives 570, so the arrow sits at (1210, 360).
                float horizontal = direction.x != 0f
                    ? ((direction.x > 0f ? _width - margin : margin) - center.x) / direction.x : float.MaxValue;
                // The bottom limit is raised for the driver to clear the taller cockpit panel, and
                // it never goes above 190.
                float bottom = _height - (vehicle.Stations.LocalStation == StationId.Driver ? 280f : 240f);
                float vertical = direction.y != 0f
                    ? ((direction.y > 0f ? Mathf.Max(190f, bottom) : 150f) - center.y) / direction.y : float.MaxValue;
                Vector2 arrow = center + direction * Mathf.Min(Mathf.Abs(horizontal), Mathf.Abs(vertical));
                float distance = BaseLayout.Distance(vehicle.transform.position);
                Color color = cycle.IsNight ? Palette.Danger2 : cycle.IsDusk ? Palette.Fire4 : Palette.Fire6;
                Matrix4x4 oldMatrix = GUI.matrix;
                // The pivot is passed as arrow times _scale, which puts it in screen pixels rather
                // than the scaled HUD units used for drawing. The matrix is restored right after
                // the two rectangles are drawn.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg, arrow * _scale);
                Fill(new Rect(arrow.x - 2f, arrow.y - 3f, 26f, 6f), color);
                Fill(new Rect(arrow.x + 18f, arrow.y - 7f, 8f, 14f), color);
                GUI.matrix = oldMatrix;
                // The distance label is shifted against the direction so that it sits on the inner
                // side of the arrow.
                Rect label = new(arrow.x - 60f - direction.x * 40f, arrow.y - 10f - direction.y * 26f, 120f, 20f);
                Fill(label, PanelColor);
                GUI.color = color;
                GUI.Label(label, $"Фонарь {distance:0} м", _tag);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Draws a 100-unit-wide label centred on a world point; nothing is drawn if the point
        /// isn't visible.
        /// </summary>
        void Tag(PixelPerfectRig rig, Vector3 world, string text, Color color)
        {
            if (!ToGui(rig, world, out var at)) return;
            Rect rect = new(at.x - 50f, at.y - 10f, 100f, 18f);
            Fill(rect, PanelColor);
            GUI.color = color;
            GUI.Label(rect, text, _tag);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Projects a world point and divides by _scale to get HUD units. A position is still
        /// output when the point isn't visible.
        /// </summary>
        bool ToGui(PixelPerfectRig rig, Vector3 world, out Vector2 at)
        {
            bool visible = rig.WorldToGui(world, out var screen);
            at = screen / _scale;
            return visible;
        }

        /// <summary>
        /// Stacks the toasts newest first. In the narrow layout the stack starts 30 units higher
        /// for each toast, so it grows upward and ends just above the bottom panels. In the wide
        /// layout it hangs from y 92, under the banner.
        /// </summary>
        void DrawToasts()
        {
            float width = _narrow ? 430f : 520f;
            float x = _narrow ? 20f : _width * 0.5f - width * .5f;
            float y = _narrow ? _height - 156f - 30f * _toasts.Count : 92f;
            foreach (var toast in _toasts)
            {
                Rect rect = new(x, y, width, 26f);
                Fill(rect, PanelColor);
                GUI.color = toast.Color;
                GUI.Label(new Rect(rect.x + 8f, rect.y + 3f, rect.width - 16f, rect.height), toast.Text, _label);
                GUI.color = Color.white;
                y += 30f;
            }
        }

        /// <summary>
        /// End-of-run card with the reason, nights survived, time, kills and scrap. Only the host
        /// can restart, by button or with the R key.
        /// </summary>
        void DrawGameOver(NetBootstrap bootstrap, VehicleController vehicle, GameCycle cycle)
        {
            BeginPanel(new Rect(_width * .5f - 280f, _height * .5f - 130f, 560f, 260f));
            GUI.color = Palette.Danger3;
            string title = cycle.EndReason.Value == RunEndReason.LampOut ? "ФОНАРЬ ПОГАС" : "МАШИНУ СЪЕЛИ";
            GUILayout.Label(title, _big);
            GUI.color = Color.white;
            float seconds = cycle.RunSeconds;
            // Nights survived is the day number minus one and never negative: losing on day 3
            // counts 2 nights.
            int nightsSurvived = Mathf.Max(0, cycle.Day.Value - 1);
            GUILayout.Label($"Ночей пережито: {nightsSurvived}   ·   день {cycle.Day.Value}   ·   уровней куплено {cycle.UpgradeCount}", _label);
            GUILayout.Label($"Время {CycleClock.Format(seconds)}   ·   врагов убито: {vehicle.Systems.Kills.Value}   ·   лома добыто: {cycle.TotalScrap.Value}", _label);
            GUILayout.Space(10f);
            if (bootstrap.Network.IsHost)
            {
                if (GUILayout.Button("Начать заново (R)", GUILayout.Height(36f)))
                    vehicle.Systems.RequestRestartRpc();
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.R)
                    vehicle.Systems.RequestRestartRpc();
            }
            else
                GUILayout.Label("Ждём, пока хост начнёт заново…", _label);
            EndPanel();
        }

        /// <summary>
        /// Wording for the harpoon state; any state not listed reads as ready.
        /// </summary>
        static string HookTitle(VehicleHarpoon.HookState state) => state switch
        {
            VehicleHarpoon.HookState.Flying => "летит",
            VehicleHarpoon.HookState.Attached => "зацепил — держите ЛКМ",
            VehicleHarpoon.HookState.Retracting => "возвращается",
            _ => "готов",
        };

        /// <summary>
        /// Labelled horizontal bar inside a layout row. value01 is clamped to 0–1 before the fill
        /// is drawn. Compact mode narrows the title, bar and text columns.
        /// </summary>
        void Bar(string title, float value01, Color color, string text, bool compact = false)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, _label, GUILayout.Width(compact ? 72f : 100f));
            float width = compact ? 98f : 170f;
            Rect rect = GUILayoutUtility.GetRect(width, 16f, GUILayout.Width(width));
            Fill(rect, Palette.Ice0);
            Fill(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(value01), rect.height), color);
            GUILayout.Label(text, _label, GUILayout.Width(compact ? 90f : 110f));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Fills the panel background and opens a layout area inset 10 units horizontally and 8
        /// vertically. Callers must close it with EndPanel.
        /// </summary>
        static void BeginPanel(Rect rect)
        {
            Fill(rect, PanelColor);
            GUILayout.BeginArea(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, rect.height - 16f));
        }

        static void EndPanel() => GUILayout.EndArea();

        /// <summary>
        /// Draws a solid rectangle by tinting the white texture through GUI.color. The previous
        /// colour is restored so the caller's colour survives.
        /// </summary>
        static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Builds the text styles once. GUI.skin can only be used inside OnGUI, so this runs at the
        /// start of OnGUI and returns early on later calls. Each style derives from _label and
        /// inherits its text colour.
        /// </summary>
        void EnsureStyles()
        {
            if (_label != null) return;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _label.normal.textColor = Palette.Ice8;
            _small = new GUIStyle(_label) { fontSize = 11 };
            _title = new GUIStyle(_label) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = false };
            _banner = new GUIStyle(_label) { fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false };
            _big = new GUIStyle(_label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _tag = new GUIStyle(_label) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }
    }
}
