/*
 * Drives the HUD as a player would. The mouse is moved to a control's screen rect and the left
 * button pressed and released, keys go through Match.Key, and time runs between steps so the UI
 * reacts before the next input. Find looks controls up by object name among active objects, while
 * the legacy IMGUI HUD is reached by label text through GUI.s_Controls. HudFrameTests read widget
 * text by name, and HudFormatTests call the formatting and pixel-snap helpers with fixed values.
 */
using System.Linq;
using GarteTo.Gameplay;
using GarteTo.Net;
using GarteTo.UI.Hud;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GarteTo.Tests
{
    /// <summary>The screens of the HUD, used through the player's scene with clicks and keys on the input stand-ins.</summary>
    public class UiTests
    {
        /// <summary>
        /// Returns the first active RectTransform with that name; inactive copies are skipped, and
        /// First throws when none is found.
        /// </summary>
        static RectTransform Find(string name)
            => Object.FindObjectsByType<RectTransform>().First(r => r.name == name && r.gameObject.activeInHierarchy);

        /// <summary>Moves the mouse over a control and presses or releases the left button there.</summary>
        internal static void Hold(string name, bool down) => HoldAt(Find(name).ScreenRect.center, down);

        /// <summary>
        /// Moves the mouse, runs 0.05 s, then sets the button and runs 0.05 s again, so the hover
        /// and the press land in separate frames.
        /// </summary>
        static void HoldAt(Vector2 position, bool down)
        {
            Mouse.current.position.SetValue(position);
            Match.Run(0.05f);
            Mouse.current.leftButton.SetPressed(down);
            Match.Run(0.05f);
        }

        /// <summary>
        /// A full click is a press and then a release on the same control, which is looked up again
        /// for each.
        /// </summary>
        static void Click(string name) { Hold(name, true); Hold(name, false); }

        /// <summary>As Hold, on a control of the legacy IMGUI HUD where its last pass placed it.</summary>
        internal static void HoldLegacy(string text, bool down)
        {
            // The rect is the one recorded under the label text on the last GUI pass.
            var rect = GUI.s_Controls[text];
            // IMGUI rects count y down from the top and the mouse counts up from the bottom, so y
            // is flipped against Screen.height.
            HoldAt(new Vector2(rect.center.x, Screen.height - rect.center.y), down);
        }

        internal static void ClickLegacy(string text) { HoldLegacy(text, true); HoldLegacy(text, false); }

        /// <summary>
        /// A key tap is 0.05 s down followed by 0.05 s up.
        /// </summary>
        static void Press(Key key) { Match.Key(key, true); Match.Run(0.05f); Match.Key(key, false); Match.Run(0.05f); }

        [Fact]
        public void ConnectScreenStartsSoloWithTheChosenBots()
        {
            var boot = Match.Scene();
            Match.Run(0.2f);
            Assert.True(HudRoot.Instance.ConnectVisible);
            // Bot driver turns station 0 on, so Solo starts with a bot in the driver's seat.
            Click("Bot driver");
            Assert.True(boot.BotStations[0]);
            Click("Solo");
            Assert.True(boot.IsSolo && boot.IsRunning);
            Match.Run(0.2f);
            Assert.False(HudRoot.Instance.ConnectVisible);
            Assert.True(VehicleController.Active.Stations.IsBotAt(StationId.Driver));
        }

        [Fact]
        public void ConnectScreenJoinsByCodeAndAddressWithTheirMessages()
        {
            var boot = Match.Scene();
            Match.Run(0.2f);
            Application.cloudProjectId = "garteto-test";
            try
            {
                var code = Find("Room code").GetComponent<TMPro.TMP_InputField>();
                code.text = "ab1";
                Click("Join room");                                  // a short code leaves the button shut
                Assert.Equal("", boot.LastMessage);
                code.text = "ab1cd2";
                // The field upper-cases what is typed.
                Assert.Equal("AB1CD2", code.text);
                Click("Join room");
                // With the project id set, the six-character code gets through and fails at the
                // relay.
                Assert.StartsWith("Relay недоступен", boot.LastMessage);
            }
            finally { Application.cloudProjectId = ""; }
            // After the project id is reset, the LAN tab joins by address; with no server on
            // localhost it reports the failed connection.
            Click("LAN tab");
            Find("IP address").GetComponent<TMPro.TMP_InputField>().text = "localhost";
            Click("Join LAN");
            Match.Run(0.2f);
            Assert.StartsWith("Отключено: Failed to connect to localhost:7777", boot.LastMessage);
        }

        [Fact]
        public void PauseOpensAndLeavesOnlyAfterConfirmation()
        {
            var boot = Match.Solo();
            Match.Run(0.2f);
            // Escape opens the pause menu; Controls toggles its panel open and shut.
            Press(Key.Escape);
            Assert.True(HudRoot.Instance.Paused);
            Click("Controls");
            Assert.True(HudRoot.Instance.ControlsOpen);
            Click("Controls");
            Assert.False(HudRoot.Instance.ControlsOpen);
            Click("Leave session");
            Assert.True(HudRoot.Instance.ConfirmingLeave);
            // Stay backs out of the confirmation and keeps the session; Leave followed by Confirm
            // ends it.
            Click("Stay");
            Assert.True(boot.IsRunning);
            Click("Leave session");
            Click("Confirm leave button");
            Assert.False(boot.IsRunning);
        }

        [Fact]
        public void GameOverShowsAndRestartsTheRun()
        {
            Match.Solo();
            Match.Run(0.2f);
            // A lethal hit on the lamp ends the run; 0.3 s lets the game-over screen show.
            BaseLamp.Instance.Structure.ServerTakeHit(10000f, Vector3.zero);
            Match.Run(0.3f);
            Assert.True(HudRoot.Instance.GameOverVisible);
            Click("Restart run");
            Match.Run(0.3f);
            Assert.Equal(CyclePhase.Day, GameCycle.Instance.Phase.Value);
            Assert.False(HudRoot.Instance.GameOverVisible);
        }

        [Fact]
        public void UpgradeChoiceIsPickedOnItsCard()
        {
            Match.Solo();
            Match.Run(0.2f);
            var cycle = GameCycle.Instance;
            // 20 resources are enough to open a choice; 0.3 s lets the cards show.
            cycle.ServerAddResources(20);
            Match.Run(0.3f);
            Assert.True(HudRoot.Instance.ChoicesVisible);
            int before = cycle.UpgradeCount;
            // Clicking card 1 picks once, adding exactly one upgrade.
            Click("Choose upgrade 1");
            Assert.Equal(before + 1, cycle.UpgradeCount);
        }
    }

    public class MoreUiTests
    {
        [Fact]
        public void WorkshopOpensWithTabSellsOnClickAndTheFeedTellsIt()
        {
            Match.Solo(legacyUpgrades: true);
            var cycle = GameCycle.Instance;
            cycle.ServerAddResources(100);
            Match.Run(0.2f);
            // A single tap of Tab opens the workshop.
            Match.Key(Key.Tab, true); Match.Run(0.05f); Match.Key(Key.Tab, false); Match.Run(0.05f);
            Assert.True(HudRoot.Instance.WorkshopVisible);
            // A press and release on the Armor button buys level 1.
            UiTests.Hold("Upgrade Armor", true); UiTests.Hold("Upgrade Armor", false);
            Assert.Equal(1, cycle.Level(UpgradeId.Armor));
            Match.Run(0.1f);
            // One feed line is shown, and its text starts with P1.
            Assert.Equal(1, HudRoot.Instance.Feed.Visible);
            Assert.StartsWith("P1", HudRoot.Instance.Feed.TopText);
        }

        [Fact]
        public void MorningShowsTheDaySummary()
        {
            Match.Solo("night");
            Match.Run(0.2f);
            // Skipping the night leads to morning; the summary must show within 3 s.
            GameCycle.Instance.ServerSkipPhase();
            Assert.True(Match.RunUntil(() => HudRoot.Instance.SummaryVisible, 3f));
        }

        [Fact]
        public void DriverPressesThePedalsAndShiftsOnTheGearGate()
        {
            Match.Solo();
            Match.Run(0.2f);
            var vehicle = VehicleController.Active;
            // The clutch is held while the gate's Gear 1 is clicked.
            Match.Key(Key.C, true);
            UiTests.Hold("Gear 1", true); UiTests.Hold("Gear 1", false);
            Assert.Equal(1, vehicle.Gear.Value);
            Match.Key(Key.C, false);
            AssertGasPedalDrives(vehicle, down => UiTests.Hold("Gas pedal", down));
        }

        /// <summary>
        /// Holds the pedal through the given action and checks the UI inputs read full throttle
        /// with brake and clutch at 0. It then checks that 3 s of driving moved the vehicle over 2
        /// units and that the release zeroes the throttle.
        /// </summary>
        static void AssertGasPedalDrives(VehicleController vehicle, System.Action<bool> holdPedal)
        {
            holdPedal(true);
            Assert.Equal((1f, 0f, 0f), (vehicle.UiThrottle, vehicle.UiBrake, vehicle.UiClutch));
            Vector3 start = vehicle.transform.position;
            Match.Run(3f);
            holdPedal(false);
            Assert.Equal(0f, vehicle.UiThrottle);
            Assert.True(Vector3.Distance(start, vehicle.transform.position) > 2f);
        }

        [Fact]
        public void LegacyHudConnectsAndItsGasPedalDrives()
        {
            var boot = Match.Scene();
            var hud = HudRoot.Instance;
            hud.enabled = false;                                  // as -garteto-legacy-hud leaves them
            // The IMGUI HUD takes over from HudRoot.
            hud.GetComponent<GarteTo.UI.PrototypeHud>().enabled = true;
            Application.cloudProjectId = "garteto-test";
            try
            {
                Match.Run(0.2f);
                // With the project id set, joining by code gives the code-length message.
                UiTests.ClickLegacy("Войти по коду");
                Assert.Equal("Введите код комнаты (6–12 символов).", boot.LastMessage);
            }
            finally { Application.cloudProjectId = ""; }
            // LAN tab, then host: the session runs and is not solo.
            UiTests.ClickLegacy("LAN · IP");
            UiTests.ClickLegacy("Создать игру (хост)");
            Assert.True(boot.IsRunning);
            Assert.False(boot.IsSolo);

            var vehicle = VehicleController.Active;
            Match.Key(Key.C, true); Match.Run(0.3f);
            // With the legacy HUD, the gear is selected in code while C holds the clutch.
            Assert.True(vehicle.TrySelectGear(1));
            Match.Key(Key.C, false);
            // The legacy gas button is found by its two-line label.
            AssertGasPedalDrives(vehicle, down => UiTests.HoldLegacy("W\nГАЗ", down));
        }
    }

    public class HudFrameTests
    {
        static string Text(string name) => Object.FindObjectsByType<TMPro.TMP_Text>().First(t => t.name == name && t.gameObject.activeInHierarchy).text;
        static bool Shown(string name) => Object.FindObjectsByType<RectTransform>().Any(r => r.name == name && r.gameObject.activeInHierarchy);

        [Fact]
        public void FrameShowsDayClockAndHullAndTheStationWidgetFollowsAHop()
        {
            // A 60 s day; after 1.5 s the frame shows day 1, a timer matching PhaseRemaining and a
            // hull of 300.
            Match.Solo(daySeconds: 60f);
            Match.Run(1.5f);
            Assert.Equal("ДЕНЬ 1", Text("Phase"));
            Assert.Equal(HudFormat.Time(GameCycle.Instance.PhaseRemaining), Text("Timer"));
            Assert.Contains("300", Text("Hull value"));
            Assert.True(Shown("Driver controls"));
            Assert.True(Shown("Heat marker"));
            // Digit 2 moves the local player to the gunner's seat, and the driver widget goes
            // away.
            Match.Key(Key.Digit2, true); Match.Run(0.1f); Match.Key(Key.Digit2, false); Match.Run(0.2f);
            Assert.Equal(StationId.Gunner, VehicleController.Active.Stations.LocalStation);
            Assert.False(Shown("Driver controls"));
        }

        [Fact]
        public void WorldBarsStandOverTheBaseAtNight()
        {
            Match.Solo();
            Match.Run(0.3f);
            // Structure bars are hidden by day and appear 0.5 s after night begins.
            Assert.False(Shown("Structure bars 0"));
            GameCycle.Instance.ServerBeginNight();
            Match.Run(0.5f);
            Assert.True(Shown("Structure bars 0"));
        }

        [Fact]
        public void DrivingOutOverDeepSnowAndIceShowsEachOnTheHud()
        {
            Match.Solo();
            // The vehicle starts at the gate angle 22 out, and first gear is engaged with the
            // clutch before W is held. The surface label must read deep snow within 20 s, then ice
            // within 30 s.
            VehicleController.Active.TeleportRpc(BaseLayout.Polar(BaseLayout.GateAngle, 22f) + Vector3.up * 0.2f, BaseLayout.PadRotation);
            Match.Key(Key.C, true); Match.Run(0.3f);
            Match.Key(Key.Period, true); Match.Run(0.1f); Match.Key(Key.Period, false);
            Match.Key(Key.C, false); Match.Key(Key.W, true);
            Assert.True(Match.RunUntil(() => Text("Surface") == "ГЛУБ. СНЕГ", 20f));
            Assert.True(Match.RunUntil(() => Text("Surface") == "ЛЁД", 30f));
        }
    }

    public class HudFormatTests
    {
        [Fact]
        public void HeatBarSplitsAtTheZoneBoundsAndCrewSlotsNameTheirHolder()
        {
            // A 100-wide bar splits into 15, 55 and 30, which sum to 100.
            HudFormat.HeatWidths(100, out int cold, out int normal, out int hot);
            Assert.Equal((15, 55, 30), (cold, normal, hot));
            // A held slot is labelled with its player number; an unheld slot shows no number.
            Assert.Equal("P2 ВЫ", HudFormat.Crew(2, true, true));
            Assert.Equal("P3 БОТ", HudFormat.Crew(3, true, false));
            Assert.Equal("СВОБОДНО", HudFormat.Crew(0, false, false));
            // Octants count around from +x: the right arrow is 0, and down-right (1, -1) is 7.
            Assert.Equal(0, HudFormat.ArrowOctant(Vector2.right));
            Assert.Equal(7, HudFormat.ArrowOctant(new Vector2(1f, -1f)));
            // An rpm of 1.4 gives 10 segments.
            Assert.Equal(10, HudFormat.RpmSegments(1.4f));
        }

        [Fact]
        public void TextVerticesSnapToWholePixels()
        {
            var info = new TMPro.TMP_TextInfo();
            // vertexCount is 1, so only the first vertex counts as text.
            info.meshInfo = new[] { new TMPro.TMP_MeshInfo { vertices = new[] { new Vector3(1.49f, -2.5f, 3.3f), new Vector3(9f, 9f, 0f) }, vertexCount = 1 } };
            PixelSnapLayout.SnapText(info);
            // x and y go to whole pixels, 1.49 to 1 and -2.5 to -2, while z keeps 3.3.
            Assert.Equal(new Vector3(1f, -2f, 3.3f), info.meshInfo[0].vertices[0]);
            Assert.Equal(new Vector3(9f, 9f, 0f), info.meshInfo[0].vertices[1]);
        }
    }
}
