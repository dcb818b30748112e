/*
 * Checks in-flight counting. BeginRequest raises the count and returns a handle that lowers it
 * once on disposal, and Track keeps the count balanced when its work throws.
 */
using System;
using System.Threading.Tasks;

namespace com.MelreLix.McpPlugin.Tests
{
    public class McpRequestActivityTests
    {
        [Fact]
        public void BeginRequestCountsInFlightAndHoldsIdleAtZero()
        {
            var activity = new McpRequestActivity();

            var first = activity.BeginRequest();
            var second = activity.BeginRequest();
            Assert.Equal(2, activity.InFlightCount);
            // While any request is in flight, the idle duration stays at zero.
            Assert.Equal(TimeSpan.Zero, activity.IdleDuration);

            first.Dispose();
            // A second dispose of the same handle must not decrement again.
            first.Dispose();
            Assert.Equal(1, activity.InFlightCount);

            second.Dispose();
            Assert.Equal(0, activity.InFlightCount);
        }

        [Fact]
        public async Task TrackStaysBalancedWhenItsRunThrows()
        {
            var activity = new McpRequestActivity();
            var seen = -1;

            await Assert.ThrowsAsync<InvalidOperationException>(() => activity.Track<int>(async () =>
            {
                // Yielding first means the count is read after an asynchronous hop, in the middle
                // of the run.
                await Task.Yield();
                seen = activity.InFlightCount;
                throw new InvalidOperationException();
            }));

            Assert.Equal(1, seen);
            Assert.Equal(0, activity.InFlightCount);
        }
    }
}
