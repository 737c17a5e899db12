// Stand-in for the Shopify Admin API, written from what the connector sends: the PricelistsCatalogs root fields.
// Price lists (PriceList) keep their fixed prices in "prices" ({__typename PriceListPrice, variantId, price, originType,
// quantityPriceBreaks}); catalogs (CompanyLocationCatalog) keep priceListId, publicationId and companyLocationIds.
// A catalog's "lockedAnswers" (a number, seeded or set by a test) makes that many catalogContextUpdate calls answer
// CATALOG_CONTEXT_LOCKED before the change is made.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class PricelistsCatalogsResolvers
    {
        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;
            g.Query("priceLists", c => c.List("PriceList"));
            g.Query("priceList", c => c.Store.Get(c.Str("id")));
            // Only CompanyLocationCatalog objects are listed, and any type argument goes unread,
            // unlike Shopify's catalogs query, which also returns market and app catalogs and can
            // filter them by type.
            g.Query("catalogs", c => c.List("CompanyLocationCatalog"));
            g.Query("catalog", c => c.Store.Get(c.Str("id")));
            g.Field("PriceList", "prices", c => c.Connection(((c.Parent["prices"] as JArray) ?? new JArray())
                .Where(p => c.Str("originType") == null || (string)p["originType"] == c.Str("originType")), "PriceListPrice"));
            g.Field("PriceListPrice", "variant", c => c.Store.Get((string)c.Parent["variantId"]) ?? new JObject { ["id"] = c.Parent["variantId"] });
            g.Field("CompanyLocationCatalog", "priceList", c => c.Store.Get((string)c.Parent["priceListId"]));
            g.Field("CompanyLocationCatalog", "companyLocations", c => c.Connection(((c.Parent["companyLocationIds"] as JArray) ?? new JArray())
                .Select(id => (JToken)c.Store.Get((string)id) ?? new JObject { ["id"] = id }), "CompanyLocation"));

            g.Mutation("priceListCreate", c =>
            {
                var ue = c.UserErrors();
                var name = (string)ue.Required(c.Args, "input", "name");
                ue.Required(c.Args, "input", "currency");
                if (name != null && c.Store.All("PriceList").Any(p => (string)p["name"] == name)) ue.Add("Name has already been taken", "TAKEN", "input", "name");
                if (ue.Any) return ue.Payload(new JObject { ["priceList"] = null });
                var input = c.Obj("input");
                return ue.Payload(new JObject { ["priceList"] = c.Store.Add("PriceList", new JObject { ["name"] = name, ["currency"] = input["currency"], ["parent"] = input["parent"]?.DeepClone(), ["prices"] = new JArray() }) });
            });

            g.Mutation("publicationCreate", c =>
            {
                var ue = c.UserErrors();
                return ue.Payload(new JObject { ["publication"] = c.Store.Add("Publication", (JObject)(c.Obj("input") ?? new JObject()).DeepClone()) });
            });

            g.Mutation("catalogCreate", c =>
            {
                var ue = c.UserErrors();
                var input = c.Obj("input");
                ue.Required(c.Args, "input", "title");
                ue.Required(c.Args, "input", "status");
                var locations = (UserErrors.At(c.Args, "input", "context", "companyLocationIds") as JArray) ?? new JArray();
                for (int i = 0; i < locations.Count; i++) ue.Existing(c.Args, "CompanyLocation", "input", "context", "companyLocationIds", i.ToString());
                if (!Json.IsBlank(input?["priceListId"])) ue.Existing(c.Args, "PriceList", "input", "priceListId");
                if (!Json.IsBlank(input?["publicationId"])) ue.Existing(c.Args, "Publication", "input", "publicationId");
                if (ue.Any) return ue.Payload(new JObject { ["catalog"] = null });
                return ue.Payload(new JObject { ["catalog"] = c.Store.Add("CompanyLocationCatalog", new JObject
                {
                    ["title"] = input["title"], ["status"] = input["status"], ["priceListId"] = input["priceListId"],
                    ["publicationId"] = input["publicationId"], ["companyLocationIds"] = locations.DeepClone()
                }) });
            });

            g.Mutation("catalogContextUpdate", c =>
            {
                var ue = c.UserErrors();
                var catalog = ue.Existing(c.Args, "CompanyLocationCatalog", "catalogId");
                if (catalog == null) return ue.Payload(new JObject { ["catalog"] = null });
                if ((Json.Int(catalog["lockedAnswers"]) ?? 0) > 0)
                {
                    catalog["lockedAnswers"] = (int)catalog["lockedAnswers"] - 1;
                    return ue.Add("Catalog is locked while its contexts are being changed", "CATALOG_CONTEXT_LOCKED").Payload(new JObject { ["catalog"] = null });
                }
                var assigned = (catalog["companyLocationIds"] as JArray) ?? new JArray();
                var add = (UserErrors.At(c.Args, "contextsToAdd", "companyLocationIds") as JArray) ?? new JArray();
                var remove = (UserErrors.At(c.Args, "contextsToRemove", "companyLocationIds") as JArray) ?? new JArray();
                for (int i = 0; i < add.Count; i++)
                {
                    if (ue.Existing(c.Args, "CompanyLocation", "contextsToAdd", "companyLocationIds", i.ToString()) == null) continue;
                    if (assigned.Any(id => (string)id == (string)add[i])) ue.Add("Company location " + add[i] + " is already assigned to the catalog", "CONTEXT_ALREADY_ASSIGNED_TO_CATALOG", "contextsToAdd", "companyLocationIds", i.ToString());
                }
                for (int i = 0; i < remove.Count; i++) ue.Existing(c.Args, "CompanyLocation", "contextsToRemove", "companyLocationIds", i.ToString());
                if (ue.Any) return ue.Payload(new JObject { ["catalog"] = null });
                catalog["companyLocationIds"] = new JArray(assigned.Concat(add).Where(id => !remove.Any(r => (string)r == (string)id)).Select(id => (string)id).Distinct());
                return ue.Payload(new JObject { ["catalog"] = catalog });
            });

            g.Mutation("quantityPricingByVariantUpdate", c =>
            {
                var ue = c.UserErrors();
                var list = ue.Existing(c.Args, "PriceList", "priceListId");
                JArray Input(string name) => (UserErrors.At(c.Args, "input", name) as JArray) ?? new JArray();
                var prices = Input("pricesToAdd");
                var breaks = Input("quantityPriceBreaksToAdd");
                for (int i = 0; i < prices.Count; i++)
                {
                    ue.Existing(c.Args, "ProductVariant", "input", "pricesToAdd", i.ToString(), "variantId");
                    ue.Required(c.Args, "input", "pricesToAdd", i.ToString(), "price", "amount");
                    var currency = (string)UserErrors.At(prices[i], "price", "currencyCode");
                    if (list != null && currency != null && currency != (string)list["currency"])
                        ue.Add("Currency " + currency + " does not match the price list's currency " + list["currency"], "PRICE_ADD_CURRENCY_MISMATCH", "input", "pricesToAdd", i.ToString(), "price", "currencyCode");
                }
                var fixedVariants = ((list?["prices"] as JArray) ?? new JArray()).Select(p => (string)p["variantId"]).Concat(prices.Select(p => (string)p["variantId"])).ToList();
                for (int i = 0; i < breaks.Count; i++)
                {
                    if (ue.Existing(c.Args, "ProductVariant", "input", "quantityPriceBreaksToAdd", i.ToString(), "variantId") != null && list != null
                        && !fixedVariants.Contains((string)breaks[i]["variantId"]))
                        ue.Add("Variant " + breaks[i]["variantId"] + " has no fixed price on the price list", "QUANTITY_PRICE_BREAK_ADD_PRICE_LIST_PRICE_NOT_FOUND", "input", "quantityPriceBreaksToAdd", i.ToString(), "variantId");
                    ue.Required(c.Args, "input", "quantityPriceBreaksToAdd", i.ToString(), "minimumQuantity");
                    ue.Required(c.Args, "input", "quantityPriceBreaksToAdd", i.ToString(), "price", "amount");
                }
                if (ue.Any) return ue.Payload(new JObject { ["productVariants"] = null });

                lock (c.Store.Sync)
                {
                    var stored = (JArray)(list["prices"] ?? (list["prices"] = new JArray()));
                    JObject PriceOf(JToken variantId) => stored.OfType<JObject>().FirstOrDefault(p => (string)p["variantId"] == (string)variantId);
                    var dropped = Input("pricesToDeleteByVariantId").Select(v => (string)v).ToList();
                    foreach (var p in stored.OfType<JObject>().Where(p => dropped.Contains((string)p["variantId"])).ToList()) p.Remove();
                    foreach (var v in Input("quantityPriceBreaksToDeleteByVariantId")) PriceOf(v)?.Property("quantityPriceBreaks")?.Remove();
                    var breakIds = Input("quantityPriceBreaksToDelete").Select(v => (string)v).ToList();
                    foreach (var b in stored.SelectMany(p => (p["quantityPriceBreaks"] as JArray) ?? new JArray()).Where(b => breakIds.Contains((string)b["id"])).ToList()) b.Remove();
                    foreach (JObject p in prices)
                    {
                        var entry = PriceOf(p["variantId"]);
                        if (entry == null) stored.Add(entry = new JObject { ["__typename"] = "PriceListPrice", ["variantId"] = p["variantId"], ["originType"] = "FIXED" });
                        entry["price"] = new JObject { ["amount"] = p["price"]["amount"], ["currencyCode"] = list["currency"] };
                        if (p["compareAtPrice"] != null) entry["compareAtPrice"] = p["compareAtPrice"].DeepClone();
                    }
                    foreach (JObject b in breaks)
                    {
                        var entry = PriceOf(b["variantId"]);
                        var held = (JArray)(entry["quantityPriceBreaks"] ?? (entry["quantityPriceBreaks"] = new JArray()));
                        held.OfType<JObject>().FirstOrDefault(x => (string)x["minimumQuantity"] == (string)b["minimumQuantity"])?.Remove();
                        held.Add(new JObject { ["id"] = c.Store.NewId("QuantityPriceBreak"), ["minimumQuantity"] = b["minimumQuantity"], ["price"] = new JObject { ["amount"] = b["price"]["amount"], ["currencyCode"] = list["currency"] } });
                    }
                    c.Store.Reindex(list);
                }
                return ue.Payload(new JObject { ["productVariants"] = new JArray(prices.Concat(breaks).Select(p => (string)p["variantId"]).Distinct().Select(id => c.Store.Get(id))) });
            });
        }
    }
}
