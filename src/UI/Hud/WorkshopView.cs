/*
 * Builds a hidden 448x292 workshop panel with two columns of upgrade rows from UpgradeCatalog,
 * plus a scrap counter, phase timer, note line and status line. Refresh, given the shared
 * GameCycle, sets the scrap count every call. The timer, note and rows are redrawn only when their
 * inputs change, tracked by cached keys. Clicking a row calls Buy, which checks the shop state,
 * the level cap and the price locally. It writes any refusal to the status line, otherwise sends
 * RequestUpgradeRpc. OnNews lets other code write that same status line.
 */
using System;
using GarteTo.Core;
using GarteTo.Gameplay;
using TMPro;
using UnityEngine;

namespace GarteTo.UI.Hud
{
	/// <summary>Central repair station: upgrades, timer and the dawn balance report.</summary>
	public sealed class WorkshopView
	{
		/// <summary>
		/// A 28 px button plus a 2 px gap.
		/// </summary>
		private const int RowStep = 30;

		private readonly HudRoot _hud;
		private readonly RectTransform _root;
		private readonly UiLabel _scrap;
		private readonly UiLabel _status;
		private readonly UiLabel _timer;
		private readonly Row[] _left = new Row[Left.Length];
		private readonly Row[] _right = new Row[Right.Length];
		/// <summary>
		/// Start values chosen so that the first shown Refresh compares unequal (as long as scrap
		/// is not -1) and draws every row.
		/// </summary>
		private ulong _bits = ulong.MaxValue;
		private int _oldScrap = -1;
		private readonly UiLabel _note;
		private bool _visible;

		private sealed class Row
		{
			public UpgradeId Id;
			public UiButton Button;
			public UiLabel Title, Level, Effect, Cost;
			public UnityEngine.UI.Image CostIcon;
		}

		/// <summary>
		/// Static fields are set before any instance exists, so Left.Length and Right.Length are
		/// ready for the instance arrays declared above.
		/// </summary>
		private static readonly UpgradeId[] Left = UpgradeCatalog.IncomeColumn;
		private static readonly UpgradeId[] Right = UpgradeCatalog.SurvivalColumn;

		public WorkshopView(HudRoot hud, RectTransform parent)
		{
			_hud = hud;
			var f = hud.Factory;
			// x 96 is (640 - 448) / 2, the centre of a 640-wide canvas; Refresh recentres for
			// other sizes.
			_root = f.Panel(parent, "Workshops", 96, 49, 448, 292);
			f.Text(_root, "Title", "МАСТЕРСКИЕ", 8, 6, 115, 18, 12, Palette.Fire6);
			f.Icon(_root, "scrap", 125, 7, 16);
			_scrap = f.Text(_root, "Bank scrap", "", 145, 8, 60, 14, 12, Palette.Fire6);
			_timer = f.Text(_root, "Phase timer", "", 206, 9, 134, 12, 8, Palette.Ice6, TextAlignmentOptions.Right);
			var close = f.Button(_root, "Close workshops", "[TAB] ЗАКРЫТЬ", 346, 6, 94, 18, hud.ToggleWorkshop);
			close.Label.Text.font = hud.Skin.Small8; close.Label.Text.fontSize = 8;
			_note = f.Text(_root, "Resources note", DefaultNote, 8, 27, 432, 10, 8, Palette.Ice6);
			BuildColumn(f, Left, _left, 6, UpgradeGroup.Income);
			BuildColumn(f, Right, _right, 230, UpgradeGroup.Survival);
			_status = f.Text(_root, "Workshop status", "ВЫБЕРИТЕ УЛУЧШЕНИЕ", 8, 274, 432, 12, 8, Palette.Ice6);
			// Vertical moves walk each column and wrap to the close button at both ends. Sideways
			// moves jump to the same index in the other column, clamped to its last row. With
			// columns of 5 and 3, row 4 goes to row 2.
			Link(_left, _right, close);
			Link(_right, _left, close);
			UiFactory.Navigate(close, _left[_left.Length - 1].Button, _left[0].Button, _right[0].Button, _right[0].Button);
			_root.gameObject.SetActive(false);
		}

