/*
 * Draws and describes upgrade cards. DraftProgression.Roll picks up to three eligible upgrades
 * that are below their level cap, reading levels from the packed bits and shuffling with a
 * generator seeded from seed and revision. The result goes into UpgradeDraft, a small
 * network-serialized record whose empty slots hold None. Cost adds 8 scrap per level starting from
 * 12 and stops growing at level 260, where it is 2084. RemainingScrap converts that price to
 * units, where each scrap is worth 10 units plus the storage level: 100 units toward level 3 (280
 * units) with storage 5 leaves ceil(180 / 15) = 12 scrap.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Три карты прокачки на выбор. Пустой слот — <see cref="None"/>:
    /// допустимых прокачек не хватило.
    /// </summary>
    public struct UpgradeDraft : INetworkSerializable, IEquatable<UpgradeDraft>
    {
        /// <summary>Пустой слот.</summary>
        public const byte None = 255;

        /// <summary>
        /// Revision is part of equality and of the roll seed, so two draws with the same cards are
        /// still different.
        /// </summary>
        public int Revision;
        public byte First;
        public byte Second;
        public byte Third;

        public UpgradeDraft(int revision, byte first = None, byte second = None, byte third = None)
        {
            Revision = revision;
            First = first;
            Second = second;
            Third = third;
        }

        /// <summary>
        /// Any slot outside 0..2 reads as empty.
        /// </summary>
        public byte At(int slot) => slot switch
        {
            0 => First,
            1 => Second,
            2 => Third,
            _ => None
        };

        /// <summary>
        /// Only the first slot is checked because Roll fills slots in order, so an empty first slot
        /// means all three are empty.
        /// </summary>
        public bool HasCards => First != None;

        /// <summary>
        /// Writing and reading must use this same field order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Revision);
            serializer.SerializeValue(ref First);
            serializer.SerializeValue(ref Second);
            serializer.SerializeValue(ref Third);
        }

        public bool Equals(UpgradeDraft other) =>
            Revision == other.Revision && First == other.First && Second == other.Second && Third == other.Third;

        public override bool Equals(object obj) => obj is UpgradeDraft other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Revision, First, Second, Third);
    }

    /// <summary>
    /// Прогресс карт прокачки: какие прокачки могут выпасть,
    /// сколько лома нужно до следующей карты и как карты выбираются.
    /// </summary>
    public static class DraftProgression
    {
        /// <summary>Единиц прогресса за один лом (плюс уровень склада).</summary>
        public const int UnitsPerScrap = 10;

        /// <summary>Уровень, после которого цена следующей карты не растёт.</summary>
        public const int MaxCrewLevel = 260;

        /// <summary>Трюм в карты не попадает.</summary>
        public static bool IsEligible(UpgradeId id) => id != UpgradeId.Cargo && (int)id < UpgradeCatalog.Count;

        /// <summary>Лом за следующий уровень: линейно, до потолка <see cref="MaxCrewLevel"/>.</summary>
        public static int Cost(int nextLevel)
            => 12 + 8 * Math.Max(0, Math.Min(MaxCrewLevel, nextLevel) - 1);

        /// <summary>Сколько лома осталось собрать до следующей карты.</summary>
        public static int RemainingScrap(int progressUnits, int nextLevel, int storageLevel)
            => Math.Max(0, (int)Math.Ceiling(
                (double)(Cost(nextLevel) * UnitsPerScrap - progressUnits) / (UnitsPerScrap + storageLevel)));

        /// <summary>
        /// Три случайные прокачки из допустимых и не достигших потолка,
        /// детерминированно по seed и ревизии. Пустые слоты — карт не хватило.
        /// </summary>
        public static UpgradeDraft Roll(ulong upgradeBits, int seed, int revision)
        {
            // Candidates are collected in id order, skipping Cargo, ids at or past Count, and
            // upgrades already at their cap.
            var eligible = new List<byte>(UpgradeCatalog.Count);
            for (byte id = 0; id < UpgradeCatalog.Count; id++)
            {
                if (!IsEligible((UpgradeId)id))
                {
                    continue;
                }

                if (UpgradeCatalog.IsMaxed((UpgradeId)id, UpgradeCatalog.Unpack(upgradeBits, (UpgradeId)id)))
                {
                    continue;
                }

                eligible.Add(id);
            }

            // The same seed, revision and levels always give the same draft. The generator seed is
            // (seed × 397) XOR (revision × 7919).
            var rng = new Random(seed * 397 ^ revision * 7919);
            // Partial Fisher–Yates shuffle: each of the first three positions swaps with a random
            // index at or after it, so the three cards are distinct.
            for (int i = 0; i < Math.Min(3, eligible.Count); i++)
            {
                int j = rng.Next(i, eligible.Count);
                (eligible[i], eligible[j]) = (eligible[j], eligible[i]);
            }

            // With fewer than three candidates, the remaining slots are None.
            return new UpgradeDraft(
                revision,
                eligible.Count > 0 ? eligible[0] : UpgradeDraft.None,
                eligible.Count > 1 ? eligible[1] : UpgradeDraft.None,
                eligible.Count > 2 ? eligible[2] : UpgradeDraft.None);
        }

        /// <summary>Категория на карте.</summary>
        public static string Category(UpgradeId id)
        {
            // Any id not listed here is shown as БАЗА.
            switch (id)
            {
                case UpgradeId.Armor:
                case UpgradeId.Engine:
                case UpgradeId.Cargo:
                case UpgradeId.Boiler: return "МАШИНА";
                case UpgradeId.Cannon:
                case UpgradeId.MachineGun: return "ОРУЖИЕ";
                case UpgradeId.Storage:
                case UpgradeId.Crane:
                case UpgradeId.Magnet: return "СБОР";
                default: return "БАЗА";
            }
        }

        /// <summary>Что даёт карта: у склада — прибавка опыта за лом.</summary>
        public static string Effect(UpgradeId id, int level) =>
            id == UpgradeId.Storage
                ? $"опыт за лом +{level * 10}%"
                : UpgradeCatalog.Effect(id, level);
    }
}
