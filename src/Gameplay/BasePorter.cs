/*
 * Server-simulated helper figure that exists only during base defense and walks by the
 * collector-station occupant's networked move input. On the server it picks up a crate at the ammo
 * pile when some tower is short, hands it to a tower in reach, and while Work is held it chips ice
 * from or repairs a nearby structure. A nearby hit stuns it and knocks the crate away. The server
 * writes four NetworkVariables that every peer reads in Animate, and RPCs play one-off effects
 * everywhere.
 */
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using GarteTo.Rendering;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Zwoznik &#x2013; figurka z pud&#x142;em do donoszenia szufladek i reperowania bazy.
    ///
    /// Dziala tylko podczas obrony bazy; steruje nim gracz na stanowisku zbieracza.
    /// </summary>
    public sealed class BasePorter : NetworkBehaviour
    {
        /// <summary>Figurka istnieje tylko podczas obrony bazy.</summary>
        public readonly NetworkVariable<bool> Active = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// True from pickup until a tower accepts the crate or a hit knocks it away.
        /// </summary>
        public readonly NetworkVariable<bool> Carrying = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Mirrors whether the latest server tick chipped ice or repaired. It only drives the bob
        /// animation.
        /// </summary>
        public readonly NetworkVariable<bool> Working = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Derived on the server from _stunUntil.
        /// </summary>
        public readonly NetworkVariable<bool> Stunned = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        public static BasePorter Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        const float Speed       = 5.5f;
        const float CarrySpeed  = 4.5f;
        const float PickupRadius = 1.9f;
        const float DeliverRadius = 1.4f;
        const float WorkRadius  = 1.6f;
        const float RepairPerSecond = 35f;
        const float ChipPerSecond   = 1.2f;
        /// <summary>
        /// Added to every reach check and push-out, so distances are measured to the edge of the
        /// figure's body.
        /// </summary>
        const float BodyRadius  = 0.4f;

        [SerializeField] Transform view;
        [SerializeField] GameObject crate;
        [SerializeField] Renderer scarf;

        Vector3 _velocity;
        float _stunUntil;
        /// <summary>
        /// Awake hides the view and sets this to false, so Animate shows the figure the first time
        /// Active turns true.
        /// </summary>
        bool _shownActive = true;
        Vector3 _lastShownPosition;
        /// <summary>
        /// Walking is detected from position changes, which work on every peer. The walk animation
        /// continues for 0.15 s after the last change.
        /// </summary>
        float _movingUntil;
        const float StunTime = 1.5f;

        void Awake()
        {
            if (view != null) view.gameObject.SetActive(false);
            _shownActive = false;
        }

        public override void OnNetworkSpawn() => Instance = this;

        public override void OnNetworkDespawn()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!IsSpawned) return;

            // Only the server moves the figure and changes its state. Animate runs on all peers
            // from the replicated variables.
            if (IsServer) ServerTick(Time.deltaTime);

            Animate();
        }

        void ServerTick(float dt)
        {
            GameCycle cycle = GameCycle.Instance;
            VehicleController vehicle = VehicleController.Active;
            bool present = cycle != null && cycle.BaseDefense
                        && vehicle != null && !vehicle.Systems.IsGameOver;

            // Any change in presence resets carrying, work and velocity and returns the figure to
            // PorterHome, so each defense starts from the same state.
            if (Active.Value != present)
            {
                Active.Value = present;
                Carrying.Value = false;
                Working.Value = false;
                _velocity = Vector3.zero;
                transform.position = BaseLayout.PorterHome;
            }

            if (!present) return;

            // The replicated value is written only when it differs from the local result.
            bool stunned = Time.time < _stunUntil;
            if (Stunned.Value != stunned) Stunned.Value = stunned;

            CrewPlayer collector;
            vehicle.Stations.TryGetOccupant(StationId.Collector, out collector);

            // With no collector, or while stunned, the wish is zero, so the figure slows to a
            // stop. Carrying lowers the top speed from 5.5 to 4.5.
            Vector3 wish = IsoMath.ScreenToWorldDir(collector != null && !stunned
                ? collector.Move.Value : Vector2.zero) * (Carrying.Value ? CarrySpeed : Speed);

            // Acceleration is 40 units per second squared, so reaching 5.5 from rest takes about
            // 0.14 s.
            _velocity = Vector3.MoveTowards(_velocity, wish, 40f * dt);

            Vector3 position = transform.position + _velocity * dt;
            position = Confine(position, vehicle);
            transform.position = position;

            // Turns only above about 0.45 units per second, so it does not face a random direction
            // while slowing.
            if (_velocity.sqrMagnitude > 0.2f)
                transform.rotation = Quaternion.LookRotation(new Vector3(_velocity.x, 0f, _velocity.z));

            // 1) sterta szufladek
            if (!Carrying.Value)
            {
                // The figure picks up within 1.9 + 0.4 = 2.3 units of the pile, and only if some
                // tower is below capacity.
                if (Flat(position - BaseLayout.AmmoPile).magnitude <= PickupRadius + BodyRadius && AnyTowerNeedsAmmo())
                {
                    Carrying.Value = true;
                    PickedRpc(position);
                }
            }

            // 2) donoszenie do wie&#x17E;
            if (Carrying.Value) TryDeliver(position);

            // 3) reperowanie bazy albo skuwanie lodu z wiezy
            bool working = false;
            // Work has an effect only with a collector present, no stun, and a structure needing
            // work within 1.6 + 0.4 units.
            if (collector != null && !stunned && collector.IsHeld(CrewPlayer.Buttons.Work))
            {
                BaseStructure broken = BaseStructure.NearestNeedingWork(position, WorkRadius + BodyRadius);
                if (broken != null)
                {
                    working = true;
                    BaseTower tower;
                    // Ice takes priority over repair. Chipping runs at 1.2 per second and repair
                    // at 35 per second.
                    if (broken.TryGetComponent(out tower) && tower.Ice.Value > 0f)
                        tower.ServerChipIce(ChipPerSecond * dt);
                    else
                        broken.ServerRepair(RepairPerSecond * dt);
                }
            }

            if (Working.Value != working) Working.Value = working;
        }

        void TryDeliver(Vector3 position)
        {
            // Towers are tried in weapon order 0 then 1. The first one in reach that is below
            // capacity and accepts the refill takes the crate.
            for (int i = 0; i < 2; i++)
            {
                BaseTower tower = BaseTower.Get((BaseTower.Weapon)i);
                if (tower == null) continue;
                if (tower.Ammo.Value >= tower.AmmoCapacity) continue;
                if (TargetMath.Distance(tower.Structure, position) > DeliverRadius + BodyRadius) continue;

                // The crate is consumed only when ServerRefill reports success. Otherwise the next
                // tower is tried.
                if (tower.ServerRefill()) { Carrying.Value = false; return; }
            }
        }

        static bool AnyTowerNeedsAmmo()
        {
            for (int i = 0; i < 2; i++)
            {
                BaseTower tower = BaseTower.Get((BaseTower.Weapon)i);
                if (tower != null && tower.Ammo.Value < tower.AmmoCapacity) return true;
            }
            return false;
        }

        static Vector3 Confine(Vector3 position, VehicleController vehicle)
        {
            // The position is flattened, then clamped to within 11.8 units of the center.
            position.y = 0f;

            Vector3 away = position - BaseLayout.Center;
            if (away.magnitude > BaseLayout.InnerRadius)
                position = BaseLayout.Center + away.normalized * BaseLayout.InnerRadius;

            // Push order is structures, then layout obstacles, then the tank hull. A later push
            // can move the position set by an earlier one.
            BaseStructure.PushOutAll(ref position, BodyRadius);
            position = BaseLayout.PushOutOfObstacles(position, BodyRadius);

            if (vehicle != null)
            {
                TargetMath.PushOut(vehicle.transform, VehicleController.HullHalfSize,
                                   BodyRadius, ref position, out _);
            }

            position.y = 0f;
            return position;
        }

        /// <summary>Trafienie w poblizu oglusza zwoznika i wytraca mu skrzynke.</summary>
        public void ServerHitBy(Vector3 point, float radius)
        {
            // Does nothing on clients or while the figure is inactive.
            if (!IsServer || !Active.Value) return;

            // The hit counts if its horizontal distance is within the blast radius plus the 0.4
            // body radius.
            if (Flat(transform.position - point).magnitude > radius + BodyRadius) return;

            // Each hit restarts the full 1.5 s stun from the latest hit.
            _stunUntil = Time.time + StunTime;

            // The crate is lost, so a fresh pickup at the pile is needed.
            if (Carrying.Value)
            {
                Carrying.Value = false;
            }

            StunnedRpc(transform.position);
        }

        /// <summary>
        /// Effect-only RPC that runs on every client and the host.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void PickedRpc(Vector3 at)
        {
            GameAudio.Play(Sfx.Loot, at);
            Fx.Burst(at + Vector3.up * 1.4f, Palette.Fire5, 4);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void StunnedRpc(Vector3 at)
        {
            Fx.Burst(at + Vector3.up, Palette.Rime4, 6);
        }

        void Animate()
        {
            bool active = Active.Value;
            // The view's active state is toggled only when the replicated flag changes.
            if (active != _shownActive && view != null)
            {
                _shownActive = active;
                view.gameObject.SetActive(active);
            }

            if (!active || view == null) return;

            if (crate != null) crate.SetActive(Carrying.Value);

            Vector3 current = transform.position;
            // Any movement over 0.01 units since the last frame refreshes the walking window.
            if ((current - _lastShownPosition).sqrMagnitude > 0.0001f)
                _movingUntil = Time.time + 0.15f;
            _lastShownPosition = current;

            bool moving = Time.time < _movingUntil;

            // Krok skwantowany do 12 klatek na sekunde.
            float beat = Mathf.Floor(Time.time * 12f) / 12f;

            // The bob is driven by time quantized to 1/12 s steps. Work gives a faster, slightly
            // taller bob than walking, and a stun stops it.
            float bob = Stunned.Value ? 0f : Working.Value ? Mathf.Abs(Mathf.Sin(beat * 14f)) * 0.08f
                      : moving ? Mathf.Abs(Mathf.Sin(beat * 9f)) * 0.07f : 0f;

            view.localPosition = new Vector3(0f, bob, 0f);
            // A stunned figure is drawn tipped 70 degrees on its side.
            view.localRotation = Stunned.Value
                ? Quaternion.Euler(0f, 0f, 70f)
                : Quaternion.identity;

            // The scarf takes the collector's color and falls back to Ice5 when the station is
            // empty.
            if (scarf != null)
            {
                VehicleController vehicle = VehicleController.Active;
                Color c = Palette.Ice5;
                CrewPlayer collector;
                if (vehicle != null && vehicle.Stations.TryGetOccupant(StationId.Collector, out collector))
                    c = collector.Color;
                Fx.SetColor(scarf, c);
            }
        }

        /// <summary>
        /// Drops height so the distance checks work on the ground plane.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
