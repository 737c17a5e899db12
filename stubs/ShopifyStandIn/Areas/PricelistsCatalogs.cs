// Stand-in for the Shopify Admin API, written from what the connector sends: the PricelistsCatalogs root fields.
namespace ShopifyStandIn
{
    public static class PricelistsCatalogsResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
