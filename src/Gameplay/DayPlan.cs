/*
 * Derives every per-day setting of a run (weather, enemy variant, day event and its start time)
 * from one seed, the day number and a half-day flag, with no stored state. Each value uses its own
 * salted Random stream, so asking for one never shifts another. Variant and Event replay every day
 * from day 2 up to the requested one, so their cost grows with the day number. The title, colour
 * and multiplier lookups turn those results into display text and gameplay numbers.
 */
using System;
using GarteTo.Core;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Детерминированный план дней одного рейна: погода, вариант Ржави/Изморози
    /// и одно необязательное событие дня. Всё выводится из одного семени.
    /// </summary>
    public static class DayPlan
    {
        public const int VariantCount = 4;
        public const int GoldPaint = 4;

        /// <summary>Шанс события дня.</summary>
        public const float EventChance = 0.4f;

        /// <summary>Самое раннее время старта события.</summary>
        public const float EventFirstAt = 25f;

        /// <summary>Окно, в котором стартует событие после EventFirstAt.</summary>
        public const float EventWindow = 30f;

        /// <summary>
        /// Makes a fresh generator for one value. The salt keeps streams apart: 10/11 weather,
        /// 20/21 variant, 30/31/32 event chance, kind and time. The sum wraps on int overflow under
        /// C#'s default unchecked arithmetic, so large seeds still give a valid seed.
        /// </summary>
        private static System.Random Roll(int seed, int day, int salt)
        {
            return new System.Random(seed * 486187739 + day * 7919 + salt * 104729);
        }

        private static WeatherKind RawWeather(int seed, int day, bool night)
        {
            // The first daytime is always clear. Its night splits evenly between clear and snow,
            // and blizzards only appear from day 2.
            if (day <= 1 && !night) return WeatherKind.Clear;
            double r = Roll(seed, day, night ? 11 : 10).NextDouble();
            if (day <= 1) return r < 0.5 ? WeatherKind.Clear : WeatherKind.Snow;
            // From day 2 on: 35% clear, 40% snow, 25% blizzard.
            if (r < 0.35) return WeatherKind.Clear;
            return r < 0.75 ? WeatherKind.Snow : WeatherKind.Blizzard;
        }

        public static WeatherKind Weather(int seed, int day, bool night)
        {
            // Stops two blizzards in a row. A night blizzard checks the same day's daytime, and a
            // daytime blizzard checks the previous night. Both checks use raw rolls, so a half
            // that was already downgraded to snow still counts as a blizzard for the next half.
            WeatherKind raw = RawWeather(seed, day, night);
            if (raw != WeatherKind.Blizzard) return raw;
            WeatherKind prior = RawWeather(seed, day, false);
            if (!night) prior = RawWeather(seed, day - 1, true);
            return prior == WeatherKind.Blizzard ? WeatherKind.Snow : raw;
        }

        public static string WeatherTitle(WeatherKind weather)
        {
            switch (weather)
            {
                case WeatherKind.Snow: return "снегопад";
                case WeatherKind.Blizzard: return "метель";
                default: return "ясно";
            }
        }

        public static float HeatDrainMultiplier(WeatherKind weather)
        {
            switch (weather)
            {
                case WeatherKind.Snow: return 1.1f;
                case WeatherKind.Blizzard: return 1.25f;
                default: return 1f;
            }
        }

        public static float SpeedMultiplier(WeatherKind weather)
        {
            return weather == WeatherKind.Blizzard ? 0.92f : 1f;
        }

        /// <summary>
        /// Returns 0..VariantCount-1, and 0 for days before 2. The loop replays each day so the
        /// variant changes every day. For example, if current is 2 and the roll is 2, it moves to
        /// 3, and if current is 3 and the roll is 3, it wraps to 0.
        /// </summary>
        public static int Variant(int seed, int day, bool night)
        {
            int current = 0;
            for (int d = 2; d <= day; d++)
            {
                int roll = Roll(seed, d, night ? 21 : 20).Next(VariantCount);
                current = (roll == current) ? (roll + 1) % VariantCount : roll;
            }
            return current;
        }

        public static string RustTitle(int variant)
        {
            switch (variant)
            {
                case 1: return "армейская Ржавь";
                case 2: return "дорожная Ржавь";
                case 3: return "коммунальная Ржавь";
                case GoldPaint: return "золотая Ржавь";
                // Variant 0 and any unlisted value fall through to the default.
                default: return "ржавая Ржавь";
            }
        }

        public static string FrostTitle(int variant)
        {
            switch (variant)
            {
                case 1: return "багровая Изморозь";
                case 2: return "чёрный лёд";
                case 3: return "бирюзовая Изморозь";
                // No GoldPaint case here, so 4 gets the default frost.
                default: return "бледная Изморозь";
            }
        }

        public static Color RustPaint(int variant)
        {
            switch (variant)
            {
                case 1: return Palette.Olive3;
                case 2: return Palette.Fire4;
                case 3: return Palette.Ice4;
                case GoldPaint: return Palette.Fire6;
                default: return Palette.Rust3;
            }
        }

        public static Color FrostTint(int variant)
        {
            switch (variant)
            {
                case 1: return Palette.Danger2;
                case 2: return Palette.Dusk1;
                case 3: return Palette.Rime3;
                default: return Palette.Ice5;
            }
        }

        public static float RustHealth(int variant)
        {
            switch (variant)
            {
                case 1: return 1.15f;
                case 2: return 0.9f;
                default: return 1f;
            }
        }

        public static float RustSpeed(int variant)
        {
            switch (variant)
            {
                case 1: return 0.95f;
                case 2: return 1.15f;
                default: return 1f;
            }
        }

        public static float RustLoot(int variant)
        {
            switch (variant)
            {
                case 1: return 1.1f;
                case 3: return 1.15f;
                default: return 1f;
            }
        }

        public static float FrostHealth(int variant)
        {
            switch (variant)
            {
                case 1: return 0.93f;
                case 2: return 1.1f;
                default: return 1f;
            }
        }

        public static float FrostSpeed(int variant)
        {
            switch (variant)
            {
                case 1: return 1.08f;
                case 2: return 0.95f;
                default: return 1f;
            }
        }

        private static bool RawEvent(int seed, int day)
        {
            // Day 0 and day 1 never roll an event.
            return day >= 2 && Roll(seed, day, 30).NextDouble() < EventChance;
        }

        /// <summary>
        /// Replays days 2..day. quietDays starts at 1, so day 1 counts as a quiet day. When the
        /// roll fails and there have already been two quiet days, an event is forced anyway, so no
        /// more than two quiet days follow each other.
        /// </summary>
        public static DayEventKind Event(int seed, int day)
        {
            DayEventKind current = DayEventKind.None;
            DayEventKind prior = DayEventKind.None;
            int quietDays = 1;
            for (int d = 2; d <= day; d++)
            {
                if (!RawEvent(seed, d) && quietDays < 2)
                {
                    quietDays++;
                    current = DayEventKind.None;
                    continue;
                }
                // Kinds 1..3 are cast straight to DayEventKind. prior carries across quiet days,
                // and on a repeat the shift maps 1→2, 2→3, 3→1, so no two events in a row share a
                // kind.
                int roll = 1 + Roll(seed, d, 31).Next(3);
                if (roll == (int)prior) roll = 1 + (roll % 3);
                current = (DayEventKind)roll;
                prior = current;
                quietDays = 0;
            }
            return current;
        }

        public static float EventTime(int seed, int day)
        {
            // Gives a value in [25, 55), for example 25 + 0.5 × 30 = 40. It is computed whether or
            // not the day has an event.
            return EventFirstAt + (float)Roll(seed, day, 32).NextDouble() * EventWindow;
        }

        public static string EventTitle(DayEventKind kind)
        {
            switch (kind)
            {
                case DayEventKind.Caravan: return "Караван Ржави";
                case DayEventKind.GoldenDigger: return "Золотой ковш";
                case DayEventKind.SupplyDrop: return "Сброс припасов";
                // DayEventKind.None gets an empty title, and EventHint does the same.
                default: return "";
            }
        }

        public static string EventHint(DayEventKind kind)
        {
            switch (kind)
            {
                case DayEventKind.Caravan: return "добыча ×1,6";
                case DayEventKind.GoldenDigger: return "добыча ×3";
                case DayEventKind.SupplyDrop: return "лом и бустеры под охраной";
                default: return "";
            }
        }
    }
}
