// Stand-in for UnityEngine.EventSystems, written for this project: each frame the current event
// system reads the mouse of the Input System stand-in, finds the topmost raycast target under it
// (graphics on active canvases with a GraphicRaycaster, by canvas order then hierarchy order), and
// sends enter/exit, down/up/click and drag events to the nearest handler up the hierarchy, as
// uGUI does. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public virtual void Reset() { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool useDragThreshold { get; set; } = true;
        /// <summary>
        /// This is always null, even for a canvas rendered by a camera; Unity gives the camera of
        /// the press raycast, which is null only for overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        GameObject m_Selected;
        PointerEventData m_Pointer;
        bool m_Down;

        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject => m_Selected;

        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selected == selected) return;
            var data = new BaseEventData(this);
            if (m_Selected != null) Send<IDeselectHandler>(m_Selected, h => h.OnDeselect(data));
            m_Selected = selected;
            if (selected != null) Send<ISelectHandler>(selected, h => h.OnSelect(data));
        }

        /// <summary>The raycast targets under the pointer, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            var hits = new List<(Graphic g, int order, string path)>();
            foreach (var graphic in FindObjectsByType<Graphic>())
            {
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget) continue;
                var canvas = graphic.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled || canvas.GetComponent<GraphicRaycaster>() == null) continue;
                if (!graphic.rectTransform.ScreenRect.Contains(eventData.position)) continue;
                hits.Add((graphic, canvas.sortingOrder, graphic.rectTransform.HierarchyPath));
            }
            foreach (var hit in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.path, System.StringComparer.Ordinal))
                raycastResults.Add(new RaycastResult { gameObject = hit.g.gameObject });
        }

        void Update()
        {
            var mouse = Mouse.current;
            if (mouse == null || current != this) return;
            m_Pointer ??= new PointerEventData(this) { button = PointerEventData.InputButton.Left };
            var p = m_Pointer;
            p.position = mouse.position.ReadValue();
            var hits = new List<RaycastResult>();
            RaycastAll(p, hits);
            var over = hits.Count > 0 ? hits[0].gameObject : null;

            var enter = Handler<IPointerEnterHandler>(over);
            if (p.pointerEnter != enter)
            {
                if (p.pointerEnter != null) Send<IPointerExitHandler>(p.pointerEnter, h => h.OnPointerExit(p));
                p.pointerEnter = enter;
                if (enter != null) Send<IPointerEnterHandler>(enter, h => h.OnPointerEnter(p));
            }

            bool down = mouse.leftButton.isPressed;
            if (down && !m_Down)
            {
                p.pointerPress = Handler<IPointerDownHandler>(over) ?? Handler<IPointerClickHandler>(over);
                if (p.pointerPress != null) Send<IPointerDownHandler>(p.pointerPress, h => h.OnPointerDown(p));
                p.pointerDrag = Handler<IDragHandler>(over);
                // OnBeginDrag is sent as soon as the button is pressed; uGUI waits until the
                // pointer passes the drag threshold when useDragThreshold is set.
                if (p.pointerDrag != null) Send<IBeginDragHandler>(p.pointerDrag, h => h.OnBeginDrag(p));
                var select = Handler<ISelectHandler>(over);
                // Pressing over nothing selectable leaves the selection as it was; uGUI clears it.
                if (select != null) SetSelectedGameObject(select);
            }
            else if (down && p.pointerDrag != null) Send<IDragHandler>(p.pointerDrag, h => h.OnDrag(p));
            else if (!down && m_Down)
            {
                if (p.pointerPress != null)
                {
                    Send<IPointerUpHandler>(p.pointerPress, h => h.OnPointerUp(p));
                    if (Handler<IPointerClickHandler>(over) == p.pointerPress) Send<IPointerClickHandler>(p.pointerPress, h => h.OnPointerClick(p));
                }
                if (p.pointerDrag != null) Send<IEndDragHandler>(p.pointerDrag, h => h.OnEndDrag(p));
                p.pointerPress = p.pointerDrag = null;
            }
            m_Down = down;
        }

        /// <summary>The nearest object, from the one given up its parents, with an enabled handler of the kind.</summary>
        static GameObject Handler<T>(GameObject start) where T : class
        {
            for (var t = start != null ? start.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<T>())
                    if (c is Behaviour b && b.isActiveAndEnabled) return t.gameObject;
            return null;
        }

        static void Send<T>(GameObject target, System.Action<T> call) where T : class
        {
            foreach (var c in target.GetComponents<T>())
                if (c is Behaviour b && b.isActiveAndEnabled) call(c);
        }
    }
}
