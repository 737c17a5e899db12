using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // The OrderCancels, Fulfillments and Transactions jobs (examples/ConnectorRun/jobs), and the rules they rest on.
    public class CancelFulfillmentTransactionTests
    {
        /// <summary>
        /// CallerFilePath makes here the path of this source file at compile time; going up two
        /// directories from its folder reaches the folder that holds examples, whatever the working
        /// directory is.
        /// </summary>
        static string Job(string name, [CallerFilePath] string here = null) =>
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "..", "examples", "ConnectorRun", "jobs", name + ".json"));

        static StandIn Seeded(string extra = null)
        {
            var s = new StandIn();
            s.Seed(Job("orders-cft-seed"));
            if (extra != null) s.Seed(extra);
            return s;
        }

        static string Push(StandIn s, string import, params string[] records) =>
            s.Run("{ \"direction\": \"push\", \"import\": \"" + import + "\", \"records\": [" + string.Join(",", records) + "] }");

        static JObject Order(StandIn s, long n) => s.Server.Store.Get("Order", n);

        [Fact]
        public void FulfillmentsJobFulfilsPerLocationAndWritesTheIdBack()
        {
            using (var s = Seeded())
            {
                string output = s.Run(Job("push-fulfillments"));

                Assert.Contains("Fulfillment: id=1, order_id=1001, notify_customer=false", output);
                Assert.Contains("Fulfillment: id=2, order_id=1002", output);
                Assert.Contains("error: Fulfillment: ShopifyException: Line item 999 of Shopify order 1001 has nothing left to fulfil.", output);
                // Each fulfillment becomes "location=quantity of its first line": order 1002 is
                // split into 1 item at location 1 and 2 at location 2.
                var split = Order(s, 1002)["fulfillments"].Select(f => (string)f["locationId"] + "=" + f["fulfillmentLineItems"][0]["quantity"]);
                Assert.Equal(new[] { "gid://shopify/Location/1=1", "gid://shopify/Location/2=2" }, split);
                var first = Order(s, 1001)["fulfillments"].Single();
                Assert.Equal(new[] { "T1", "T2" }, first["trackingInfo"].Select(t => (string)t["number"]));
                // After the job, the first fulfillment order of 1001 has 1 left on its first line
                // and 0 on its second.
                Assert.Equal(new[] { 1, 0 }, Order(s, 1001)["fulfillmentOrders"][0]["lineItems"].Select(l => (int)l["remainingQuantity"]));
            }
        }

        [Fact]
        public void TransactionsJobCapturesVoidsPaysAndRefunds()
        {
            using (var s = Seeded())
            {
                string output = s.Run(Job("push-transactions"));

                Assert.Contains("Transaction: id=5, order_id=1001, kind=capture, amount=20.00, parent_id=1, status=success", output);
                Assert.Contains("Transaction: id=6, order_id=1004, kind=void, amount=10.00, parent_id=4, status=success", output);
                Assert.Contains("Transaction: id=7, order_id=1003, kind=sale, amount=20.00, gateway=cash, status=success", output);
                Assert.Contains("Transaction: id=8, order_id=1002, kind=refund, amount=15.00, parent_id=2, note=damaged, status=success", output);
                Assert.Contains("error: Transaction: ShopifyException: Shopify order 1003 has no authorization left to capture.", output);
                // Four records are inserted and the capture on 1003 is refused.
                Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("inserted:")));
                Assert.Equal("damaged", (string)Order(s, 1002)["refunds"].Single()["note"]);
                // The store keeps the enum spelling SALE, while the connector's output shows
                // kind=sale.
                Assert.Equal(new[] { "SALE:20.00:cash" }, Order(s, 1003)["transactions"].Select(t => t["kind"] + ":" + t["amount"] + ":" + t["gateway"]));
            }
        }

        [Fact]
        public void OrderCancelsJobCancelsAndStampsTheCancelledDate()
        {
            using (var s = Seeded())
            {
                string output = s.Run(Job("push-order-cancels"));

                // The pattern stops at 20, the start of the year, so any cancelled date written
                // back will match.
                Assert.Matches("OrderCancel: order_id=1005, .*staff_note=asked by phone, cancelled_at=20", output);
                Assert.Matches("OrderCancel: order_id=1006, email=false, cancelled_at=20", output);
                Assert.Contains("error: OrderCancel: ShopifyException: 'bored' is not a valid value for Reason", output);
                Assert.Equal("CUSTOMER", (string)Order(s, 1005)["cancelReason"]);
                Assert.NotNull(Order(s, 1006)["cancelledAt"]);
                // Order 1003 is not cancelled by this job.
                Assert.Null(Order(s, 1003)["cancelledAt"]);
            }
        }

        // The three jobs with use_bulk_operations=true: the same results, over bulk operations (the fulfillment orders
        // read by a bulk query), refusals reported per record.
        [Fact]
        public void BulkModeJobsGiveTheSameResults()
        {
            using (var s = Seeded())
            {
                var requests = new List<string>();
                // Log receives every request line the server handles, so the test can count
                // downloads of bulk results.
                s.Server.Log = requests.Add;
                string output = s.Run(Job("push-fulfillments-bulk")) + s.Run(Job("push-transactions-bulk")) + s.Run(Job("push-order-cancels-bulk"));

                Assert.Contains("Fulfillment: id=2, order_id=1002, message=two parcels", output);
                // In bulk mode a refusal is reported as ShopifyBulk instead of ShopifyException,
                // with the same text.
                Assert.Contains("error: Fulfillment: ShopifyBulk: Line item 999 of Shopify order 1001 has nothing left to fulfil.", output);
                Assert.Contains("Transaction: id=6, order_id=1004, kind=void, amount=10.00, parent_id=4, status=success", output);
                Assert.Contains("Transaction: id=8, order_id=1002, kind=refund, amount=15.00, parent_id=2, note=damaged", output);
                Assert.Contains("error: Transaction: ShopifyBulk: Shopify order 1003 has no authorization left to capture.", output);
                Assert.Matches("OrderCancel: order_id=1006, email=false, cancelled_at=20", output);
                // The three outputs are joined, so this total is 2 fulfillments, 4 transactions
                // and 2 cancels, the same as the three non-bulk runs.
                Assert.Equal(8, output.Split('\n').Count(l => l.StartsWith("inserted:")));
                Assert.Equal(2, Order(s, 1002)["fulfillments"].Count());
                Assert.NotNull(Order(s, 1005)["cancelledAt"]);
                // 1 bulk query and 1 mutation for fulfillments, one mutation per kind for transactions, 1 for cancels: each result read
                Assert.Equal(7, requests.Count(r => r.StartsWith("GET /bulk-results/")));
            }
        }

        // Planning per fulfillment order: a location restricts the fulfillment orders, a line asking more than is left
        // there is refused, a record without lines fulfils what is left, and then nothing is left.
        [Fact]
        public void FulfillmentPlanningRestrictsToTheLocationAndRefusesWhatIsNotLeft()
        {
            using (var s = Seeded())
            {
                string output = Push(s, "Fulfillments",
                    "{ \"record\": \"Fulfillment\", \"fields\": { \"order_id\": \"1002\", \"location_id\": \"2\" }, \"children\": [ { \"record\": \"LineItems\", \"fields\": { \"id\": \"3\", \"quantity\": \"3\" } } ] }",
                    "{ \"record\": \"Fulfillment\", \"fields\": { \"order_id\": \"1002\", \"location_id\": \"2\" } }",
                    "{ \"record\": \"Fulfillment\", \"fields\": { \"order_id\": \"1002\", \"location_id\": \"2\" } }",
                    "{ \"record\": \"Fulfillment\", \"fields\": { \"order_id\": \"9999\" } }");

                Assert.Contains("Line item 3 of Shopify order 1002 has only 2 left to fulfil at location 2, but 3 were asked.", output);
                Assert.Contains("Fulfillment: id=1, order_id=1002, location_id=2", output);
                Assert.Contains("Shopify order 1002 has nothing left to fulfil at location 2.", output);
                Assert.Contains("Shopify order 9999 was not found.", output);
                // The location 1 fulfillment order still has 1 left; the location 2 one is down to
                // 0.
                Assert.Equal(new[] { 1, 0 }, Order(s, 1002)["fulfillmentOrders"].Select(fo => (int)fo["lineItems"][0]["remainingQuantity"]));
            }
        }

        // A refund without a parent takes the first successful sale or capture with enough left; a void or capture
        // without a parent takes the open authorization; the payment details of the recorded transaction come back.
        [Fact]
        public void ParentTransactionIsFoundFromTheOrder()
        {
            // Order 1010 has a cash sale of 10.00 (id 30) and a card authorization of 30.00 (id
            // 31) whose paymentDetails should come back on the capture.
            const string seed = @"{ ""Order"": [ { ""id"": 1010, ""currencyCode"": ""GBP"", ""transactions"": [
                { ""id"": ""gid://shopify/OrderTransaction/30"", ""kind"": ""SALE"", ""status"": ""SUCCESS"", ""gateway"": ""cash"", ""amount"": ""10.00"" },
                { ""id"": ""gid://shopify/OrderTransaction/31"", ""kind"": ""AUTHORIZATION"", ""status"": ""SUCCESS"", ""gateway"": ""bogus"", ""amount"": ""30.00"",
                  ""paymentDetails"": { ""__typename"": ""CardPaymentDetails"", ""company"": ""Visa"", ""bin"": ""424242"" } } ] } ] }";
            using (var s = Seeded(seed))
            {
                // Traced in order: capture 30 takes authorization 31 and becomes transaction 32.
                // Refund 20 skips sale 30, which has only 10, and takes capture 32. Refund 50
                // finds no transaction with enough left. The void finds the authorization fully
                // captured. Refund 20 on parent 30 is over its 10.00.
                string output = Push(s, "Transactions",
                    "{ \"record\": \"Transaction\", \"fields\": { \"order_id\": \"1010\", \"kind\": \"capture\", \"amount\": \"30\" } }",
                    "{ \"record\": \"Transaction\", \"fields\": { \"order_id\": \"1010\", \"kind\": \"refund\", \"amount\": \"20\" } }",
                    "{ \"record\": \"Transaction\", \"fields\": { \"order_id\": \"1010\", \"kind\": \"refund\", \"amount\": \"50\" } }",
                    "{ \"record\": \"Transaction\", \"fields\": { \"order_id\": \"1010\", \"kind\": \"void\" } }",
                    "{ \"record\": \"Transaction\", \"fields\": { \"order_id\": \"1010\", \"kind\": \"refund\", \"amount\": \"20\", \"parent_id\": \"30\" } }");

                Assert.Matches("order_id=1010, kind=capture, amount=30, parent_id=31, .*payment_credit_card_bin=424242, payment_credit_card_company=Visa", output);
                Assert.Matches("id=\\d+, order_id=1010, kind=refund, amount=20, parent_id=32, status=success", output);
                Assert.Contains("Shopify order 1010 has no transaction that can refund 50.", output);
                Assert.Contains("Shopify order 1010 has no authorization left to void.", output);
                Assert.Contains("Amount 20 is more than the 10.00 left to refund", output);
                // Only the capture and the first refund are inserted.
                Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("inserted:")));
            }
        }

        // The cancellation job is polled, a wait between polls, until it is done; a job never done passes the record on
        // without a date after JOB_POLLS polls; orderCancelUserErrors refuse the record.
        [Fact]
        public void CancelJobIsPolledUntilDone()
        {
            // Wait is static and shared with other tests, so it is saved here and restored in
            // finally.
            var wait = CancelOrderWriter.Wait;
            int waits = 0, polls = 0, doneAfter = 3;
            CancelOrderWriter.Wait = (delay, token) => waits++;
            try
            {
                using (var s = Seeded())
                {
                    // Replaces the job query: each poll counts itself and reports done from the
                    // third poll on, which gives 3 polls and 2 waits.
                    s.Server.GraphQL.Query("job", c => new JObject { ["id"] = c.Str("id"), ["done"] = ++polls >= doneAfter });
                    string output = Push(s, "OrderCancels", "{ \"record\": \"OrderCancel\", \"fields\": { \"order_id\": \"1005\" } }");
                    Assert.Equal(new[] { 3, 2 }, new[] { polls, waits });
                    Assert.Matches("order_id=1005, cancelled_at=20", output);

                    // A job that is never done: the record is passed on after JOB_POLLS polls with
                    // no date.
                    polls = waits = 0; doneAfter = int.MaxValue;
                    output = Push(s, "OrderCancels", "{ \"record\": \"OrderCancel\", \"fields\": { \"order_id\": \"1006\" } }",
                        "{ \"record\": \"OrderCancel\", \"fields\": { \"order_id\": \"1005\" } }");
                    // The count equals JOB_POLLS exactly, so the 1005 record, refused because the
                    // first push already cancelled it, adds no poll.
                    Assert.Equal(CancelOrderWriter.JOB_POLLS, polls);
                    // Removing "\r" makes line ends the same on every platform, so the test can
                    // check that the 1006 line ends right after order_id, with no cancelled_at.
                    Assert.Contains("OrderCancel: order_id=1006\n", output.Replace("\r", ""));
                    Assert.Contains("inserted: OrderCancel", output);
                    Assert.Contains("Shopify order 1005 could not be cancelled:" + Environment.NewLine + "Order has already been cancelled", output);
                }
            }
            finally
            {
                CancelOrderWriter.Wait = wait;
            }
        }
    }
}
