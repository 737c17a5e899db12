using System;
using System.Collections.Generic;
using Pelrobex.Connectors.Common;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // The REST jobs (API=rest): pulls of Orders, Fulfillments and Variants, pushes through ShopifyJsonWriter, the REST
    // lookup, and the rules they rest on.
    public class RestJobTests
    {
        /// <summary>
        /// Seed data in single-quoted JSON, which Newtonsoft parses. Ids are given either as
        /// numbers or as gid strings, and the tests expect both printed as their trailing number,
        /// so gid 'ProductVariant/11' reads back as id=11.
        /// </summary>
        const string SEED = @"{
          'Product': [ { 'id': 1, 'title': 'Hat', 'variants': [ { 'id': 'gid://shopify/ProductVariant/11', 'product_id': 1, 'sku': 'HAT-R' },
                                                                { 'id': 'gid://shopify/ProductVariant/12', 'product_id': 1, 'sku': 'HAT-B' } ] },
                       { 'id': 2, 'title': 'Scarf', 'variants': [ { 'id': 'gid://shopify/ProductVariant/21', 'product_id': 2, 'sku': 'SCARF' } ] } ],
          'Order': [
            { 'id': 1001, 'name': '#1001', 'email': 'ann@example.com', 'line_items': [ { 'id': 'gid://shopify/LineItem/5001', 'sku': 'HAT-R', 'quantity': 2 } ],
              'fulfillment_orders': [ { 'id': 'gid://shopify/FulfillmentOrder/7001', 'order_id': 1001,
                'line_items': [ { 'id': 'gid://shopify/FulfillmentOrderLineItem/8001', 'line_item_id': 'gid://shopify/LineItem/5001', 'quantity': 2 } ] } ] },
            { 'id': 1002, 'name': '#1002', 'email': 'bob@example.com', 'line_items': [] },
            { 'id': 1003, 'name': '#1003', 'fulfillment_status': 'fulfilled',
              'fulfillments': [ { 'id': 'gid://shopify/Fulfillment/9001', 'order_id': 1003, 'tracking_number': 'TRK-1', 'line_items': [ { 'id': 5004, 'sku': 'HAT-R' } ] } ] },
            { 'id': 1000, 'name': '#1000', 'updated_at': '2020-01-01T00:00:00Z', 'line_items': [] } ],
          'Customer': [ { 'id': 301, 'email': 'ann@example.com', 'first_name': 'Ann' } ]
        }";

        /// <summary>
        /// Gives each test a fresh server and store, so records created by a push in one test never
        /// reach another.
        /// </summary>
        static StandIn Shop()
        {
            var shop = new StandIn();
            shop.Seed(SEED);
            return shop;
        }

        /// <summary>
        /// The options text is spliced after 'API': 'rest', so it must be empty or begin with a
        /// comma.
        /// </summary>
        static string Pull(StandIn shop, string import, string options) =>
            shop.Run("{ 'direction': 'pull', 'import': '" + import + "', 'options': { 'API': 'rest'" + options + " } }");

        [Fact]
        public void RestPullOfOrdersReadsTheOrdersOfTheTimeSpanWithTheirLinesAndTheWebsite()
        {
            using (var shop = Shop())
            {
                // Expects three records from two orders: 1001 with its one line item, and 1002
                // with no lines.
                string output = Pull(shop, "Orders", ", 'TimeSpan': '1d'");

                Assert.Contains("Order: id=1001, name=#1001, email=ann@example.com,", output);
                Assert.Contains("website=demo", output);
                Assert.Contains("sku=HAT-R, quantity=2", output);
                Assert.Contains("Order: id=1002", output);
                Assert.DoesNotContain("#1003", output);   // fulfilled: not unshipped
                Assert.DoesNotContain("#1000", output);   // older than the time span
                Assert.Contains("3 records read", output);
            }
        }

        [Fact]
        public void RestPullOfFulfillmentsReadsTheFulfillmentsOfTheOrders()
        {
            using (var shop = Shop())
            {
                // Expects two records: the fulfillment 9001 of the fulfilled order 1003 and its
                // one line.
                string output = Pull(shop, "Fulfillments", ", 'TimeSpan': '2h', 'OrderStatus': 'shipped'");

                // Status and tracking_company print empty because the seeded fulfillment has no
                // such fields.
                Assert.Contains("Fulfillment: id=9001, order_id=1003, status=, tracking_company=, tracking_number=TRK-1, website=demo", output);
                Assert.Contains("FulfillmentLine: id=5004, sku=HAT-R", output);
                Assert.Contains("2 records read", output);
            }
        }

        [Fact]
        public void RestPullOfVariantsReadsTheVariantsOfEveryProduct()
        {
            using (var shop = Shop())
            {
                var requests = new List<string>();
                // The server hands each request it answers to this delegate, as a line that ends
                // with the response code.
                shop.Server.Log = requests.Add;
                string output = Pull(shop, "Variants", "");

                Assert.Contains("Variant: id=11, product_id=1, title=, sku=HAT-R, price=, inventory_quantity=, website=demo", output);
                Assert.Contains("Variant: id=21, product_id=2", output);
                // Expects three records, one for each seeded variant (11 and 12 of the hat, 21 of
                // the scarf), with no separate product records.
                Assert.Contains("3 records read", output);
                Assert.Equal(2, requests.Count);   // page 1, and page 2 answering {"products":[]}
                Assert.Contains("&page=2 -> 200", requests[1]);

                // without the empty-result marker, the page with no products still ends the paging
                var unmarked = System.Threading.Tasks.Task.Run(() => Pull(shop, "Variants", ", 'emptyresult': ''"));
                // Runs on a task with a 60-second bound, so a paging loop that never stops fails
                // the test instead of hanging it.
                Assert.True(unmarked.Wait(TimeSpan.FromSeconds(60)), "the paging did not end");
                Assert.Contains("3 records read", unmarked.Result);
            }
        }

        [Fact]
        public void RestReaderRefusesATestRunWithoutTimeSpanAndAnUnsupportedImport()
        {
            using (var shop = Shop())
            {
                // Expects a REST pull of Orders with no TimeSpan option to throw instead of
                // reading every order.
                var e = Assert.Throws<ArgumentException>(() => Pull(shop, "Orders", ""));
                Assert.Equal(ShopifyRsrc.EXCEPTION_TIMESPAN_REQUIRED, e.Message);
            }

            var system = new SystemConnectorDTO { SystemId = "1", Company = "demo", Password = "x", ConnectionString = Encryption.EncryptString("TRACE=false") };
            var tfm = new JobDefinition.JobDefinition { JobId = "Customers" }.CreateTransform(null, new CustomReaderSetup());
            // Maps the target from the Variants metadata so that the transform has fields. The
            // refusal checked below then comes from the import type set next.
            tfm.TransposeSystemImport(new PullMetaExtender { ConnectorSettings = system }.MetaDataDocument["Variants"], TranspositionOptions.TgtMapFromSrc_CreateFields);
            tfm.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, "Customers");
            // Expects the adapter constructor itself to reject the Customers import type.
            var refused = Assert.Throws<NotSupportedException>(() => new ShopifyIOControllerAdapter(tfm, null, true, system));
            Assert.Equal(string.Format(ShopifyRsrc.READER_IMPORT_NOT_SUPPORTED, "Customers"), refused.Message);
        }

        [Fact]
        public void TimeSpanHelperReadsEachUnitAndRefusesAnUnknownOne()
        {
            Assert.Equal(TimeSpan.FromDays(2), TimeSpanHelper.Parse("2d"));
            // Fractions are accepted, so 1.5h gives 90 minutes.
            Assert.Equal(TimeSpan.FromHours(1.5), TimeSpanHelper.Parse("1.5h"));
            Assert.Equal(TimeSpan.FromMinutes(30), TimeSpanHelper.Parse("30m"));
            Assert.Equal(TimeSpan.FromSeconds(45), TimeSpanHelper.Parse("45s"));
            // Here f is milliseconds and z is raw ticks.
            Assert.Equal(TimeSpan.FromMilliseconds(250), TimeSpanHelper.Parse("250f"));
            Assert.Equal(TimeSpan.FromTicks(99), TimeSpanHelper.Parse("99z"));
            // An unknown unit letter throws, and the message names the whole input string.
            var e = Assert.Throws<ArgumentException>(() => TimeSpanHelper.Parse("3w"));
            Assert.Equal(string.Format(ShopifyRsrc.EXCEPTION_CANNOT_PARSE_TIMESPAN_STRING, "3w"), e.Message);
        }

        [Fact]
        public void RestPushOfCustomersUpdatesByIdOrEmailAndCreatesTheOthers()
        {
            using (var shop = Shop())
            {
                // Three customers: one matched by email, one new, and one whose id is absent from
                // the store.
                string output = shop.Run(@"{ 'direction': 'push', 'import': 'Customers', 'options': { 'API': 'rest' }, 'updateOperation': 'CreateNew, UpdateIfMatched',
                  'records': [ { 'record': 'Customer', 'fields': { 'email': 'ann@example.com', 'last_name': 'Lee' } },
                               { 'record': 'Customer', 'fields': { 'email': 'eve@example.com', 'first_name': 'Eve' } },
                               { 'record': 'Customer', 'fields': { 'id': '999', 'email': 'no@example.com' } } ] }");

                // Ann is matched to the seeded customer 301 by email, and only the sent fields
                // plus updated_at are printed.
                Assert.Contains("Customer: id=301, email=ann@example.com, last_name=Lee, updated_at=", output);
                Assert.Equal("Lee", (string)shop.Server.Store.Get("gid://shopify/Customer/301")["last_name"]);
                // The new customer gets the next id after the seeded 301.
                Assert.Contains("Customer: id=302, email=eve@example.com, first_name=Eve", output);
                Assert.Equal("eve@example.com", (string)shop.Server.Store.Get("gid://shopify/Customer/302")["email"]);
                // A failed record is expected as an error line in the output, not as a thrown
                // exception, so the run goes on to the other records.
                Assert.Contains("error: Customer: ShopifyException: The Shopify request failed (ProtocolError): The remote server returned an error: (404)", output);
            }
        }

        [Fact]
        public void RestPushOfFulfillmentsSendsTheFulfillmentOrderIdsOfTheOrderAndItsLines()
        {
            using (var shop = Shop())
            {
                // Three fulfillments: one whose line maps onto a fulfillment order, one whose line
                // id 5999 matches no line item, and one with no order_id.
                string output = shop.Run(@"{ 'direction': 'push', 'import': 'Fulfillments', 'options': { 'API': 'rest' },
                  'records': [ { 'record': 'Fulfillment', 'fields': { 'order_id': '1001', 'tracking_number': 'T-1' },
                                 'children': [ { 'record': 'FulfillmentLine', 'fields': { 'id': '5001', 'quantity': '2' } } ] },
                               { 'record': 'Fulfillment', 'fields': { 'order_id': '1001' },
                                 'children': [ { 'record': 'FulfillmentLine', 'fields': { 'id': '5999', 'quantity': '1' } } ] },
                               { 'record': 'Fulfillment', 'fields': { 'tracking_number': 'T-3' } } ] }");

                Assert.Contains("Fulfillment: id=9002, order_id=1001, tracking_number=T-1", output);
                var sent = shop.Server.Store.Get("gid://shopify/Fulfillment/9002");
                Assert.Equal(7001, (int)sent["line_items_by_fulfillment_order"][0]["fulfillment_order_id"]);
                Assert.Equal(8001, (int)sent["line_items_by_fulfillment_order"][0]["fulfillment_order_line_items"][0]["id"]);
                // The body sent to the server is expected to carry notify_customer as false, since
                // the job sets no notify option.
                Assert.False((bool)sent["notify_customer"]);
                Assert.Contains(string.Format(ShopifyRsrc.FULFILMENT_ID_GET_ID_FIELD_MISSING, "id", "FulfillmentLine"), output);
                Assert.Contains(string.Format(ShopifyRsrc.FULFILMENT_ID_GET_ID_FIELD, "order_id", "Fulfillment"), output);
                // Splitting on "inserted:" gives one more piece than the number of matches, so
                // exactly one of the three records is created.
                Assert.Equal(1, output.Split(new[] { "inserted:" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void RestLookupSelectsPathsAndRefusesAMissingRequiredOne()
        {
            using (var shop = Shop())
            {
                // Index [1] returns the only line item of order 1001, so path indices start at
                // one.
                string output = shop.Run("{ 'direction': 'lookup', 'lookup': { 'from': '/admin/api/2024-01/orders/1001.json', 'select': [ '/order/name', '/order/line_items[1]/sku' ], 'required': true } }");
                Assert.Contains("/order/name = #1001", output);
                Assert.Contains("/order/line_items[1]/sku = HAT-R", output);

                // With required set, a path that selects nothing throws from Run instead of
                // printing a line.
                var e = Assert.Throws<ShopifyException>(() => shop.Run("{ 'direction': 'lookup', 'lookup': { 'from': '/admin/api/2024-01/orders/1001.json', 'select': [ '/order/note' ], 'required': true } }"));
                Assert.Equal(string.Format(ShopifyRsrc.SHOPIFY_LOOKUP, "/order/note"), e.Message);
            }
        }

        [Fact]
        public void ShopifyClientRetriesARequestRefusedWith429()
        {
            using (var shop = Shop())
            {
                // The server refuses this many requests with 429 before answering.
                shop.Server.TooManyRequests = 1;
                string output = shop.Run("{ 'direction': 'lookup', 'lookup': { 'from': '/admin/api/2024-01/orders/1002.json', 'select': [ '/order/email' ] } }");

                Assert.Contains("/order/email = bob@example.com", output);
                // The counter back at zero, together with the answer above, shows that the refused
                // request was sent again.
                Assert.Equal(0, shop.Server.TooManyRequests);
            }
        }
    }
}