		private static void Link(Row[] column, Row[] other, UiButton close)
		{
			for (int i = 0; i < column.Length; i++)
			{
				int j = Mathf.Min(i, other.Length - 1);
				UiFactory.Navigate(column[i].Button, i > 0 ? column[i - 1].Button : close,
					i < column.Length - 1 ? column[i + 1].Button : close,
					other[j].Button, other[j].Button);
			}
		}

		private void BuildColumn(UiFactory f, UpgradeId[] ids, Row[] rows, int x, UpgradeGroup group)
		{
			int y = 42;
			f.Icon(_root, group == UpgradeGroup.Income ? "scrap" : "lamp", x + 1, y, 16);
			f.Text(_root, "Group heading",
				(UpgradeCatalog.GroupTitle(group) + " — " + UpgradeCatalog.GroupHint(group)).ToUpperInvariant(),
				x + 21, y, 190, 16, 8, Palette.Fire5);
			y += 18;
			for (int r = 0; r < ids.Length; r++)
			{
				UpgradeId id = ids[r];
				var row = new Row { Id = id };
				row.Button = f.Button(_root, $"Upgrade {id}", "", x, y,
					212, 28, () => Buy(id));
				row.Title = f.Text(row.Button.transform, "Upgrade title", UpgradeCatalog.Title(id),
					6, 1, 90, 15, 12);
				row.Level = f.Text(row.Button.transform, "Upgrade level", "",
					96, 4, 40, 10, 8, Palette.Fire5);
				row.CostIcon = f.Icon(row.Button.transform, "scrap", 191, 1, 16);
				row.Cost = f.Text(row.Button.transform, "Scrap cost", "", 128, 2, 60, 14, 8, null, TextAlignmentOptions.Right);
				row.Effect = f.Text(row.Button.transform, "Next effect", "",
					6, 17, 200, 8, 8, Palette.Ice6);
				rows[r] = row;
				y += RowStep;
			}
		}

		private const string DefaultNote = "ЛОМ — ТОЛЬКО ИЗ РЖАВИ ДНЁМ · КАЖДЫЙ УРОВЕНЬ ДОРОЖЕ · ВРЕМЯ ИДЁТ";

		public void Refresh(bool show, GameCycle cycle)
		{
			UiFactory.Show(_root, show);
			if (!show) { _visible = false; return; }
			// At a width of 640: floor(320) - 224 = 96, the build position.
			_root.anchoredPosition = new Vector2(
				Mathf.Floor(_hud.Size.x / 2f) - 224f,
				-49f);
			_scrap.Number("{0}", cycle.Scrap.Value);
			RefreshTimer(cycle);
			RefreshNote(cycle);
			// Rows depend only on upgrade levels and the bank, so they are redrawn only when
			// UpgradeBits or Scrap differ from the cached values.
			if (_bits != cycle.UpgradeBits.Value || _oldScrap != cycle.Scrap.Value)
			{
				_bits = cycle.UpgradeBits.Value; _oldScrap = cycle.Scrap.Value;
				foreach (Row r in _left) RefreshRow(r, cycle);
				foreach (Row r in _right) RefreshRow(r, cycle);
			}
			if (!_visible)
			{
				// Selection is set only on the opening Refresh, so later refreshes don't take
				// focus from the player.
				_visible = true;
				// First affordable upgrade, else the first row; never the close button.
				UiButton first = FirstAvailable(_left, cycle) ?? FirstAvailable(_right, cycle) ?? _left[0].Button;
				UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(first.gameObject);
			}
		}

		private int _timerKey = -1;
		/// <summary>Time left in the current phase; redrawn only when the second or the phase changes.</summary>
		private void RefreshTimer(GameCycle cycle)
		{
			// Rounding up means 0.2 s left shows as 1 second, and 0 appears only once the phase
			// time is used up.
			int seconds = Mathf.CeilToInt(cycle.PhaseRemaining);
			CyclePhase phase = cycle.Phase.Value;
			// While the phase's numeric value stays below 8, each seconds/phase pair gives its own
			// key. For example, 12 s in a phase of value 1 gives 97.
			int key = seconds * 8 + (int)phase;
			if (key == _timerKey) return;
			_timerKey = key;
			string label = phase == CyclePhase.Prep ? "НОЧЬ ЧЕРЕЗ"
				: phase == CyclePhase.Morning ? "ВЫЕЗД ЧЕРЕЗ"
				: "ТЕМНОТА ЧЕРЕЗ";
			_timer.Set($"{label} {HudFormat.Time(seconds)}");
			// The last five seconds before night read as a deadline.
			bool urgent = phase == CyclePhase.Prep && seconds <= 5;
			_timer.Color(urgent ? Palette.Danger3
				: phase == CyclePhase.Prep ? Palette.Rime4 : Palette.Ice6);
		}

