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
            var extender = new PushMetaExtender { Api = "rest", ConnectorSettings = new SystemConnectorDTO { SystemId = "1", Company = "shop" } };

            Assert.Equal("Shopify", extender.PrettifiedConnectorName("en"));
            var products = extender.PermittedImports.Single(i => i.Id == "Products");
            Assert.Same(products, extender.MetaDataDocument["Products"]);
            var fields = products.Records.Single().Fields;
            Assert.DoesNotContain(fields, f => f.Id == GlobalResources.TFM_SYSTEM_FLD_ERROR_MSG || f.Id == GlobalResources.TFM_SYSTEM_FLD_WARNING_MSG);
            Assert.All(fields, f => Assert.Equal(f.Id, f.Description));
        }
    }
}
