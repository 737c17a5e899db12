// Stand-in for the Shopify Admin API, written from what the connector sends: the Reads root fields.
namespace ShopifyStandIn
{
    public static class ReadsResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
