/*
 * Shows a short stack of purchase cards fed by the static GameCycle.Purchased event. Five card
 * objects are built once and reused: each purchase moves the oldest card object to the front,
 * fills it and stamps an expiry time. Refresh, called separately, lays out the live cards top-down
 * and fades them. Dispose must be called to detach the event handler.
 */
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    /// <summary>Лента покупок справа: каждая карточка живёт 7 секунд, свежие встают
    /// сверху, сверх пяти не растёт, последние 1.5 с затухает ступенями.</summary>
    public sealed class PurchaseFeed
    {
        public const float Lifetime = 7;
        private const float FadeTime=1.5f;
        /// <summary>
        /// Step is the card height 24 plus a 2-unit gap; Top is the feed's distance down from the
        /// parent's top edge.
        /// </summary>
        private const int Width = 88, Height = 24, Step = 26, Top = 112, Slots = 5;
        private readonly HudRoot _hud;
        private readonly RectTransform _root;
        /// <summary>
        /// Kept newest first; only the first _count entries have ever been filled.
        /// </summary>
        private readonly Entry[] _entries = new Entry[Slots];
        private int _count;

        public PurchaseFeed(HudRoot hud, RectTransform parent)
        {
            _hud=hud; UiFactory f=hud.Factory;
            _root = f.Rect(parent, "Purchase feed", 0, Top, Width, Slots * Step, new Vector2(1, 1));
            for(int i=0;i<Slots;i++)
            {
                RectTransform row = f.Image(_root, "Purchase "+i, "ui_frame_toast_9s", 0, i*Step, Width, Height).rectTransform;
                Entry e=new Entry();
                e.Root=row;
                e.Group=row.gameObject.AddComponent<CanvasGroup>();
                e.Shape=f.Image(row, "Buyer shape", "ui_shape_p1", 4, 3, 8, 8, false);
                e.Who=f.Text(row, "Buyer", "", 15, 2, 70, 9, 8);
                e.What=f.Text(row, "Upgrade", "", 4, 12, 82, 9, 8, Palette.Ice8);
                e.Group.blocksRaycasts=e.Group.interactable=false;
                row.gameObject.SetActive(false);
                _entries[i]=e;
            }
            GameCycle.Purchased += OnPurchased;
        }
        /// <summary>
        /// The event is static, so without this call it keeps this feed and its UI objects
        /// reachable.
        /// </summary>
        public void Dispose(){GameCycle.Purchased -= OnPurchased;}
        public int Visible{get{int n=0;for(int i=0;i<_count;i++)if(Time.unscaledTime<_entries[i].Until)n++;return n;}}
        public string TopText=>_count>0?_entries[0].Who.Text.text+" "+_entries[0].What.Text.text:"";
        /// <summary>
        /// The last slot's object is recycled as the new front card, so with five cards showing a
        /// sixth purchase drops the oldest; _count stops growing at five.
        /// </summary>
        private void OnPurchased(int buyer, UpgradeId id, int level)
        {
            Entry e=_entries[Slots-1];
            for(int i=Slots-1;i>0;i--)_entries[i]=_entries[i-1];
            _entries[0]=e; _count=Mathf.Min(Slots,_count+1);
            Color who=Palette.Fire6;
            // If no crew member has the buyer's number, the card keeps the default fire colour.
            foreach(CrewPlayer c in CrewPlayer.All)if(c.Number.Value==buyer){who=c.Color;break;}
            e.Who.Set(buyer>0?$"P{buyer} КУПИЛ":"КУПЛЕНО");e.Who.Color(who);
            // The clamp keeps the sprite name in range for any buyer number, including 0; the
            // shape is hidden when there is no positive buyer.
            e.Shape.sprite=_hud.Skin.Get("ui_shape_p"+Mathf.Clamp(buyer,1,NetBootstrap.MaxPlayers));UiFactory.Show(e.Shape,buyer>0);
            e.What.Set($"{UpgradeCatalog.Title(id).ToUpperInvariant()} · УР {level}");
            e.Until=Time.unscaledTime+Lifetime;
        }
        public void Refresh()
        {
            _root.anchoredPosition=new Vector2(-Width - 4, -Top);
            for(int i=0;i<Slots;i++)
            {
                Entry e=_entries[i]; float left=e.Until-Time.unscaledTime; bool show=i<_count&&left>0;
                UiFactory.Show(e.Root,show);
                if(show)
                {
                    e.Root.anchoredPosition=new Vector2(0,-i*Step);
                    // The last 1.5 s fade in quarter steps: with 1.0 s left, ceil(2.67)/4 gives
                    // 0.75; with 0.2 s left, ceil(0.53)/4 gives 0.25.
                    e.Group.alpha=left>=FadeTime?1:Mathf.Ceil(left/FadeTime*4)/4;
                }
            }
        }
        private sealed class Entry
        {
            public RectTransform Root; public CanvasGroup Group; public Image Shape;
            public UiLabel Who,What; public float Until;
        }
    }
}
