// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (the root fields and fields its GraphQL documents ask for). It is not Shopify: it keeps only what the plug-in relies on.
//
// The core root fields: shop, node(id:), nodes(ids:). A business area adds a file like this one
// (a static Register(ShopifyServer) that calls server.GraphQL.Query/Mutation/Field) and one line in ShopifyServer.Modules.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

public static class CoreResolvers
{
    public static void Register(ShopifyServer server)
    {
        var g = server.GraphQL;
        g.Query("shop", c => c.Store.Shop);
        g.Query("node", c => c.Store.Get(c.Str("id")));
        g.Query("nodes", c => new JArray((c["ids"] as JArray ?? new JArray(c["ids"] ?? new JArray())).Select(id => (JToken)c.Store.Get((string)id) ?? JValue.CreateNull())));
    }

    /// The shop the server starts with (the plug-in reads its currency and its IANA time zone); a seed's "Shop" object is merged over it.
    public static JObject DefaultShop() => new JObject
    {
        ["currencyCode"] = "GBP",
        ["ianaTimezone"] = "Europe/London",
    };
}
