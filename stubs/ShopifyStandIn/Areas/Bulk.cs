// Stand-in for the Shopify Admin API, written from what the connector sends: the Bulk root fields.
namespace ShopifyStandIn
{
    public static class BulkResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
