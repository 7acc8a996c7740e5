/*
 * Tests the breathing rules with plain numbers and no game running: OxygenTank drains, refills and
 * stays full under a helmet, and DrownTimer waits out a grace time, returns damage in ticks and
 * resets on surfacing.
 */
using Eternal.Logic;
using Xunit;

namespace Eternal.Tests
{
    // The breathing rules BreathSystem drives each frame: the oxygen tank and the drowning clock.
    public class BreathLogicTests
    {
        [Fact]
        public void TankDrainsUnderwaterRefillsAtSurfaceAndHelmetKeepsItFull()
        {
            var tank = new OxygenTank();
            // Ten seconds at 5 per second drains 50, so a new tank starts 50 above this; the next
            // 100 seconds empties it, and one second at the surface refills 20.
            tank.Step(10f, submerged: true, helmet: false, drainPerSecond: 5f, refillPerSecond: 20f);
            Assert.Equal(50f, tank.Value, 3);
            tank.Step(100f, true, false, 5f, 20f);
            Assert.True(tank.Empty);
            tank.Step(1f, false, false, 5f, 20f);
            Assert.Equal(20f, tank.Value, 3);
            tank.Step(1f, true, true, 5f, 20f);
            Assert.Equal(OxygenTank.Max, tank.Value, 3);
        }

        [Fact]
        public void DrownTimerWaitsForGraceThenTicksAndResetsOnSurfacing()
        {
            var timer = new DrownTimer();
            Assert.Equal(0f, timer.Step(1f, true, 2f, 1f, 10f));
            // After 1 + 1.5 = 2.5 s submerged, past 2 s, the step returns 10; a further 0.5 s
            // returns 0, and 0.5 s after that, a second after the first tick, returns 10 again.
            Assert.Equal(10f, timer.Step(1.5f, true, 2f, 1f, 10f));
            Assert.Equal(0f, timer.Step(0.5f, true, 2f, 1f, 10f));
            Assert.Equal(10f, timer.Step(0.5f, true, 2f, 1f, 10f));
            Assert.Equal(0f, timer.Step(0.1f, false, 2f, 1f, 10f));
            Assert.Equal(0f, timer.OutOfAirSeconds);
        }
    }
}
