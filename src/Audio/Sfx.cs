/*
 * Names each sound effect with one enum value: vehicle, combat and day-cycle cues first, then
 * engine layers, tire sounds for each surface and enemy voices.
 */
namespace GarteTo.Audio
{
    /// <summary>
    /// Every sound effect in the game.
    /// </summary>
    public enum Sfx
    {
        /// <summary>
        /// Only Engine has an explicit value, and each later member is one more than the one
        /// before, so inserting a member renumbers every member after it.
        /// </summary>
        Engine = 0,
        Wind,
        Lamp,
        Cannon,
        MachineGun,
        Explosion,
        IceShatter,
        WallHit,
        WallBreak,
        Repair,
        Reload,
        Harpoon,
        Boiler,
        Loot,
        Upgrade,
        Night,
        Dawn,
        Defeat,

        // Engine progression layers.
        EngineLow,
        EngineMid,
        EngineHigh,
        EngineRev,
        GearShift,
        GearGrind,
        EngineStall,
        EngineStart,

        // Wheel contact per surface.
        TiresPacked,
        /// <summary>
        /// The tire cues run Packed, Snow, Deep, Ice, Metal, which is not the order of SurfaceType.
        /// </summary>
        TiresSnow,
        TiresDeep,
        TiresIce,
        TiresMetal,

        // Enemy voices.
        ZombieAttack,
        ZombieDeath,
        ShardlingAttack,
        ShardlingDeath,
        SpitterAttack,
        SpitterDeath,
        BruteAttack,
        BruteDeath,
        CartAlert,
        CartDeath,
        WalkerAttack,
        WalkerDeath,
        WelderAttack,
        WelderDeath,
        DiggerAttack,
        DiggerDeath,
    }
}
