/*
 * Central table of upgrade rules: each upgrade's column, display title and effect text, scrap
 * price per level, and the per-level formulas other code reads for stats. The levels of all
 * upgrades travel as one ulong with five bits per upgrade; Unpack reads a level and Pack writes
 * one. The numeric value of an UpgradeId is both its bit slot and its index into the cost tables.
 * Effect builds its text from the same formulas, so changing a formula also changes the number
 * shown.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>Цена уровня прокачки в ломе.</summary>
    public readonly struct UpgradeCost
    {
        public readonly int Scrap;

        public UpgradeCost(int scrap)
        {
            Scrap = scrap;
        }

        public bool AffordableWith(int scrap) => scrap >= Scrap;

        public override string ToString() => $"{Scrap} лома";
    }

    /// <summary>
    /// Прокачки в двух группах: ВЫЛАЗКА (больше лома днём) и ВЫЖИВАНИЕ (дожить до рассвета).
    /// Уровни всех прокачек упакованы по пять бит в одно число.
    /// </summary>
    public static class UpgradeCatalog
    {
        /// <summary>
        /// Number of upgrades. The cost arrays hold this many entries, and 12 slots of 5 bits use
        /// 60 of the ulong's 64 bits.
        /// </summary>
        public const int Count = 12;
        /// <summary>
        /// 25 fits in five bits, which can hold at most 31.
        /// </summary>
        public const int MaxLevel = 25;
        const int BitsPerUpgrade = 5;
        const ulong LevelMask = 0x1F;

        /// <summary>В какой из двух групп прокачка живёт.</summary>
        public static UpgradeGroup GroupOf(UpgradeId id)
        {
            // Any id not listed here falls into Survival.
            switch (id)
            {
                case UpgradeId.Engine:
                case UpgradeId.Cargo:
                case UpgradeId.Cannon:
                case UpgradeId.MachineGun:
                case UpgradeId.Storage:
                case UpgradeId.Crane:
                case UpgradeId.Magnet:
                    return UpgradeGroup.Income;
                default:
                    return UpgradeGroup.Survival;
            }
        }

        public static string GroupTitle(UpgradeGroup group) =>
            group == UpgradeGroup.Survival ? "Выживание" : "Вылазка";

        public static string GroupHint(UpgradeGroup group) =>
            group == UpgradeGroup.Survival ? "дожить до рассвета" : "больше лома днём";

        public static string Title(UpgradeId id)
        {
            switch (id)
            {
                case UpgradeId.Armor: return "Броня";
                case UpgradeId.Engine: return "Двигатель";
                case UpgradeId.Cargo: return "Трюм";
                case UpgradeId.Boiler: return "Котёл";
                case UpgradeId.Cannon: return "Пушка";
                case UpgradeId.MachineGun: return "Пулемёт";
                case UpgradeId.Towers: return "Башни базы";
                case UpgradeId.Storage: return "Склад";
                case UpgradeId.Lamp: return "Фонарь";
                case UpgradeId.Walls: return "Частокол";
                case UpgradeId.Crane: return "Кран";
                case UpgradeId.Magnet: return "Магнит";
                default: return "?";
            }
        }

        /// <summary>Потолок уровня прокачки: у двигателя — 10.</summary>
        public static int MaxLevelOf(UpgradeId id) => id == UpgradeId.Engine ? 10 : MaxLevel;

        /// <summary>
        /// Engine caps at 10, matching the Min(level, 10) in SpeedMultiplier; every other upgrade
        /// caps at MaxLevel.
        /// </summary>
        public static bool IsMaxed(UpgradeId id, int level) => level >= MaxLevelOf(id);

        /// <summary>Что даёт текущий уровень — HUD показывает рядом с кнопкой.</summary>
        public static string Effect(UpgradeId id, int level)
        {
            switch (id)
            {
                case UpgradeId.Armor: return $"корпус {MaxHull(level):0}";
                case UpgradeId.Engine: return $"скорость +{Percent(SpeedMultiplier(level))}%";
                case UpgradeId.Cargo: return $"трюм {CargoSlots(level)} лома";
                case UpgradeId.Boiler: return $"бункер {FuelCapacity(level)}, с собой {StartFuel(level)}";
                // Reduction multipliers are passed as 2 − m so that Percent returns the size of
                // the cut. A reload multiplier of 0.8 becomes 1.2 and is shown as −20%.
                case UpgradeId.Cannon: return $"урон +{Percent(CannonDamageMultiplier(level))}%, перезарядка −{Percent(2f - CannonReloadMultiplier(level))}%";
                case UpgradeId.MachineGun: return $"урон +{Percent(MachineGunDamageMultiplier(level))}%, нагрев −{Percent(2f - MachineGunHeatMultiplier(level))}%";
                case UpgradeId.Towers: return $"урон +{Percent(TowerDamageMultiplier(level))}%, боезапас +{Percent(TowerAmmoMultiplier(level))}%";
                case UpgradeId.Storage: return $"+{Percent(StorageBonus(level))}% к выгрузке";
                case UpgradeId.Lamp: return $"прочность {LampMaxHealth(level):0}, луч +{Percent(LampBeamMultiplier(level))}%";
                case UpgradeId.Walls: return $"звено частокола {WallMaxHealth(level):0}";
                case UpgradeId.Crane: return $"трос +{Percent(CraneReelMultiplier(level))}%, крюк {CraneGrabCount(level)} кучи, {CraneRange(level):0} м";
                // At level 0 the magnet has no radius or count, so the text describes the default
                // action instead of giving numbers.
                case UpgradeId.Magnet:
                    return level > 0
                        ? $"ПКМ: {MagnetRadius(level):0.#} м, до {MagnetCount(level)} куч, раз в {MagnetCooldown(level):0.#} с"
                        : "нет: ПКМ сборщика — рывок куч к крану";
                default: return "";
            }
        }

        /// <summary>
        /// Turns a multiplier into a bonus percent: 1.3 gives 30, and 1.06 gives 6.
        /// </summary>
        static int Percent(float multiplier) => Mathf.RoundToInt((multiplier - 1f) * 100f);

        /// <summary>
        /// Price is base cost × growth^(level − 1), with level clamped to 1..25. For the id at
        /// index 0 and level 3: 10 × 1.4² = 19.6, which rounds to 20.
        /// </summary>
        public static UpgradeCost Cost(UpgradeId id, int level)
        {
            int index = (int)id;
            int targetLevel = Mathf.Clamp(level, 1, MaxLevel);
            int cost = Mathf.RoundToInt(s_BaseCost[index] * Mathf.Pow(s_Growth[index], targetLevel - 1));
            return new UpgradeCost(cost);
        }

        /// <summary>Уровень одного предмета из упакованных уровней.</summary>
        public static int Unpack(ulong bits, UpgradeId id) =>
            (int)((bits >> (BitsPerUpgrade * (int)id)) & LevelMask);

        /// <summary>Записать уровень одного предмета в упакованные уровни.</summary>
        public static ulong Pack(ulong bits, UpgradeId id, int level)
        {
            // Each id owns bits 5·id through 5·id+4. The inverted mask clears the old level before
            // the clamped new level is ORed in. For example, id 2 occupies bits 10–14, and level 3
            // writes 3 << 10.
            int shift = BitsPerUpgrade * (int)id;
            return (bits & ~(LevelMask << shift)) | ((ulong)Mathf.Clamp(level, 0, MaxLevel) << shift);
        }

        public static float MaxHull(int level) => HeatModel.MaxHull + 50f * level;
        /// <summary>
        /// Speed stops growing after level 10, where the multiplier is 1.6.
        /// </summary>
        public static float SpeedMultiplier(int level) => 1f + 0.06f * Mathf.Min(level, 10);
        public static int CargoSlots(int level) => HeatModel.CargoSlots + 15 * level;
        public static int FuelCapacity(int level) => HeatModel.FuelCapacity + 5 * level;
        public static int StartFuel(int level) => HeatModel.StartFuel + 2 * level;
        public static float CannonDamageMultiplier(int level) => 1f + 0.2f * level;
        /// <summary>
        /// Reload time drops 4% per level and reaches its floor of 0.6 at level 10.
        /// </summary>
        public static float CannonReloadMultiplier(int level) => Mathf.Max(0.6f, 1f - 0.04f * level);
        public static float MachineGunDamageMultiplier(int level) => 1f + 0.2f * level;
        /// <summary>
        /// Heat drops 3% per level and reaches its floor of 0.6 from level 14.
        /// </summary>
        public static float MachineGunHeatMultiplier(int level) => Mathf.Max(0.6f, 1f - 0.03f * level);
        public static float TowerDamageMultiplier(int level) => 1f + 0.2f * level;
        public static float TowerAmmoMultiplier(int level) => 1f + 0.25f * level;
        public static float StorageBonus(int level) => 1f + 0.1f * level;
        public static float LampMaxHealth(int level) => 500f + 120f * level;
        public static float LampBeamMultiplier(int level) => 1f + 0.06f * Mathf.Min(level, 10);
        public static float WallMaxHealth(int level) => 200f * (1f + 0.3f * level);
        public static float CraneReelMultiplier(int level) => 1f + 0.15f * level;
        /// <summary>
        /// Two heaps at level 0, plus one more every two levels, capped at 8 from level 12.
        /// </summary>
        public static int CraneGrabCount(int level) => Mathf.Min(8, 2 + level / 2);
        /// <summary>
        /// Grab radius grows 0.2 per level and is capped at 4.5 from level 11.
        /// </summary>
        public static float CraneGrabRadius(int level) => Mathf.Min(4.5f, 2.4f + 0.2f * level);
        /// <summary>
        /// Crane range grows 0.5 m per level and is capped at 20 m from level 12.
        /// </summary>
        public static float CraneRange(int level) => Mathf.Min(20f, 14f + 0.5f * level);
        /// <summary>
        /// Zero at level 0, then 5 m at level 1 plus 0.5 m per level, capped at 10 m from level 11.
        /// </summary>
        public static float MagnetRadius(int level) => level > 0 ? Mathf.Min(10f, 5f + 0.5f * (level - 1)) : 0f;
        /// <summary>
        /// 12 s at level 1, 0.6 s shorter per level, floored at 5 s from level 13.
        /// </summary>
        public static float MagnetCooldown(int level) => Mathf.Max(5f, 12f - 0.6f * (level - 1));
        /// <summary>
        /// 3 heaps at level 1, plus one more every two levels, capped at 10 from level 15.
        /// </summary>
        public static int MagnetCount(int level) => level > 0 ? Mathf.Min(10, 3 + (level - 1) / 2) : 0;

        /// <summary>Порядок прокачек в колонке «Вылазка».</summary>
        public static readonly UpgradeId[] IncomeColumn =
        {
            UpgradeId.Cannon, UpgradeId.MachineGun, UpgradeId.Crane, UpgradeId.Magnet,
            UpgradeId.Cargo, UpgradeId.Engine, UpgradeId.Storage,
        };

        /// <summary>Порядок прокачек в колонке «Выживание».</summary>
        public static readonly UpgradeId[] SurvivalColumn =
        {
            UpgradeId.Towers, UpgradeId.Lamp, UpgradeId.Walls, UpgradeId.Armor, UpgradeId.Boiler,
        };

        /// <summary>
        /// Indexed by the numeric UpgradeId value, like s_Growth. Both arrays must hold Count
        /// entries in enum order.
        /// </summary>
        static readonly int[] s_BaseCost = { 10, 14, 8, 8, 12, 12, 12, 20, 10, 8, 10, 18 };

        static readonly float[] s_Growth =
        {
            1.4f, 1.45f, 1.38f, 1.38f, 1.42f, 1.42f, 1.42f, 1.5f, 1.4f, 1.38f, 1.4f, 1.45f,
        };
    }
}
