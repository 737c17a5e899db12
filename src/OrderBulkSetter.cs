/*
 * Writes held orders through bulk operations in rounds, where each round sends new orders with
 * orderCreate, then updates with orderUpdate, then the round's metafields with metafieldsSet.
 * `HeldOrder` carries each row's state between these steps: its outcome, message, rate-limit note
 * and the steps already sent. A row's outcome can move from Pending only once, so a later failure
 * or skip never overwrites an earlier one. Once a round cannot be sent, every order still pending
 * in that round and in all later rounds is marked not sent. After the rounds, every held order is
 * reported in the order it was held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Writes the held orders as bulk operations, a round at a time: one file of
    /// orderCreate mutations for new orders, one of orderUpdate for existing ones, then
    /// one of metafieldsSet for the orders that carry metafields. Successive updates of
    /// the same order go into successive rounds. When a round cannot be sent, its pending orders
    /// and the orders of the later rounds are marked as not sent; every order is reported at the end.
    /// </summary>
    internal sealed class OrderBulkSetter
    {
        /// <summary>
        /// Used both as the step name recorded on an order and as the key of the order object in
        /// each mutation payload.
        /// </summary>
        private const string ORDER_STEP = "order";
        private const string METAFIELD_STEP = "metafields";
        /// <summary>
        /// Number of consecutive create passes with no progress that are tolerated; this count and
        /// the wait length also form the total wait quoted in the failure message.
        /// </summary>
        private const int RATE_LIMIT_RETRIES = 12;

        private const string ORDER_CREATE_MUTATION =
            "mutation orderCreate($order: OrderCreateOrderInput!, $options: OrderCreateOptionsInput) { orderCreate(order: $order, options: $options) { order { id name number subtotalPriceSet { shopMoney { amount } } totalDiscountsSet { shopMoney { amount } } totalPriceSet { shopMoney { amount } } totalTaxSet { shopMoney { amount } } totalWeight customer { id } lineItems(first: 250) { nodes { id originalTotalSet { shopMoney { amount } } } pageInfo { hasNextPage endCursor } } } userErrors { code field message } } }";

        private const string ORDER_UPDATE_MUTATION =
            "mutation orderUpdate($input: OrderInput!) { orderUpdate(input: $input) { order { id name number subtotalPriceSet { shopMoney { amount } } totalDiscountsSet { shopMoney { amount } } totalPriceSet { shopMoney { amount } } totalTaxSet { shopMoney { amount } } totalWeight customer { id } lineItems(first: 250) { nodes { id originalTotalSet { shopMoney { amount } } } pageInfo { hasNextPage endCursor } } } userErrors { field message } } }";

        /// <summary>
        /// The runner, the metafield writer and this class all share `_settings`, so `MaxFileLines`
        /// set in `Stage` is seen by the runner.
        /// </summary>
        private readonly BulkMutationRunner _runner;
        private readonly BulkMetafieldWriter _metafields;
        private readonly BulkRunSettings _settings;
        private readonly BulkRecordReporter _reporter;
        private readonly Func<JObject, string, List<JToken>> _lineItems;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// Set by `Run` before any send, because `StopReason` looks at every held order and not
        /// only at the current round.
        /// </summary>
        private IReadOnlyList<HeldOrder> _all;
        /// <summary>
        /// Makes sure the waiting message goes to the progress log once per run, however many
        /// create passes are rate-limited.
        /// </summary>
        private bool _rateLimitLogged;

        public OrderBulkSetter(BulkOperationClient client, BulkRunSettings settings, BulkRecordReporter reporter,
            Func<JObject, string, List<JToken>> lineItems, CancellationToken cancellation)
        {
            _runner = new BulkMutationRunner(client, settings);
            // Passing false here means metafield ids are not read back, because order rows have no
            // metafield id to receive them.
            _metafields = new BulkMetafieldWriter(client, settings, false, cancellation);
            _settings = settings;
            _reporter = reporter;
            _lineItems = lineItems;
            _cancellation = cancellation;
        }

        internal void Run(IReadOnlyList<HeldOrder> held)
        {
            // Must be set before the first `Send`, which calls `StopReason`, or `_all` would be
            // null.
            _all = held;

            List<List<HeldOrder>> rounds = Rounds(held);
            for (int i = 0; i < rounds.Count; i++)
            {
                if (!Send(rounds[i]))
                {
                    // `Skip(i)` includes the failed round itself, and `NotSend` only affects
                    // orders still Pending, so orders already settled keep their result.
                    rounds.Skip(i).SelectMany(round => round)
                        .ToList().ForEach(order => order.NotSend(StopReason() ?? ShopifyRsrc.BULK_LINE_NOT_SENT));
                    break;
                }
            }

            foreach (HeldOrder order in held)
            {
                Report(order);
            }

            // Results are reported before cancellation is rethrown, but `Finish` is skipped when
            // the job was cancelled.
            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        /// <summary>The orders grouped into rounds, each update of an order going into the
        /// round after the previous update of the same order</summary>
        private static List<List<HeldOrder>> Rounds(IEnumerable<HeldOrder> orders)
        {
            // Maps an order's id to the round its next update belongs in. For updates A, A, B, A
            // the rounds are 0, 1, 0, 2, so one call never updates the same order twice in one
            // file.
            var nextRound = new Dictionary<string, int>();
            var rounds = new List<List<HeldOrder>>();
            foreach (HeldOrder order in orders)
            {
                // Creates always go into round 0, since a new order has no earlier update to wait
                // for.
                int round = 0;
                if (order.IsUpdate)
                {
                    nextRound.TryGetValue(order.OrderGid, out round);
                    nextRound[order.OrderGid] = round + 1;
                }
                // Round `r` for an id is only reached after an entry went into round `r-1`, so at
                // most one new list is ever needed here.
                if (round == rounds.Count)
                {
                    rounds.Add(new List<HeldOrder>());
                }
                rounds[round].Add(order);
            }
            return rounds;
        }

        private bool Send(List<HeldOrder> round)
        {
            // The steps short-circuit, so when creates hit a stop the updates and metafields are
            // not staged. Their orders stay Pending until `Run` marks them not sent.
            if (!Create(round.Where(order => !order.IsUpdate).ToList()) ||
                !Stage(round.Where(order => order.IsUpdate).ToList(), ORDER_UPDATE_MUTATION,
                    (order, detail) => string.Format(ShopifyRsrc.ORDER_UPDATE_ERROR, order.OrderId, Environment.NewLine, detail)) ||
                !SendMetafields(round))
            {
                return false;
            }

            // Only orders that got through every step untouched become Applied. Failed or skipped
            // ones keep their settled outcome.
            round.Where(order => order.Outcome == HeldOrderOutcome.Pending).ToList().ForEach(order => order.Apply());
            return true;
        }

        /// <summary>Creates the new orders. Orders that come back rate-limited are sent again
        /// after a wait; when no progress is made more than a set number of times in a row,
        /// the remaining ones fail</summary>
        private bool Create(List<HeldOrder> orders)
        {
            List<HeldOrder> remaining = orders;
            int stalled = 0;
            while (remaining.Count > 0)
            {
                // Remembers how many orders were sent this pass, so the next pass can tell whether
                // any of them left the retry set.
                int sent = remaining.Count;
                if (!Stage(remaining, ORDER_CREATE_MUTATION,
                    (order, detail) => string.Format(ShopifyRsrc.ORDER_CREATE_ERROR, Environment.NewLine, detail)))
                {
                    return false;
                }

                // Only rate-limited orders are sent again. Applied, failed and not-sent orders
                // have left Pending.
                remaining = remaining.Where(order => order.Outcome == HeldOrderOutcome.Pending && order.RateLimited != null).ToList();
                if (remaining.Count == 0)
                {
                    break;
                }

                // The counter resets whenever at least one order stops being rate-limited. For
                // example, with 5 sent and 5 still limited, `stalled` rises; with 3 still limited,
                // it goes back to 0.
                stalled = remaining.Count == sent ? stalled + 1 : 0;
                // The check is `>` and not `>=`, so 13 stalled passes in a row are needed before
                // the remaining orders fail.
                if (stalled > RATE_LIMIT_RETRIES)
                {
                    remaining.ForEach(order => order.Fail(string.Format(ShopifyRsrc.ORDER_RATE_LIMITED,
                        (int)(OrderGraphQlWriter.RATE_LIMIT_WAIT.TotalSeconds * RATE_LIMIT_RETRIES), order.RateLimited)));
                    break;
                }
                if (!_rateLimitLogged)
                {
                    _rateLimitLogged = true;
                    _settings.Progress(string.Format(ShopifyRsrc.ORDER_RATE_LIMIT_WAITING, (int)OrderGraphQlWriter.RATE_LIMIT_WAIT.TotalSeconds));
                }
                OrderGraphQlWriter.Wait(OrderGraphQlWriter.RATE_LIMIT_WAIT, _cancellation);
            }

            return true;
        }

        /// <summary>Builds one file of mutations for the given orders, sends it, and writes
        /// back what the server returned for each order</summary>
        private bool Stage(List<HeldOrder> orders, string mutation, Func<HeldOrder, string, string> failure)
        {
            // Orders already settled by an earlier step or round are left out of the file.
            List<HeldOrder> pending = orders.Where(order => order.Outcome == HeldOrderOutcome.Pending).ToList();
            if (pending.Count == 0)
            {
                return true;
            }

            // Checked before building the file, so after cancellation, or after a failure with
            // `StopAfterFailure` set, nothing more is sent.
            string stop = StopReason();
            if (stop != null)
            {
                pending.ForEach(order => order.NotSend(stop));
                return false;
            }

            var lines = pending.Select(order => new BulkLine(order.Variables, order)).ToList();
            // Spreads the lines so there are at most `MaxOperations` files, with a minimum of one
            // line per file. For example, 2500 lines with `MaxOperations` 10 gives 250 lines per
            // file.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
            _runner.Run(mutation, lines, _cancellation);

            foreach (BulkLine line in lines)
            {
                var order = (HeldOrder)line.Owner;
                // Cleared on every line so `RateLimited` only describes this pass. `Create` relies
                // on that to pick the orders to retry.
                order.RateLimited = null;
                if (line.Outcome == BulkLineOutcome.Applied)
                {
                    Written(order, (line.Payload?[ORDER_STEP]) as JObject);
                }
                else if (line.Outcome == BulkLineOutcome.NotSent)
                {
                    order.NotSend(line.Message);
                }
                else if (line.Outcome == BulkLineOutcome.Rejected && OrderGraphQlWriter.IsRateLimited(line.Payload))
                {
                    // A rate-limited rejection leaves the order Pending so `Create` can send it
                    // again. Rate-limited updates stay Pending too, and are applied at the end of
                    // the round.
                    order.RateLimited = OrderGraphQlWriter.Describe(line.UserErrors);
                }
                else
                {
                    // Prefers the server's user errors as the detail, and falls back to the line's
                    // message when none came back.
                    order.Fail(failure(order, line.UserErrors != null && line.UserErrors.Count > 0 ? OrderGraphQlWriter.Describe(line.UserErrors) : line.Message));
                }
            }
            return true;
        }

        private void Written(HeldOrder order, JObject written)
        {
            // Without a returned id the order cannot be written back or given metafields, so it
            // fails.
            string orderGid = (string)written?["id"];
            if (string.IsNullOrEmpty(orderGid))
            {
                order.Fail(ShopifyRsrc.ORDER_NO_ID_RETURNED);
                return;
            }

            // Records the order step and stores the returned id. For a new order, `SendMetafields`
            // then uses this id as the metafield owner.
            order.Sent(ORDER_STEP, orderGid);
            try
            {
                OrderGraphQlWriter.WriteBack(order.Transaction, order.Lines, order.IsUpdate, written,
                    _lineItems(written, orderGid));
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // A failure while writing back fails the order even though the server already
                // applied it. Out-of-memory errors are not caught here.
                order.Fail(ex.Message);
            }
        }

        /// <summary>One file of metafieldsSet for the pending orders of the round that carry
        /// metafields</summary>
        private bool SendMetafields(List<HeldOrder> round)
        {
            // Orders that failed or were skipped in the order step have no metafields sent.
            List<HeldOrder> orders = round.Where(order => order.Outcome == HeldOrderOutcome.Pending && order.Metafields.Count > 0).ToList();
            if (orders.Count == 0)
            {
                return true;
            }

            string stop = StopReason();
            if (stop != null)
            {
                orders.ForEach(order => order.NotSend(stop));
                return false;
            }

            var writes = orders.SelectMany(order => order.Metafields.Select(slot =>
                new MetafieldWrite(order.OrderGid, slot.Namespace, slot.Key, slot.Type, slot.Value, order))).ToList();
            _metafields.Run(writes);

            // Each order's metafield results are judged together: any real failure fails the
            // order.
            foreach (IGrouping<HeldOrder, MetafieldWrite> group in writes.GroupBy(write => (HeldOrder)write.Owner))
            {
                List<MetafieldWrite> failed = group.Where(write => write.Error != null).ToList();
                if (failed.Count == 0)
                {
                    group.Key.Sent(METAFIELD_STEP, group.Key.OrderGid);
                    continue;
                }

                string detail = string.Join(Environment.NewLine,
                    failed.Select(write => string.Format(ShopifyRsrc.METAFIELD_SLOT_WRITE_ERROR, ORDER_STEP,
                        write.Namespace, write.Key, write.OwnerId, write.Error)));
                // When every failure is only not-sent or cancelled, the order is marked not sent.
                // `NotSend` then adds that the order step was already sent.
                if (failed.All(write => write.Error == ShopifyRsrc.BULK_LINE_NOT_SENT || write.Error == ShopifyRsrc.BULK_LINE_CANCELLED))
                {
                    group.Key.NotSend(detail);
                }
                else
                {
                    group.Key.Fail(detail);
                }
            }
            // Returns true even when metafields failed. Only a stop detected before sending halts
            // the later rounds.
            return true;
        }

        private string StopReason()
        {
            // Cancellation is checked first, so its reason wins over the stop-after-failure
            // reason.
            if (_cancellation.IsCancellationRequested)
            {
                return ShopifyRsrc.BULK_LINE_CANCELLED;
            }
            return _settings.StopAfterFailure && _all.Any(order => order.Outcome == HeldOrderOutcome.Failed) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
        }

        private void Report(HeldOrder order)
        {
            switch (order.Outcome)
            {
                case HeldOrderOutcome.Applied:
                    _reporter.Applied(order.Transaction, order.IsUpdate);
                    break;
                case HeldOrderOutcome.Failed:
                    _reporter.Failed(order.Transaction, order.Message);
                    break;
                // Not-sent orders land here, as does any order whose outcome is still Pending.
                default:
                    _reporter.NotSent(order.Transaction, order.Message);
                    break;
            }
        }
    }

    internal sealed class HeldOrder
    {
        /// <summary>
        /// Lists the steps the server already applied, so a later not-sent message can say what was
        /// partly written.
        /// </summary>
        private readonly List<string> _sentSteps = new List<string>();

        internal HeldOrder(OrderRecord record)
        {
            Transaction = record.Transaction;
            Lines = record.Lines;
            Metafields = record.Metafields;
            OrderId = record.OrderId;
            OrderGid = record.OrderGid;
            IsUpdate = record.IsUpdate;
            // The mutation variables are serialized once, compactly, when the order is held, and
            // each bulk line reuses them.
            Variables = (record.IsUpdate ? OrderGraphQlWriter.UpdateVariables(record) : OrderGraphQlWriter.CreateVariables(record)).ToString(Newtonsoft.Json.Formatting.None);
        }

        internal Transaction Transaction { get; }
        internal IReadOnlyList<Transaction> Lines { get; }
        internal IReadOnlyList<MetafieldSlot> Metafields { get; }
        internal string OrderId { get; }
        internal string OrderGid { get; private set; }
        internal bool IsUpdate { get; }
        internal string Variables { get; }
        internal string RateLimited { get; set; }
        internal HeldOrderOutcome Outcome { get; private set; }
        internal string Message { get; private set; }

        internal void Sent(string step, string orderGid)
        {
            _sentSteps.Add(step);
            // Replaces the id with the one the server returned, which gives a new order its id.
            OrderGid = orderGid;
        }

        internal void Apply()
        {
            // Sets Applied without the Pending check. `Send` only calls it on Pending orders.
            Outcome = HeldOrderOutcome.Applied;
        }

        internal void Fail(string message)
        {
            Settle(HeldOrderOutcome.Failed, message);
        }

        internal void NotSend(string message)
        {
            // Names each sent step once, however many times it was recorded.
            Settle(HeldOrderOutcome.NotSent, _sentSteps.Count == 0 ? message : message + " " + string.Format(ShopifyRsrc.BULK_RECORD_PART_SENT, string.Join(", ", _sentSteps.Distinct())));
        }

        private void Settle(HeldOrderOutcome outcome, string message)
        {
            // The first settled outcome and message are kept, and any later one is ignored.
            if (Outcome == HeldOrderOutcome.Pending)
            {
                Outcome = outcome;
                Message = message;
            }
        }
    }
}
