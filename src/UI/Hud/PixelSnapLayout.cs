/*
 * Rounds the vertices of a TextMeshPro text mesh to whole-pixel positions so pixel-art glyphs are
 * not drawn between pixels.
 */
using GarteTo.Core;
using TMPro;
using UnityEngine;

namespace GarteTo.UI.Hud
{
    /// <summary>Snaps every vertex of the generated text mesh to whole pixels.</summary>
    public static class PixelSnapLayout
    {
        public static void SnapText(TMP_TextInfo text)
        {
            for (int m = 0; m < text.meshInfo.Length; m++)
            {
                // TMP_MeshInfo is a struct, but its vertices array is shared, so writes through
                // this copy still change the text's mesh data.
                TMP_MeshInfo meshInfo = text.meshInfo[m];
                for (int v = 0; v < meshInfo.vertexCount; v++)
                {
                    Vector3 value = meshInfo.vertices[v];
                    // Adding 0.5 before flooring rounds halves upward: 3.5 becomes 4 and -2.5
                    // becomes -2.
                    value.x = Mathf.Floor(value.x + 0.5f);
                    value.y = Mathf.Floor(value.y + 0.5f);
                    meshInfo.vertices[v] = value;
                }
            }
        }
    }
}
