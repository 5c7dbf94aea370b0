/*
 * Turns a SurfaceType into driving coefficients and a display name, with SurfaceTag marking
 * colliders. Any type without its own case, Snow included, gets the middle values
 * 0.25/0.25/1.00/0.25.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
	public readonly struct SurfaceModel
	{
		public readonly float Grip, Drag, SpeedMultiplier, SteerControl;

		private SurfaceModel(float grip, float drag, float speedMultiplier, float steerControl)
		{
			Grip = grip; Drag = drag; SpeedMultiplier = speedMultiplier; SteerControl = steerControl;
		}

		/// <summary>
		/// Ice is the outlier: grip 0.03 and steer 0.06 against 0.30 for packed snow.
		/// </summary>
		public static SurfaceModel Get(SurfaceType type) => type switch
		{
			SurfaceType.Packed => new(0.30f, 0.15f, 1.10f, 0.30f),
			SurfaceType.Deep => new(0.30f, 1.20f, 0.60f, 0.20f),
			SurfaceType.Ice => new(0.03f, 0.05f, 1.10f, 0.06f),
			SurfaceType.Metal => new(0.30f, 0.15f, 1.10f, 0.30f),
			_ => new(0.25f, 0.25f, 1.00f, 0.25f),
		};

		public static string Title(SurfaceType type) => type switch
		{
			SurfaceType.Packed => "наст",
			SurfaceType.Deep => "глубокий снег",
			SurfaceType.Ice => "ЛЁД",
			SurfaceType.Metal => "металл",
			_ => "снег",
		};
	}

	public sealed class SurfaceTag : MonoBehaviour
	{
		public SurfaceType Type;

		/// <summary>
		/// Untagged or null colliders count as Snow.
		/// </summary>
		public static SurfaceType Of(Collider collider) =>
			collider != null && collider.TryGetComponent(out SurfaceTag tag) ? tag.Type : SurfaceType.Snow;
	}
}
