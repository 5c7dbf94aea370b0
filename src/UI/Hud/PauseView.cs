/*
 * Builds and drives the pause overlay: a menu panel with resume, controls, sound and leave
 * buttons, a room panel with the relay join code and a copy button, a fixed controls reference,
 * and a separate leave-confirmation dialog. The constructor lays out the menu hidden.
 * BuildConfirmation must run next to create the dialog, because Refresh uses its fields. Refresh
 * then takes the wanted show and confirmation flags, toggles both overlays, recentres them to the
 * HUD size and updates labels. Button actions call back into the HUD, which owns the pause,
 * controls and leave state.
 */
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    public sealed class PauseView
    {
        private readonly HudRoot _hud;
        private readonly RectTransform _root, _layout, _controls, _room;
        private readonly UiLabel _roomLabel, _code, _soundLabel;
        private readonly UiButton _resume, _controlsButton, _sound, _leave, _copy;
        private RectTransform _confirm, _confirmPanel;
        private UiButton _stay, _confirmLeave;
        private UiLabel _warning;
        private bool _visible, _confirmVisible;
        private float _copiedUntil;

        public PauseView(HudRoot hud, RectTransform parent)
        {
            _hud = hud; UiFactory f = hud.Factory;
            _root = f.Rect(parent, "Pause", 0, 0, UiTheme.Width, UiTheme.Height);
            // Stretch overrides the size Rect gave, so the root and its dither cover the whole
            // parent, while _layout keeps the fixed design size and is what Refresh centres.
            Stretch(_root);
            f.Dither(_root, "Pause dither");
            _layout = f.Rect(_root, "Pause layout", 0, 0, UiTheme.Width, UiTheme.Height);

            RectTransform p=f.Panel(_layout,"Pause panel",48,48,200,264);
            f.Text(p,"Pause title","ПАУЗА",8,7,184,22,16,Palette.Fire6);
            f.Text(p,"Online notice","ОНЛАЙН · ИГРА ИДЁТ",8,30,184,10,8,Palette.Fire4);
            _room=f.Image(p,"Room","ui_frame_tag_9s",8,45,184,52).rectTransform;
            _roomLabel=f.Text(_room,"Room players","",5,3,174,10,8,Palette.Ice6);
            _code=f.Text(_room,"Join code","",5,16,174,18,16,Palette.Fire6);
            _code.Text.characterSpacing=3;
            // Clicking runs CopyCode, and Refresh swaps this label for a while afterwards; the
            // smaller font and size 8 keep the longer text inside the 174-unit button.
            _copy=f.Button(_room,"Copy room code","КОПИРОВАТЬ",5,34,174,15,CopyCode,false);
            _copy.Label.Text.font=hud.Skin.Small8; _copy.Label.Text.fontSize=8;

            _resume=f.Button(p,"Resume","ПРОДОЛЖИТЬ  [ESC]",8,104,184,28,()=>_hud.Resume(),true);
            _controlsButton=f.Button(p,"Controls","УПРАВЛЕНИЕ",8,137,184,28,()=>_hud.ToggleControls(),false);
            _sound=f.Button(p,"Sound","",8,170,184,28,()=>GameAudio.SetMuted(!GameAudio.Muted),false);
            _soundLabel=_sound.Label;
            _leave=f.Button(p,"Leave session","ВЫЙТИ ИЗ СЕССИИ",8,203,184,28,()=>_hud.RequestLeave(),false);
            f.Text(p,"Pause shortcuts","[ESC] ПРОДОЛЖИТЬ · [F1] ОТЛАДКА",8,244,184,10,8,Palette.Ice6);

            _controls=f.Panel(_layout,"Controls reference",264,48,328,264);
            f.Text(_controls,"Controls heading","УПРАВЛЕНИЕ",8,6,312,18,12,Palette.Fire6);
            string[] roles = {"ВСЕ ПОСТЫ","ВОДИТЕЛЬ","НАВОДЧИК И СТРЕЛОК","СБОРЩИК","НОЧЬ НА БАЗЕ","МЕНЮ"};
            string[] lines = {"1–4 ЗАНЯТЬ ПОСТ · E ДЕРЖАТЬ — СКОЛОТЬ ЛЁД",
              "← → РУЛЬ · МЫШЬ РЫЧАГ · E ЗАПУСК · SPACE РУЧНИК · SHIFT БУСТ\nW ГАЗ · S ТОРМОЗ · C СЦЕПЛЕНИЕ · C + ,/. ПЕРЕДАЧИ",
              "МЫШЬ ПРИЦЕЛ · ЛКМ ОГОНЬ\nПУШКА ОТ 6,5 М · ПУЛЕМЁТ КЛИНИТ ПРИ 180 °C, ОСТЫВАЕТ ДО 55 °C",
              "E КРАН / РЕМОНТ · ЛКМ ГАРПУН И ТЯНУТЬ · SHIFT ОТПУСТИТЬ\nРЕМОНТ: ЛКМ / SPACE В ЗЕЛЁНУЮ ЗОНУ, +4 КОРПУСА",
              "1 ФОНАРЩИК: ЛКМ ФОКУС ×1,6 · 2/3 БАШНИ: ЛКМ ОГОНЬ\n4 ПОДНОСЧИК: WASD ХОДИТЬ · E ДЕРЖАТЬ — ЧИНИТЬ",
              "TAB МАСТЕРСКИЕ · M ЗВУК · ESC ПАУЗА · F1 ОТЛАДКА\nГЕЙМПАД: СТИК / D-PAD ВЫБОР · A ОК · B НАЗАД"};
            // Each role block is a 10-unit heading plus bindings 11 units below. The first block
            // has one bindings line (height 14, advance 28) and the rest have two (height 23,
            // advance 38), so headings land at 29, 57, 95, 133, 171 and 209, and the last bindings
            // end at 243, inside the 264-unit panel.
            int y = 29;
            for (int i=0;i<roles.Length;i++)
            {
                f.Text(_controls,"Role heading",roles[i],8,y,312,10,8,Palette.Fire5);
                f.Text(_controls,"Bindings",lines[i],8,y+11,312,i==0?14:23,8,Palette.Ice7,TextAlignmentOptions.TopLeft,true);
                y += i==0?28:38;
            }
            // The second and third arguments chain the four main buttons into a loop, resume to
            // controls to sound to leave and back to resume. The copy button's neighbours all
            // point to resume, so leaving it always returns to the menu.
            UiFactory.Navigate(_resume,_leave,_controlsButton,_copy,_copy);
            UiFactory.Navigate(_controlsButton,_resume,_sound,null,null);
            UiFactory.Navigate(_sound,_controlsButton,_leave,null,null);
            UiFactory.Navigate(_leave,_sound,_resume,null,null);
            UiFactory.Navigate(_copy,_resume,_resume,_resume,_resume);
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// The dialog is built under its own parent rather than inside _root, so Refresh can show
        /// it whether or not the pause menu is shown; it starts inactive.
        /// </summary>
        public void BuildConfirmation(RectTransform parent)
        {
            UiFactory f=_hud.Factory;
            _confirm=f.Rect(parent,"Confirm leave",0,0,UiTheme.Width,UiTheme.Height);
            Stretch(_confirm);
            f.Dither(_confirm,"Confirmation dither");
            _confirmPanel=f.Panel(_confirm,"Leave warning",196,118,248,124,null,true);
            f.Icon(_confirmPanel,"danger",8,8,16); f.Text(_confirmPanel,"Warning title","ВЫЙТИ ИЗ СЕССИИ?",30,8,210,18,12,Palette.Danger3);
            _warning=f.Text(_confirmPanel,"Consequences","",8,36,232,43,8,Palette.Ice7,TextAlignmentOptions.TopLeft,true);
            _confirmLeave=f.Button(_confirmPanel,"Confirm leave button","ВЫЙТИ",8,90,108,26,()=>_hud.Leave(),false);
            _stay=f.Button(_confirmPanel,"Stay","ОСТАТЬСЯ",132,90,108,26,()=>_hud.CancelLeave(),true);
            UiFactory.Navigate(_confirmLeave,_stay,_stay,_stay,_stay);
            UiFactory.Navigate(_stay,_confirmLeave,_confirmLeave,_confirmLeave,_confirmLeave);
            _confirm.gameObject.SetActive(false);
        }

        public void Refresh(bool show, bool confirmation)
        {
            UiFactory.Show(_root,show);
            if(show)
            {
                // This centres the design-sized layout in the HUD, flooring to whole units; if the
                // HUD is 101 units wider than UiTheme.Width, x becomes 50. Y is negated because
                // positions here grow downward.
                _layout.anchoredPosition=new Vector2(Mathf.Floor((_hud.Size.x - UiTheme.Width) / 2f), -Mathf.Floor((_hud.Size.y - UiTheme.Height) / 2f));
                UiFactory.Show(_controls,_hud.ControlsOpen);
                NetBootstrap net=NetBootstrap.Instance;
                // Without a bootstrap instance or outside relay mode, the room panel is hidden and
                // its player count and code are left as they were.
                bool relay=net!=null&&net.ViaRelay;
                UiFactory.Show(_room,relay);
                if(relay)
                {
                    _roomLabel.Number("КОМНАТА · {0}/4 ИГРОКОВ",CrewPlayer.HumanCount,0f);
                    _code.Set(net.JoinCode);
                }
                _copy.Label.Set(Time.unscaledTime<_copiedUntil?"СКОПИРОВАНО":"КОПИРОВАТЬ");
                _soundLabel.Set(GameAudio.Muted?"ЗВУК: ВЫКЛ  [M]":"ЗВУК: ВКЛ  [M]");
                _leave.Label.Color(Palette.Danger3);
                // Focus moves to resume only when the menu first appears and no dialog is up, so
                // later Refresh calls with the same flags do not pull selection away from another
                // button.
                if(!_visible && !confirmation) _resume.Select();
            }
            UiFactory.Show(_confirm,confirmation);

            if (confirmation)
            {
                // The dialog panel is 248 by 124, so subtracting 124 and adding 62 (half of each
                // size) centres it on the HUD midpoint.
                _confirmPanel.anchoredPosition=new Vector2(Mathf.Floor(_hud.Size.x/2)-124,-Mathf.Floor(_hud.Size.y/2)+62);
                _warning.Set(NetBootstrap.Instance.Network.IsHost
                        ? "ВЫ ХОСТ: КОМНАТА ЗАКРОЕТСЯ ДЛЯ ВСЕХ ИГРОКОВ. МИГРАЦИИ ХОСТА ПОКА НЕТ."
                        : "ВЫ ПОКИНЕТЕ ЭКИПАЖ. ВЕРНУТЬСЯ МОЖНО ПО КОДУ КОМНАТЫ ИЛИ IP ХОСТА.");
                _confirmLeave.Label.Color(Palette.Danger3);
                // As with the menu, Stay gets focus only on the first call that shows the dialog,
                // so a default press keeps the player in the session.
                if (!_confirmVisible) _stay.Select();
            }
            // Stored after both branches so the next call can tell a newly shown overlay from one
            // already visible.
            _visible = show; _confirmVisible = confirmation;
        }

        public void RestoreFocus()
        {
            if (_root.gameObject.activeSelf) _resume.Select();
        }

        private void CopyCode()
        {
            if (NetBootstrap.Instance==null) return;
            GUIUtility.systemCopyBuffer=NetBootstrap.Instance.JoinCode;
            // Unscaled time keeps the two-second "copied" label counting down while gameplay time
            // is paused; Refresh compares against this deadline.
            _copiedUntil=Time.unscaledTime+2;
        }

        private static void Stretch(RectTransform r)
        {
            r.anchorMin=Vector2.zero;
            r.anchorMax=Vector2.one;
            r.offsetMin=r.offsetMax=Vector2.zero;
        }
    }
}
