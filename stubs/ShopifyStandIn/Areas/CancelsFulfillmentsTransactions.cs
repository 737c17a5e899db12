// Stand-in for the Shopify Admin API, written from what the connector sends: the CancelsFulfillmentsTransactions root fields.
namespace ShopifyStandIn
{
    public static class CancelsFulfillmentsTransactionsResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
