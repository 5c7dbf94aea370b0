/*
 * Builds the HUD's three overlay canvases and every view on them, then each frame works out which
 * screens are shown from network, vehicle and game-cycle state. It opens the workshop on a timer
 * after Morning or Prep begins and routes keyboard and gamepad shortcuts. It also tells the crew
 * input whether the pointer or a modal screen should block gameplay. Start must finish before
 * Update does anything, because Update waits for Factory. HeatZoneBar draws a three-zone heat
 * gauge.
 */
using System.Collections.Generic;
using GarteTo.Core;
using GarteTo.Controls;
using GarteTo.Gameplay;
using GarteTo.Net;
using GarteTo.Rendering;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
namespace GarteTo.UI.Hud
{
    /// <summary>
    /// Runs before scripts at default order, so the CrewInput blocking flags set in Update are
    /// current when those scripts read them in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class HudRoot : MonoBehaviour
    {
        [SerializeField] private UiSkin skin;
        private HudFrame _frame;
        private StationWidget _station;
        private WorldHud _world;
        private WorkshopView _workshop;
        private PurchaseFeed _feed;
        private SummaryView _summary;
        private Image _haze;
        private ConnectView _connect;
        private PauseView _pause;
        private GameOverView _over;
        /// <summary>
        /// _shopWanted is the player's or the timer's request for the workshop; _shopVisible is
        /// that request after connection, game-over and cycle.ShopOpen are checked; _lastModal lets
        /// Update spot the frame on which a modal screen opens.
        /// </summary>
        private bool _shopWanted, _shopVisible, _connectVisible, _gameOver, _wasRunning, _lastModal;
        /// <summary>
        /// Starting at GameOver makes the first phase read count as a change, and makes startup
        /// behave like leaving a finished game.
        /// </summary>
        private CyclePhase _lastPhase = CyclePhase.GameOver;
        /// <summary>
        /// Unscaled time at which the workshop opens by itself; infinity means no open is pending.
        /// </summary>
        private float _shopAt = float.PositiveInfinity;
        public static HudRoot Instance { get; private set; }
        public UiSkin Skin => skin;
        public Canvas WorldCanvas { get; private set; }
        public Canvas HudCanvas { get; private set; }
        public Canvas MenuCanvas { get; private set; }
        public int Scale { get; private set; } = 1;
        public UiFactory Factory { get; private set; }
        public HudInput Input { get; private set; }
        public RectTransform GameplayLayer { get; private set; }
        public bool Paused { get; private set; }
        public bool ConfirmingLeave { get; private set; }
        public bool ControlsOpen { get; private set; }
        public bool DebugOpen { get; private set; }
        /// <summary>
        /// Pausing hides the workshop without clearing _shopWanted, so it shows again on resume.
        /// </summary>
        public bool WorkshopVisible => _shopVisible && !Paused;
        public bool SummaryVisible => _summary is { Visible: true };
        public PurchaseFeed Feed => _feed;
        public bool ConnectVisible => _connectVisible;
        public bool GameOverVisible => _gameOver;
        public bool Modal => _connectVisible || Paused || ConfirmingLeave || _gameOver || WorkshopVisible;
        /// <summary>
        /// Screen size in scaled UI units, floored; for example 1920x1080 at scale 3 gives 640x360.
        /// </summary>
        public Vector2 Size => new Vector2(Mathf.Floor(Screen.width / (float)Scale), Mathf.Floor(Screen.height / (float)Scale));
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static state is cleared even
        /// when domain reload is turned off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            CrewInput.UiPointerBlocked = CrewInput.UiModalBlocked = false;
        }
        /// <summary>
        /// The legacy command-line switch hands control to PrototypeHud and disables this component
        /// before Instance is set, so OnDisable then returns early.
        /// </summary>
        void Awake()
        {
            var proof = GetComponent<PrototypeHud>();
            foreach (var arg in System.Environment.GetCommandLineArgs()) if (arg == "-garteto-legacy-hud")
            {
                if (proof != null) proof.enabled = true;
                enabled = false;
                return;
            }
            if (proof != null) proof.enabled = false;
            Instance = this;
        }
        void Start()
        {
            // Without a skin, Factory is never assigned and Update returns at once.
            if (skin == null)
            {
                Debug.LogError("[UI v1] Missing UiSkin. Rebuild prototype scene.");
                enabled = false;
                return;
            }
            EnsureEventSystem();
            Factory = new UiFactory(skin);
            WorldCanvas = CreateCanvas("World UI", 5);
            HudCanvas = CreateCanvas("HUD v1", 10);
            MenuCanvas = CreateCanvas("Menus v1", 20);
            // Created at 640x360, then stretched by the next line's anchors and offsets to fill
            // the whole HUD canvas.
            GameplayLayer = Factory.Rect(HudCanvas.transform, "Gameplay", 0, 0, 640, 360);
            GameplayLayer.anchorMin = Vector2.zero; GameplayLayer.anchorMax = Vector2.one; GameplayLayer.offsetMin = GameplayLayer.offsetMax = Vector2.zero;
            Input = new HudInput(this);
            _frame = new HudFrame(this, GameplayLayer);
            _station = new StationWidget(this, GameplayLayer);
            _haze = Factory.Dither(WorldCanvas.transform, "Blizzard haze");
            _haze.raycastTarget = false;
            // The haze starts fully transparent; Update sets its alpha only while the world is
            // shown.
            _haze.color = new Color(1, 1, 1, 0);
            _world = new WorldHud(this, (RectTransform)WorldCanvas.transform);
            // _world is refreshed only through RefreshWorldProjection, not in Update.
            WorldCanvas.gameObject.AddComponent<WorldHudProjection>().Hud = this;
            _summary = new SummaryView(this, GameplayLayer);
            _feed = new PurchaseFeed(this, (RectTransform)HudCanvas.transform);
            _workshop = new WorkshopView(this, (RectTransform)HudCanvas.transform);
            _connect = new ConnectView(this, (RectTransform)MenuCanvas.transform);
            _pause = new PauseView(this, (RectTransform)MenuCanvas.transform);
            _over = new GameOverView(this, (RectTransform)MenuCanvas.transform);
            _pause.BuildConfirmation((RectTransform)MenuCanvas.transform);
            // Called after all three canvases exist, because ApplyScale writes to each of them.
            ApplyScale();
            // Removed again in OnDisable.
            GameCycle.NewsAnnounced += OnNews;
        }
        /// <summary>
        /// Reuses the current EventSystem or creates one, and makes sure it has the Input System UI
        /// module so UI events come from the new input package.
        /// </summary>
        public static void EnsureEventSystem()
        {
            var events = EventSystem.current;
            if (events == null) events = new GameObject("UI EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
            if (events.GetComponent<InputSystemUIInputModule>() == null) events.gameObject.AddComponent<InputSystemUIInputModule>();
        }
        /// <summary>
        /// Sorting order ranks the canvases; HudInput.Pointer treats order 10 and above (HUD and
        /// menus) as blocking the pointer, so the world canvas at 5 never blocks it.
        /// </summary>
        private Canvas CreateCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            canvas.pixelPerfect = true;
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1;
            var scaler = go.GetComponent<CanvasScaler>();
            // With constant pixel size, the only scaling is the integer factor set by SetScale.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.referencePixelsPerUnit = 16;
            canvas.referencePixelsPerUnit = 16;
            return canvas;
        }
        /// <summary>
        /// Also compares WorldCanvas.scaleFactor, so the first call applies the scale even when the
        /// computed value equals the starting Scale of 1.
        /// </summary>
        private void ApplyScale()
        {
            int scale = PixelScale.ComputeScale(Screen.width, Screen.height);
            if (scale == Scale && WorldCanvas.scaleFactor == scale) return;
            Scale = scale; SetScale(WorldCanvas); SetScale(HudCanvas); SetScale(MenuCanvas);
        }
        /// <summary>
        /// Writes both the scaler and the canvas so the scaler cannot put its own older factor back
        /// on the canvas.
        /// </summary>
        private void SetScale(Canvas canvas)
        {
            canvas.GetComponent<CanvasScaler>().scaleFactor = Scale;
            canvas.scaleFactor = Scale;
        }
        private void Update()
        {
            if (Factory == null) return;
            ApplyScale();
            var net = NetBootstrap.Instance; var vehicle = VehicleController.Active; var cycle = GameCycle.Instance;
            // The connect screen stays up until the network runs and the vehicle, cycle and local
            // player all exist.
            bool running = net != null && net.IsRunning; _connectVisible = !running || vehicle == null || cycle == null || CrewPlayer.Local == null;
            // When the session stops, pause, confirm, controls and workshop state are cleared so a
            // new session starts clean.
            if (!running && _wasRunning) { ControlsOpen = _shopWanted = ConfirmingLeave = Paused = false; _frame.ClearNews(); }
            _wasRunning = running;
            // The vehicle is non-null whenever _connectVisible is false, so the short-circuit
            // guards vehicle.Systems; with no cycle the phase counts as GameOver.
            _gameOver = !_connectVisible && vehicle.Systems.IsGameOver; var phase = cycle != null ? cycle.Phase.Value : CyclePhase.GameOver;
            if (phase != _lastPhase)
            {
                // Entering Morning at t=100 sets the auto-open for t=105; Prep waits 0.6 s. A
                // manual toggle closes the workshop until then.
                if (phase == CyclePhase.Morning) { _shopWanted = false; _shopAt = Time.unscaledTime + 5f; }
                else if (phase == CyclePhase.Prep) { _shopWanted = false; _shopAt = Time.unscaledTime + .6f; }
                else _shopAt = float.PositiveInfinity;
                // Night and GameOver close the workshop, as does the default phase read straight
                // after GameOver.
                if (phase is CyclePhase.Night or CyclePhase.GameOver || phase == default(CyclePhase) && _lastPhase == CyclePhase.GameOver) _shopWanted = false;
                if (_lastPhase == CyclePhase.GameOver && phase != CyclePhase.GameOver) Paused = ConfirmingLeave = false;
                _lastPhase = phase;
            }
            // The deadline fires once and is reset, so a later Tab toggle is not overridden.
            if ((phase == CyclePhase.Morning || phase == CyclePhase.Prep) && Time.unscaledTime >= _shopAt) { _shopWanted = true; _shopAt = float.PositiveInfinity; }
            _shopVisible = !_connectVisible && !_gameOver && cycle.ShopOpen && _shopWanted;
            // Computed again because Keys can change _shopWanted through Tab, and this frame's
            // views should show that.
            Input.Keys(); _shopVisible = !_connectVisible && !_gameOver && cycle.ShopOpen && _shopWanted;
            // Pointer clears and rechecks UiPointerBlocked by itself each frame.
            CrewInput.UiModalBlocked = Modal; Input.Pointer();
            // Clears station input on the frame a modal screen opens, so held controls do not stay
            // active under it.
            if (Modal && !_lastModal) _station.ResetInput();
            _lastModal = Modal;
            // Arrow and gamepad navigation move UI selection only while a modal screen is open.
            if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = Modal;
            UiFactory.Show(GameplayLayer, !_connectVisible && !_gameOver); UiFactory.Show(WorldCanvas, !_connectVisible && !_gameOver);
            _connect.Refresh(_connectVisible, net); _pause.Refresh(Paused && !_gameOver && !_connectVisible, ConfirmingLeave);
            _over.Refresh(_gameOver, net, vehicle, cycle); _workshop.Refresh(WorkshopVisible && !_connectVisible && !_gameOver, cycle);
            bool world = !_connectVisible && !_gameOver; UiFactory.Show(_haze, world && WeatherFx.Haze > .01f);
            if (world)
            {
                _frame.Refresh(net, vehicle, cycle, WorkshopVisible); _station.Refresh(vehicle, !WorkshopVisible && !Paused);
                _summary.Refresh(cycle, !WorkshopVisible && !Paused);
                // Haze 1 gives alpha .22 when DayNightLighting.Current is 0 and .05 when it is 1.
                _haze.color = new Color(1, 1, 1, WeatherFx.Haze * Mathf.Lerp(.22f, .05f, DayNightLighting.Current));
            }
            // The purchase feed refreshes even on the connect and game-over screens.
            _feed.Refresh();
        }
        /// <summary>
        /// Uses the visibility worked out in the last Update.
        /// </summary>
        public void RefreshWorldProjection()
        {
            var vehicle = VehicleController.Active; var cycle = GameCycle.Instance;
            if (!_connectVisible && !_gameOver && vehicle != null && cycle != null) _world.Refresh(vehicle, cycle, WorkshopVisible);
        }
        /// <summary>
        /// Order matters: nothing happens on the connect screen, an open confirm is cancelled, game
        /// over asks to leave, and otherwise pause flips and the controls panel closes.
        /// </summary>
        public void TogglePause() { if (_connectVisible) return; if (ConfirmingLeave) { CancelLeave(); return; } if (_gameOver) { RequestLeave(); return; } Paused = !Paused; ControlsOpen = false; if (Paused) _station?.ResetInput(); }
        public void Resume() => ConfirmingLeave = ControlsOpen = Paused = false;
        public void ToggleControls() => ControlsOpen = !ControlsOpen;
        public void ToggleDebug() => DebugOpen = !DebugOpen;
        /// <summary>
        /// Cancels any pending auto-open so the player's choice stands, and hides the summary.
        /// </summary>
        public void ToggleWorkshop() { if (Paused || ConfirmingLeave || _gameOver || GameCycle.Instance == null || !GameCycle.Instance.ShopOpen) return; _shopAt = float.PositiveInfinity; _shopWanted = !_shopWanted; _summary?.Hide(); }
        public void RequestLeave() { ConfirmingLeave = true; _station?.ResetInput(); }
        /// <summary>
        /// Gives focus back to whichever screen opened the confirm.
        /// </summary>
        public void CancelLeave() { ConfirmingLeave = false; if (_gameOver) _over.RestoreFocus(); else _pause.RestoreFocus(); }
        public void Leave() { _station.ResetInput(); NetBootstrap.Instance.Leave(); ConfirmingLeave = ControlsOpen = _shopWanted = Paused = false; }
        private void OnNews(GameCycle.News news, string text, Color color) { _frame?.OnNews(news, text, color); _workshop?.OnNews(text, color); }
        /// <summary>
        /// Only the active instance resets the shared flags, so a disabled duplicate or legacy-mode
        /// HUD leaves them alone.
        /// </summary>
        private void OnDisable()
        {
            if (Instance != this) return; CrewInput.UiPointerBlocked = CrewInput.UiModalBlocked = false; _station?.ResetInput();
            GameCycle.NewsAnnounced -= OnNews; _feed?.Dispose(); Instance = null;
        }
    }
    public sealed class HudInput
    {
        /// <summary>
        /// The hit list is reused every frame to avoid new allocations.
        /// </summary>
        private readonly HudRoot _hud; private readonly List<RaycastResult> _hits = new(64); private PointerEventData _pointer; private EventSystem _system;
        public HudInput(HudRoot hud) => _hud = hud;
        public void Pointer()
        {
            CrewInput.UiPointerBlocked = false; if (Mouse.current == null || EventSystem.current == null) return;
            // The pointer event is tied to an EventSystem, so a new one is made when the current
            // system changes.
            if (_system != EventSystem.current) { _system = EventSystem.current; _pointer = new PointerEventData(_system); }
            _pointer.Reset(); _pointer.position = Mouse.current.position.ReadValue(); _hits.Clear(); _system.RaycastAll(_pointer, _hits);
            // A hit with no parent Canvas compares as false and does not block.
            foreach (var hit in _hits) if (hit.gameObject.GetComponentInParent<Canvas>()?.sortingOrder >= 10) { CrewInput.UiPointerBlocked = true; return; }
        }
        /// <summary>
        /// F1 works at all times. Escape, Start, or East while modal either leaves a connection in
        /// progress or toggles pause. The other keys need a keyboard and no connect screen, and the
        /// cycle keys also need host, a spawned cycle and no pause or confirm.
        /// </summary>
        public void Keys()
        {
            var k = Keyboard.current;
            if (k != null && k.f1Key.wasPressedThisFrame) _hud.ToggleDebug();
            bool escape = k != null && k.escapeKey.wasPressedThisFrame;
            var pad = Gamepad.current;
            if (pad != null && (pad.startButton.wasPressedThisFrame || _hud.Modal && pad.buttonEast.wasPressedThisFrame)) escape = true;
            if (escape)
            {
                if (_hud.ConnectVisible && NetBootstrap.Instance != null && (NetBootstrap.Instance.Connecting || NetBootstrap.Instance.IsRunning)) { NetBootstrap.Instance.Leave(); return; }
                _hud.TogglePause(); return;
            }
            if (k == null || _hud.ConnectVisible) return;
            if (k.tabKey.wasPressedThisFrame) _hud.ToggleWorkshop();
            var net = NetBootstrap.Instance; var cycle = GameCycle.Instance;
            if (net == null || !net.Network.IsHost || cycle == null || !cycle.IsSpawned || _hud.Paused || _hud.ConfirmingLeave) return;
            // On game over only R, which restarts, is read.
            if (_hud.GameOverVisible) { if (k.rKey.wasPressedThisFrame) VehicleController.Active.Systems.RequestRestartRpc(); return; }
            if (k.nKey.wasPressedThisFrame) cycle.RequestNightRpc();
            if (k.f5Key.wasPressedThisFrame) cycle.RequestSkipPhaseRpc();
            if (k.f6Key.wasPressedThisFrame) cycle.RequestDebugResourcesRpc();
        }
    }
    public sealed class HeatZoneBar
    {
        /// <summary>
        /// One fill and one one-pixel highlight for each zone.
        /// </summary>
        private readonly Image[] _fill = new Image[3], _shine = new Image[3];
        private readonly int[] _width = new int[3];
        private readonly RectTransform _marker;
        /// <summary>
        /// A 110-wide background leaves a one-pixel border around the 108 inner pixels that
        /// HeatWidths splits into zones.
        /// </summary>
        public HeatZoneBar(UiFactory f, Transform parent, int x, int y)
        {
            var bg = f.Fill(parent, "Heat zones", x, y, 110, 8, Palette.Ice0);
            HudFormat.HeatWidths(108, out _width[0], out _width[1], out _width[2]);
            var colors = new[] { Palette.Ice3, Palette.Rust1, Palette.Fire1 };
            int cursor = 1;
            for (int i = 0; i < 3; i++)
            {
                f.Fill(bg.transform, "Zone background", cursor, 1, _width[i], 6, colors[i]);
                _fill[i] = f.Fill(bg.transform, "Zone fill", cursor, 1, 1, 6, i == 1 ? Palette.Fire3 : i == 0 ? Palette.Ice5 : Palette.Fire5);
                _shine[i] = f.Fill(_fill[i].transform, "Zone shine", 0, 0, 1, 1, i == 1 ? Palette.Fire4 : i == 0 ? Palette.Ice6 : Palette.Fire6);
                cursor += _width[i];
                // Separators redraw the last pixel of the first two zones in the background
                // colour.
                if (i < 2) f.Fill(bg.transform, "Separator", cursor - 1, 0, 1, 8, Palette.Ice0);
            }
            _marker = f.Fill(bg.transform, "Heat marker", 1, -2, 2, 12, Palette.Ice8).rectTransform;
        }
        public void Set(float heat)
        {
            // Heat 0–100 maps to 0–108 pixels, which fill the zones in order; with widths 36, 36,
            // 36 and fill 50, the zones get 36, 14 and 0.
            int fill = HudFormat.FillWidth(heat / 100f, 108), start = 0;
            for (int i = 0; i < 3; i++)
            {
                int w = Mathf.Clamp(fill - start, 0, _width[i]);
                _fill[i].enabled = _shine[i].enabled = w > 0;
                _fill[i].rectTransform.sizeDelta = new Vector2(w, 6); _shine[i].rectTransform.sizeDelta = new Vector2(w, 1);
                start += _width[i];
            }
            // The marker sits at the fill edge, offset by the one-pixel border.
            _marker.anchoredPosition = new Vector2(1 + fill, 2);
        }
    }
}
