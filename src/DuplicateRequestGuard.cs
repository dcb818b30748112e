/*
 * Runs each non-empty request id's work at most once while it is running or recently finished, and
 * gives later callers the same task. Entries live in a concurrent map. Each Run first does a
 * throttled sweep of expired completed entries, then inserts or reuses an entry whose lazy task
 * starts the work. Finished entries get a completion stamp and are trimmed to the size cap.
 * Cancellation or the forget predicate drops an entry so its id can run again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace com.MelreLix.McpPlugin
{
    /// <summary>
    /// Coalesces requests with the same id into one execution.
    /// </summary>
    internal sealed class DuplicateRequestGuard<T>
    {
        public const int DefaultMaxCompletedEntries = 256;
        readonly ILogger? _logger;
        readonly Func<long> _clock;
        readonly long _retentionTicks;
        readonly long _sweepIntervalTicks;
        readonly int _maxCompletedEntries;
        readonly Func<T, bool>? _forget;
        /// <summary>
        /// Tick of the last expiry sweep, swapped with CompareExchange so only one caller sweeps
        /// per interval.
        /// </summary>
        long _lastSweep;

        /// <summary>
        /// An entry whose CompletedAt is zero has work that has not finished yet.
        /// </summary>
        readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>();

        /// <summary><paramref name="forget"/> evicts a result before its retention ends.</summary>
        public DuplicateRequestGuard(ILogger? logger = null, TimeSpan? retention = null,
            int maxCompletedEntries = DefaultMaxCompletedEntries, Func<long>? clock = null, Func<T, bool>? forget = null)
        {
            _logger = logger;
            _forget = forget;
            _clock = clock ?? Stopwatch.GetTimestamp;
            _lastSweep = _clock();
            // Caps below one are raised to one, so at least one finished result is kept.
            _maxCompletedEntries = Math.Max(1, maxCompletedEntries);
            _retentionTicks = (long)((retention ?? TimeSpan.FromMinutes(5)).TotalSeconds * Stopwatch.Frequency);
            // With the default five minutes, sweeps happen at most every 75 seconds. Clock values
            // are compared in Stopwatch.Frequency ticks per second, so a custom clock must use
            // that scale.
            _sweepIntervalTicks = _retentionTicks / 4;
        }

        /// <summary>Null or empty ids run without dedup.</summary>
        public Task<T> Run(string requestId, Func<Task<T>> run)
        {
            if (string.IsNullOrEmpty(requestId))
                return run();

            RemoveExpired();
            if (!_entries.TryGetValue(requestId, out var entry))
            {
                var candidate = new Entry(this, requestId, run);
                // Racing callers may each build a candidate, but GetOrAdd keeps only one. A losing
                // candidate's Lazy is never read, so its work never starts.
                entry = _entries.GetOrAdd(requestId, candidate);
                if (ReferenceEquals(entry, candidate))
                    return candidate.Task.Value;
            }
            _logger?.LogWarning("Request '{requestId}' arrived again while it is running or just finished. Not running it a second time; answering with the first run's result.", requestId);
            return entry.Task.Value;
        }

        void RemoveExpired()
        {
            var now = _clock();
            var lastSweep = Interlocked.Read(ref _lastSweep);
            // Returns early if the interval has not elapsed or another thread already claimed this
            // sweep.
            if (now - lastSweep < _sweepIntervalTicks || Interlocked.CompareExchange(ref _lastSweep, now, lastSweep) != lastSweep)
                return;

            foreach (var pair in _entries)
            {
                var completedAt = pair.Value.CompletedAt;
                // Running entries are skipped, and faulted results stay cached like successful
                // ones until retention passes.
                if (completedAt != 0 && now - completedAt >= _retentionTicks)
                    Remove(pair.Key, pair.Value);
            }
        }

        // Bounded by _maxCompletedEntries.
        void EvictOverflow()
        {
            // Quick check on the total count first; running entries are counted here but never
            // evicted below.
            if (_entries.Count <= _maxCompletedEntries) return;

            var completed = _entries.Where(pair => pair.Value.CompletedAt != 0).ToList();
            var overflow = completed.Count - _maxCompletedEntries;
            if (overflow <= 0) return;

            // Oldest completions go first: with a cap of 256 and 260 completed entries, the four
            // earliest are removed.
            foreach (var pair in completed.OrderBy(pair => pair.Value.CompletedAt).Take(overflow))
                Remove(pair.Key, pair.Value);
        }

        /// <summary>
        /// Removes only if the id still maps to this exact entry, so a newer entry under the same
        /// id is kept.
        /// </summary>
        void Remove(string requestId, Entry entry) =>
            _entries.TryRemove(new KeyValuePair<string, Entry>(requestId, entry));

        sealed class Entry
        {
            readonly DuplicateRequestGuard<T> _owner;
            readonly string _requestId;
            long _completedAt;

            public Lazy<Task<T>> Task { get; }
            public long CompletedAt => Interlocked.Read(ref _completedAt);

            public Entry(DuplicateRequestGuard<T> owner, string requestId, Func<Task<T>> run)
            {
                _owner = owner;
                _requestId = requestId;
                // Lazy's default thread-safe mode runs RunAndStamp once even when several callers
                // read Value together.
                Task = new Lazy<Task<T>>(() => RunAndStamp(run));
            }

            async Task<T> RunAndStamp(Func<Task<T>> run)
            {
                try
                {
                    var result = await run().ConfigureAwait(false);
                    if (_owner._forget != null && _owner._forget(result))
                        _owner.Remove(_requestId, this);
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Cancelled runs are dropped at once, so a repeat of the id executes again
                    // instead of replaying the cancellation.
                    _owner.Remove(_requestId, this);
                    throw;
                }
                finally
                {
                    // Math.Max keeps the stamp nonzero, since zero means still running. This runs
                    // on success, failure and cancellation alike.
                    Interlocked.Exchange(ref _completedAt, Math.Max(1, _owner._clock()));
                    _owner.EvictOverflow();
                }
            }
        }
    }
}
