using UnityEngine;

namespace GarteTo.Rendering
{
    /// <summary>
    /// Escala entera y tamaño lógico del render target a partir del tamaño de la pantalla.
    /// La razón de aspecto lógica se limita entre MinAspect y MaxAspect.
    /// </summary>
    public static class PixelScale
    {
        public const int BaseWidth = 640;
        public const int BaseHeight = 360;

        public const int Margin = 1;
        public const float MinAspect = 16f / 10f;
        public const float MaxAspect = 24f / 10f;

        public static int ComputeScale(int screenWidth, int screenHeight)
        {
            return Mathf.Max(1, Mathf.Min(screenWidth / BaseWidth, screenHeight / BaseHeight));
        }

        /// <summary>Tamaño lógico del target para esa pantalla: lo que ocupa dividido por la escala,
        /// redondeado hacia arriba para cubrirla entera, con la razón de aspecto limitada.</summary>
        public static Vector2Int ComputeLowRes(int screenWidth, int screenHeight, int scale)
        {
            int lowWidth = Mathf.CeilToInt((float)screenWidth / scale);
            int lowHeight = Mathf.CeilToInt((float)screenHeight / scale);
            float aspect = (float)lowWidth / lowHeight;
            if (aspect > MaxAspect) lowWidth = Mathf.CeilToInt(lowHeight * MaxAspect);
            else if (aspect < MinAspect) lowHeight = Mathf.CeilToInt(lowWidth / MinAspect);
            return new Vector2Int(lowWidth, lowHeight);
        }
    }
}
