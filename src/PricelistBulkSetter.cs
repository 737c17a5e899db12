/*
 * Writes pricelist entries through one Shopify bulk mutation in three ordered stages: the removals
 * flagged to go before the rows, then the source's rows, then the remaining removals. Each stage
 * sends its entries in rounds of mutation lines. Each entry keeps its own outcome: Send sets it
 * from the runner's per-line result, and Settle refines it from user errors. Before every round,
 * StopReason reads the outcomes of all entries, so one failure anywhere can halt all later rounds
 * when the settings ask for it. Run finally reports rows by record and late removals by header.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>The three-stage bulk Shopify writer for pricelist entries. Stage one sends the removals that must precede the rows; stage two sends the source's rows in rounds; the remaining removals follow. One mutation serves the pricelist's fixed prices, quantity rules and quantity price breaks.</summary>
    internal sealed class PricelistBulkSetter
    {
        /// <summary>
        /// Entries per mutation line; 600 entries for one pricelist in one round become lines of
        /// 250, 250 and 100.
        /// </summary>
        internal const int MAX_ENTRIES_PER_LINE = 250;
        /// <summary>
        /// Every stage sends this same mutation; only the input array filled by Variables changes.
        /// </summary>
        internal const string MUTATION = "mutation QuantityPricingByVariantUpdate($priceListId: ID!, $input: QuantityPricingByVariantUpdateInput!) { quantityPricingByVariantUpdate(priceListId: $priceListId, input: $input) { userErrors { code field message } } }";
        /// <summary>
        /// Variables writes all seven arrays on every line and leaves empty each one the stage's
        /// property does not name.
        /// </summary>
        private static readonly string[] INPUT_ARRAYS = new[] { "pricesToAdd", "pricesToDeleteByVariantId", "quantityRulesToAdd", "quantityRulesToDeleteByVariantId", "quantityPriceBreaksToAdd", "quantityPriceBreaksToDelete", "quantityPriceBreaksToDeleteByVariantId" };

        /// <summary>
        /// These are the input array names for rows and for removals, and the label inserted into
        /// the message for failed removals.
        /// </summary>
        private readonly string _rowsProperty;
        private readonly string _removalsProperty;
        private readonly string _removalLabel;
        private readonly BulkMutationRunner _runner;
        /// <summary>
        /// This is the same object handed to the runner in the constructor; Send rewrites its
        /// MaxFileLines before every run.
        /// </summary>
        private readonly BulkRunSettings _settings;
        private readonly BulkRecordReporter _reporter;
        private readonly CancellationToken _cancellation;

        public PricelistBulkSetter(
            string rowsProperty,
            string removalsProperty,
            string removalLabel,
            BulkOperationClient client,
            BulkRunSettings settings,
            BulkRecordReporter reporter,
            CancellationToken cancellation)
        {
            _rowsProperty = rowsProperty;
            _removalsProperty = removalsProperty;
            _removalLabel = removalLabel;
            _runner = new BulkMutationRunner(client, settings);
            _settings = settings;
            _reporter = reporter;
            _cancellation = cancellation;
        }

        internal void Run(IReadOnlyList<PriceRow> rows, IReadOnlyList<PriceRemoval> removals)
        {
            // StopReason inspects rows and removals together, so a failure in either list can stop
            // later stages.
            var all = rows.Cast<PriceEntry>().Concat(removals).ToList();
            // Rows built without a JSON value fail before anything is sent; with StopAfterFailure
            // set, that failure alone marks every later entry not sent.
            foreach (var row in rows.Where(row => row.Json == null)) row.Fail(ShopifyRsrc.PRICELIST_BULK_ROWS_UNMATCHED);

            // Stage one: the removals that must precede the rows.
            Stage(new List<List<PriceEntry>> { removals.Where(removal => removal.BeforeAdds).Cast<PriceEntry>().ToList() }, _removalsProperty, all);
            // A failed early removal blocks pending rows that share its header data and variant;
            // such rows fail with the removal's message and never reach stage two. When several
            // removals fail for one key, the first one supplies the message.
            var blocked = removals.Where(removal => removal.BeforeAdds && removal.Outcome == PriceEntryOutcome.Failed)
                .GroupBy(removal => ReplacementKey(removal.Header, removal.VariantId))
                .ToDictionary(group => group.Key, group => group.First());
            foreach (var row in rows.Where(row => row.Outcome == PriceEntryOutcome.Pending))
                if (blocked.TryGetValue(ReplacementKey(row.Header, row.VariantId), out var removal))
                    row.Fail(string.Format(ShopifyRsrc.PRICELIST_BULK_BREAKS_NOT_DELETED, removal.Message));

            // Stage two: the source's rows.
            Stage(Rounds(rows.Where(row => row.Outcome == PriceEntryOutcome.Pending)), _rowsProperty, all);

            // Stage three: the remaining removals.
            Stage(new List<List<PriceEntry>> { removals.Where(removal => !removal.BeforeAdds).Cast<PriceEntry>().ToList() }, _removalsProperty, all);

            // Rows are reported one by one by record. Late removals are reported once per header
            // below, and early removals are not reported here.
            foreach (var row in rows) Report(row.Record, row.Outcome, row.Message);
            // A header with any failed late removal gets one failure listing each failed variant
            // as "variant: message" on its own line. Otherwise only the first not-sent removal's
            // message is reported, and a header whose removals all applied reports nothing.
            foreach (var group in removals.Where(removal => !removal.BeforeAdds).GroupBy(removal => removal.Header))
            {
                var failed = group.Where(removal => removal.Outcome == PriceEntryOutcome.Failed).ToList();
                if (failed.Count > 0)
                    _reporter.Failed(group.Key, string.Format(ShopifyRsrc.PRICELIST_BULK_REMOVALS_FAILED, _removalLabel, Environment.NewLine, string.Join(Environment.NewLine, failed.Select(removal => removal.VariantId + ": " + removal.Message))));
                else
                {
                    var notSent = group.FirstOrDefault(removal => removal.Outcome == PriceEntryOutcome.NotSent);
                    if (notSent != null) _reporter.NotSent(group.Key, notSent.Message);
                }
            }
            // Cancellation throws only after every outcome has reached the reporter, so Finish is
            // skipped in that case.
            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        /// <summary>
        /// Sends the rounds in order. The list grows during the loop, because Send's retries are
        /// inserted just after the current round and go out before the next planned one.
        /// </summary>
        private void Stage(List<List<PriceEntry>> rounds, string property, IReadOnlyList<PriceEntry> all)
        {
            rounds.RemoveAll(round => round.Count == 0);
            for (var index = 0; index < rounds.Count; index++)
            {
                // Checked before each round, not after, so the final round's failures never mark
                // anything not sent.
                if (StopReason(all) is string stop)
                {
                    // Nothing later is sent, so the entries still waiting are marked as not sent.
                    foreach (var entry in rounds.Skip(index).SelectMany(round => round)) entry.NotSend(stop);
                    return;
                }
                var later = Send(rounds[index], property);
                // Retries always shrink: Settle returns entries only when every user error named a
                // valid index, so each retry excludes at least one failed entry.
                if (later.Count > 0) rounds.Insert(index + 1, later);
            }
        }

        /// <summary>Sends one round and records each entry's outcome.</summary>
        /// <remarks>Returns the entries of rejected lines that no user error names; they go out again.</remarks>
        private List<PriceEntry> Send(List<PriceEntry> entries, string property)
        {
            // Lines never mix pricelists, because each line's variables carry a single
            // priceListId.
            var lines = entries.GroupBy(entry => entry.PriceListId)
                .SelectMany(group => ListChunk.Chunk(group, MAX_ENTRIES_PER_LINE)
                    .Select(chunk => new BulkLine(Variables(chunk[0].PriceListId, property, chunk), chunk)))
                .ToList();
            // This is the ceiling of lines divided by MaxOperations, with a minimum of 1; for
            // example, 7 lines with MaxOperations 3 gives (7 + 2) / 3 = 3.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
            _runner.Run(MUTATION, lines, _cancellation);

            var later = new List<PriceEntry>();
            foreach (var line in lines)
            {
                // Owner is the chunk array attached when the line was built above.
                var chunk = (PriceEntry[])line.Owner;
                switch (line.Outcome)
                {
                    case BulkLineOutcome.Applied:
                        Array.ForEach(chunk, entry => entry.Apply());
                        break;
                    case BulkLineOutcome.NotSent:
                        Array.ForEach(chunk, entry => entry.NotSend(line.Message));
                        break;
                    // A rejection with user errors is settled entry by entry. A rejection without
                    // them, and any other outcome, fails the whole chunk with the line's message.
                    case BulkLineOutcome.Rejected when line.UserErrors is var userErrors && userErrors != null && userErrors.Count > 0:
                        later.AddRange(Settle(chunk, userErrors, property));
                        break;
                    default:
                        Array.ForEach(chunk, entry => entry.Fail(line.Message));
                        break;
                }
            }
            return later;
        }

        /// <summary>Fails each entry a user error names with that error's messages; errors naming no entry fail the rest of the chunk. Without such errors, the entries no error names are returned to be sent again.</summary>
        private static IEnumerable<PriceEntry> Settle(PriceEntry[] entries, JArray userErrors, string property)
        {
            var rejected = new Dictionary<int, List<string>>();
            var unattributed = new List<string>();
            foreach (JToken error in userErrors)
            {
                // A path like ["input", property, "2", ...] names the chunk entry at index 2,
                // which is also its position in the array Variables wrote. Any other path, another
                // array, or an out-of-range index makes the error unattributed. Several errors for
                // one index are joined.
                var field = error["field"] as JArray;
                var message = (string)error["message"];
                if (field != null && field.Count > 2 && (string)field[0] == "input" && (string)field[1] == property
                    && int.TryParse((string)field[2], out var index) && index >= 0 && index < entries.Length)
                    (rejected.TryGetValue(index, out var messages) ? messages : rejected[index] = new List<string>()).Add(message);
                else
                    unattributed.Add(message);
            }
            // For example, with three entries and one error at index 1, entry 1 fails, and entries
            // 0 and 2 stay unset and are returned below. Any unattributed error instead fails all
            // three.
            for (var index = 0; index < entries.Length; index++)
            {
                if (rejected.TryGetValue(index, out var messages)) entries[index].Fail(string.Join("; ", messages));
                else if (unattributed.Count > 0) entries[index].Fail(string.Join("; ", unattributed));
            }
            return unattributed.Count > 0
                ? Enumerable.Empty<PriceEntry>()
                : entries.Where((entry, index) => !rejected.ContainsKey(index));
        }

        private string StopReason(IReadOnlyList<PriceEntry> all)
        {
            // Cancellation is checked first, so its message wins over the stop-after-failure
            // message.
            if (_cancellation.IsCancellationRequested) return ShopifyRsrc.BULK_LINE_CANCELLED;
            return _settings.StopAfterFailure && all.Any(entry => entry.Outcome == PriceEntryOutcome.Failed) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
        }

        private void Report(Transaction record, PriceEntryOutcome outcome, string message)
        {
            switch (outcome)
            {
                case PriceEntryOutcome.Applied: _reporter.Applied(record, true); break;
                case PriceEntryOutcome.Failed: _reporter.Failed(record, message); break;
                default: _reporter.NotSent(record, message); break;
            }
        }

        /// <summary>Puts repeated occurrences of one key within one pricelist into successive rounds, so no round holds a key twice and the last occurrence goes out last.</summary>
        private List<List<PriceEntry>> Rounds(IEnumerable<PriceRow> rows)
        {
            // Keys compare case-insensitively, so keys differing only in case go into separate
            // rounds.
            var occurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var rounds = new List<List<PriceEntry>>();
            foreach (var row in rows)
            {
                var key = row.PriceListId + "|" + row.Key;
                occurrences.TryGetValue(key, out var occurrence);
                occurrences[key] = occurrence + 1;
                // For rows A, B, A in one pricelist, round 0 holds the first A and B, and round 1
                // holds the second A.
                if (occurrence == rounds.Count) rounds.Add(new List<PriceEntry>());
                rounds[occurrence].Add(row);
            }
            return rounds;
        }

        private static string Variables(string priceListId, string property, IEnumerable<PriceEntry> entries)
        {
            using (var result = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = new JsonTextWriter(result))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("priceListId"); writer.WriteValue(priceListId);
                    writer.WritePropertyName("input");
                    writer.WriteStartObject();
                    foreach (var arrayName in INPUT_ARRAYS)
                    {
                        writer.WritePropertyName(arrayName);
                        writer.WriteStartArray();
                        // Entries are written in chunk order, which makes the array index in a
                        // user error match the chunk index Settle uses.
                        foreach (var entry in arrayName == property ? entries : Enumerable.Empty<PriceEntry>())
                            writer.WriteRawValue(entry.Json);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Matches a row to a removal by the hash code of the header's Data plus the variant, so
        /// equal hashes count as the same header.
        /// </summary>
        private static string ReplacementKey(Transaction header, string variantId) => header.Data.GetHashCode() + "|" + variantId;
    }
}
