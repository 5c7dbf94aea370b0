/*
 * Each LateUpdate reads the cycle's weather and eases the emission rate, the wind and the static
 * Haze toward that weather's targets. It then places the emitter above and upwind of the camera
 * rig's focus. Finally it writes rate, lifetime, size and wind velocity into the particle system.
 * Haze is shared with other code and is zeroed both on disable and at startup.
 */
using GarteTo.Core;
using GarteTo.Rendering;
using UnityEngine;

namespace GarteTo.Gameplay
{
    // WeatherFx — снег над точкой камеры: поток и ветер плавно идут
    // за погодой цикла, а в метель растёт дымка (Haze).
    [DefaultExecutionOrder(900)]
    public sealed class WeatherFx : MonoBehaviour
    {
        [SerializeField] private float height = 11f;
        // Ночью снег рождается ниже.
        [SerializeField] private float nightHeight = 4f;
        [SerializeField] private ParticleSystem snow;

        private float _rate;
        private Vector3 _wind;

        // Плотность метели, 0..1.
        public static float Haze { get; private set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Haze = 0f;
        }

        private void OnDisable() => Haze = 0f;

        private void LateUpdate()
        {
            GameCycle cycle = GameCycle.Instance;
            PixelPerfectRig rig = PixelPerfectRig.Instance;

            // Anything other than a spawned cycle whose run is not over counts as clear weather,
            // so the snow eases out.
            WeatherKind weather = cycle != null && cycle.IsSpawned && !cycle.IsRunOver
                ? cycle.Weather.Value : WeatherKind.Clear;
            float targetRate = weather switch
            {
                WeatherKind.Snow => 110f,
                WeatherKind.Blizzard => 850f,
                _ => 0f,
            };
            Vector3 targetWind = weather switch
            {
                WeatherKind.Snow => new Vector3(0.8f, -2.8f, 0.4f),
                WeatherKind.Blizzard => new Vector3(9f, -3.6f, 3.5f),
                _ => new Vector3(0f, -2.8f, 0f),
            };
            // At 260 per second, 0 to 110 takes about 0.4 s and 0 to 850 about 3.3 s. Haze takes 2
            // s to go from 0 to 1.
            _rate = Mathf.MoveTowards(_rate, targetRate, Time.deltaTime * 260f);
            _wind = Vector3.MoveTowards(_wind, targetWind, Time.deltaTime * 4f);
            Haze = Mathf.MoveTowards(Haze, weather == WeatherKind.Blizzard ? 1f : 0f, Time.deltaTime * 0.5f);

            // The easing and Haze still update when no particle system is assigned.
            if (snow == null) return;

            // Излучатель сдвинут против ветра, чтобы снег долетал до точки камеры.
            Vector3 focus = rig != null ? rig.FocusPoint : Vector3.zero;
            float emitHeight = Mathf.Lerp(height, nightHeight, DayNightLighting.Current);
            // This is a flake's fall time. _wind starts at zero, so the 0.5 floor avoids dividing
            // by a near-zero value on the first frames. Example: height 11 with vertical wind −2.8
            // gives 3.9 s, and the emitter moves upwind by half that drift: (0.8, 0.4) × 1.96 ≈
            // (1.57, 0.79).
            float drift = emitHeight / Mathf.Max(0.5f, -_wind.y);
            transform.position = focus + Vector3.up * emitHeight
                - new Vector3(_wind.x, 0f, _wind.z) * (drift * 0.5f);

            ParticleSystem.EmissionModule emission = snow.emission;
            emission.rateOverTime = _rate;

            ParticleSystem.MainModule main = snow.main;
            bool blowing = weather == WeatherKind.Blizzard;
            main.startLifetime = blowing ? 3.2f : 4.5f;
            main.startSize = blowing ? new ParticleSystem.MinMaxCurve(0.10f, 0.16f) : new ParticleSystem.MinMaxCurve(0.08f, 0.14f);

            ParticleSystem.VelocityOverLifetimeModule vel = snow.velocityOverLifetime;
            vel.x = _wind.x;
            vel.y = _wind.y;
            vel.z = _wind.z;

            // The system is never stopped here; at zero rate it emits nothing while the flakes
            // already alive finish their fall.
            if (_rate > 0.5f && !snow.isPlaying) snow.Play();
        }

    }
}
