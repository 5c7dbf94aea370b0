// Stand-in for uGUI's canvas parts, sprites and scriptable assets, written for this project:
// canvases hold their order and scale factor; a sprite is a named rectangle of a texture; nothing
// is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => new Sprite { texture = texture, rect = rect };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var asset = (T)Activator.CreateInstance(typeof(T));
            asset.GetType().GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.Invoke(asset, null);
            return asset;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        /// <summary>A constant-pixel-size scaler writes its factor to its canvas each frame.</summary>
        void Update()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null && uiScaleMode == ScaleMode.ConstantPixelSize) canvas.scaleFactor = scaleFactor;
        }
    }

    public sealed class GraphicRaycaster : Behaviour { }

    /// <summary>Clips its children's drawing to its rect; nothing is drawn here.</summary>
    public sealed class RectMask2D : Behaviour { }

    /// <summary>Sizes its RectTransform to keep an aspect ratio; with EnvelopeParent it covers the parent.</summary>
    public sealed class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}

namespace UnityEngine
{
    /// <summary>Alpha and interaction for a subtree; the EventSystem stand-in skips graphics under a group that blocks raycasts.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
