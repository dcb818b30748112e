/*
 * Checks a guard that runs work once per id and hands the same result to every duplicate caller.
 * Each test counts real executions in _runs and compares them with the number of Run calls. The
 * cases cover null ids, forgotten results, cancellation, time-based retention and a cap on
 * finished entries.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace com.MelreLix.McpPlugin.Tests
{
    public class DuplicateRequestGuardTests
    {
        int _runs;

        /// <summary>
        /// Returns a delegate that bumps _runs and completes at once.
        /// </summary>
        Func<Task<int>> Counted(int result) => () =>
        {
            _runs++;
            return Task.FromResult(result);
        };

        [Fact]
        public async Task SameIdWhileRunningRunsOnceAndSharesTheResult()
        {
            var guard = new DuplicateRequestGuard<int>();
            // The gate keeps the first run pending, so the second call arrives while the id is
            // still running.
            var gate = new TaskCompletionSource<int>();
            Func<Task<int>> run = () =>
            {
                _runs++;
                return gate.Task;
            };

            var first = guard.Run("id", run);
            var second = guard.Run("id", run);
            gate.SetResult(7);

            Assert.Equal(7, await first);
            Assert.Equal(7, await second);
            Assert.Equal(1, _runs);
        }

        [Fact]
        public async Task NullOrEmptyIdRunsEveryTime()
        {
            var guard = new DuplicateRequestGuard<int>();

            await guard.Run(null, Counted(1));
            await guard.Run(null, Counted(1));
            await guard.Run("", Counted(1));

            Assert.Equal(3, _runs);
        }

        [Fact]
        public async Task ForgottenResultLetsTheNextCallRun()
        {
            // Negative results are forgotten, so both -1 calls run, while the second "kept" call
            // reuses the first, giving 2 + 1 = 3.
            var guard = new DuplicateRequestGuard<int>(forget: result => result < 0);

            await guard.Run("failed", Counted(-1));
            await guard.Run("failed", Counted(-1));
            await guard.Run("kept", Counted(1));
            await guard.Run("kept", Counted(1));

            Assert.Equal(3, _runs);
        }

        [Fact]
        public async Task CancelledRunIsRethrownAndTheNextCallRuns()
        {
            var guard = new DuplicateRequestGuard<int>();

            await Assert.ThrowsAsync<OperationCanceledException>(
                () => guard.Run("id", () => throw new OperationCanceledException()));

            // The cancelled delegate never touches _runs, so a count of one shows the retry
            // actually ran instead of reusing the cancelled entry.
            Assert.Equal(5, await guard.Run("id", Counted(5)));
            Assert.Equal(1, _runs);
        }

        [Fact]
        public async Task IdRunsAgainOnceTheRetentionHasPassed()
        {
            long now = 0;
            var guard = new DuplicateRequestGuard<int>(retention: TimeSpan.FromSeconds(1), clock: () => now);

            await guard.Run("id", Counted(1));
            // The clock counts Stopwatch ticks, so half the frequency is 0.5 s, still inside the 1
            // s retention.
            now = Stopwatch.Frequency / 2;
            await guard.Run("id", Counted(1));
            Assert.Equal(1, _runs);

            now = Stopwatch.Frequency + 1;
            await guard.Run("id", Counted(1));
            Assert.Equal(2, _runs);
        }

        [Fact]
        public async Task OverflowEvictsTheOldestFinishedEntry()
        {
            long now = 0;
            // Every clock read advances by one, so entries finish at distinct, increasing times
            // and the oldest is well defined.
            var guard = new DuplicateRequestGuard<int>(maxCompletedEntries: 2, clock: () => ++now);

            await guard.Run("a", Counted(1));
            await guard.Run("b", Counted(1));
            await guard.Run("c", Counted(1));
            Assert.Equal(3, _runs);

            await guard.Run("c", Counted(1));
            Assert.Equal(3, _runs);
            // With room for two, adding c evicted a, so a runs again while c is still remembered.
            await guard.Run("a", Counted(1));
            Assert.Equal(4, _runs);
        }
    }
}
