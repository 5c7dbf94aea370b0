// Stand-in for UnityEngine.RectTransform, written for this project: a transform with the anchors,
// pivot, size and offset that UI layout reads and sets, and the screen rectangle they give inside
// the parent's (a canvas's own rectangle is the screen in canvas units).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        Canvas OwnCanvas => GetComponent<Canvas>();
        Vector2 CanvasSize
        {
            get { float s = Mathf.Max(0.0001f, OwnCanvas != null ? OwnCanvas.scaleFactor : 1f); return new Vector2(Screen.width / s, Screen.height / s); }
        }

        /// <summary>The rectangle in the parent's space (origin at the parent's bottom-left), in canvas units.</summary>
        Rect InParent
        {
            get
            {
                if (OwnCanvas != null || !(parent is RectTransform p)) return new Rect(Vector2.zero, CanvasSize);
                Vector2 size = p.rect.size;
                Vector2 min = Vector2.Scale(anchorMin, size), max = Vector2.Scale(anchorMax, size);
                Vector2 s = max - min + sizeDelta;
                Vector2 origin = min + Vector2.Scale(max - min, pivot) + anchoredPosition - Vector2.Scale(s, pivot);
                return new Rect(origin, s);
            }
        }

        /// <summary>The rectangle in its own space, with the pivot at the origin.</summary>
        public Rect rect { get { var r = InParent; return new Rect(-Vector2.Scale(r.size, pivot), r.size); } }

        /// <summary>Screen pixels, origin bottom-left (as the pointer reports them).</summary>
        internal Rect ScreenRect
        {
            get
            {
                var r = InParent;
                if (OwnCanvas != null || !(parent is RectTransform p)) { float s = OwnCanvas != null ? OwnCanvas.scaleFactor : 1f; return new Rect(0f, 0f, r.width * s, r.height * s); }
                var parentRect = p.ScreenRect;
                float scale = parentRect.width / Mathf.Max(0.0001f, p.InParent.width);
                return new Rect(parentRect.x + r.x * scale, parentRect.y + r.y * scale, r.width * scale, r.height * scale);
            }
        }

        /// <summary>Drawing order among UI: a later path in a depth-first walk of the tree is on top.</summary>
        internal string HierarchyPath
        {
            get
            {
                var path = "";
                for (Transform t = this; t != null; t = t.parent) path = t.GetSiblingIndex().ToString("D5") + "." + path;
                return path;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var screen = rect.ScreenRect;
            var own = rect.rect;
            float scale = screen.width / Mathf.Max(0.0001f, own.width);
            localPoint = own.min + (screenPoint - screen.min) / Mathf.Max(0.0001f, scale);
            return true;
        }
    }
}
