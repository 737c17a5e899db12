using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // Price lists, quantity price breaks and catalogs, run as the host runs them against the stand-in.
    public class PricelistCatalogTests
    {
        /// <summary>
        /// Price list 5 holds fixed prices and one quantity break each for variants 11 and 13 but
        /// nothing for 12. Catalog 7, titled Trade, points at list 5 and is assigned only to
        /// location 3.
        /// </summary>
        private const string SEED = @"{
            'Product': [ { 'id': 1, 'title': 'Hat', 'variants': [ { 'id': 'gid://shopify/ProductVariant/11' }, { 'id': 'gid://shopify/ProductVariant/12' }, { 'id': 'gid://shopify/ProductVariant/13' } ] } ],
            'CompanyLocation': [ { 'id': 1 }, { 'id': 2 }, { 'id': 3 } ],
            'PriceList': [ { 'id': 5, 'name': 'Trade', 'currency': 'GBP', 'prices': [
                { '__typename': 'PriceListPrice', 'variantId': 'gid://shopify/ProductVariant/11', 'originType': 'FIXED', 'price': { 'amount': '30.00' },
                  'quantityPriceBreaks': [ { 'id': 'gid://shopify/QuantityPriceBreak/1', 'minimumQuantity': 5, 'price': { 'amount': '29.00' } } ] },
                { '__typename': 'PriceListPrice', 'variantId': 'gid://shopify/ProductVariant/13', 'originType': 'FIXED', 'price': { 'amount': '40.00' },
                  'quantityPriceBreaks': [ { 'id': 'gid://shopify/QuantityPriceBreak/2', 'minimumQuantity': 5, 'price': { 'amount': '39.00' } } ] } ] } ],
            'CompanyLocationCatalog': [ { 'id': 7, 'title': 'Trade', 'status': 'ACTIVE', 'priceListId': 'gid://shopify/PriceList/5', 'companyLocationIds': [ 'gid://shopify/CompanyLocation/3' ] } ]
        }";

        private static StandIn Start()
        {
            var standIn = new StandIn();
            standIn.Seed(SEED);
            return standIn;
        }

        /// <summary>
        /// Builds the job JSON. In bulk mode every fields object, children included, gets
        /// use_bulk_operations, and testMode is false. Otherwise testMode is true. The options
        /// default to an empty object.
        /// </summary>
        private static string Job(string import, string update, string records, bool bulk = false, string options = "{}") =>
            "{ 'direction': 'push', 'import': '" + import + "', 'updateOperation': '" + update + "', 'testMode': " + (bulk ? "false" : "true") +
            ", 'options': " + options + ", 'records': " + (bulk ? records.Replace("'fields': {", "'fields': { 'use_bulk_operations': 'true', ") : records) + " }";

        /// <summary>
        /// One price row naming the variant by its bare number.
        /// </summary>
        private static string Price(string variant, string amount) =>
            "{ 'record': 'PricelistItems', 'fields': { 'PriceToAddVariantId': '" + variant + "', 'Price': '" + amount + "', 'Currency': 'GBP' } }";

        /// <summary>
        /// Left open on purpose: the caller appends the price children and closes it with " ] }".
        /// </summary>
        private const string NEW_CATALOG_HEADER = "{ 'record': 'Pricelists', 'fields': { 'CatalogName': 'Wholesale', 'Currency': 'GBP' }, 'children': [ ";

        /// <summary>
        /// Maps variant gid to price amount for one list. It throws if the list holds two prices
        /// for the same variant, so it also checks there are no duplicates.
        /// </summary>
        private static Dictionary<string, string> Prices(StandIn s, string priceListId) =>
            ((JArray)s.Server.Store.Get(priceListId)["prices"]).ToDictionary(p => (string)p["variantId"], p => (string)p["price"]["amount"]);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PricesJobInSyncCreatesTheCatalogAndReplacesPricesRefusingAnUnknownVariant(bool bulk)
        {
            using (var s = Start())
            {
                // The first record creates the Wholesale catalog with two prices. The second syncs
                // list 5 with variants 11 and 12 plus unknown variant 999.
                string output = s.Run(Job("Pricelists", "Sync", "[ " + NEW_CATALOG_HEADER + Price("11", "9.50") + ", " + Price("12", "9.75") + " ] }, " +
                    "{ 'record': 'Pricelists', 'fields': { 'PriceListId': 'gid://shopify/PriceList/5' }, 'children': [ " + Price("11", "8.00") + ", " + Price("999", "1.00") + ", " + Price("12", "8.25") + " ] } ]", bulk));

                // The new catalog is found by title, and its own price list and publication are
                // then looked up by the ids stored on it.
                JObject catalog = s.Server.Store.All("CompanyLocationCatalog").Single(c => (string)c["title"] == "Wholesale");
                JObject created = s.Server.Store.Get((string)catalog["priceListId"]);
                Assert.Equal("Wholesale", (string)created["name"]);
                Assert.NotNull(s.Server.Store.Get((string)catalog["publicationId"]));
                Assert.Contains("CatalogId=" + catalog["id"], output);
                Assert.Equal(new Dictionary<string, string> { ["gid://shopify/ProductVariant/11"] = "9.50", ["gid://shopify/ProductVariant/12"] = "9.75" }, Prices(s, (string)created["id"]));
                // Under Sync, variant 13 disappears from list 5, 11 and 12 take the new amounts,
                // and the refused 999 leaves no entry.
                Assert.Equal(new Dictionary<string, string> { ["gid://shopify/ProductVariant/11"] = "8.00", ["gid://shopify/ProductVariant/12"] = "8.25" }, Prices(s, "gid://shopify/PriceList/5"));
                // Only the unknown variant fails. The other two rows in its batch are still
                // written.
                Assert.Single(output.Split('\n'), line => line.StartsWith("error: "));
                Assert.Contains("error: PricelistItems", output);
                Assert.Contains("ProductVariant does not exist", output);
            }
        }

        [Fact]
        public void ACatalogFoundByTitleKeepsItsPriceListAndAnExistingPriceListIsReusedByName()
        {
            using (var s = Start())
            {
                // UPDATE with only a catalog name: catalog 7 is found by its title Trade and
                // changes list 5.
                s.Run(Job("Pricelists", "UPDATE", "[ { 'record': 'Pricelists', 'fields': { 'CatalogName': 'Trade' }, 'children': [ " + Price("12", "7.00") + " ] } ]"));
                // Removing the catalog forces the next run to create one. A price list named Trade
                // still exists for it to reuse.
                s.Server.Store.Remove("gid://shopify/CompanyLocationCatalog/7");
                s.Run(Job("Pricelists", "UPDATE", "[ { 'record': 'Pricelists', 'fields': { 'CatalogName': 'Trade' }, 'children': [ " + Price("11", "6.00") + " ] } ]"));

                // The second run reused list 5 instead of creating a second list, and attached it
                // to the single new catalog.
                Assert.Single(s.Server.Store.All("PriceList"));
                Assert.Equal("gid://shopify/PriceList/5", (string)s.Server.Store.All("CompanyLocationCatalog").Single()["priceListId"]);
                // UPDATE leaves untouched prices alone: 13 keeps its seeded 40.00 while 11 and 12
                // take the values of the two runs.
                Assert.Equal(new Dictionary<string, string> { ["gid://shopify/ProductVariant/11"] = "6.00", ["gid://shopify/ProductVariant/12"] = "7.00", ["gid://shopify/ProductVariant/13"] = "40.00" }, Prices(s, "gid://shopify/PriceList/5"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QtyBreaksJobInSyncReplacesTheBreaksOfEachListRefusingAVariantWithoutAFixedPrice(bool bulk)
        {
            using (var s = Start())
            {
                // A second list that also prices variant 11, with its own break at 5.
                s.Seed("{ 'PriceList': [ { 'id': 6, 'name': 'Outlet', 'currency': 'GBP', 'prices': [ { '__typename': 'PriceListPrice', 'variantId': 'gid://shopify/ProductVariant/11', 'originType': 'FIXED', " +
                    "'price': { 'amount': '20.00' }, 'quantityPriceBreaks': [ { 'id': 'gid://shopify/QuantityPriceBreak/3', 'minimumQuantity': 5, 'price': { 'amount': '19.00' } } ] } ] } ] }");
                string Break(string variant, int minimum, string amount) => "{ 'record': 'QtyPriceBreakItems', 'fields': { 'QtyBreakToAddVariantId': '" + variant +
                    "', 'MinimumQuantity': '" + minimum + "', 'Price': '" + amount + "', 'Currency': 'GBP' } }";
                // List 5 gets two breaks for variant 11 and one for variant 12, which has no fixed
                // price there. List 6 gets one break for 11.
                string output = s.Run(Job("QtyPriceBreaks", "Sync", "[ { 'record': 'Pricelists', 'fields': { 'PriceListId': 'gid://shopify/PriceList/5' }, 'children': [ " +
                    Break("11", 10, "27.00") + ", " + Break("12", 10, "7.00") + ", " + Break("11", 50, "25.00") + " ] }, " +
                    "{ 'record': 'Pricelists', 'fields': { 'PriceListId': 'gid://shopify/PriceList/6' }, 'children': [ " + Break("11", 20, "18.00") + " ] } ]", bulk));

                var prices = ((JArray)s.Server.Store.Get("gid://shopify/PriceList/5")["prices"]).ToDictionary(p => (string)p["variantId"]);
                // Sync drops breaks for variants left out of the job, so 13's seeded break is
                // gone.
                Assert.Null(prices["gid://shopify/ProductVariant/13"]["quantityPriceBreaks"]);
                var breaks = prices["gid://shopify/ProductVariant/11"]["quantityPriceBreaks"];
                // Variant 11's seeded break at 5 is replaced by the two new ones, in the order
                // they were given.
                Assert.Equal(new[] { "10=27.00", "50=25.00" }, breaks.Select(b => b["minimumQuantity"] + "=" + b["price"]["amount"]));
                // the second list shares variant 11: its old break goes too
                Assert.Equal(new[] { "20=18.00" }, s.Server.Store.Get("gid://shopify/PriceList/6")["prices"][0]["quantityPriceBreaks"].Select(b => b["minimumQuantity"] + "=" + b["price"]["amount"]));
                Assert.Single(output.Split('\n'), line => line.StartsWith("error: "));
                Assert.Contains("error: QtyPriceBreakItems", output);
                Assert.Contains("has no fixed price", output);
            }
        }

        /// <summary>
        /// Trade exists as catalog 7. No catalog is titled Nothing, so that record has neither an
        /// id nor a title match.
        /// </summary>
        private const string CATALOG_RECORDS = "[ { 'record': 'CatalogUpdate', 'fields': { 'CatalogName': 'Trade', 'CompanyLocationIDs': '1|2' } }, " +
            "{ 'record': 'CatalogUpdate', 'fields': { 'CatalogName': 'Nothing', 'CompanyLocationIDs': '1' } } ]";

        /// <summary>
        /// The location gids currently assigned to catalog 7, in stored order.
        /// </summary>
        private static string[] Locations(StandIn s) => ((JArray)s.Server.Store.Get("gid://shopify/CompanyLocationCatalog/7")["companyLocationIds"]).Select(id => (string)id).ToArray();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CatalogJobSyncsCompanyLocationsAndRefusesACatalogWithNoId(bool bulk)
        {
            using (var s = Start())
            {
                string output = s.Run(Job("CatalogUpdate", "Sync", CATALOG_RECORDS, bulk));

                // Sync replaces the seeded location 3 with exactly 1 and 2.
                Assert.Equal(new[] { "gid://shopify/CompanyLocation/1", "gid://shopify/CompanyLocation/2" }, Locations(s));
                Assert.Contains("CatalogUpdate: CatalogId=gid://shopify/CompanyLocationCatalog/7", output);
                // The one error line belongs to the CatalogUpdate record and names the catalog
                // that was not found.
                Assert.Single(output.Split('\n'), line => line.StartsWith("error: CatalogUpdate") && line.Contains("'Nothing'"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CatalogUpdateAddsOnlyInChunksOfTheOptionAndWaitsOutALockedCatalog(bool bulk)
        {
            // Collects the requested delays instead of sleeping. The original hook is saved for
            // the finally block.
            var waits = new List<TimeSpan>();
            var wait = CatalogUpdateWriter.WaitOutLock;
            CatalogUpdateWriter.WaitOutLock = (delay, cancellation) => waits.Add(delay);
            try
            {
                using (var s = Start())
                {
                    s.Server.Store.Get("gid://shopify/CompanyLocationCatalog/7")["lockedAnswers"] = 2;
                    int posts = 0;
                    s.Server.Log = line => { if (line.StartsWith("POST")) posts++; };
                    s.Run(Job("CatalogUpdate", "UPDATE", "[ { 'record': 'CatalogUpdate', 'fields': { 'CatalogId': 'gid://shopify/CompanyLocationCatalog/7', 'CompanyLocationIDs': '1|2' } } ]",
                        bulk, "{ 'companylocationchunksize': '1' }"));

                    // UPDATE appends 1 and 2 after the seeded 3 instead of replacing it.
                    Assert.Equal(new[] { "gid://shopify/CompanyLocation/3", "gid://shopify/CompanyLocation/1", "gid://shopify/CompanyLocation/2" }, Locations(s));
                    // in bulk mode the two chunks are two lines of one operation, both answered locked and resent after one wait
                    Assert.Equal(CatalogUpdateWriter.LOCKED_DELAYS.Take(bulk ? 1 : 2), waits);
                    if (!bulk) Assert.Equal(1 + 2 + 2, posts); // the read, two chunks, two locked answers resent
                }
            }
            finally
            {
                // Restores the shared static hook so later tests wait normally.
                CatalogUpdateWriter.WaitOutLock = wait;
            }
        }
    }
}
