/*
 * Cancels held orders through bulk orderCancel mutations, then confirms each applied cancel by
 * reading the order's cancelledAt. Run splits the cancels into rounds holding at most one cancel
 * per order and stages each round through BulkMutationRunner. Staging stops once StopReason
 * reports cancellation or, when configured, an earlier failure, and the remaining cancels are
 * marked not sent. Applied cancels are then polled in pages until a timestamp is written back, and
 * every cancel is reported before Finish.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>Stages cancelOrder lines in rounds, and reads their
    /// timestamps once the staging step has finished.</summary>
    internal sealed class CancelOrderBulkSetter
    {
        internal const string CANCELLED_ORDERS = "query cancelledOrders($ids: [ID!]!) { nodes(ids: $ids) { ... on Order { id cancelledAt } } }";
        private const int ORDERS_A_READ = 50;

        private readonly BulkMutationRunner _runner;
        private readonly BulkRunSettings _settings;
        private readonly BulkRecordReporter _reporter;
        private readonly Func<string, string> _postGraphQL;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// Every cancel of the current run, so StopReason can see a failure from any round.
        /// </summary>
        private IReadOnlyList<HeldCancel> _all;

        public CancelOrderBulkSetter(
            BulkOperationClient client,
            BulkRunSettings settings,
            BulkRecordReporter reporter,
            Func<string, string> postGraphQL,
            CancellationToken cancellation)
        {
            _runner = new BulkMutationRunner(client, settings);
            _settings = settings;
            _reporter = reporter;
            _postGraphQL = postGraphQL;
            _cancellation = cancellation;
        }

        internal void Run(IReadOnlyList<HeldCancel> held)
        {
            _all = held;

            // The nth cancel for an order goes in round n, keeping input order: cancels A1, B1,
            // A2, A3 for orders A and B give rounds [A1,B1], [A2], [A3], so no bulk job holds two
            // cancels for one order.
            var rounds = Rounds(held);
            for (var i = 0; i < rounds.Count; i++)
            {
                // Stage returns false only when it refused to start; then every cancel in the
                // later rounds is marked not sent with the same reason.
                if (Stage(rounds[i])) continue;
                rounds.Skip(i + 1).SelectMany(round => round)
                    .ToList().ForEach(cancel => cancel.NotSend(StopReason() ?? ShopifyRsrc.BULK_LINE_NOT_SENT));
                break;
            }

            ReadCancelledAt(held.Where(cancel => cancel.Outcome == HeldOrderOutcome.Applied).ToList());

            // A timestamp that never arrived leaves the record un-marked.
            foreach (var cancel in held) Report(cancel);

            // Cancellation throws after reporting, so Finish is not reached in that case.
            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        private static List<List<HeldCancel>> Rounds(IEnumerable<HeldCancel> cancels)
        {
            var countBefore = new Dictionary<string, int>();
            var rounds = new List<List<HeldCancel>>();
            foreach (var cancel in cancels)
            {
                countBefore.TryGetValue(cancel.Record.OrderGid, out var earlier);
                countBefore[cancel.Record.OrderGid] = earlier + 1;
                if (earlier == rounds.Count) rounds.Add(new List<HeldCancel>());
                rounds[earlier].Add(cancel);
            }

            return rounds;
        }

        private bool Stage(List<HeldCancel> round)
        {
            var stop = StopReason();
            if (stop != null)
            {
                round.ForEach(cancel => cancel.NotSend(stop));
                return false;
            }

            var lines = round.Select(cancel => new BulkLine(cancel.Record.Variables, cancel)).ToList();
            // Lines per file is the ceiling of lines divided by MaxOperations, at least 1: 120
            // lines with MaxOperations 50 give (120+49)/50 = 3. The value is written into the
            // shared settings before each round.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
            _runner.Run("mutation orderCancel($orderId: ID!, $reason: OrderCancelReason!, $restock: Boolean!, $refundMethod: OrderCancelRefundMethodInput, $notifyCustomer: Boolean, $staffNote: String) { orderCancel(orderId: $orderId, reason: $reason, restock: $restock, refundMethod: $refundMethod, notifyCustomer: $notifyCustomer, staffNote: $staffNote) { job { id done } orderCancelUserErrors { code field message } } }", lines, _cancellation);

            foreach (var line in lines)
            {
                var cancel = (HeldCancel)line.Owner;
                var errors = line.Payload?["orderCancelUserErrors"] as JArray;
                // A line counts as applied only if the runner applied it and orderCancelUserErrors
                // is absent or empty; user errors take precedence over the runner's message in the
                // failure text.
                if (line.Outcome == BulkLineOutcome.Applied && (errors == null || errors.Count == 0)) cancel.Apply();
                else if (line.Outcome == BulkLineOutcome.NotSent) cancel.NotSend(line.Message);
                else
                {
                    var message = errors != null && errors.Count > 0
                        ? CustomerGraphQlWriter.Describe(errors)
                        : line.Message;
                    cancel.Fail(string.Format(ShopifyRsrc.CANCEL_ORDER_ERROR, cancel.Record.OrderId,
                        Environment.NewLine, message));
                }
            }

            return true;
        }

        /// <summary>Reads the timestamps once the staging step has finished.</summary>
        private void ReadCancelledAt(List<HeldCancel> cancelled)
        {
            // Grouped by order, since several cancels may target one order; all of them get the
            // same timestamp.
            var waiting = cancelled.GroupBy(cancel => cancel.Record.OrderGid)
                .ToDictionary(group => group.Key, group => group.ToList());
            // Polls up to JOB_POLLS times, ending early once every order has a timestamp or
            // cancellation is requested.
            for (var attempt = 0; waiting.Count > 0 && attempt < CancelOrderWriter.JOB_POLLS && !_cancellation.IsCancellationRequested; attempt++)
            {
                // Pages the waiting ids in groups of ORDERS_A_READ, so 120 ids give pages of 50,
                // 50 and 20.
                var pages = waiting.Keys.Select((id, n) => (id, n))
                    .GroupBy(item => item.n / ORDERS_A_READ, item => item.id)
                    .Select(group => group.ToList()).ToList();
                foreach (var page in pages)
                {
                    foreach (var order in Read(page))
                    {
                        var cancelledAt = (string)order["cancelledAt"];
                        // Orders still without cancelledAt, and ids not waited for, are skipped;
                        // waiting ones stay for the next attempt.
                        if (cancelledAt == null || !waiting.TryGetValue((string)order["id"], out var orderCancels)) continue;
                        orderCancels.ForEach(cancel => CancelOrderWriter.WriteBack(cancel.Record, cancelledAt));
                        waiting.Remove((string)order["id"]);
                    }
                }

                if (waiting.Count > 0) CancelOrderWriter.Wait(CancelOrderWriter.JOB_POLL, _cancellation);
            }
        }

        /// <summary>
        /// Any failure of the request or of parsing yields no orders, so that attempt finds
        /// nothing; out-of-memory still propagates.
        /// </summary>
        private IEnumerable<JObject> Read(List<string> ids)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new JObject
                {
                    ["query"] = CANCELLED_ORDERS,
                    ["variables"] = new JObject { ["ids"] = new JArray(ids) }
                });
                var response = JObject.Parse(_postGraphQL(body));
                // A missing data.nodes gives an empty list, and OfType drops entries that are not
                // objects, such as null nodes.
                return (response.SelectToken("data.nodes") as JArray ?? new JArray()).OfType<JObject>().ToList();
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                return Enumerable.Empty<JObject>();
            }
        }

        /// <summary>
        /// Cancellation is checked first; otherwise, with StopAfterFailure set, any failed cancel
        /// in the whole run stops further staging. Null means staging may continue.
        /// </summary>
        private string StopReason()
        {
            if (_cancellation.IsCancellationRequested) return ShopifyRsrc.BULK_LINE_CANCELLED;
            return _settings.StopAfterFailure && _all.Any(cancel => cancel.Outcome == HeldOrderOutcome.Failed)
                ? ShopifyRsrc.BULK_LINE_NOT_SENT
                : null;
        }

        /// <summary>
        /// Anything neither applied nor failed, including a still-pending cancel, is reported as
        /// not sent with its message.
        /// </summary>
        private void Report(HeldCancel cancel)
        {
            switch (cancel.Outcome)
            {
                case HeldOrderOutcome.Applied: _reporter.Applied(cancel.Record.Transaction, false); break;
                case HeldOrderOutcome.Failed: _reporter.Failed(cancel.Record.Transaction, cancel.Message); break;
                default: _reporter.NotSent(cancel.Record.Transaction, cancel.Message); break;
            }
        }
    }
}
