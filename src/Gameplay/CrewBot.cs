using UnityEngine;
using GarteTo.Net;
using GarteTo.Core;
using GarteTo.Rendering;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// AI for unfilled seats, so a solo run is still a four-seat run. Lives on CrewPlayer objects,
    /// server-side only, and writes the same input a human does, so nothing downstream knows a
    /// bot is there. Stations never need to be told who is a bot.
    /// </summary>
    public sealed class CrewBot : MonoBehaviour
    {
        const float CannonMinDistance = 7.5f;
        const float CannonMaxDistance = 28f;
        const float MachineGunDistance = 22f;

        const float HomeSpeedEstimate = 5.5f;   // conservative, so they arrive early rather than late
        const float HomeMargin = 35f;           // start for home with this much clock to spare

        // Where the home route lines up outside the gate, and the closest it circles the base.
        const float GateEntry = 40f;
        const float GateOrbit = 23f;
        const int ObstacleMask = (1 << 0) | (1 << 9);

        CrewPlayer _crew;
        Vector3 _aim;
        Vector2 _move;
        CrewPlayer.Buttons _buttons;

        Vector3 _wanderTarget;
        float _nextWander;
        float _stuckFor;
        float _reverseUntil;
        float _escapeUntil;
        Vector3 _escapeTarget;
        bool _coolingBarrel;

        EnemyBase _target;
        Vector2 _aimError;
        float _seed;

        static readonly float[] s_ProbeAngles = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 115f, -115f };
        static readonly Vector3 s_ProbeHalfSize = new Vector3(
            VehicleController.HullHalfSize.x + 0.15f, 0.45f, 0.40f);

        void Awake()
        {
            _crew = GetComponent<CrewPlayer>();
            _seed = Random.value * 100f;
        }

        void Update()
        {
            if (_crew == null || !_crew.IsServer || !_crew.IsSpawned) return;

            _move = Vector2.zero;
            _buttons = CrewPlayer.Buttons.None;

            // Just as for a human: once the run is over the bot stops driving and shooting.
            var vehicle = VehicleController.Active;
            if (vehicle != null && !vehicle.Systems.IsGameOver)
            {
                var station = vehicle.Stations.StationOf(_crew.CrewId);

                // At night a bot leaves the truck and mans the base: driver on the lamp,
                // gunner and shooter on the towers, collector carrying shells and repairing.
                if (vehicle.IsParkedForNight) DefendBase(station);
                else switch (station)
                {
                    case StationId.Driver: Drive(vehicle); break;
                    case StationId.Gunner: Gun(vehicle); break;
                    case StationId.Shooter: Shoot(vehicle); break;
                    case StationId.Collector: Collect(vehicle); break;
                }
            }

            _crew.ServerSetBotInput(_move, _aim, (byte)_buttons);
        }

        // ------------------------------------------------------------ driver

        void Drive(VehicleController vehicle)
        {
            var position = vehicle.transform.position;

            // Home by the due time. Once home in the morning, in prep or on the way home,
            // stay on the pad. This comes first: at the end of a night the crew is already home.
            var cycle = GameCycle.Instance;
            bool home = cycle != null && cycle.VehicleHome.Value;

            bool morning = cycle != null && (cycle.Phase.Value == CyclePhase.Morning || cycle.IsPrep);
            bool homeward = cycle != null && (cycle.IsNight
                || (cycle.Phase.Value == CyclePhase.Day
                    && (cycle.PhaseRemaining < BaseLayout.Distance(position) / HomeSpeedEstimate + HomeMargin
                        || vehicle.Systems.CargoFull)));
            // A full cargo bay also sends the truck home.

            if ((morning || homeward) && home)
            {
                var toPad = Flat(BaseLayout.Pad - position);
                if (toPad.magnitude > 3f && vehicle.ReplicatedSpeed < 3f)
                    _move = IsoMath.WorldToScreenDir(toPad.normalized) * 0.45f;
                else
                    _buttons |= CrewPlayer.Buttons.Action1;
                _stuckFor = 0;
                return;
            }

            if (Unstick(vehicle)) return;

            // The whole drive comes from one place, so obstacle avoidance cannot be forgotten
            // on any branch.
            Vector3 waypoint;
            if (Time.time < _escapeUntil) waypoint = _escapeTarget;
            else if (homeward) waypoint = HomeWaypoint(position, vehicle.transform.forward);
            else
            {
                if (Time.time >= _nextWander || Flat(_wanderTarget - position).magnitude < 6f)
                    PickWanderTarget(position);
                // Close to the base, leave by the gate first.
                waypoint = BaseLayout.Distance(position) < 14f ? LeaveWaypoint(position) : _wanderTarget;
            }
            var to = Flat(waypoint - position);
            if (to.sqrMagnitude < 0.01f) return;

            var heading = to.normalized;
            // Near the base the obstacles are too close for the probes; only steer around
            // them further out.
            if (BaseLayout.Distance(position) > (homeward ? BaseLayout.ClearRadius : 21f))
                heading = SteerAround(vehicle, heading);
            _move = IsoMath.WorldToScreenDir(heading);

            if (!homeward)
            {
                var weave = (Mathf.PerlinNoise(_seed, Time.time * 0.3f) - 0.5f) * 30f;
                _move = Quaternion.Euler(0f, 0f, weave) * _move;
            }

            float throttle;
            if (homeward)
                throttle = BaseLayout.Distance(position) < 22f ? 0.55f : 1f;
            else
            {
                throttle = 0.7f + 0.3f * Mathf.PerlinNoise(_seed + 7f, Time.time * 0.2f);
            }
            _move *= throttle;
        }

        // ------------------------------------------------------ avoidance & recovery

        /// <summary>
        /// Swing the desired heading to the first probe that is clear, trying the smallest
        /// turns first on both sides.
        /// </summary>
        static Vector3 SteerAround(VehicleController vehicle, Vector3 desired)
        {
            var origin = vehicle.transform.position + Vector3.up * 1.2f;
            var range = Mathf.Min(16f, VehicleController.HullHalfSize.y + 3f + vehicle.ReplicatedSpeed * 0.9f);

            foreach (var angle in s_ProbeAngles)
            {
                var heading = Quaternion.Euler(0f, angle, 0f) * desired;
                if (!Physics.BoxCast(origin, s_ProbeHalfSize, heading,
                                     out _, Quaternion.LookRotation(heading), range, ObstacleMask, QueryTriggerInteraction.Ignore))
                    return heading;
            }
            return desired;
        }

        /// <summary>
        /// Back up and turn somewhere else when the truck is stuck: reverse first, then head
        /// for an escape point for a few seconds.
        /// </summary>
        bool Unstick(VehicleController vehicle)
        {
            if (vehicle.ReplicatedSpeed < 1f) _stuckFor += Time.deltaTime;
            else _stuckFor = 0f;

            if (_stuckFor > 2f)
            {
                _stuckFor = 0f;
                _reverseUntil = Time.time + 1.4f;
                _nextWander = 0f;

                // Near the base, away from its centre is always out; elsewhere turn off sideways.
                var position = vehicle.transform.position;
                var away = Quaternion.Euler(0f,
                    Random.value < 0.5f ? Random.Range(70f, 140f) : Random.Range(-140f, -70f), 0f)
                    * vehicle.transform.forward;
                var fromCenter = Flat(position - BaseLayout.Center);
                bool atBase = BaseLayout.Distance(position) < BaseLayout.ClearRadius && fromCenter.sqrMagnitude > 1f;
                _escapeTarget = position + (atBase ? fromCenter.normalized * 10f : Flat(away).normalized * 18f);
                _escapeUntil = _reverseUntil + 3f;
            }
            if (Time.time >= _reverseUntil) return false;

            _buttons |= CrewPlayer.Buttons.Secondary;
            return true;
        }

        /// <summary>
        /// A waypoint for the way home: circle the base towards the gate, line up outside it,
        /// then drive in along the gate axis to the pad.
        /// </summary>
        static Vector3 HomeWaypoint(Vector3 position, Vector3 forward)
        {
            float distance = BaseLayout.Distance(position);
            if (distance < 12f) return BaseLayout.Pad;

            // Along the gate axis and across it, on the flat.
            var gateward = BaseLayout.Polar(BaseLayout.GateAngle, 1f) - BaseLayout.Center;
            var v = Flat(position - BaseLayout.Center);
            float gateAlong = Vector3.Dot(v, gateward);
            var across = v - gateward * gateAlong;
            float crossOff = across.magnitude;
            bool facingIn = Vector3.Dot(Flat(forward).normalized, -gateward) > 0.6f;

            // Lined up with the gate and facing in (or still far out): drive in along the axis.
            if (gateAlong > 14f && crossOff < 2.5f + (gateAlong - 14f) * 0.4f
                && (facingIn || gateAlong > 34f))
                return BaseLayout.Center + gateward * Mathf.Max(0f, gateAlong - 9f);

            if (gateAlong > -crossOff * 0.2f)
                return BaseLayout.Center + gateward * GateEntry
                     + (crossOff > 0.1f ? across / crossOff : Vector3.Cross(Vector3.up, gateward)) * 5f;

            float deflection = Mathf.Clamp(
                Mathf.DeltaAngle(BaseLayout.AngleOf(position), BaseLayout.GateAngle), -35f, 35f);
            return BaseLayout.Polar(BaseLayout.AngleOf(position) + deflection,
                                    Mathf.Max(GateOrbit, distance - 12f));
        }

        /// <summary>Out of the base by the gate.</summary>
        static Vector3 LeaveWaypoint(Vector3 position)
        {
            return BaseLayout.AngleFromGate(position) > 20f ? BaseLayout.GateInner : BaseLayout.GateOuter;
        }

        void PickWanderTarget(Vector3 position)
        {
            _nextWander = Time.time + Random.Range(4f, 8f);

            // With a full cargo bay there is no point hunting crates.
            var vehicle = VehicleController.Active;
            if (!(vehicle != null && vehicle.Systems.CargoFull)
                && TryNearestCrate(position, 45f, out var crate, 9f))
            {
                _wanderTarget = crate.transform.position;
                return;
            }

            if (Random.value < 0.4f && TryNearestBooster(position, 40f, out var booster))
            {
                _wanderTarget = booster.transform.position;
                return;
            }

            var rust = NearestRust(position, 14f, 55f);
            if (rust != null && Random.value < 0.75f)
            {
                var toRust = Flat(rust.transform.position - position);
                _wanderTarget = position + toRust.normalized * Mathf.Max(0f, toRust.magnitude - 10f)
                              + Random.insideUnitSphere * 4f;
                _wanderTarget.y = 0f;
                return;
            }

            // Nothing worth heading for: a random point in a ring around the truck.
            var roam = Random.insideUnitCircle.normalized * Random.Range(25f, 60f);
            var target = position + new Vector3(roam.x, 0f, roam.y);
            if (target.magnitude > 180f) target = target.normalized * 120f;
            // Keep the target clear of the base.
            if (BaseLayout.Distance(target) < BaseLayout.ClearRadius)
                target = BaseLayout.Center + Flat(target - BaseLayout.Center).normalized * 36f;
            _wanderTarget = target;
        }

        // ------------------------------------------------------------ gunner

        void Gun(VehicleController vehicle)
        {
            var position = vehicle.transform.position;
            var target = Enemies.Nearest(position, CannonMinDistance, CannonMaxDistance);

            if (target == null)
            {
                // Nothing in range: point ahead of the truck.
                _aim = position + vehicle.transform.forward * 10f;
                return;
            }

            if (target != _target)
            {
                _target = target;
                _aimError = Random.insideUnitCircle * 1.5f;
            }

            var flight = Flat(target.transform.position - position).magnitude / 30f;
            _aim = target.AimCenter + target.Velocity * flight
                 + new Vector3(_aimError.x, 0f, _aimError.y);
            _buttons |= CrewPlayer.Buttons.Primary;
        }

        // -------------------------------------------------------------- shooter

        void Shoot(VehicleController vehicle)
        {
            var position = vehicle.transform.position;
            var target = Enemies.Nearest(position, 0f, MachineGunDistance);

            if (target == null)
            {
                _aim = position - vehicle.transform.forward * 8f;
                return;
            }

            var noiseTime = Time.time * 1.7f;
            _aim = target.AimCenter
                 + new Vector3(Mathf.PerlinNoise(_seed, noiseTime) - 0.5f, 0f, Mathf.PerlinNoise(noiseTime, _seed) - 0.5f) * 1.6f;

            // Near the jam point, stop squeezing the trigger and wait for the barrel to cool.
            if (vehicle.Weapons.BarrelTemperature.Value > 145f) _coolingBarrel = true;
            if (vehicle.Weapons.BarrelTemperature.Value < 95f) _coolingBarrel = false;

            if (_coolingBarrel || vehicle.Weapons.IsJammed) return;

            _buttons |= CrewPlayer.Buttons.Primary;
        }

        // ------------------------------------------------------------ collector

        void Collect(VehicleController vehicle)
        {
            var systems = vehicle.Systems;
            var harpoon = vehicle.Harpoon;

            // Clear the ice on the seat first.
            if (vehicle.Stations.IceOf(StationId.Collector) > 0.3f)
            {
                _buttons |= CrewPlayer.Buttons.Work;
                return;
            }

            // Use the magnet when there is room in the bay and at least two crates in reach.
            if (harpoon.MagnetReady && !systems.CargoFull && CountCratesNear(vehicle, harpoon.MagnetRadius) >= 2)
            {
                _buttons |= CrewPlayer.Buttons.Secondary;
            }

            if (harpoon.State.Value == VehicleHarpoon.HookState.Attached)
            {
                _aim = harpoon.HookPosition.Value;
                _buttons |= CrewPlayer.Buttons.Primary;
                return;
            }

            // Service the hull. There is no gauge up here, so the threshold is a rule:
            // below 60%, or already mid-repair, in which case keep going while below 80%.
            var repair = vehicle.Repair;
            if (repair != null)
            {
                if (repair.Repairing.Value || systems.Hull.Value < systems.MaxHull * 0.6f)
                {
                    if (harpoon.State.Value == VehicleHarpoon.HookState.Idle)
                    {
                        var keepRepairing = systems.Hull.Value < systems.MaxHull * 0.8f;
                        repair.ServerSetMode(keepRepairing);
                        if (keepRepairing)
                        {
                            repair.ServerBotTick();
                            return;
                        }
                    }
                }
            }

            // Otherwise hook the nearest crate in reach of the crane.
            if (harpoon.State.Value == VehicleHarpoon.HookState.Idle
                && !systems.CargoFull
                && TryNearestCrate(harpoon.CraneTipPosition, harpoon.Range - 1f, out var crate))
            {
                _aim = crate.transform.position;
                _buttons |= CrewPlayer.Buttons.Primary;
            }
        }

        void DefendBase(StationId station)
        {
            switch (station)
            {
                case StationId.Driver: KeepLamp(); break;
                case StationId.Gunner: ManTower(BaseTower.Get(BaseTower.Weapon.Cannon)); break;
                case StationId.Shooter: ManTower(BaseTower.Get(BaseTower.Weapon.MachineGun)); break;
                case StationId.Collector: Porter(); break;
            }
        }

        // Aims the lamp at the nearest enemy in range and fires while it is inside the beam cone.
        void KeepLamp()
        {
            var lamp = BaseLamp.Instance;
            if (lamp == null) return;
            var position = lamp.transform.position;

            var target = Enemies.Nearest(position, NightVisibility.CoreRadius, lamp.BeamRange);
            if (target == null)
            {
                // Nothing to light: keep the aim out along the beam.
                _aim = position + Quaternion.Euler(0f, 48f * Time.deltaTime, 0f) * lamp.BeamDirection * BaseLamp.Range;
                return;
            }

            _aim = target.transform.position;
            if (NightVisibility.InCone(target.transform.position, position, lamp.BeamDirection,
                                       lamp.BeamRange, 16f))
                _buttons |= CrewPlayer.Buttons.Primary;
        }

        void ManTower(BaseTower tower)
        {
            if (tower == null) return;
            var position = tower.PivotPosition;

            if (tower.Ice.Value > 0.3f) _buttons |= CrewPlayer.Buttons.Work;

            var target = Enemies.Nearest(position, tower.MinRange + 1f, tower.Range - 1f);
            if (target == null)
            {
                _aim = position + Flat(BaseLayout.GateOuter - position).normalized * 8f;
                return;
            }

            bool cannon = tower.Kind == BaseTower.Weapon.Cannon;
            if (target != _target)
            {
                _target = target;
                _aimError = Random.insideUnitCircle * (cannon ? 1.2f : 0.8f);
            }

            var flight = cannon
                ? Flat(target.transform.position - position).magnitude / 28f
                : 0.1f;
            _aim = target.AimCenter + target.Velocity * flight + new Vector3(_aimError.x, 0f, _aimError.y);
            _buttons |= CrewPlayer.Buttons.Primary;
        }

        void Porter()
        {
            var porter = BasePorter.Instance;
            if (porter == null || !porter.Active.Value) return;
            var position = porter.transform.position;

            // Carrying: take the shells to the emptiest tower. Empty-handed: fetch shells when a
            // tower runs low. Otherwise go and repair the most damaged structure.
            Vector3 destination = BaseLayout.PorterHome;
            BaseStructure damaged = null;
            var tower = NeediestTower(porter.Carrying.Value ? 1f : 0.5f);
            if (porter.Carrying.Value && tower != null)
                destination = tower.transform.position;
            else if (!porter.Carrying.Value && tower != null)
                destination = BaseLayout.AmmoPile;
            else
            {
                damaged = MostDamaged();
                if (damaged != null) destination = TargetMath.ClosestPoint(damaged, position);
            }

            var to = Flat(destination - position);
            if (to.magnitude > 1f) _move = IsoMath.WorldToScreenDir(to.normalized);

            if (damaged != null && TargetMath.Distance(damaged, position) < 1.9f)
                _buttons |= CrewPlayer.Buttons.Work;
        }

        static BaseTower NeediestTower(float below)
        {
            BaseTower best = null;
            float lowest = below;
            for (byte w = 0; w < 2; w++)
            {
                var tower = BaseTower.Get((BaseTower.Weapon)w);
                if (tower == null || tower.Ammo01 >= lowest) continue;
                lowest = tower.Ammo01;
                best = tower;
            }
            return best;
        }

        // An iced-up tower counts as the most damaged of all.
        static BaseStructure MostDamaged()
        {
            BaseStructure worst = null;
            float lowest = 0.8f;
            foreach (var structure in BaseStructure.All)
            {
                float health = structure.TryGetComponent<BaseTower>(out var tower) && tower.Ice.Value > 0.2f
                    ? 0f : structure.Health01;
                if (health >= lowest) continue;
                lowest = health;
                worst = structure;
            }
            return worst;
        }

        // --------------------------------------------------- cargo and targets

        static bool TryNearestCrate(Vector3 position, float maxDistance, out LootCrate crate,
                                    float minDistance = 0f)
        {
            crate = null;
            float best = maxDistance * maxDistance;
            float floor = minDistance * minDistance;
            foreach (var candidate in LootCrate.All)
            {
                if (candidate.Hooked.Value) continue;
                var d = Flat(candidate.transform.position - position).sqrMagnitude;
                if (d > best || d < floor) continue;
                best = d;
                crate = candidate;
            }
            return crate != null;
        }

        /// <summary>Crates within reach of the crane's magnet.</summary>
        static int CountCratesNear(VehicleController vehicle, float radius)
        {
            int count = 0;
            foreach (var candidate in LootCrate.All)
            {
                if (candidate.Hooked.Value) continue;
                if (TargetMath.Distance(vehicle, candidate.transform.position) <= radius) count++;
            }
            return count;
        }

        static bool TryNearestBooster(Vector3 position, float maxDistance, out BoosterPickup booster)
        {
            booster = null;
            float best = maxDistance * maxDistance;
            foreach (var candidate in BoosterPickup.All)
            {
                var d = Flat(candidate.transform.position - position).sqrMagnitude;
                if (d > best) continue;
                best = d;
                booster = candidate;
            }
            return booster != null;
        }

        static EnemyBase NearestRust(Vector3 position, float minDistance, float maxDistance)
        {
            EnemyBase best = null;
            float bestSq = maxDistance * maxDistance;
            float floorSq = minDistance * minDistance;
            foreach (var candidate in EnemyBase.All)
            {
                if (!EnemyInfo.IsRust(candidate.Kind)) continue;
                var d = Flat(candidate.transform.position - position).sqrMagnitude;
                if (d > bestSq || d < floorSq) continue;
                bestSq = d;
                best = candidate;
            }
            return best;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
