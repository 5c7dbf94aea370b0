/*
 * Decides whether a world position can be seen in the dark, and writes the same lit areas to
 * global shader properties so the rendering matches that decision. IsVisible checks the areas in
 * order: the headlights (a circle around the vehicle plus a forward cone), then the base lamp's
 * core circle and beam, then circles around destroyed walls. UpdateShader packs those same areas
 * into Vector4 globals. All distances use only x and z, so height is ignored. Lamp and breach
 * areas count only while the lamp's structure is alive.
 */
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    // Night is logical visibility, not just a fog colour. Everything outside the light is fully
    // hidden, and the shader only reveals those same authoritative areas.
    public static class NightVisibility
    {
        public const float CoreRadius = 11.5f;
        public const float BreachRadius = 3.2f;
        private const int MaxBreaches = 12;
        public const float HeadlightRange = 25f;
        public const float HeadlightAngle = 42f;
        public const float VehicleLightRadius = 4.8f;
        /// <summary>
        /// A reused buffer sized to the cap of 12. Only the first count entries are refreshed on
        /// each call, and entries past count keep their old values.
        /// </summary>
        private static readonly Vector4[] s_Breaches = new Vector4[MaxBreaches];
        private static readonly int NightId = Shader.PropertyToID("_GarteToNight");
        private static readonly int LampId = Shader.PropertyToID("_GarteToLamp");
        private static readonly int BeamId = Shader.PropertyToID("_GarteToBeam");
        private static readonly int BreachesId = Shader.PropertyToID("_GarteToBreaches");
        private static readonly int BreachCountId = Shader.PropertyToID("_GarteToBreachCount");
        private static readonly int VehicleId = Shader.PropertyToID("_GarteToVehicleLight");
        private static readonly int HeadlightId = Shader.PropertyToID("_GarteToHeadlight");
        private static readonly int HeadlightCosId = Shader.PropertyToID("_GarteToHeadlightCos");

        public static bool HasHeadlights
            => VehicleController.Active != null && VehicleController.Active.IsSpawned && !VehicleController.Active.Systems.Wrecked.Value
                && !VehicleController.Active.IsParkedForNight;
        /// <summary>
        /// A point 3.8 units ahead of the vehicle's pivot. It reads VehicleController.Active
        /// without a null check, so callers test HasHeadlights first.
        /// </summary>
        public static Vector3 HeadlightOrigin => VehicleController.Active.transform.position + VehicleController.Active.transform.forward * 3.8f;

        /// <summary>True at night, and after the run ends while it is still dark.</summary>
        public static bool IsDark => GameCycle.Instance != null && (GameCycle.Instance.IsNight
            || (GameCycle.Instance.IsRunOver && DayNightLighting.Current >= 0.90f));

        public static bool IsVisible(Vector3 position)
        {
            // In daylight every position is visible.
            if (!IsDark) return true;
            var vehicle = VehicleController.Active;
            if (HasHeadlights && (FlatDistance(position, vehicle.transform.position) <= VehicleLightRadius
                || InCone(position, HeadlightOrigin, vehicle.transform.forward, HeadlightRange, HeadlightAngle)))
                return true;
            var lamp = BaseLamp.Instance;
            // With no live lamp, this returns before the breach loop, so destroyed walls reveal
            // nothing. This matches UpdateShader, which sends zero breaches when there is no core.
            if (lamp == null || lamp.Structure == null || !lamp.Structure.IsAlive) return false;
            if (FlatDistance(position, lamp.transform.position) <= CoreRadius || lamp.IsInBeam(position)) return true;
            foreach (var structure in BaseStructure.All)
                if (structure.Kind == BaseStructureKind.Wall && !structure.IsAlive
                    && FlatDistance(position, structure.transform.position) <= BreachRadius) return true;
            return false;
        }
        public static bool InCone(Vector3 position, Vector3 origin, Vector3 forward, float range, float angle)
        {
            var d = position - origin; d.y = 0f;
            // The 42° angle gives a 21° half-angle, whose cosine is about 0.934. A point 10 units
            // straight ahead passes, and one 30 units ahead fails the range test. Points closer
            // than 0.01 units count as inside, which avoids normalizing a zero vector.
            return d.sqrMagnitude <= range * range && (d.sqrMagnitude < 0.0001f || Vector3.Dot(d.normalized, forward) >= Mathf.Cos(angle * .5f * Mathf.Deg2Rad));
        }

        /// <summary>purely visual mirroring of already-decided authority.</summary>
        public static void UpdateShader(float darkness)
        {
            Shader.SetGlobalFloat(NightId, darkness);
            var lamp = BaseLamp.Instance;
            bool core = lamp != null && lamp.Structure != null && lamp.Structure.IsAlive;
            // With no core, the centre falls back to BaseLayout.Center with radius and beam range
            // both 0, so the shader gets an empty lamp.
            var center = core ? lamp.transform.position : BaseLayout.Center;
            Shader.SetGlobalVector(LampId, new Vector4(center.x, center.z,
                core ? CoreRadius : 0f, core && lamp.BeamOn ? lamp.BeamRange : 0f));
            var beam = core ? lamp.BeamDirection : Vector3.forward;
            Shader.SetGlobalVector(BeamId, new Vector4(beam.x, beam.z,
                core ? Mathf.Cos(lamp.BeamAngle * .5f * Mathf.Deg2Rad) : 1f, 0f));
            int count = 0;
            if (core) foreach (var structure in BaseStructure.All)
            {
                // Walls beyond the first 12 destroyed ones are left out of the shader, even though
                // IsVisible still checks all of them.
                if (structure.Kind != BaseStructureKind.Wall || structure.IsAlive || count >= MaxBreaches) continue;
                var p = structure.transform.position;
                s_Breaches[count++] = new Vector4(p.x, p.z, BreachRadius, 0f);
            }
            Shader.SetGlobalVectorArray(BreachesId, s_Breaches);
            Shader.SetGlobalInt(BreachCountId, count);
            bool headlights = HasHeadlights;
            // Without headlights, the zero position and radius and range values turn the vehicle
            // light off.
            var v = headlights ? VehicleController.Active.transform.position : Vector3.zero;
            var o = headlights ? HeadlightOrigin : Vector3.zero;
            var f = headlights ? VehicleController.Active.transform.forward : Vector3.forward;
            Shader.SetGlobalVector(VehicleId, new Vector4(v.x, v.z, headlights ? VehicleLightRadius : 0f, headlights ? HeadlightRange : 0f));
            // Packs the headlight origin into xy and the forward direction into zw, both as x and
            // z.
            Shader.SetGlobalVector(HeadlightId, new Vector4(o.x, o.z, f.x, f.z));
            Shader.SetGlobalFloat(HeadlightCosId, Mathf.Cos(HeadlightAngle * .5f * Mathf.Deg2Rad));
        }
        private static float FlatDistance(Vector3 a, Vector3 b)
            => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }
}
