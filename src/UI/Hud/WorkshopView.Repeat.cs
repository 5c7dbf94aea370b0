/*
 * Builds and updates the workshop panel: two columns of upgrade buttons, the scrap bank, a phase
 * timer, a note line and a status line. The constructor builds every widget once through
 * UiFactory, wires navigation so both columns wrap through the close button, and starts the panel
 * hidden. Refresh recentres the panel and updates the timer and note only when their cached keys
 * change. It rewrites the rows only when the upgrade bitmask or scrap changes, and it selects a
 * button on the call that first shows the panel. Clicking a row runs Buy, which checks the
 * purchase locally before sending RequestUpgradeRpc. OnNews lets other code write the status line.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Rendering;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace GarteTo.UI.Hud
{
    public sealed class WorkshopView
    {
        private static readonly UpgradeId[] Left = UpgradeCatalog.IncomeColumn;
        private static readonly UpgradeId[] Right = UpgradeCatalog.SurvivalColumn;
        private const int RowStep = 30;
        /// <summary>
        /// Shown whenever the note is not showing a morning day summary.
        /// </summary>
        private const string DefaultNote = "ЛОМ — ТОЛЬКО ИЗ РЖАВИ ДНЁМ · КАЖДЫЙ УРОВЕНЬ ДОРОЖЕ · ВРЕМЯ ИДЁТ";
        private readonly HudRoot _hud;
        private readonly RectTransform _root;
        private readonly Row[] _left = new Row[Left.Length];
        private readonly Row[] _right = new Row[Right.Length];
        private readonly UiLabel _scrap;
        private readonly UiLabel _status;
        private readonly UiLabel _timer;
        private readonly UiLabel _note;
        private bool _visible;
        /// <summary>
        /// These sentinels never match real state on the first Refresh, so the first shown pass
        /// writes every row, the timer and the note.
        /// </summary>
        private ulong _bits = ulong.MaxValue;
        private int _oldScrap = -1;
        private int _noteDay = -1;
        private int _timerKey = -1;

        /// <summary>
        /// Keeps one upgrade button's child widgets so their texts and colours can be rewritten
        /// without lookups.
        /// </summary>
        private sealed class Row
        {
            public UpgradeId Id;
            public UiButton Button;
            public UiLabel Title;
            public UiLabel Level;
            public UiLabel Effect;
            public UiLabel Cost;
            public Image CostIcon;
        }

        public WorkshopView(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            UiFactory f = hud.Factory;
            // The panel is 448 wide; Refresh later recentres it horizontally on the current HUD
            // size.
            _root = f.Panel(parent, "Workshops", 96, 49, 448, 292);
            f.Text(_root, "Title", "МАСТЕРСКИЕ", 8, 6, 115, 18, 12, Palette.Fire6);
            f.Icon(_root, "scrap", 125, 7, 16);
            _scrap = f.Text(_root, "Bank scrap", "", 145, 8, 60, 14, 12, Palette.Fire6);
            _timer = f.Text(_root, "Phase timer", "", 206, 9, 134, 12, 8, Palette.Ice6, TextAlignmentOptions.Right);
            UiButton close = f.Button(_root, "Close workshops", "[TAB] ЗАКРЫТЬ", 346, 6, 94, 18, hud.ToggleWorkshop);
            close.Label.Text.font = hud.Skin.Small8;
            close.Label.Text.fontSize = 8f;
            _note = f.Text(_root, "Resources note", DefaultNote, 8, 27, 432, 10, 8, Palette.Ice6);
            BuildColumn(f, Left, _left, 6, UpgradeGroup.Income);
            BuildColumn(f, Right, _right, 230, UpgradeGroup.Survival);
            _status = f.Text(_root, "Workshop status", "ВЫБЕРИТЕ УЛУЧШЕНИЕ", 8, 274, 432, 12, 8, Palette.Ice6);
            // Linking in both directions makes each column's ends wrap to the close button, and
            // left or right jumps to the matching row of the other column.
            Link(_left, _right, close);
            Link(_right, _left, close);
            // Close uses the same argument order as Link. Stepping back from it reaches the last
            // left row, stepping forward reaches the first left row, and sideways reaches the
            // first right row.
            UiFactory.Navigate(close, _left[_left.Length - 1].Button, _left[0].Button, _right[0].Button, _right[0].Button);
            // Starting hidden leaves _visible false, so the first shown Refresh picks the initial
            // selection.
            _root.gameObject.SetActive(false);
        }

        private static void Link(Row[] column, Row[] other, UiButton close)
        {
            for (int i = 0; i < column.Length; i++)
            {
                // When the other column is shorter, extra rows link to its last row. For example,
                // row 4 against a three-row column links to row 2.
                UiButton side = other[Mathf.Min(i, other.Length - 1)].Button;
                UiFactory.Navigate(column[i].Button, i > 0 ? column[i - 1].Button : close,
                    i < column.Length - 1 ? column[i + 1].Button : close, side, side);
            }
        }

        private void BuildColumn(UiFactory f, UpgradeId[] ids, Row[] rows, int x, UpgradeGroup group)
        {
            // The heading takes 18 px at y 42, so row i sits at 60 + 30·i: each row is 28 tall
            // with a 2 px gap.
            int y = 42;
            f.Icon(_root, group == UpgradeGroup.Income ? "scrap" : "lamp", x + 1, y, 16);
            f.Text(_root, "Group heading", (UpgradeCatalog.GroupTitle(group) + " — " + UpgradeCatalog.GroupHint(group)).ToUpperInvariant(),
                x + 21, y, 190, 16, 8, Palette.Fire5);
            y += 18;
            for (int i = 0; i < ids.Length; i++)
            {
                UpgradeId id = ids[i];
                var row = new Row { Id = id };
                // id is a fresh local in each iteration, so every lambda buys its own row's
                // upgrade.
                row.Button = f.Button(_root, "Upgrade " + id, "", x, y, 212, 28, () => Buy(id));
                row.Title = f.Text(row.Button.transform, "Upgrade title", UpgradeCatalog.Title(id), 6, 1, 90, 15, 12);
                row.Level = f.Text(row.Button.transform, "Upgrade level", "", 96, 4, 40, 10, 8, Palette.Fire5);
                row.CostIcon = f.Icon(row.Button.transform, "scrap", 191, 1, 16);
                row.Cost = f.Text(row.Button.transform, "Scrap cost", "", 128, 2, 60, 14, 8, null,
                    TextAlignmentOptions.Right);
                row.Effect = f.Text(row.Button.transform, "Next effect", "", 6, 17, 200, 8, 8, Palette.Ice6);
                rows[i] = row;
                y += RowStep;
            }
        }

        public void Refresh(bool show, GameCycle cycle)
        {
            UiFactory.Show(_root, show);
            if (!show)
            {
                _visible = false;
                return;
            }
            // Half the 448 px panel is 224, and Floor keeps it on whole pixels. A 640 px wide HUD
            // gives 320 − 224 = 96, the constructor's x.
            _root.anchoredPosition = new Vector2(
                Mathf.Floor(_hud.Size.x / 2f) - 224f, -49f);
            _scrap.Number("{0}", cycle.Scrap.Value);
            RefreshTimer(cycle);
            RefreshNote(cycle);
            // Rows depend on levels and scrap, so they are rebuilt only when the bitmask or scrap
            // differs from the last rebuild.
            if (_bits != cycle.UpgradeBits.Value || _oldScrap != cycle.Scrap.Value)
            {
                _bits = cycle.UpgradeBits.Value;
                _oldScrap = cycle.Scrap.Value;
                foreach (Row row in _left) RefreshRow(row, cycle);
                foreach (Row row in _right) RefreshRow(row, cycle);
            }
            if (!_visible)
            {
                _visible = true;
                // Prefers the first affordable upgrade in the left column, then the right column,
                // and falls back to the first left row.
                UiButton first = FirstAvailable(_left, cycle) ?? FirstAvailable(_right, cycle) ?? _left[0].Button;
                EventSystem.current.SetSelectedGameObject(first.gameObject);
            }
        }

        private void RefreshTimer(GameCycle cycle)
        {
            // Packs whole seconds and phase into one key, so the label is rebuilt only when either
            // changes. Keys stay distinct while phase byte values are below 8; for example, 12 s
            // with a phase value of 1 gives 97.
            int seconds = Mathf.CeilToInt(cycle.PhaseRemaining);
            CyclePhase phase = cycle.Phase.Value;
            int key = seconds * 8 + (byte)phase;
            if (key == _timerKey) return;
            _timerKey = key;
            string label = phase == CyclePhase.Prep ? "НОЧЬ ЧЕРЕЗ"
                : phase == CyclePhase.Morning ? "ВЫЕЗД ЧЕРЕЗ" : "ТЕМНОТА ЧЕРЕЗ";
            _timer.Set(label + " " + HudFormat.Time(seconds));
            // Urgent covers the last five seconds of Prep, including 0.
            bool urgent = phase == CyclePhase.Prep && seconds <= 5;
            _timer.Color(urgent ? Palette.Danger3 : phase == CyclePhase.Prep ? Palette.Rime4 : Palette.Ice6);
        }

        private void RefreshNote(GameCycle cycle)
        {
            DaySummary summary = cycle.Summary.Value;
            // A day summary is shown only during Morning, and day 0 means the default note. The
            // text is rewritten only when this day number changes.
            int day = cycle.Phase.Value == CyclePhase.Morning ? summary.Day : 0;
            if (day == _noteDay) return;
            _noteDay = day;
            _note.Set(day > 0 ? SummaryView.Line(summary) : DefaultNote);
            _note.Color(day > 0 ? Palette.Fire5 : Palette.Ice6);
        }

        /// <summary>
        /// Returns the first row whose upgrade is available at its current level with the current
        /// scrap, or null.
        /// </summary>
        private static UiButton FirstAvailable(Row[] rows, GameCycle cycle)
        {
            foreach (Row row in rows)
                if (HudFormat.UpgradeAvailable(row.Id, cycle.Level(row.Id), cycle.Scrap.Value))
                    return row.Button;
            return null;
        }

        // Unaffordable is greyed; never hidden by availability.
        private void RefreshRow(Row row, GameCycle cycle)
        {
            int level = cycle.Level(row.Id);
            bool maxed = UpgradeCatalog.IsMaxed(row.Id, level);
            // The next-level cost is used only when the upgrade is not maxed.
            UpgradeCost cost = UpgradeCatalog.Cost(row.Id, level + 1);
            // _oldScrap was just set by Refresh, so it holds the scrap value this rebuild is for.
            bool available = HudFormat.UpgradeAvailable(row.Id, level, _oldScrap);
            row.Button.DisabledLook(!maxed && !available);
            row.Title.Color(!maxed && !available ? Palette.Dusk4 : Palette.Ice8);
            row.Level.Set(HudFormat.Level(level));
            row.Level.Color(level > 0 ? Palette.Fire5 : Palette.Dusk4);
            // Unmaxed rows show the next level's effect after an arrow; maxed rows show the
            // current level's effect without one.
            row.Effect.Set((maxed ? "" : "→ ") + UpgradeCatalog.Effect(row.Id, maxed ? level : level + 1));
            row.Effect.Color(maxed ? Palette.Fire6 : Palette.Ice6);
            UiFactory.Show(row.CostIcon, !maxed);
            if (maxed) row.Cost.Set("МАКСИМУМ");
            else row.Cost.Number("{0}", cost.Scrap);
            // The cost turns red when it exceeds banked scrap.
            row.Cost.Color(maxed ? Palette.Fire6 : cost.Scrap > _oldScrap ? Palette.Danger3 : Palette.Fire6);
        }

        private void Buy(UpgradeId id)
        {
            // Clicks do nothing without a cycle or while the shop is closed.
            if (GameCycle.Instance == null || !GameCycle.Instance.ShopOpen) return;
            int level = GameCycle.Instance.Level(id);
            if (UpgradeCatalog.IsMaxed(id, level))
            {
                _status.Set("МАКСИМУМ · " + UpgradeCatalog.Effect(id, level));
                _status.Color(Palette.Fire6);
            }
            else if (!HudFormat.UpgradeAvailable(id, level, GameCycle.Instance.Scrap.Value))
            {
                // The shortfall is next cost minus bank; for example, a cost of 50 with 35 scrap
                // reads 15.
                _status.Set("НЕ ХВАТАЕТ " + (UpgradeCatalog.Cost(id, level + 1).Scrap -
                                             GameCycle.Instance.Scrap.Value) + " ЛОМА");
                _status.Color(Palette.Danger3);
            }
            else GameCycle.Instance.RequestUpgradeRpc(id);
        }

        /// <summary>
        /// Replaces any status the view set itself.
        /// </summary>
        public void OnNews(string text, Color color)
        {
            _status.Set(text);
            _status.Color(color);
        }
    }
}
