/*
 * Checks how a match starts: the solo layout, the host's crew limit, the night raid, relay errors
 * and a join with no server. Each test builds the scene through Match and asserts on the objects
 * and messages it leaves behind.
 */
using System.Linq;
using GarteTo.Gameplay;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace GarteTo.Tests
{
    public class StartTests
    {
        [Fact]
        public void SoloStartSetsUpTheMatch()
        {
            Match.Solo();
            var cycle = GameCycle.Instance;
            Assert.Equal(CyclePhase.Day, cycle.Phase.Value);
            Assert.Equal(1, cycle.Day.Value);
            // Eleven walls, both towers, the lamp and the porter make up the base at start; the
            // vehicle starts within 0.5 of the pad.
            Assert.Equal(11, BaseStructure.All.Count(s => s.Kind == StructureKind.Wall));
            Assert.NotNull(BaseTower.Get(BaseTower.Weapon.Cannon));
            Assert.NotNull(BaseTower.Get(BaseTower.Weapon.MachineGun));
            Assert.NotNull(BaseLamp.Instance);
            Assert.NotNull(BasePorter.Instance);
            var vehicle = VehicleController.Active;
            Assert.True(Vector3.Distance(BaseLayout.Pad, vehicle.transform.position) < 0.5f);
            // The human drives; bots take the three stations the lobby chose by default.
            Assert.False(CrewPlayer.Local.IsBot);
            Assert.Equal(StationId.Driver, vehicle.Stations.StationOf(CrewPlayer.Local.CrewId));
            foreach (var station in new[] { StationId.Gunner, StationId.Shooter, StationId.Collector })
                Assert.True(vehicle.Stations.TryGetOccupant(station, out var bot) && bot.IsBot);
            // There are 16 booster pickups on the map at start.
            Assert.Equal(16, BoosterPickup.All.Count);
        }

        [Fact]
        public void HostApprovesFourCrewAndRefusesAFifth()
        {
            var boot = Match.Scene();
            Assert.True(boot.Host());
            var manager = NetworkManager.Singleton;
            // Three test clients join alongside the host, filling four places; a fifth is refused
            // with the crew-full reason.
            for (int i = 0; i < 3; i++) Assert.True(manager.ConnectTestClient(out _, out _));
            Assert.False(manager.ConnectTestClient(out _, out string reason));
            Assert.Equal("Экипаж полон (4/4)", reason);
            Assert.Equal(4, manager.ConnectedClientsIds.Count);
        }

        [Fact]
        public void NightPhaseOpensAtNightAndTheRaidComesWithinItsCap()
        {
            Match.Solo("night");
            var cycle = GameCycle.Instance;
            Assert.Equal(CyclePhase.Night, cycle.Phase.Value);
            // Allows up to 30 s for raid wave 2 with raiders alive, while the phase stays Night.
            Assert.True(Match.RunUntil(() => cycle.RaidWave.Value >= 2 && Enemies.CountRaiders() > 0, 30f));
            Assert.Equal(CyclePhase.Night, cycle.Phase.Value);
            // The live raider count stays within 52 times HeatModel's multiplier for the crew
            // size.
            Assert.True(Enemies.CountRaiders() <= 52 * HeatModel.EnemyCountMultiplier(CrewPlayer.All.Count));
        }

        [Fact]
        public void RelayStartsAnswerWithTheirMessages()
        {
            var boot = Match.Scene();
            // With no cloud project id, any relay join reports that relay is not set up.
            Assert.False(boot.JoinRelayAsync("ABCDEF").Result);
            Assert.StartsWith("Relay пока не настроен", boot.LastMessage);
            // A project id gets past that check, so the code-length and relay-reachability
            // messages can be seen. The finally block puts the id back even when an assert fails.
            Application.cloudProjectId = "garteto-test";
            try
            {
                Assert.False(boot.JoinRelayAsync("ABC").Result);
                Assert.Equal("Введите код комнаты (6–12 символов).", boot.LastMessage);
                Assert.False(boot.HostRelayAsync().Result);
                Assert.StartsWith("Relay недоступен", boot.LastMessage);
                Assert.False(boot.IsRunning);
            }
            finally { Application.cloudProjectId = ""; }
        }

        [Fact]
        public void JoinEndsWithTheRefusalMessage()
        {
            var boot = Match.Scene();
            // Join only starts the client; 0.1 s later the failed connection has stopped it and
            // left the disconnect reason naming port 7777.
            Assert.True(boot.Join("localhost"));
            Match.Run(0.1f);
            Assert.False(boot.IsRunning);
            Assert.Equal("Отключено: Failed to connect to localhost:7777: no server answered.", boot.LastMessage);
        }
    }
}
