/*
 * Runs both crew weapons of one vehicle: a turret cannon whose shell lands after a flight delay
 * and deals area damage, and a machine gun that raycasts each shot and heats its barrel. A human
 * gunner's client turns the turret, checks its own reload, plays the shot effects at once and asks
 * the server to fire; the server checks the sender, station, freeze, game state and its own reload
 * before scheduling the impact and telling the other clients. Machine-gun fire, bot crew and
 * barrel cooling run only on the server, and the barrel state reaches clients through two network
 * variables. Every frame ends by turning both pivots to a predicted or replicated yaw.
 */
using GarteTo.Audio;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Огневая машины: пушка наводчика (инерционный наводчик, выстрел + урон по области) и
    /// пулемёт стрелка (лучом, нагрев ствола, перегрев-клин). Прицеливает каждый у своего пульта
    /// (CrewPlayer), клиенты чувствуют себя мгновенно, сервер — проводит выстрел один раз.
    /// </summary>
    public sealed class VehicleWeapons : NetworkBehaviour
    {
        /// <summary>
        /// Traverse values are turn rates in degrees per second for MoveTowardsAngle; ApplyYaw uses
        /// 1.5 times this rate when a remote angle is catching up.
        /// </summary>
        [Header("Пушка (наводчик)")] [SerializeField] private Transform turretPivot;
        [SerializeField] private Transform turretMuzzle;
        [SerializeField] private float turretTraverse = 90f;
        [SerializeField] private float cannonReload = 2.5f;
        [SerializeField] private float cannonRange = 30f;
        /// <summary>
        /// Aim distances are clamped between cannonMinRange and cannonRange, so shells never land
        /// closer than 6.5 m or farther than 30 m from the turret pivot at these defaults.
        /// </summary>
        [SerializeField] private float cannonMinRange = 6.5f;
        [SerializeField] private float shellSpeed = 30f;
        [SerializeField] private float cannonDamage = 60f;
        [SerializeField] private float cannonRadius = 2.2f;

        /// <summary>Круг у машины, внутри которого взрыв снаряда врагов не задевает.</summary>
        public const float CannonSafeRadius = 4f;

        /// <summary>
        /// Shooter id passed for bot shots, so CannonFiredRpc's skip of the firing client does not
        /// apply to them.
        /// </summary>
        private const ulong BotShooter = ulong.MaxValue;

        /// <summary>Ближе этой дистанции пушка не бьёт.</summary>
        public float CannonMinRange => cannonMinRange;

        [Header("Пулемёт (стрелок)")] [SerializeField] private Transform mountPivot;
        [SerializeField] private Transform mountMuzzle;
        [SerializeField] private float mountTraverse = 360f;
        /// <summary>
        /// Shots per second before the heat multiplier; mgSpread is the maximum random yaw offset
        /// in degrees to either side, and the default mask of ~0 hits every layer.
        /// </summary>
        [SerializeField] private float mgRate = 12f;
        [SerializeField] private float mgDamage = 6f;
        [SerializeField] private float mgSpread = 4f;
        [SerializeField] private float mgRange = 25f;
        [SerializeField] private LayerMask mgMask = ~0;

        /// <summary>0..1 — тепло ствола.</summary>
        public float BarrelHeat01 => Mathf.InverseLerp(BarrelHeatModel.Ambient, BarrelHeatModel.Overheat, BarrelTemperature.Value);

        /// <summary>0..1 — готовность пушки.</summary>
        public float ReloadProgress01 => cannonReload <= 0f
            ? 1f
            : 1f - Mathf.Clamp01((_reloadReadyAt - Time.time) / _reloadLength);

        /// <summary>Сколько перезарядки осталось для HUD, без чтения внутренних полей контроллера.</summary>
        public float ReloadSecondsRemaining => Mathf.Max(0f, _reloadReadyAt - Time.time);

        /// <summary>Перегрев ИЛИ замок клина (пульт стрелка заморожен) — ровно одна причина «заклинило» для пулемёта.</summary>
        public bool IsJammed => Overheated.Value || (_vehicle != null && _vehicle.Stations.IsFrozen(StationId.Shooter));

        /// <summary>
        /// Both are written only inside IsServer paths and read by clients for the heat gauge and
        /// IsJammed.
        /// </summary>
        public readonly NetworkVariable<float> BarrelTemperature = new(BarrelHeatModel.Ambient);
        public readonly NetworkVariable<bool> Overheated = new(false);

        private VehicleController _vehicle;
        /// <summary>
        /// Client-side reload clock of the local gunner; _reloadLength starts at 1 so
        /// ReloadProgress01 never divides by zero before the first shot.
        /// </summary>
        private float _reloadReadyAt;
        private float _reloadLength = 1f;
        /// <summary>
        /// Separate server reload gate for human shots; bots use _botReloadReadyAt instead.
        /// </summary>
        private float _serverReloadReadyAt;
        /// <summary>
        /// _local yaws are the locally predicted aim, _shown yaws are what the pivots actually
        /// display, and _bot yaws are tracked on the server for bot occupants.
        /// </summary>
        private float _localTurretYaw;
        private float _localMountYaw;
        private float _shownTurretYaw;
        private float _shownMountYaw;
        private float _botReloadReadyAt;
        /// <summary>
        /// Time of the next machine-gun shot, advanced one interval per shot so the rate stays
        /// steady across frames.
        /// </summary>
        private float _nextShot;
        private float _botTurretYaw;
        private float _botMountYaw;
        /// <summary>
        /// Last station seen locally, used to detect a seat change.
        /// </summary>
        private StationId _lastLocalStation = StationId.None;

        private void Awake() => _vehicle = GetComponent<VehicleController>();

        private float CannonDamage => cannonDamage
                                      * UpgradeCatalog.CannonDamageMultiplier(GameCycle.LevelOf(UpgradeId.Cannon))
                                      * _vehicle.Systems.WeaponDamageMultiplier;

        private float MachineGunDamage => mgDamage
                                          * UpgradeCatalog.MachineGunDamageMultiplier(GameCycle.LevelOf(UpgradeId.MachineGun))
                                          * _vehicle.Systems.WeaponDamageMultiplier;

        /// <summary>
        /// Heat per shot is halved whenever the weapon damage multiplier is above 1.
        /// </summary>
        private float ShotHeat => BarrelHeatModel.ShotHeat
                                  * UpgradeCatalog.MachineGunHeatMultiplier(GameCycle.LevelOf(UpgradeId.MachineGun))
                                  * (_vehicle.Systems.WeaponDamageMultiplier > 1f ? 0.5f : 1f);

        /// <summary>
        /// Server-side cooling runs first, then local aiming, then server firing, and finally both
        /// pivots are turned, so the display uses yaws updated this frame.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned) return;

            if (IsServer)
            {
                BarrelTemperature.Value =
                    BarrelHeatModel.Cool(BarrelTemperature.Value, Overheated.Value, Time.deltaTime);
                // Hysteresis: the overheat lock is only released once the barrel has cooled down
                // to Unlock, not as soon as it drops below Overheat.
                if (Overheated.Value && BarrelTemperature.Value <= BarrelHeatModel.Unlock) Overheated.Value = false;
            }

            if (_vehicle.IsParkedForNight)
            {
                // Clearing the station makes the yaw re-sync from the shown angle once the vehicle
                // drives again.
                _lastLocalStation = StationId.None;
                return;
            }

            var player = CrewPlayer.Local;
            var station = _vehicle.Stations.LocalStation;
            // Пост сменился — локальная наводка начинает с того угла, который сейчас показан.
            if (station != _lastLocalStation)
            {
                if (station == StationId.Gunner) _localTurretYaw = _shownTurretYaw;
                if (station == StationId.Shooter) _localMountYaw = _shownMountYaw;
                _lastLocalStation = station;
            }


            if (player != null && player.Input != null && !_vehicle.Systems.IsGameOver)
            {
                if (station == StationId.Gunner) UpdateLocalGunner(player);
                else if (station == StationId.Shooter) UpdateLocalShooter(player);
            }

            // Human gunners fire through FireCannonRpc; bot gunners and every shooter are driven
            // here, because the server reads the held button itself.
            if (IsServer)
            {
                if (_vehicle.Stations.TryGetOccupant(StationId.Gunner, out var gunner) && gunner.IsBot)
                    UpdateBotGunner(gunner);
                if (_vehicle.Stations.TryGetOccupant(StationId.Shooter, out var shooter))
                    UpdateServerShooter(shooter);
            }

            ApplyYaw(turretPivot, StationId.Gunner, _localTurretYaw, ref _shownTurretYaw, turretTraverse);
            ApplyYaw(mountPivot, StationId.Shooter, _localMountYaw, ref _shownMountYaw, mountTraverse);
        }

        /// <summary>
        /// Turns at most turretTraverse degrees per second toward the aim point and publishes the
        /// angle with SetAimYaw, so others can show it.
        /// </summary>
        private void UpdateLocalGunner(CrewPlayer player)
        {
            if (player.Input.GameplayBlocked) return;
            var wanted = LocalYawTo(turretPivot, player.AimPoint.Value);
            _localTurretYaw = Mathf.MoveTowardsAngle(_localTurretYaw, wanted, turretTraverse * Time.deltaTime);
            player.SetAimYaw(_localTurretYaw);

            // Замок клина: корпус заморожен — цель наводим, выстрела нет (пульт оператора заклинило).
            if (_vehicle.Stations.IsFrozen(StationId.Gunner)) return;
            // Fires only on a fresh press while the local reload clock has run out; the server
            // still applies its own reload gate.
            if (!player.Input.PrimaryDown || Time.time < _reloadReadyAt) return;

            // The full length is stored so ReloadProgress01 stays correct when the jam doubles the
            // reload; for example, at 2.5 s with 1 s left the progress is 0.6.
            _reloadLength = CurrentReload();
            _reloadReadyAt = Time.time + _reloadLength;
            var origin = turretMuzzle.position;
            var target = CannonTarget(player.AimPoint.Value);

            // Клиентский предпоказ: вспышка+выстрел у дульного среза и та же траектория снаряда.
            GameAudio.Play(Sfx.Cannon, origin);
            Fx.MuzzleFlash(origin);
            Fx.Shell(origin, target, shellSpeed, cannonRadius);
            Fx.ShakeNear(origin, 1f, 0.08f);
            // Effects play before the RPC, so the shooting client sees the shot at once;
            // CannonFiredRpc later skips this client.
            FireCannonRpc(origin, target);
        }

        private void UpdateBotGunner(CrewPlayer bot)
        {
            var wanted = LocalYawTo(turretPivot, bot.AimPoint.Value);
            _botTurretYaw = Mathf.MoveTowardsAngle(_botTurretYaw, wanted, turretTraverse * Time.deltaTime);
            bot.SetAimYaw(_botTurretYaw);

            // Паузы и заморозки — ровно свои же: конец игры и замок клина.
            if (_vehicle.Systems.IsGameOver || _vehicle.Stations.IsFrozen(StationId.Gunner)) return;
            if (!bot.IsHeld(CrewPlayer.Buttons.Primary) || Time.time < _botReloadReadyAt) return;
            // Bots also wait until the turret is within 6 degrees of the wanted angle, so a shot
            // does not go off while the turret is still swinging.
            if (Mathf.Abs(Mathf.DeltaAngle(_botTurretYaw, wanted)) > 6f) return;

            _botReloadReadyAt = Time.time + CurrentReload();
            var origin = turretMuzzle.position;
            ServerFireCannon(origin, CannonTarget(bot.AimPoint.Value), BotShooter);
        }

        /// <summary>Когда котёл остыл, пушка перезаряжается вдвое дольше.</summary>
        private float CurrentReload()
        {
            // Base reload times the cannon upgrade multiplier, doubled while HeatModel reports a
            // weapons jam; for example, 2.5 s with a multiplier of 1 becomes 5 s.
            return cannonReload * UpgradeCatalog.CannonReloadMultiplier(GameCycle.LevelOf(UpgradeId.Cannon))
                                * (HeatModel.WeaponsJam(_vehicle.Systems.Heat.Value) ? 2f : 1f);
        }

        /// <summary>
        /// Точка падения снаряда: вдоль ствола башни, дистанция до прицела зажата
        /// между мёртвой зоной и дальностью пушки, на уровне земли.
        /// </summary>
        private Vector3 CannonTarget(Vector3 aimPoint)
        {
            // The shell lands along the turret's current flat facing, not toward the aim point;
            // only the aim distance is used, clamped, so at the default ranges a 3 m aim gives 6.5
            // m and a 40 m aim gives 30 m.
            var origin = turretPivot.position;
            var dir = new Vector3(aimPoint.x - origin.x, 0f, aimPoint.z - origin.z);

            var dist = Mathf.Clamp(dir.magnitude, cannonMinRange, cannonRange);

            var forward = turretPivot.forward;
            forward.y = 0f;
            forward.Normalize();

            var point = origin + forward * dist;
            point.y = 0f;
            return point;
        }

        [Rpc(SendTo.Server)]
        private void FireCannonRpc(Vector3 origin, Vector3 target, RpcParams rpcParams = default)
        {
            // The sender must be a human at the Gunner station while the game is not over, and the
            // target must be finite, before any shot is accepted.
            var senderId = rpcParams.Receive.SenderClientId;
            if (!CrewPlayer.TryGetHuman(senderId, out var player)) return;
            if (_vehicle.Stations.StationOf(player.CrewId) != StationId.Gunner || _vehicle.Systems.IsGameOver)
                return;
            if (!IsFinite(target) || _vehicle.Stations.IsFrozen(StationId.Gunner) || Time.time < _serverReloadReadyAt) return;
            // Запас на разброс задержки сети: честный выстрел по готовности не теряется.
            _serverReloadReadyAt = Time.time + CurrentReload() * 0.9f;
            // The client's target is re-clamped to the cannon's range, while the origin is taken
            // from the server's own muzzle.
            ServerFireCannon(turretMuzzle.position, ClampCannonTarget(target), senderId);
        }

        private static bool IsFinite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>Точка падения с клиента, приведённая к дальности пушки от башни, на уровне земли.</summary>
        private Vector3 ClampCannonTarget(Vector3 target)
        {
            // Unlike CannonTarget, this keeps the client's direction; a target almost on top of
            // the pivot falls back to the turret's forward direction to avoid normalising a zero
            // vector.
            var origin = turretPivot.position;
            var dir = new Vector3(target.x - origin.x, 0f, target.z - origin.z);
            if (dir.sqrMagnitude < 1e-6f)
            {
                dir = turretPivot.forward;
                dir.y = 0f;
            }

            var dist = Mathf.Clamp(dir.magnitude, cannonMinRange, cannonRange);
            var point = origin + dir.normalized * dist;
            point.y = 0f;
            return point;
        }

        /// <summary>
        /// Flight time is straight-line distance over shell speed, so a 30 m shot at 30 m/s deals
        /// its damage 1 s later.
        /// </summary>
        private void ServerFireCannon(Vector3 origin, Vector3 target, ulong shooterClient)
        {
            var travelTime = Vector3.Distance(origin, target) / shellSpeed;
            StartCoroutine(ServerShellImpact(target, travelTime));
            CannonFiredRpc(origin, target, shooterClient);
        }

        /// <summary>Урон считается в момент долёта снаряда.</summary>
        private System.Collections.IEnumerator ServerShellImpact(Vector3 target, float delay)
        {
            // The safe circle uses the vehicle position at impact time, not at launch, so a moving
            // vehicle carries its protection with it.
            yield return new WaitForSeconds(delay);
            // Безопасный круг считается от центра корпуса.
            Enemies.ServerDamageInRadius(target, cannonRadius, CannonDamage, transform.position, CannonSafeRadius);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void CannonFiredRpc(Vector3 origin, Vector3 target, ulong shooterClient)
        {
            // Skips only the client whose id matches the shooter, which has already shown its
            // predicted effects; bot shots use BotShooter, so the checked clients play them.
            if (shooterClient == NetworkManager.LocalClientId) return;
            GameAudio.Play(Sfx.Cannon, origin);
            Fx.MuzzleFlash(origin);
            Fx.Shell(origin, target, shellSpeed, cannonRadius);
        }

        /// <summary>
        /// The local shooter only aims here; its firing happens on the server in
        /// UpdateServerShooter.
        /// </summary>
        private void UpdateLocalShooter(CrewPlayer player)
        {
            if (player.Input.GameplayBlocked) return;
            var wanted = LocalYawTo(mountPivot, player.AimPoint.Value);
            _localMountYaw = Mathf.MoveTowardsAngle(_localMountYaw, wanted, mountTraverse * Time.deltaTime);
            player.SetAimYaw(_localMountYaw);
        }

        private void UpdateServerShooter(CrewPlayer shooter)
        {
            // Human shooters publish their own AimYaw; only bot aim is turned here on the server.
            if (shooter.IsBot)
            {
                var wanted = LocalYawTo(mountPivot, shooter.AimPoint.Value);
                _botMountYaw = Mathf.MoveTowardsAngle(_botMountYaw, wanted, mountTraverse * Time.deltaTime);
                shooter.SetAimYaw(_botMountYaw);
            }

            if (_vehicle.Systems.IsGameOver || IsJammed || !shooter.IsHeld(CrewPlayer.Buttons.Primary)) return;

            // Example: at 12 shots per second and a multiplier of 1, the interval is about 0.083
            // s.
            var interval = 1f / (mgRate * HeatModel.FireRateMultiplier(_vehicle.Systems.Heat.Value));
            // Any backlog is capped at 0.1 s, so after a pause only about two shots fire in one
            // frame at 12 shots per second instead of a burst.
            if (_nextShot < Time.time - 0.1f) _nextShot = Time.time - 0.1f;

            while (_nextShot <= Time.time)
            {
                _nextShot += interval;
                var end = RaycastMachineGun(shooter.AimPoint.Value, shooter.AimYaw.Value,
                    out var target);
                target?.RequestDamage(MachineGunDamage);
                // Temperature is capped at Overheat; reaching it sets the lock and ends this
                // frame's shots.
                BarrelTemperature.Value = Mathf.Min(BarrelHeatModel.Overheat, BarrelTemperature.Value + ShotHeat);
                MachineGunFiredRpc(mountMuzzle.position, end);
                if (BarrelTemperature.Value >= BarrelHeatModel.Overheat)
                {
                    Overheated.Value = true;
                    break;
                }
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void MachineGunFiredRpc(Vector3 origin, Vector3 end)
        {
            Fx.Tracer(origin, end);
            GameAudio.Play(Sfx.MachineGun, origin);
            // Roughly 30% of shots also show a muzzle flash.
            if (Random.value < 0.3f) Fx.MuzzleFlash(origin);
        }

        private Vector3 RaycastMachineGun(Vector3 aimPoint, float yaw, out IDamageable target)
        {
            target = null;
            var origin = mountMuzzle.position;
            // Aim points at ground level are raised to 0.8 m, so the ray aims at about body
            // height.
            var toPoint = new Vector3(aimPoint.x, aimPoint.y > 0.01f ? aimPoint.y : 0.8f, aimPoint.z) - origin;
            // Heading comes from the replicated yaw in the vehicle's frame, not straight from the
            // aim point, so shots follow the shown mount angle.
            var heading = transform.TransformDirection(Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
            var horizontal = new Vector2(toPoint.x, toPoint.z).magnitude;
            // The horizontal distance is floored at 1 m, so very close aim points do not produce
            // steep pitch angles.
            var pitch = Mathf.Atan2(toPoint.y, Mathf.Max(horizontal, 1f));
            var direction = heading * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
            direction = Quaternion.Euler(0f, Random.Range(-mgSpread, mgSpread), 0f) * direction;

            // Trigger colliders also count as hits; a miss ends the tracer at full range.
            if (!Physics.Raycast(origin, direction, out var hit, mgRange, mgMask,
                    QueryTriggerInteraction.Collide))
                return origin + direction * mgRange;

            // The damage target is looked up on the hit collider or its parents, and stays null
            // when none is found.
            target = hit.collider.GetComponentInParent<IDamageable>();
            return hit.point;
        }

        public void ServerResetWeapons()
        {
            // Resets the barrel and sets all four timers to zero, so every weapon can fire at once
            // afterwards.
            if (!IsServer) return;
            BarrelTemperature.Value = BarrelHeatModel.Ambient;
            Overheated.Value = false;
            _nextShot = _botReloadReadyAt = _reloadReadyAt = _serverReloadReadyAt = 0f;
        }

        private float LocalYawTo(Transform pivot, Vector3 worldPoint)
        {
            // The direction is moved into the vehicle's frame, so the angle is measured from its
            // forward axis; a point straight to the right gives 90.
            var local = transform.InverseTransformDirection(worldPoint - pivot.position);
            return Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Вид в наводку с сервера: наш пост — точное предсказание, другой — угол наводчика/стрелка;
        /// чужой угол догоняется плавно, без рывков.
        /// </summary>
        private void ApplyYaw(Transform pivot, StationId station, float localPredicted,
            ref float shown, float traverse)
        {
            if (pivot == null) return;
            // Our own station shows the prediction exactly; another station eases toward its
            // occupant's replicated AimYaw at 1.5 times the traverse rate; an empty station keeps
            // its last shown angle.
            var isLocal = _vehicle.Stations.LocalStation == station;
            var target = shown;
            if (isLocal) target = localPredicted;
            else if (_vehicle.Stations.TryGetOccupant(station, out var occupant))
                target = occupant.AimYaw.Value;
            shown = isLocal
                ? target
                : Mathf.MoveTowardsAngle(shown, target, traverse * 1.5f * Time.deltaTime);
            pivot.localRotation = Quaternion.Euler(0f, shown, 0f);
        }
    }
}
