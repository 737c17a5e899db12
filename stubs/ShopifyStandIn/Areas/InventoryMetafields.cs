// Stand-in for the Shopify Admin API, written from what the connector sends: the InventoryMetafields root fields.
namespace ShopifyStandIn
{
    public static class InventoryMetafieldsResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
