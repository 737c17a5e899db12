/*
 * Runs pull jobs for GraphQL orders, products and payouts, a payments run and the
 * ShopifyGraphQLLookup function against a StandIn seeded from SEED, then checks the text lines
 * each run prints. xUnit builds a fresh instance per test, so the constructor seeds a new StandIn
 * every time and Dispose releases it afterwards. Pull wraps an import name and an options object
 * into a pull job. Lines turns the output into non-empty lines, and the last of those lines is the
 * "N records read" count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // The GraphQL reads, payouts, payments and the GraphQL lookup, run as the host runs them against the stand-in
    public class GraphQLReadTests : IDisposable
    {
        /// <summary>
        /// Store contents keyed by entity type. Order 1001 has three line items and three
        /// transactions, and only one of them is a successful CAPTURE. Order 1002 has only a
        /// pending SALE, and 1003 has no line items. Products 7 and 9 are ACTIVE and 8 is DRAFT.
        /// Payout 2 is the only SCHEDULED payout and owns balance transactions 2 and 3. The shop's
        /// ianaTimezone is what 'shop local' converts into.
        /// </summary>
        private const string SEED = @"{
  'Shop': { 'ianaTimezone': 'America/New_York' },
  'Order': [
    { 'id': 1001, 'name': '#1001', 'createdAt': '2026-12-01T15:30:00Z', 'displayFinancialStatus': 'PAID', 'totalPriceSet': { 'shopMoney': { 'amount': '30.00' } },
      'lineItems': [ { 'id': 'gid://shopify/LineItem/1', 'sku': 'A' }, { 'id': 'gid://shopify/LineItem/2', 'sku': 'B' }, { 'id': 'gid://shopify/LineItem/3', 'sku': 'C' } ],
      'transactions': [ { 'id': 'gid://shopify/OrderTransaction/11', 'kind': 'AUTHORIZATION', 'status': 'SUCCESS', 'amountSet': { 'shopMoney': { 'amount': '30.00' } } },
                        { 'id': 'gid://shopify/OrderTransaction/12', 'kind': 'CAPTURE', 'status': 'FAILURE', 'amountSet': { 'shopMoney': { 'amount': '30.00' } } },
                        { 'id': 'gid://shopify/OrderTransaction/13', 'kind': 'CAPTURE', 'status': 'SUCCESS', 'amountSet': { 'shopMoney': { 'amount': '29.00' } } } ] },
    { 'id': 1002, 'name': '#1002', 'createdAt': '2026-12-02T09:00:00Z', 'lineItems': [ { 'id': 'gid://shopify/LineItem/4', 'sku': 'D' } ],
      'transactions': [ { 'id': 'gid://shopify/OrderTransaction/21', 'kind': 'SALE', 'status': 'PENDING' } ] },
    { 'id': 1003, 'name': '#1003', 'createdAt': '2026-12-03T23:45:00Z', 'lineItems': [] }
  ],
  'Product': [
    { 'id': 7, 'title': 'Hat', 'status': 'ACTIVE', 'updatedAt': '2026-12-01T12:00:00Z', 'variants': [ { 'id': 'gid://shopify/ProductVariant/71', 'sku': 'H-S', 'price': '10.00' }, { 'id': 'gid://shopify/ProductVariant/72', 'sku': 'H-L' } ] },
    { 'id': 8, 'title': 'Scarf', 'status': 'DRAFT', 'variants': [] },
    { 'id': 9, 'title': 'Gloves', 'status': 'ACTIVE', 'updatedAt': '2026-12-03T12:00:00Z', 'variants': [ { 'id': 'gid://shopify/ProductVariant/91', 'sku': 'G-1' } ] }
  ],
  'ShopifyPaymentsPayout': [
    { 'id': 1, 'status': 'PAID', 'issuedAt': '2026-12-02T00:00:00Z', 'net': { 'amount': '25.00' } },
    { 'id': 2, 'status': 'SCHEDULED', 'issuedAt': '2026-12-09T00:00:00Z', 'net': { 'amount': '40.00' } },
    { 'id': 3, 'status': 'PAID', 'issuedAt': '2026-12-10T00:00:00Z', 'net': { 'amount': '7.00' } }
  ],
  'ShopifyPaymentsBalanceTransaction': [
    { 'id': 1, 'type': 'CHARGE', 'net': { 'amount': '25.00' }, 'associatedPayout': { 'id': 'gid://shopify/ShopifyPaymentsPayout/1' } },
    { 'id': 2, 'type': 'CHARGE', 'net': { 'amount': '28.00' }, 'associatedPayout': { 'id': 'gid://shopify/ShopifyPaymentsPayout/2' } },
    { 'id': 3, 'type': 'REFUND', 'net': { 'amount': '12.00' }, 'associatedPayout': { 'id': 'gid://shopify/ShopifyPaymentsPayout/2' } },
    { 'id': 4, 'type': 'CHARGE', 'net': { 'amount': '7.00' }, 'associatedPayout': { 'id': 'gid://shopify/ShopifyPaymentsPayout/3' } }
  ]
}";

        /// <summary>
        /// One per test instance, so changes a test makes to its store, such as removing product 7
        /// in the lookup test, never reach another test.
        /// </summary>
        private readonly StandIn _shop = new StandIn();

        public GraphQLReadTests() => _shop.Seed(SEED);

        public void Dispose() => _shop.Dispose();

        /// <summary>
        /// The options text is spliced in raw, so callers must pass a whole JSON object literal,
        /// while the import name is quoted here.
        /// </summary>
        private string Pull(string import, string options) =>
            _shop.Run("{ 'direction': 'pull', 'import': '" + import + "', 'options': " + options + " }");

        // The connector's own website field is left out: it is the REST reads' (PullMetaExtender.ImportType)
        private static string[] Lines(string output) =>
            output.Replace(", website=demo", "").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        [Fact]
        public void PullsOrdersOverSeveralPagesWithTheirTruncatedLinesCompleted()
        {
            // Output order is each order followed by its line items: 1001 and its three lines fill
            // indices 0 to 3, 1002 and its line fill 4 and 5, and 1003 is at index 6. That gives 3
            // orders plus 4 line items, which is 7 records. PAID is printed lowercased and the
            // amount 30.00 is printed as 30.
            string[] lines = Lines(Pull("GraphQLOrders", "{ 'Timestamps': 'utc' }"));

            Assert.Equal("Order: id=1001, name=#1001, created_at=2026-12-01T15:30:00Z, financial_status=paid, total_price=30", lines[0]);
            // The second comma-separated field of each LineItem line is its sku, so this checks
            // that every line item of every order arrives, in order.
            Assert.Equal(new[] { "sku=A", "sku=B", "sku=C", "sku=D" }, lines.Where(l => l.StartsWith("LineItem")).Select(l => l.Split(',')[1].Trim()));
            Assert.StartsWith("Order: id=1003", lines[6]);
            Assert.Equal("7 records read", lines.Last());
        }

        [Fact]
        public void PullsActiveProductsWithTheirVariantsAndTheSkusProjected()
        {
            // gqlvariables carries a JSON string of query variables, and the status:ACTIVE filter
            // drops the DRAFT Scarf. That leaves 2 products and 3 variants, which is 5 records.
            // Variant ids print as the numeric tail of their global id, a missing price prints
            // empty, and the product's skus field joins its variants' skus with ", ".
            string[] lines = Lines(Pull("GraphQLProducts", "{ 'Timestamps': 'utc', 'gqlvariables': '{\"q\": \"status:ACTIVE\"}' }"));

            Assert.Equal(new[] { "Product: id=7, title=Hat, status=active, updated_at=2026-12-01T12:00:00Z, skus=H-S, H-L",
                                 "Variant: id=71, sku=H-S, price=10", "Variant: id=72, sku=H-L, price=",
                                 "Product: id=9, title=Gloves, status=active, updated_at=2026-12-03T12:00:00Z, skus=G-1",
                                 "Variant: id=91, sku=G-1, price=", "5 records read" }, lines);
        }

        [Fact]
        public void TimestampsAreReadInTheModeTheOptionNamesAndAnUnknownModeIsRefused()
        {
            // Returns the third field of the first line, which is order 1001's created_at.
            string CreatedAt(string mode) => Lines(Pull("GraphQLOrders", "{ 'Timestamps': '" + mode + "' }"))[0].Split(',')[2].Trim();

            // "UTC" is accepted here while the other tests pass 'utc', so the mode name is matched
            // regardless of case.
            Assert.Equal("created_at=2026-12-01T15:30:00Z", CreatedAt("UTC"));
            // 'shop local' converts to the seed's America/New_York zone, five hours behind UTC in
            // December, so 15:30Z becomes 10:30. It is printed the way DateTime prints under the
            // current culture.
            Assert.Equal("created_at=" + new DateTime(2026, 12, 1, 10, 30, 0), CreatedAt("shop local"));
            // An empty mode falls back to the local time zone of the machine running the test.
            Assert.Equal("created_at=" + DateTimeOffset.Parse("2026-12-01T15:30:00Z").LocalDateTime, CreatedAt(""));
            var refused = Assert.Throws<ShopifyException>(() => CreatedAt("shop time"));
            Assert.Equal("'shop time' is not a valid value for the Timestamps option; use one of: machine local, machinelocal, server, shop local, shoplocal, shop, utc.", refused.Message);
        }

        [Fact]
        public void PayoutsIssuedSinceTheTimeSpanCarryTheirBalanceTransactions()
        {
            // TimeSpan is a whole number of days back from now, so the cutoff lies after payout
            // 1's issue time and before payout 2's. PayoutStatus SCHEDULED then also drops payout
            // 3, which is PAID. Only payout 2 remains, with its two balance transactions, making 3
            // records. Fields absent from the seed, such as currency, amount and fee, print empty.
            string[] lines = Lines(Pull("Payouts", "{ 'TimeSpan': '" + (int)(DateTime.UtcNow - new DateTime(2026, 12, 5)).TotalDays + "d', 'PayoutStatus': 'SCHEDULED' }"));

            Assert.Equal(new[] { "Payout: id=gid://shopify/ShopifyPaymentsPayout/2, status=SCHEDULED, issued_at=2026-12-09T00:00:00Z, net=40.00, currency=",
                                 "BalanceTransaction: id=gid://shopify/ShopifyPaymentsBalanceTransaction/2, type=CHARGE, amount=, fee=, net=28.00, payout_id=gid://shopify/ShopifyPaymentsPayout/2",
                                 "BalanceTransaction: id=gid://shopify/ShopifyPaymentsBalanceTransaction/3, type=REFUND, amount=, fee=, net=12.00, payout_id=gid://shopify/ShopifyPaymentsPayout/2",
                                 "3 records read" }, lines);

            // the issue time is sent the same under a culture whose time separator is not a colon
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // fi-FI formats times with a period rather than a colon, so this run shows whether the
            // issue time sent with the query depends on the thread culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");
            try
            {
                // A seconds span puts the cutoff one minute before payout 2's issue time. Payout 2
                // still qualifies only if that time reaches the query intact.
                string since = (int)(DateTime.UtcNow - new DateTime(2026, 12, 8, 23, 59, 0)).TotalSeconds + "s";
                Assert.Equal("3 records read", Lines(Pull("Payouts", "{ 'TimeSpan': '" + since + "', 'PayoutStatus': 'SCHEDULED' }")).Last());
            }
            finally
            {
                // Restored in finally so later code on this thread keeps its original culture even
                // when an assertion fails.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PaymentsOfEachOrderAreFilteredByStatusAndKindAndAnInvalidIdIsRefused()
        {
            // Each order id is looked up separately, and its transactions are kept only when the
            // status matches and the kind is one of the comma-separated kinds. The chosen fields
            // are then printed on a line headed by the id as given. '1002' is not a global id, so
            // that order's request comes back with errors.
            string[] lines = Lines(_shop.Run(@"{ 'direction': 'payments', 'payments': { 'status': 'success', 'kind': 'capture, sale', 'fields': [ 'id', 'kind', 'amount' ],
                'orders': [ 'gid://shopify/Order/1001', '1002', 'gid://shopify/Order/1002' ] } }"));

            // Of 1001's transactions, 11 is an AUTHORIZATION and 12 failed, so only capture 13
            // passes the filters.
            Assert.Equal("gid://shopify/Order/1001: id=gid://shopify/OrderTransaction/13, kind=CAPTURE, amount=29.00", lines[0]);
            Assert.StartsWith("1002: error: The Shopify GraphQL request for Payments returned errors:", lines[1]);
            // The GraphQL error text follows on later lines, so every line is searched.
            Assert.Contains(lines, l => l.Contains("Invalid global id '1002'"));
            // Order 1002's only transaction is a pending SALE, so nothing matches and each
            // requested field prints empty.
            Assert.Equal("gid://shopify/Order/1002: id=, kind=, amount=", lines.Last());
        }

        [Fact]
        public void GraphQLLookupPagesCachesAndFailsWhenAValueMustBeReturned()
        {
            // Each page holds one product, and the lookup follows hasNextPage and endCursor
            // through the pageInfo path passed as the last argument.
            const string query = "query ($endCursor: String) { products(first: 1, after: $endCursor) { nodes { id title } pageInfo { hasNextPage endCursor } } }";
            var function = new ShopifyGraphQLLookup();
            // The base URL reaches the function only through the encrypted BASEURL connection
            // string, and the Password carries the StandIn's token.
            function.Initialise(new Pelrobex.Utils.DTO.SystemConnectorDTO { SystemId = "1", Company = "demo", Password = StandIn.TOKEN,
                ConnectionString = Pelrobex.Utils.Encryption.EncryptString("BASEURL=" + _shop.Server.BaseUrl) });

            // Gloves is the third product, so it is found only after paging past Hat and Scarf.
            Assert.Equal("gid://shopify/Product/9", function.GraphQLLookup(query, null, "data.products.nodes[title='Gloves'].id", false, "/data/products/pageInfo"));
            _shop.Server.Store.Remove("gid://shopify/Product/7");
            // Product 7 was just removed from the store, yet Hat is still found, so the pages
            // fetched by the first call are reused rather than requested again.
            Assert.Equal("gid://shopify/Product/7", function.GraphQLLookup(query, null, "data.products.nodes[title='Hat'].id", false, "/data/products/pageInfo"));
            // No product matches after all pages are read, and with false as the fourth argument
            // the result is null rather than an error.
            Assert.Null(function.GraphQLLookup(query, null, "data.products.nodes[title='Cap'].id", false, "/data/products/pageInfo"));
            // With true as the fourth argument, a query that finds no order throws
            // ShopifyException naming the SystemId "1" set above.
            var missing = Assert.Throws<ShopifyException>(() => function.GraphQLLookup("query ($id: ID!) { order(id: $id) { name } }", "{\"id\": \"gid://shopify/Order/9\"}", "data.order.name", true));
            Assert.StartsWith("The Shopify lookup on system 1 found no data", missing.Message);
        }
    }
}
