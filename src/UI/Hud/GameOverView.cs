/*
 * Builds the end-of-run results screen once, hidden, and fills it in Refresh from GameCycle, the
 * vehicle and the base lamp. The title, icon and cause are rebuilt only when the day or end reason
 * changes, and the run time only when its whole-second value changes. The host sees a restart
 * button that asks the active vehicle's systems for a restart RPC. Clients see a waiting plate in
 * the same spot and an exit button instead.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    public sealed class GameOverView
    {
        private readonly HudRoot _hud;
        private readonly RectTransform _root, _panel, _wait;
        private readonly Image _icon;
        private readonly UiLabel _title, _cause;
        private readonly UiLabel[] _stats = new UiLabel[6];
        private readonly UiButton _restart, _menu;
        private bool _visible;
        /// <summary>
        /// -1 forces the first Refresh to fill the title, cause and time.
        /// </summary>
        private int _lastDay = -1, _reason = -1;
        private int _lastTime = -1;

        public GameOverView(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            UiFactory f = hud.Factory;
            _root = f.Rect(parent, "GameOver", 0, 0, UiTheme.Width, UiTheme.Height);
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one; _root.offsetMin = _root.offsetMax = Vector2.zero;
            f.Dither(_root, "Game over dither");
            _panel = f.Panel(_root, "Run results", 152, 60, 336, 240, null, true);
            _icon = f.Icon(_panel, "skull", 152, 9, 32);
            _title = f.Text(_panel, "Result title", "МАШИНУ СЪЕЛИ", 8, 44, 320, 30, 24, Palette.Danger3, TextAlignmentOptions.Center);
            _cause = f.Text(_panel, "Cause", "", 8, 79, 320, 14, 8, Palette.Ice8, TextAlignmentOptions.Center);
            // Parallel to titles and to _stats by index.
            string[] icons = { "moon", "sun", "skull", "scrap", "wrench", "lamp" };
            string[] titles = { "НОЧЕЙ ПЕРЕЖИТО", "ВРЕМЯ ЗАБЕГА", "ВРАГОВ УБИТО", "ЛОМА ДОБЫТО", "УРОВНЕЙ КУПЛЕНО", "ФОНАРЬ" };
            for (int i = 0; i < 6; i++)
            {
                // Tiles form three columns 104 px apart and two rows 44 px apart; for example,
                // tile 4 sits at (119,148).
                Image tile = f.Image(_panel, "Stat " + i, "ui_frame_tag_9s", 15 + (i % 3) * 104, 104 + (i / 3) * 44, 98, 38, true, false);
                f.Icon(tile.transform, icons[i], 4, 4, 16);
                f.Text(tile.transform, "Stat title", titles[i], 24, 4, 70, 9, 8, Palette.Ice6);
                _stats[i] = f.Text(tile.transform, "Stat value", "", 24, 17, 70, 16, 12, Palette.Fire6);
            }
            _restart = f.Button(_panel, "Restart run", "НАЧАТЬ ЗАНОВО  [R]", 8, 202, 206, 28,
                () => VehicleController.Active.Systems.RequestRestartRpc());
            _menu = f.Button(_panel, "Back to menu", "В МЕНЮ [ESC]", 220, 202, 108, 28, hud.RequestLeave, false);
            _menu.Label.Text.font = hud.Skin.Small8; _menu.Label.Text.fontSize = 8;
            // Occupies the same rect as the restart button; Refresh shows exactly one of them,
            // depending on whether this peer is host.
            _wait = f.Image(_panel, "Wait for host", "ui_frame_tag_9s", 8, 202, 206, 28, true, false).rectTransform;
            f.Text(_wait, "Wait", "ЖДЁМ, ПОКА ХОСТ НАЧНЁТ ЗАНОВО…", 5, 3, 196, 22, 8, Palette.Ice6, TextAlignmentOptions.Center, true);
            // The two buttons link only to each other, in every direction.
            UiFactory.Navigate(_restart, _menu, _menu, _menu, _menu);
            UiFactory.Navigate(_menu, _restart, _restart, _restart, _restart);
            _root.gameObject.SetActive(false);
        }

        public void RestoreFocus()
        {
            // Only the host gets restart focus; clients, or a missing NetBootstrap, focus the menu
            // button.
            if (NetBootstrap.Instance != null && NetBootstrap.Instance.Network.IsHost) _restart.Select(); else _menu.Select();
        }

        public void Refresh(bool show, NetBootstrap bootstrap, VehicleController vehicle, GameCycle cycle)
        {
            UiFactory.Show(_root, show);
            if (!show) { _visible = false; return; }
            // Centers the 336×240 panel: 168 is half its width and 120 half its height.
            _panel.anchoredPosition = new Vector2(Mathf.Floor(_hud.Size.x / 2) - 168, -Mathf.Floor(_hud.Size.y / 2) + 120);
            bool lamp = cycle.EndReason.Value == RunEndReason.LampOut;
            if (_lastDay != cycle.Day.Value || _reason != (int)cycle.EndReason.Value)
            {
                _lastDay = cycle.Day.Value; _reason = (int)cycle.EndReason.Value;
                _icon.sprite = _hud.Skin.Get(lamp ? "ui_icon_lamp" : "ui_icon_skull");
                _title.Set(lamp ? "ФОНАРЬ ПОГАС" : "МАШИНУ СЪЕЛИ");
                _cause.Set(lamp ? $"ИЗМОРОЗЬ РАЗБИЛА ФОНАРЬ · НОЧЬ {cycle.Day.Value} · РАШ {cycle.RaidWave.Value}/15" : $"КОРПУС НА НУЛЕ · ДЕНЬ {cycle.Day.Value}");
            }
            // Nights survived is Day minus one, floored at 0, so dying on day 1 shows 0.
            _stats[0].Number("{0}", Mathf.Max(0, cycle.Day.Value - 1));
            int runSeconds = Mathf.FloorToInt(cycle.RunSeconds);
            if (runSeconds != _lastTime) { _lastTime = runSeconds; _stats[1].Set(HudFormat.Time(runSeconds)); }
            _stats[2].Number("{0}", vehicle.Systems.Kills.Value);
            _stats[3].Number("{0}", cycle.TotalScrap.Value);
            _stats[4].Number("{0}", cycle.UpgradeCount);
            // Lamp health is rounded up, so 12.3 shows as 13; with no lamp, the tile keeps its
            // earlier text.
            if (BaseStructure.Lamp != null) _stats[5].Number("{0:0}/{1:0}", Mathf.Ceil(BaseStructure.Lamp.Health.Value), BaseStructure.Lamp.MaxHealth);
            bool host = bootstrap.Network.IsHost;
            UiFactory.Show(_restart, host); UiFactory.Show(_wait, !host);
            _menu.Label.Set(host ? "В МЕНЮ [ESC]" : "ВЫЙТИ");
            // Sets focus only on the first shown frame, and not while a leave confirmation is
            // open, so it doesn't steal focus from that dialog.
            if (!_visible && !_hud.ConfirmingLeave) { if (host) _restart.Select(); else _menu.Select(); }
            _visible = true;
        }
    }
}
