/*
 * Hosts solo matches through the Match helpers to check match rules: hull damage ending the run,
 * the collector bot's harpoon cycle, seat swaps between humans and bots, the day, night and
 * morning cycle, and rust spawning away from home. The second class calls the static
 * ManualTransmission and HeatModel rules directly, without a scene.
 */
using System.Collections.Generic;
using GarteTo.Gameplay;
using GarteTo.Net;
using UnityEngine;
using Xunit;

namespace GarteTo.Tests
{
    public class MatchRulesTests
    {
        [Fact]
        public void HullDamageWrecksTheVehicleAndEndsTheRunOnce()
        {
            Match.Solo();
            var systems = VehicleController.Active.Systems;
            // The asserts imply a starting hull of 300: 100 damage leaves 200, and the next 500
            // stops at 0 rather than going negative, setting Wrecked and ending the run as
            // VehicleLost.
            systems.ServerDamage(100f);
            Assert.Equal(200f, systems.Hull.Value);
            Assert.False(systems.IsGameOver);
            systems.ServerDamage(500f);
            Assert.Equal(0f, systems.Hull.Value);
            Assert.True(systems.Wrecked.Value);
            Assert.Equal(RunEndReason.VehicleLost, GameCycle.Instance.EndReason.Value);
            Assert.Equal(CyclePhase.GameOver, GameCycle.Instance.Phase.Value);
            // A repair and a further hit after the wreck leave the run over.
            systems.ServerRepair(50f);
            systems.ServerDamage(10f);
            Assert.True(systems.IsGameOver);
        }

        [Fact]
        public void CollectorBotHooksACrateAndReelsItIntoTheHold()
        {
            var boot = Match.Solo();
            var vehicle = VehicleController.Active;
            // One crate on either side: the bot settles on one (the nearest to the crane's tip) and throws.
            var left = boot.ServerSpawnLoot(LootKind.Scrap, 5, vehicle.transform.position - vehicle.transform.right * 7f);
            var right = boot.ServerSpawnLoot(LootKind.Scrap, 5, vehicle.transform.position + vehicle.transform.right * 7f);
            var seen = new List<VehicleHarpoon.HookState>();
            Assert.True(Match.RunUntil(() =>
            {
                var state = vehicle.Harpoon.State.Value;
                // A state is added only when it differs from the last one, so seen holds the order
                // of distinct hook states.
                if (seen.Count == 0 || seen[^1] != state) seen.Add(state);
                // Stops once either crate object no longer tests true and the hook is back at
                // Idle.
                return (!left || !right) && state == VehicleHarpoon.HookState.Idle;
            }, 30f));
            Assert.Equal(new[] { VehicleHarpoon.HookState.Idle, VehicleHarpoon.HookState.Flying, VehicleHarpoon.HookState.Attached,
                                 VehicleHarpoon.HookState.Retracting, VehicleHarpoon.HookState.Idle }, seen);
            // 5 is one crate's scrap, so a single crate was reeled in before the stop.
            Assert.Equal(5, GameCycle.Instance.CollectedScrap.Value);
        }

        [Fact]
        public void HumansSwapWithBotsAndBotsNeverBumpEachOther()
        {
            Match.Solo();
            var stations = VehicleController.Active.Stations;
            var human = CrewPlayer.Local;
            stations.TryGetOccupant(StationId.Gunner, out var gunner);
            // The human trades seats with the bot gunner, so the bot takes the human's old seat,
            // Driver.
            stations.RequestHopRpc(StationId.Gunner);
            Assert.Equal(StationId.Gunner, stations.StationOf(human.CrewId));
            Assert.Equal(StationId.Driver, stations.StationOf(gunner.CrewId));

            stations.TryGetOccupant(StationId.Shooter, out var shooter);
            // A bot may not bump another bot: this hop changes nothing, and seating the shooter
            // bot on Driver, which the other bot holds, fails.
            stations.ServerHop(gunner.CrewId, StationId.Shooter);
            Assert.Equal(StationId.Driver, stations.StationOf(gunner.CrewId));
            Assert.Equal(StationId.Shooter, stations.StationOf(shooter.CrewId));
            Assert.False(stations.ServerSeat(shooter.CrewId, StationId.Driver));
        }

