/*
 * Builds the morning summary panel once and fills it in on the first Refresh that sees a new day
 * number while the cycle is in Morning. That Refresh also starts a timer on unscaled time. Every
 * Refresh then shows the panel only while the HUD allows it, the phase is still Morning and the
 * timer has not run out. Line renders the same figures as one text line, sharing the growth
 * formatting with the panel.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using TMPro;
using UnityEngine;

namespace GarteTo.UI.Hud
{
    // Top-centre summary that opens for the first seconds of the morning: what the crew broke,
    // brought back, lost and fought off at night. Auto-closes, so nothing has to remember to dismiss it.
    public sealed class SummaryView
    {
        public const float ShowSeconds = 5f;

        private readonly HudRoot _hud;
        private readonly RectTransform _root;
        private readonly UiLabel _title;
        private readonly UiLabel _kills;
        private readonly UiLabel _scrap;
        private readonly UiLabel _growth;
        private readonly UiLabel _lost;
        private readonly UiLabel _night;
        private readonly UiLabel _bank;
        /// <summary>
        /// Deadline in Time.unscaledTime; zero, the starting value and what Hide writes, counts as
        /// expired because unscaled time never goes below zero.
        /// </summary>
        private float _until;
        /// <summary>
        /// Starts at -1 so the first Refresh always counts as a new day; a day of 0 is then
        /// recorded without opening the panel.
        /// </summary>
        private int _shownDay = -1;

        public SummaryView(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            var f = hud.Factory;
            _root = f.Panel(parent, "Day summary", 200, 70, 240, 118);
            f.Icon(_root, "sun", 6, 6);
            _title = f.Text(_root, "Summary title", "ИТОГИ ДНЯ", 26, 6, 200, 16, 12,
                Palette.Fire6, TextAlignmentOptions.MidlineLeft);

            _kills = Row(f, "skull", "РАЗБИТО РЖАВИ", 26);
            _scrap = Row(f, "scrap", "ДОВЕЗЕНО ЛОМА", 44);
            _growth = f.Text(_root, "Growth", "", 186, 47, 48, 12, 8, Palette.Olive4);
            _lost = Row(f, "crate", "ОСТАЛОСЬ В ПОЛЕ", 62);
            _night = Row(f, "moon", "НОЧЬЮ ОТБИТО", 80);
            _bank = f.Text(_root, "Bank", "", 8, 100, 224, 12, 8, Palette.Ice6);

            // Stays hidden until a Refresh decides to show it.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lays out one row at offset y: icon at x 8, title 3 px lower at x 28, value right-aligned
        /// at x 140. Only the value label is returned, because the icon and title never change.
        /// </summary>
        private UiLabel Row(UiFactory f, string icon, string title, int y)
        {
            f.Icon(_root, icon, 8, y);
            f.Text(_root, "Row title", title, 28, y + 3, 110, 12, 8, Palette.Ice6, TextAlignmentOptions.MidlineLeft);
            return f.Text(_root, "Row value", "", 140, y + 1, 42, 14, 12, Palette.Ice8,
                TextAlignmentOptions.Right);
        }

        public bool Visible => _root.gameObject.activeSelf;

        public static string Line(DaySummary s)
        {
            // A day of 0 or less means no day has finished yet, so there is nothing to report.
            if (s.Day <= 0)
            {
                return "";
            }
            return $"ДЕНЬ {s.Day}: РАЗБИТО {s.RustKills} · ДОВЕЗЕНО {s.Scrap}{Growth(s)} · В ПОЛЕ {s.Lost} · НОЧЬЮ ОТБИТО {s.NightKills}";
        }

        private static string Growth(DaySummary s)
        {
            // Growth is left out when the previous scrap was 0 or less, since there is no base to
            // compare against. Negative percents already carry their sign; for example, 25 gives "
            // (+25%)" and -10 gives " (-10%)".
            return s.PreviousScrap <= 0
                ? ""
                : s.GrowthPercent < 0
                    ? $" ({s.GrowthPercent}%)"
                    : $" (+{s.GrowthPercent}%)";
        }

        /// <summary>
        /// Only expires the timer; the next Refresh deactivates the panel. _shownDay is left alone,
        /// so the same day does not reopen.
        /// </summary>
        public void Hide() => _until = 0f;

        public void Refresh(GameCycle cycle, bool allowed)
        {
            var s = cycle.Summary.Value;
            // Contents and timer are set once per day number, so repeated calls for the same day
            // never restart the five seconds.
            if (s.Day != _shownDay)
            {
                _shownDay = s.Day;
                // A new day first seen outside Morning is still marked as shown, so the panel will
                // not pop up when Morning arrives later.
                if (s.Day > 0 && cycle.Phase.Value == CyclePhase.Morning)
                {
                    _until = Time.unscaledTime + ShowSeconds;
                    _title.Set($"ИТОГИ ДНЯ {s.Day}");
                    _kills.Number("{0}", s.RustKills);
                    _scrap.Number("{0}", s.Scrap);
                    // Strips the growth suffix down to the bare figure: " (+25%)" becomes "+25%",
                    // and an empty suffix stays empty.
                    _growth.Set(Growth(s).Trim(' ', '(', ')'));
                    // Zero growth takes the positive colour.
                    _growth.Color(s.GrowthPercent >= 0 ? Palette.Olive4 : Palette.Danger3);
                    _lost.Number("{0}", s.Lost);
                    _lost.Color(s.Lost > 0 ? Palette.Fire4 : Palette.Ice8);
                    _night.Number("{0}", s.NightKills);
                    _bank.Set($"НА СКЛАДЕ {s.Bank} ЛОМА · [TAB] МАСТЕРСКИЕ");
                }
            }

            // Leaving Morning hides the panel at once, even with time left on the timer.
            bool show = allowed && cycle.Phase.Value == CyclePhase.Morning && Time.unscaledTime < _until;
            UiFactory.Show(_root, show);
            if (show)
            {
                // Recomputed on every visible call so the panel stays centred if the HUD resizes.
                // With a HUD width of 640 it gives x = 320 − 120 = 200, which centres the 240-wide
                // panel.
                _root.anchoredPosition = new Vector2(Mathf.Floor(_hud.Size.x / 2f) - 120f, -70f);
            }
        }
    }
}
