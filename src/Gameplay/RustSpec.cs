using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Один день заброшки — та же голая форма, что ночь, только ржавая.
    /// </summary>
    public readonly struct RustSpec
    {
        public readonly int   Alive;
        public readonly float Carts;
        public readonly float Walkers;
        public readonly float Welders;
        public readonly int   Diggers;
        public readonly float Health;
        /// <summary>Множитель лома — растёт с днём, как и здоровье.</summary>
        public readonly float Loot;

        public RustSpec(int alive, float carts, float walkers, float welders, int diggers, float health, float loot)
        {
            Alive = alive; Carts = carts; Walkers = walkers; Welders = welders;
            Diggers = diggers; Health = health; Loot = loot;
        }

        /// <summary>
        /// Доля — вес, а не процент: сумма не обязана давать единицу.
        /// </summary>
        public EnemyKind Pick(float roll)
        {
            float total = Carts + Walkers + Welders;
            // Roll is expected in 0..1 and is stretched to the summed weight. Any roll at or above
            // Carts + Walkers lands on Welder.
            roll *= total;

            return roll < Carts ? EnemyKind.Cart
                 : roll < Carts + Walkers ? EnemyKind.Walker
                 : EnemyKind.Welder;
        }
    }

    /// <summary>
    /// Дни. Дни до первого считаются первым.
    /// </summary>
    public static class RustTable
    {
        public static RustSpec Day(int day)
        {
            day = Mathf.Max(1, day);

            // Сварщик появляется со второго дня, его доля растёт до 0.35.
            float welders = day == 1 ? 0f : Mathf.Min(0.35f, 0.12f + 0.06f * day);
            const float walkers = 0.35f;
            // Carts take what walkers and welders leave, but never less than 0.3: 0.6 on day 1,
            // 0.41 on day 2, 0.35 on day 3, and 0.3 from day 4.
            float carts = Mathf.Max(0.3f, 1f - walkers - welders - (day == 1 ? 0.05f : 0f));

            // Ковши — со второго дня, не больше четырёх.
            int diggers = day < 2 ? 0 : Mathf.Min(4, day / 2);

            // Day 5 gives 11 alive, health ×1.6 and loot ×1.8. Alive caps at 14 from day 8, and
            // diggers go from 1 on day 2 to 4 from day 8.
            return new RustSpec(
                alive: Mathf.Min(14, 6 + day),
                carts, walkers, welders, diggers,
                health: 1f + 0.15f * (day - 1),
                loot: 1f + 0.2f * (day - 1));
        }
    }
}
