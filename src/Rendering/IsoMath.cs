/*
 * Converts movement directions between screen space and the flat ground plane for a fixed camera
 * pitched 30° and turned 45°. Every member derives from the two angle constants, so changing
 * either keeps the camera rotation and both conversions consistent.
 */
using UnityEngine;
namespace GarteTo.Rendering
{
    /// <summary>Single source of truth for the fixed isometric projection.</summary>
    public static class IsoMath
    {
        public const float Pitch = 30f;
        public const float Yaw = 45f;

        public static Quaternion CameraRotation => Quaternion.Euler(Pitch, Yaw, 0f);
        public static Vector3 RightFlat => new Vector3(Mathf.Cos(Yaw * Mathf.Deg2Rad), 0f, -Mathf.Sin(Yaw * Mathf.Deg2Rad));
        public static Vector3 ForwardFlat => new Vector3(Mathf.Sin(Yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(Yaw * Mathf.Deg2Rad));
        private static float SinPitch => Mathf.Sin(Pitch * Mathf.Deg2Rad);
        public static Vector3 ScreenToWorldDir(Vector2 screenDir)
        {
            // Ground distance along ForwardFlat appears shortened by sin(pitch) on screen, so
            // screen y is divided by 0.5. For example, screen (0,1) becomes 2·ForwardFlat and is
            // then normalized. The final length is the stick magnitude capped at 1, and near-zero
            // input returns zero.
            Vector3 dir = RightFlat * screenDir.x + ForwardFlat * (screenDir.y / SinPitch);
            float magnitude = Mathf.Min(1f, screenDir.magnitude);
            return dir.sqrMagnitude > 1e-6f ? dir.normalized * magnitude : Vector3.zero;
        }
        public static Vector2 WorldToScreenDir(Vector3 worldDir)
        {
            // This reverses the foreshortening but returns only a unit direction, so magnitude is
            // not preserved.
            Vector2 dir = new Vector2(Vector3.Dot(worldDir, RightFlat), Vector3.Dot(worldDir, ForwardFlat) * SinPitch);
            return dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector2.zero;
        }
    }
}
