/*
 * Lets the player drag a gear lever through an H-shaped gate drawn in 56 × 50 px, tracking the
 * lever in gate coordinates from 0 to 1. A left press starts the drag from the current gear's
 * slot. Each drag step maps the pointer into the gate and snaps it to the neutral rail or to one
 * column. Releasing picks the nearest gear and calls the rejection callback if the vehicle refuses
 * it. Refresh, called from outside, colours the slots and places the knob. UiActionSurface
 * forwards left clicks to a plain callback.
 */
using GarteTo.Controls;
using GarteTo.Core;
using GarteTo.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarteTo.UI.Hud
{
    // Gear lever dragged through an H-pattern gate. Crossing the neutral rail selects neutral;
    // releasing off the rail commits the nearest gear, and a refused gear raises the rejection callback.
    public sealed class GearGate : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ICancelHandler
    {
        private HudRoot _hud;
        private RectTransform _knob;
        /// <summary>
        /// Indexed by gear + 1, so it needs one entry for each gear from Reverse to TopGear.
        /// </summary>
        private Image[] _slots;
        private System.Action _rejected;
        private Vector2 _lever;                     // gate coordinates, 0…1 both ways
        private bool _dragging;

        public void Initialize(HudRoot hud, RectTransform knob, Image[] slots, System.Action rejected)
        {
            _hud = hud;
            _knob = knob;
            _slots = slots;
            _rejected = rejected;
        }

        /// <summary>
        /// Gate positions for each gear. The outer columns sit at 6 px and 50 px of the 56-px
        /// width, and the rows at 6 px and 44 px of the 50-px height. Reverse is top-left, 1 and 2
        /// are the middle column, and 3 and 4 are the right column. Any other value, neutral
        /// included, maps to the centre.
        /// </summary>
        public static Vector2 Slot(int gear) => gear switch
        {
            -1 => new Vector2(3f / 28f, 0.12f),
            1 => new Vector2(0.5f, 0.12f),
            2 => new Vector2(0.5f, 0.88f),
            3 => new Vector2(25f / 28f, 0.12f),
            4 => new Vector2(25f / 28f, 0.88f),
            _ => new Vector2(0.5f, 0.5f),
        };

        /// <summary>
        /// Rechecked on every drag step and again at release, so losing the driver seat, a modal
        /// opening, a freeze or game over drops the drag mid-way.
        /// </summary>
        private bool CanDrag(VehicleController v)
            => v != null && !_hud.Modal && v.Stations.LocalStation == StationId.Driver && !v.IsHeldAtBase &&
               !v.Systems.IsGameOver && !v.Stations.IsFrozen(StationId.Driver);

        public void OnPointerDown(PointerEventData data)
        {
            var v = VehicleController.Active;
            // Only a left press on an eligible vehicle starts a drag; anything else is ignored.
            if (data.button != PointerEventData.InputButton.Left || !CanDrag(v))
            {
                return;
            }
            _dragging = true;
            // Starts from the current gear's slot so the knob does not jump on press.
            _lever = Slot(v.Gear.Value);
            // No drag threshold: the lever follows from the first pixel.
            data.useDragThreshold = false;
        }

        /// <summary>
        /// Nothing to do here: the drag is already set up in OnPointerDown.
        /// </summary>
        public void OnBeginDrag(PointerEventData data) { }

        public void OnDrag(PointerEventData data)
        {
            var v = VehicleController.Active;
            if (!_dragging || !CanDrag(v))
            {
                Cancel();
                return;
            }
            // If the pointer cannot be mapped into the gate, the lever keeps its last position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)transform, data.position, data.pressEventCamera, out var p))
            {
                return;
            }
            // The gate is 56 wide and 50 tall, measured down from its top-left corner.
            Vector2 local = new Vector2(p.x / 56f, -p.y / 50f);
            // The rail band is 0.36 to 0.64 of the height, which is 18 to 32 px down the gate.
            if (Mathf.Abs(local.y - 0.5f) < 0.14f)
            {
                // Over the neutral rail: the lever springs to it and neutral is selected.
                _lever = new Vector2(Mathf.Clamp(local.x, 3f / 28f, 25f / 28f), 0.5f);
                // Neutral is requested during the drag itself, not at release, and the result is
                // not checked.
                v.TrySelectGear(ManualTransmission.Neutral);
            }
            else
            {
                // A column is chosen only at the moment of leaving the rail, with splits at 0.31
                // and 0.69 (about 17 px and 39 px). After that, x stays fixed, so the lever can
                // change columns only by going back through the rail.
                if (Mathf.Abs(_lever.y - 0.5f) < 0.14f)
                {
                    // Leaving the rail picks the nearest column.
                    _lever.x = local.x < 0.31f ? 3f / 28f : local.x < 0.69f ? 0.5f : 25f / 28f;
                }
                // The left column is capped at the rail, 0.5, because it has only the top reverse
                // slot; the other columns reach down to 0.88.
                _lever.y = Mathf.Clamp(local.y, 0.12f, _lever.x < 0.3f ? 0.5f : 0.88f);
            }
        }

        private void Finish()
        {
            // Both pointer-up and end-drag call Finish; the flag makes the second call do nothing.
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            var v = VehicleController.Active;
            // If the driver is no longer allowed to shift, the drag ends without selecting
            // anything.
            if (!CanDrag(v))
            {
                return;
            }
            // Snap to the nearest gear; a lever left on the rail stays neutral.
            int gear = ManualTransmission.Neutral;
            if (Mathf.Abs(_lever.y - 0.5f) >= 0.14f)
            {
                float best = float.MaxValue;
                // Neutral is skipped and the smallest squared distance wins, with ties going to
                // the lower gear. For example, a lever at (0.5, 0.8) is 0.0064 from gear 2 and
                // 0.4624 from gear 1, so gear 2 is chosen.
                for (int g = ManualTransmission.Reverse; g <= ManualTransmission.TopGear; g++)
                {
                    float d = (Slot(g) - _lever).sqrMagnitude;
                    if (g != ManualTransmission.Neutral && d < best) { best = d; gear = g; }
                }
            }
            // On refusal the drag is already over, so the next Refresh draws the knob back at the
            // vehicle's actual gear.
            if (!v.TrySelectGear(gear))
            {
                _rejected?.Invoke();
            }
        }

        public void Refresh(VehicleController v)
        {
            // Does nothing until Initialize has supplied a knob.
            if (_knob == null)
            {
                return;
            }
            for (int g = ManualTransmission.Reverse; g <= ManualTransmission.TopGear; g++)
            {
                // The engaged gear is highlighted, neutral's slot has its own colour, and the
                // other gears share a dimmer one.
                _slots[g + 1].color = v.Gear.Value == g ? Palette.Fire3 : g == ManualTransmission.Neutral ? Palette.Ice1 : Palette.Ice2;
            }
            var at = _dragging ? _lever : Slot(v.Gear.Value);
            // Converts gate coordinates to pixels, rounded and offset by 4 px on each axis. For
            // example, gear 1 at (0.5, 0.12) gives (28 − 4, −6 + 4) = (24, −2).
            _knob.anchoredPosition = new Vector2(Mathf.Round(at.x * 56f) - 4f, -Mathf.Round(at.y * 50f) + 4f);
        }

        /// <summary>
        /// Only drops the drag; a neutral already selected while crossing the rail stays selected.
        /// </summary>
        public void Cancel() => _dragging = false;

        public void OnPointerUp(PointerEventData data) => Finish();
        public void OnEndDrag(PointerEventData data) => Finish();
        public void OnCancel(BaseEventData data) => Cancel();
        /// <summary>
        /// Disabling the gate mid-drag ends the drag so a later release does not shift gears.
        /// </summary>
        private void OnDisable() => Cancel();
    }

    // A surface that reports left clicks.
    public sealed class UiActionSurface : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// A null value means clicks are ignored.
        /// </summary>
        public System.Action Click;

        public void OnPointerClick(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left)
            {
                Click?.Invoke();
            }
        }
    }
}
