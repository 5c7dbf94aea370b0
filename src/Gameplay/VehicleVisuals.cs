/*
 * Client-side visuals that read the vehicle's replicated state each frame and show it: a lamp
 * color per station, boiler light and glow from the heat value, wheel spin and steering, and a
 * wreck tint. LateUpdate checks the wreck flag first, applies the tint only when that flag
 * changes, and skips every other update while wrecked. Nothing here writes game state.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The vehicle's client-side look: the lamps by each station, the boiler's glow and
    /// flicker, the turning wheels, and the wrecked tint.
    /// </summary>
    public sealed class VehicleVisuals : MonoBehaviour
    {
        /// <summary>
        /// Slot i is the lamp for station (StationId)i, so the array order must follow the
        /// StationId order.
        /// </summary>
        [SerializeField] Renderer[] stationLamps = new Renderer[StationInfo.Count];
        [SerializeField] Light boilerLight;
        [SerializeField] Renderer boilerGlow;
        [SerializeField] Transform[] rollingWheels = new Transform[0];
        [SerializeField] Transform[] steeringWheels = new Transform[0];
        [SerializeField] Transform body;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ShadowColorId = Shader.PropertyToID("_ShadowColor");
        float _roll;
        VehicleController _vehicle;
        Renderer[] _bodyRenderers;
        Light[] _lights;
        MaterialPropertyBlock _block;
        bool _shownWrecked;

        void Awake()
        {
            _vehicle = GetComponent<VehicleController>();
            if (body != null)
            {
                // Passing true also collects inactive children, so parts hidden right now still
                // get the tint and the light toggle. If body is null, both arrays stay null and
                // ShowWreck skips them.
                _bodyRenderers = body.GetComponentsInChildren<Renderer>(true);
                _lights = body.GetComponentsInChildren<Light>(true);
            }
        }

        void LateUpdate()
        {
            if (_vehicle == null || !_vehicle.IsSpawned) return;

            // The tint is reapplied only when the flag differs from the last state shown. While
            // wrecked, the lamps, boiler and wheels stay at their last values.
            bool wrecked = _vehicle.Systems.Wrecked.Value;
            if (wrecked != _shownWrecked) ShowWreck(wrecked);
            if (wrecked) return;

            UpdateLamps();
            UpdateBoiler();

            // Angular speed follows the true signed motion: reverse spins the wheels backwards.
            _roll = Mathf.Repeat(_roll + Vector3.Dot(_vehicle.NetVelocity.Value, transform.forward)
                                 / 0.65f * Mathf.Rad2Deg * Time.deltaTime, 360f);
            // Every rolling wheel gets the same absolute angle about local X, replacing any
            // rotation it had.
            foreach (var w in rollingWheels) if (w != null) w.localRotation = Quaternion.Euler(_roll, 0, 0);

            // A Steering value of 0.5 yaws each steering wheel 16 degrees.
            float steer = _vehicle.Steering.Value * 32f;
            foreach (var w in steeringWheels) if (w != null) w.localRotation = Quaternion.Euler(0, steer, 0);
        }

        void ShowWreck(bool wrecked)
        {
            _shownWrecked = wrecked;
            // The tint goes through a per-renderer property block, so the shared material stays untouched.
            _block ??= new MaterialPropertyBlock();
            if (_bodyRenderers != null)
                foreach (var r in _bodyRenderers)
                {
                    if (r == null) continue;
                    if (wrecked)
                    {
                        // Reading the renderer's current block first keeps its other overrides;
                        // one block object is reused for all renderers. Passing null when
                        // un-wrecking clears the whole block, not just these two colors.
                        r.GetPropertyBlock(_block);
                        _block.SetColor(BaseColorId, GarteTo.Core.Palette.Rust0);
                        _block.SetColor(ShadowColorId, GarteTo.Core.Palette.Ice0);
                        r.SetPropertyBlock(_block);
                    }
                    else r.SetPropertyBlock(null);
                }
            if (_lights != null) foreach (var l in _lights) l.enabled = !wrecked;
        }

        void UpdateLamps()
        {
            // stepped 4 Hz blink for frozen stations
            bool on = Mathf.Repeat(Time.time * 4f, 1f) > 0.5f;
            for (int i = 0; i < stationLamps.Length; i++)
            {
                var lamp = stationLamps[i];
                if (lamp == null) continue;
                var id = (StationId)i;
                Color c;
                if (_vehicle.Stations.IsFrozen(id))
                    c = on ? GarteTo.Core.Palette.Rime5 : GarteTo.Core.Palette.Rime2;
                else if (_vehicle.Stations.TryGetOccupant(id, out var who))
                    c = who.Color;
                else
                    c = GarteTo.Core.Palette.Ice2;
                Fx.SetColor(lamp, c);
            }
        }

        void UpdateBoiler()
        {
            float heat = _vehicle.Systems.Heat.Value / HeatModel.Max;
            if (boilerLight != null)
            {
                // stepped flicker around a heat-driven level
                float flicker = Mathf.Round(Mathf.PerlinNoise(Time.time * 6f, 0.3f) * 3f) / 3f;
                // The rounded noise moves in thirds, so intensity stays between 85% and 100% of
                // the heat level; at half heat that is 1.275 to 1.5.
                boilerLight.intensity = Mathf.Lerp(0.5f, 2.5f, heat) * (0.85f + 0.15f * flicker);
                boilerLight.range = Mathf.Lerp(3f, 6f, heat);
            }
            if (boilerGlow != null)
            {
                // Freezing and Hot each get their own fire color; any other zone falls back to
                // Fire4.
                var target = HeatModel.Zone(_vehicle.Systems.Heat.Value) switch
                {
                    HeatZone.Freezing => GarteTo.Core.Palette.Fire1,
                    HeatZone.Hot => GarteTo.Core.Palette.Fire6,
                    _ => GarteTo.Core.Palette.Fire4,
                };
                Fx.SetColor(boilerGlow, target);
            }
        }
    }
}
