/*
 * Holds the upgrade arithmetic: titles, groups and shop columns, per-level effects, prices, and
 * packing of every level into one ulong. Effect builds its display text from the same public stat
 * functions below, so changing a formula changes the shown text with it. Cost and the packed bits
 * both index by the numeric value of UpgradeId. So s_BaseCost, s_Growth and the bit layout follow
 * that order, not the order of the shop columns.
 */
using GarteTo.Core;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Двенадцать улучшений станции и вся арифметика вокруг них.
    ///
    /// ВЫЛАЗКА — пушка, пулемёт, кран, магнит, трюм, двигатель, склад:
    /// больше лома днём.
    ///
    /// ВЫЖИВАНИЕ — башни базы, фонарь, частокол, броня корпуса, котёл:
    /// дожить до рассвета.
    /// </summary>
    public static class UpgradeCatalog
    {
        public const int Count    = 12;
        /// <summary>
        /// A five-bit field holds up to 31, so this cap fits; Pack clamps every stored level to it.
        /// </summary>
        public const int MaxLevel = 25;

        /// <summary>
        /// Двигатель кончается на десятом: +6% за уровень, дальше
        /// скорость не растёт.
        /// </summary>
        public static int MaxLevelOf(UpgradeId id) => id == UpgradeId.Engine ? 10 : MaxLevel;

        /// <summary>Уровень, после которого покупать бессмысленно.</summary>
        public static bool IsMaxed(UpgradeId id, int level) => level >= MaxLevelOf(id);

        // Что куплено — пять бит на улучшение.
        private const int   BitsPerUpgrade = 5;
        /// <summary>
        /// Five one-bits. Twelve fields of five bits use bits 0..59 of the 64.
        /// </summary>
        private const ulong LevelMask      = 31;

        /// <summary>К чему относится. Это решает, в какой колонке и под каким заголовком стоит улучшение.</summary>
        public static UpgradeGroup GroupOf(UpgradeId id) => id switch
        {
            UpgradeId.Engine or UpgradeId.Cargo or UpgradeId.Cannon or UpgradeId.MachineGun
                or UpgradeId.Storage or UpgradeId.Crane or UpgradeId.Magnet => UpgradeGroup.Income,
            _ => UpgradeGroup.Survival,
        };

        public static string GroupTitle(UpgradeGroup group) => group == UpgradeGroup.Income ? "Вылазка" : "Выживание";
        public static string GroupHint(UpgradeGroup group) => group == UpgradeGroup.Income ? "больше лома днём" : "дожить до рассвета";

        public static string Title(UpgradeId id) => id switch
        {
            UpgradeId.Armor     => "Броня",
            UpgradeId.Engine    => "Двигатель",
            UpgradeId.Cargo     => "Трюм",
            UpgradeId.Boiler    => "Котёл",
            UpgradeId.Cannon    => "Пушка",
            UpgradeId.MachineGun => "Пулемёт",
            UpgradeId.Towers    => "Башни базы",
            UpgradeId.Storage   => "Склад",
            UpgradeId.Lamp      => "Фонарь",
            UpgradeId.Walls     => "Частокол",
            UpgradeId.Crane     => "Кран",
            UpgradeId.Magnet    => "Магнит",
            _ => "?",
        };

        /// <summary>Что это даёт на таком уровне.</summary>
        public static string Effect(UpgradeId id, int level) => id switch
        {
            UpgradeId.Armor      => $"корпус {MaxHull(level):0}",
            UpgradeId.Engine     => $"скорость +{Percent(SpeedMultiplier(level))}%",
            UpgradeId.Cargo      => $"трюм {CargoSlots(level)} лома",
            UpgradeId.Boiler     => $"бункер {FuelCapacity(level)}, с собой {StartFuel(level)}",
            UpgradeId.Cannon     => $"урон +{Percent(CannonDamageMultiplier(level))}%, перезарядка −{Percent(2f - CannonReloadMultiplier(level))}%",
            UpgradeId.MachineGun => $"урон +{Percent(MachineGunDamageMultiplier(level))}%, нагрев −{Percent(2f - MachineGunHeatMultiplier(level))}%",
            UpgradeId.Towers     => $"урон +{Percent(TowerDamageMultiplier(level))}%, боезапас +{Percent(TowerAmmoMultiplier(level))}%",
            UpgradeId.Storage    => $"+{Percent(StorageBonus(level))}% к выгрузке",
            UpgradeId.Lamp       => $"прочность {LampMaxHealth(level):0}, луч +{Percent(LampBeamMultiplier(level))}%",
            UpgradeId.Walls      => $"звено частокола {WallMaxHealth(level):0}",
            UpgradeId.Crane      => $"трос +{Percent(CraneReelMultiplier(level))}%, крюк {CraneGrabCount(level)} кучи, {CraneRange(level):0} м",
            UpgradeId.Magnet     => level <= 0 ? "нет: ПКМ сборщика — рывок куч к крану" : $"ПКМ: {MagnetRadius(level):0.#} м, до {MagnetCount(level)} куч, раз в {MagnetCooldown(level):0.#} с",
            _ => "",
        };

        /// <summary>Прирост полного множителя, в процентах. Округление по Mathf: иначе на 1.15 показало бы +14%.</summary>
        private static int Percent(float multiplier) => Mathf.RoundToInt((multiplier - 1f) * 100f);

        /// <summary>Цены монотонны: дороже, чем уже куплено.</summary>
        public static UpgradeCost Cost(UpgradeId id, int level)
        {
            // The id's numeric value indexes both tables. The level is clamped to 1..25, so level
            // 0 costs the same as level 1. Example: base 10, growth 1.4, level 3 gives 10 × 1.96 =
            // 19.6, rounded to 20.
            int i = (byte)id;
            float cost = s_BaseCost[i] * Mathf.Pow(s_Growth[i], Mathf.Clamp(level, 1, MaxLevel) - 1);
            return new UpgradeCost(Mathf.RoundToInt(cost));
        }

        /// <summary>
        /// Example: id value 2 occupies bits 10..14, so a stored 7 comes back as (bits &gt;&gt; 10)
        /// &amp; 31 = 7.
        /// </summary>
        public static int Unpack(ulong bits, UpgradeId id) => (int)((bits >> BitsPerUpgrade * (int)id) & LevelMask);

        public static ulong Pack(ulong bits, UpgradeId id, int level)
        {
            // The old field is cleared before the OR, so a lower level replaces a higher one
            // instead of mixing bits with it. Clamping keeps a level above 31 from spilling into
            // the next id's field.
            int shift = BitsPerUpgrade * (int)id;
            return (bits & ~(LevelMask << shift)) | ((ulong)Mathf.Clamp(level, 0, MaxLevel) << shift);
        }

        /// <summary>В какой колонке магазина что.</summary>
        public static readonly UpgradeId[] IncomeColumn   = { UpgradeId.Cannon, UpgradeId.MachineGun, UpgradeId.Crane, UpgradeId.Magnet, UpgradeId.Cargo, UpgradeId.Engine, UpgradeId.Storage };
        /// <summary>
        /// Together with IncomeColumn this lists all twelve ids once each, matching GroupOf's split
        /// of seven and five.
        /// </summary>
        public static readonly UpgradeId[] SurvivalColumn = { UpgradeId.Towers, UpgradeId.Lamp, UpgradeId.Walls, UpgradeId.Armor, UpgradeId.Boiler };

        /// <summary>
        /// Both tables have twelve entries, one per id value. The price at level L is base ×
        /// growth^(L−1).
        /// </summary>
        private static readonly int[] s_BaseCost = { 10, 14, 8, 8, 12, 12, 12, 20, 10, 8, 10, 18 };
        private static readonly float[] s_Growth = { 1.4f, 1.45f, 1.38f, 1.38f, 1.42f, 1.42f, 1.42f, 1.5f, 1.4f, 1.38f, 1.4f, 1.45f };

        public static float MaxHull(int level) => 300f + 50f * level;
        /// <summary>
        /// Capped at level 10, giving ×1.6, which matches the engine's level cap in MaxLevelOf.
        /// </summary>
        public static float SpeedMultiplier(int level) => 1f + 0.06f * Mathf.Min(level, 10);
        public static int CargoSlots(int level) => 40 + 15 * level;
        public static int FuelCapacity(int level) => 30 + 5 * level;
        public static int StartFuel(int level) => Count + 2 * level;

        /// <summary>
        /// Cannon reload reaches its 0.6 floor at level 10. Effect shows such a drop as Percent(2 −
        /// m): at level 5, m = 0.8 becomes 1.2, printed as −20%.
        /// </summary>
        public static float CannonDamageMultiplier(int level) => 1f + 0.2f * level;
        /// <summary>Множитель интервала выстрела. Меньше — чаще.</summary>
        public static float CannonReloadMultiplier(int level) => Mathf.Max(0.6f, 1f - 0.04f * level);
        public static float MachineGunDamageMultiplier(int level) => 1f + 0.2f * level;
        /// <summary>
        /// The 0.6 floor takes effect from level 14 (1 − 0.42 is clamped up); level 13 gives 0.61.
        /// </summary>
        public static float MachineGunHeatMultiplier(int level) => Mathf.Max(0.6f, 1f - 0.03f * level);
        public static float TowerDamageMultiplier(int level) => 1f + 0.2f * level;
        public static float TowerAmmoMultiplier(int level) => 1f + 0.25f * level;
        public static float StorageBonus(int level) => 1f + 0.1f * level;
        public static float LampMaxHealth(int level) => 500f + 120f * level;
        /// <summary>
        /// Like speed, this is capped at level 10, giving ×1.6.
        /// </summary>
        public static float LampBeamMultiplier(int level) => 1f + 0.06f * Mathf.Min(level, 10);
        /// <summary>
        /// Level 5 gives 200 × 2.5 = 500.
        /// </summary>
        public static float WallMaxHealth(int level) => 200f * (1f + 0.3f * level);
        public static float CraneReelMultiplier(int level) => 1f + 0.15f * level;

        /// <summary>
        /// Integer division adds one heap every second level, reaching 8 at level 12. Grab radius
        /// caps at 4.5 from level 11, and range caps at 20 from level 12.
        /// </summary>
        public static int CraneGrabCount(int level) => Mathf.Min(8, 2 + level / 2);
        public static float CraneGrabRadius(int level) => Mathf.Min(4.5f, 2.4f + 0.2f * level);
        public static float CraneRange(int level) => Mathf.Min(20f, 14f + 0.5f * level);

        // Уровень 0 — магнита нет: радиус и число куч нулевые.
        public static float MagnetRadius(int level) => level <= 0 ? 0f : Mathf.Min(10f, 5f + 0.5f * (level - 1));
        /// <summary>
        /// Level 1 gives 12 s and level 12 gives 5.4 s; from level 13 the 5 s floor holds.
        /// </summary>
        public static float MagnetCooldown(int level) => Mathf.Max(5f, 12f - 0.6f * (level - 1));
        /// <summary>
        /// Level 1 gives 3, with one more every second level, reaching 10 at level 15. Radius
        /// reaches its 10 m cap at level 11.
        /// </summary>
        public static int MagnetCount(int level) => level <= 0 ? 0 : Mathf.Min(10, 3 + (level - 1) / 2);
    }
}
