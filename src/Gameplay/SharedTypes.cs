/*
 * Declares the byte-backed enums and two interfaces that gameplay code shares: station seats,
 * cycle phases, run endings, weather, day events, enemy, heat, surface, structure, upgrade,
 * booster and loot kinds. IDamageable takes a plain damage request. IEnemyTarget gives an enemy
 * what it needs to aim at and strike a target: whether it can be targeted, its transform, half
 * extents, strike height and a hit call with damage and a point.
 */
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    public enum StationId : byte
    {
        Driver = 0,
        Gunner = 1,
        Shooter = 2,
        Collector = 3,
        /// <summary>
        /// None sits at the top of the byte range, well apart from the stations, which are numbered
        /// up from zero.
        /// </summary>
        None = 255,
    }

    public enum CyclePhase : byte
    {
        Day = 0,
        Night = 1,
        Morning = 2,
        GameOver = 3,
        Prep = 4,
    }

    public enum RunEndReason : byte
    {
        /// <summary>
        /// None is zero, which is the enum's default value, so a reason that was never set reads as
        /// no ending.
        /// </summary>
        None = 0,
        VehicleLost = 1,
        LampOut = 2,
    }

    public enum WeatherKind : byte
    {
        Clear = 0,
        Snow = 1,
        Blizzard = 2,
    }

    public enum DayEventKind : byte
    {
        None = 0,
        Caravan = 1,
        GoldenDigger = 2,
        SupplyDrop = 3,
    }

    public enum EnemyKind : byte
    {
        Zombie = 0,
        Shardling = 1,
        Spitter = 2,
        Brute = 3,
        Cart = 4,
        Walker = 5,
        Welder = 6,
        Digger = 7,
    }

    public enum HeatZone : byte
    {
        Freezing = 0,
        Working = 1,
        Hot = 2,
    }

    public enum SurfaceType : byte
    {
        Snow = 0,
        Packed = 1,
        Deep = 2,
        Ice = 3,
        Metal = 4,
    }

    public interface IDamageable
    {
        void RequestDamage(float amount);
    }

    public interface IEnemyTarget
    {
        bool IsTargetable { get; }
        Transform TargetTransform { get; }
        /// <summary>
        /// These are half extents, so the full footprint is twice each component.
        /// </summary>
        Vector2 HalfSize { get; }
        // Height of the struck part, so the swipe plays where the hit landed instead of on the
        // ground.
        float TargetHeight { get; }
        void ServerTakeHit(float damage, Vector3 at);
    }

    public enum StructureKind : byte
    {
        Wall = 0,
        CannonTower = 1,
        MachineGunTower = 2,
        Lamp = 3,
    }

    public enum UpgradeGroup : byte
    {
        Income = 0,
        Survival = 1,
    }

    public enum UpgradeId : byte
    {
        Armor = 0,
        Engine = 1,
        Cargo = 2,
        Boiler = 3,
        Cannon = 4,
        MachineGun = 5,
        Towers = 6,
        Storage = 7,
        Lamp = 8,
        Walls = 9,
        Crane = 10,
        Magnet = 11,
    }

    public enum BoosterKind : byte
    {
        Speed = 0,
        Damage = 1,
    }

    public enum LootKind : byte
    {
        Scrap = 0,
        Fuel = 1,
    }
}
