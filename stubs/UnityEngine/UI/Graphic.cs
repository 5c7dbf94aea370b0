// Stand-in for UnityEngine.UI graphics and controls, written for this project: nothing is drawn;
// a graphic holds its colour and what it shows on a RectTransform, and the controls take the
// pointer events the EventSystem stand-in sends (a button clicks).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Draws nothing: Selectable folds its pointer and selection flags into one state for
    /// DoStateTransition, and Button invokes onClick on left clicks.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    /// <summary>A control that can be selected and pressed; its state drives DoStateTransition.</summary>
    public class Selectable : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }

        bool m_Interactable = true, m_Down, m_Over, m_Selected;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get => m_Interactable; set { m_Interactable = value; Evaluate(); } }

        protected SelectionState currentSelectionState
            => !m_Interactable ? SelectionState.Disabled : m_Down ? SelectionState.Pressed
             : m_Selected ? SelectionState.Selected : m_Over ? SelectionState.Highlighted : SelectionState.Normal;

        void Evaluate() => DoStateTransition(currentSelectionState, false);
        /// <summary>
        /// Empty here, so no tint, sprite swap or animation happens; in uGUI the base class applies
        /// the transition to targetGraphic.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }
        protected virtual void OnEnable() => Evaluate();
        protected virtual void OnDisable() { m_Down = m_Over = false; Evaluate(); }

        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// Unlike uGUI, which reacts only to the left button and can select the object, this sets
        /// the pressed flag for any button.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (!m_Interactable) return; m_Down = true; Evaluate(); }
        public virtual void OnPointerUp(PointerEventData eventData) { m_Down = false; Evaluate(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_Over = true; Evaluate(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Over = false; Evaluate(); }
        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; Evaluate(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; Evaluate(); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }
}
