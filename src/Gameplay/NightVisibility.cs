/*
 * Decides at night which ground points can be seen, and sends the same light layout to global
 * shader parameters for the night mask. IsVisible tests one point on the XZ plane: first the
 * vehicle glow and headlight cone, then the base lamp circle and beam, then gaps left by destroyed
 * wall segments. UpdateShader packs the same sources into vectors so the shader can draw the same
 * shapes. Both methods read VehicleController.Active, BaseLamp.Instance and BaseStructure.All on
 * every call, and the only state they keep is a reusable breach buffer. When the lamp is dead,
 * neither method counts breaches.
 */
using Unity.Collections;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Ночью видно только то, что освещено:
    /// - у фонаря базы и в проломах частокола — круг, плюс луч фонаря;
    /// - у машины — свечение вокруг и луч фар вперёд, если машина цела и не стоит на ночёвке.
    /// Те же данные уходят в глобальные параметры шейдера ночной маски.
    /// </summary>
    public static class NightVisibility
    {
        /// <summary>Круг видимости у фонаря базы ночью.</summary>
        public const float CoreRadius = 11.5f;

        /// <summary>Ночной охват пролома в частоколе.</summary>
        public const float BreachRadius = 3.2f;
        /// <summary>
        /// Fixed length of the breach buffer sent to the shader. IsVisible checks every destroyed
        /// wall segment, but the mask draws only the first twelve.
        /// </summary>
        const int MaxBreaches = 12;

        /// <summary>Дальность дальнего света вдоль курса.</summary>
        public const float HeadlightRange = 25f;

        /// <summary>Полный угол луча дальнего света.</summary>
        public const float HeadlightAngle = 42f;

        /// <summary>Радиус свечения вокруг машины.</summary>
        public const float VehicleLightRadius = 4.8f;

        /// <summary>
        /// The checks run in this order so that later ones never touch a null or unspawned vehicle.
        /// A wrecked vehicle, or one parked for the night, gives no light at all. HeadlightOrigin
        /// has no such guard, so read it only after this returns true.
        /// </summary>
        public static bool HasHeadlights =>
            VehicleController.Active != null
            && VehicleController.Active.IsSpawned
            && !VehicleController.Active.Systems.Wrecked.Value
            && !VehicleController.Active.IsParkedForNight;

        /// <summary>Точка перед бампером, откуда светят фары.</summary>
        public static Vector3 HeadlightOrigin =>
            VehicleController.Active.transform.position
            + VehicleController.Active.transform.forward * 3.8f;

        /// <summary>
        /// It is dark at night, and also once the run is over and DayNightLighting.Current has
        /// reached 0.9.
        /// </summary>
        public static bool IsDark => GameCycle.Instance != null
            && (GameCycle.Instance.IsNight || (GameCycle.Instance.IsRunOver && DayNightLighting.Current >= 0.9f));

        /// <summary>Видна ли точка. Днём — всегда да.</summary>
        public static bool IsVisible(Vector3 position)
        {
            if (!IsDark) return true;

            // The vehicle light is tested first, and the vehicle is used only inside the branch
            // that HasHeadlights guards.
            var vehicle = VehicleController.Active;
            if (HasHeadlights
                && (FlatDistance(position, vehicle.transform.position) <= VehicleLightRadius
                    || InCone(position, HeadlightOrigin, vehicle.transform.forward, HeadlightRange, HeadlightAngle)))
            {
                return true;
            }

            var lamp = BaseLamp.Instance;
            // With no live lamp, nothing outside the vehicle light is visible, and that includes
            // breaches.
            if (lamp == null || lamp.Structure == null || !lamp.Structure.IsAlive) return false;
            if (FlatDistance(position, lamp.transform.position) <= CoreRadius || lamp.IsInBeam(position)) return true;

            // A destroyed wall segment lights a circle of BreachRadius around its position.
            foreach (var structure in BaseStructure.All)
            {
                if (structure.Kind == StructureKind.Wall && !structure.IsAlive
                    && FlatDistance(position, structure.transform.position) <= BreachRadius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flat cone test. The offset is projected onto XZ and must be within range, and its
        /// direction must lie within half the full angle of forward. For 42 degrees the threshold
        /// is cos 21°, about 0.934. An offset shorter than 0.01 counts as inside, because
        /// normalizing a near-zero vector gives no usable direction.
        /// </summary>
        public static bool InCone(Vector3 position, Vector3 origin, Vector3 forward, float range, float angle)
        {
            var delta = position - origin;
            delta.y = 0f;
            return delta.sqrMagnitude <= range * range
                && (delta.sqrMagnitude < 1e-4f || Vector3.Dot(delta.normalized, forward) >= Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad));
        }

        /// <summary>
        /// Distance on the ground plane; height differences are ignored.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Reused on every call. Slots past the current breach count keep stale values, and the
        /// count parameter tells the shader how many entries to read.
        /// </summary>
        static readonly Vector4[] s_Breaches = new Vector4[MaxBreaches];
        static readonly int NightId = Shader.PropertyToID("_GarteToNight");
        static readonly int LampId = Shader.PropertyToID("_GarteToLamp");
        static readonly int BeamId = Shader.PropertyToID("_GarteToBeam");
        static readonly int BreachesId = Shader.PropertyToID("_GarteToBreaches");
        static readonly int BreachCountId = Shader.PropertyToID("_GarteToBreachCount");
        static readonly int VehicleId = Shader.PropertyToID("_GarteToVehicleLight");
        static readonly int HeadlightId = Shader.PropertyToID("_GarteToHeadlight");
        static readonly int HeadlightCosId = Shader.PropertyToID("_GarteToHeadlightCos");

        /// <summary>
        /// Передаёт шейдерам ночной маски темноту, круг и луч фонаря, проломы и свет машины.
        /// </summary>
        public static void UpdateShader(float darkness)
        {
            Shader.SetGlobalFloat(NightId, darkness);

            var lamp = BaseLamp.Instance;
            bool alive = lamp != null && lamp.Structure != null && lamp.Structure.IsAlive;
            // With a dead lamp, the position falls back to the base center and both the radius and
            // the beam range become zero, which turns the lamp light off in the mask.
            var lampPosition = alive ? lamp.transform.position : BaseLayout.Center;
            // Packed as (x, z, circle radius, beam range). The beam range is zero when the beam is
            // off.
            Shader.SetGlobalVector(LampId,
                new Vector4(lampPosition.x, lampPosition.z,
                    alive ? CoreRadius : 0f,
                    alive && lamp.BeamOn ? lamp.BeamRange : 0f));
            var beamDirection = alive ? lamp.BeamDirection : Vector3.forward;
            // Packed as (beam direction x, beam direction z, cos of half the beam angle, 0). The
            // cosine is 1 when the lamp is dead, which leaves a zero-width cone.
            Shader.SetGlobalVector(BeamId, new Vector4(beamDirection.x, beamDirection.z,
                alive ? Mathf.Cos(lamp.BeamAngle * 0.5f * Mathf.Deg2Rad) : 1f, 0f));

            int breaches = 0;
            if (alive)
            {
                foreach (var structure in BaseStructure.All)
                {
                    if (structure.Kind == StructureKind.Wall && !structure.IsAlive && breaches < MaxBreaches)
                    {
                        var position = structure.transform.position;
                        s_Breaches[breaches++] = new Vector4(position.x, position.z, BreachRadius, 0f);
                    }
                }
            }
            // The full fixed-length array is always sent, so the array length the shader sees
            // stays constant; only the first breaches entries are meaningful.
            Shader.SetGlobalVectorArray(BreachesId, s_Breaches);
            Shader.SetGlobalInt(BreachCountId, breaches);

            bool headlights = HasHeadlights;
            var vehiclePosition = headlights ? VehicleController.Active.transform.position : Vector3.zero;
            var headlightOrigin = headlights ? HeadlightOrigin : Vector3.zero;
            var forward = headlights ? VehicleController.Active.transform.forward : Vector3.forward;
            // Packed as (x, z, glow radius, headlight range). Both values are zero when there are
            // no headlights, so the mask shows no vehicle light.
            Shader.SetGlobalVector(VehicleId,
                new Vector4(vehiclePosition.x, vehiclePosition.z,
                    headlights ? VehicleLightRadius : 0f,
                    headlights ? HeadlightRange : 0f));
            Shader.SetGlobalVector(HeadlightId,
                new Vector4(headlightOrigin.x, headlightOrigin.z, forward.x, forward.z));
            // Sent on every call, even without headlights; the zero range above already switches
            // the cone off.
            Shader.SetGlobalFloat(HeadlightCosId, Mathf.Cos(HeadlightAngle * 0.5f * Mathf.Deg2Rad));
        }
    }
}
