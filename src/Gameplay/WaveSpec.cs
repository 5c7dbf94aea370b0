using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Состав одной ночи — голые числа: сколько врагов каждого класса
    /// и множитель их здоровья.
    /// </summary>
    public readonly struct WaveSpec
    {
        public readonly int Zombies;
        public readonly int Shardlings;
        public readonly int Spitters;
        public readonly int Brutes;
        public readonly float Health;

        public WaveSpec(int zombies, int shardlings, int spitters, int brutes, float health = 1f)
        {
            Zombies = zombies;
            Shardlings = shardlings;
            Spitters = spitters;
            Brutes = brutes;
            Health = health;
        }

        public int Total => Zombies + Shardlings + Spitters + Brutes;

        public int Count(EnemyKind kind) => kind switch
        {
            EnemyKind.Zombie    => Zombies,
            EnemyKind.Shardling => Shardlings,
            EnemyKind.Spitter   => Spitters,
            EnemyKind.Brute     => Brutes,
            _ => 0,
        };

        /// <summary>Тот же состав, помноженный по числу и по здоровью. Класс, которого не было, не появляется; тот, что был, не пропадает.</summary>
        public WaveSpec Scaled(float countMultiplier, float healthMultiplier = 1f) => new WaveSpec(
            Scale(Zombies, countMultiplier),
            Scale(Shardlings, countMultiplier),
            Scale(Spitters, countMultiplier),
            Scale(Brutes, countMultiplier),
            Health * healthMultiplier);

        /// <summary>
        /// A class that was present never rounds away. One brute scaled by 0.4 gives
        /// RoundToInt(0.4) = 0, which is raised to 1. Absent classes stay at 0.
        /// </summary>
        private static int Scale(int count, float multiplier) =>
            count > 0 ? Mathf.Max(1, Mathf.RoundToInt(count * multiplier)) : 0;

        /// <summary>
        /// Health is printed only above 1.001, so a base multiplier of 1 with float noise adds
        /// nothing.
        /// </summary>
        public override string ToString() =>
            $"зомби {Zombies}, колючки {Shardlings}, плевуны {Spitters}, тараны {Brutes}" +
            (Health > 1.001f ? $", здоровье ×{Health:0.00}" : "");
    }
}
