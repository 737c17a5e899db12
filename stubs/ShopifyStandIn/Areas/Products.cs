// Stand-in for the Shopify Admin API, written from what the connector sends: the Products root fields.
// productSet creates or replaces a product (a title it is given must not be blank; its variants: listed ones with an id
// are updated, the others created, the missing ones dropped), product/products read them (variants paged), productVariantsBulkCreate/Update add or change
// variants (their metafields kept as metafieldsSet keeps them), publications lists the sales channels and publishablePublish
// publishes a product to them.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class ProductsResolvers
    {
        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;
            var store = server.Store;

            g.Query("product", c => store.Get(c.Str("id")) is JObject p && ShopifyStore.TypeOf(p["id"]) == "Product" ? p : null);
            g.Query("products", c => c.List("Product"));

            g.Mutation("productSet", c =>
            {
                var ue = c.UserErrors();
                var input = c.Obj("input") ?? new JObject();
                var id = (string)UserErrors.At(c.Args, "identifier", "id") ?? (string)input["id"];
                JObject product = null;
                if (id != null && (product = store.Get(id)) == null || product != null && ShopifyStore.TypeOf(product["id"]) != "Product")
                    ue.Add("Product does not exist", "PRODUCT_DOES_NOT_EXIST", "identifier", "id");
                if (product == null || input["title"] != null) ue.Required(c.Args, "input", "title");
                var variants = input["variants"] as JArray;
                for (int i = 0; variants != null && i < variants.Count; i++)
                    if (!Json.IsBlank(variants[i]["id"]) && !(product?["variants"] is JArray own && own.Any(v => Json.SameId(v["id"], variants[i]["id"]))))
                        ue.Add("Product variant does not exist", "PRODUCT_VARIANT_DOES_NOT_EXIST", "input", "variants", i.ToString(), "id");
                if (ue.Any) return ue.Payload(new JObject { ["product"] = null });

                var changes = (JObject)input.DeepClone();
                changes.Remove("id"); changes.Remove("variants"); changes.Remove("metafields"); changes.Remove("productOptions");
                if (product == null) product = store.Add("Product", changes);
                else { store.Update((string)product["id"], changes); }
                if (input["productOptions"] is JArray options) product["options"] = Options(options);
                if (variants != null)
                {
                    var old = product["variants"] as JArray ?? new JArray();
                    var list = new JArray();
                    foreach (JObject v in variants.OfType<JObject>())
                    {
                        var current = Json.IsBlank(v["id"]) ? null : old.OfType<JObject>().First(o => Json.SameId(o["id"], v["id"]));
                        list.Add(Variant(store, current, v));
                    }
                    product["variants"] = list;
                }
                else if (!(product["variants"] is JArray))
                    product["variants"] = new JArray(Variant(store, null, new JObject()));
                SetMetafields(store, product, input["metafields"] as JArray);
                store.Reindex(product);
                return ue.Payload(new JObject { ["product"] = product, ["productSetOperation"] = null });
            });

            // In this stub, publications are always the two fixed channels seeded here when the
            // store has none, whereas Shopify lists the shop's own sales channels.
            if (store.All("Publication").Count == 0)
                foreach (var name in new[] { "Online Store", "Point of Sale" }) store.Add("Publication", new JObject { ["name"] = name });
            g.Query("publications", c => c.Connection(store.All("Publication"), "Publication"));
            g.Mutation("publishablePublish", c =>
            {
                var ue = c.UserErrors();
                var target = ue.Existing(c.Args, null, "id");
                var input = c.Arr("input") ?? new JArray();
                for (int i = 0; i < input.Count; i++)
                    if (ue.Existing(input[i], "Publication", "publicationId") == null)
                        ue.List.Last["field"] = new JArray("input", i.ToString(), "publicationId");
                if (ue.Any) return ue.Payload(new JObject { ["publishable"] = null });
                var on = target["publishedOn"] as JArray ?? (JArray)(target["publishedOn"] = new JArray());
                foreach (var p in input) if (!on.Any(x => (string)x == (string)p["publicationId"])) on.Add((string)p["publicationId"]);
                return ue.Payload(new JObject { ["publishable"] = target });
            });

            g.Mutation("productVariantsBulkUpdate", c => Variants(c, false));
            g.Mutation("productVariantsBulkCreate", c => Variants(c, true));
        }

        // productVariantsBulkCreate/Update: every variant is checked first; nothing is changed when one is refused.
        static JToken Variants(FieldContext c, bool create)
        {
            var ue = c.UserErrors();
            var product = ue.Existing(c.Args, "Product", "productId");
            var variants = c.Arr("variants") ?? new JArray();
            var own = product?["variants"] as JArray ?? new JArray();
            for (int i = 0; product != null && i < variants.Count; i++)
                if (!create && (Json.IsBlank(variants[i]["id"]) || !own.Any(v => Json.SameId(v["id"], variants[i]["id"]))))
                    ue.Add("Product variant does not exist", "PRODUCT_VARIANT_DOES_NOT_EXIST", "variants", i.ToString(), "id");
            if (ue.Any) return ue.Payload(new JObject { ["product"] = null, ["productVariants"] = null });
            var written = new JArray();
            foreach (JObject v in variants.OfType<JObject>())
            {
                var current = create ? null : own.OfType<JObject>().First(o => Json.SameId(o["id"], v["id"]));
                var variant = Variant(c.Store, current, v);
                if (current == null) own.Add(variant);
                written.Add(variant);
            }
            product["variants"] = own;
            product["updatedAt"] = c.Store.Now;
            c.Store.Reindex(product);
            return ue.Payload(new JObject { ["product"] = product, ["productVariants"] = written });
        }

        // A new variant (with its inventory item) or the stored one changed by the input.
        static JObject Variant(ShopifyStore store, JObject current, JObject input)
        {
            var v = current ?? new JObject { ["id"] = store.NewId("ProductVariant"), ["inventoryItem"] = new JObject { ["id"] = store.NewId("InventoryItem") } };
            var changes = (JObject)input.DeepClone();
            // Variant quantities in inventoryQuantities are dropped here, so no stock is recorded
            // for the variant, unlike Shopify, which sets the given available quantities at the
            // listed locations when a variant is created.
            changes.Remove("id"); changes.Remove("metafields"); changes.Remove("inventoryQuantities");
            if (changes["inventoryItem"] is JObject item) { changes.Remove("inventoryItem"); ShopifyStore.Merge((JObject)v["inventoryItem"], item); }
            if (changes["optionValues"] is JArray values)
                changes["selectedOptions"] = new JArray(values.Select(o => new JObject { ["name"] = o["optionName"], ["value"] = o["name"] }));
            ShopifyStore.Merge(v, changes);
            if (v["title"] == null || changes["optionValues"] != null)
                v["title"] = v["selectedOptions"] is JArray so && so.Count > 0 ? string.Join(" / ", so.Select(o => (string)o["value"])) : "Default Title";
            SetMetafields(store, v, input["metafields"] as JArray);
            return v;
        }

        static JArray Options(JArray options) => new JArray(options.OfType<JObject>().Select((o, i) => new JObject
        {
            ["name"] = o["name"],
            ["position"] = o["position"] ?? i + 1,
            ["values"] = new JArray((o["values"] as JArray ?? new JArray()).Select(x => x["name"]))
        }));

        // Metafields of the owner by namespace and key, kept as the Metafield objects metafieldsSet keeps (a new one gets an id).
        internal static JObject SetMetafields(ShopifyStore store, JObject owner, JArray metafields)
        {
            JObject last = null;
            if (metafields == null) return null;
            foreach (var m in metafields.OfType<JObject>())
            {
                var ns = (string)m["namespace"] ?? "custom";
                var found = store.All("Metafield").FirstOrDefault(x => (string)x["ownerId"] == (string)owner["id"] && (string)x["namespace"] == ns && (string)x["key"] == (string)m["key"]);
                var metafield = new JObject { ["namespace"] = ns, ["key"] = m["key"], ["value"] = m["value"], ["type"] = m["type"] ?? found?["type"] ?? "single_line_text_field", ["ownerId"] = owner["id"] };
                last = found == null ? store.Add("Metafield", metafield) : store.Update((string)found["id"], metafield);
            }
            return last;
        }
    }
}
