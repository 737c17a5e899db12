using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using ShopifyStandIn;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // Orders (OrderGraphQlWriter, OrderRecord, OrderBulkSetter) and order edits (OrderEditWriter) against the stand-in.
    // Collection: the tests replace OrderGraphQlWriter.Wait, so they do not run alongside each other.
    [Collection("OrderWait")]
    public class OrderTests
    {
        /// <summary>
        /// Order 900 already holds one Scarf line at 20.00 GBP. The edit tests build on that line,
        /// and the created orders take the GBP currency it sets.
        /// </summary>
        const string SEED = @"{ 'Product': [{ 'id': 7, 'title': 'Hat', 'variants': [{ 'id': 'gid://shopify/ProductVariant/3', 'title': 'Red', 'price': '12.50' }] }],
            'Customer': [{ 'id': 5, 'email': 'ann@example.com' }],
            'Order': [{ 'id': 900, 'name': '#1900', 'currencyCode': 'GBP', 'lineItems': [{ 'id': 'gid://shopify/LineItem/90', 'title': 'Scarf', 'quantity': 1,
                'originalUnitPriceSet': { 'shopMoney': { 'amount': '20.00', 'currencyCode': 'GBP' } } }] }] }";

        /// <summary>
        /// Builds a push job around the given record list. A bulk run sends testMode false and any
        /// other run sends true. The update operation defaults to Sync, which both inserts and
        /// updates.
        /// </summary>
        static string Push(StandIn s, string import, string records, string updateOperation = "Sync", bool bulk = false) =>
            s.Run("{ 'direction': 'push', 'import': '" + import + "', 'updateOperation': '" + updateOperation + "', 'testMode': " + (bulk ? "false" : "true") + ", 'records': [" + records + "] }");

        static StandIn Seeded()
        {
            var s = new StandIn();
            s.Seed(SEED);
            return s;
        }

        static JObject Order(StandIn s, int n) => s.Server.Store.Get("gid://shopify/Order/" + n);
        /// <summary>
        /// Returns the value of the first metafield owned by the order with that key, or null when
        /// none exists, through the null-conditional index.
        /// </summary>
        static string Metafield(StandIn s, int n, string key) => (string)s.Server.Store.All("Metafield")
            .FirstOrDefault(m => (string)m["ownerId"] == "gid://shopify/Order/" + n && (string)m["key"] == key)?["value"];

        /// <summary>
        /// Four orders. The first is a full order with a variant line carrying a tax line, a custom
        /// line, a transaction, shipping and a metafield child. The second sets its currency and
        /// metafield through flat fields. The third has no line items and must be refused. The
        /// fourth updates order 900 by id.
        /// </summary>
        const string ORDERS =
            @"{ 'record': 'Order', 'fields': { 'email': 'bob@example.com', 'Customer_id': '5', 'processed_at': '2026-12-01T10:30:00', 'financial_status': 'paid' },
                'children': [ { 'record': 'LineItems', 'fields': { 'variant_id': '3', 'quantity': '2', 'price': '12.50' },
                                'children': [ { 'record': 'LineItemTaxLines', 'fields': { 'title': 'VAT', 'rate': '0.2', 'price': '5' } } ] },
                              { 'record': 'LineItems', 'fields': { 'title': 'Wrap', 'quantity': '1', 'price': '3' } },
                              { 'record': 'Transactions', 'fields': { 'amount': '28', 'kind': 'sale' } },
                              { 'record': 'ShippingLines', 'fields': { 'title': 'Standard', 'price': '4.95' } },
                              { 'record': 'OrderMetafields', 'fields': { 'namespace': 'erp', 'key': 'ref', 'type': 'single_line_text_field', 'value': 'SO-1' } } ] },
              { 'record': 'Order', 'fields': { 'currency': 'eur', 'metafield_1_key': 'ref', 'metafield_1_type': 'single_line_text_field', 'metafield_1_value': 'SO-2' },
                'children': [ { 'record': 'LineItems', 'fields': { 'title': 'Gloves', 'quantity': '3', 'price': '9.99' } } ] },
              { 'record': 'Order', 'fields': { 'email': 'nolines@example.com' } },
              { 'record': 'Order', 'fields': { 'id': '900', 'note': 'Call first' } }";

        /// <summary>
        /// Shared by the direct and bulk tests, so both modes must leave identical output and store
        /// contents.
        /// </summary>
        static void AssertOrdersLanded(StandIn s, string output)
        {
            // The first new order takes id 901 and the next name after the seeded #1900, and the
            // written-back line shows them.
            Assert.Contains("Order: id=901, name=#1901, email=bob@example.com", output);
            // The totals trace as 2 × 12.50 + 1 × 3 = 28.00 for the lines. Adding the 5 VAT and
            // 4.95 shipping gives 37.95.
            Assert.Contains("total_price=37.95, total_tax=5.00, total_weight=0, total_line_items_price=28.00, Customer_id=5", output);
            Assert.Contains("LineItems: id=91, quantity=2", output);
            Assert.Contains("LineItems: id=92, title=Wrap", output);
            Assert.Contains("Order: id=902", output);
            Assert.Contains("Order: id=900, name=#1900, note=Call first", output);
            // The order without line items is refused with a two-line message, with
            // Environment.NewLine between the summary and Shopify's field error.
            Assert.Contains("The Shopify order could not be created:" + Environment.NewLine + "Line items can't be blank (order.lineItems)", output);
            var first = Order(s, 901);
            // The processed_at value is stored exactly as given, with no offset added, because the
            // input carries none.
            Assert.Equal("2026-12-01T10:30:00", (string)first["processedAt"]);
            Assert.Equal("GBP", (string)first.SelectToken("lineItems[0].originalUnitPriceSet.shopMoney.currencyCode"));
            Assert.Equal("VAT", (string)first.SelectToken("lineItems[0].taxLines[0].title"));
            // The lower-case transaction kind is stored in upper case.
            Assert.Equal("SALE", (string)first.SelectToken("transactions[0].kind"));
            Assert.Equal("SO-1", Metafield(s, 901, "ref"));
            // The lower-case eur currency on the second order is stored upper-cased on its custom
            // line's price.
            Assert.Equal("EUR", (string)Order(s, 902).SelectToken("lineItems[0].originalUnitPriceSet.shopMoney.currencyCode"));
            Assert.Equal("SO-2", Metafield(s, 902, "ref"));
            Assert.Equal("Call first", (string)Order(s, 900)["note"]);
            // The refused third order never reaches the store, so no 903 exists.
            Assert.Null(Order(s, 903));
        }

        [Fact]
        public void OrdersJobCreatesAndUpdatesOrdersAndWritesBackTheirIds()
        {
            using (var s = Seeded())
                AssertOrdersLanded(s, Push(s, "Orders", ORDERS));
        }

        [Fact]
        public void OrdersJobInBulkModeHoldsTheOrdersAndWritesThemAtTheEnd()
        {
            // Only the order-level fields blocks start with email, currency or id, so all four
            // orders, including the one without lines, are flagged for bulk operations while their
            // children are not.
            string orders = ORDERS.Replace("'fields': { 'email'", "'fields': { 'use_bulk_operations': 'true', 'email'")
                .Replace("'fields': { 'currency'", "'fields': { 'use_bulk_operations': 'true', 'currency'").Replace("'fields': { 'id'", "'fields': { 'use_bulk_operations': 'true', 'id'");
            using (var s = Seeded())
                AssertOrdersLanded(s, Push(s, "Orders", orders, bulk: true));

            // Stopping after the refused create: the orders created in that round are reported with what was applied
            using (var s = Seeded())
            {
                var output = new System.IO.StringWriter();
                // With errorAction Stop the run throws once the line-less order is refused. The
                // writer passed to Run still receives what was printed up to that point.
                Assert.ThrowsAny<Exception>(() => s.Run("{ 'direction': 'push', 'import': 'Orders', 'updateOperation': 'Sync', 'errorAction': 'Stop', 'testMode': false, 'records': [" + orders + "] }", output));
                Assert.Contains("Order: id=901, name=#1901", output.ToString());
                // Exactly two records carry the not-sent error that lists the order step already
                // applied in Shopify.
                Assert.Equal(2, output.ToString().Split('\n').Count(line => line.StartsWith("error: Order: ShopifyBulk: Not sent: the bulk run stopped after an earlier record failed. These steps had already been applied in Shopify: order.")));
                // The update of order 900 comes after the refused record, so its note is never
                // written.
                Assert.Null(Order(s, 900)["note"]);
            }
        }

        [Fact]
        public void OrderRecordRefusesMissingOrInvalidValuesAndKeysTheUpdateOperationDoesNotAllow()
        {
            using (var s = Seeded())
            {
                // Run with Insert, so the update of existing order 900 is refused as well as the
                // four invalid new orders.
                string output = Push(s, "Orders",
                    @"{ 'record': 'Order', 'fields': { }, 'children': [ { 'record': 'LineItems', 'fields': { 'title': 'No quantity' } } ] },
                      { 'record': 'Order', 'fields': { 'financial_status': 'half paid' }, 'children': [ { 'record': 'LineItems', 'fields': { 'title': 'A', 'quantity': '1' } } ] },
                      { 'record': 'Order', 'fields': { 'processed_at': 'yesterday' }, 'children': [ { 'record': 'LineItems', 'fields': { 'title': 'A', 'quantity': '1' } } ] },
                      { 'record': 'Order', 'fields': { }, 'children': [ { 'record': 'ShippingLines', 'fields': { 'title': 'Free' } } ] },
                      { 'record': 'Order', 'fields': { 'id': '900', 'note': 'x' } }", "Insert");
                Assert.Contains("Quantity is required on line item 1.", output);
                Assert.Contains("'half paid' is not a valid value for Financial Status; use one of: pending, authorized,", output);
                Assert.Contains("'yesterday' is not a valid value for Processed At.", output);
                Assert.Contains("Price is required on shipping line 1.", output);
                // An id that already exists counts as an update, which Insert does not allow.
                Assert.Contains("Shopify order 900 already exists, and the update operation does not allow updates.", output);
                // The reverse case: under Update, an order without an id would need a create and
                // is refused.
                Assert.Contains("The order has no id, and the update operation does not allow new orders to be created.",
                    Push(s, "Orders", "{ 'record': 'Order', 'fields': { }, 'children': [ { 'record': 'LineItems', 'fields': { 'title': 'A', 'quantity': '1' } } ] }", "Update"));
                // None of the refused records reached the store: no order was created and 900 kept
                // its empty note.
                Assert.Null(Order(s, 901));
                Assert.Null(Order(s, 900)["note"]);
            }
            // A UTC value gets a trailing Z and an Unspecified one no offset. A Local one gets the
            // machine's own offset, so its expected string is built with the same zzz format
            // rather than written out.
            Assert.Equal("2026-12-01T10:30:00Z", OrderRecord.FormatDate(new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc)));
            Assert.Equal("2026-12-01T10:30:00", OrderRecord.FormatDate(new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Unspecified)));
            var local = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Local);
            Assert.Equal(local.ToString("yyyy-MM-dd'T'HH:mm:sszzz"), OrderRecord.FormatDate(local));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OrderCreateWaitsAndRetriesWhileShopifyAnswersTooManyAttempts(bool bulk)
        {
            // Wait is static and shared, so it is saved here and put back in the finally block
            // even when an assert fails.
            var saved = OrderGraphQlWriter.Wait;
            int waits = 0;
            // The replacement records each wait instead of sleeping and requires a 15-second delay
            // every time.
            OrderGraphQlWriter.Wait = (delay, cancellation) => { Assert.Equal(TimeSpan.FromSeconds(15), delay); waits++; };
            try
            {
                using (var s = Seeded())
                {
                    const string ORDER = "{ 'record': 'Order', 'fields': { 'use_bulk_operations': 'true' }, 'children': [ { 'record': 'LineItems', 'fields': { 'title': 'A', 'quantity': '1' } } ] }";
                    OrdersEditsResolvers.RateLimit(s.Server, 2);
                    Assert.Contains("inserted: Order", Push(s, "Orders", ORDER, bulk: bulk));
                    Assert.Equal(2, waits);
                    Assert.NotNull(Order(s, 901));

                    OrdersEditsResolvers.RateLimit(s.Server, 100);
                    string output = Push(s, "Orders", ORDER, bulk: bulk);
                    Assert.Contains("Shopify kept rate-limiting order creation for 180 seconds: Too many attempts. Please try again later.", output);
                    Assert.Null(Order(s, 902));
                }
            }
            finally { OrderGraphQlWriter.Wait = saved; }
        }

        [Fact]
        public void OrderEditsJobAddsLinesShippingAndDiscountsThroughAnEditSession()
        {
            using (var s = Seeded())
            {
                // The first edit mixes all four line types on order 900. The second targets order
                // 4242, which is not in the store, and must fail without stopping the first.
                string output = Push(s, "OrderEdits",
                    @"{ 'record': 'OrderEdit', 'fields': { 'order_id': '900', 'notify_customer': 'true', 'staff_note': 'phoned' }, 'children': [
                        { 'record': 'Lines', 'fields': { 'type': 'Variant', 'variant_id': '3', 'quantity': '2', 'discount_percent': '10' } },
                        { 'record': 'Lines', 'fields': { 'type': 'custom', 'title': 'Engraving', 'amount': '5' } },
                        { 'record': 'Lines', 'fields': { 'type': 'Shipping', 'title': 'Express', 'amount': '7.50' } },
                        { 'record': 'Lines', 'fields': { 'type': 'Discount', 'line_item_id': '90', 'discount_amount': '2' } } ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '4242' }, 'children': [ { 'record': 'Lines', 'fields': { 'type': 'Custom', 'title': 'A', 'amount': '1' } } ] }",
                    "Update");
                Assert.Contains("updated: OrderEdit", output);
                // An unknown order yields no calculated order from the edit session, and that is
                // reported as a GraphQL error on the record.
                Assert.Contains("error: OrderEdit: ShopifyGraphQLException: Shopify returned no calculated order for the edit of order 4242.", output);
                var order = Order(s, 900);
                // Each line prints as title, quantity and total discount. Scarf gets the fixed
                // 2.00 discount through line item 90. Red's two units at 12.50 with 10 percent off
                // give 2.50. The custom Engraving line has no discount amount.
                Assert.Equal(new[] { "Scarf:1:2.00", "Red:2:2.50", "Engraving:1:" }, order["lineItems"].Select(l => l["title"] + ":" + l["quantity"] + ":" + l.SelectToken("totalDiscountSet.shopMoney.amount")));
                Assert.Equal("Express", (string)order.SelectToken("shippingLines[0].title"));
                // The total traces as 20.00 − 2.00 + 25.00 − 2.50 + 5.00 + 7.50 shipping = 53.00.
                Assert.Equal("53.00", (string)order.SelectToken("totalPriceSet.shopMoney.amount"));
                Assert.Equal("phoned", (string)order["staffNote"]);
            }
        }

        [Fact]
        public void OrderEditLinesAreCheckedBeforeTheSessionBegins()
        {
            using (var s = Seeded())
            {
                // Seven edits, each broken in a different way: a missing order id, a missing line
                // type, an unknown type, a missing amount, a discount without a value, both
                // discount kinds at once, and a non-numeric quantity.
                string output = Push(s, "OrderEdits",
                    @"{ 'record': 'OrderEdit', 'fields': { }, 'children': [ ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '900' }, 'children': [ { 'record': 'Lines', 'fields': { 'title': 'A' } } ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '900' }, 'children': [ { 'record': 'Lines', 'fields': { 'type': 'Refund' } } ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '900' }, 'children': [ { 'record': 'Lines', 'fields': { 'type': 'Custom', 'title': 'A' } } ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '900' }, 'children': [ { 'record': 'Lines', 'fields': { 'type': 'Discount', 'line_item_id': '90' } } ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '900' }, 'children': [ { 'record': 'Lines', 'fields': { 'type': 'Variant', 'variant_id': '3', 'discount_amount': '1', 'discount_percent': '5' } } ] },
                      { 'record': 'OrderEdit', 'fields': { 'order_id': '900' }, 'children': [ { 'record': 'Lines', 'fields': { 'type': 'Variant', 'variant_id': '3', 'quantity': 'two' } } ] }",
                    "Update");
                Assert.Contains("The Order Id is required to edit a Shopify order.", output);
                Assert.Contains("Line 1: the line type is required; use one of Shipping, Custom, Variant, Discount.", output);
                Assert.Contains("Line 1: unknown line type 'Refund'; use one of Shipping, Custom, Variant, Discount.", output);
                Assert.Contains("Line 1 (Custom): Amount is required.", output);
                Assert.Contains("Line 1 (Discount): a discount amount or a discount percent is required.", output);
                Assert.Contains("Line 1 (Variant): give either a discount amount or a discount percent, not both.", output);
                Assert.Contains("Line 1 (Variant): 'two' is not a valid value for Quantity.", output);
                // No edit reaches an update, and the store proves no session began: the order
                // still has its one line and no calculated order exists.
                Assert.DoesNotContain("updated:", output);
                Assert.Single(Order(s, 900)["lineItems"]);
                Assert.Empty(s.Server.Store.All("CalculatedOrder"));
            }
        }
    }
}
