// Stand-in for TextMeshPro's text graphic, written for this project: it holds its text; nothing is drawn.
namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
