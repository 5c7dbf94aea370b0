/*
 * Holds barrel temperature constants and cools a temperature toward the ambient value over a time
 * step, more slowly while jammed.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Temperatura z&#x142;amu dzia&#x142;a ruchomego.
    /// </summary>
    public static class BarrelHeatModel
    {
        public const float Ambient     = 20f;
        public const float Overheat    = 180f;
        public const float Unlock      = 55f;

        public const float ShotHeat    = 3.6f;
        public const float Cooling     = 18f;
        public const float JammedCooling = 10f;

        public static float Cool(float temperature, bool jammed, float dt)
        {
            float rate = jammed ? JammedCooling : Cooling;
            // A negative dt counts as zero, and the result never falls below Ambient. For example,
            // 30 degrees while jammed with dt 2 gives max(20, 30 - 20) = 20.
            return Mathf.Max(Ambient, temperature - rate * Mathf.Max(0f, dt));
        }
    }
}
