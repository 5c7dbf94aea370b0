/*
 * Builds the pre-game connection menu once in the constructor, leaves it hidden, and then relies
 * on Refresh, which gets the show flag and the current NetBootstrap, to sync enabled states, texts
 * and keyboard navigation. Buttons call NetBootstrap.Instance directly: solo hosting, relay host
 * or join with a room code, LAN host or join after port validation, bot-station toggles, and
 * cancel. Port errors are kept in _localError, which wins over bootstrap.LastMessage in the status
 * line. _mode picks the Internet (0) or LAN (1) panel, and the cache keys _oldMask and _navKey let
 * Refresh skip rebuilding bot visuals and navigation links when nothing relevant changed.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Net;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GarteTo.UI.Hud
{
    public sealed class ConnectView
    {
        private readonly HudRoot _hud;
        private readonly RectTransform _root, _layout, _internet, _lan;
        private readonly UiButton _internetTab, _lanTab, _create, _join, _hostLan, _joinLan, _cancel, _solo;
        private readonly TMP_InputField _code, _port, _address;
        /// <summary>
        /// Per-station arrays indexed by the station number, the same index used for StationId and
        /// BotStations.
        /// </summary>
        private readonly UiButton[] _bots = new UiButton[StationInfo.Count];
        private readonly Image[] _checks = new Image[StationInfo.Count];
        private readonly UiLabel[] _botState = new UiLabel[StationInfo.Count];
        private readonly UiLabel _botCount, _status, _cloud;
        /// <summary>
        /// 0 shows the Internet panel and 1 the LAN panel; only the tab buttons change it.
        /// </summary>
        private int _mode;
        /// <summary>
        /// True after a shown Refresh and reset when hidden, so the first Refresh after reopening
        /// rebuilds navigation and picks a selection.
        /// </summary>
        private bool _visible;
        private string _localError;
        /// <summary>
        /// Start at -1 so the first Refresh always rebuilds: a real bot mask and navigation key are
        /// never negative.
        /// </summary>
        private int _oldMask = -1, _navKey = -1;

        public ConnectView(HudRoot hud, RectTransform parent)
        {
            _hud = hud; UiFactory f = hud.Factory;
            _root = f.Rect(parent, "Connect", 0, 0, UiTheme.Width, UiTheme.Height);
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one; _root.offsetMin = _root.offsetMax = Vector2.zero;
            RectTransform art = f.Rect(_root, "Title artwork", 0, 0, UiTheme.Width, UiTheme.Height);
            art.anchorMin = Vector2.zero; art.anchorMax = Vector2.one; art.offsetMin = art.offsetMax = Vector2.zero;
            RawImage splash = art.gameObject.AddComponent<RawImage>();
            splash.texture = Resources.Load<Texture2D>("Branding/splash");
            splash.raycastTarget = false;
            // EnvelopeParent fills the whole screen and crops any overflow.
            var fit = art.gameObject.AddComponent<AspectRatioFitter>(); fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // Falls back to the theme's own aspect ratio when the splash texture fails to load, so
            // a missing texture doesn't throw.
            fit.aspectRatio = splash.texture != null ? (float)splash.texture.width / splash.texture.height : (float)UiTheme.Width / UiTheme.Height;
            f.Dither(_root, "Menu dither");
            _layout = f.Rect(_root, "Connect layout", 0, 0, UiTheme.Width, UiTheme.Height);
            // Three copies are drawn in order, each later one on top: shadow offset by 4 px,
            // outline by 2 px, then the main text at (32,44).
            f.Text(_layout, "Logo shadow", "GarteTo", 36, 48, 285, 58, 48, Palette.Fire2, TextAlignmentOptions.MidlineLeft);
            f.Text(_layout, "Logo outline", "GarteTo", 34, 46, 285, 58, 48, Palette.Ice0, TextAlignmentOptions.MidlineLeft);
            f.Text(_layout, "GarteTo", "GarteTo", 32, 44, 285, 58, 48, Palette.Fire6, TextAlignmentOptions.MidlineLeft);
            f.Text(_layout, "Crew title", "ЭКИПАЖ ЛЕДОВОГО ВЕЗДЕХОДА", 32, 115, 294, 18, 12, Palette.Fire6, TextAlignmentOptions.MidlineLeft);
            f.Text(_layout, "Version", "ПРОТОТИП V0.10 · ДО 4 ИГРОКОВ\nСОЛО С БОТАМИ · ИНТЕРНЕТ · LAN НА PC", 32, 141, 282, 24, 8, Palette.Ice7, TextAlignmentOptions.TopLeft, true);
            for (int i = 0; i < StationInfo.Count; i++)
            {
                // Role icons are spaced 70 px apart from x=32; for example, station 2 has its
                // column at x=172 and its icon at 186.
                int x = 32 + i * 70;
                f.Icon(_layout, UiTheme.VehicleIcons[i], x + 14, 185, 32);
                f.Text(_layout, "Role", StationInfo.Title((StationId)i).ToUpperInvariant(), x, 224, 64, 12, 8, Palette.Ice7, TextAlignmentOptions.Center);
            }
            _solo = f.Button(_layout, "Solo", "ИГРАТЬ С БОТАМИ", 32, 262, 280, 28, () => NetBootstrap.Instance.HostSolo());
            f.Text(_layout, "Solo help", "БЕЗ ИНТЕРНЕТА · ВЫБЕРИТЕ БОТОВ СПРАВА", 32, 296, 280, 12, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            f.Key(_layout, "↑↓", 32, 324, 18); f.Text(_layout, "Navigation", "ВЫБОР", 55, 323, 40, 14, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            f.Key(_layout, "ENTER", 105, 324, 28); f.Text(_layout, "Submit", "ОК", 138, 323, 40, 14, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            // Tabs only set _mode; the panels switch on the next Refresh.
            _internetTab = f.Button(_layout, "Internet tab", "ИНТЕРНЕТ · КОД", 352, 24, 142, 18, () => SetMode(0), false);
            _lanTab = f.Button(_layout, "LAN tab", "LAN · IP", 496, 24, 120, 18, () => SetMode(1), false);
            _internetTab.Label.Text.font = _lanTab.Label.Text.font = hud.Skin.Small8;
            _internetTab.Label.Text.fontSize = _lanTab.Label.Text.fontSize = 8;
            RectTransform panel = f.Panel(_layout, "Connection panel", 352, 40, 264, 286, null, false);
            _internet = f.Rect(panel, "Internet", 6, 6, 252, 129);
            f.Text(_internet, "Internet help", "ХОСТ СОЗДАЁТ КОМНАТУ И ПЕРЕДАЁТ КОД ДРУЗЬЯМ", 0, 0, 252, 20, 8, Palette.Ice6, TextAlignmentOptions.TopLeft, true);
            // The returned task isn't awaited, so the click returns at once and Refresh shows
            // progress through bootstrap.Connecting and LastMessage.
            _create = f.Button(_internet, "Create room", "СОЗДАТЬ КОМНАТУ", 0, 28, 252, 28, () => { _localError = null; _ = NetBootstrap.Instance.HostRelayAsync(); });
            f.Text(_internet, "Or join", "ИЛИ ВОЙТИ ПО КОДУ", 0, 64, 252, 12, 8, Palette.Ice5, TextAlignmentOptions.Center);
            // Codes are limited to 12 letters or digits; Refresh enables Join only from 6
            // characters.
            _code = f.Input(_internet, "Room code", "", 0, 84, 178, 28, 16); _code.characterLimit = 12; _code.characterValidation = TMP_InputField.CharacterValidation.Alphanumeric;
            _code.textComponent.characterSpacing = 3;
            // Uppercases every edit; SetTextWithoutNotify stops the change from firing this
            // listener again.
            _code.onValueChanged.AddListener(v => _code.SetTextWithoutNotify(v.ToUpperInvariant()));
            _join = f.Button(_internet, "Join room", "ВОЙТИ", 184, 84, 68, 28, () => { _localError = null; _ = NetBootstrap.Instance.JoinRelayAsync(_code.text); }, false);
            _cloud = f.Text(_internet, "Cloud configuration", "", 0, 114, 252, 14, 8, Palette.Danger3, TextAlignmentOptions.MidlineLeft);
            _lan = f.Rect(panel, "LAN", 6, 6, 252, 129);
            f.Text(_lan, "LAN help", "В ОДНОЙ СЕТИ ДОСТАТОЧНО IP ХОСТА · ПОРТ UDP 7777", 0, 0, 252, 20, 8, Palette.Ice6, TextAlignmentOptions.TopLeft, true);
            _port = f.Input(_lan, "UDP port", "7777", 0, 28, 68, 28, 12); _port.characterLimit = 5; _port.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Hosting starts only if the port field passes ApplyPort, which also stores the port
            // on NetBootstrap.
            _hostLan = f.Button(_lan, "Create LAN", "СОЗДАТЬ ИГРУ", 74, 28, 178, 28, () => { if (ApplyPort()) NetBootstrap.Instance.Host(); });
            f.Text(_lan, "Host address", "IP ХОСТА", 0, 65, 252, 12, 8, Palette.Ice5, TextAlignmentOptions.MidlineLeft);
            _address = f.Input(_lan, "IP address", "127.0.0.1", 0, 84, 154, 28, 12); _address.characterLimit = 64;
            _joinLan = f.Button(_lan, "Join LAN", "ПОДКЛЮЧИТЬСЯ", 160, 84, 92, 28, () => { if (ApplyPort()) NetBootstrap.Instance.Join(_address.text); }, false);
            _joinLan.Label.Text.font = hud.Skin.Small8; _joinLan.Label.Text.fontSize = 8;
            f.Fill(panel, "Bots divider", 6, 137, 252, 1, Palette.Ice4);
            f.Text(panel, "Bot section", "БОТЫ НА ПОСТАХ · ДЛЯ ХОСТА", 6, 142, 196, 12, 8, Palette.Fire5, TextAlignmentOptions.MidlineLeft);
            _botCount = f.Text(panel, "Bot count", "", 208, 142, 50, 12, 8, Palette.Fire6, TextAlignmentOptions.Right);
            for (int i = 0; i < StationInfo.Count; i++)
            {
                // station is copied from i so each lambda keeps its own index. Toggles sit in a
                // 2×2 grid: column i%2 at x 6 or 134, row i/2 at y 160 or 186, so station 3 lands
                // at (134,186). A click only flips the BotStations entry; checkmark and label
                // update in Refresh.
                int station = i; _bots[i] = f.Button(panel, "Bot " + UiTheme.VehicleIcons[i], "", 6 + (i % 2) * 128, 160 + (i / 2) * 26, 124, 24,
                    () => NetBootstrap.Instance.BotStations[station] = !NetBootstrap.Instance.BotStations[station], false);
                _checks[i] = f.Image(_bots[i].transform, "Bot toggle", "ui_toggle_off", 4, 6, 12, 12, false, false);
                f.Icon(_bots[i].transform, UiTheme.VehicleIcons[i], 20, 4, 16);
                f.Text(_bots[i].transform, "Role name", StationInfo.Title((StationId)i).ToUpperInvariant(), 40, 3, 80, 9, 8);
                _botState[i] = f.Text(_bots[i].transform, "Bot state", "", 40, 13, 80, 8, 8, Palette.Ice6);
            }
            f.Text(panel, "Seats help", "ВЫ ЗАЙМЁТЕ ПЕРВЫЙ СВОБОДНЫЙ ПОСТ.\nПОСТ БОТА МОЖНО ЗАНЯТЬ КЛАВИШАМИ 1–4.", 6, 216, 252, 22, 8, Palette.Ice6, TextAlignmentOptions.TopLeft, true);
            f.Fill(panel, "Status divider", 6, 240, 252, 1, Palette.Ice4);
            _status = f.Text(panel, "Connection status", "", 6, 247, 252, 32, 8, Palette.Ice5, TextAlignmentOptions.TopLeft, true);
            // Shown only while busy; it sits to the right of the status text, which Refresh
            // narrows to make room.
            _cancel = f.Button(panel, "Cancel connection", "ОТМЕНИТЬ", 182, 249, 76, 22, () => NetBootstrap.Instance.Leave(), false);
            _cancel.Label.Text.font = hud.Skin.Small8; _cancel.Label.Text.fontSize = 8;
            // Starts hidden until Refresh is called with show set.
            _root.gameObject.SetActive(false);
        }
        /// <summary>
        /// Clears any port error so it doesn't stay on screen after switching tabs.
        /// </summary>
        private void SetMode(int mode) { _mode = mode; _localError = null; }

        /// <summary>
        /// ushort.TryParse rejects empty text, non-digits, negatives and values above 65535, and 0
        /// is rejected separately; for example "70000" fails, while "8080" sets Port to 8080. On
        /// failure the caller skips Host or Join and the message appears in the status line.
        /// </summary>
        private bool ApplyPort()
        {
            if (!ushort.TryParse(_port.text, out ushort port) || port == 0)
            {
                _localError = "ПОРТ: ЦЕЛОЕ ЧИСЛО ОТ 1 ДО 65535";
                return false;
            }
            _localError = null;
            NetBootstrap.Instance.Port = port;
            return true;
        }

        /// <summary>
        /// Hiding, or a null bootstrap, returns early and clears _visible so the next shown call
        /// sets focus again.
        /// </summary>
        public void Refresh(bool show, NetBootstrap bootstrap)
        {
            UiFactory.Show(_root, show);
            if (!show || bootstrap == null) { _visible = false; return; }
            // Centers the fixed-size layout in the HUD with whole-pixel offsets; if the HUD is 161
            // px wider than UiTheme.Width, x is Floor(80.5)=80. The y offset is negated because
            // positions go downward.
            _layout.anchoredPosition = new Vector2(Mathf.Floor((_hud.Size.x - UiTheme.Width) / 2), -Mathf.Floor((_hud.Size.y - UiTheme.Height) / 2));
            // While connecting or running, every control except cancel is locked.
            bool busy = bootstrap.Connecting || bootstrap.IsRunning;
            UiFactory.Show(_internet, _mode == 0); UiFactory.Show(_lan, _mode == 1);
            // The LAN tab is disabled in browser players, and its label is replaced below.
            _internetTab.interactable = !busy; _lanTab.interactable = !busy && !NetBootstrap.BrowserPlayer;
            _solo.interactable = !busy;
            if (NetBootstrap.BrowserPlayer) _lanTab.Label.Set("LAN · ТОЛЬКО PC");
            // The inactive tab is drawn dimmed to mark which one is current.
            _internetTab.DisabledLook(_mode != 0); _lanTab.DisabledLook(_mode != 1);
            _create.interactable = !busy && bootstrap.CloudConfigured;
            _join.interactable = !busy && bootstrap.CloudConfigured && _code.text.Length >= 6;
            _port.interactable = _address.interactable = _code.interactable = _hostLan.interactable = _joinLan.interactable = !busy;
            _cloud.Set(bootstrap.CloudConfigured ? "" : "ИНТЕРНЕТ НЕ НАСТРОЕН: СВЯЖИТЕ UNITY CLOUD");
            // Bot stations are packed into a bitmask; for example, bots on stations 0 and 2 give
            // mask 5 and count 2. Sprites and labels are reloaded only when the mask changes.
            int mask = 0, botCount = 0;
            for (int i = 0; i < StationInfo.Count; i++)
            {
                if (bootstrap.BotStations[i]) { mask |= 1 << i; botCount++; }
                _bots[i].interactable = !busy;
            }
            if (_oldMask != mask)
            {
                _oldMask = mask;
                for (int i = 0; i < StationInfo.Count; i++) { bool bot = bootstrap.BotStations[i]; _checks[i].sprite = _hud.Skin.Get(bot ? "ui_toggle_on" : "ui_toggle_off"); _botState[i].Set(bot ? "БОТ" : "ДЛЯ ЛЮДЕЙ"); _botState[i].Color(bot ? Palette.Olive4 : Palette.Ice6); }
                _botCount.Number("{0} ИЗ 4", botCount);
            }
            // While busy, the status text narrows from 252 to 170 px so it ends before the cancel
            // button at x=182.
            UiFactory.Show(_cancel, busy); _status.Text.rectTransform.sizeDelta = new Vector2(busy ? 170 : 252, 32);
            // A local port error takes priority; with no message at all, a default relay hint is
            // shown.
            string message = _localError ?? bootstrap.LastMessage; _status.Set(string.IsNullOrEmpty(message) ? "ИНТЕРНЕТ: UNITY RELAY, БЕЗ ПРОБРОСА ПОРТОВ" : message);
            // Busy uses the fire color. Otherwise the danger color shows for a local error or any
            // non-empty message except the session-ended text.
            _status.Color(busy ? Palette.Fire6 : (_localError != null || (!string.IsNullOrEmpty(message) && message != "Сессия завершена") ? Palette.Danger3 : Palette.Ice5));
            // Packs everything that changes navigation into bits: mode in bit 0, busy in bit 1,
            // join enabled in bit 2, create enabled in bit 3. For example, Internet mode, idle,
            // join disabled and create enabled gives 8.
            int key = _mode | (busy ? 2 : 0) | (_join.interactable ? 4 : 0) | (_create.interactable ? 8 : 0);
            if (_navKey != key || !_visible)
            {
                _navKey = key;
                // When Create is disabled, the code field stands in for it, so navigation never
                // targets a non-interactable button; joinAction falls back the same way.
                Selectable hostAction = _mode == 0 ? (_create.interactable ? _create : _code) : _hostLan, textField = _mode == 0 ? _code : _port;
                Selectable joinAction = _mode == 0 ? (_join.interactable ? _join : _code) : _joinLan, tab = _mode == 0 ? _internetTab : _lanTab;
                UiFactory.Navigate(_internetTab, _bots[2], hostAction, _lanTab, _lanTab);
                UiFactory.Navigate(_lanTab, _bots[3], hostAction, _internetTab, _internetTab);
                UiFactory.Navigate(hostAction, tab, textField, textField, textField);
                if (_mode == 0) UiFactory.Navigate(_code, hostAction == _code ? tab : hostAction, _bots[0], joinAction, joinAction);
                else { UiFactory.Navigate(_port, tab, _address, _hostLan, _hostLan); UiFactory.Navigate(_hostLan, tab, _address, _port, _port); UiFactory.Navigate(_address, _port, _bots[0], _joinLan, _joinLan); }
                // Skipped when joinAction has fallen back to the code field, so the code field's
                // links set just above stay in place.
                if (joinAction != textField) UiFactory.Navigate(joinAction, hostAction, _bots[1], _mode == 0 ? _code : _address, _mode == 0 ? _code : _address);
                // i^1 pairs horizontal neighbours (0↔1, 2↔3) and i±2 the vertical ones; the top
                // row links up to the active text field and the bottom row onward to the current
                // tab.
                for (int i = 0; i < StationInfo.Count; i++) UiFactory.Navigate(_bots[i], i < 2 ? (_mode == 0 ? (Selectable)_code : _address) : _bots[i - 2], i < 2 ? _bots[i + 2] : tab, _bots[i ^ 1], _bots[i ^ 1]);
                // Cancel links only to itself, so focus stays on it while busy.
                UiFactory.Navigate(_cancel, _cancel, _cancel, _cancel, _cancel);
                UiFactory.Navigate(_solo, _bots[2], _internetTab, _bots[0], _create);
                // A second call for the Internet tab links the solo button and reaches the LAN tab
                // only when it is interactable.
                UiFactory.Navigate(_internetTab, _solo, hostAction, _solo, _lanTab.interactable ? (Selectable)_lanTab : _solo);
                // Focus is forced on first show, while busy, or when nothing active is selected:
                // to cancel if busy, otherwise to the host action.
                if (!_visible || busy || EventSystem.current.currentSelectedGameObject == null || !EventSystem.current.currentSelectedGameObject.activeInHierarchy) EventSystem.current.SetSelectedGameObject((busy ? _cancel : hostAction).gameObject);
            }
            _visible = true;
        }
    }
}
