using GarteTo.Rendering;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Gives the locked world camera something to follow: the local vehicle, led a little
    /// into its own travel so you can see what is coming rather than only what just
    /// happened. Positions the rig's world-space focus.
    ///
    /// This is a game-feel system, so its tunable numbers are serialized fields with
    /// defaults.
    /// </summary>
    [DefaultExecutionOrder(900)]
    public sealed class CameraFollow : MonoBehaviour
    {
        [SerializeField] PixelPerfectRig rig;
        public static CameraFollow Instance { get; private set; }

        /// <summary>
        /// Resets the singleton when the domain is not reloaded on entering Play Mode, so a
        /// destroyed instance from the last session is not left behind.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        /// <summary>
        /// Where the followed subject is, without the look-ahead and shake that are
        /// added to the focus point.
        /// </summary>
        public Vector3 Subject { get; private set; }

        /// <summary>
        /// Whether there is a vehicle to follow at all.
        /// </summary>
        public bool HasSubject { get; private set; }

        // Distances are in world units, not pixels, because the point is where the
        // camera aims rather than how the result is rounded afterwards.
        [SerializeField] float lookAheadTime = 0.45f;
        [SerializeField] float maxLookAhead = 7f;
        [SerializeField] float lookAheadSharpness = 2f;

        // Upper bound on a shake, in pixels, so it reads as impact, not as a second camera.
        [SerializeField] float maxShakePixels = 4f;

        Vector3 _lookAhead;
        float _shakePixels;
        float _shakeUntil;

        // 0 is roaming, 1 is at home. Eased rather than stepped so the camera crosses
        // the gap between the vehicle and the base instead of jumping there.
        float _baseBlend;

        void Awake() { Instance = this; }
        /// <summary>
        /// Only clears the slot if it is still ours, so a newer instance registered since is kept.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Pixel offset rather than world units, so it lands on texel boundaries. `pixels`
        /// and `duration` are separate because a teleport wants a hard, short flash while
        /// a crash wants something that settles over a second.
        /// </summary>
        public void Shake(float pixels, float duration)
        {
            // Overlapping shakes keep the stronger one, capped at maxShakePixels. A 6-pixel
            // request with the default cap gives 4.
            _shakePixels = Mathf.Min(maxShakePixels, Mathf.Max(_shakePixels, pixels));
            // The later end time wins, so a short shake never cuts off a longer one.
            _shakeUntil = Mathf.Max(_shakeUntil, Time.time + duration);
        }

        void LateUpdate()
        {
            if (rig == null) return;

            float dt = Time.deltaTime;

            Vector3 target = Vector3.zero;
            var v = VehicleController.Active;
            HasSubject = v != null;
            if (v != null)
            {
                // Remote instances are not simulated locally, so this reads the
                // networked velocity for them.
                Vector3 vel = v.IsOwner ? v.Body.linearVelocity : v.NetVelocity.Value;
                // Flattened so vertical motion never pushes the focus up or down.
                vel.y = 0f;
                // For example, 20 units/s × 0.45 s gives 9, which is clamped to 7.
                Vector3 ahead = Vector3.ClampMagnitude(vel * lookAheadTime, maxLookAhead);
                // The factor depends on frame time, so the easing rate is the same at any frame
                // rate. At 60 fps and sharpness 2 it is about 0.033 per frame.
                _lookAhead = Vector3.Lerp(_lookAhead, ahead, 1f - Mathf.Exp(-lookAheadSharpness * dt));

                target = v.transform.position + _lookAhead;
                Subject = v.transform.position + Vector3.up * 1.2f;

                // Eased towards home while parked rather than snapped there, and it rides
                // over look-ahead so the arrival point is the base (see BaseLayout.Center)
                bool toBase = v.IsParkedForNight;
                // Moves 1.5 per second, so a full crossing takes about 0.67 s.
                _baseBlend = Mathf.MoveTowards(_baseBlend, toBase ? 1f : 0f, dt * 1.5f);
                if (_baseBlend > 0f)
                {
                    // Smoothed rather than linear so leaving the base is slow and arriving
                    // at it is too
                    float k = Mathf.SmoothStep(0f, 1f, _baseBlend);
                    target = Vector3.Lerp(target, BaseLayout.Center + IsoMath.ForwardFlat * 1.5f, k);
                }

                // Whoever is roaming the base's floor becomes the subject while parked
                var porter = BasePorter.Instance;
                if (toBase && porter != null && porter.Active.Value)
                {
                    Subject = porter.transform.position + Vector3.up * 0.8f;
                }
            }

            // After expiry the magnitude returns to zero, so the next shake is not held up by an
            // old maximum.
            if (Time.time < _shakeUntil)
            {
                // In the camera's own plane so the shake reads correctly however the
                // rig is oriented
                Transform cam = rig.WorldCamera.transform;
                int p = Mathf.RoundToInt(_shakePixels);
                // The integer Range excludes its upper bound, hence p + 1. For p = 3 it gives
                // −3..3.
                Vector3 off = cam.right * UnityEngine.Random.Range(-p, p + 1)
                            + cam.up * UnityEngine.Random.Range(-p, p + 1);
                target += off * rig.Texel;
            }
            else _shakePixels = 0f;

            rig.FocusPoint = target;
        }
    }
}
