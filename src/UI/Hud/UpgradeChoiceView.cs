/*
 * Builds a full-screen backdrop with a centred 520x256 panel of three upgrade cards and a close
 * button, left hidden until Refresh shows it. Each Refresh reads the shared GameCycle. While
 * choices are pending, the cards are filled from the draft's slots. Otherwise the panel shows the
 * crew level, placeholder cards and the close button. The stored draft revision and the visibility
 * flag decide when navigation is rewired and selection is reset, so focus only jumps when the
 * panel opens or a new draft arrives.
 */
using GarteTo.Core;
using GarteTo.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>Three-card draft — state-driven, identical on every client.</summary>
    public sealed class UpgradeChoiceView
    {
        private readonly HudRoot _hud;
        private readonly RectTransform _root;
        private readonly RectTransform _panel;
        private readonly UiLabel _title;
        private readonly UiLabel _hint;
        private readonly UiLabel _progress;
        private readonly UiLabel _footer;
        private readonly UiBar _bar;
        private readonly UiButton[] _buttons = new UiButton[3];
        private readonly UiLabel[] _names = new UiLabel[3];
        private readonly UiLabel[] _categories = new UiLabel[3], _levels = new UiLabel[3], _effects = new UiLabel[3];
        private readonly UnityEngine.UI.Image[] _art = new UnityEngine.UI.Image[3];
        private readonly UiButton _close;
        /// <summary>
        /// Revision of the last draft shown, exposed as DisplayedRevision and compared in Refresh
        /// to spot a new draft.
        /// </summary>
        private int _revision;
        public int DisplayedRevision => _revision;
        /// <summary>
        /// Cleared on hide, so the next shown Refresh counts as a new draft and resets selection.
        /// </summary>
        private bool _visible;

        public UpgradeChoiceView(HudRoot hud, RectTransform parent)
        {
            _hud = hud;
            var f = hud.Factory;
            _root = f.Rect(parent, "Upgrade choices", 0, 0, UiTheme.Width, UiTheme.Height);
            // Both anchors at the corners with zero offsets make the backdrop cover the whole
            // parent, whatever size Rect gave it.
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
            _root.offsetMin = _root.offsetMax = Vector2.zero;
            f.Dither(_root, "Upgrade backdrop");
            _panel = f.Panel(_root, "Choice panel", 60, 52, 520, 256);
            _title = f.Text(_panel, "Choice heading", "НОВЫЙ УРОВЕНЬ", 12, 7, 380, 20, 12, Palette.Fire6);
            _close = f.Button(_panel, "Close choices", "[TAB] ЗАКРЫТЬ", 408, 8, 100, 20, hud.ToggleWorkshop);
            _close.Label.Text.font = hud.Skin.Small8; _close.Label.Text.fontSize = 8;
            _hint = f.Text(_panel, "Choice rules", "", 12, 31, 496, 10, 8, Palette.Ice6);
            _bar = new UiBar(f, _panel, "Choice progress", 12, 48, 310, 6);
            _progress = f.Text(_panel, "Choice remaining", "", 328, 44, 180, 12, 8, Palette.Olive4, TextAlignmentOptions.Right);
            for (int i = 0; i < 3; i++)
            {
                // Each lambda needs its own copy of the index. Capturing i directly would make
                // every button see the loop's final value, 3.
                int slot = i;
                // Cards are 156 wide on a 166 step, so they sit at x = 12, 178 and 344 with 10 px
                // gaps.
                var card = f.Panel(_panel, $"Upgrade card {i + 1}", 12 + i * 166, 64, 156, 176);
                var tag = f.Image(card, "Category tag", "ui_frame_tag_9s", 8, 6, 140, 12, true, false);
                _categories[i] = f.Text(tag.transform, "Category", "", 4, 0, 132, 12, 8, Palette.Olive4, TextAlignmentOptions.Center);
                _names[i] = f.Text(card, "Upgrade title", "", 8, 22, 140, 18, 12, Palette.Ice8, TextAlignmentOptions.Center);
                f.Fill(card, "Illustration field", 8, 43, 140, 67, Palette.Ice1);
                _art[i] = f.Image(card, "Upgrade illustration", null, 39, 42, 78, 70, false, false);
                _art[i].preserveAspect = true;
                _levels[i] = f.Text(card, "Upgrade level", "", 8, 113, 140, 10, 8, Palette.Fire6, TextAlignmentOptions.Center);
                _effects[i] = f.Text(card, "Upgrade effect", "", 10, 126, 136, 26, 8, Palette.Ice7, TextAlignmentOptions.TopLeft, true);
                _buttons[i] = f.Button(card, $"Choose upgrade {i + 1}", "ВЫБРАТЬ", 8, 154, 140, 20, () => hud.ChooseUpgrade(slot), true);
                f.Key(card, (i + 1).ToString(), 128, 137, 16);
            }
            // The last two targets wrap round the cards; for card 0 they are card 2 ((0+2)%3) and
            // card 1 ((0+1)%3). The first two both lead to the close button.
            for (int i = 0; i < 3; i++) UiFactory.Navigate(_buttons[i], _close, _close, _buttons[(i + 2) % 3], _buttons[(i + 1) % 3]);
            UiFactory.Navigate(_close, _buttons[0], _buttons[0], _buttons[2], _buttons[0]);
            _footer = f.Text(_panel, "Choice footer", "", 12, 244, 496, 10, 8, Palette.Ice6, TextAlignmentOptions.Center);
            _root.gameObject.SetActive(false);
        }

        public void Refresh(bool show, GameCycle cycle)
        {
            UiFactory.Show(_root, show);
            if (!show) { _visible = false; return; }
            // Recentres for the current HUD size. At 640x360 this gives (floor(120/2),
            // -floor(104/2)) = (60, -52), the same as the build position.
            _panel.anchoredPosition = new Vector2(
                Mathf.Floor((_hud.Size.x - 520f) / 2f),
                -Mathf.Floor((_hud.Size.y - 256f) / 2f));
            UpgradeDraft draft = cycle.Draft.Value;
            bool choice = cycle.PendingChoices > 0;
            // The close button is hidden while a choice is pending, so the draft can't be
            // dismissed from here.
            UiFactory.Show(_close, !choice);
            // True on the first shown frame, or when the server's draft revision differs from the
            // one on screen.
            bool newDraft = !_visible || _revision != draft.Revision;
            _revision = draft.Revision;
            _title.Set(choice ? $"УРОВЕНЬ {cycle.UpgradeCount + 1} · ОДНА ИЗ ТРЁХ" : $"ЭКИПАЖ · УРОВЕНЬ {cycle.CrewLevel.Value}");
            _hint.Set(choice ? "ОБЩИЙ ВЫБОР ЭКИПАЖА · ПЕРВЫЙ ПОДТВЕРЖДЁННЫЙ ПРИМЕНЯЕТСЯ ДЛЯ ВСЕХ" : "СОБИРАЙТЕ ЛОМ КРАНОМ · СЛЕДУЮЩИЙ УРОВЕНЬ ОТКРОЕТ ТРИ КАРТОЧКИ");
            _progress.Set(cycle.CrewLevel.Value >= DraftProgression.MaxCrewLevel ? "ВСЕ УРОВНИ ПОЛУЧЕНЫ" : $"ДО СЛЕДУЮЩЕГО: {cycle.ScrapToNextLevel} ЛОМА");
            _bar.Set(cycle.LevelProgress01, Palette.Olive3, Palette.Olive4);
            _footer.Set(choice ? $"БОЙ НА ПАУЗЕ · ВЫБОРОВ: {cycle.PendingChoices} · 1 / 2 / 3 ИЛИ МЫШЬ" : "ЛОМ СРАЗУ ДАЁТ ОПЫТ · ПРИ УРОВНЕ ВЫБОР ОТКРОЕТСЯ САМ");
            for (int i = 0; i < 3; i++)
            {
                // With no choice pending, every slot reads 255. That fails the raw < 12 test, so
                // all three cards take the placeholder branch.
                byte raw = choice ? draft.At(i) : UpgradeDraft.None;
                // Only values below 12 are cast to UpgradeId, which keeps UpgradeCardArt's index
                // inside its 12 sprites.
                bool valid = raw < UpgradeCatalog.Count && DraftProgression.IsEligible((UpgradeId)raw);
                _buttons[i].interactable = valid;
                // Hiding the image keeps an earlier card's sprite from showing, since the sprite
                // itself is not cleared.
                _art[i].enabled = valid;
                if (!valid)
                {
                    _names[i].Set(choice ? "ВСЁ ИЗУЧЕНО" : "НОВЫЙ ВЫБОР");
                    _categories[i].Set("ПРОКАЧКА");
                    _levels[i].Set("");
                    _effects[i].Set(choice ? "Все оставшиеся улучшения уже в соседних карточках." : "Карточки появятся, когда шкала уровня заполнится.");
                }
                else
                {
                    var id = (UpgradeId)raw;
                    int current = cycle.Level(id);
                    _categories[i].Set(DraftProgression.Category(id));
                    _names[i].Set(UpgradeCatalog.Title(id));
                    // For an upgrade at level 2 this reads "УРОВЕНЬ 2 → 3", and the effect below
                    // describes level 3.
                    _levels[i].Set($"УРОВЕНЬ {current} → {current + 1}");
                    _effects[i].Set(DraftProgression.Effect(id, current + 1));
                    _art[i].sprite = UpgradeCardArt.Get(id);
                }
            }
            // Rewiring and reselecting only on a new draft keeps the player's focus from being
            // reset every frame. While choosing, the first two targets point back at the card
            // itself, because the close button is hidden.
            if (newDraft)
            {
                for (int i = 0; i < 3; i++)
                    UiFactory.Navigate(_buttons[i], choice ? _buttons[i] : _close,
                        choice ? _buttons[i] : _close, _buttons[(i + 2) % 3], _buttons[(i + 1) % 3]);
                // Without an EventSystem, selection is skipped and only the navigation links are
                // updated.
                if (UnityEngine.EventSystems.EventSystem.current != null)
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(
                        choice ? _buttons[0].gameObject : _close.gameObject);
            }
            _visible = true;
        }
    }
}
