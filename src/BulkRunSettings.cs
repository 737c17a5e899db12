/*
 * Holds the knobs a bulk run reads: concurrency, file limits, stop-on-failure, polling delays, and
 * the wait and progress callbacks. The defaults run one operation at a time, with 16 MiB files and
 * no line cap.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
    // The parameters of a bulk-operation run.
    internal sealed class BulkRunSettings
    {
        internal const long DEFAULT_MAX_FILE_BYTES = 16L * 1024 * 1024;
        private static readonly TimeSpan[] DEFAULT_POLL_DELAYS =
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)
        };

        internal int MaxOperations { get; set; } = 1;
        internal long MaxFileBytes { get; set; } = DEFAULT_MAX_FILE_BYTES;
        internal int MaxFileLines { get; set; } = int.MaxValue;
        internal bool StopAfterFailure { get; set; }
        internal string ClientIdentifier { get; set; }
        internal IReadOnlyList<TimeSpan> PollDelays { get; set; } = DEFAULT_POLL_DELAYS;
        /// <summary>
        /// Attempts past the list reuse its last entry, e.g. attempt 9 waits 30 seconds; an empty
        /// list gives no delay.
        /// </summary>
        internal TimeSpan PollDelay(int attempt) => PollDelays.Count == 0 ? TimeSpan.Zero : PollDelays[Math.Min(attempt, PollDelays.Count - 1)];
        /// <summary>
        /// The default wait ends early once the token is signalled.
        /// </summary>
        internal Action<TimeSpan, CancellationToken> Wait { get; set; } = (delay, cancellation) => cancellation.WaitHandle.WaitOne(delay);
        internal Action<string> Progress { get; set; } = _ => { };
        internal TimeSpan ProgressInterval { get; set; } = TimeSpan.FromMinutes(1);
    }
}
