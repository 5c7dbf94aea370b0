using System;
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Стационарная турель защиты Базы: пушка или пулемёт.
    ///
    /// Пушка: выстрел по нажатию, перезарядка по времени, снаряд без сетевого объекта, взрыв по радиусу
    /// в точке, рассчитанной в момент выстрела.
    /// Пулемёт: удержание, огонь каждые 1/12 с, разброс ±3°, попадание рейкастом с уроном напрямую.
    /// Свой ствол поворачивается по вводу, чужой догоняет AimYaw занявшего пост.
    /// </summary>
    public sealed class BaseTower : NetworkBehaviour
    {
        public enum Weapon : byte { Cannon, MachineGun }

        const float CannonDamage  = 70f;
        const float CannonRadius  = 2.4f;
        const float CannonReload  = 2.2f;
        const float CannonRange   = 30f;
        const float CannonMinRange = 4f;      // ближе точка взрыва не подводится
        const float ShellSpeed    = 28f;
        const float CannonTraverse = 100f;
        const int CannonAmmo = 10;
        const float MgDamage = 7f, MgRate = 12f, MgSpread = 3f, MgRange = 24f;
        const float MgTraverse = 300f;
        const int MgAmmo = 180;
        const float ChipIcePerSecond = 0.8f;
        public const float CrateRefill = 0.6f;

        /// <summary>Минимальная дальность: у пушки ближе бить нельзя, у пулемёта ограничения нет.</summary>
        public float MinRange => weapon == Weapon.Cannon ? CannonMinRange : 0f;

        [SerializeField] private Weapon weapon;
        [SerializeField] private Transform pivot, muzzle;
        [SerializeField] private Renderer head;

        /// <summary>Боезапас: пишет сервер, ящик пополняет (<see cref="ServerRefill"/>).</summary>
        public readonly NetworkVariable<int> Ammo = new(0);
        /// <summary>Лёд в стволе: 0 — ствол свободен, 1 — намертво.</summary>
        public readonly NetworkVariable<float> Ice = new(0f);

        public Weapon Kind => weapon;
        public BaseStructure Structure => _structure;
        public StationId Station => weapon == Weapon.Cannon ? StationId.Gunner : StationId.Shooter;
        public float Range => weapon == Weapon.Cannon ? CannonRange : MgRange;
        /// <summary>Скорость поворота ствола, °/с.</summary>
        public float Traverse => weapon == Weapon.Cannon ? CannonTraverse : MgTraverse;
        public bool IsFrozen => Ice.Value >= 1f;
        public bool HasAmmo => Ammo.Value > 0;
        public bool CanFire => _structure != null && _structure.IsAlive && !IsFrozen && HasAmmo;

        /// <summary>Точка оси ствола (или самой турели, если оси нет).</summary>
        public Vector3 PivotPosition => pivot != null ? pivot.position : transform.position;
        public Vector3 MuzzlePosition => muzzle != null ? muzzle.position : PivotPosition;
        public int HitMask => hitMask;

        /// <summary>Ёмкость боезапаса с поправкой на текущий уровень улучшения «Турелей».</summary>
        public int AmmoCapacity => Mathf.RoundToInt((weapon == Weapon.Cannon ? CannonAmmo : MgAmmo)
                                                   * UpgradeCatalog.TowerAmmoMultiplier(GameCycle.LevelOf(UpgradeId.Towers)));
        public float Ammo01 => AmmoCapacity <= 0 ? 0 : Mathf.Clamp01((float)Ammo.Value / AmmoCapacity);

        /// <summary>Урон турели умножается по уровню «Турелей» Базы.</summary>
        private float DamageMultiplier => UpgradeCatalog.TowerDamageMultiplier(GameCycle.LevelOf(UpgradeId.Towers));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { s_ByWeapon[0] = null; s_ByWeapon[1] = null; }

        private static readonly BaseTower[] s_ByWeapon = new BaseTower[2];
        public static BaseTower Get(Weapon weapon) => s_ByWeapon[(byte)weapon];

        /// <summary>Турель, которую обслуживает данный пост.</summary>
        public static BaseTower ForStation(StationId station) => station switch
        {
            StationId.Gunner => Get(Weapon.Cannon),
            StationId.Shooter => Get(Weapon.MachineGun),
            _ => null,
        };

        private BaseStructure _structure;
        private float _localYaw, _botYaw, _shownYaw;
        private bool _wasLocal;
        private float _reloadReadyAt;
        private float _nextShot, _nextTracer;

        private int _shownLook = -1;
        [SerializeField] private LayerMask hitMask = ~0;

        private void Awake() => _structure = GetComponent<BaseStructure>();

        public override void OnNetworkSpawn()
        {
            s_ByWeapon[(byte)weapon] = this;
            if (IsServer) Ammo.Value = AmmoCapacity;
        }

        public override void OnNetworkDespawn()
        {
            if (s_ByWeapon[(byte)weapon] == this) s_ByWeapon[(byte)weapon] = null;
        }

        private void Update()
        {
            if (!IsSpawned) return;

            var cycle = GameCycle.Instance;
            var vehicle = VehicleController.Active;
            bool live = cycle != null && cycle.BaseDefense && vehicle != null && !vehicle.Systems.IsGameOver;
            CrewPlayer occupant = null;
            if (live) vehicle.Stations.TryGetOccupant(Station, out occupant);

            bool occupantIsLocal = occupant != null && occupant == CrewPlayer.Local && occupant.Input != null;
            if (occupantIsLocal && !_wasLocal) _localYaw = _shownYaw;
            _wasLocal = occupantIsLocal;

            if (occupantIsLocal)
            {
                _localYaw = Mathf.MoveTowardsAngle(_localYaw, YawTo(occupant.AimPoint.Value), Traverse * Time.deltaTime);
                occupant.SetAimYaw(_localYaw);
                // Пушка стреляет через FireRpc на сервер; пулемёт ведёт огонь на сервере по удерживаемой кнопке.
                if (weapon == Weapon.Cannon && occupant.Input.Primary.WasPressedThisFrame())
                    FireRpc();
            }
            else if (IsServer && occupant != null && occupant.IsBot)
            {
                _botYaw = Mathf.MoveTowardsAngle(_botYaw, YawTo(occupant.AimPoint.Value), Traverse * Time.deltaTime);
                occupant.SetAimYaw(_botYaw);
                // Логика огня болванки у сервера дальше в этом же Update, в ServerTick.
            }

            // Свой ствол следует за вводом (_localYaw), чужой — за AimYaw занявшего пост.
            float targetYaw = occupantIsLocal ? _localYaw
                            : occupant != null ? occupant.AimYaw.Value : _shownYaw;
            // Чужой угол догоняется поворотом в полтора раза быстрее хода ствола, без скачков.
            _shownYaw = occupantIsLocal ? targetYaw : Mathf.MoveTowardsAngle(_shownYaw, targetYaw, Traverse * 1.5f * Time.deltaTime);

            if (pivot != null) pivot.rotation = Quaternion.Euler(0, _shownYaw, 0);

            if (live && occupant != null)
            {
                if (IsServer) ServerTick(occupant);
                if (weapon == Weapon.MachineGun) DrawTracers(occupant, occupantIsLocal);
            }

            UpdateLook();
        }

        /// <summary>Горизонтальный угол ствола на точку: 0 — +Z, по часовой.</summary>
        private float YawTo(Vector3 point)
        {
            var d = point - PivotPosition;
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>Серверное ведение: сбивание льда, выстрел болванки-канонира и огонь пулемёта.</summary>
        private void ServerTick(CrewPlayer occupant)
        {
            if (Ice.Value > 0f && occupant.IsHeld(CrewPlayer.Buttons.Work))
                Ice.Value = Mathf.Max(0f, Ice.Value - ChipIcePerSecond * Time.deltaTime);

            if (!CanFire) return;

            if (weapon == Weapon.Cannon)
            {
                if (occupant.IsBot && occupant.IsHeld(CrewPlayer.Buttons.Primary)
                    && Time.time >= _reloadReadyAt
                    && Mathf.Abs(Mathf.DeltaAngle(_shownYaw, YawTo(occupant.AimPoint.Value))) < 6f)
                    ServerFireCannon(occupant.AimPoint.Value);
                // Человек на пушке стреляет сам через FireRpc.
            }
            else if (occupant.IsHeld(CrewPlayer.Buttons.Primary))
            {
                // Пропущенные выстрелы догоняются не дальше чем на 0,1 с назад.
                if (_nextShot < Time.time - 0.1f) _nextShot = Time.time - 0.1f;
                while (_nextShot <= Time.time && Ammo.Value > 0)
                {
                    _nextShot += 1f / MgRate;
                    Ammo.Value--;
                    RaycastGun(occupant.AimPoint.Value, out var target);
                    target?.RequestDamage(MgDamage * DamageMultiplier);
                }
            }
        }

        /// <summary>Человек → сервер: выстрел канонира; сервер проверяет пост, готовность турели и перезарядку.</summary>
        [Rpc(SendTo.Server)]
        private void FireRpc(RpcParams rpcParams = default)
        {
            if (!CrewPlayer.TryGetHuman(rpcParams.Receive.SenderClientId, out var sender)) return;

            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            if (vehicle == null || cycle == null || !cycle.BaseDefense) return;
            if (vehicle.Stations.StationOf(sender.CrewId) != Station) return;
            if (!CanFire || Time.time < _reloadReadyAt) return;
            ServerFireCannon(sender.AimPoint.Value);
        }

        /// <summary>Снаряд не сетевой объект: урон наносится в точке <see cref="CannonTarget"/> спустя время
        /// полёта, клиентам уходит только эффект выстрела.</summary>
        private void ServerFireCannon(Vector3 aimPoint)
        {
            _reloadReadyAt = Time.time + CannonReload;
            Ammo.Value--;

            var origin = muzzle != null ? muzzle.position : PivotPosition;
            var target = CannonTarget(aimPoint);
            float delay = Vector3.Distance(origin, target) / ShellSpeed;
            StartCoroutine(ShellImpact(target, delay));
            CannonFiredRpc(origin, target);
        }

        /// <summary>Точка взрыва снаряда: по курсу на точку прицела, дальность зажата между минимальной и
        /// максимальной, на уровне земли.</summary>
        private Vector3 CannonTarget(Vector3 aimPoint)
        {
            var pivotPos = PivotPosition;
            var flat = new Vector3(aimPoint.x - pivotPos.x, 0f, aimPoint.z - pivotPos.z);
            float dist = Mathf.Clamp(flat.magnitude, CannonMinRange, CannonRange);
            var dir = flat.sqrMagnitude > 0.01f ? flat.normalized : Quaternion.Euler(0, _shownYaw, 0) * Vector3.forward;
            var target = pivotPos + dir * dist;
            target.y = 0f;
            return target;
        }

        private System.Collections.IEnumerator ShellImpact(Vector3 target, float delay)
        {
            yield return new WaitForSeconds(delay);
            Enemies.ServerDamageInRadius(target, CannonRadius, CannonDamage * DamageMultiplier, target, 0f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void CannonFiredRpc(Vector3 origin, Vector3 target)
        {
            GameAudio.Play(Sfx.Cannon, origin);
            Fx.MuzzleFlash(origin);
            Fx.Shell(origin, target, ShellSpeed, CannonRadius);
            Fx.ShakeNear(origin, 1f, 0.08f);
        }

        /// <summary>Ящик сработал: пополнить боезапас. Возвращает true, если было что пополнять.</summary>
        public bool ServerRefill()
        {
            if (!IsServer || Ammo.Value >= AmmoCapacity) return false;
            Ammo.Value = Mathf.Min(AmmoCapacity, Ammo.Value + Mathf.CeilToInt(AmmoCapacity * CrateRefill));
            RefilledRpc();
            return true;
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void RefilledRpc()
        {
            GameAudio.Play(Sfx.Reload, PivotPosition);
            Fx.Burst(PivotPosition + Vector3.up * 0.5f, Palette.Fire5, 6);
        }

        /// <summary>Добавить лёд в ствол (в пределах 0…1).</summary>
        public void ServerAddIce(float amount)
        {
            if (IsServer) Ice.Value = Mathf.Clamp01(Ice.Value + amount);
        }

        /// <summary>Сбить лёд на заданную долю.</summary>
        public void ServerChipIce(float amount)
        {
            if (IsServer) Ice.Value = Mathf.Max(0f, Ice.Value - amount);
        }

        /// <summary>Полный боезапас и чистый ствол.</summary>
        public void ServerService()
        {
            if (!IsServer) return;
            Ammo.Value = AmmoCapacity;
            Ice.Value = 0f;
        }

        /// <summary>Выставить боезапас (в пределах ёмкости).</summary>
        public void ServerSetAmmo(int ammo)
        {
            if (IsServer) Ammo.Value = Mathf.Clamp(ammo, 0, AmmoCapacity);
        }

        /// <summary>
        /// Один выстрел пулемёта: луч от дула по курсу ствола с разбросом; возвращает точку попадания
        /// или конец дальности. Трассы и звук — отдельно (DrawTracers).
        /// </summary>
        private Vector3 RaycastGun(Vector3 aimPoint, out IDamageable target)
        {
            target = null;
            var origin = muzzle != null ? muzzle.position : PivotPosition;
            var aim = new Vector3(aimPoint.x, aimPoint.y > 0.01f ? aimPoint.y : 0.8f, aimPoint.z);
            var dir = aim - origin;

            var forward = Quaternion.Euler(0, _shownYaw, 0) * Vector3.forward;
            float flat = new Vector2(dir.x, dir.z).magnitude;
            float elevation = Mathf.Atan2(dir.y, Mathf.Max(flat, 1f));
            var shot = forward * Mathf.Cos(elevation) + Vector3.up * Mathf.Sin(elevation);
            shot = Quaternion.Euler(0, UnityEngine.Random.Range(-MgSpread, MgSpread), 0) * shot;

            float length = MgRange / Mathf.Max(0.2f, Mathf.Cos(elevation));
            if (Physics.Raycast(origin, shot, out var hit, length, hitMask, QueryTriggerInteraction.Collide))
            {
                target = hit.collider.GetComponentInParent<IDamageable>();
                return hit.point;
            }
            return origin + shot * length;
        }

        /// <summary>Трассы с той же дискретностью, что и урон: один 1/12-секундный шаг — одна трасса и один звук.</summary>
        private void DrawTracers(CrewPlayer occupant, bool local)
        {
            bool firing = local ? occupant.Input.Primary.IsPressed() : occupant.IsHeld(CrewPlayer.Buttons.Primary);
            if (!firing || !CanFire) return;
            // Догоняем не дальше чем на 0,1 с назад, как и в ServerTick.
            if (_nextTracer < Time.time - 0.1f) _nextTracer = Time.time - 0.1f;
            while (_nextTracer <= Time.time)
            {
                _nextTracer += 1f / MgRate;
                var end = RaycastGun(occupant.AimPoint.Value, out _);
                var origin = muzzle != null ? muzzle.position : PivotPosition;
                GameAudio.Play(Sfx.MachineGun, origin);
                Fx.Tracer(origin, end);
                if (UnityEngine.Random.value < 0.3f) Fx.MuzzleFlash(origin);
            }
        }

        /// <summary>Лампочка пульта: холодно-синяя — лёд, красная — нет патронов.</summary>
        private void UpdateLook()
        {
            if (head == null) return;
            bool warn = Mathf.Repeat(Time.time * 3f, 1f) > 0.5f;
            int state = IsFrozen ? (warn ? 1 : 2) : (HasAmmo ? 0 : (warn ? 3 : 0));
            if (state == _shownLook) return;
            _shownLook = state;
            var color = state switch
            {
                1 => Palette.Rime5,
                2 => Palette.Rime2,
                3 => Palette.Danger2,
                _ => head.sharedMaterial != null ? head.sharedMaterial.GetColor(Fx.BaseColorId) : Color.white,
            };
            Fx.SetColor(head, color);
        }
    }
}
