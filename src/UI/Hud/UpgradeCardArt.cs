/*
 * Cuts twelve card illustrations out of one texture on the first Get and keeps them in a static
 * array indexed by the upgrade's byte value. The rectangles list gives each sprite's pixel area in
 * the texture.
 */
using GarteTo.Gameplay;
using UnityEngine;

namespace GarteTo.UI.Hud
{
    /// <summary>Card illustrations cut from one atlas texture, one sprite per upgrade.</summary>
    internal static class UpgradeCardArt
    {
        private static Sprite[] _sprites;

        /// <summary>The illustration for an upgrade. Null when the atlas texture is missing.</summary>
        public static Sprite Get(UpgradeId id)
        {
            if (_sprites == null)
            {
                Texture2D atlas = Resources.Load<Texture2D>("UI/upgrade-art-v1");
                // The cache stays null here, so the load is tried again on every call until the
                // texture exists.
                if (atlas == null) return null;
                _sprites = new Sprite[UpgradeCatalog.Count];
                for (int i = 0; i < _sprites.Length; i++)
                {
                    Rect area = AtlasV1Rects[i];
                    // Centre pivot, 16 pixels per unit, and a full-rect mesh, so each sprite is a
                    // plain quad over its rectangle.
                    _sprites[i] = Sprite.Create(atlas, area, new Vector2(0.5f, 0.5f), 16f, 0, SpriteMeshType.FullRect);
                    _sprites[i].name = "Upgrade " + (UpgradeId)i;
                }
            }
            // Valid ids are 0 to 11; UpgradeChoiceView checks raw < 12 before calling.
            return _sprites[(byte)id];
        }

        /// <summary>
        /// One rectangle per UpgradeId byte value, in order, as x, y, width and height in texture
        /// pixels. Unity measures y from the bottom, so the rows at y near 733 are the top band.
        /// </summary>
        private static readonly Rect[] AtlasV1Rects =
        {
            new Rect(31f, 733f, 301f, 338f),
            new Rect(378f, 752f, 332f, 297f),
            new Rect(731f, 756f, 348f, 299f),
            new Rect(1108f, 733f, 318f, 343f),
            new Rect(31f, 398f, 328f, 313f),
            new Rect(383f, 402f, 323f, 290f),
            new Rect(732f, 384f, 342f, 329f),
            new Rect(1102f, 406f, 329f, 295f),
            new Rect(94f, 20f, 195f, 369f),
            new Rect(382f, 28f, 326f, 353f),
            new Rect(736f, 27f, 334f, 349f),
            new Rect(1110f, 14f, 309f, 376f),
        };
    }
}
