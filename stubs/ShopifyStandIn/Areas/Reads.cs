// Stand-in for the Shopify Admin API, written from what the connector sends: the Reads root fields.
// orders/products (paged, query: filtered), order(id:), and shopifyPaymentsAccount with its payouts and balance
// transactions; a balance transaction is searched by its payout's issue date and status (payout_date, payout_status).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class ReadsResolvers
    {
        static readonly Dictionary<string, string> OrderSearch = new Dictionary<string, string> { ["created_at"] = "createdAt", ["financial_status"] = "displayFinancialStatus" };
        static readonly Dictionary<string, string> PayoutSearch = new Dictionary<string, string> { ["issued_at"] = "issuedAt" };
        static readonly Dictionary<string, string> BalanceSearch = new Dictionary<string, string> { ["payout_date"] = "payout.issuedAt", ["payout_status"] = "payout.status" };

        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;
            g.Query("orders", c => c.List("Order", OrderSearch));
            g.Query("order", c => ShopifyStore.TypeOf(c["id"]) == null ? throw new GraphQLError("Invalid global id '" + c.Str("id") + "'", "argumentLiteralsIncompatible")
                : c.Store.Get(c.Str("id")) is JObject o && ShopifyStore.TypeOf(o["id"]) == "Order" ? o : null);
            g.Query("shopifyPaymentsAccount", c => new JObject { ["__typename"] = "ShopifyPaymentsAccount", ["id"] = ShopifyStore.Gid("ShopifyPaymentsAccount", 1) });
            g.Field("ShopifyPaymentsAccount", "payouts", c => c.List("ShopifyPaymentsPayout", PayoutSearch));
            g.Field("ShopifyPaymentsAccount", "balanceTransactions", c =>
            {
                var search = SearchQuery.Parse(c.Str("query"), BalanceSearch);
                var payouts = c.Store.All("ShopifyPaymentsPayout");
                return c.Connection(c.Store.All("ShopifyPaymentsBalanceTransaction").Where(t =>
                {
                    var view = (JObject)t.DeepClone();
                    view["payout"] = payouts.FirstOrDefault(p => Json.SameId(p["id"], Json.Get(t, "associatedPayout.id")))?.DeepClone();
                    return search.Matches(view);
                }), "ShopifyPaymentsBalanceTransaction");
            });
        }
    }
}
