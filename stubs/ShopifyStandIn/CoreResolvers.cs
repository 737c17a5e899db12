// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (see shared/notes/shopify-traffic.md). It is not Shopify: it keeps only what the plug-in relies on.
//
// The core root fields: shop, node(id:), nodes(ids:). A business area adds a file like this one
// (a static Register(ShopifyServer) that calls server.GraphQL.Query/Mutation/Field) and one line in ShopifyServer.Modules.
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

public static class CoreResolvers
{
    public static void Register(ShopifyServer server)
    {
        var g = server.GraphQL;
        g.Query("shop", c => GraphQLShop(c.Store.Shop));
        g.Query("node", c => c.Store.Get(c.Str("id")));
        g.Query("nodes", c => new JArray((c["ids"] as JArray ?? new JArray(c["ids"] ?? new JArray())).Select(id => (JToken)c.Store.Get((string)id) ?? JValue.CreateNull())));
    }

    /// The shop the server starts with; a seed's "Shop" object is merged over it.
    public static JObject DefaultShop(string name) => new JObject
    {
        ["id"] = ShopifyStore.Gid("Shop", 1),
        ["name"] = "Stand-in shop " + name,
        ["email"] = "owner@" + name + ".example",
        ["contactEmail"] = "owner@" + name + ".example",
        ["shopOwnerName"] = "Stand-in Owner",
        ["currencyCode"] = "GBP",
        ["enabledPresentmentCurrencies"] = new JArray("GBP"),
        ["ianaTimezone"] = "Europe/London",
        ["myshopifyDomain"] = name + ".myshopify.com",
        ["url"] = "https://" + name + ".myshopify.com",
        ["primaryDomain"] = new JObject { ["id"] = ShopifyStore.Gid("Domain", 1), ["host"] = name + ".myshopify.com", ["url"] = "https://" + name + ".myshopify.com" },
        ["weightUnit"] = "KILOGRAMS",
        ["taxesIncluded"] = true,
        ["plan"] = new JObject { ["displayName"] = "Development", ["partnerDevelopment"] = true, ["shopifyPlus"] = false },
        ["billingAddress"] = new JObject { ["country"] = "United Kingdom", ["countryCodeV2"] = "GB", ["city"] = "London", ["zip"] = "EC1A 1BB" },
    };

    /// The stored shop with the time-zone fields computed from ianaTimezone where the store has none.
    public static JObject GraphQLShop(JObject shop)
    {
        var s = (JObject)shop.DeepClone();
        var tz = Zone((string)Json.Get(s, "ianaTimezone"));
        var offset = tz.GetUtcOffset(DateTime.UtcNow);
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var abs = offset.Duration();
        if (Json.Get(s, "timezoneOffset") == null) s["timezoneOffset"] = sign + abs.Hours.ToString("00") + abs.Minutes.ToString("00");
        if (Json.Get(s, "timezoneOffsetMinutes") == null) s["timezoneOffsetMinutes"] = (int)offset.TotalMinutes;
        if (Json.Get(s, "timezoneAbbreviation") == null)
        {
            var abbr = tz.IsDaylightSavingTime(DateTime.UtcNow) ? tz.DaylightName : tz.StandardName;
            s["timezoneAbbreviation"] = abbr.Length <= 5 ? abbr : "GMT" + (offset == TimeSpan.Zero ? "" : sign + abs.Hours + (abs.Minutes != 0 ? ":" + abs.Minutes.ToString("00") : ""));
        }
        return s;
    }

    /// The shop as REST's shop.json shows it (snake_case is applied by RestApi.View).
    public static JObject RestShop(JObject shop)
    {
        var s = GraphQLShop(shop);
        var off = (string)s["timezoneOffset"];
        s["iana_timezone"] = s["ianaTimezone"];
        s["timezone"] = "(GMT" + off.Substring(0, 3) + ":" + off.Substring(3) + ") " + (string)s["ianaTimezone"];
        s["currency"] = s["currencyCode"];
        s["domain"] = Json.Get(s, "primaryDomain.host");
        s["shop_owner"] = s["shopOwnerName"];
        s["country_code"] = Json.Get(s, "billingAddress.countryCodeV2");
        return s;
    }

    static TimeZoneInfo Zone(string iana)
    {
        try { return string.IsNullOrEmpty(iana) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(iana); }
        catch (Exception) { return TimeZoneInfo.Utc; }
    }
}
