using System.Linq;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    public class MetaExtenderTests
    {
        [Fact]
        public void PushMetaExtenderOffersTheRestImportsWithoutReplyFields()
        {
            // The extender gets the REST API and minimal connector settings before its imports are
            // read, so the list reflects the REST import set.
            var extender = new PushMetaExtender { Api = "rest", ConnectorSettings = new SystemConnectorDTO { SystemId = "1", Company = "shop" } };

            var products = extender.PermittedImports.Single(i => i.Id == "Products");
            var fields = products.Records.Single().Fields;
            // Push records must not offer the error or warning reply fields. Every remaining
            // field's description is expected to equal its id.
            Assert.DoesNotContain(fields, f => f.Id == GlobalResources.TFM_SYSTEM_FLD_ERROR_MSG || f.Id == GlobalResources.TFM_SYSTEM_FLD_WARNING_MSG);
            Assert.All(fields, f => Assert.Equal(f.Id, f.Description));
        }

        [Fact]
        public void PullMetaExtenderOffersTheRestReadsWithTheWebsiteFieldAndTheReaderOptions()
        {
            using (var shop = new StandIn())
            {
                // A meta run prints one text line per import list, record and reader option. The
                // asserts match that text, including the trailing website field on both Order and
                // LineItem.
                string output = shop.Run("{ 'direction': 'meta', 'import': 'Orders', 'options': { 'API': 'rest' } }");

                Assert.Contains("connector: Shopify, bitmap ", output);
                Assert.Matches("pull imports: .*Orders, Fulfillments, Variants", output);
                Assert.Contains("pull record Order: id, name, email, created_at, financial_status, fulfillment_status, total_price, currency, website", output);
                Assert.Contains("pull record LineItem: id, variant_id, sku, quantity, price, website", output);
                Assert.Contains("reader option OrderStatus: Order status", output);
                Assert.Contains("reader option TimeSpan: Time span", output);
                Assert.Contains("settings valid", output);
            }
        }
    }
}
