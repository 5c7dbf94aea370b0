/*
 * Builds a fixed 280x146 end-of-day panel and keeps it hidden until Refresh sees a new served day
 * during the Morning phase. Each Refresh compares the served day number with the last one it
 * recorded. On a new day it fills every row and opens a five-second window measured on unscaled
 * time. Visibility is recomputed on every Refresh from the allowed flag, the phase and that
 * window, so Hide only takes effect on the next Refresh. Line builds the matching chat text from
 * the same summary, and the panel reuses its growth suffix.
 */
using GarteTo.Gameplay;
using UnityEngine;

namespace GarteTo.UI.Hud
{
    /// <summary>
    /// "ИТОГИ ДНЯ": rust broken, scrap hauled, left in the field, lost at
    /// night, and the bank. Shown for a few seconds when day N is served.
    /// </summary>
    public sealed class SummaryView
    {
        public const float ShowSeconds = 5f;

        private readonly HudRoot _hud;
        private readonly RectTransform _root;
        private readonly UiLabel _title, _kills, _scrap, _growth, _lost, _night, _bank, _scrapTitle;
        /// <summary>
        /// Unscaled time at which the panel stops showing; 0 keeps it hidden.
        /// </summary>
        private float _until;
        /// <summary>
        /// Starts at -1 so the first Refresh always records the current day; a day 0 summary is
        /// recorded but never shown.
        /// </summary>
        private int _shownDay = -1;

        public SummaryView(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            UiFactory f = hud.Factory;
            _root = f.Panel(
                parent,
                "Day summary",
                180,
                78,
                280,
                146
            );
            f.Icon(_root, "sun", 6, 6);
            _title = f.Text(_root, "Summary title", "ИТОГИ ДНЯ", 26, 6, 262 - 16, 18, 12, GarteTo.Core.Palette.Fire6);
            _kills = Row(f, "skull", "РАЗБИТО РЖАВИ", 26);
            _scrap = Row(f, "scrap", "ДОВЕЗЕНО ЛОМА", 50, out _scrapTitle);
            _growth = f.Text(
                _root,
                "Growth",
                "",
                232,
                53,
                40,
                12,
                8,
                GarteTo.Core.Palette.Olive4,
                TMPro.TextAlignmentOptions.MidlineLeft
            );
            _lost = Row(f, "crate", "ОСТАЛОСЬ В ПОЛЕ", 74);
            _night = Row(f, "moon", "НОЧЬЮ ОТБИТО", 98);
            _bank = f.Text(
                _root,
                "Bank",
                "",
                8,
                128,
                280 - 16,
                12,
                8,
                GarteTo.Core.Palette.Ice6,
                TMPro.TextAlignmentOptions.MidlineLeft
            );
            _root.gameObject.SetActive(false);
        }

        private UiLabel Row(UiFactory f, string icon, string title, int y)
        {
            return Row(f, icon, title, y, out _);
        }

        /// <summary>
        /// Lays out one 24-pixel row: the icon at x 8, the title at x 28 nudged 3 pixels down, and
        /// a right-aligned value at x 166. Rows sit at y 26, 50, 74 and 98, below the title at y 6.
        /// </summary>
        private UiLabel Row(UiFactory f, string icon, string title, int y, out UiLabel titleLabel)
        {
            f.Icon(_root, icon, 8, y);
            titleLabel = f.Text(_root, "Row title", title, 28, y + 3, 132, 12, 8, GarteTo.Core.Palette.Ice6);
            return f.Text(
                _root,
                "Row value",
                "",
                166,
                y,
                60,
                18,
                12,
                GarteTo.Core.Palette.Ice8,
                TMPro.TextAlignmentOptions.Right
            );
        }

        public bool Visible => _root.gameObject.activeSelf;

        /// <summary>Chat line printed when day N is served.</summary>
        public static string Line(DaySummary s)
        {
            // A day of 0 or less produces an empty line.
            return s.Day > 0
                ? string.Format(
                    "ДЕНЬ {0}: РАЗБИТО {1} · ДОВЕЗЕНО {2}{3} · В ПОЛЕ {4} · НОЧЬЮ ОТБИТО {5}",
                    s.Day, s.RustKills, s.Scrap, Growth(s), s.Lost, s.NightKills)
                : "";
        }

        private static string Growth(DaySummary s)
        {
            // Empty when there was no earlier scrap to compare against. Otherwise 12 gives "
            // (+12%)" and -5 gives " (-5%)"; the minus comes from the number itself.
            if (s.PreviousScrap <= 0)
                return "";
            return s.GrowthPercent < 0
                ? string.Format(" ({0}%)", s.GrowthPercent)
                : string.Format(" (+{0}%)", s.GrowthPercent);
        }

        public void Hide()
        {
            _until = 0f;
        }

        /// <summary>Show the summary right after day N is served, then leave it.</summary>
        public void Refresh(GameCycle cycle, bool allowed)
        {
            DaySummary summary = cycle.Summary.Value;
            // Set on every call, even without a new day, so the scrap label follows a switch of
            // mode.
            _scrapTitle.Set(cycle.UsesLevelChoices ? "СОБРАНО ЛОМА" : "ДОВЕЗЕНО ЛОМА");
            if (summary.Day != _shownDay)
            {
                _shownDay = summary.Day;
                // The day is marked as seen even outside Morning, so a day first seen in another
                // phase never shows its panel later.
                if (
                    summary.Day > 0
                    && cycle.Phase.Value == CyclePhase.Morning
                )
                {
                    _until = Time.unscaledTime + ShowSeconds;
                    _title.Set(string.Format("ИТОГИ ДНЯ {0}", summary.Day));
                    _kills.Number("{0}", summary.RustKills);
                    _scrap.Number("{0}", summary.Scrap);
                    // Strips the chat suffix down to the bare figure, so " (+12%)" becomes "+12%".
                    _growth.Set(Growth(summary).Trim(' ', '(', ')'));
                    _growth.Color(
                        summary.GrowthPercent >= 0
                            ? GarteTo.Core.Palette.Olive4
                            : GarteTo.Core.Palette.Danger3
                    );
                    _lost.Number("{0}", summary.Lost);
                    _lost.Color(
                        summary.Lost > 0 ? GarteTo.Core.Palette.Fire4 : GarteTo.Core.Palette.Ice8
                    );
                    _night.Number("{0}", summary.NightKills);
                    _bank.Set(
                        cycle.UsesLevelChoices
                            ? string.Format("УРОВЕНЬ {0} · ВЫБОРОВ {1} · [TAB] ПРОКАЧКИ", cycle.CrewLevel.Value, cycle.PendingChoices)
                            : string.Format("НА СКЛАДЕ {0} ЛОМА · [TAB] МАСТЕРСКИЕ", summary.Bank)
                    );
                }
            }
            // Leaving Morning or losing permission hides the panel at once, and it can reappear
            // only while the window is still open.
            bool show = allowed && cycle.Phase.Value == CyclePhase.Morning && Time.unscaledTime < _until;
            UiFactory.Show(_root, show);
            // Centres the 280-wide panel: a 640-wide HUD gives 320 - 140 = 180, the same x the
            // constructor uses.
            if (show)
                _root.anchoredPosition = new Vector2(
                    Mathf.Floor(_hud.Size.x / 2f) - 140f,
                    -78f
                );
        }

    }
}
