/*
 * Builds the presentation as three overlay canvases, world (order 5) under HUD (10) under menus
 * (20), all scaled by one integer pixel factor, and parents each view to its layer. Every Update
 * derives gating flags from the session, active vehicle, game cycle and local player: connect
 * screen, game over, shop, upgrade choices and modal state. It runs HudInput between two passes of
 * those flags, publishes the modal state to CrewInput, then refreshes each view with the flags
 * that apply to it.
 */
using System;
using GarteTo.Controls;
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Net;
using GarteTo.Rendering;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>Presentation root: three explicit canvas layers for the world, the HUD and the menus.</summary>
    [DefaultExecutionOrder(-500)]
    public sealed class HudRoot : MonoBehaviour
    {
        /// <summary>
        /// Runs before any scene loads, so the singleton and the shared input-blocking flags start
        /// clear even when the editor keeps statics between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            CrewInput.UiPointerBlocked = CrewInput.UiModalBlocked = false;
        }

        /// <summary>
        /// The command-line flag hands the screen to PrototypeHud and disables this component
        /// before Instance is set, so Start and Update never run; otherwise the legacy HUD is
        /// switched off.
        /// </summary>
        private void Awake()
        {
            var legacy = GetComponent<PrototypeHud>();
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                if (arg == "-garteto-legacy-hud")
                {
                    if (legacy != null) legacy.enabled = true;
                    enabled = false;
                    return;
                }
            }
            if (legacy != null) legacy.enabled = false;
            Instance = this;
        }

        [SerializeField] private UiSkin skin;
        public UiSkin Skin => skin;
        public UiFactory Factory { get; private set; }
        public Canvas WorldCanvas { get; private set; }
        public Canvas HudCanvas { get; private set; }
        public Canvas MenuCanvas { get; private set; }
        public RectTransform GameplayLayer { get; private set; }
        /// <summary>
        /// Integer factor from PixelScale; 1 until the first ApplyScale.
        /// </summary>
        public int Scale { get; private set; } = 1;
        public HudInput Input { get; private set; }
        public bool Paused { get; private set; }
        public bool ConfirmingLeave { get; private set; }
        public bool ControlsOpen { get; private set; }
        public bool DebugOpen { get; private set; }
        /// <summary>
        /// Pausing hides the workshop and choices without clearing their wanted flags, so resuming
        /// shows them again.
        /// </summary>
        public bool WorkshopVisible => _shopVisible && !Paused;
        public bool ChoicesVisible => _choicesVisible && !Paused;
        public bool UpgradesVisible => WorkshopVisible || ChoicesVisible;
        public bool SummaryVisible => _summary != null && _summary.Visible;
        public PurchaseFeed Feed => _feed;
        public bool ConnectVisible => _connectVisible;
        public bool GameOverVisible => _gameOver;
        public bool Modal => _connectVisible || Paused || ConfirmingLeave || _gameOver || UpgradesVisible;
        /// <summary>Canvas-space size.</summary>
        public Vector2 Size => new Vector2(Mathf.Floor(Screen.width / Scale), Mathf.Floor(Screen.height / Scale));
        public static HudRoot Instance { get; private set; }

        private HudFrame _frame;
        private StationWidget _station;
        private WorldHud _world;
        private WorkshopView _workshop;
        private PurchaseFeed _feed;
        private SummaryView _summary;
        private UpgradeChoiceView _choices;
        private Image _haze;
        private ConnectView _connect;
        private PauseView _pause;
        private GameOverView _over;
        /// <summary>
        /// Starts as GameOver so the first real phase counts as a change, and a first Day reading
        /// is handled like a restart.
        /// </summary>
        private CyclePhase _lastPhase = CyclePhase.GameOver;
        /// <summary>
        /// Unscaled time at which the legacy shop opens by itself; infinity means no opening is
        /// pending.
        /// </summary>
        private float _shopAt = float.PositiveInfinity;
        private bool _shopWanted;  // gameplay workshop intent owned by HudRoot.
        private bool _shopVisible; // current frame after shop, connect and game-over gates.
        private bool _connectVisible;
        private bool _gameOver;
        private bool _wasRunning;
        /// <summary>
        /// Previous frame's Modal, used to detect the moment a modal view appears.
        /// </summary>
        private bool _lastModal;
        private bool _choicesWanted;
        private bool _choicesVisible;
        /// <summary>
        /// Previous frame's choosing state, so the close-menus step runs only when a choice begins.
        /// </summary>
        private bool _wasChoosing;
        private int _lastUpgradeCount;

        /// <summary>
        /// Order matters: the EventSystem and factory come first, then canvases, then views. The
        /// haze is added to the world canvas before WorldHud, so world widgets draw over it, and
        /// the pause confirmation is built after the other menus so it draws above them.
        /// </summary>
        private void Start()
        {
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
            // Stretched to fill the whole HUD canvas, so hiding this one layer hides the frame,
            // station and summary together.
            GameplayLayer = Factory.Rect(HudCanvas.transform, "Gameplay", 0, 0, UiTheme.Width, UiTheme.Height);
            GameplayLayer.anchorMin = Vector2.zero; GameplayLayer.anchorMax = Vector2.one;
            GameplayLayer.offsetMin = GameplayLayer.offsetMax = Vector2.zero;
            Input = new HudInput(this);
            _frame = new HudFrame(this, GameplayLayer);
            _station = new StationWidget(this, GameplayLayer);
            // Starts fully transparent and ignores raycasts; Update sets its alpha.
            _haze = Factory.Dither(WorldCanvas.transform, "Blizzard haze");
            _haze.raycastTarget = false;
            _haze.color = new Color(1, 1, 1, 0);
            _world = new WorldHud(this, (RectTransform)WorldCanvas.transform);
            WorldCanvas.gameObject.AddComponent<WorldHudProjection>().Hud = this;
            _summary = new SummaryView(this, GameplayLayer);
            // Feed, workshop and choices sit directly on the HUD canvas, outside the gameplay
            // layer, so hiding that layer does not hide them.
            _feed = new PurchaseFeed(this, (RectTransform)HudCanvas.transform);
            _workshop = new WorkshopView(this, (RectTransform)HudCanvas.transform);
            _choices = new UpgradeChoiceView(this, (RectTransform)HudCanvas.transform);
            _connect = new ConnectView(this, (RectTransform)MenuCanvas.transform);
            _pause = new PauseView(this, (RectTransform)MenuCanvas.transform);
            _over = new GameOverView(this, (RectTransform)MenuCanvas.transform);
            _pause.BuildConfirmation((RectTransform)MenuCanvas.transform);
            ApplyScale();
            // Unsubscribed in OnDisable.
            GameCycle.NewsAnnounced += OnNews;
        }

        /// <summary>Shared by both prototype HUDs when one is used alone.</summary>
        public static void EnsureEventSystem()
        {
            var system = EventSystem.current;
            if (system == null)
            {
                system = new GameObject("UI EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
            }
            if (system.GetComponent<InputSystemUIInputModule>() == null)
            {
                system.gameObject.AddComponent<InputSystemUIInputModule>();
            }
        }

        private Canvas CreateCanvas(string name, int order)
        {
            // Screen-space overlay with constant pixel size, so only the integer factor set in
            // SetScale changes the on-screen size.
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            canvas.pixelPerfect = true;
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.referencePixelsPerUnit = 16;
            canvas.referencePixelsPerUnit = 16;
            return canvas;
        }

        /// <summary>
        /// Runs every frame, so a window resize is picked up at once; it also reapplies if the
        /// world canvas's factor no longer matches.
        /// </summary>
        private void ApplyScale()
        {
            int scale = PixelScale.ComputeScale(Screen.width, Screen.height);
            if (scale == Scale && WorldCanvas.scaleFactor == scale) return;
            Scale = scale;
            SetScale(WorldCanvas); SetScale(HudCanvas); SetScale(MenuCanvas);
        }

        private void SetScale(Canvas canvas)
        {
            // Set on both the scaler and the canvas: a constant-pixel-size scaler writes its own
            // factor to the canvas, so setting only the canvas would be undone.
            canvas.GetComponent<CanvasScaler>().scaleFactor = Scale;
            canvas.scaleFactor = Scale;
        }

        private void Update()
        {
            if (Factory == null) return; // Skin was absent; Start already reported it.
            ApplyScale();
            var net = NetBootstrap.Instance;
            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            bool running = net != null && net.IsRunning;
            // The connect screen shows unless a session is running and the vehicle, cycle and
            // local player all exist.
            _connectVisible = !running || vehicle == null || cycle == null ||
                              CrewPlayer.Local == null;
            // When a session stops, menus, pause and news are cleared so the next session starts
            // clean.
            if (!running && _wasRunning)
            {
                ControlsOpen = _shopWanted = _choicesWanted = ConfirmingLeave = Paused = false;
                _frame.ClearNews();
            }
            _wasRunning = running;
            // When the connect screen is hidden the vehicle is known to be non-null.
            _gameOver = !_connectVisible && vehicle.Systems.IsGameOver;
            // With no cycle the phase is treated as GameOver.
            var phase = cycle != null ? cycle.Phase.Value : CyclePhase.GameOver;
            // On a phase change: Morning schedules the shop 5 seconds out and Prep 0.6 seconds
            // out; any other phase cancels a pending opening. Night, GameOver and a Day right
            // after GameOver close the shop, leaving GameOver clears pause and the leave prompt,
            // and choices close on Night, GameOver or a Day where the upgrade count has dropped.
            if (phase != _lastPhase)
            {
                if (phase == CyclePhase.Morning)
                {
                    _shopWanted = false;
                    _shopAt = Time.unscaledTime + 5f;
                }
                else if (phase == CyclePhase.Prep)
                {
                    _shopWanted = false;
                    _shopAt = Time.unscaledTime + 0.6f;
                }
                else _shopAt = float.PositiveInfinity;
                if (phase == CyclePhase.Night || phase == CyclePhase.GameOver ||
                    (phase == CyclePhase.Day && _lastPhase == CyclePhase.GameOver))
                {
                    _shopWanted = false;
                }
                if (_lastPhase == CyclePhase.GameOver && phase != CyclePhase.GameOver)
                    Paused = ConfirmingLeave = false;
                _lastPhase = phase;
                if (phase == CyclePhase.Night || phase == CyclePhase.GameOver ||
                    (phase == CyclePhase.Day && _lastUpgradeCount > (cycle != null ? cycle.UpgradeCount : 0)))
                    _choicesWanted = false;
            }
            // Automatic opening happens once per scheduled time and only in legacy upgrade mode;
            // resetting the time lets a player who closes it with Tab keep it closed.
            if (cycle != null && cycle.LegacyUpgrades.Value &&
                (phase == CyclePhase.Morning || phase == CyclePhase.Prep) && Time.unscaledTime >= _shopAt)
            {
                _shopWanted = true; _shopAt = float.PositiveInfinity;
            }
            // cycle is only read after the connect check, which is true whenever cycle is null.
            _shopVisible = !_connectVisible && !_gameOver && cycle.ShopOpen && _shopWanted;
            // A changed upgrade count with nothing pending means a pick went through: going from 2
            // to 3 upgrades with 0 pending closes the choices.
            if (cycle != null && cycle.UpgradeCount != _lastUpgradeCount && cycle.PendingChoices == 0)
                _choicesWanted = false;
            // While the cycle reports a choice in progress the choices are forced open; the first
            // such frame also closes the controls, unpauses and hides the summary.
            bool choosing = !_connectVisible && !_gameOver && cycle.ChoosingUpgrade;
            if (choosing)
            {
                _choicesWanted = true;
                if (!_wasChoosing) { ControlsOpen = Paused = false; _summary?.Hide(); }
            }
            _wasChoosing = choosing;
            _lastUpgradeCount = cycle != null ? cycle.UpgradeCount : 0;
            _choicesVisible = !_connectVisible && !_gameOver && cycle.ChoicesOpen && _choicesWanted;
            // Keys reads the first pass of these flags; the second pass below picks up its toggles
            // in the same frame.
            Input.Keys();
            _shopVisible = !_connectVisible && !_gameOver && cycle.ShopOpen && _shopWanted;
            _choicesVisible = !_connectVisible && !_gameOver && cycle.ChoicesOpen && _choicesWanted;
            // Published before Pointer so driving input sees both blocks for this frame.
            CrewInput.UiModalBlocked = Modal;
            Input.Pointer();
            // Station input is reset once, when a modal view first appears.
            if (Modal && !_lastModal) _station.ResetInput();
            _lastModal = Modal;
            // UI navigation events are sent only while something modal is open, so keys and sticks
            // do not move a UI selection during play.
            if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = Modal;

            UiFactory.Show(GameplayLayer, !_connectVisible && !_gameOver);
            UiFactory.Show(WorldCanvas, !_connectVisible && !_gameOver);
            _connect.Refresh(_connectVisible, net);
            _pause.Refresh(Paused && !_gameOver && !_connectVisible, ConfirmingLeave);
            _over.Refresh(_gameOver, net, vehicle, cycle);
            _workshop.Refresh(WorkshopVisible && !_connectVisible && !_gameOver, cycle);
            _choices.Refresh(ChoicesVisible && !_connectVisible && !_gameOver, cycle);
            bool showGame = !_connectVisible && !_gameOver;
            // The haze shows only above 0.01; its alpha is Haze times a factor from 0.22 at
            // DayNightLighting.Current 0 down to 0.05 at 1, so full haze gives 0.22 or 0.05.
            UiFactory.Show(_haze, showGame && WeatherFx.Haze > 0.01f);
            if (showGame)
            {
                _frame.Refresh(net, vehicle, cycle, UpgradesVisible);
                _station.Refresh(vehicle, !UpgradesVisible && !Paused);
                _summary.Refresh(cycle, !UpgradesVisible && !Paused);
                _haze.color = new Color(1, 1, 1,
                    WeatherFx.Haze * Mathf.Lerp(0.22f, 0.05f, DayNightLighting.Current));
            }
            // The purchase feed refreshes every frame, even on the connect and game-over screens.
            _feed.Refresh();
        }

        /// <summary>
        /// Uses the connect and game-over flags from the last Update and re-checks the vehicle and
        /// cycle itself.
        /// </summary>
        public void RefreshWorldProjection()
        {
            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            if (!_connectVisible && !_gameOver && vehicle != null && cycle != null)
                _world.Refresh(vehicle, cycle, UpgradesVisible);
        }

        /// <summary>
        /// Escape priority: ignored on the connect screen; over open choices it opens the pause
        /// menu if the cycle has paused gameplay, otherwise closes the choices; then it cancels a
        /// leave prompt, asks to leave after game over, or toggles pause.
        /// </summary>
        public void TogglePause()
        {
            if (_connectVisible) return;
            if (ChoicesVisible && GameCycle.GameplayPaused)
            {
                Paused = true;
                ControlsOpen = false;
            }
            else if (ChoicesVisible)
            {
                _choicesWanted = false;
            }
            else if (ConfirmingLeave) CancelLeave();
            else if (_gameOver) RequestLeave();
            else
            {
                Paused = !Paused;
                ControlsOpen = false;
                if (Paused) _station?.ResetInput();
            }
        }
        public void Resume() => ConfirmingLeave = ControlsOpen = Paused = false;
        public void ToggleControls() => ControlsOpen = !ControlsOpen;
        public void ToggleDebug() => DebugOpen = !DebugOpen;
        public void ToggleWorkshop()
        {
            var cycle = GameCycle.Instance;
            if (Paused || ConfirmingLeave || _gameOver || cycle == null) return;
            // In level-choice mode Tab toggles the choices, but not while closed by the cycle or
            // while a pick is in progress; in shop mode it also cancels a pending automatic
            // opening.
            if (cycle.UsesLevelChoices)
            {
                if (!cycle.ChoicesOpen || cycle.ChoosingUpgrade) return;
                _choicesWanted = !_choicesWanted;
                _summary?.Hide();
                return;
            }
            if (!cycle.ShopOpen) return;
            _shopAt = float.PositiveInfinity; _shopWanted = !_shopWanted;
            _summary?.Hide();
        }
        public void ChooseUpgrade(int slot)
        {
            var cycle = GameCycle.Instance;
            if (ChoicesVisible && cycle != null)
                cycle.RequestChooseUpgradeRpc(slot, _choices.DisplayedRevision);
        }
        public void RequestLeave() { ConfirmingLeave = true; _station?.ResetInput(); }
        public void CancelLeave()
        {
            ConfirmingLeave = false;
            // Returns focus to whichever menu sat under the confirmation.
            if (_gameOver) _over.RestoreFocus();
            else _pause.RestoreFocus();
        }
        public void Leave()
        {
            _station.ResetInput();
            NetBootstrap.Instance.Leave();
            // Clears the same flags Update clears when a session stops, so the menus close this
            // frame.
            ControlsOpen = ConfirmingLeave = Paused = _shopWanted = _choicesWanted = false;
        }
        private void OnNews(GameCycle.News news, string text, Color color)
        {
            _frame?.OnNews(news, text, color);
            _workshop?.OnNews(text, color);
        }
        private void OnDisable()
        {
            // An instance that Awake switched off never became Instance, so this returns before
            // touching the shared flags.
            if (Instance != this) return;
            CrewInput.UiPointerBlocked = CrewInput.UiModalBlocked = false;
            _station?.ResetInput();
            GameCycle.NewsAnnounced -= OnNews; _feed?.Dispose(); Instance = null;
        }
    }
}
