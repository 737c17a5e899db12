// Stand-in for the Shopify Admin API, written from what the connector sends: the CustomersCompanies root fields.
namespace ShopifyStandIn
{
    public static class CustomersCompaniesResolvers
    {
        public static void Register(ShopifyServer server)
        {
        }
    }
}