        [Fact]
        public void DayEndsInNightAndMorningStartsTheNextDay()
        {
            Match.Solo(daySeconds: 20f);
            var cycle = GameCycle.Instance;
            // 21 seconds for a 20-second day leaves one second of slack.
            Assert.True(Match.RunUntil(() => cycle.Phase.Value != CyclePhase.Day, 21f));
            Assert.Equal(CyclePhase.Night, cycle.Phase.Value);
            Assert.Equal(1, cycle.Day.Value);
            // Damage taken at night lets the test see the morning service restore the hull to
            // MaxHull.
            VehicleController.Active.Systems.ServerDamage(30f);
            cycle.ServerSkipPhase();
            Assert.Equal(CyclePhase.Morning, cycle.Phase.Value);
            Assert.Equal(2, cycle.Day.Value);
            // Summary describes the finished day 1, while Day already counts 2.
            Assert.Equal(1, cycle.Summary.Value.Day);
            Assert.Equal(VehicleController.Active.Systems.MaxHull, VehicleController.Active.Systems.Hull.Value);   // morning service at home
            cycle.ServerSkipPhase();
            Assert.Equal(CyclePhase.Day, cycle.Phase.Value);
            // The 20-second override also sets the length of the second Day phase.
            Assert.Equal(20f, cycle.PhaseDuration.Value);
        }

        [Fact]
        public void DayRustStaysHomeFreeAndWithinItsCapAway()
        {
            Match.Solo();
            var vehicle = VehicleController.Active;
            Match.Run(3f);
            Assert.Equal(0, Enemies.CountRust());
            // Moves the vehicle off the home area; VehicleHome reads false after 8 seconds there.
            vehicle.TeleportRpc(BaseLayout.Polar(45f, 60f) + Vector3.up * 0.2f, BaseLayout.PadRotation);
            Match.Run(8f);
            Assert.False(GameCycle.Instance.VehicleHome.Value);
            // Day 1's alive count times the crew-size multiplier, rounded, with a floor of 2; for
            // example, 3 × 1.0 gives 3, and 1 × 1.0 gives 2.
            int cap = Mathf.Max(2, Mathf.RoundToInt(RustTable.Day(1).Alive * HeatModel.EnemyCountMultiplier(CrewPlayer.All.Count)));
            Assert.InRange(Enemies.CountRust(), 1, cap);
        }
    }

    public class GearAndHeatRulesTests
    {
        [Fact]
        public void ShiftingNeedsTheClutchAndDirectionChangesNeedLowSpeed()
        {
            // Gear and speed are the same, and only the third argument differs: 0.5 is refused and
            // 0.9 is allowed.
            Assert.False(ManualTransmission.CanShift(2, 3f, 0.5f));
            Assert.True(ManualTransmission.CanShift(2, 3f, 0.9f));
            // Reverse at +2, first at -2 and fifth at 0 are refused; CanStart allows Neutral at 0
            // but not gear 1 at 0.5.
            Assert.False(ManualTransmission.CanSelect(ManualTransmission.Reverse, 2f));
            Assert.False(ManualTransmission.CanSelect(1, -2f));
            Assert.False(ManualTransmission.CanSelect(5, 0f));
            Assert.False(ManualTransmission.CanStart(1, 0.5f));
            Assert.True(ManualTransmission.CanStart(ManualTransmission.Neutral, 0f));
        }

        [Fact]
        public void TallGearsLugFromStandstillAndSecondLugsOnDeepSnow()
        {
            // Third gear lugs at standstill unless the last argument is 0.5; second lugs only on
            // Deep; fourth at 5 on Snow does not lug.
            Assert.True(ManualTransmission.IsLugging(3, 0f, SurfaceType.Packed, 0f));
            Assert.False(ManualTransmission.IsLugging(3, 0f, SurfaceType.Packed, 0.5f));
            Assert.False(ManualTransmission.IsLugging(2, 0f, SurfaceType.Packed, 0f));
            Assert.True(ManualTransmission.IsLugging(2, 0f, SurfaceType.Deep, 0f));
            Assert.False(ManualTransmission.IsLugging(4, 5f, SurfaceType.Snow, 0f));
            Assert.Equal(0f, ManualTransmission.RpmTarget(2, 5f, 1f, 0f, false));
        }

        [Fact]
        public void HeatZonesSplitAtFreezingAndHot()
        {
            Assert.Equal(HeatZone.Freezing, HeatModel.Zone(14.9f));
            // FreezingBelow and HotAbove themselves count as Working, while 14.9 is Freezing and
            // 70.1 is Hot.
            Assert.Equal(HeatZone.Working, HeatModel.Zone(HeatModel.FreezingBelow));
            Assert.Equal(HeatZone.Working, HeatModel.Zone(HeatModel.HotAbove));
            Assert.Equal(HeatZone.Hot, HeatModel.Zone(70.1f));
            Assert.True(HeatModel.WeaponsJam(10f));
        }
    }
}
