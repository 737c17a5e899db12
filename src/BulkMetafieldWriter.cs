using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    // The metafield mutations sent over the bulk operations.
    internal sealed class BulkMetafieldWriter
    {
        private readonly BulkMutationRunner _runner;
        private readonly BulkRunSettings _settings;
        private readonly bool _readIds;
        // The cancellation of the job; a running bulk operation is cancelled with it.
        private readonly CancellationToken _cancellation;

        public BulkMetafieldWriter(BulkOperationClient client, BulkRunSettings settings, bool readIds, CancellationToken cancellation)
        {
            _runner = new BulkMutationRunner(client, settings);
            _settings = settings;
            _readIds = readIds;
            _cancellation = cancellation;
        }

        // The writes are walked per round, in stream order: a second write to an owner, namespace and key set on its first write
        // cannot share a mutation with that write, so the two are committed in two operations, the first one before the second
        // one is started.
        // A set and a delete runs in operations of their own because each mutation takes a different input; within a round the
        // sets are committed before the deletions.
        internal void Run(IReadOnlyList<MetafieldWrite> writes)
        {
            // Each round yields a set batch and then a delete batch, and empty batches are
            // dropped. For example, rounds [A set, B delete] and [A delete] give three batches in
            // that order.
            var queue = Rounds(writes)
                .SelectMany(round => new[] { round.Where(write => !write.IsDelete).ToList(), round.Where(write => write.IsDelete).ToList() })
                .Where(batch => batch.Count > 0)
                .ToList();

            // queue.Count is read on every pass because re-sent batches are inserted while the
            // loop runs.
            for (var index = 0; index < queue.Count; index++)
            {
                // The stop reason is checked before every batch, re-sent ones included. Once there
                // is one, this batch and all later ones take it as their error and nothing more is
                // sent.
                var reason = StopReason(writes);
                if (reason != null)
                {
                    foreach (var write in queue.Skip(index).SelectMany(batch => batch))
                    {
                        write.Error = reason;
                    }
                    return;
                }
                // The metafields of a rejected line that no user error blamed are sent again in a batch of their own, right after.
                var rejected = Send(queue[index]);
                if (rejected.Count > 0)
                {
                    // Inserting at index + 1 sends the retry before the next round. A retry always
                    // holds fewer writes than the lines it came from, because at least one write
                    // was blamed, so the loop ends.
                    queue.Insert(index + 1, rejected);
                }
            }
        }

        // A batch is sent as one mutation over lines of at most 25 metafields; every write of it takes the same input.
        private List<MetafieldWrite> Send(List<MetafieldWrite> batch)
        {
            // A batch is never empty, since empty batches are filtered out and retries are only
            // queued when they hold writes. Its writes are all of one kind, so the first write
            // decides.
            var deleting = batch[0].IsDelete;
            Func<MetafieldWrite, JObject> input = deleting ? MetafieldBatcher.DeleteInput : MetafieldBatcher.SetInput;
            var lines = ListChunk.Chunk(batch, MetafieldBatcher.BATCH_SIZE)
                .Select(chunk => new BulkLine(new JObject { ["metafields"] = new JArray(chunk.Select(input)) }, chunk))
                .ToList();
            // Spreads the lines over at most MaxOperations operations, rounding up: 7 lines with
            // MaxOperations 3 gives 3 lines per file. MaxOperations must be positive.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
    
            // The saved metafields are asked for only when their ids are to be read back.
            _runner.Run(deleting
                ? "mutation metafieldsDelete($metafields: [MetafieldIdentifierInput!]!) { metafieldsDelete(metafields: $metafields) { userErrors { field message } } }"
                : _readIds ? "mutation metafieldsSet($metafields: [MetafieldsSetInput!]!) { metafieldsSet(metafields: $metafields) { metafields { id namespace key owner { ... on Node { id } } } userErrors { field message code elementIndex } } }" : "mutation metafieldsSet($metafields: [MetafieldsSetInput!]!) { metafieldsSet(metafields: $metafields) { userErrors { field message code elementIndex } } }",
                lines, _cancellation);

            var rejected = new List<MetafieldWrite>();
            foreach (var line in lines)
            {
                var writes = (MetafieldWrite[])line.Owner;
                if (line.Outcome == BulkLineOutcome.Applied)
                {
                    MetafieldBatcher.ReadIds(writes, line.Payload?["metafields"] as JArray);
                }
                else if (line.Outcome == BulkLineOutcome.Rejected && line.UserErrors != null && line.UserErrors.Count > 0)
                {
                    rejected.AddRange(Settle(writes, line.UserErrors));
                }
                else
                {
                    // Any other outcome, such as not sent or rejected without user errors, gives
                    // every write of the line the line's message.
                    Array.ForEach(writes, write => write.Error = line.Message);
                }
            }
            return rejected;
        }

        // A user error blames the metafield at its elementIndex; one not blaming a single metafield of the line fails its
        // every metafield. The writes no error blamed are returned to be sent again.
        private static IEnumerable<MetafieldWrite> Settle(MetafieldWrite[] writes, JArray userErrors)
        {
            var rejected = new Dictionary<int, List<string>>();
            foreach (var error in userErrors)
            {
                int? index = MetafieldBatcher.ElementIndex(error);
                if (index == null || index < 0 || index >= writes.Length)
                {
                    // Even writes blamed by an earlier error get the joined message, and nothing
                    // of this line is sent again.
                    var message = string.Join("; ", userErrors.Select(e => (string)e["message"]));
                    Array.ForEach(writes, write => write.Error = message);
                    return Enumerable.Empty<MetafieldWrite>();
                }
                if (!rejected.TryGetValue(index.Value, out var messages))
                {
                    rejected.Add(index.Value, messages = new List<string>());
                }
                messages.Add((string)error["message"]);
            }
            foreach (var pair in rejected)
            {
                // Several errors on the same element are joined with "; ".
                writes[pair.Key].Error = string.Join("; ", pair.Value);
            }
            // Only the writes no error blamed are sent again.
            return writes.Where((write, index) => !rejected.ContainsKey(index));
        }

        /// <summary>
        /// With StopAfterFailure, any failed write of the whole run stops sending, including writes
        /// that failed in earlier batches.
        /// </summary>
        private string StopReason(IReadOnlyList<MetafieldWrite> writes)
        {
            if (_cancellation.IsCancellationRequested)
            {
                return ShopifyRsrc.BULK_LINE_CANCELLED;
            }
            return _settings.StopAfterFailure && writes.Any(write => write.Error != null) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
        }

        // Two writes in one round would give one owner two values of the same metafield: the second one is the next round.
        private static List<List<MetafieldWrite>> Rounds(IEnumerable<MetafieldWrite> writes)
        {
            // Keys compare case-insensitively, so an owner, namespace and key that differ only in
            // case count as one metafield. The round is the number of earlier writes with that
            // key: three writes to one key land in rounds 0, 1 and 2.
            var rounds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var result = new List<List<MetafieldWrite>>();
            foreach (var write in writes)
            {
                var key = write.OwnerId + "|" + write.Namespace + "|" + write.Key;
                rounds.TryGetValue(key, out var round);
                rounds[key] = round + 1;
                if (round == result.Count)
                {
                    result.Add(new List<MetafieldWrite>());
                }
                result[round].Add(write);
            }
            return result;
        }
    }
}
