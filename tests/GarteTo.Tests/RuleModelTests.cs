/*
 * Checks the rule models with no scene: barrel cooling, the repair timing bar, box collision math,
 * the simulation pause clock and the seeded day plan. Each test calls the models directly with
 * fixed numbers and compares exact results.
 */
using GarteTo.Gameplay;
using UnityEngine;
using Xunit;

namespace GarteTo.Tests
{
    public class BarrelAndRepairRulesTests
    {
        [Fact]
        public void BarrelCoolsSlowerWhenJammedAndStopsAtAmbient()
        {
            // One second of cooling from 180 removes 18 when running and 10 when jammed.
            Assert.Equal(180f - 18f, BarrelHeatModel.Cool(180f, false, 1f), 3);
            Assert.Equal(180f - 10f, BarrelHeatModel.Cool(180f, true, 1f), 3);
            // Cooling from 25 for 5 s ends exactly at Ambient, not below it.
            Assert.Equal(BarrelHeatModel.Ambient, BarrelHeatModel.Cool(25f, false, 5f));
            // A negative time step leaves the heat at 100.
            Assert.Equal(100f, BarrelHeatModel.Cool(100f, false, -2f));
        }

        [Fact]
        public void RepairRoundsChangeTargetAndTheCursorBouncesInTheBar()
        {
            // Negative times count as round 0; the round turns over at RoundDuration.
            Assert.Equal(0, RepairChallenge.Round(-1.0));
            Assert.Equal(0, RepairChallenge.Round(RepairChallenge.RoundDuration - 0.01));
            Assert.Equal(1, RepairChallenge.Round(RepairChallenge.RoundDuration + 0.01));
            Assert.NotEqual(RepairChallenge.Target(0), RepairChallenge.Target(1));
            // Sampling every 0.05 s over 10 s keeps the bouncing cursor within 0 to 1.
            Assert.Equal(0f, RepairChallenge.Cursor(0.0));
            for (double t = 0; t < 10; t += 0.05)
                Assert.InRange(RepairChallenge.Cursor(t), 0f, 1f);

            // The cursor starts at 0 each round, so a press on the target's moment hits
            // and a press at the round's start (target is at least 0.18 away) misses.
            float target = RepairChallenge.Target(0);
            // Starting from 0 at Speed(0), the cursor reaches the target after target / Speed(0)
            // seconds.
            Assert.True(RepairChallenge.Hit(target / RepairChallenge.Speed(0)));
            Assert.False(RepairChallenge.Hit(0.0));
        }
    }

    public class TargetMathTests
    {
        [Fact]
        public void PushOutMovesToTheNearestFaceOfARotatedBox()
        {
            var frame = new GameObject("box").transform;
            frame.position = new Vector3(10f, 0f, 0f);
            frame.rotation = Quaternion.Euler(0f, 90f, 0f);
            Vector3 p = new Vector3(10.2f, 3f, -1.8f);   // local (1.8, 0.2) inside a 2×1 half-size box
            // The rotated box's local x lies along world -z, so local x 1.8 is world z -1.8.
            // Pushed out to half size 2 plus radius 0.5, the point lands at local x 2.5, which is
            // world z -2.5, with y and x kept.
            Assert.True(TargetMath.PushOut(frame, new Vector2(2f, 1f), 0.5f, ref p, out Vector3 normal));
            Assert.Equal(Vector3.right, normal);     // 0.7 to the local right face, 1.3 to the front
            Assert.Equal(3f, p.y);
            Assert.Equal(-2.5f, p.z, 3);
            Assert.Equal(10.2f, p.x, 3);

            Vector3 outside = new Vector3(20f, 0f, 0f);
            // This point is 10 from the centre along the local z axis, past half size plus radius,
            // so nothing moves and the call returns false.
            Assert.False(TargetMath.PushOut(frame, new Vector2(2f, 1f), 0.5f, ref outside, out _));
        }

        [Fact]
        public void SegmentHitsBoxGivesTheEntryPointOrMisses()
        {
            var frame = new GameObject("box").transform;
            // The segment from x -3 to 3 enters the unit box at x -1, 2 of its 6 units along, so t
            // is 1/3.
            Assert.True(TargetMath.SegmentHitsBox(frame, new Vector2(1f, 1f), 0f, new Vector3(-3f, 0f, 0f), new Vector3(3f, 0f, 0f), out float t));
            Assert.Equal(2f / 6f, t, 3);
            // At z 2 the segment clears a half size of 1, but a radius of 1.5 widens the box to
            // 2.5 and the segment hits.
            Assert.False(TargetMath.SegmentHitsBox(frame, new Vector2(1f, 1f), 0f, new Vector3(-3f, 0f, 2f), new Vector3(3f, 0f, 2f), out _));
            Assert.True(TargetMath.SegmentHitsBox(frame, new Vector2(1f, 1f), 1.5f, new Vector3(-3f, 0f, 2f), new Vector3(3f, 0f, 2f), out _));
            // A 2D segment ending at x -2 misses the rect given by Vector2.one.
            Assert.False(TargetMath.SegmentHitsRect(new Vector2(-3f, 0f), new Vector2(-2f, 0f), Vector2.one, out _));
        }
    }

    public class SimulationPauseTests
    {
        [Fact]
        public void PausedTimeStandsStillAndResumingAddsThePause()
        {
            // Paused at 100, the time read at 150 stays 100.
            var pause = new SimulationPause().Change(true, 100);
            Assert.Equal(100, pause.TimeAt(150));
            // A second pause request while paused returns the same pause.
            Assert.Equal(pause, pause.Change(true, 120));
            // Resuming at 130 adds 30 paused units, so the time at 140 is 140 - 30 = 110.
            pause = pause.Change(false, 130);
            Assert.Equal(110, pause.TimeAt(140));
            Assert.Equal(30, pause.Accumulated);
        }
    }

    public class DayPlanTests
    {
        [Fact]
        public void FirstDayIsClearAndPlansRepeatBySeed()
        {
            // Over seeds 0 to 19, day 1 is clear with the flag off and never a blizzard with it
            // on. Equal seeds and days give equal plans.
            for (int seed = 0; seed < 20; seed++)
            {
                Assert.Equal(WeatherKind.Clear, DayPlan.Weather(seed, 1, false));
                Assert.NotEqual(WeatherKind.Blizzard, DayPlan.Weather(seed, 1, true));
                Assert.Equal(DayPlan.Event(seed, 4), DayPlan.Event(seed, 4));
                Assert.Equal(DayPlan.Weather(seed, 6, true), DayPlan.Weather(seed, 6, true));
            }
        }
    }
}
