/*
 * Networked base searchlight that is on only while the base is being defended and the vehicle is
 * not in game over. Each frame, Update finds the driver-station occupant. A local human driver
 * steers _localYaw toward their aim point and publishes it with SetAimYaw. The server does the
 * same for a bot driver, and every other peer eases toward the driver's networked AimYaw. BeamOn
 * and Focused are recomputed each frame, IsInBeam and DamageMultiplierAt read them for hit checks,
 * and UpdateVisuals draws the result.
 */
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Reflektor bazy. Dziala tylko podczas obrony bazy, a kieruje nim kierowca czolgu.
    ///
    /// Skupiona wiazka jest wezsza i siega dalej, a celom w niej zadaje sie wieksze obrazenia.
    /// </summary>
    public sealed class BaseLamp : NetworkBehaviour
    {
        /// <summary>
        /// Set when this lamp spawns. Despawn clears it only if it still points at this lamp.
        /// </summary>
        public static BaseLamp Instance { get; private set; }

        /// <summary>
        /// Runs at subsystem registration so the static reference starts empty when a play session
        /// starts without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        public const float Range       = 32f;
        const float WideAngle          = 70f;
        public const float FocusAngle  = 18f;
        public const float FocusDamageMultiplier = 1.6f;
        const float Traverse           = 160f;

        [SerializeField] Transform beamPivot;
        [SerializeField] Light     beamLight;
        [SerializeField] Renderer  lens;
        [SerializeField] Renderer[] flames = new Renderer[0];
        [SerializeField] Light     areaLight;

        BaseStructure _structure;
        /// <summary>
        /// _localYaw is the local driver's steered yaw, _botYaw is the server's steering for a bot,
        /// and _shownYaw is what gets drawn and what BeamDirection uses.
        /// </summary>
        float _localYaw, _botYaw, _shownYaw;
        bool _wasLocal;
        float _areaIntensity, _beamIntensity;

        public BaseStructure Structure => _structure;

        public bool BeamOn { get; private set; }
        public bool Focused { get; private set; }
        public Vector3 BeamDirection => Quaternion.Euler(0f, _shownYaw, 0f) * Vector3.forward;
        /// <summary>
        /// Focus lengthens the range by a quarter, so 32 becomes 40 before the lamp upgrade
        /// multiplier is applied.
        /// </summary>
        public float BeamRange => Range * (Focused ? 1.25f : 1f)
            * UpgradeCatalog.LampBeamMultiplier(GameCycle.LevelOf(UpgradeId.Lamp));
        public float BeamAngle => Focused ? FocusAngle : WideAngle;

        void Awake()
        {
            _structure = GetComponent<BaseStructure>();
            if (areaLight != null) _areaIntensity = areaLight.intensity;
            if (beamLight != null) _beamIntensity = beamLight.intensity;
        }

        public override void OnNetworkSpawn() => Instance = this;
        public override void OnNetworkDespawn()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!IsSpawned) return;

            GameCycle cycle = GameCycle.Instance;
            VehicleController vehicle = VehicleController.Active;
            bool powered = cycle != null && cycle.BaseDefense
                        && vehicle != null && !vehicle.Systems.IsGameOver;

            CrewPlayer driver = null;
            if (powered) vehicle.Stations.TryGetOccupant(StationId.Driver, out driver);

            bool driven = driver != null && driver == CrewPlayer.Local && driver.Input != null;

            // When local control starts, steering begins from the shown yaw instead of a stale
            // value, so the beam does not jump.
            if (driven && !_wasLocal) _localYaw = _shownYaw;
            _wasLocal = driven;

            // Kierowca prowadzi wi&#x105;zk&#x119;; pozostali gracze otrzymuj&#x105; ten sam obrazek od serwera.
            if (driven)
            {
                // The yaw turns at 160 degrees per second, which is about 2.7 degrees per frame at
                // 60 fps.
                _localYaw = Mathf.MoveTowardsAngle(_localYaw, YawTo(driver.AimPoint.Value), Traverse * Time.deltaTime);
                driver.SetAimYaw(_localYaw);
            }
            else if (IsServer && driver != null && driver.IsBot)
            {
                _botYaw = Mathf.MoveTowardsAngle(_botYaw, YawTo(driver.AimPoint.Value), Traverse * Time.deltaTime);
                driver.SetAimYaw(_botYaw);
            }

            // The local driver's yaw is used directly. Other peers chase the networked AimYaw at
            // 240 degrees per second, and with no driver the beam holds still.
            float target = driven ? _localYaw : driver != null ? driver.AimYaw.Value : _shownYaw;
            _shownYaw = driven ? target : Mathf.MoveTowardsAngle(_shownYaw, target, Traverse * 1.5f * Time.deltaTime);

            // A lamp without a BaseStructure counts as alive.
            bool alive = _structure == null || _structure.IsAlive;
            BeamOn  = powered && driver != null && alive;
            // When BeamOn is false the expression short-circuits, so driver is never read while it
            // is null. A local driver's live input decides focus, and everyone else uses the
            // replicated held buttons.
            Focused = BeamOn && (driven ? driver.Input.PrimaryHeld
                                        : driver.IsHeld(CrewPlayer.Buttons.Primary));

            UpdateVisuals(alive);
        }

        float YawTo(Vector3 point)
        {
            Vector3 d = point - transform.position;
            // Atan2(x, z) measures yaw from +Z, which matches Quaternion.Euler(0, yaw, 0) *
            // forward in BeamDirection.
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        // =====================================================================
        // SERWEROWE POLE &#x141;UCZA
        // =====================================================================

        public bool IsInBeam(Vector3 position)
        {
            // Reflects the state set by the last Update, so the result depends on that frame's
            // BeamOn and _shownYaw.
            return BeamOn && NightVisibility.InCone(position, transform.position, BeamDirection,
                                                    BeamRange, BeamAngle);
        }

        /// <summary>Mno&#x17C;nik obra&#x17C;e&#x144; z&#x142;amu dzia&#x142;a dla celu w danym miejscu. 1 poza skupion&#x105; wi&#x105;zk&#x105;.</summary>
        public float DamageMultiplierAt(Vector3 position)
        {
            // A focused hit inside the cone is scaled by 1.6, and every other case by 1.
            return Focused && IsInBeam(position) ? FocusDamageMultiplier : 1f;
        }

        void UpdateVisuals(bool alive)
        {
            if (beamPivot != null) beamPivot.rotation = Quaternion.Euler(0f, _shownYaw, 0f);

            if (beamLight != null)
            {
                beamLight.enabled   = BeamOn;
                // The visible light is drawn 6 degrees wider and 8 units longer than the gameplay
                // cone.
                beamLight.spotAngle = BeamAngle + 6f;
                beamLight.range     = BeamRange + 8f;
                // The focused beam is brightened by the same 1.6 factor as the damage.
                beamLight.intensity = _beamIntensity * (Focused ? FocusDamageMultiplier : 1f);
            }

            if (lens != null)
                Fx.SetColor(lens, !alive ? Palette.Ice1
                                  : BeamOn ? (Focused ? Palette.Fire7 : Palette.Fire6) : Palette.Fire3);

            float hp = _structure != null ? _structure.Health01 : 1f;
            if (areaLight != null)
            {
                // Perlin flicker is rounded to 0, 1/3, 2/3 or 1, which scales the intensity
                // between 0.9 and 1.0.
                float steps = Mathf.Round(Mathf.PerlinNoise(Time.time * 5f, 0.7f) * 3f) / 3f;
                // Below 30% health, the light drops to 40% for the last 30% of each quarter-second
                // cycle.
                float dying = hp < 0.3f && Mathf.Repeat(Time.time * 4f, 1f) > 0.7f ? 0.4f : 1f;

                areaLight.enabled   = alive;
                // Health scales the brightness from 55% at zero health up to full.
                areaLight.intensity = _areaIntensity * Mathf.Lerp(0.55f, 1f, hp) * (0.9f + 0.1f * steps) * dying;
            }

            Color flame = !alive ? Palette.Ice2 : hp < 0.3f ? Palette.Fire3 : Palette.Fire6;
            foreach (Renderer r in flames) if (r != null) Fx.SetColor(r, flame);
        }
    }
}
