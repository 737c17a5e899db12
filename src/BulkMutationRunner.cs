/*
 * Runs a bulk mutation over prepared lines and writes each line's outcome back onto that line. Run
 * resets the shared stop flag and the first-request event, queues the numbered files, and starts
 * lanes that dequeue files until the queue empties, the run is cancelled, or a failure stops it.
 * Each file goes through a staged upload, the upload, the start, polling, and the read of results.
 * An exception marks the file's unsent lines Rejected before the start and Unknown after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    // Runs one mutation over the lines of writes already built: the lines are split into files and up to MaxOperations files
    // are run at once. Each file is handled alone from the upload to the read of its results. The lanes after the first one
    // start once the first staged upload was requested.
    internal sealed class BulkMutationRunner
    {
        private readonly BulkOperationClient _client;
        private readonly BulkRunSettings _settings;
        /// <summary>
        /// Set after the first StageUpload call returns or throws, and by every lane on exit; it
        /// gates all lanes but lane 0.
        /// </summary>
        private readonly ManualResetEventSlim _firstRequestDone = new ManualResetEventSlim();
        /// <summary>
        /// 0 or 1; written with Interlocked and read with Volatile so every lane sees a stop raised
        /// by another.
        /// </summary>
        private int _stopped;

        public BulkMutationRunner(BulkOperationClient client, BulkRunSettings settings)
        {
            _client = client;
            _settings = settings;
        }

        internal void Run(string mutation, IReadOnlyList<BulkLine> lines, CancellationToken cancellation)
        {
            // Both are reset because one runner serves several Run calls, one per batch of the
            // metafield writer.
            _stopped = 0;
            _firstRequestDone.Reset();
            var splitFiles = Files(lines);
            var files = new ConcurrentQueue<(int Number, List<BulkLine> File)>(splitFiles.Select((file, n) => (n + 1, file)));
            // E.g. MaxOperations 4 with 2 files gives 2 lanes; with no files there is still 1
            // lane, which dequeues nothing.
            var lanes = Math.Max(1, Math.Min(_settings.MaxOperations, files.Count));
            var tasks = Enumerable.Range(0, lanes)
                .Select(lane => Task.Run(() => Work(mutation, files, splitFiles.Count, lane, cancellation)))
                .ToArray();
            // Blocks until every lane is done, so outcomes are final before the remaining lines
            // are labelled.
            Task.WaitAll(tasks);

            // Too-large lines already carry a message; this reaches lines never dequeued, and
            // lines left NotSent when Start gave up on cancellation.
            foreach (var line in lines.Where(line => line.Outcome == BulkLineOutcome.NotSent && line.Message == null))
            {
                line.Message = cancellation.IsCancellationRequested ? ShopifyRsrc.BULK_LINE_CANCELLED : ShopifyRsrc.BULK_LINE_NOT_SENT;
            }
        }

        // The lanes after the first one wait until the first staged upload was requested or the run is cancelled.
        private void Work(string mutation, ConcurrentQueue<(int Number, List<BulkLine> File)> files, int fileCount, int lane, CancellationToken cancellation)
        {
            (int Number, List<BulkLine> File) next;
            try
            {
                if (lane > 0)
                {
                    // Lane 0 skips the wait and makes the first request; cancellation also
                    // releases the wait so no lane blocks forever.
                    WaitHandle.WaitAny(new[] { _firstRequestDone.WaitHandle, cancellation.WaitHandle });
                }
                // The checks come before each dequeue, so a running file finishes but no new file
                // starts after a stop or cancel.
                while (Volatile.Read(ref _stopped) == 0 && !cancellation.IsCancellationRequested && files.TryDequeue(out next))
                {
                    var file = next.File;
                    RunFile(mutation, file, BulkOperationProgress.ForFile(_settings, mutation, next.Number, fileCount, file.Count), cancellation);
                    // Any line not Applied, Unknown included, counts as a failure.
                    if (_settings.StopAfterFailure && file.Any(line => line.Outcome != BulkLineOutcome.Applied))
                    {
                        Interlocked.Exchange(ref _stopped, 1);
                    }
                }
            }
            finally
            {
                // Releases the waiting lanes also when this lane ran no file.
                _firstRequestDone.Set();
            }
        }

        private void RunFile(string mutation, List<BulkLine> file, BulkOperationProgress progress, CancellationToken cancellation)
        {
            string operationId = null;
            try
            {
                StagedUpload target;
                try
                {
                    target = _client.StageUpload();
                }
                finally
                {
                    // Set even when StageUpload throws, so lanes waiting on it are released.
                    _firstRequestDone.Set();
                }
                _client.Upload(target, file.ConvertAll(line => line.Text));
                operationId = Start(mutation, target, file, progress, cancellation);
                if (operationId == null)
                {
                    // Start either rejected the lines already or was cancelled while the shop was
                    // busy, leaving them NotSent for Run to label.
                    return;
                }
                progress.Started(operationId);
                var state = Follow(operationId, progress, cancellation);
                Apply(file, state);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Only lines still NotSent are marked, so answers already applied are kept.
                foreach (var line in file.Where(line => line.Outcome == BulkLineOutcome.NotSent))
                {
                    // Without an operation id nothing ran, so the lines are Rejected; with one the
                    // operation may have committed part of them, so they are Unknown.
                    line.Outcome = operationId == null ? BulkLineOutcome.Rejected : BulkLineOutcome.Unknown;
                    line.OperationId = operationId;
                    line.Message = operationId == null
                        ? string.Format(ShopifyRsrc.BULK_OPERATION_ERROR, ex.Message)
                        : string.Format(ShopifyRsrc.BULK_OPERATION_RUN_ERROR, operationId, ex.Message);
                }
            }
        }

        // While the shop is busy with another bulk operation the mutation is sent again after a delay, until the run is cancelled.
        private string Start(string mutation, StagedUpload target, List<BulkLine> file, BulkOperationProgress progress, CancellationToken cancellation)
        {
            // The attempt count feeds PollDelay, so waits grow along the delay list and then stay
            // at its last entry.
            for (var attempt = 0; ; attempt++)
            {
                var started = _client.RunMutation(mutation, target.StagedUploadPath, _settings.ClientIdentifier);
                if (started.Id != null)
                {
                    return started.Id;
                }
                if (!started.IsBusy)
                {
                    foreach (var line in file)
                    {
                        line.Outcome = BulkLineOutcome.Rejected;
                        line.Message = string.Format(ShopifyRsrc.BULK_OPERATION_START_ERROR, started.Error);
                    }
                    return null;
                }
                progress.Waiting();
                _settings.Wait(_settings.PollDelay(attempt), cancellation);
                if (cancellation.IsCancellationRequested)
                {
                    return null;
                }
            }
        }

        private BulkOperationState Follow(string operationId, BulkOperationProgress progress, CancellationToken cancellation)
        {
            var cancellationSent = false;
            var state = _client.Get(operationId);
            for (var attempt = 0; !state.IsFinished; attempt++)
            {
                progress.Running(state);
                // Cancel is sent once; later waits use no token, because the signalled token would
                // end each wait at once and the polls would run back to back.
                if (cancellation.IsCancellationRequested && !cancellationSent)
                {
                    _client.Cancel(operationId);
                    cancellationSent = true;
                }
                _settings.Wait(_settings.PollDelay(attempt), cancellationSent ? CancellationToken.None : cancellation);
                state = _client.Get(operationId);
            }
            progress.Finished(state);
            return state;
        }

        // A line whose result line is missing may have left its commit done.
        private void Apply(List<BulkLine> file, BulkOperationState state)
        {
            // With no result URL, every line falls through to the Unknown pass below.
            if (!string.IsNullOrEmpty(state.ResultUrl))
            {
                foreach (var result in _client.ReadResults(state.ResultUrl))
                {
                    // Used as a zero-based index into the file in upload order; missing or
                    // out-of-range numbers are ignored.
                    var number = (int?)result["__lineNumber"] ?? -1;
                    if (number >= 0 && number < file.Count)
                    {
                        file[number].Answer(result, state.Id);
                    }
                }
            }
            foreach (var line in file.Where(line => line.Outcome == BulkLineOutcome.NotSent))
            {
                line.Outcome = BulkLineOutcome.Unknown;
                line.OperationId = state.Id;
                // The status gets the error code appended when one exists, e.g. "FAILED
                // (TIMEOUT)".
                line.Message = string.Format(ShopifyRsrc.BULK_LINE_UNKNOWN, state.Id, state.Status + (string.IsNullOrEmpty(state.ErrorCode) ? string.Empty : " (" + state.ErrorCode + ")"));
            }
        }

        // A file holds at most MaxFileLines lines and MaxFileBytes bytes. A line larger than MaxFileBytes is never sent.
        private List<List<BulkLine>> Files(IReadOnlyList<BulkLine> lines)
        {
            var files = new List<List<BulkLine>>();
            var file = new List<BulkLine>();
            long bytes = 0;
            foreach (var line in lines)
            {
                var size = System.Text.Encoding.UTF8.GetByteCount(line.Text) + 1;  // the 0x0a closing the line
                if (size > _settings.MaxFileBytes)
                {
                    line.Outcome = BulkLineOutcome.Rejected;
                    line.Message = string.Format(ShopifyRsrc.BULK_LINE_TOO_LARGE, size, _settings.MaxFileBytes);
                    continue;
                }
                // The Count check keeps at least one line per file; e.g. MaxFileBytes 100 and
                // lines of 60 and 50 bytes give two files.
                if (file.Count > 0 && (bytes + size > _settings.MaxFileBytes || file.Count >= _settings.MaxFileLines))
                {
                    files.Add(file);
                    file = new List<BulkLine>();
                    bytes = 0;
                }
                file.Add(line);
                bytes += size;
            }
            // Flushes the last partly filled file.
            if (file.Count > 0)
            {
                files.Add(file);
            }
            return files;
        }
    }
}
