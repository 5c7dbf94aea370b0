/*
 * Provides touch driving controls and the reusable HUD building blocks. UiPedal and GearGate write
 * into the active VehicleController only while the local player holds the driver station and that
 * station can act. During a drag GearGate keeps a lever position in 0..1 gate units and commits a
 * gear on release. UiLabel and UiBar remember what they last wrote, so repeated per-frame calls do
 * nothing when values repeat. UiFactory places every element on a top-left pixel grid, and
 * UiButton and UiInputFocus show keyboard focus through a separate overlay frame that the factory
 * creates hidden.
 */
using GarteTo.Controls;
using GarteTo.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GarteTo.UI.Hud
{
    /// <summary>A mobile pedal: press to work the gas or brake (or hold the
    /// clutch); release to let go.</summary>
    public sealed class UiPedal : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, ICancelHandler
    {
        /// <summary>
        /// Picks the pedal: Clutch wins if both are set, and neither means brake.
        /// </summary>
        public bool Gas, Clutch;
        /// <summary>
        /// The vehicle that received the press, kept so release clears that same vehicle even if
        /// VehicleController.Active has changed; null while nothing is held.
        /// </summary>
        private VehicleController _pressedVehicle;

        public void OnPointerDown(PointerEventData data)
        {
            VehicleController v = VehicleController.Active;
            // A press is ignored, leaving nothing to release, unless it is a left press with no
            // modal UI open. The local player must hold the driver station of a vehicle that is
            // not frozen, held at base or game over.
            if (
                data.button != PointerEventData.InputButton.Left
                || CrewInput.UiModalBlocked
                || v == null
                || v.Stations.LocalStation != StationId.Driver
                || v.Stations.IsFrozen(StationId.Driver)
                || v.IsHeldAtBase
                || v.Systems.IsGameOver
            )
                return;
            _pressedVehicle = v;
            if (Clutch)
                v.UiClutch = 1f;
            else if (Gas)
                v.UiThrottle = 1f;
            else
                v.UiBrake = 1f;
        }

        /// <summary>
        /// Zeroes the value this pedal set and forgets the vehicle, so a second call does nothing.
        /// Pointer up, exit, cancel and disable all end here, so a finger sliding off or the object
        /// being turned off cannot leave a pedal held.
        /// </summary>
        public void Release()
        {
            if (_pressedVehicle != null)
            {
                if (Clutch)
                    _pressedVehicle.UiClutch = 0f;
                else if (Gas)
                    _pressedVehicle.UiThrottle = 0f;
                else
                    _pressedVehicle.UiBrake = 0f;
            }
            _pressedVehicle = null;
        }

        public void OnPointerUp(PointerEventData data)
        {
            Release();
        }

        public void OnPointerExit(PointerEventData data)
        {
            Release();
        }

        public void OnCancel(BaseEventData data)
        {
            Release();
        }

        private void OnDisable()
        {
            Release();
        }
    }

    /// <summary>
    /// A mobile gearbox lever: a small draggable knob over the slot map,
    /// animated so a drag reads as the lever moving, then committed on
    /// release.
    /// </summary>
    public sealed class GearGate : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ICancelHandler
    {
        private HudRoot _hud;
        private RectTransform _knob;
        private UnityEngine.UI.Image[] _slots;
        private System.Action _rejected;
        /// <summary>
        /// Knob position during a drag in gate units: x runs 0..1 across 56 pixels and y runs 0..1
        /// down 50 pixels. It only matters while _dragging is set.
        /// </summary>
        private Vector2 _lever;
        private bool _dragging;

        public void Initialize(HudRoot hud, RectTransform knob, UnityEngine.UI.Image[] slots, System.Action rejected)
        {
            _hud = hud;
            _knob = knob;
            _slots = slots;
            _rejected = rejected;
        }

        /// <summary>
        /// Gate coordinates of each slot. The columns sit at 3/28, 1/2 and 25/28 of the width (6,
        /// 28 and 50 of 56 pixels), and the rows at 0.12 (top) and 0.88 (bottom). Gears 1, 2 and 4
        /// take the top row and -1, 3 and 5 the bottom row; any other value, neutral included, maps
        /// to the centre.
        /// </summary>
        public static Vector2 Slot(int gear)
        {
            switch (gear)
            {
                case 1:
                    return new Vector2(3f / 28f, 0.12f);
                case -1:
                    return new Vector2(3f / 28f, 0.88f);
                case 2:
                    return new Vector2(0.5f, 0.12f);
                case 3:
                    return new Vector2(0.5f, 0.88f);
                case 4:
                    return new Vector2(25f / 28f, 0.12f);
                case 5:
                    return new Vector2(25f / 28f, 0.88f);
                default:
                    return new Vector2(0.5f, 0.5f);
            }
        }

        /// <summary>
        /// The same driver conditions the pedals use, except that the modal check reads the HUD's
        /// own flag.
        /// </summary>
        private bool CanDrag(VehicleController v) =>
            v != null
            && !_hud.Modal
            && v.Stations.LocalStation == StationId.Driver
            && !v.IsHeldAtBase
            && !v.Systems.IsGameOver
            && !v.Stations.IsFrozen(StationId.Driver);

        public void OnPointerDown(PointerEventData data)
        {
            VehicleController v = VehicleController.Active;
            if (data.button != PointerEventData.InputButton.Left || !CanDrag(v))
                return;
            _dragging = true;
            // The lever starts at the current gear's slot, so a drag continues from where the knob
            // is drawn.
            _lever = Slot(v.Gear.Value);
            // Turning off the drag threshold makes OnDrag follow from the first movement.
            data.useDragThreshold = false;
        }

        public void OnBeginDrag(PointerEventData data) { }

        public void OnDrag(PointerEventData data)
        {
            VehicleController v = VehicleController.Active;
            // Losing driver rights mid-drag drops the drag without committing a gear.
            if (!_dragging || !CanDrag(v))
            {
                Cancel();
                return;
            }
            // A point that cannot be mapped into the gate leaves the lever where it was.
            if (
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)transform,
                    data.position,
                    data.pressEventCamera,
                    out Vector2 local
                )
            )
                return;
            // Converts to gate units with y flipped to grow downward; for example, local (40, -10)
            // gives (0.71, 0.2).
            Vector2 lever = new Vector2(local.x / 56f, -local.y / 50f);
            // Within 0.14 of the middle row the lever is in the neutral corridor. There it slides
            // freely between the outer columns, and neutral is selected at once instead of on
            // release.
            if (Mathf.Abs(lever.y - 0.5f) < 0.14f)
            {
                _lever = new Vector2(Mathf.Clamp(lever.x, 3f / 28f, 25f / 28f), 0.5f);
                v.TrySelectGear(0);
                return;
            }
            // Leaving the corridor locks x to a column, split at 0.31 and 0.69, so the example's
            // 0.71 locks to the right column. While the lever is in a column, x stays locked until
            // it comes back to the corridor.
            if (Mathf.Abs(_lever.y - 0.5f) < 0.14f)
                _lever.x = lever.x < 0.31f ? 3f / 28f : lever.x < 0.69f ? 0.5f : 25f / 28f;
            // The lever stops at the slot rows. The example's 0.2 is kept, and on release it lies
            // nearest gear 4.
            _lever.y = Mathf.Clamp(lever.y, 0.12f, 0.88f);
        }

        /// <summary>
        /// Commits the gear nearest the lever. Pointer up and end drag both call this, and clearing
        /// _dragging first makes the second call a no-op.
        /// </summary>
        private void Finish()
        {
            if (!_dragging)
                return;
            _dragging = false;
            VehicleController v = VehicleController.Active;
            // If driving rights were lost, the drag ends with no gear change and no rejection
            // callback.
            if (!CanDrag(v))
                return;
            int best = 0;
            float bestDistance = float.MaxValue;
            // In the corridor best stays 0. Outside it every gear from -1 to 5 is tried by squared
            // distance, leaving out neutral's centre, so (0.5, 0.36) picks gear 2. On a
            // tie the lower gear wins, because only a strictly closer slot replaces it.
            if (Mathf.Abs(_lever.y - 0.5f) >= 0.14f)
                for (int gear = -1; gear <= 5; gear++)
                {
                    float distance = (Slot(gear) - _lever).sqrMagnitude;
                    if (gear != 0 && distance < bestDistance)
                    {
                        best = gear;
                        bestDistance = distance;
                    }
                }
            // When the vehicle refuses the gear, the rejection callback runs, and the next Refresh
            // draws the knob back at the actual gear.
            if (!v.TrySelectGear(best))
                _rejected?.Invoke();
        }

        /// <summary>
        /// Recolours the slots and places the knob on each call; returns early while no knob has
        /// been given.
        /// </summary>
        public void Refresh(VehicleController v)
        {
            if (_knob == null)
                return;
            // The slot array is indexed gear + 1, so it needs seven entries, with reverse at 0 and
            // fifth at 6. The current gear is lit, and neutral's marker gets its own tint.
            for (int gear = -1; gear <= 5; gear++)
                _slots[gear + 1].color =
                    v.Gear.Value == gear
                        ? GarteTo.Core.Palette.Fire3
                        : gear == 0
        ? GarteTo.Core.Palette.Ice1
        : GarteTo.Core.Palette.Ice2;
            Vector2 l = _dragging ? _lever : Slot(v.Gear.Value);
            // Turns gate units back into pixels, negates y and offsets 4 pixels on each axis: gear
            // 1 at (3/28, 0.12) gives (6 - 4, -6 + 4) = (2, -2).
            _knob.anchoredPosition = new Vector2(Mathf.Round(l.x * 56f) - 4f, -Mathf.Round(l.y * 50f) + 4f);
        }

        /// <summary>
        /// Drops a drag without committing any gear, unlike Finish.
        /// </summary>
        public void Cancel()
        {
            _dragging = false;
        }

        public void OnPointerUp(PointerEventData data)
        {
            Finish();
        }

        public void OnEndDrag(PointerEventData data)
        {
            Finish();
        }

        public void OnCancel(BaseEventData data)
        {
            Cancel();
        }

        private void OnDisable()
        {
            Cancel();
        }
    }

    /// <summary>A pointer overlay over a live slot: a left click raises
    /// Click.</summary>
    public sealed class UiActionSurface : MonoBehaviour, IPointerClickHandler
    {
        public System.Action Click;

        public void OnPointerClick(PointerEventData data)
        {
            // Only left clicks raise Click, and it may have no listeners.
            if (data.button == PointerEventData.InputButton.Left)
                Click?.Invoke();
        }
    }

    /// <summary>
    /// A text label that skips redundant updates: a content change rebuilds
    /// the text mesh, so equal values never touch it.
    /// </summary>
    public sealed class UiLabel
    {
        public readonly TMPro.TextMeshProUGUI Text;
        private string _value;
        /// <summary>
        /// Each write method clears the other's field, so a switch between fixed text and numbers
        /// is never skipped as unchanged.
        /// </summary>
        private string _format;
        /// <summary>
        /// NaN never equals anything, so the first Number call always writes.
        /// </summary>
        private float _a = float.NaN, _b = float.NaN;

        public UiLabel(TMPro.TextMeshProUGUI text)
        {
            Text = text;
        }

        /// <summary>Fixed, localised text.</summary>
        public void Set(string value)
        {
            if (_value == value && _format == null)
                return;
            _value = value;
            _format = null;
            Text.SetText(value);
        }

        /// <summary>A formatted number that changes often (money, days).</summary>
        public void Number(string format, float a, float b = 0f)
        {
            // Skips only when the format and both numbers match. The numbers go to TextMeshPro's
            // formatted SetText rather than into a built string.
            if (_format == format && _a == a && _b == b)
                return;
            _format = format;
            _value = null;
            _a = a;
            _b = b;
            Text.SetText(format, a, b);
        }

        /// <summary>A tint that changes without the text.</summary>
        public void Color(Color color)
        {
            // Compared first so an unchanged tint leaves the graphic untouched.
            if (Text.color != color)
                Text.color = color;
        }

        public void Show(bool show)
        {
            if (Text.gameObject.activeSelf != show)
                Text.gameObject.SetActive(show);
        }
    }

    /// <summary>A track with an inset fill; geometry is cached. The fill's own
    /// top line is a lit accent (one pixel, hidden when empty).</summary>
    public sealed class UiBar
    {
        public readonly RectTransform Root;
        public readonly UnityEngine.UI.Image Track, Fill, Shine;

        private readonly int _width, _height;
        /// <summary>
        /// Last fill width in pixels; -1 makes the first Set write the geometry.
        /// </summary>
        private int _shown = -1;

        public UiBar(UiFactory f, Transform parent, string name, int x, int y, int width, int height)
        {
            _width = width;
            _height = height;
            Track = f.Fill(parent, name, x, y, width, height, UiTheme.Outline);
            Root = Track.rectTransform;
            Fill = f.Fill(Root, "Fill", 1, 1, width - 2, height - 2, UiTheme.Action);
            // A one-pixel line across the top of the fill, parented to it so it follows the fill.
            Shine = f.Fill(Fill.transform, "Highlight", 0, 0, width - 2, 1, UiTheme.Action);
        }

        public void Set(float value, Color fill, Color shine)
        {
            // The width is worked out against the inner width: the track minus its one-pixel
            // border on each side.
            int w = HudFormat.FillWidth(value, _width - 2);
            if (w != _shown)
            {
                _shown = w;
                Fill.rectTransform.sizeDelta = new Vector2(w, _height - 2);
                Shine.rectTransform.sizeDelta = new Vector2(w, 1f);
                // At zero width both images are disabled, so an empty bar shows no accent line.
                Fill.enabled = w > 0;
                Shine.enabled = w > 0;
            }
            // Colours are checked apart from the width, so a tint change alone still applies.
            if (Fill.color != fill)
                Fill.color = fill;
            if (Shine.color != shine)
                Shine.color = shine;
        }
    }

    /// <summary>
    /// Builds the pixel-exact HUD: elements are positioned on the game's
    /// 640x360 pixel grid.
    /// </summary>
    public sealed class UiFactory
    {
        public readonly UiSkin Skin;

        public UiFactory(UiSkin skin)
        {
            Skin = skin;
        }

        /// <summary>Top-left anchored rect, positions in 640x360 pixels.</summary>
        public RectTransform Rect(
            Transform parent,
            string name,
            float x,
            float y,
            float width,
            float height,
            Vector2? anchor = null
        )
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            // The anchor defaults to the parent's top-left. The pivot is always top-left, so x and
            // y place the rect's top-left corner relative to that anchor.
            Vector2 a = anchor ?? new Vector2(0f, 1f);
            r.anchorMin = r.anchorMax = a;
            r.pivot = new Vector2(0f, 1f);
            // y counts down from the top, so it is negated. Positions are rounded to whole pixels,
            // but sizes are used as given; x 180, y 78 gives (180, -78).
            r.anchoredPosition = new Vector2(Mathf.Round(x), -Mathf.Round(y));
            r.sizeDelta = new Vector2(width, height);
            return r;
        }

        public UnityEngine.UI.Image Image(
            Transform parent,
            string name,
            string sprite,
            int x,
            int y,
            int width,
            int height,
            bool sliced = false,
            bool raycast = false
        )
        {
            UnityEngine.UI.Image img = Rect(parent, name, x, y, width, height).gameObject.AddComponent<UnityEngine.UI.Image>();
            img.sprite = Skin.Get(sprite);
            img.type = sliced ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            // Raycast is off by default, so decorative images do not catch the pointer.
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>A flat rectangle in a palette color (sprites tint white).</summary>
        public UnityEngine.UI.Image Fill(
            Transform parent,
            string name,
            int x,
            int y,
            int width,
            int height,
            Color color,
            bool raycast = false
        )
        {
            // With no sprite, Unity UI draws a plain white quad, which the colour tints.
            UnityEngine.UI.Image img = Image(parent, name, null, x, y, width, height, false, raycast);
            img.color = color;
            return img;
        }

        /// <summary>A 9-sliced panel frame.</summary>
        public RectTransform Panel(
            Transform parent,
            string name,
            int x,
            int y,
            int width,
            int height,
            Vector2? anchor = null,
            bool danger = false
        )
        {
            UnityEngine.UI.Image img = Image(
                parent,
                name,
                danger ? "ui_frame_panel_danger_9s" : "ui_frame_panel_9s",
                x,
                y,
                width,
                height,
                true
            );
            // An anchor given here replaces the top-left one after placement, so x and y become
            // offsets from that anchor.
            if (anchor.HasValue)
                img.rectTransform.anchorMin = img.rectTransform.anchorMax = anchor.Value;
            return img.rectTransform;
        }

        /// <summary>A 16x16 role icon.</summary>
        public UnityEngine.UI.Image Icon(Transform parent, string icon, int x, int y, int size = 16)
        {
            return Image(parent, icon, "ui_icon_" + icon, x, y, size, size);
        }

        /// <summary>
        /// Pixel text: 8 and 16 use the small atlas font; 12 and 24 render
        /// from the body font at 16 and 32. The object's height is widened to
        /// a whole glyph cell when the requested height is smaller, keeping
        /// the text vertically centred on the set rect.
        /// </summary>
        public UiLabel Text(
            Transform parent,
            string name,
            string text,
            int x,
            int y,
            int width,
            int height = 12,
            int size = 8,
            Color? color = null,
            TMPro.TextAlignmentOptions align = TMPro.TextAlignmentOptions.MidlineLeft,
            bool wrap = false
        )
        {
            RectTransform r = Rect(parent, name, x, y, width, height);
            TMPro.TextMeshProUGUI t = r.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            bool atlasSize = size == 8 || size == 16;
            t.font = atlasSize ? Skin.Small8 : Skin.Body16;
            // Sizes 8 and 16 keep their size on the small font. Size 12 renders at 16 and 24 at 32
            // on the body font, and any other size goes to the body font unchanged.
            int rendered = atlasSize ? size : size == 24 ? 32 : size == 12 ? 16 : size;
            t.fontSize = rendered;
            // The font's ascent-to-descent span, scaled from its point size to the rendered size
            // and then rounded up to whole pixels.
            float faceHeight = (t.font.faceInfo.ascentLine - t.font.faceInfo.descentLine)
                * rendered
                / t.font.faceInfo.pointSize;
            int glyphCell = Mathf.CeilToInt(faceHeight);
            // If a 12-high label has a 16-pixel cell, it grows to 16 and moves up 2 pixels, so its
            // centre stays where the 12-pixel rect had it.
            if (height < glyphCell)
            {
                r.sizeDelta = new Vector2(width, glyphCell);
                r.anchoredPosition += new Vector2(0f, Mathf.Round((glyphCell - height) * 0.5f));
            }
            t.enableAutoSizing = false;
            t.textWrappingMode = wrap ? TMPro.TextWrappingModes.Normal : TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.alignment = align;
            t.margin = Vector4.zero;
            t.color = color ?? UiTheme.Text;
            t.richText = true;
            t.parseCtrlCharacters = false;
            // Every label made here gets this hook before each text render.
            t.OnPreRenderText += PixelSnapLayout.SnapText;
            UiLabel label = new UiLabel(t);
            // Written through the label so its cache starts in step with the mesh.
            label.Set(text);
            return label;
        }

        /// <summary>A keycap glyph label.</summary>
        public void Key(Transform parent, string key, int x, int y, int width = 16)
        {
            // A 12-high keycap whose glyph is inset 2 pixels on each side.
            UnityEngine.UI.Image cap = Image(parent, "Key " + key, "ui_keycap_9s", x, y, width, 12, true);
            Text(cap.transform, "Glyph", key, 2, 0, width - 4, 11, 8, UiTheme.Outline, TMPro.TextAlignmentOptions.Center);
        }

        /// <summary>A beveled bitmap button.</summary>
        public UiButton Button(
            Transform parent,
            string name,
            string text,
            int x,
            int y,
            int width,
            int height,
            UnityEngine.Events.UnityAction click,
            bool primary = false
        )
        {
            RectTransform r = Rect(parent, name, x, y, width, height);
            // The background gets no sprite here; Configure sets one through the button's state
            // transition.
            UnityEngine.UI.Image bg = r.gameObject.AddComponent<UnityEngine.UI.Image>();
            bg.type = UnityEngine.UI.Image.Type.Sliced;
            // The label sits 5 pixels in, which matches the x that UiButton resets on each state
            // change.
            UiLabel label = Text(
                r,
                "Label",
                text,
                5,
                0,
                width - 10,
                height - 2,
                12,
                primary ? UiTheme.Outline : UiTheme.Text,
                TMPro.TextAlignmentOptions.Center
            );
            // The focus frame extends 2 pixels past every edge and starts hidden; UiButton shows
            // it while the button is selected.
            UnityEngine.UI.Image focus = Image(r, "Focus", "ui_frame_focus_9s", -2, -2, width + 4, height + 4, true);
            focus.gameObject.SetActive(false);
            UiButton button = r.gameObject.AddComponent<UiButton>();
            button.Configure(Skin, bg, label, focus, primary);
            button.onClick.AddListener(click);
            return button;
        }

        /// <summary>A parchment text input, keyboard-navigable.</summary>
        public TMPro.TMP_InputField Input(
            Transform parent,
            string name,
            string value,
            int x,
            int y,
            int width,
            int height,
            int size = 12
        )
        {
            // The frame itself is the raycast target, so a click anywhere on it selects the field.
            UnityEngine.UI.Image bg = Image(parent, name, "ui_frame_input_9s", x, y, width, height, true, true);
            RectTransform area = Rect(bg.transform, "Text Area", 5, 2, width - 10, height - 4);
            // Clips text that scrolls past the inset area.
            area.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
            UiLabel label = Text(area, "Text", "", 0, 0, width - 10, height - 4, size);
            TMPro.TMP_InputField input = bg.gameObject.AddComponent<TMPro.TMP_InputField>();
            input.textViewport = area;
            input.textComponent = label.Text;
            input.targetGraphic = bg;
            // No built-in transition; focus is shown by the overlay frame that UiInputFocus
            // toggles.
            input.transition = UnityEngine.UI.Selectable.Transition.None;
            input.selectionColor = GarteTo.Core.Palette.Ice4;
            input.caretColor = UiTheme.Action;
            input.customCaretColor = true;
            input.caretWidth = 1;
            input.text = value;
            // Created after the text area, so it draws above the text.
            UnityEngine.UI.Image focus = Image(bg.transform, "Input focus", "ui_frame_focus_9s", -2, -2, width + 4, height + 4, true);
            focus.gameObject.SetActive(false);
            bg.gameObject.AddComponent<UiInputFocus>().Frame = focus;
            return input;
        }

        /// <summary>A full-screen tiled dither backdrop that catches the pointer.</summary>
        public UnityEngine.UI.Image Dither(Transform parent, string name)
        {
            // Stretches to fill the parent whatever its size, because the zero offsets replace the
            // 640x360 given here. Raycast is on, so clicks do not reach what lies behind it.
            UnityEngine.UI.Image img = Image(parent, name, "ui_dither_50", 0, 0, 640, 360, false, true);
            img.type = UnityEngine.UI.Image.Type.Tiled;
            RectTransform r = img.rectTransform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            return img;
        }

        /// <summary>
        /// Turns a component's object on/off, touching it only when the state
        /// changes.
        /// </summary>
        public static void Show(Component c, bool show)
        {
            if (c.gameObject.activeSelf != show)
                c.gameObject.SetActive(show);
        }

        /// <summary>Keyboard/gamepad grid wiring.</summary>
        public static void Navigate(
            UnityEngine.UI.Selectable from,
            UnityEngine.UI.Selectable up,
            UnityEngine.UI.Selectable down,
            UnityEngine.UI.Selectable left = null,
            UnityEngine.UI.Selectable right = null
        )
        {
            // Explicit mode: a null neighbour means no move in that direction.
            from.navigation = new UnityEngine.UI.Navigation
            {
                mode = UnityEngine.UI.Navigation.Mode.Explicit,
                selectOnUp = up,
                selectOnDown = down,
                selectOnLeft = left,
                selectOnRight = right,
            };
        }
    }

    /// <summary>Keyboard focus cue for a parchment input: overlay frame only
    /// (the base frame never changes), the same rule buttons use.</summary>
    public sealed class UiInputFocus : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler,
        UnityEngine.EventSystems.IDeselectHandler
    {
        public UnityEngine.UI.Image Frame;

        public void OnSelect(UnityEngine.EventSystems.BaseEventData data)
        {
            if (Frame != null)
                Frame.gameObject.SetActive(true);
        }

        public void OnDeselect(UnityEngine.EventSystems.BaseEventData data)
        {
            if (Frame != null)
                Frame.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the frame on disable, so a re-enabled field does not show it before it is
        /// selected.
        /// </summary>
        private void OnDisable()
        {
            if (Frame != null)
                Frame.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Pixel-art button whose pressed and disabled states are carried by its
    /// own sprites, with no programmatic tint, and a focus frame overlay
    /// shown while it is selected.
    /// </summary>
    public sealed class UiButton : UnityEngine.UI.Button
    {
        private UiSkin _skin;
        private UnityEngine.UI.Image _image;
        private UnityEngine.UI.Image _focus;
        private bool _primary;
        /// <summary>
        /// Forces the disabled sprite and label colour while the button stays interactable.
        /// </summary>
        private bool _disabledLook;
        private float _labelY;
        public UiLabel Label { get; private set; }

        public void Configure(UiSkin skin, UnityEngine.UI.Image image, UiLabel label, UnityEngine.UI.Image focus, bool primary)
        {
            _skin = skin;
            _image = image;
            Label = label;
            _labelY = label.Text.rectTransform.anchoredPosition.y;
            _focus = focus;
            _primary = primary;
            base.targetGraphic = image;
            base.transition = UnityEngine.UI.Selectable.Transition.None;
            Refresh();
        }

        public void DisabledLook(bool disabled)
        {
            if (_disabledLook == disabled)
                return;
            _disabledLook = disabled;
            Refresh();
        }

        private void Refresh()
        {
            // Applies the look for the current state at once, with no animation.
            DoStateTransition(currentSelectionState, true);
        }

        protected override void DoStateTransition(UnityEngine.UI.Selectable.SelectionState state, bool instant)
        {
            // The base class can run a transition before Configure, for instance when the
            // component is first enabled. Nothing is drawn until both the skin and the image are
            // set.
            if (_skin == null || _image == null)
                return;
            bool pressed = state == UnityEngine.UI.Selectable.SelectionState.Pressed;
            bool disabled = state == UnityEngine.UI.Selectable.SelectionState.Disabled || _disabledLook;
            string sprite = disabled
                ? "ui_btn_disabled_9s"
                : _primary
        ? pressed ? "ui_btn_primary_pressed_9s" : "ui_btn_primary_9s"
        : pressed ? "ui_btn_pressed_9s" : "ui_btn_9s";
            _image.sprite = _skin.Get(sprite);
            Label.Color(disabled
                ? GarteTo.Core.Palette.Dusk3
                : _primary ? UiTheme.Outline : UiTheme.Text);
            // A press drops the label one pixel from where the factory centred it, and x stays at the factory's 5.
            Label.Text.rectTransform.anchoredPosition = new Vector2(5, _labelY - (pressed ? 1 : 0));
        }

        public override void OnSelect(UnityEngine.EventSystems.BaseEventData data)
        {
            base.OnSelect(data);
            if (_focus != null)
                _focus.gameObject.SetActive(true);
        }

        public override void OnDeselect(UnityEngine.EventSystems.BaseEventData data)
        {
            base.OnDeselect(data);
            if (_focus != null)
                _focus.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the focus frame on disable, so a re-enabled button does not show it before it is
        /// selected.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            if (_focus != null)
                _focus.gameObject.SetActive(false);
        }
    }
}
