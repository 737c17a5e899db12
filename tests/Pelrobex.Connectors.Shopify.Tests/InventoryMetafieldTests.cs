/*
 * Runs push jobs for inventory quantities, metafields, owner metafield imports and bundles against
 * a seeded StandIn. Each test then reads the server's Store to see what was written and scans the
 * run output for per-row inserted, updated and error lines. Job and Record build the job JSON, and
 * Available and Metafields query the store afterwards. The last three tests drive MetafieldBatcher
 * through a send function that records each request body, and drive MetafieldReporter with an
 * AuditProxy, without any server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Connectors.Common;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    public class InventoryMetafieldTests : IDisposable
    {
        /// <summary>
        /// Only item 11 at location 1 has an inventory level, with 5 available. Item 12 has no
        /// level anywhere, so Available returns null for it until a row sets one. Product 7's
        /// variants 31 to 33 and customer 5 are the owners the metafield and bundle tests write to.
        /// </summary>
        const string SEED = @"{ 'Location': [{ 'id': 1 }, { 'id': 2 }], 'InventoryItem': [{ 'id': 11 }, { 'id': 12 }],
            'InventoryLevel': [{ 'inventoryItemId': 'gid://shopify/InventoryItem/11', 'locationId': 'gid://shopify/Location/1', 'quantities': [{ 'name': 'available', 'quantity': 5 }] }],
            'Product': [{ 'id': 7, 'title': 'Hat', 'variants': [{ 'id': 'gid://shopify/ProductVariant/31' }, { 'id': 'gid://shopify/ProductVariant/32' }, { 'id': 'gid://shopify/ProductVariant/33' }] }],
            'Customer': [{ 'id': 5 }] }";

        readonly StandIn _shop = new StandIn();

        public InventoryMetafieldTests() => _shop.Seed(SEED);

        public void Dispose() => _shop.Dispose();

        /// <summary>
        /// Each record is spliced in as a raw JSON object, so callers build them with Record.
        /// </summary>
        static string Job(string import, params string[] records) =>
            "{ 'direction': 'push', 'import': '" + import + "', 'records': [" + string.Join(",", records) + "] }";

        static string Record(string record, string fields) => "{ 'record': '" + record + "', 'fields': { " + fields + " } }";

        /// <summary>
        /// Matches the level by both global ids and reads the quantity entry named 'available'
        /// through JSONPath. It returns null when no such level or entry exists.
        /// </summary>
        int? Available(int item, int location) => (int?)_shop.Server.Store.All("InventoryLevel")
            .FirstOrDefault(l => (string)l["inventoryItemId"] == "gid://shopify/InventoryItem/" + item && (string)l["locationId"] == "gid://shopify/Location/" + location)?
            .SelectToken("quantities[?(@.name == 'available')].quantity");

        /// <summary>
        /// Filters on ownerId holding a global id. The bundle test's metafields use a numeric
        /// owner_id instead and are read separately.
        /// </summary>
        List<JObject> Metafields(string owner) => _shop.Server.Store.All("Metafield").Where(m => (string)m["ownerId"] == owner).ToList();

        [Fact]
        public void InventoryQuantitiesJobSetsTheQuantitiesAndRefusesARowWithoutCompareQuantity()
        {
            // Row 1's compare_quantity 5 equals the seeded quantity, so it is set to 8. Row 2
            // skips the comparison with ignore_compare_quantity and is set to 3. Row 3 has neither
            // field and is refused before anything is sent, which leaves item 12 at location 1
            // without a level.
            string output = _shop.Run(Job("InventoryQuantities",
                Record("InventoryQuantity", "'inventory_item_id': '11', 'location_id': '1', 'quantity': '8', 'compare_quantity': '5'"),
                Record("InventoryQuantity", "'inventory_item_id': '12', 'location_id': '2', 'quantity': '3', 'ignore_compare_quantity': 'true'"),
                Record("InventoryQuantity", "'inventory_item_id': '12', 'location_id': '1', 'quantity': '4'")));

            Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("inserted: InventoryQuantity")));
            Assert.Contains("error: InventoryQuantity: ShopifyGraphQLException: " + ShopifyRsrc.INVENTORY_COMPARE_REQUIRED, output);
            Assert.Equal(8, Available(11, 1));
            Assert.Equal(3, Available(12, 2));
            Assert.Null(Available(12, 1));
        }

        // The stand-in answers a key it has seen with its first answer: the second row is set only under a key of its own
        [Fact]
        public void InventoryQuantitiesSendsEachRequestWithItsOwnIdempotencyKeyAndReportsRowErrors()
        {
            // Rows 1 and 2 target the same item and location. A final quantity of 2 and two
            // adjustment groups show that the second request was applied in its own right. Row 3
            // has no location_id, and the server's userError for it is reported as that row's
            // error.
            string output = _shop.Run(Job("InventoryQuantities",
                Record("InventoryQuantity", "'inventory_item_id': '11', 'location_id': '1', 'quantity': '1', 'ignore_compare_quantity': 'true'"),
                Record("InventoryQuantity", "'inventory_item_id': '11', 'location_id': '1', 'quantity': '2', 'ignore_compare_quantity': 'true'"),
                Record("InventoryQuantity", "'inventory_item_id': '11', 'quantity': '3', 'ignore_compare_quantity': 'true'")));

            Assert.Equal(2, Available(11, 1));
            Assert.Equal(2, _shop.Server.Store.All("InventoryAdjustmentGroup").Count);
            Assert.Equal(1, output.Split('\n').Count(line => line.StartsWith("error: InventoryQuantity: ShopifyGraphQl: input-quantities-locationId - Location id can't be blank")));
        }

        [Fact]
        public void InventoryQuantitiesInBulkModeSetsTheQuantitiesAndRefusesARowWithoutLocation()
        {
            // use_bulk_operations is set on every row, and the Replace adds 'testMode': false to
            // the job right after 'push'. In bulk mode a row without location_id is refused with
            // BULK_INVENTORY_ROW_INCOMPLETE, and the applied rows are reported as updated rather
            // than inserted.
            string output = _shop.Run(Job("InventoryQuantities",
                Record("InventoryQuantity", "'inventory_item_id': '11', 'location_id': '1', 'quantity': '8', 'compare_quantity': '5', 'use_bulk_operations': 'true'"),
                Record("InventoryQuantity", "'inventory_item_id': '12', 'location_id': '2', 'quantity': '3', 'ignore_compare_quantity': 'true', 'use_bulk_operations': 'true'"),
                Record("InventoryQuantity", "'inventory_item_id': '12', 'quantity': '4', 'ignore_compare_quantity': 'true', 'use_bulk_operations': 'true'")).Replace("'push',", "'push', 'testMode': false,"));

            Assert.Equal(8, Available(11, 1));
            Assert.Equal(3, Available(12, 2));
            Assert.Contains("error: InventoryQuantity: ShopifyBulk: " + ShopifyRsrc.BULK_INVENTORY_ROW_INCOMPLETE, output);
            Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("updated: InventoryQuantity")));
        }

        [Fact]
        public void MetafieldsJobWritesOwnersByIdAndByTypeAndRefusesARowWithoutOwner()
        {
            // Row 1 names its owner by numeric id and owner_type and gives no namespace, so it is
            // written to Product 7 under 'custom'. Row 2 names a variant by full global id with an
            // explicit namespace. Row 3 has a type but no owner_id and is refused with
            // METAFIELD_OWNER_ID_REQUIRED, formatted with "Owner Id".
            string output = _shop.Run(Job("Metafields",
                Record("Metafield", "'owner_id': '7', 'owner_type': 'Product', 'key': 'material', 'value': 'wool', 'type': 'single_line_text_field'"),
                Record("Metafield", "'owner_id': 'gid://shopify/ProductVariant/32', 'namespace': 'specs', 'key': 'colour', 'value': 'red', 'type': 'single_line_text_field'"),
                Record("Metafield", "'owner_type': 'Product', 'key': 'orphan', 'value': 'x', 'type': 'single_line_text_field'")));

            var material = Metafields("gid://shopify/Product/7").Single();
            Assert.Equal(new[] { "custom", "material", "wool" }, new[] { (string)material["namespace"], (string)material["key"], (string)material["value"] });
            Assert.Equal("red", (string)Metafields("gid://shopify/ProductVariant/32").Single(m => (string)m["namespace"] == "specs")["value"]);
            // The output line shows the numeric tail of the new metafield's global id next to the
            // owner id as the row gave it.
            Assert.Contains("Metafield: id=" + ((string)material["id"]).Split('/').Last() + ", owner_id=7", output);
            Assert.Contains("error: Metafield: ShopifyException: " + string.Format(ShopifyRsrc.METAFIELD_OWNER_ID_REQUIRED, "Owner Id"), output);
            Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("inserted: Metafield")));
        }

        [Fact]
        public void MetafieldsInBulkModeWriteTheMetafieldsReadTheirIdsAndReportUnknownOwners()
        {
            string output = _shop.Run(Job("Metafields",
                Record("Metafield", "'owner_id': '7', 'owner_type': 'Product', 'key': 'material', 'value': 'wool', 'type': 'single_line_text_field', 'use_bulk_operations': 'true'"),
                Record("Metafield", "'owner_id': '5', 'owner_type': 'Customer', 'key': 'tier', 'value': 'gold', 'type': 'single_line_text_field', 'use_bulk_operations': 'true'"),
                Record("Metafield", "'owner_id': '99', 'owner_type': 'Customer', 'key': 'tier', 'value': 'gold', 'type': 'single_line_text_field', 'use_bulk_operations': 'true'")).Replace("'push',", "'push', 'testMode': false,"));

            Assert.Equal("wool", (string)Metafields("gid://shopify/Product/7").Single()["value"]);
            Assert.Contains("Metafield: id=" + ((string)Metafields("gid://shopify/Customer/5").Single()["id"]).Split('/').Last() + ", owner_id=5", output);
            // Customer 99 does not exist, so the bulk result for that row becomes
            // METAFIELD_WRITE_ERROR built from namespace, key, owner global id and the server's
            // message.
            Assert.Contains("error: Metafield: ShopifyBulk: " + string.Format(ShopifyRsrc.METAFIELD_WRITE_ERROR, "custom", "tier", "gid://shopify/Customer/99", "Customer does not exist"), output);
        }

        [Theory]
        [InlineData("ProductMeta", "ProductMetafield", "product_id", "gid://shopify/Product/7", "gid://shopify/Product/99")]
        [InlineData("CustomerMeta", "CustomerMetafield", "customer_id", "gid://shopify/Customer/5", "gid://shopify/Customer/99")]
        public void OwnerImportsWriteInTheirDefaultNamespaceDeleteBlankValuesAndReportUnknownOwners(string import, string record, string ownerField, string owner, string unknown)
        {
            // Pre-existing 'old' metafield on the owner, so the row with a blank value has
            // something to delete.
            _shop.Server.Store.Add("Metafield", JObject.Parse("{ 'namespace': 'custom', 'key': 'old', 'value': 'x', 'type': 'single_line_text_field', 'ownerId': '" + owner + "' }"));

            // Row 1 gives a bare numeric id and no namespace, row 2 gives the full global id and
            // an empty value, and row 3 names an owner that does not exist.
            string output = _shop.Run(Job(import,
                Record(record, "'" + ownerField + "': '" + owner.Split('/').Last() + "', 'key': 'bin', 'value': 'A-12', 'value_type': 'single_line_text_field'"),
                Record(record, "'" + ownerField + "': '" + owner + "', 'namespace': 'custom', 'key': 'old', 'value': ''"),
                Record(record, "'" + ownerField + "': '" + unknown + "', 'key': 'bin', 'value': 'B-1', 'value_type': 'single_line_text_field'")));

            var written = Metafields(owner).Single();
            // Single passes only if 'old' is gone, so the blank value deleted it. A row without a
            // namespace lands in 'inventory' for both imports.
            Assert.Equal(new[] { "inventory", "bin", "A-12" }, new[] { (string)written["namespace"], (string)written["key"], (string)written["value"] });
            Assert.Contains(": ShopifyGraphQLException: " + string.Format(ShopifyRsrc.METAFIELD_WRITE_ERROR, "inventory", "bin", unknown, unknown.Split('/')[3] + " does not exist"), output);
        }

        [Fact]
        public void BundlesJobWritesTheComponentMetafieldsOfTheBundleAndItsComponents()
        {
            // The first Bundle on variant 31 has components 32 (quantity 2) and 33 (quantity 1).
            // The second Bundle on variant 32 names variant 404, which is not in the store, so
            // that bundle fails.
            string output = _shop.Run(@"{ 'direction': 'push', 'import': 'Bundles', 'options': { 'API': 'rest' }, 'records': [
                { 'record': 'Bundle', 'fields': { 'variant_id': '31' }, 'children': [
                    { 'record': 'Component', 'fields': { 'child_variant_id': '32', 'quantity': '2' } }, { 'record': 'Component', 'fields': { 'child_variant_id': '33', 'quantity': '1' } }] },
                { 'record': 'Bundle', 'fields': { 'variant_id': '32' }, 'children': [{ 'record': 'Component', 'fields': { 'child_variant_id': '404', 'quantity': '1' } }] }] }");

            // Metafields written on this path hold a numeric owner_id and a JSON-encoded value
            // string, which is parsed before comparison.
            Func<long, string, JToken> value = (variant, key) => JToken.Parse((string)_shop.Server.Store.All("Metafield").Single(m => (long)m["owner_id"] == variant && (string)m["key"] == key)["value"]);
            Assert.Equal(new JArray("gid://shopify/ProductVariant/32", "gid://shopify/ProductVariant/33"), value(31, "component_reference"));
            Assert.Equal(new JArray(2, 1), value(31, "component_quantities"));
            // Component 33 gets a component_parents metafield whose first entry points back at
            // bundle variant 31.
            Assert.Equal("gid://shopify/ProductVariant/31", (string)value(33, "component_parents")[0]["id"]);
            Assert.Contains("inserted: Bundle", output);
            Assert.Contains("error: Bundle: Exception: Failed to write metafield to Shopify for variant gid://shopify/ProductVariant/404", output);
        }

        [Fact]
        public void BatcherSendsAtMost25MetafieldsAndARepeatedMetafieldInALaterRequest()
        {
            var requests = new List<JArray>();
            // The send function captures the metafields array of each request body and answers
            // with no userErrors.
            var batcher = new MetafieldBatcher(body => { requests.Add((JArray)JObject.Parse(body)["variables"]["metafields"]); return "{ 'data': { 'metafieldsSet': { 'userErrors': [] } } }"; }, 1, false);

            // 26 distinct keys fill one request of 25 and spill one into a second request.
            for (int i = 0; i < 26; i++) batcher.Add(new MetafieldWrite("gid://shopify/Product/1", "custom", "k" + i, null, "v", null));
            // K25 differs from k25 only in case, yet it is sent in a third request rather than
            // joining the second.
            batcher.Add(new MetafieldWrite("gid://shopify/Product/1", "custom", "K25", null, "again", null));
            batcher.Flush();

            Assert.Equal(new[] { 25, 1, 1 }, requests.Select(r => r.Count));
            // All 27 writes come back from TakeCompleted, and none has an Error.
            Assert.Equal(27, batcher.TakeCompleted().Count(write => write.Error == null));
        }

        [Fact]
        public void BatcherBlamesTheIndexedMetafieldResendsTheOthersAndFailsAllOnARequestError()
        {
            // Replies in send order: the first blames element 1, the second succeeds, and the
            // third fails the whole request with a top-level errors array.
            var replies = new Queue<string>(new[] { "{ 'data': { 'metafieldsSet': { 'userErrors': [{ 'elementIndex': 1, 'message': 'Owner does not exist' }] } } }",
                "{ 'data': { 'metafieldsSet': { 'userErrors': [] } } }", "{ 'errors': [{ 'message': 'Throttled' }] }" });
            var sizes = new List<int>();
            var batcher = new MetafieldBatcher(body => { sizes.Add(JObject.Parse(body)["variables"]["metafields"].Count()); return replies.Dequeue(); }, 1, false);
            var writes = Enumerable.Range(0, 3).Select(i => new MetafieldWrite("gid://shopify/Product/" + i, "custom", "k", "single_line_text_field", "v", null)).ToList();

            writes.ForEach(batcher.Add);
            batcher.Flush();
            var deletion = new MetafieldWrite("gid://shopify/Product/1", "custom", "k", null, null, null);
            batcher.Add(deletion);
            batcher.Flush();

            // The first request sends all 3 writes, writes 0 and 2 are resent together as 2 after
            // index 1 is blamed, and the later deletion goes alone as 1.
            Assert.Equal(new[] { 3, 2, 1 }, sizes);
            Assert.Equal(new[] { null, "Owner does not exist", null }, writes.Select(w => w.Error));
            // A top-level request error is copied onto every write in that request, here the
            // single deletion.
            Assert.Equal("Throttled", deletion.Error);
        }

        [Fact]
        public void ReporterGivesOneErrorPerRecordAndThrowsTheCommittedRecordsFailure()
        {
            // The ProductMeta transform is built from PushMetaExtender's metadata. ErrorAction
            // Continue lets the reporter record errors in the audit and carry on rather than stop
            // the transform.
            var tfm = new JobDefinition.JobDefinition { JobId = "ProductMeta" }.CreateTransform(null, new CustomConnectorTransformSetup());
            tfm.TransposeSystemImport(new PushMetaExtender { ConnectorSettings = new SystemConnectorDTO { SystemId = "1", Company = "shop" } }.MetaDataDocument["ProductMeta"], TranspositionOptions.TgtMapFromSrc_CreateFields);
            tfm.AuditDefinition.ErrorAction = eTransformErrorAction.Continue;
            var factory = new TransactionFactory(tfm, null);
            Transaction first = factory.CreateNewTransaction(tfm.RecordDefById("ProductMetafield"), false), second = factory.CreateNewTransaction(tfm.RecordDefById("ProductMetafield"), false);
            var audit = new AuditProxy();
            // The formatter turns each failed write into "key: error", and these strings make up
            // the texts checked below.
            var reporter = new MetafieldReporter(tfm, audit, write => write.Key + ": " + write.Error);

            // The transaction passed as the second argument is second, so its error is thrown.
            // Both errors of first are joined into a single audit entry, and write c, which has no
            // error, adds nothing.
            var thrown = Assert.Throws<ShopifyGraphQLException>(() => reporter.Report(new[] {
                new MetafieldWrite("o", "n", "a", null, "v", first) { Error = "bad a" }, new MetafieldWrite("o", "n", "b", null, "v", first) { Error = "bad b" },
                new MetafieldWrite("o", "n", "c", null, "v", second), new MetafieldWrite("o", "n", "d", null, "v", second) { Error = "bad d" } }, second));

            // One audit entry for the first transaction holds both of its messages, separated by a
            // newline.
            Assert.Equal("a: bad a" + Environment.NewLine + "b: bad b", audit.Errors.Single().Errors.Single().ErrorReason);
            Assert.Same(first, audit.Errors.Single().Transaction);
            Assert.Equal("d: bad d", thrown.Message);
        }
    }
}
