// Stand-in for UnityEngine.UI graphics, written for this project: nothing is drawn; a graphic
// holds its colour and what it shows, on a RectTransform.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
