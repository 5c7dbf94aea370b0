/*
 * Builds the player's scene with a fixed random seed and fresh keyboard and mouse, can host a solo
 * match on it, and advances the engine loop frame by frame for a span of unscaled time or until a
 * condition holds. Scenes rest on static singletons such as NetBootstrap.Instance and
 * Keyboard.current, and the assembly runs its tests one at a time.
 */
using System;
using GarteTo.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarteTo.Tests
{
    /// <summary>The player's scene, started as the Connect screen or the command line starts it.</summary>
    static class Match
    {
        public static NetBootstrap Scene()
        {
            GarteTo.Player.Scene.Build();
            UnityEngine.Random.InitState(1);
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            EngineLoop.Frame();
            return NetBootstrap.Instance;
        }

        /// <summary>
        /// The options go onto the bootstrap before HostSolo; the test fails if hosting returns
        /// false.
        /// </summary>
        public static NetBootstrap Solo(string phase = null, float daySeconds = 0f, bool legacyUpgrades = false)
        {
            var boot = Scene();
            boot.LegacyUpgrades = legacyUpgrades;
            boot.StartPhase = phase;
            boot.DaySecondsOverride = daySeconds;
            Assert.True(boot.HostSolo());
            EngineLoop.Frame();
            return boot;
        }

        /// <summary>Presses (or releases) a key between frames, as the device reports it.</summary>
        public static void Key(Key key, bool down) => Keyboard.current[key].SetPressed(down);

        public static void Run(float seconds)
        {
            for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;) EngineLoop.Frame();
        }

        /// <summary>
        /// The condition is checked before each frame and once more after time runs out, so a
        /// condition first met on the final frame still returns true.
        /// </summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end; EngineLoop.Frame())
                if (done()) return true;
            return done();
        }
    }
}
