using GarteTo.Rendering;
using UnityEngine;

namespace GarteTo.Gameplay
{
	// Persistent tracks: the active vehicle's rear wheels leave marks in the
	// snow until the run or the day changes. The part of the grid around the
	// focus is uploaded as a window texture for the terrain shader.
	[DefaultExecutionOrder(1050)]
	public sealed class SnowTracks : MonoBehaviour
	{
		public static SnowTracks Instance { get; private set; }
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics() => Instance = null;
		public TrackGrid Grid { get; private set; }

		[SerializeField] private float worldSize = 512f;
		[SerializeField] private float texel = 0.25f;       // 2048²
		[SerializeField] private int windowCells = 384;     // 96 m around the focus
		[SerializeField] private float trackHalfWidth = 0.28f;

		private Texture2D _window;
		private byte[] _windowBytes;
		private Vector2Int _windowOrigin = new(int.MinValue, int.MinValue);
		private bool _dirty = true;
		private int _run = -1;
		private static readonly int TextureId = Shader.PropertyToID("_SnowTrackTex");
		private static readonly int WindowId = Shader.PropertyToID("_SnowTrackWindow");
		// Local body points under the rear wheels, on the snow plane.
		private static readonly Vector3[] s_RearTracks =
		{
			new(-1.3f, 0f, -3.25f), new(1.3f, 0f, -3.25f)
		};
		// Four samples ahead of the front wheels, used to tell whether the
		// vehicle is driving into existing tracks.
		private static readonly Vector3[] s_FrontSamples =
		{
			new(-1.3f, 0f, 3.7f), new(1.3f, 0f, 3.7f),
			new(-1.3f, 0f, 3.2f), new(1.3f, 0f, 3.2f)
		};

		private void Awake()
		{
			Instance = this;
			Grid = new TrackGrid(worldSize, texel);
			_window = new Texture2D(windowCells, windowCells, TextureFormat.R8, false, true)
			{
				name = "SnowTrackWindow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
			};
			_windowBytes = new byte[windowCells * windowCells];
			Shader.SetGlobalTexture(TextureId, _window);
		}

		private void OnDestroy()
		{
			if (Instance == this) Instance = null;
			if (_window != null) Destroy(_window);
		}

		public int TrackedAhead(Transform vehicle)
		{
			int count = 0;
			foreach (var local in s_FrontSamples)
			{
				Vector3 w = vehicle.TransformPoint(local);
				if (Grid.IsTracked(w.x, w.z)) count++;
			}
			return count;
		}

		private void LateUpdate()
		{
			var vehicle = VehicleController.Active;
			if (vehicle != null) StampVehicle(vehicle);
			UpdateWindow();
		}

		private Vector3[] _lastRear;

		private void StampVehicle(VehicleController vehicle)
		{
			var cycle = GameCycle.Instance;

			// New run / new day: old marks are wiped.
			int run = vehicle.Systems.Run.Value * 1000 + (cycle != null ? cycle.Day.Value : 0);
			if (run != _run)
			{
				_run = run;
				Grid.Clear();
				_lastRear = null;
				_dirty = true;
			}
			if (_lastRear == null) _lastRear = new Vector3[s_RearTracks.Length];
			// Ice and metal keep no tracks.
			bool holds = vehicle.NetSurface.Value != SurfaceType.Ice
						 && vehicle.NetSurface.Value != SurfaceType.Metal;

			// Each rear wheel stamps its own segment: from where it was to
			// where it is.
			for (int t = 0; t < s_RearTracks.Length; t++)
			{
				Vector3 now = vehicle.transform.TransformPoint(s_RearTracks[t]);
				now.y = 0f;
				Vector3 before = _lastRear[t];
				float sq = (now - before).sqrMagnitude;
				// A jump of three metres or more (respawn, teleport) must not
				// lay a line across the stage.
				bool valid = before != Vector3.zero && sq < 9f;
				if (holds && valid && sq > 0.0025f)
				{
					Grid.Stamp(new Vector2(before.x, before.z), new Vector2(now.x, now.z), trackHalfWidth);
					_dirty = true;
				}
				if (!valid || sq > 0.0025f) _lastRear[t] = now;
			}
		}

		private void UpdateWindow()
		{
			var rig = PixelPerfectRig.Instance;
			Vector3 focus = rig != null ? rig.FocusPoint : Vector3.zero;
			var origin = new Vector2Int(Grid.CellOf(focus.x) - windowCells / 2,
										Grid.CellOf(focus.z) - windowCells / 2);
			if (!_dirty && origin == _windowOrigin) return;
			_windowOrigin = origin;
			_dirty = false;
			Grid.CopyWindow(origin.x, origin.y, windowCells, _windowBytes);
			_window.SetPixelData(_windowBytes, 0);
			_window.Apply(false, false);
			// World position of window texel (0,0).
			float ox = Grid.WorldMin + origin.x * Grid.Texel;
			float oz = Grid.WorldMin + origin.y * Grid.Texel;
			Shader.SetGlobalVector(WindowId, new Vector4(ox, oz, 1f / (windowCells * Grid.Texel), 0f));
		}
	}
}
