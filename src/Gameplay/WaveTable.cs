/*
 * Number tables for enemies: night wave makeup per night, daytime enemy shares per day, and
 * per-kind names, scrap drops and fuel chances. WaveTable.Night returns a written row for nights 1
 * to 5, and for later nights it grows the last row through WaveSpec.Scaled. RustTable.Day builds a
 * RustSpec from formulas, and RustSpec.Pick turns a random number into an enemy kind using those
 * shares. The two-argument ScrapDrop applies a loot multiplier, such as RustSpec.Loot, to the base
 * drop.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Состав и сила ночной волны.
    /// </summary>
    public readonly struct WaveSpec
    {
        public readonly int Zombies;
        public readonly int Shardlings;
        public readonly int Spitters;
        public readonly int Brutes;

        /// <summary>Множитель максимального здоровья каждого зомби ночи.</summary>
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

        /// <summary>
        /// Any kind other than the four night kinds counts as zero.
        /// </summary>
        public int Count(EnemyKind kind) => kind switch
        {
            EnemyKind.Zombie => Zombies,
            EnemyKind.Shardling => Shardlings,
            EnemyKind.Spitter => Spitters,
            EnemyKind.Brute => Brutes,
            _ => 0
        };

        /// <summary>
        /// Counts and health scale separately. Health multiplies the current value, so scaling
        /// twice compounds.
        /// </summary>
        public WaveSpec Scaled(float countMultiplier, float healthMultiplier = 1f) => new(
            Scale(Zombies, countMultiplier), Scale(Shardlings, countMultiplier),
            Scale(Spitters, countMultiplier), Scale(Brutes, countMultiplier),
            Health * healthMultiplier);

        /// <summary>
        /// A kind present in the wave never rounds down to zero, and an absent kind stays absent: 2
        /// × 0.2 = 0.4 still gives 1.
        /// </summary>
        static int Scale(int count, float multiplier) =>
            count > 0 ? Mathf.Max(1, Mathf.RoundToInt(count * multiplier)) : 0;

        /// <summary>
        /// Health is shown only above 1.001, so the default of 1 adds no suffix.
        /// </summary>
        public override string ToString() =>
            $"зомби {Zombies}, колючки {Shardlings}, плевуны {Spitters}, тараны {Brutes}"
            + (Health > 1.001f ? $", здоровье ×{Health:0.00}" : "");
    }

    public static class WaveTable
    {
        /// <summary>
        /// Пять записанных ночей; после них последняя ночь растёт
        /// числом и здоровьем с каждой следующей.
        /// </summary>
        static readonly WaveSpec[] s_Night =
        {
            new WaveSpec(48, 14, 2, 0),
            new WaveSpec(60, 18, 5, 1),
            new WaveSpec(72, 24, 8, 2),
            new WaveSpec(84, 30, 11, 4),
            new WaveSpec(96, 36, 14, 6),
        };

        public static int NightRows => s_Night.Length;

        public static WaveSpec Night(int night)
        {
            // Night 0 or below gives an empty wave.
            if (night <= 0)
            {
                return new WaveSpec(0, 0, 0, 0, 1f);
            }

            if (night <= s_Night.Length)
            {
                // Nights are counted from 1.
                return s_Night[night - 1];
            }

            // Night 7 has extra 2, so counts scale by 1.4 and health by 1.2, giving 134 zombies,
            // 50 shardlings, 20 spitters and 8 brutes.
            int extra = night - s_Night.Length;
            return s_Night[s_Night.Length - 1].Scaled(1f + 0.2f * extra, 1f + 0.1f * extra);
        }
    }

    /// <summary>Параметры дневных врагов по номеру дня.</summary>
    public readonly struct RustSpec
    {
        public readonly int Alive;

        /// <summary>Доли состава: тачки, самовары, сварщики; ковши — отдельным счётом.</summary>
        public readonly float Carts;

        public readonly float Walkers;
        public readonly float Welders;
        public readonly int Diggers;
        public readonly float Health;
        public readonly float Loot;

        public RustSpec(
            int alive, float carts, float walkers, float welders, int diggers, float health, float loot)
        {
            Alive = alive;
            Carts = carts;
            Walkers = walkers;
            Welders = welders;
            Diggers = diggers;
            Health = health;
            Loot = loot;
        }

        /// <summary>Тип врага по roll в [0; 1) согласно долям состава.</summary>
        public EnemyKind Pick(float roll)
        {
            // The shares need not add up to 1, because roll is scaled by their sum. On day 1 the
            // sum is 0.95, so a roll of 0.5 becomes 0.475, which is below the cart share of 0.6
            // and gives Cart. Diggers are never chosen here.
            float sum = Carts + Walkers + Welders;
            roll *= sum;
            if (roll < Carts)
            {
                return EnemyKind.Cart;
            }
            if (roll < Carts + Walkers)
            {
                return EnemyKind.Walker;
            }
            return EnemyKind.Welder;
        }
    }

    /// <summary>Состав дневных врагов по дню цикла.</summary>
    public static class RustTable
    {
        public static RustSpec Day(int day)
        {
            // Days below 1 are treated as day 1.
            day = Mathf.Max(1, day);
            // Welder share is zero on day 1, 0.24 on day 2, 0.30 on day 3, and capped at 0.35 from
            // day 4.
            float welders = day == 1 ? 0f : Mathf.Min(0.35f, 0.12f + 0.06f * day);
            const float walkers = 0.35f;
            // Carts get what is left, with 0.05 more taken away on day 1, and never drop below
            // 0.3. That gives 0.35 on day 3 and 0.30 from day 4 on.
            float carts = Mathf.Max(0.3f, 1f - walkers - welders - (day == 1 ? 0.05f : 0f));
            // One digger per two days from day 2, at most 4 from day 8.
            int diggers = day < 2 ? 0 : Mathf.Min(4, day / 2);
            // Alive count is 6 + day, capped at 14 from day 8. Health and loot grow by 15% and 20%
            // for each day after the first.
            return new RustSpec(
                alive: Mathf.Min(14, 6 + day),
                carts, walkers, welders,
                diggers,
                health: 1f + 0.15f * (day - 1),
                loot: 1f + 0.2f * (day - 1));
        }
    }

    public static class EnemyInfo
    {
        /// <summary>
        /// Eight kinds, matching the entries in Title and Plural.
        /// </summary>
        public const int KindCount = 8;

        public const float LethalHealth = 2f;

        public const float LethalDamage = 2.5f;
        public const float LethalSpeed = 1.35f;

        public const float RaidSpeed = 1.15f;

        public const float RaidDamage = 0.9f;

        /// <summary>
        /// Relies on enum order: every kind from Cart onward counts as a day enemy.
        /// </summary>
        public static bool IsRust(EnemyKind kind) => kind >= EnemyKind.Cart;

        public static string Title(EnemyKind kind)
        {
            return kind switch
            {
                EnemyKind.Zombie => "Ледяной зомби",
                EnemyKind.Shardling => "Колючка",
                EnemyKind.Spitter => "Плевун",
                EnemyKind.Brute => "Таран",
                EnemyKind.Cart => "Тачка",
                EnemyKind.Walker => "Самовар",
                EnemyKind.Welder => "Сварщик",
                EnemyKind.Digger => "Ковш",
                _ => "?"
            };
        }

        public static string Plural(EnemyKind kind)
        {
            return kind switch
            {
                EnemyKind.Zombie => "зомби",
                EnemyKind.Shardling => "колючки",
                EnemyKind.Spitter => "плевуны",
                EnemyKind.Brute => "тараны",
                EnemyKind.Cart => "тачки",
                EnemyKind.Walker => "самовары",
                EnemyKind.Welder => "сварщики",
                EnemyKind.Digger => "ковши",
                _ => "?"
            };
        }

        /// <summary>Лом за убийство дневного врага.</summary>
        public static int ScrapDrop(EnemyKind kind)
        {
            return kind switch
            {
                EnemyKind.Cart => 2,
                EnemyKind.Walker => 4,
                EnemyKind.Welder => 5,
                EnemyKind.Digger => 18,
                _ => 0
            };
        }

        /// <summary>Шанс выпадения топлива с убитого врага.</summary>
        public static float FuelChance(EnemyKind kind)
        {
            return kind switch
            {
                EnemyKind.Walker => 0.35f,
                EnemyKind.Welder => 0.2f,
                EnemyKind.Digger => 1f,
                _ => 0
            };
        }

        /// <summary>Лом за убийство с множителем добычи дня.</summary>
        public static int ScrapDrop(EnemyKind kind, float lootMultiplier)
        {
            // The multiplier is floored at 0.1. Subtracting 0.001 before CeilToInt keeps a float
            // product that lands a hair above a whole number from rounding up. A walker on day 3
            // drops 4 × 1.4 = 5.6, giving 6; a cart at the 0.1 floor drops ceil(0.199) = 1.
            return ScrapDrop(kind) > 0
                ? Mathf.CeilToInt(ScrapDrop(kind) * Mathf.Max(0.1f, lootMultiplier) - 0.001f)
                : 0;
        }
    }
}
