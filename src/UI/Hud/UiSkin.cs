/*
 * Holds the HUD's fonts and its sliced sprite atlas in one editable asset, and serves sprites by
 * name from a lookup built on first use. A static class beside it fixes the 640x360 canvas, the
 * margin, the colour roles mapped onto Palette entries, and the crew-slot icon names. After the
 * asset is enabled, the first Get rebuilds the lookup from Sprites.
 */
using System.Collections.Generic;
using GarteTo.Core;
using TMPro;
using UnityEngine;

namespace GarteTo.UI.Hud
{
	/// <summary>
	/// The asset table the HUD reads from. One per game, held by HudRoot.
	/// Every font and sprite the HUD uses is named here, so
	/// swapping the art means editing one asset.
	/// </summary>
	[CreateAssetMenu(menuName = "GarteTo/UI Skin")]
	public sealed class UiSkin : ScriptableObject
	{
		/// <summary>The one small face — counts, keys, rivets, the time.</summary>
		public TMP_FontAsset Small8;
		/// <summary>Body font at 12.</summary>
		public TMP_FontAsset Body12;
		/// <summary>Body font at 16.</summary>
		public TMP_FontAsset Body16;

		/// <summary>
		/// The sprite atlas, sliced: every sprite in the UI texture lives here.
		/// The HUD finds sprites by name, so this is the one place the art files meet the code.
		/// </summary>
		public Sprite[] Sprites;

		/// <summary>
		/// Name-to-sprite cache. Null means it is not built yet.
		/// </summary>
		private Dictionary<string, Sprite> _sprites;

		/// <summary>A sprite by name. Null when the name is empty or not in the atlas.</summary>
		public Sprite Get(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			if (_sprites == null)
			{
				_sprites = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);
				// Null entries are skipped. If two sprites share a name, the later one in the
				// array wins. The comparer is ordinal, so case matters: "Lamp" does not find
				// "lamp".
				foreach (Sprite s in Sprites) if (s != null) _sprites[s.name] = s;
			}
			return _sprites.TryGetValue(name, out Sprite found) ? found : null;
		}

		private void OnEnable() => _sprites = null;  // lookup is rebuilt on next use
	}

	/// <summary>
	/// HUD layout and colour constants: 640x360 canvas, 8px outer margin.
	/// </summary>
	public static class UiTheme
	{
		public const int Width = 640, Height = 360, Margin = 8;
		public static Color Outline => Palette.Ice0;
		public static Color Panel => Palette.Ice2;
		public static Color Text => Palette.Ice8;
		public static Color Secondary => Palette.Ice6;
		public static Color Action => Palette.Fire6;
		public const float BarrelHot = 140;

		/// <summary>Crew slot icons on the vehicle, left to right.</summary>
		public static readonly string[] VehicleIcons = { "driver", "gunner", "shooter", "collector" };
		/// <summary>Crew slot icons at the base, left to right.</summary>
		public static readonly string[] BaseIcons = { "lamp", "gunner", "shooter", "crate" };
	}
}
