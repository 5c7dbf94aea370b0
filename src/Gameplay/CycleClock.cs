using UnityEngine;
using GarteTo.Core;
using Object = UnityEngine.Object;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The day/night clock as pure functions of the replicated phase and time, so every
    /// client computes the same darkness and the HUD and the sky cannot disagree.
    /// </summary>
    public static class CycleClock
    {
        public const float DayDuration = 120f;
        public const float DuskDuration = 30f;
        public const float NightDuration = 90f;
        public const float MorningDuration = 45f;
        public const float PrepDuration = 15f;

        // Prep ramps from dusk darkness to PrepDarkness over whatever length it has.
        public const float PrepDarkness = 0.75f;
        public const float DuskDarkness = 0.5f;
        public const float NightDarkness = 1f;

        public static bool IsDusk(float remaining) => remaining <= DuskDuration;

        /// <summary>0 = bright day, 1 = full night (lamp reads from here).</summary>
        public static float Darkness(CyclePhase phase, float elapsed, float duration)
        {
            switch (phase)
            {
                case CyclePhase.Day:
                    float duskStarts = Mathf.Max(0f, duration - DuskDuration);
                    float ramp = Mathf.Max(1f, duration - duskStarts);
                    return Mathf.Clamp01((elapsed - duskStarts) / ramp) * DuskDarkness;

                case CyclePhase.Prep:
                    return Mathf.Lerp(DuskDarkness, PrepDarkness,
                                      Mathf.Clamp01(elapsed / Mathf.Max(1f, duration)));

                case CyclePhase.Night:
                    return NightDarkness;

                case CyclePhase.Morning:
                    return Mathf.Lerp(NightDarkness, 0f, Mathf.Clamp01(elapsed / (Mathf.Max(1f, duration) * 0.85f)));

                default:
                    return DuskDarkness;
            }
        }

        public static string Format(float seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return $"{total / 60}:{total % 60:00}";
        }
    }

    /// <summary>
    /// Drives the shader's _GarteToDarkness and the camera background from GameCycle.
    /// A client with no replicated clock yet stays bright. The shown darkness eases towards
    /// the cycle's darkness rather than jumping.
    /// </summary>
    [DefaultExecutionOrder(800)]
    public sealed class DayNightLighting : MonoBehaviour
    {
        static readonly int DarknessId = Shader.PropertyToID("_GarteToDarkness");
        static readonly Vector4 NightTint = new Vector4(0.94f, 0.92f, 0.82f, 0f);

        [SerializeField] private Camera worldCamera;

        Color _dayBackground;
        float _shown;

        /// <summary>The darkness actually on screen right now.</summary>
        public static float Current { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Current = 0f;

        void Awake()
        {
            if (worldCamera != null) _dayBackground = worldCamera.backgroundColor;
            Apply(0f);
        }

        void OnDestroy()
        {
            Shader.SetGlobalVector(DarknessId, Vector4.zero);
            NightVisibility.UpdateShader(0f);
            Current = 0f;
        }

        void LateUpdate()
        {
            var cycle = GameCycle.Instance;
            float target = 0f;
            if (cycle != null && cycle.IsSpawned)
                target = cycle.IsRunOver ? _shown : cycle.Darkness; // once the run is over the lights hold

            // Ease towards the target; faster while the dawn burn is showing.
            _shown = Mathf.MoveTowards(_shown, target, Time.deltaTime * (DawnBurnFx.Sunrise01 > 0f ? 1.8f : 0.6f));

            // Quantise to sixteenth steps.
            Apply(Mathf.Round(_shown * 16f) / 16f);
        }

        void Apply(float darkness)
        {
            Current = darkness;
            Shader.SetGlobalVector(DarknessId, NightTint * darkness);
            NightVisibility.UpdateShader(darkness);

            // Tint the background towards fire at dawn and towards black with the darkness.
            if (worldCamera != null)
                worldCamera.backgroundColor =
                    Color.Lerp(Color.Lerp(_dayBackground, Palette.Fire6, DawnBurnFx.Sunrise01 * 0.2f), Color.black, darkness);
        }
    }
}
