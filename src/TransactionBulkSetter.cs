using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    using static ShopifyRsrc;

    // The transaction engine: take every held transaction of the file, split them into
    // rounds, plan each round, stage each mutation kind as its own bulk operation, and
    // report each transaction's own outcome.
    internal sealed class TransactionBulkSetter
    {
        // Reads each order's currency, its transactions and its capturable transactions,
        // which the planner needs to build a request.
        internal const string ORDERS_TRANSACTIONS =
            "query ordersTransactions($ids: [ID!]!) { nodes(ids: $ids) { ... on Order { id currencyCode" +
            " transactions(first: 250) { id kind status gateway" +
            " maximumRefundableV2 { amount } }" +
            " capturable: transactions(first: 250, capturable: true) { id gateway } } } }";

        // Orders per lookup round trip.
        private const int ORDERS_A_READ = 50;

        // One staged mutation per kind, in stage order: capture, void, manual payment, refund.
        private static readonly string[] MUTATIONS =
        {
            "mutation orderCapture($input: OrderCaptureInput!) { orderCapture(input: $input) { transaction { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } userErrors { field message } } }",
            "mutation transactionVoid($parentTransactionId: ID!) { transactionVoid(parentTransactionId: $parentTransactionId) { transaction { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } userErrors { code field message } } }",
            "mutation orderCreateManualPayment($id: ID!, $amount: MoneyInput, $paymentMethodName: String, $processedAt: DateTime) { orderCreateManualPayment(id: $id, amount: $amount, paymentMethodName: $paymentMethodName, processedAt: $processedAt) { order { transactions(first: 250) { createdAt id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } } userErrors { code field message } } }",
            "mutation refundCreate($input: RefundInput!, $idempotencyKey: String!) { refundCreate(input: $input) @idempotent(key: $idempotencyKey) { refund { transactions(first: 10) { nodes { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } } } userErrors { field message } } }"
        };

        private readonly BulkMutationRunner _runner;
        private readonly BulkRunSettings _settings;
        private readonly BulkRecordReporter _reporter;
        private readonly Func<string, string> _postGraphQL;
        private readonly CancellationToken _cancellation;

        private IReadOnlyList<HeldTransaction> _all;

        public TransactionBulkSetter(BulkOperationClient client,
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

        // Runs the engine. When a round is not sent, its pending transactions and every later round are marked not sent.
        internal void Run(IReadOnlyList<HeldTransaction> held)
        {
            _all = held;

            // Example: held transactions on orders A, A, B, A give rounds [A1, B], [A2], [A3].
            var rounds = Rounds(held);
            for (var i = 0; i < rounds.Count; i++)
            {
                // Send returns false only when StopReason has a reason to stop, not because some
                // lines failed.
                if (!Send(rounds[i]))
                {
                    // NotSend settles only pending transactions, so anything already applied or
                    // failed in round i keeps its outcome. A cancellation keeps its own reason;
                    // any other stop uses BULK_LINE_NOT_SENT.
                    rounds.Skip(i).SelectMany(round => round)
                          .ToList().ForEach(transaction => transaction.NotSend(StopReason() ?? BULK_LINE_NOT_SENT));
                    break;
                }
            }

            // Every held transaction is reported in input order, including those never planned or
            // sent.
            foreach (var transaction in held)
                Report(transaction);

            // Outcomes are reported before the cancellation is thrown, but Finish is then skipped.
            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        // Rounds: a transaction goes into the round after every earlier transaction on the
        // same order, so transactions on one order are sent serially.
        private static List<List<HeldTransaction>> Rounds(IEnumerable<HeldTransaction> transactions)
        {
            var depth = new Dictionary<string, int>();
            var rounds = new List<List<HeldTransaction>>();
            foreach (var transaction in transactions)
            {
                // An order not yet seen leaves taken at 0. Because depth grows by one per
                // transaction, taken never exceeds rounds.Count, so adding at most one round per
                // step is enough.
                depth.TryGetValue(transaction.Record.OrderGid, out var taken);
                depth[transaction.Record.OrderGid] = taken + 1;
                if (taken == rounds.Count)
                    rounds.Add(new List<HeldTransaction>());
                rounds[taken].Add(transaction);
            }

            return rounds;
        }

        // Sends one round, one bulk operation per mutation kind.
        private bool Send(List<HeldTransaction> round)
        {
            // This check runs before any order lookup, so a stopped run issues no reads.
            var stop = StopReason();
            if (stop != null)
            {
                round.ForEach(transaction => transaction.NotSend(stop));
                return false;
            }

            var needsOrder = round.Where(transaction => transaction.Record.NeedsOrder)
                                  .Select(transaction => transaction.Record).ToList();
            var orders = ReadOrders(needsOrder);

            // Plan everything first: a transaction that cannot be built is failed HERE, so it
            // never enters a file and can never disturb its round-mates.
            Plan(round, orders);

            // Kinds are staged in MUTATIONS order, and a false from any stage halts the rest of
            // the round.
            foreach (var mutation in MUTATIONS)
                if (!Stage(round.Where(transaction => transaction.Request?.Mutation == mutation).ToList(), mutation))
                    return false;

            return true;
        }

        // The orders' own transaction lists, one nodes read per batch of orders.
        //
        // A failed read records the error against each order of its batch rather than
        // throwing, so Plan fails those orders' transactions and the rest proceed.
        private Dictionary<string, JObject> ReadOrders(List<TransactionRecord> records)
        {
            var result = new Dictionary<string, JObject>();
            // Distinct means an order shared by several transactions is read only once.
            var orderIds = records.Select(record => record.OrderGid).Distinct().ToList();
            // Example: 120 orders give three reads of 50, 50 and 20.
            for (var start = 0; start < orderIds.Count; start += ORDERS_A_READ)
            {
                var batch = orderIds.Skip(start).Take(ORDERS_A_READ).ToList();
                try
                {
                    var response = _postGraphQL(new JObject
                    {
                        ["query"] = ORDERS_TRANSACTIONS,
                        ["variables"] = new JObject { ["ids"] = new JArray(batch) }
                    }.ToString(Formatting.None));
                    var document = JObject.Parse(response);
                    // Top-level GraphQL errors fail the whole batch through the catch below.
                    if (document["errors"] is JArray errors && errors.Count > 0)
                        throw new ShopifyGraphQLException(CustomerGraphQlWriter.Describe(errors));

                    // A missing nodes array, or a null entry for an unknown id, adds nothing, so
                    // Plan later reports that order as not found.
                    foreach (var node in ((document.SelectToken("data.nodes") as JArray)
                                          ?? new JArray()).OfType<JObject>())
                        result[(string)node["id"]] = node;
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    // The readError marker is what Plan checks to tell a failed lookup from a
                    // missing order.
                    foreach (var orderId in batch)
                        result[orderId] = new JObject { ["readError"] = ex.Message };
                }
            }

            return result;
        }

        // Planning: builds each pending transaction's request from its record and, where
        // needed, its order. A missing or unreadable order, or a request that cannot be
        // built, fails the transaction.
        private static void Plan(List<HeldTransaction> round, Dictionary<string, JObject> orders)
        {
            // Only pending transactions are planned; anything already settled keeps its outcome.
            foreach (var transaction in round.Where(transaction => transaction.Outcome == HeldOrderOutcome.Pending))
            {
                var record = transaction.Record;
                JObject order = null;
                if (record.NeedsOrder)
                {
                    if (!orders.TryGetValue(record.OrderGid, out order) || order == null)
                    {
                        transaction.Fail(string.Format(TRANSACTION_ORDER_NOT_FOUND, record.OrderId));
                        continue;
                    }
                    if (order["readError"] != null)
                    {
                        transaction.Fail(string.Format(TRANSACTION_LOOKUP_ERROR, record.OrderId,
                                                       Environment.NewLine, (string)order["readError"]));
                        continue;
                    }
                }

                // Only ShopifyException fails a single transaction; any other exception escapes
                // Send and Run.
                try
                {
                    transaction.Request = TransactionRequest.Plan(record, order);
                }
                catch (ShopifyException ex)
                {
                    transaction.Fail(ex.Message);
                }
            }
        }

        // Stages one mutation kind as a bulk operation and settles each transaction from
        // its line's outcome.
        private bool Stage(List<HeldTransaction> transactions, string mutation)
        {
            // Failed plans are left out here, so they never become lines.
            var held = transactions.Where(transaction => transaction.Outcome == HeldOrderOutcome.Pending).ToList();
            // A kind with no pending transactions starts no bulk operation and never stops the
            // round.
            if (held.Count == 0)
                return true;

            // This check is repeated per kind, so a failure in an earlier kind, or a plan failure
            // in this round, stops later kinds when StopAfterFailure is set.
            var stop = StopReason();
            if (stop != null)
            {
                held.ForEach(transaction => transaction.NotSend(stop));
                return false;
            }

            var lines = held.Select(transaction => new BulkLine(transaction.Request.Variables, transaction)).ToList();
            // Lines per file is ceil(lines / MaxOperations), at least 1, so MaxOperations must be
            // positive. Example: 230 lines with MaxOperations 100 give 3 lines per file, which is
            // 77 files.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
            _runner.Run(mutation, lines, _cancellation);

            foreach (var line in lines)
            {
                var transaction = (HeldTransaction)line.Owner;
                var record = transaction.Record;
                if (line.Outcome == BulkLineOutcome.Applied)
                {
                    try
                    {
                        // WriteBack throws when nothing usable came back. The transaction then
                        // fails instead of being applied.
                        TransactionGraphQlWriter.WriteBack(record, transaction.Request,
                                                           transaction.Request.Recorded(line.Payload));
                        transaction.Apply();
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                        transaction.Fail(ex.Message);
                    }
                }
                else if (line.Outcome == BulkLineOutcome.NotSent)
                {
                    transaction.NotSend(line.Message);
                }
                else
                {
                    // User errors take precedence over the line's own message.
                    var detail = line.UserErrors != null && line.UserErrors.Count > 0
                        ? CustomerGraphQlWriter.Describe(line.UserErrors) : line.Message;
                    transaction.Fail(string.Format(TRANSACTION_ERROR,
                                                   record.Kind.ToLowerInvariant(), record.OrderId,
                                                   Environment.NewLine, detail));
                }
            }

            // Failed lines still return true; whether to stop is decided by StopReason at the next
            // stage or round.
            return true;
        }

        // The reason to stop sending: a requested cancellation, or any failure when
        // StopAfterFailure is set. Null to carry on.
        private string StopReason()
        {
            if (_cancellation.IsCancellationRequested)
                return BULK_LINE_CANCELLED;

            // This scans every held transaction in all rounds, so a failure anywhere, including a
            // plan failure, stops all later sending.
            return _settings.StopAfterFailure
                   && _all.Any(transaction => transaction.Outcome == HeldOrderOutcome.Failed) ? BULK_LINE_NOT_SENT : null;
        }

        // Each record takes the outcome of the transaction that owns it.
        private void Report(HeldTransaction transaction)
        {
            switch (transaction.Outcome)
            {
                case HeldOrderOutcome.Applied: _reporter.Applied(transaction.Record.Transaction, false); break;
                case HeldOrderOutcome.Failed: _reporter.Failed(transaction.Record.Transaction, transaction.Message); break;
                // This covers NotSent and any transaction still pending.
                default: _reporter.NotSent(transaction.Record.Transaction, transaction.Message); break;
            }
        }
    }

    // One source transaction as the engine sees it: the parsed values, then - once planned -
    // the request, then the outcome that owns every one of its records.
    internal sealed class HeldTransaction
    {
        internal HeldTransaction(TransactionRecord record)
        {
            Record = record;
        }

        internal TransactionRecord Record { get; }
        internal TransactionRequest Request { get; set; }
        internal HeldOrderOutcome Outcome { get; private set; }
        internal string Message { get; private set; }

        /// <summary>
        /// Apply bypasses Settle and is reached only for pending transactions.
        /// </summary>
        internal void Apply()
        {
            Outcome = HeldOrderOutcome.Applied;
        }

        internal void Fail(string message)
        {
            Settle(HeldOrderOutcome.Failed, message);
        }

        internal void NotSend(string message)
        {
            Settle(HeldOrderOutcome.NotSent, message);
        }

        private void Settle(HeldOrderOutcome outcome, string message)
        {
            // The first settled outcome wins; later Fail or NotSend calls are ignored.
            if (Outcome != HeldOrderOutcome.Pending)
                return;
            Outcome = outcome;
            Message = message;
        }
    }
}