		private int _noteDay = -1;
		private void RefreshNote(GameCycle cycle)
		{
			DaySummary s = cycle.Summary.Value;
			// The day's report shows only in the morning; otherwise the default note.
			int day = cycle.Phase.Value == CyclePhase.Morning ? s.Day : 0;
			if (day == _noteDay) return;
			_noteDay = day;
			_note.Set(day > 0 ? SummaryView.Line(s) : DefaultNote);
			_note.Color(day > 0 ? Palette.Fire5 : Palette.Ice6);
		}

		private static UiButton FirstAvailable(Row[] rows, GameCycle cycle)
		{
			foreach (Row r in rows)
				if (HudFormat.UpgradeAvailable(r.Id, cycle.Level(r.Id), cycle.Scrap.Value)) return r.Button;
			return null;
		}

		private void RefreshRow(Row row, GameCycle cycle)
		{
			int level = cycle.Level(row.Id);
			bool maxed = UpgradeCatalog.IsMaxed(row.Id, level);
			UpgradeCost price = UpgradeCatalog.Cost(row.Id, level + 1);
			// _oldScrap was just set to the current bank in Refresh, so this checks against the
			// value being shown.
			bool affordable = HudFormat.UpgradeAvailable(row.Id, level, _oldScrap);
			// Maxed rows keep the normal look and stay clickable; Buy then reports the capped
			// effect.
			row.Button.DisabledLook(!maxed && !affordable);
			row.Title.Color(!maxed && !affordable ? Palette.Dusk4 : Palette.Ice8);
			row.Level.Set(HudFormat.Level(level));
			row.Level.Color(level > 0 ? Palette.Fire5 : Palette.Dusk4);
			// A maxed row shows its current effect without the arrow. Otherwise it shows "→ " and
			// the next level's effect.
			row.Effect.Set((maxed ? "" : "→ ") + UpgradeCatalog.Effect(row.Id, maxed ? level : level + 1));
			row.Effect.Color(maxed ? Palette.Fire6 : Palette.Ice6);
			UiFactory.Show(row.CostIcon, !maxed);
			if (maxed) row.Cost.Set("МАКСИМУМ");
			else row.Cost.Number("{0}", price.Scrap);
			// The cost turns red when the price exceeds the bank, for example 120 against 45.
			row.Cost.Color(maxed ? Palette.Fire6 : price.Scrap > _oldScrap ? Palette.Danger3 : Palette.Fire6);
		}

		private void Buy(UpgradeId id)
		{
			GameCycle cycle = GameCycle.Instance;
			// With no cycle or a closed shop, the click does nothing and the status line is
			// unchanged.
			if (cycle == null || !cycle.ShopOpen) return;
			int level = cycle.Level(id);
			if (UpgradeCatalog.IsMaxed(id, level))
			{
				_status.Set("МАКСИМУМ · " + UpgradeCatalog.Effect(id, level));
				_status.Color(Palette.Fire6);
				return;
			}
			if (!HudFormat.UpgradeAvailable(id, level, cycle.Scrap.Value))
			{
				// Shows the shortfall: a cost of 120 against a bank of 45 reads "НЕ ХВАТАЕТ 75
				// ЛОМА".
				_status.Set($"НЕ ХВАТАЕТ {UpgradeCatalog.Cost(id, level + 1).Scrap - cycle.Scrap.Value} ЛОМА");
				_status.Color(Palette.Danger3);
				return;
			}
			// The rows are not changed here. They redraw when the new UpgradeBits or Scrap values
			// reach Refresh.
			cycle.RequestUpgradeRpc(id);
		}

		public void OnNews(string text, Color color)
		{
			_status.Set(text);
			_status.Color(color);
		}
	}
}
