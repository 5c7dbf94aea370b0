/*
 * Builds the HUD's widgets in code from a UiSkin of fonts and named sprites. Positions are given
 * in pixels from the parent's top-left corner, with y growing downward. UiLabel and UiBar wrap
 * created widgets and skip writes when nothing visible would change. UiButton swaps sprites per
 * selection state and, like UiInputFocus, shows a focus ring placed 2 px outside its control. The
 * factory must create a button's label and ring before UiButton.Configure reads them.
 */
using System;
using System.Collections.Generic;
using GarteTo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    // A TMP label that only pushes text or colour when the value changed.
    public sealed class UiLabel
    {
        public readonly TextMeshProUGUI Text;
        /// <summary>
        /// Records which of Set or Number wrote last; only one of the two is non-null after a
        /// write.
        /// </summary>
        private string _value;
        private string _format;
        /// <summary>
        /// NaN never equals anything, so a Number call made while these are still NaN always
        /// writes.
        /// </summary>
        private float _a = float.NaN, _b = float.NaN;

        public UiLabel(TextMeshProUGUI text) => Text = text;

        public void Set(string value)
        {
            // Skipped only if the same string was written last by Set. Because both fields start
            // null, a first Set(null) writes nothing.
            if (_value == value && _format == null)
            {
                return;
            }
            _value = value;
            _format = null;
            Text.SetText(value);
        }

        public void Number(string format, float a, float b = 0f)
        {
            // Switching from Set to Number always writes, because _format was null.
            if (_format == format && _a == a && _b == b)
            {
                return;
            }
            _format = format;
            // Cleared so a later Set of a previously shown string is written again.
            _value = null;
            _a = a;
            _b = b;
            Text.SetText(format, a, b);
        }

        public void Color(Color color)
        {
            // Writes the colour only when it differs from the current one.
            if (Text.color != color)
            {
                Text.color = color;
            }
        }

        public void Show(bool show)
        {
            // Changes the active state only when it differs.
            if (Text.gameObject.activeSelf != show)
            {
                Text.gameObject.SetActive(show);
            }
        }
    }

    // One meter: a track over a fill that only resizes when its whole-pixel width changes.
    public sealed class UiBar
    {
        public readonly RectTransform Root;
        public readonly Image Track;
        public readonly Image Fill;
        public readonly Image Shine;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Starts at -1 so the first Set always sizes the fill, even when the width is 0.
        /// </summary>
        private int _shown = -1;

        public UiBar(UiFactory f, Transform parent, string name, int x, int y, int width, int height)
        {
            _width = width;
            _height = height;
            Track = f.Fill(parent, name, x, y, width, height, UiTheme.Outline);
            Root = Track.rectTransform;
            Fill = f.Fill(Root, "Fill", 1, 1, width - 2, height - 2, UiTheme.Action);
            Shine = f.Fill(Fill.transform, "Highlight", 0, 0, width - 2, 1, UiTheme.Action);
        }

        public void Set(float value, Color fill, Color shine)
        {
            // Whole-pixel fill width over the inner width; for example, a 50-px bar has an inner
            // width of 48.
            int shown = HudFormat.FillWidth(value, _width - 2);
            if (shown != _shown)
            {
                _shown = shown;
                Fill.rectTransform.sizeDelta = new Vector2(shown, _height - 2);
                Shine.rectTransform.sizeDelta = new Vector2(shown, 1f);
                // The images are turned off at zero width instead of being drawn zero pixels wide.
                Fill.enabled = shown > 0;
                Shine.enabled = shown > 0;
            }
            // Colours are checked on every call because they can change while the width stays the
            // same.
            if (Fill.color != fill)
            {
                Fill.color = fill;
            }
            if (Shine.color != shine)
            {
                Shine.color = shine;
            }
        }
    }

    // The HUD's widget toolkit. Widgets are anchored top-left and their positions round to whole pixels.
    public sealed class UiFactory
    {
        public readonly UiSkin Skin;

        public UiFactory(UiSkin skin) => Skin = skin;

        /// <summary>
        /// Anchor defaults to top-left, and the pivot is always top-left. Only the position is
        /// rounded, not the size; for example, x 10.4 and y 20.6 become (10, −21).
        /// </summary>
        public RectTransform Rect(Transform parent, string name, float x, float y, float width, float height,
            Vector2? anchor = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = go.GetComponent<RectTransform>();
            r.SetParent(parent, false);
            var a = anchor ?? new Vector2(0f, 1f);
            r.anchorMin = r.anchorMax = a;
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(Mathf.Round(x), -Mathf.Round(y));
            r.sizeDelta = new Vector2(width, height);
            return r;
        }

        /// <summary>
        /// Raycasting is off by default so decorative images do not swallow clicks. A null or
        /// unknown sprite name leaves the sprite null.
        /// </summary>
        public Image Image(Transform parent, string name, string sprite, int x, int y, int width, int height,
            bool sliced = false, bool raycast = false)
        {
            var rect = Rect(parent, name, x, y, width, height);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = Skin.Get(sprite);
            image.type = sliced ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// With no sprite, the Image draws a plain rectangle in the given colour.
        /// </summary>
        public Image Fill(Transform parent, string name, int x, int y, int width, int height, Color color,
            bool raycast = false)
        {
            var image = Image(parent, name, null, x, y, width, height, false, raycast);
            image.color = color;
            return image;
        }

        public RectTransform Panel(Transform parent, string name, int x, int y, int width, int height,
            Vector2? anchor = null, bool danger = false)
        {
            // Panels are 9-sliced frames. An explicit anchor replaces only the anchors; the
            // top-left pivot and pixel offset stay as set.
            var image = Image(parent, name, danger ? "ui_frame_panel_danger_9s" : "ui_frame_panel_9s", x, y, width, height, true);
            if (anchor.HasValue)
            {
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = anchor.Value;
            }
            return image.rectTransform;
        }

        /// <summary>
        /// The GameObject is named after the icon, and the sprite name gets the "ui_icon_" prefix.
        /// </summary>
        public Image Icon(Transform parent, string icon, int x, int y, int size = 16) =>
            Image(parent, icon, "ui_icon_" + icon, x, y, size, size);

        // Sizes 8 and 16 use the small font, everything else the body font; the line height comes from
        // the font's ascent and descent.
        public UiLabel Text(Transform parent, string name, string text, int x, int y, int width,
            int height = 12, int size = 8, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft,
            bool wrap = false)
        {
            var rect = Rect(parent, name, x, y, width, height);
            var t = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // Line height is ascent minus descent, scaled by size / pointSize, with 0.01 added
            // before rounding up. For example, ascent 10, descent −3, point size 12 and size 8
            // give 13 × 8 / 12 ≈ 8.67, which rounds up to 9. An exact whole result still gains a
            // pixel.
            t.font = size == 8 || size == 16 ? Skin.Small8 : Skin.Body12;
            t.fontSize = size;
            int lineHeight = Mathf.CeilToInt(
                (t.font.faceInfo.ascentLine - t.font.faceInfo.descentLine) * size / t.font.faceInfo.pointSize + 0.01f);
            if (height < lineHeight)
            {
                // Too short for one line: grow to the line height, centred on the requested rect.
                rect.sizeDelta = new Vector2(width, lineHeight);
                // For example, a requested height of 11 with a line height of 13 grows by 2 px and
                // moves up by 1 px, so the text extends 1 px above and 1 px below the requested
                // rect.
                rect.anchoredPosition += new Vector2(0f, Mathf.Round((lineHeight - height) * 0.5f));
            }
            t.enableAutoSizing = false;
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Unwrapped text that does not fit ends in an ellipsis instead of spilling outside the
            // rect.
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            t.alignment = align;
            t.margin = Vector4.zero;
            t.color = color ?? UiTheme.Text;
            t.richText = true;
            t.parseCtrlCharacters = false;
            t.OnPreRenderText += PixelSnapLayout.SnapText;
            var label = new UiLabel(t);
            // Writing the initial text through the label keeps its change cache in step with what
            // is displayed.
            label.Set(text);
            return label;
        }

        /// <summary>
        /// The returned label is discarded, so key glyphs cannot be changed after creation.
        /// </summary>
        public void Key(Transform parent, string key, int x, int y, int width = 16) =>
            Text(Image(parent, "Key " + key, "ui_keycap_9s", x, y, width, 12, true).transform,
                "Glyph", key, 2, 0, width - 4, 11, 8, UiTheme.Outline, TextAlignmentOptions.Center);

        public UiButton Button(Transform parent, string name, string text, int x, int y, int width, int height,
            UnityEngine.Events.UnityAction click, bool primary = false)
        {
            var rect = Rect(parent, name, x, y, width, height);
            var image = rect.gameObject.AddComponent<Image>();
            // No sprite is set here; Configure's first state refresh picks it.
            image.type = UnityEngine.UI.Image.Type.Sliced;
            var label = Text(rect, "Label", text, 5, 0, width - 10, height - 2, 12,
                primary ? UiTheme.Outline : UiTheme.Text, TextAlignmentOptions.Center);
            // The focus ring sits two pixels outside the button.
            var focus = Image(rect, "Focus", "ui_frame_focus_9s", -2, -2, width + 4, height + 4, true);
            focus.gameObject.SetActive(false);
            // Added only after the label and ring exist, because Configure reads the label's final
            // position, including any shift Text applied.
            var button = rect.gameObject.AddComponent<UiButton>();
            button.Configure(Skin, image, label, focus, primary);
            button.onClick.AddListener(click);
            return button;
        }

        // A tiled dither stretched over the whole parent; it catches clicks.
        public Image Dither(Transform parent, string name)
        {
            // UiTheme's size is only the starting size; the anchors below stretch the image over
            // the parent. Raycasting is on so it blocks clicks to whatever lies beneath.
            var image = Image(parent, name, "ui_dither_50", 0, 0, UiTheme.Width, UiTheme.Height, false, true);
            image.type = UnityEngine.UI.Image.Type.Tiled;
            var rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return image;
        }

        public TMP_InputField Input(Transform parent, string name, string value, int x, int y, int width, int height,
            int size = 12)
        {
            // The frame is the raycast target, so clicks anywhere on it reach the field.
            var image = Image(parent, name, "ui_frame_input_9s", x, y, width, height, true, true);
            var viewport = Rect(image.transform, "Text Area", 5, 2, width - 10, height - 4);
            // Masks the text to the viewport, which is inset 5 px horizontally and 2 px
            // vertically.
            viewport.gameObject.AddComponent<RectMask2D>();
            var label = Text(viewport, "Text", "", 0, 0, width - 10, height - 4, size);
            var field = image.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = label.Text;
            // No transition: the frame sprite stays the same in every state.
            field.targetGraphic = image;
            field.transition = Selectable.Transition.None;
            field.selectionColor = Palette.Ice4;
            field.caretColor = UiTheme.Action;
            field.customCaretColor = true;
            field.caretWidth = 1;
            // Set after the text component is assigned, so the initial value shows in the label.
            field.text = value;
            // The focus ring sits two pixels outside the input frame.
            var frame = Image(image.transform, "Input focus", "ui_frame_focus_9s",
                -2, -2, width + 4, height + 4, true);
            frame.gameObject.SetActive(false);
            image.gameObject.AddComponent<UiInputFocus>().Frame = frame;
            return field;
        }

        public static void Show(Component c, bool show)
        {
            if (c.gameObject.activeSelf != show)
            {
                c.gameObject.SetActive(show);
            }
        }

        // Explicit keyboard navigation between controls.
        public static void Navigate(Selectable from, Selectable up, Selectable down,
            Selectable left = null, Selectable right = null)
        {
            // A null neighbour means navigation does not move in that direction.
            from.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = up,
                selectOnDown = down,
                selectOnLeft = left,
                selectOnRight = right,
            };
        }
    }

    // Shows the focus frame while the input is selected.
    public sealed class UiInputFocus : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        public Image Frame;

        public void OnSelect(BaseEventData data)
        {
            // Shows the ring while the input is selected; a missing Frame is skipped.
            if (Frame != null) Frame.gameObject.SetActive(true);
        }

        public void OnDeselect(BaseEventData data)
        {
            if (Frame != null) Frame.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            // Hides the ring when the input is disabled so it does not reappear still showing when
            // re-enabled.
            if (Frame != null) Frame.gameObject.SetActive(false);
        }
    }

    // A button whose look is one sprite swap per state, with no colour transition.
    public sealed class UiButton : Button
    {
        private UiSkin _skin;
        private Image _image;
        private UiLabel _label;
        private Image _focus;
        private bool _primary;
        private bool _disabledLook;
        private float _labelY;

        public UiLabel Label => _label;

        public void Configure(UiSkin skin, Image image, UiLabel label, Image focus, bool primary)
        {
            _skin = skin;
            _image = image;
            _label = label;
            // Captured once, after the factory's centring; press offsets are then measured from
            // this value.
            _labelY = label.Text.rectTransform.anchoredPosition.y;
            _focus = focus;
            _primary = primary;
            // No built-in transition, so the base Selectable applies no colour tint; the look
            // comes only from the DoStateTransition override.
            targetGraphic = image;
            transition = Selectable.Transition.None;
            Refresh();
        }

        // Makes the button look disabled without changing whether it is interactable.
        public void DisabledLook(bool disabled)
        {
            // Redraws only when the flag actually changes.
            if (_disabledLook == disabled)
            {
                return;
            }
            _disabledLook = disabled;
            Refresh();
        }

        /// <summary>
        /// Applies the look for the current selection state immediately.
        /// </summary>
        private void Refresh() => DoStateTransition(currentSelectionState, true);

        protected override void DoStateTransition(Selectable.SelectionState state, bool instant)
        {
            // State changes that arrive before Configure are ignored.
            if (_skin == null || _image == null)
            {
                return;
            }
            bool pressed = state == Selectable.SelectionState.Pressed;
            // The disabled look overrides every other state. Pressed is computed separately, so a
            // button with only the disabled look still nudges its label while held.
            bool disabled = state == Selectable.SelectionState.Disabled || _disabledLook;
            string sprite = disabled ? "ui_btn_disabled_9s"
                : _primary ? (pressed ? "ui_btn_primary_pressed_9s" : "ui_btn_primary_9s")
                : pressed ? "ui_btn_pressed_9s" : "ui_btn_9s";
            _image.sprite = _skin.Get(sprite);
            _label.Color(disabled ? Palette.Dusk3 : _primary ? UiTheme.Outline : UiTheme.Text);
            // The label drops one pixel while pressed, from where the factory centred it.
            _label.Text.rectTransform.anchoredPosition = new Vector2(5f, _labelY - (pressed ? 1f : 0f));
        }

        public override void OnSelect(BaseEventData data)
        {
            // The base handler runs first, then the focus ring is shown.
            base.OnSelect(data);
            if (_focus != null)
            {
                _focus.gameObject.SetActive(true);
            }
        }

        public override void OnDeselect(BaseEventData data)
        {
            // The base handler runs first, then the focus ring is hidden.
            base.OnDeselect(data);
            if (_focus != null)
            {
                _focus.gameObject.SetActive(false);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Hides the ring on disable so a re-enabled button does not show a stale focus ring.
            if (_focus != null)
            {
                _focus.gameObject.SetActive(false);
            }
        }
    }

    // The HUD's fonts and sprites; sprites are looked up by name.
    [CreateAssetMenu(menuName = "GarteTo/UI Skin")]
    public sealed class UiSkin : ScriptableObject
    {
        public TMP_FontAsset Small8;
        public TMP_FontAsset Body12;
        public Sprite[] Sprites;
        /// <summary>
        /// Name index built from Sprites on the first Get.
        /// </summary>
        private Dictionary<string, Sprite> _sprites;

        public Sprite Get(string name)
        {
            // A null or empty name gives no sprite; Fill relies on this to draw a plain colour.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (_sprites == null)
            {
                // Lookups are case-sensitive. Null entries are skipped, and when two sprites share
                // a name the later one in the array wins.
                _sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
                foreach (var sprite in Sprites)
                {
                    if (sprite != null)
                    {
                        _sprites[sprite.name] = sprite;
                    }
                }
            }
            // An unknown name returns null instead of throwing.
            return _sprites.TryGetValue(name, out var value) ? value : null;
        }

        // The name index is rebuilt after the asset is enabled again.
        private void OnEnable() => _sprites = null;
    }
}
