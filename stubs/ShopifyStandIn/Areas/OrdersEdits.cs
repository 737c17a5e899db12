// Stand-in for the Shopify Admin API, written from what the connector sends: the OrdersEdits root fields.
namespace ShopifyStandIn
{
    public static class OrdersEditsResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
