/*
 * Runs the built player as a separate dotnet process with command-line flags, then checks its exit
 * code, its logged output and the files it writes. Player captures standard output and waits up to
 * two minutes for the process to end.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GarteTo.Tests
{
    /// <summary>The game's own self-test, run as its users run it: the player process with its flags.</summary>
    public class SelfTestTests
    {
        static (int code, string log) Player(params string[] args)
        {
            // Output is redirected so the log can be read; shell execute has to be off for that.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // The player dll is taken from the test run's own base folder.
            start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "GarteTo.Player.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Reading the output to its end before waiting keeps the child from blocking on a full
            // pipe.
            string log = process.StandardOutput.ReadToEnd();
            // The test fails if the player has not exited within 120 s.
            Assert.True(process.WaitForExit(120000));
            return (process.ExitCode, log);
        }

        [Fact]
        public void LethalNightRunsToItsEndAndExitsWithZero()
        {
            // Hosts with a 20 s day and the lethal autotest; exit code 0 and the summary line show
            // it ran to its end.
            var (code, log) = Player("-garteto-host", "-garteto-day-seconds", "20", "-garteto-autotest", "lethal");
            Assert.Equal(0, code);
            Assert.Contains("[AutoTest] ИТОГ: ночь в пустоши", log);
            // Nothing is drawn: the player logs the Connect screen's status and the game-over title.
            Assert.Contains("Хост на порту 7777", log);
            Assert.EndsWith("МАШИНУ СЪЕЛИ", log.TrimEnd());
        }

        [Fact]
        public void LegacyHudRunsTheLethalNightToItsEnd()
        {
            var (code, log) = Player("-garteto-legacy-hud", "-garteto-host", "-garteto-autotest", "lethal");
            Assert.Equal(0, code);
            Assert.Contains("[AutoTest] ИТОГ", log);
        }

        [Fact]
        public void EitherLegacyFlagStartsTheShopModeWithItsPrepPhase()
        {
            // The delayed screenshot ends the run just after the day does.
            string path = Path.Combine(Path.GetTempPath(), "garteto-shop-test.png");
            // A 20 s day with a screenshot at 22 s, so each run stops soon after the night 1 prep
            // begins.
            string Log(string flag) => Player("-garteto-host", "-garteto-day-seconds", "20",
                                              "-garteto-screenshot", path, "-garteto-screenshot-delay", "22", flag).log;
            Assert.Contains("Подготовка к ночи 1: 15 с", Log("-garteto-legacy-upgrades"));
            Assert.Contains("Подготовка к ночи 1: 15 с", Log("-garteto-legacy-hud"));
            Assert.DoesNotContain("Подготовка к ночи", Log(""));
        }

        [Fact]
        public void ScreenshotWritesAPngOfTheScreenAndExits()
        {
            string path = Path.Combine(Path.GetTempPath(), "garteto-shot-test.png");
            // The old file is removed, so the read below sees only this run's output.
            File.Delete(path);
            var (code, _) = Player("-garteto-screenshot", path, "-garteto-screenshot-delay", "1", "-garteto-ui", "upgrades");
            Assert.Equal(0, code);
            var bytes = File.ReadAllBytes(path);
            // The first four bytes open the PNG signature; bytes 16 to 19 hold the big-endian
            // width from the header chunk, here 1920.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, bytes[..4]);
            Assert.Equal(1920, (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19]);
        }
    }
}
