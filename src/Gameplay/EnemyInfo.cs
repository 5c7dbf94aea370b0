using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Что известно о врагах: имена, лом и бензин с них. Первые четыре
    /// класса — ночные, остальные — из заброшки.
    /// </summary>
    public static class EnemyInfo
    {
        /// <summary>Все классы, что есть сейчас.</summary>
        public const int KindCount = 8;

        public const float LethalHealth = 2f;
        public const float LethalDamage = 2.5f;
        public const float LethalSpeed = 1.35f;

        public const float RaidSpeed = 1.15f;
        public const float RaidDamage = 0.9f;

        /// <summary>
        /// This relies on enum order, since Cart and every kind after it count as raid kinds. A new
        /// night kind must come before Cart, and KindCount has to follow the enum.
        /// </summary>
        public static bool IsRust(EnemyKind kind) => kind >= EnemyKind.Cart;

        /// <summary>
        /// Unknown kinds show "?", so a new kind needs entries here, in Plural, ScrapDrop and
        /// FuelChance.
        /// </summary>
        public static string Title(EnemyKind kind) => kind switch
        {
            EnemyKind.Zombie    => "Ледяной зомби",
            EnemyKind.Shardling => "Колючка",
            EnemyKind.Spitter   => "Плевун",
            EnemyKind.Brute     => "Таран",
            EnemyKind.Cart      => "Тачка",
            EnemyKind.Walker    => "Самовар",
            EnemyKind.Welder    => "Сварщик",
            EnemyKind.Digger    => "Ковш",
            _ => "?",
        };

        /// <summary>Множественное число: «тачки», не «тачка-ки».</summary>
        public static string Plural(EnemyKind kind) => kind switch
        {
            EnemyKind.Zombie    => "зомби",
            EnemyKind.Shardling => "колючки",
            EnemyKind.Spitter   => "плевуны",
            EnemyKind.Brute     => "тараны",
            EnemyKind.Cart      => "тачки",
            EnemyKind.Walker    => "самовары",
            EnemyKind.Welder    => "сварщики",
            EnemyKind.Digger    => "ковши",
            _ => "?",
        };

        /// <summary>Сколько лома падает с класса. Ночные классы лома не дают.</summary>
        public static int ScrapDrop(EnemyKind kind) => kind switch
        {
            EnemyKind.Cart   => 2,
            EnemyKind.Walker => 4,
            EnemyKind.Welder => 5,
            EnemyKind.Digger => 18,
            _ => 0,
        };

        /// <summary>Лом с учётом множителя дня; множитель не ниже десятой доли.</summary>
        public static int ScrapDrop(EnemyKind kind, float lootMultiplier) =>
            ScrapDrop(kind) > 0
                ? Mathf.CeilToInt(ScrapDrop(kind) * Mathf.Max(0.1f, lootMultiplier) - 0.001f)
                : 0;

        /// <summary>Шанс, что с врага выпадет бензин.</summary>
        public static float FuelChance(EnemyKind kind) => kind switch
        {
            EnemyKind.Walker => 0.35f,
            EnemyKind.Welder => 0.2f,
            EnemyKind.Digger => 1f,
            _ => 0f,
        };
    }
}
