/*
 * Static geometry of the island base. It provides polar helpers around Center, fixed building
 * positions measured by angle and radius, mostly around the gate angle, and a push-out step that
 * BasePorter.Confine uses to keep bodies out of buildings. Polar and AngleOf are inverses on the
 * ground plane, so positions and angles convert back and forth consistently.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Baza jako wyspa: pier&#x15B;cie&#x144; zwyk&#x142;ych cegie&#x142; z przer&#x105;&#x17C;k&#x105; na kierunku nap&#x142;ywu ognia,
    /// w &#x15B;rodku pusty pier&#x15B;cie&#x144; ziemi, w kt&#x243;rym stoi czo&#x142;g.
    /// </summary>
    public static class BaseLayout
    {
        public static readonly Vector3 Center = Vector3.zero;

        /// <summary>Kierunek bramy w pierscieniu murow, w stopniach.</summary>
        public const float GateAngle    = 45f;
        /// <summary>
        /// The twelve wall segments sit 30 degrees apart on this radius.
        /// </summary>
        public const float WallRadius   = 13f;
        public const int   WallSegments = 12;
        public const float WallLength   = 6.6f;
        public const float WallThickness = 0.7f;
        public const float WallHeight   = 2.2f;

        public const float HomeRadius   = 11.5f;
        public const float LeaveRadius  = 12.5f;

        /// <summary>Najdalej od srodka, dokad moze zejsc zwoznik.</summary>
        public const float InnerRadius  = 11.8f;

        public const float RaidSpawnMin = 30f;
        public const float RaidSpawnMax = 34f;

        public const float ClearRadius  = 26f;

        public static Vector3 Polar(float angleDegrees, float radius)
        {
            // 0 degrees points along +X and 90 degrees along +Z, so Polar(90, 2) is about (0, 0,
            // 2). Y is always zero.
            float a = angleDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
        }

        /// <summary>Kat wokol srodka bazy, od 0 do 360 stopni.</summary>
        public static float AngleOf(Vector3 position)
        {
            Vector3 d = position - Center;
            // The inverse of Polar, wrapped into the range 0 to 360. A point made with Polar(-30,
            // r) returns 330.
            return Mathf.Repeat(Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg, 360f);
        }

        public static float Distance(Vector3 position)
        {
            Vector3 d = position - Center;
            // Height is ignored, so the distance is measured on the ground plane.
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>Obrot patrzacy od srodka na zewnatrz pod danym katem.</summary>
        public static Quaternion Facing(float angleDegrees)
        {
            // The forward axis of the result points away from the center.
            return Quaternion.LookRotation(Polar(angleDegrees, 1f), Vector3.up);
        }

        /// <summary>
        /// Index 0 sits on the gate angle and index 3 at 135 degrees.
        /// </summary>
        public static float WallSegmentAngle(int index) => GateAngle + 360f / WallSegments * index;

        /// <summary>
        /// The pad lies on the gate direction, between the center and the wall ring, and faces
        /// outward.
        /// </summary>
        public static Vector3 Pad => Polar(GateAngle, 6.5f);
        public static Quaternion PadRotation => Facing(GateAngle);

        public static Vector3 GateInner => Polar(GateAngle, 9f);
        public static Vector3 GateOuter => Polar(GateAngle, 20f);

        public static Vector3 CannonTower      => Polar(GateAngle + 75f, 8.5f);   // miedzy przerwa i plecami
        public static Vector3 MachineGunTower  => Polar(-30f, 8.5f);
        public static Vector3 Storage          => Polar(225f, 8.6f);
        public static Vector3 AmmoPile         => Polar(225f, 5.8f);
        public static Vector3 Garage           => Polar(170f, 9.4f);
        public static Vector3 Armory           => Polar(-80f, 9.4f);
        public static Vector3 PorterHome       => Polar(225f, 4.4f);

        /// <summary>Odleg&#x142;o&#x15B;&#x107; k&#x105;tow&#x105; od wylotu przer&#x105;&#x17C;ki, z zawini&#x119;ciem 360&#xB0;.</summary>
        public static float AngleFromGate(Vector3 position)
        {
            // DeltaAngle handles the wraparound. A point at 350 degrees gives |DeltaAngle(350,
            // 45)| = 55, not 305.
            return Mathf.Abs(Mathf.DeltaAngle(AngleOf(position), GateAngle));
        }

        /// <summary>Przeszkody wewnatrz bazy: srodek i promien.</summary>
        public static readonly (Vector3 center, float radius)[] Obstacles =
        {
            (Storage, 2.3f), (Garage, 2.6f), (Armory, 2.6f), (AmmoPile, 0.9f)
        };

        /// <summary>
        /// Each obstacle is checked once, in array order. Any overlap is pushed out to exactly the
        /// obstacle radius plus the body radius, measured on the ground plane.
        /// </summary>
        public static Vector3 PushOutOfObstacles(Vector3 position, float radius)
        {
            foreach (var part in Obstacles)
            {
                Vector3 away = position - part.center;
                away.y = 0f;

                float reach = part.radius + radius;
                float distance = away.magnitude;
                if (distance >= reach) continue;

                // A point at the exact center of an obstacle has no outward direction, so it is
                // pushed along +Z.
                Vector3 direction = distance > 0.001f ? away / distance : Vector3.forward;
                // Keeps the caller's original height.
                position = part.center + direction * reach + Vector3.up * position.y;
            }

            return position;
        }
    }
}
