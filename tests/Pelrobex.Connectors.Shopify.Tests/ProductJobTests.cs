using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // The product jobs, each run through PushDataInterop against the stand-in with one record refused.
    public class ProductJobTests
    {
        /// <summary>
        /// Written with single quotes. Each test swaps them for double quotes before seeding.
        /// </summary>
        const string SEED = "{'Product': [{'id': 7, 'title': 'Hat', 'variants': [{'id': 'gid://shopify/ProductVariant/3', 'price': '10.00'}, {'id': 'gid://shopify/ProductVariant/4', 'price': '11.00'}]}]}";

        /// <summary>
        /// Every single quote in the whole job becomes a double quote, so no value passed here may
        /// contain an apostrophe. extra is inserted verbatim and must end with a comma and a space.
        /// </summary>
        static string Job(string import, string records, string extra = "") =>
            ("{'direction': 'push', 'testMode': false, 'import': '" + import + "', 'updateOperation': 'Sync', " + extra + "'records': [" + records + "]}").Replace('\'', '"');

        /// <summary>
        /// Single throws when no product or several products carry the title, so each call also
        /// checks there is exactly one.
        /// </summary>
        static JObject Product(StandIn shop, string title) => shop.Server.Store.All("Product").Single(p => (string)p["title"] == title);
        /// <summary>
        /// The one metafield owned by the given product or variant gid. Its value is returned as
        /// text.
        /// </summary>
        static string Metafield(StandIn shop, JToken owner) => (string)shop.Server.Store.All("Metafield").Single(m => (string)m["ownerId"] == (string)owner)["value"];

        [Fact]
        public void GenericImportWritesVariantPricesByGidAndWritesBack()
        {
            using (var shop = new StandIn())
            {
                shop.Seed(SEED.Replace('\'', '"'));
                // Three records against product 7. The middle one names variant 99, which does not
                // exist.
                string output = shop.Run(Job("VariantPrices",
                    "{'record': 'Product', 'fields': {'product_id': '7'}, 'children': [{'record': 'Variants', 'fields': {'variant_id': '3', 'price': '9.50'}}]}," +
                    "{'record': 'Product', 'fields': {'product_id': '7'}, 'children': [{'record': 'Variants', 'fields': {'variant_id': '99', 'price': '1.00'}}]}," +
                    "{'record': 'Product', 'fields': {'product_id': '7'}, 'children': [{'record': 'Variants', 'fields': {'variant_id': '4', 'price': '12.00'}}]}"));

                // Variants 3 and 4 are repriced. The refused row changes nothing.
                Assert.Equal(new[] { "9.50", "12.00" }, Product(shop, "Hat")["variants"].Select(v => (string)v["price"]));
                // Only the two accepted records get a write-back line carrying an updated_at
                // value.
                Assert.Equal(2, output.Split('\n').Count(line => line.Contains("Product: product_id=7, updated_at=20")));
                Assert.Contains("error: Product: ShopifyGraphQLException: Shopify rejected the batch", output);
                Assert.Contains("Product variant does not exist", output);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProductsWithVariantsAndMetafields(bool bulk)
        {
            using (var shop = new StandIn())
            {
                shop.Seed(SEED.Replace('\'', '"'));
                // Added to every product's fields, so each record is flagged with the theory's
                // mode.
                string mode = ", 'use_bulk_operations': '" + bulk.ToString().ToLowerInvariant() + "'";
                // Records, in order: a new product with a metafield, a new product with a variant
                // id but no product id, three updates of product 7 (one naming unknown variant 99,
                // one valid, one with a blank title), and three new products testing options.
                string output = shop.Run(Job("Products",
                    "{'record': 'Product', 'fields': {'title': 'Cap', 'price': '5.00', 'metafield_1_key': 'material', 'metafield_1_type': 'single_line_text_field', 'metafield_1_value': 'wool'" + mode + "}}," +
                    "{'record': 'Product', 'fields': {'title': 'Sock', 'variant_id': '9'" + mode + "}}," +
                    "{'record': 'Product', 'fields': {'id': '7', 'variant_id': '99', 'price': '1.00'" + mode + "}}," +
                    "{'record': 'Product', 'fields': {'id': '7', 'variant_id': '4', 'price': '12.00'" + mode + "}}," +
                    "{'record': 'Product', 'fields': {'id': '7', 'title': '', 'variant_id': '3', 'price': '2.00'" + mode + "}}," +
                    "{'record': 'Product', 'fields': {'title': 'Scarf', 'option_1': 'Color', 'variant_option1_name': 'Color', 'variant_option1': 'Red'" + mode + "}}," +
                    "{'record': 'Product', 'fields': {'title': 'Pants'" + mode + "}, 'children': [" +
                    "  {'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'L'}}, {'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'XL'}}]}," +
                    "{'record': 'Product', 'fields': {'title': 'Shirt', 'option_1': 'Size'" + mode + "}, 'children': [" +
                    "  {'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'S', 'price': '20.00'}, 'children': [{'record': 'VariantMetafields', 'fields': {'key': 'chest', 'type': 'number_integer', 'value': '90'}}]}," +
                    "  {'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'M', 'price': '21.00'}}]}",
                    bulk ? "'options': {'rewrite': 'SequentialApply'}, " : ""));

                var cap = Product(shop, "Cap");
                Assert.Equal("wool", Metafield(shop, cap["id"]));
                // A product given no options still gets a single variant with the default title.
                Assert.Equal("Default Title", (string)cap["variants"][0]["title"]);
                var shirt = Product(shop, "Shirt");
                // The Size option collects the values of its two child variants, in child order.
                Assert.Equal(new[] { "S", "M" }, shirt["options"][0]["values"].Select(v => (string)v));
                Assert.Equal(new[] { "20.00", "21.00" }, shirt["variants"].Select(v => (string)v["price"]));
                Assert.Equal("90", Metafield(shop, shirt["variants"][0]["id"]));
                Assert.Contains("Product: id=" + cap["id"] + ", title=Cap", output);
                // A variant id without a product id is refused before anything is sent.
                Assert.Contains("error: Product: ShopifyException: Variant ids are given but the product id is not.", output);
                Assert.Contains("Product variant does not exist", output);
                // Only the valid update to variant 4 lands. The blank-title record leaves variant
                // 3 at its seeded 10.00.
                Assert.Equal(new[] { "10.00", "12.00" }, Product(shop, "Hat")["variants"].Select(v => (string)v["price"]));
                Assert.Contains("Title can't be blank", output);
                // main-variant options and variant options without product options are written as given
                var scarf = Product(shop, "Scarf");
                Assert.Equal(new[] { "Red" }, scarf["variants"].Select(v => (string)v["title"]).Concat(scarf["options"][0]["values"].Select(v => (string)v)).Distinct());
                Assert.Equal(new[] { "L", "XL" }, Product(shop, "Pants")["variants"].Select(v => (string)v["title"]));
                // the refused variant is reported on its record from the bulk result line, or from the direct answer
                Assert.Contains(bulk ? "error: Product: ShopifyBulk: variants.0.id: Product variant does not exist" : "error: Product: ShopifyGraphQLException: ", output);
            }
        }

        [Fact]
        public void ProductVariantsInsertAndUpdateThroughTheirSubImports()
        {
            using (var shop = new StandIn())
            {
                shop.Seed(SEED.Replace('\'', '"'));
                // A new Shirt with three variants whose inventory_management is shopify, true and
                // null. Then an update of product 7 naming unknown variant 99, and one that
                // retitles product 7 and reprices variant 3.
                string output = shop.Run(Job("ProductVariants",
                    "{'record': 'Product', 'fields': {'title': 'Shirt'}, 'children': [{'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'S', 'price': '20.00', 'inventory_management': 'shopify'}}, {'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'M', 'price': '21.00', 'inventory_management': 'true'}}," +
                    "  {'record': 'Variants', 'fields': {'option1_name': 'Size', 'option1': 'L', 'price': '22.00', 'inventory_management': null}}]}," +
                    "{'record': 'Product', 'fields': {'id': '7', 'title': 'Hat'}, 'children': [{'record': 'Variants', 'fields': {'id': '99', 'price': '1.00'}}]}," +
                    "{'record': 'Product', 'fields': {'id': '7', 'title': 'Top hat'}, 'children': [{'record': 'Variants', 'fields': {'id': '3', 'price': '9.50'}}]}"));

                var shirt = Product(shop, "Shirt");
                Assert.Equal(new[] { "M" }, shirt["variants"].Where(v => (string)v["price"] == "21.00").Select(v => (string)v["title"]));
                // Both shopify and true turn tracking on, while null leaves the L variant
                // untracked.
                Assert.Equal(new[] { true, true, false }, new[] { "S", "M", "L" }.Select(size => (bool)shirt["variants"].Single(v => (string)v["title"] == size)["inventoryItem"]["tracked"]));
                Assert.Equal("9.50", (string)Product(shop, "Top hat")["variants"][0]["price"]);
                // The refused variant row is reported with this import's own message, followed by
                // Shopify's reason.
                Assert.Contains("Could not update the Shopify Product Variants", output);
                Assert.Contains("Product variant does not exist", output);
            }
        }

        [Fact]
        public void RestProductsArePublishedByNameAndById()
        {
            using (var shop = new StandIn())
            {
                // No seed is needed: all three records create products. The publications are given
                // by name, several joined with a pipe, or by gid.
                string output = shop.Run(Job("Products",
                    "{'record': 'Product', 'fields': {'title': 'Hat', 'publication_name': 'Online Store|Point of Sale'}}," +
                    "{'record': 'Product', 'fields': {'title': 'Cap', 'publication_name': 'Market Stall'}}," +
                    "{'record': 'Product', 'fields': {'title': 'Scarf', 'publication_id': 'gid://shopify/Publication/2'}}",
                    "'options': {'API': 'rest'}, "));

                // Online Store and Point of Sale resolve to publications 1 and 2, in the order the
                // names were given.
                Assert.Equal(new[] { "gid://shopify/Publication/1", "gid://shopify/Publication/2" }, Product(shop, "Hat")["publishedOn"].Select(p => (string)p));
                // The unknown publication name leaves Cap unpublished, though the product itself
                // was still created, as the Single lookup in Product requires.
                Assert.Null(Product(shop, "Cap")["publishedOn"]);
                Assert.Equal(new[] { "gid://shopify/Publication/2" }, Product(shop, "Scarf")["publishedOn"].Select(p => (string)p));
                Assert.Contains("error: Product: ShopifyCompositeProcessingException: No Shopify publication named 'Market Stall' was found.", output);
            }
        }
    }
}
