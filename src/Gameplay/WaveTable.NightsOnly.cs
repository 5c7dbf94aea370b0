/*
 * Returns the enemy counts for a night. Nights 1..5 come straight from the table, zero or negative
 * nights give an empty wave, and later nights scale the last row.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Ночи по порядку. За концом таблицы последняя ночь растёт
    /// по числу и здоровью.
    /// </summary>
    public static class WaveTable
    {
        public static WaveSpec Night(int night)
        {
            if (night <= 0) return new WaveSpec(0, 0, 0, 0, 1f);

            if (night <= s_Night.Length) return s_Night[night - 1];

            // Night 7 gives extra 2, so counts are ×1.4 (96 zombies become 134) and health is
            // ×1.2.
            int extra = night - s_Night.Length;
            return s_Night[s_Night.Length - 1].Scaled(1f + 0.2f * extra, 1f + 0.1f * extra);
        }

        public static int NightRows => s_Night.Length;

        private static readonly WaveSpec[] s_Night =
        {
            new WaveSpec(48,  14, 2,  0),
            new WaveSpec(60,  18, 5,  1),
            new WaveSpec(72,  24, 8,  2),
            new WaveSpec(84,  30, 11, 4),
            new WaveSpec(96,  36, 14, 6),
        };
    }
}
