// Stand-in for the Shopify Admin API, written from what the connector sends: the InventoryMetafields root fields.
//
// inventorySetQuantities(input:) @idempotent(key:): sets the named quantity (available / on_hand) of stored InventoryItems
// at stored Locations, kept as InventoryLevel objects {inventoryItemId, locationId, quantities:[{name, quantity}]}
// (REST: inventory_levels.json?inventory_item_id=n). All or nothing; a key seen before answers its first answer again.
// metafieldsSet / metafieldsDelete(metafields:): Metafield objects {namespace, key, value, type, ownerId} (REST:
// metafields.json?metafield[owner_id]=n); all or nothing, userErrors carry field ["metafields","i",...] and elementIndex.
// BundleWriter's REST metafield paths are served by the generic REST (RestApi.cs).
using System.Collections.Generic;
using System.Linq;
using GraphQLParser.AST;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class InventoryMetafieldsResolvers
    {
        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;
            var answered = new Dictionary<string, JToken>();
            g.Mutation("inventorySetQuantities", c =>
            {
                var key = IdempotencyKey(c);
                if (string.IsNullOrWhiteSpace(key)) throw new GraphQLError("The @idempotent directive with a key is required for this mutation.", "BAD_REQUEST");
                if (answered.TryGetValue(key, out var earlier)) return earlier.DeepClone();
                var ue = c.UserErrors();
                var name = (string)ue.Required(c.Args, "input", "name");
                if (name != null && name != "available" && name != "on_hand") ue.Add("The quantity name must be either 'available' or 'on_hand'.", "INVALID_NAME", "input", "name");
                ue.Required(c.Args, "input", "reason");
                var rows = UserErrors.At(c.Args, "input", "quantities") as JArray ?? new JArray();
                if (rows.Count == 0) ue.Add("Quantities can't be blank", "BLANK", "input", "quantities");
                var levels = new List<JObject>();
                for (var i = 0; i < rows.Count; i++)
                {
                    var at = new[] { "input", "quantities", i.ToString() };
                    var item = ue.Existing(c.Args, "InventoryItem", at.Concat(new[] { "inventoryItemId" }).ToArray());
                    var location = ue.Existing(c.Args, "Location", at.Concat(new[] { "locationId" }).ToArray());
                    ue.Required(c.Args, at.Concat(new[] { "quantity" }).ToArray());
                    var level = item == null || location == null ? null : Level(c.Store, item, location);
                    levels.Add(level);
                    var compare = rows[i] as JObject;
                    if (compare?.Property("changeFromQuantity") == null) ue.Add("The changeFromQuantity is required.", "CHANGE_FROM_QUANTITY_REQUIRED", at.Concat(new[] { "changeFromQuantity" }).ToArray());
                    else if (item != null && location != null && name != null && compare["changeFromQuantity"].Type != JTokenType.Null && Json.Int(compare["changeFromQuantity"]) != Quantity(level, name))
                        ue.Add("The specified compare quantity does not match the current quantity.", "CHANGE_FROM_QUANTITY_STALE", at.Concat(new[] { "changeFromQuantity" }).ToArray());
                }
                JObject group = null;
                if (!ue.Any)
                {
                    var changes = new JArray();
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var level = levels[i] ?? c.Store.Add("InventoryLevel", new JObject { ["inventoryItemId"] = rows[i]["inventoryItemId"], ["locationId"] = rows[i]["locationId"], ["quantities"] = new JArray() });
                        var after = Json.Int(rows[i]["quantity"]) ?? 0;
                        var delta = after - Quantity(level, name);
                        var quantities = (JArray)level["quantities"];
                        quantities.OfType<JObject>().FirstOrDefault(q => (string)q["name"] == name)?.Remove();
                        quantities.Add(new JObject { ["name"] = name, ["quantity"] = after });
                        level["updatedAt"] = c.Store.Now;
                        changes.Add(new JObject { ["name"] = name, ["delta"] = delta, ["quantityAfterChange"] = after, ["inventoryItemId"] = rows[i]["inventoryItemId"], ["locationId"] = rows[i]["locationId"] });
                    }
                    group = c.Store.Add("InventoryAdjustmentGroup", new JObject { ["reason"] = c.Args["input"]["reason"], ["referenceDocumentUri"] = c.Args["input"]["referenceDocumentUri"], ["changes"] = changes });
                }
                var payload = ue.Payload(new JObject { ["inventoryAdjustmentGroup"] = group });
                answered[key] = payload.DeepClone();
                return payload;
            });

            // This stub puts no cap on how many metafields one call may set, whereas Shopify
            // rejects more than 25. It also stores each value without checking it against its
            // type, whereas Shopify returns a userError when a value does not fit the metafield's
            // type.
            g.Mutation("metafieldsSet", c =>
            {
                var ue = c.UserErrors();
                var inputs = c.Arr("metafields") ?? new JArray();
                var found = new List<JObject>();
                for (var i = 0; i < inputs.Count; i++)
                {
                    var at = new[] { "metafields", i.ToString() };
                    var owner = ue.Existing(c.Args, null, at.Concat(new[] { "ownerId" }).ToArray());
                    ue.Required(c.Args, at.Concat(new[] { "key" }).ToArray());
                    ue.Required(c.Args, at.Concat(new[] { "value" }).ToArray());
                    var existing = owner == null ? null : Metafield(c.Store, inputs[i]);
                    if (existing == null && owner != null) ue.Required(c.Args, at.Concat(new[] { "type" }).ToArray());
                    found.Add(existing);
                }
                var saved = new JArray();
                if (!ue.Any)
                    for (var i = 0; i < inputs.Count; i++)
                    {
                        var input = (JObject)inputs[i];
                        var metafield = new JObject { ["namespace"] = input["namespace"] ?? "custom", ["key"] = input["key"], ["value"] = input["value"], ["type"] = input["type"] ?? found[i]?["type"], ["ownerId"] = input["ownerId"] };
                        saved.Add(found[i] == null ? c.Store.Add("Metafield", metafield) : c.Store.Update((string)found[i]["id"], metafield));
                    }
                return ElementIndexes(ue.Payload(new JObject { ["metafields"] = ue.Any ? null : saved }));
            });

            g.Field("Metafield", "owner", c => c.Store.Get((string)c.Parent["ownerId"]));

            g.Mutation("metafieldsDelete", c =>
            {
                var ue = c.UserErrors();
                var inputs = c.Arr("metafields") ?? new JArray();
                for (var i = 0; i < inputs.Count; i++)
                {
                    var at = new[] { "metafields", i.ToString() };
                    ue.Existing(c.Args, null, at.Concat(new[] { "ownerId" }).ToArray());
                    ue.Required(c.Args, at.Concat(new[] { "key" }).ToArray());
                }
                var deleted = new JArray();
                if (!ue.Any)
                    foreach (var input in inputs)
                    {
                        var metafield = Metafield(c.Store, input);
                        if (metafield != null) c.Store.Remove((string)metafield["id"]);
                        deleted.Add(metafield == null ? JValue.CreateNull() : new JObject { ["ownerId"] = input["ownerId"], ["namespace"] = metafield["namespace"], ["key"] = metafield["key"] });
                    }
                return ElementIndexes(ue.Payload(new JObject { ["deletedMetafields"] = ue.Any ? null : deleted }));
            });
        }

        // The key of the field's @idempotent(key:) directive, a literal or a variable.
        static string IdempotencyKey(FieldContext c)
        {
            var value = c.Field.Directives?.FirstOrDefault(d => d.Name.StringValue == "idempotent")?.Arguments?.FirstOrDefault(a => a.Name.StringValue == "key")?.Value;
            return value is GraphQLVariable v ? (string)c.Variables?[v.Name.StringValue] : value is GraphQLStringValue s ? s.Value.ToString() : null;
        }

        static JObject Level(ShopifyStore store, JObject item, JObject location) =>
            store.All("InventoryLevel").FirstOrDefault(l => Json.SameId(l["inventoryItemId"], item["id"]) && Json.SameId(l["locationId"], location["id"]));

        static int Quantity(JObject level, string name) =>
            Json.Int((level?["quantities"] as JArray)?.OfType<JObject>().FirstOrDefault(q => (string)q["name"] == name)?["quantity"]) ?? 0;

        static JObject Metafield(ShopifyStore store, JToken input) =>
            store.All("Metafield").FirstOrDefault(m => (string)m["ownerId"] == (string)input["ownerId"]
                && (string)m["namespace"] == ((string)input["namespace"] ?? "custom") && (string)m["key"] == (string)input["key"]);

        // Each userError names the metafield it is about by its index too.
        static JObject ElementIndexes(JObject payload)
        {
            foreach (var error in ((JArray)payload["userErrors"]).OfType<JObject>())
                error["elementIndex"] = int.TryParse((string)error["field"]?[1], out var i) ? i : (int?)null;
            return payload;
        }
    }
}
