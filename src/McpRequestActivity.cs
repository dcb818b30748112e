using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace com.MelreLix.McpPlugin
{
    /// <summary>
    /// Shared tracker of in-flight MCP request activity for a single MCP endpoint.
    /// The endpoint uses it to:
    /// 1. Temporarily mark the endpoint as working while a request is being processed.
    /// 2. Keep activity timestamps fresh so keep-alive does not treat an in-flight request as stalled.
    /// </summary>
    public sealed class McpRequestActivity
    {
        int _inFlightCount;
        long _lastActivityTimestamp = Stopwatch.GetTimestamp();

        /// <summary>The number of requests currently being processed.</summary>
        public int InFlightCount => Volatile.Read(ref _inFlightCount);

        /// <summary>
        /// Time since the last observed request activity.
        /// Returns <see cref="TimeSpan.Zero"/> while at least one request is still being processed.
        /// </summary>
        public TimeSpan IdleDuration
        {
            get
            {
                if (InFlightCount > 0)
                    return TimeSpan.Zero;

                var elapsedTicks = Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastActivityTimestamp);
                // A concurrent Touch can store a timestamp newer than the one read above; report
                // zero rather than a negative span.
                if (elapsedTicks <= 0)
                    return TimeSpan.Zero;

                // Converts Stopwatch ticks to TimeSpan ticks (100 ns); at a frequency of
                // 1,000,000, 500,000 elapsed ticks give 5,000,000 TimeSpan ticks, or 0.5 s.
                return TimeSpan.FromTicks((long)(elapsedTicks * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
            }
        }

        /// <summary>
        /// Marks the start of processing for an MCP request.
        /// Dispose the returned value when that request completes,
        /// even when it ends with cancellation.
        /// </summary>
        public IDisposable BeginRequest()
        {
            Interlocked.Increment(ref _inFlightCount);
            Touch();
            return new Scope(this);
        }

        internal async Task<T> Track<T>(Func<Task<T>> run)
        {
            // The scope is disposed even when run throws or is cancelled, keeping the count
            // balanced.
            using (BeginRequest())
                return await run().ConfigureAwait(false);
        }

        void EndRequest()
        {
            // Touch before decrementing, so when the count reaches zero the timestamp already
            // marks the end of the request and idle time starts from there.
            Touch();
            Interlocked.Decrement(ref _inFlightCount);
        }

        void Touch()
        {
            Interlocked.Exchange(ref _lastActivityTimestamp, Stopwatch.GetTimestamp());
        }

        sealed class Scope : IDisposable
        {
            McpRequestActivity? _owner;

            public Scope(McpRequestActivity owner) => _owner = owner;

            public void Dispose()
            {
                // Swapping the owner out to null makes Dispose idempotent, so a second Dispose of
                // the same scope never decrements the count twice.
                Interlocked.Exchange(ref _owner, null)?.EndRequest();
            }
        }
    }
}
