/*
 * Pins down the gameplay tables and upgrade rules with exact numbers: night wave sizes, rust-day
 * enemy mixes, upgrade prices, bit-packed upgrade levels, and the seeded upgrade draft with its
 * scrap price. Each fact builds values through static calls only, so any change to a table or
 * formula fails here. The draft test builds a packed level word with Pack and MaxLevelOf before
 * handing it to Roll, so it relies on those agreeing with what Roll treats as capped.
 */
using System.Linq;
using GarteTo.Gameplay;
using Xunit;

namespace GarteTo.Tests
{
    public class WaveTableRulesTests
    {
        [Fact]
        public void NightsFollowTheTableThenGrowTheLastRow()
        {
            // Night 0 has no zombies, and nights 1 and 5 pin exact counts. Night 7 expects 134
            // zombies and a health of 1.2, compared to three decimal places.
            Assert.Equal(0, WaveTable.Night(0).Count(EnemyKind.Zombie));
            WaveSpec first = WaveTable.Night(1);
            Assert.Equal(48, first.Count(EnemyKind.Zombie));
            Assert.Equal(0, first.Count(EnemyKind.Brute));
            Assert.Equal(96, WaveTable.Night(5).Count(EnemyKind.Zombie));
            WaveSpec seventh = WaveTable.Night(7);
            Assert.Equal(134, seventh.Count(EnemyKind.Zombie));
            Assert.Equal(1.2f, seventh.Health, 3);
        }

        [Fact]
        public void RustDaysAddWeldersAndDiggersAndPickByShare()
        {
            RustSpec day1 = RustTable.Day(1);
            Assert.Equal(7, day1.Alive);
            Assert.Equal(0, day1.Diggers);
            // Pick maps a share to an enemy kind. On day 1 a share of 0.99 must not yield a
            // Welder, but on day 9, with a Welder share of 0.35, it must.
            Assert.Equal(EnemyKind.Cart, day1.Pick(0.5f));
            Assert.NotEqual(EnemyKind.Welder, day1.Pick(0.99f));

            RustSpec day9 = RustTable.Day(9);
            Assert.Equal(14, day9.Alive);
            Assert.Equal(4, day9.Diggers);
            Assert.Equal(0.35f, day9.Welders, 3);
            Assert.Equal(EnemyKind.Welder, day9.Pick(0.99f));
            // A negative day is expected to give the same alive count as day 1.
            Assert.Equal(RustTable.Day(1).Alive, RustTable.Day(-3).Alive);
        }
    }

    public class UpgradeRulesTests
    {
        [Fact]
        public void CostGrowsByLevelAndLevelZeroCostsAsLevelOne()
        {
            // Armor at level 3 costs 20 scrap, and level 0 is priced as level 1. A price must
            // count as affordable with exactly its own scrap.
            Assert.Equal(20, UpgradeCatalog.Cost(UpgradeId.Armor, 3).Scrap);
            Assert.Equal(UpgradeCatalog.Cost(UpgradeId.Armor, 1).Scrap, UpgradeCatalog.Cost(UpgradeId.Armor, 0).Scrap);
            Assert.True(UpgradeCatalog.Cost(UpgradeId.Magnet, 4).Scrap > UpgradeCatalog.Cost(UpgradeId.Magnet, 3).Scrap);
            Assert.True(UpgradeCatalog.Cost(UpgradeId.Lamp, 2).AffordableWith(UpgradeCatalog.Cost(UpgradeId.Lamp, 2).Scrap));
        }

        [Fact]
        public void PackedLevelsStayInTheirOwnBitsAndAreClamped()
        {
            // Engine asks for 31 but unpacks as MaxLevel, so Pack clamps. Packing Cargo twice
            // keeps the later 1, while Boiler keeps 7 and the never-packed Magnet reads 0.
            ulong bits = UpgradeCatalog.Pack(0, UpgradeId.Engine, 31);
            bits = UpgradeCatalog.Pack(bits, UpgradeId.Boiler, 7);
            bits = UpgradeCatalog.Pack(bits, UpgradeId.Cargo, 3);
            bits = UpgradeCatalog.Pack(bits, UpgradeId.Cargo, 1);
            Assert.Equal(UpgradeCatalog.MaxLevel, UpgradeCatalog.Unpack(bits, UpgradeId.Engine));
            Assert.Equal(1, UpgradeCatalog.Unpack(bits, UpgradeId.Cargo));
            Assert.Equal(7, UpgradeCatalog.Unpack(bits, UpgradeId.Boiler));
            Assert.Equal(0, UpgradeCatalog.Unpack(bits, UpgradeId.Magnet));
            // Engine at 10 is maxed but Armor at 10 is not, so caps differ per upgrade.
            Assert.True(UpgradeCatalog.IsMaxed(UpgradeId.Engine, 10));
            Assert.False(UpgradeCatalog.IsMaxed(UpgradeId.Armor, 10));
        }

        [Fact]
        public void DraftIsRepeatableDistinctAndSkipsCargoAndMaxed()
        {
            // The same bits, seed and revision must give an equal draft. The revision is kept, and
            // the three cards are distinct.
            UpgradeDraft a = DraftProgression.Roll(0, 42, 3);
            Assert.Equal(a, DraftProgression.Roll(0, 42, 3));
            Assert.Equal(3, a.Revision);
            Assert.True(a.HasCards);
            Assert.Equal(3, new[] { a.First, a.Second, a.Third }.Distinct().Count());

            // Everything but Armor and Cargo at its cap: only Armor can be drawn.
            ulong bits = 0;
            // Starting at 1 leaves id 0 unpacked at level 0.
            for (int id = 1; id < UpgradeCatalog.Count; id++)
                bits = UpgradeCatalog.Pack(bits, (UpgradeId)id, UpgradeCatalog.MaxLevelOf((UpgradeId)id));
            UpgradeDraft one = DraftProgression.Roll(bits, 7, 1);
            Assert.Equal((byte)UpgradeId.Armor, one.First);
            Assert.Equal(UpgradeDraft.None, one.Second);
            // An index past the drawn cards, such as 5, reads as None.
            Assert.Equal(UpgradeDraft.None, one.At(5));
            // Over fifty seeds with no levels set, Cargo must never appear in any of the three
            // slots.
            for (int seed = 0; seed < 50; seed++)
                Assert.DoesNotContain((byte)UpgradeId.Cargo, new[] { DraftProgression.Roll(0, seed, 1).First, DraftProgression.Roll(0, seed, 1).Second, DraftProgression.Roll(0, seed, 1).Third });
        }

        [Fact]
        public void DraftPriceIsLinearCappedAndStorageSpeedsProgress()
        {
            // The price is 12 at crew level 1 and 20 at level 2, a step of 8. Past MaxCrewLevel it
            // stays at the capped price.
            Assert.Equal(12, DraftProgression.Cost(1));
            Assert.Equal(20, DraftProgression.Cost(2));
            Assert.Equal(DraftProgression.Cost(DraftProgression.MaxCrewLevel), DraftProgression.Cost(DraftProgression.MaxCrewLevel + 40));
            // With nothing held the full 12 remains. A third argument of 2 lowers it to 10, and a
            // first argument of 500 gives 0 rather than a negative value.
            Assert.Equal(12, DraftProgression.RemainingScrap(0, 1, 0));
            Assert.Equal(10, DraftProgression.RemainingScrap(0, 1, 2));
            Assert.Equal(0, DraftProgression.RemainingScrap(500, 1, 0));
        }
    }
}
