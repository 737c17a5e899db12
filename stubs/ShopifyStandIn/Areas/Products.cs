// Stand-in for the Shopify Admin API, written from what the connector sends: the Products root fields.
namespace ShopifyStandIn
{
    public static class ProductsResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
