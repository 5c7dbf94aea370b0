/*
 * Drives whole matches through the Match helper. Each test starts a solo or scene match, acts
 * through keys, bot stations or server calls, and advances time with Match.Run or Match.RunUntil.
 * It then asserts on the synced state of GameCycle, VehicleController and the base. Every RunUntil
 * wait is wrapped in Assert.True, so each must report its condition met within its limit.
 * WalkerAheadDies is shared by the two combat tests. Unity objects are tested with their bool
 * conversion, which turns false once the object is destroyed.
 */
using System.Linq;
using GarteTo.Audio;
using GarteTo.Gameplay;
using GarteTo.Net;
using GarteTo.Rendering;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GarteTo.Tests
{
    /// <summary>The gameplay jobs, run in the player's scene with bots or with keys on the input stand-in.</summary>
    public class PlayTests
    {
        [Fact]
        public void DriverShiftsWithTheClutchDrivesOffAndStallsInATallGear()
        {
            // Solo start with the default bot stations; the local player holds the driver's seat,
            // as StartTests checks.
            Match.Solo();
            var vehicle = VehicleController.Active;
            Vector3 start = vehicle.transform.position;
            // Period is the upshift key; this first press comes with the clutch up.
            Match.Key(Key.Period, true); Match.Run(0.1f); Match.Key(Key.Period, false);
            Assert.Equal(0, vehicle.Gear.Value);                   // no clutch: the gears grind
            // C holds the clutch for 0.3 s before the next shift, which then takes gear 1.
            Match.Key(Key.C, true); Match.Run(0.3f);
            Match.Key(Key.Period, true); Match.Run(0.1f); Match.Key(Key.Period, false);
            Assert.Equal(1, vehicle.Gear.Value);
            // The clutch is released and W is held in first gear for 4 s. The vehicle must cover
            // more than 4 units, keep the engine turning and stamp tracks into the snow grid.
            Match.Key(Key.C, false); Match.Key(Key.W, true);
            Match.Run(4f);
            Assert.True(Vector3.Distance(start, vehicle.transform.position) > 4f);
            Assert.True(vehicle.NetRpm.Value > 0f);
            Assert.True(SnowTracks.Instance.Grid.StampedCells > 0);
            // S brakes; the wait allows up to 10 s for the speed to fall under 0.3, so the stall
            // check below starts from near rest.
            Match.Key(Key.W, false); Match.Key(Key.S, true);
            Assert.True(Match.RunUntil(() => vehicle.ReplicatedSpeed < 0.3f, 10f));
            Match.Key(Key.S, false);
            Match.Key(Key.C, true); Match.Run(0.3f);
            // Three upshifts with the clutch held, each 0.05 s down and 0.05 s up so every press
            // is a separate edge: 1 + 3 gives gear 4.
            for (int i = 0; i < 3; i++) { Match.Key(Key.Period, true); Match.Run(0.05f); Match.Key(Key.Period, false); Match.Run(0.05f); }
            Assert.Equal(4, vehicle.Gear.Value);
            // Letting the clutch out near standstill in fourth is what the stall below depends on.
            Match.Key(Key.C, false);
            Assert.True(Match.RunUntil(() => !vehicle.EngineRunning.Value, 2f));   // lugging stalls the engine
            // E is the start key; this press comes with the clutch up after the stall.
            Match.Key(Key.E, true); Match.Run(0.1f); Match.Key(Key.E, false);
            Assert.False(vehicle.EngineRunning.Value);                             // a restart in gear needs the clutch
            // The same start press, now with the clutch held, brings the engine back.
            Match.Key(Key.C, true); Match.Run(0.1f);
            Match.Key(Key.E, true); Match.Run(0.1f); Match.Key(Key.E, false);
            Assert.True(vehicle.EngineRunning.Value);
        }

        [Fact]
        public void DriverBotGoesOutAndIsHomeByNightfall()
        {
            // The scene is built without starting, so the bot stations and day length can be set
            // before hosting.
            var boot = Match.Scene();
            // All four stations are given to bots, station 0 (the driver) included, so no human
            // drives.
            for (int s = 0; s < 4; s++) boot.BotStations[s] = true;
            // A 90 s day sets the window: the vehicle must leave within 30 s and night must come
            // within 90 s, by which time the driver bot has to be back.
            boot.DaySecondsOverride = 90f;
            Assert.True(boot.HostSolo());
            var cycle = GameCycle.Instance;
            Assert.True(Match.RunUntil(() => !cycle.VehicleHome.Value, 30f));
            Assert.True(Match.RunUntil(() => cycle.IsNight, 90f));
            // Checked the moment night begins, so the bot must have returned during the day.
            Assert.True(cycle.VehicleHome.Value);
            Assert.True(VehicleController.Active.IsParkedForNight);
        }

        [Fact]
        public void BlizzardDrivesTheSnowAndASupplyDropStartsItsEvent()
        {
            Match.Solo();
            var cycle = GameCycle.Instance;
            var vehicle = VehicleController.Active;
            // Weather is set directly on the synced value; 2 s of run lets the weather effect pick
            // it up.
            cycle.Weather.Value = WeatherKind.Blizzard;
            Match.Run(2f);
            // The first WeatherFx found carries the snow particle system; a blizzard must have it
            // playing at more than 0.5 particles per second.
            var snow = Object.FindObjectsByType<WeatherFx>()[0].GetComponent<ParticleSystem>();
            Assert.True(snow.isPlaying && snow.emission.rateOverTime.constant > 0.5f);
            // A supply drop becomes the active event at once, with event loot and three targets.
            EnemyDirector.Instance.ServerStartEvent(DayEventKind.SupplyDrop, vehicle);
            Assert.Equal(DayEventKind.SupplyDrop, cycle.ActiveEvent.Value);
            Assert.NotNull(EnemyDirector.Instance.EventLoot);
            Assert.Equal(3, EnemyDirector.Instance.EventTargets.Count);
            // A second event is started; the news handler below is hooked only after it and keeps
            // the text of the last EventOver announced.
            EnemyDirector.Instance.ServerStartEvent(DayEventKind.GoldenDigger, vehicle);
            Match.Run(0.1f);
            string news = null;
            GameCycle.NewsAnnounced += (kind, text, _) => { if (kind == GameCycle.News.EventOver) news = text; };
            // Damage of 1e6 on the new event's first target, then a second of run for the event to
            // close and announce.
            EnemyDirector.Instance.EventTargets[0].ServerDamage(1e6f);
            Match.Run(1f);
            Assert.EndsWith("успех", news);                                       // a cleared event is a success
        }

        [Fact]
        public void NightAwayFromBaseColdEatsTheHull()
        {
            // The night-away start leaves the vehicle outside the base at night.
            Match.Solo("night-away");
            var systems = VehicleController.Active.Systems;
            Assert.False(GameCycle.Instance.VehicleHome.Value);
            float hull = systems.Hull.Value;
            // Five seconds out in the cold must lower the hull.
            Match.Run(5f);
            Assert.True(systems.Hull.Value < hull);
        }

        /// <summary>Out in the open with the director's spawns off, a walker straight ahead: does the crew kill it?</summary>
        static bool WalkerAheadDies(float distance)
        {
            var vehicle = VehicleController.Active;
            // The vehicle is placed at BaseLayout.Polar(45, 60), lifted 0.2 above the ground and
            // facing along the pad's rotation.
            vehicle.TeleportRpc(BaseLayout.Polar(45f, 60f) + Vector3.up * 0.2f, BaseLayout.PadRotation);
            // The director's spawns are turned off, so the walker placed below is the only enemy
            // and its death comes from the crew.
            EnemyDirector.Instance.Enabled = false;
            // Half a second lets the teleport settle before the spawn point is taken from the
            // vehicle's position and facing.
            Match.Run(0.5f);
            var mech = EnemyDirector.Instance.Spawn(EnemyKind.Walker, vehicle.transform.position + vehicle.transform.forward * distance);
            // The spawned object converts to false once destroyed; the wait's result is returned
            // so each caller asserts it.
            return Match.RunUntil(() => !mech, 30f);
        }

        [Fact]
        public void GunnerAndShooterBotsKillARustMechThatDropsLoot()
        {
            Match.Solo();
            // The walker is placed 15 units ahead; kills and a dropped crate are checked after it
            // dies.
            Assert.True(WalkerAheadDies(15f));
            Assert.True(VehicleController.Active.Systems.Kills.Value > 0);
            Assert.NotEmpty(LootCrate.All);                                       // the wreck drops its scrap
        }

        [Fact]
        public void ShooterBotFiresPastItsOwnHullAndKillsAWalkerAhead()
        {
            var boot = Match.Scene();
            // The gunner and collector bots are turned off, so the kill has to come from the
            // shooter.
            boot.BotStations[(int)StationId.Gunner] = boot.BotStations[(int)StationId.Collector] = false;
            Assert.True(boot.HostSolo());
            // The walker is placed 14 units ahead, so the shooter's fire passes near the vehicle's
            // own hull.
            Assert.True(WalkerAheadDies(14f));
        }

        [Fact]
        public void DrivingOverABoosterGivesItsBuff()
        {
            var boot = Match.Solo();
            var vehicle = VehicleController.Active;
            // The booster is placed right at the vehicle, so it is picked up without driving
            // anywhere.
            var booster = boot.ServerSpawnBooster(BoosterKind.Speed, vehicle.transform.position);
            Match.Run(0.2f);
            // The picked-up booster is destroyed, so the object tests false.
            Assert.False(booster);
            Assert.True(vehicle.Systems.SpeedBuffRemaining > 0f);
            // A speed booster leaves time on the buff and a multiplier of 1.35.
            Assert.Equal(1.35f, vehicle.Systems.SpeedBuffMultiplier);
        }

        [Fact]
        public void CollectorBotRepairsTheHullAndChipsIceOffItsSeat()
        {
            Match.Solo();
            var vehicle = VehicleController.Active;
            // 200 damage, then a wait of up to 30 s for any repair.
            vehicle.Systems.ServerDamage(200f);
            float hull = vehicle.Systems.Hull.Value;
            Assert.True(Match.RunUntil(() => vehicle.Systems.Hull.Value > hull, 30f));
            // A full unit of ice freezes the collector's seat; the bot must chip it below 0.3
            // within 30 s.
            vehicle.Stations.ServerAddIce(StationId.Collector, 1f);
            Assert.True(vehicle.Stations.IsFrozen(StationId.Collector));
            Assert.True(Match.RunUntil(() => vehicle.Stations.IceOf(StationId.Collector) < 0.3f, 30f));
        }

        [Fact]
        public void NightWaveDiesAgainstTheBase()
        {
            Match.Solo("night");
            var cycle = GameCycle.Instance;
            // Allows up to 60 s for three night kills against the base; the lighting and the
            // porter are checked while the night runs.
            Assert.True(Match.RunUntil(() => cycle.NightKills.Value >= 3, 60f));
            Assert.True(DayNightLighting.Current > 0.3f);
            Assert.True(BasePorter.Instance.Active.Value);
        }

        [Fact]
        public void MorningBeginsASunriseThatFadesOverItsDuration()
        {
            Match.Solo("night");
            // One second into night there must be no sunrise yet.
            Match.Run(1f);
            Assert.Equal(0f, DawnBurnFx.Sunrise01);
            // Morning is forced; 0.1 s later the sunrise is near full.
            GameCycle.Instance.ServerBeginMorning();
            Match.Run(0.1f);
            Assert.True(DawnBurnFx.Sunrise01 > 0.9f);
            // After 2.2 s more it is back at 0, so the fade lasts under about 2.3 s in all.
            Match.Run(2.2f);
            Assert.Equal(0f, DawnBurnFx.Sunrise01);
            Assert.True(GameCycle.Instance.Darkness > 0.5f);                     // the dark eases out over the morning
        }

        [Fact]
        public void PorterCarriesShellsToAnEmptyTower()
        {
            Match.Solo("night");
            var tower = BaseTower.Get(BaseTower.Weapon.Cannon);
            // Emptying the cannon must bring the porter with shells within 30 s.
            tower.ServerSetAmmo(0);
            Assert.True(Match.RunUntil(() => tower.Ammo.Value > 0, 30f));
        }

        [Fact]
        public void LampOutEndsTheRunAndRestartResetsTheBase()
        {
            var boot = Match.Solo();
            // A wall is destroyed first, so the restart can be seen to rebuild it.
            var wall = BaseStructure.All.First(s => s.Kind == StructureKind.Wall);
            wall.ServerTakeHit(10000f, wall.transform.position);
            Assert.False(wall.IsAlive);
            // A lethal hit on the lamp's structure ends the run at once with LampOut and GameOver.
            BaseLamp.Instance.GetComponent<BaseStructure>().ServerTakeHit(10000f, Vector3.zero);
            Assert.Equal(RunEndReason.LampOut, GameCycle.Instance.EndReason.Value);
            Assert.Equal(CyclePhase.GameOver, GameCycle.Instance.Phase.Value);
            // After the restart and 0.2 s of run, the same wall object is alive, the phase is back
            // to Day and the hull is at its max.
            boot.ServerRestart();
            Match.Run(0.2f);
            Assert.True(wall.IsAlive);
            Assert.Equal(CyclePhase.Day, GameCycle.Instance.Phase.Value);
            Assert.Equal(VehicleController.Active.Systems.MaxHull, VehicleController.Active.Systems.Hull.Value);
        }

        [Fact]
        public void LevelsOpenADraftThatPausesTheMatchUntilTheCrewChooses()
        {
            Match.Solo();
            var cycle = GameCycle.Instance;
            int buyer = -1;
            // The Purchased handler records who bought; that must be the local crew number.
            GameCycle.Purchased += (who, id, level) => buyer = who;
            // 60 resources queue at least one choice, and the draft pauses play with a time scale
            // of 0.
            cycle.ServerAddResources(60);
            Assert.True(cycle.PendingChoices > 0);
            Assert.True(GameCycle.GameplayPaused);
            Assert.Equal(0f, Time.timeScale);
            // SimulationTime must not move during a second of run while paused.
            double clock = cycle.SimulationTime;
            Match.Run(1f);
            Assert.Equal(clock, cycle.SimulationTime);
            // Each pass picks the first card with the draft's current revision, then runs one
            // frame, until no choice is pending. Play then resumes at scale 1.
            while (cycle.PendingChoices > 0) { cycle.RequestChooseUpgradeRpc(0, cycle.Draft.Value.Revision); EngineLoop.Frame(); }
            Assert.False(GameCycle.GameplayPaused);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(cycle.UpgradeCount > 0);
            Assert.Equal(CrewPlayer.Local.Number.Value, buyer);
        }

        [Fact]
        public void WorkshopSellsUpgradesForBankedScrapInLegacyMode()
        {
            // In legacy upgrade mode, scrap is banked and spent in the workshop.
            Match.Solo(legacyUpgrades: true);
            var cycle = GameCycle.Instance;
            var systems = VehicleController.Active.Systems;
            // 100 scrap opens the shop.
            cycle.ServerAddResources(100);
            Assert.True(cycle.ShopOpen);
            float maxHull = systems.MaxHull;
            cycle.RequestUpgradeRpc(UpgradeId.Armor);
            Assert.Equal(1, cycle.Level(UpgradeId.Armor));
            // Scrap falls from 100 by exactly the level-1 armor cost.
            Assert.Equal(100 - UpgradeCatalog.Cost(UpgradeId.Armor, 1).Scrap, cycle.Scrap.Value);
            Assert.True(systems.MaxHull > maxHull);
            // Buying armor raises max hull and fills the hull up to the new max.
            Assert.Equal(systems.MaxHull, systems.Hull.Value);
        }

        [Fact]
        public void NightBringsItsCueAndMusic()
        {
            Match.Solo("night");
            // Half a second into night lets the music move to the night track.
            Match.Run(0.5f);
            var audio = GameAudio.Instance;
            Assert.True(audio.NightMusicVolume > 0f);
            Assert.Equal(0f, audio.DayMusicVolume);
            // A child AudioSource must be playing the clip named by the night cue's path.
            Assert.Contains(audio.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.clip.name == "Audio/Sfx/" + "night");
        }

        [Fact]
        public void CameraFollowsTheVehicleAndFadesWhatHidesIt()
        {
            Match.Solo();
            var vehicle = VehicleController.Active;
            vehicle.TeleportRpc(BaseLayout.Polar(45f, 60f) + Vector3.up * 0.2f, BaseLayout.PadRotation);
            // Three seconds let the camera catch up: its focus must be within 3 units and the
            // vehicle must map onto the GUI.
            Match.Run(3f);
            var rig = PixelPerfectRig.Instance;
            Assert.True(Vector3.Distance(rig.FocusPoint, vehicle.transform.position) < 3f);
            Assert.True(rig.WorldToGui(vehicle.transform.position, out _));

            // A house between the camera and the vehicle fades while it hides it, and comes back after.
            var house = GameObject.CreatePrimitive(PrimitiveType.Cube);
            house.transform.localScale = Vector3.one * 3f;
            // The cube sits 60% of the way from the camera to the vehicle, on the line of sight
            // between them.
            house.transform.position = Vector3.Lerp(rig.WorldCamera.transform.position, vehicle.transform.position, 0.6f);
            // One property block is reused; each GetPropertyBlock call refills it from the house's
            // renderer.
            var block = new MaterialPropertyBlock();
            int fadeId = Shader.PropertyToID("_Fade");
            Match.Run(0.1f);
            house.GetComponent<Renderer>().GetPropertyBlock(block);
            Assert.True(block.GetFloat(fadeId) > 0f);
            // Moved 50 units to the side, out of the line of sight; after 0.1 s the fade is 0
            // again.
            house.transform.position += Vector3.right * 50f;
            Match.Run(0.1f);
            house.GetComponent<Renderer>().GetPropertyBlock(block);
            Assert.Equal(0f, block.GetFloat(fadeId));
        }

        [Fact]
        public void DriverFocusesTheLampBeamAtNight()
        {
            Match.Solo("night");
            var lamp = BaseLamp.Instance;
            Match.Run(0.2f);
            Assert.True(lamp.BeamOn);
            Assert.False(lamp.Focused);
            // Holding the left mouse button focuses the beam.
            Mouse.current.leftButton.SetPressed(true);
            Match.Run(0.2f);
            Assert.True(lamp.Focused);
            // A point 10 units along the beam gets the focus multiplier; a point 10 units behind
            // the lamp gets 1.
            Assert.Equal(BaseLamp.FocusDamageMultiplier, lamp.DamageMultiplierAt(lamp.transform.position + lamp.BeamDirection * 10f));
            Assert.Equal(1f, lamp.DamageMultiplierAt(lamp.transform.position - lamp.BeamDirection * 10f));
        }
    }
}
