// Stand-in for the Shopify Admin API, written from what the connector sends: the CancelsFulfillmentsTransactions root fields.
//
// Orders (seeded, or made by orderCreate) keep, nested: "fulfillmentOrders" (made from the order's lineItems at the first
// Location when the order has none), "fulfillments", "transactions" (OrderTransaction) and "refunds". References to
// other objects are kept as ids ("locationId", "lineItemId", "parentTransactionId", "transactionIds") so that the store's
// index keeps pointing at the objects themselves. Seed a fulfillment order as
//   { "id": "gid://shopify/FulfillmentOrder/11", "locationId": "gid://shopify/Location/1",
//     "lineItems": [ { "id": "gid://shopify/FulfillmentOrderLineItem/21", "lineItemId": "gid://shopify/LineItem/1", "totalQuantity": 2, "remainingQuantity": 2 } ] }
// and a transaction as { "id": "gid://shopify/OrderTransaction/5", "kind": "AUTHORIZATION", "status": "SUCCESS", "gateway": "bogus", "amount": "30.00" }.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class CancelsFulfillmentsTransactionsResolvers
    {
        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;

            g.Query("job", c =>
            {
                var job = c.Store.Get(c.Str("id"));
                if (job == null || ShopifyStore.TypeOf(job["id"]) != "Job") return null;
                var answer = job.DeepClone();
                job["done"] = true;   // a job runs until it is next looked at
                return answer;
            });
            g.Query("fulfillmentOrder", c => c.Store.Get(c.Str("id")) is JObject o && ShopifyStore.TypeOf(o["id"]) == "FulfillmentOrder" ? o : null);
            g.Query("fulfillmentOrders", c => c.Connection(c.Store.All("Order").SelectMany(o => FulfillmentOrders(c.Store, o))
                .Where(fo => c.Bool("includeClosed") == true || Status(fo) != "CLOSED"), "FulfillmentOrder"));

            g.Field("Order", "fulfillmentOrders", c => c.Connection(FulfillmentOrders(c.Store, c.Parent), "FulfillmentOrder"));
            g.Field("Order", "transactions", c => new JArray(Transactions(c.Store, c.Parent)
                .Where(t => c.Bool("capturable") != true || Capturable(c.Parent, t) > 0).Select(t => View(c.Parent, t))));
            g.Field("FulfillmentOrder", "status", c => Status(c.Parent));
            g.Field("FulfillmentOrder", "supportedActions", c => Status(c.Parent) == "CLOSED" ? new JArray() : new JArray(new JObject { ["action"] = "CREATE_FULFILLMENT" }));
            g.Field("FulfillmentOrder", "orderId", c => OrderOf(c.Parent)?["id"]);
            g.Field("FulfillmentOrder", "assignedLocation", c => c.Parent["assignedLocation"] ?? new JObject { ["location"] = Ref(c.Store, (string)c.Parent["locationId"]) });
            g.Field("FulfillmentOrderLineItem", "lineItem", c => c.Parent["lineItem"] ?? Ref(c.Store, (string)c.Parent["lineItemId"]));
            g.Field("Refund", "transactions", c => new JArray(((JArray)c.Parent["transactionIds"] ?? new JArray())
                .Select(id => c.Store.Get((string)id)).Where(t => t != null).Select(t => View(OrderOf(t), t))));

            g.Mutation("orderCancel", c =>
            {
                var ue = c.UserErrors();
                var order = ue.Existing(c.Args, "Order", "orderId");
                ue.Required(c.Args, "reason");
                if (Json.IsBlank(c["restock"])) ue.Add("Restock can't be blank", "BLANK", "restock");
                if (order != null && !Json.IsBlank(order["cancelledAt"])) ue.Add("Order has already been cancelled", "INVALID", "orderId");
                if (ue.Any) return ue.Payload(new JObject { ["job"] = null }, "orderCancelUserErrors");
                // The order is marked cancelled at once here, while Shopify carries out the
                // cancellation in the returned job.
                order["cancelledAt"] = c.Store.Now;
                order["cancelReason"] = c["reason"];
                if (!Json.IsBlank(c["staffNote"])) order["staffNote"] = c["staffNote"];
                var job = c.Store.Add("Job", new JObject { ["done"] = false, ["orderId"] = order["id"] });
                return ue.Payload(new JObject { ["job"] = job }, "orderCancelUserErrors");
            });

            g.Mutation("fulfillmentCreate", c =>
            {
                var ue = c.UserErrors();
                var groups = ue.Required(c.Args, "fulfillment", "lineItemsByFulfillmentOrder") as JArray ?? new JArray();
                var plan = new List<(JObject line, int quantity)>();
                JObject order = null, first = null;
                for (int i = 0; i < groups.Count; i++)
                {
                    var at = new[] { "fulfillment", "lineItemsByFulfillmentOrder", i.ToString(), "fulfillmentOrderId" };
                    var fo = ue.Existing(c.Args, "FulfillmentOrder", at);
                    if (fo == null) continue;
                    first = first ?? fo;
                    order = order ?? OrderOf(fo);
                    if (OrderOf(fo) != order) { ue.Add("Fulfillment orders must belong to the same order", "INVALID", at); continue; }
                    if (Status(fo) == "CLOSED") { ue.Add("Fulfillment order " + fo["id"] + " is closed", "INVALID", at); continue; }
                    var lines = ((JArray)fo["lineItems"] ?? new JArray()).OfType<JObject>().ToList();
                    if (!(groups[i]["fulfillmentOrderLineItems"] is JArray wanted))
                    {
                        plan.AddRange(lines.Where(l => (int)l["remainingQuantity"] > 0).Select(l => (l, (int)l["remainingQuantity"])));
                        continue;
                    }
                    for (int j = 0; j < wanted.Count; j++)
                    {
                        var linePath = new[] { "fulfillment", "lineItemsByFulfillmentOrder", i.ToString(), "fulfillmentOrderLineItems", j.ToString() };
                        var line = lines.FirstOrDefault(l => Json.SameId(l["id"], wanted[j]["id"]));
                        int quantity = Json.Int(wanted[j]["quantity"]) ?? 0;
                        if (line == null) ue.Add("Fulfillment order line item does not exist", "NOT_FOUND", linePath.Concat(new[] { "id" }).ToArray());
                        else if (quantity <= 0 || quantity > (int)line["remainingQuantity"] - plan.Where(p => p.line == line).Sum(p => p.quantity))
                            ue.Add("Quantity " + quantity + " is more than the " + line["remainingQuantity"] + " left to fulfil", "INVALID", linePath.Concat(new[] { "quantity" }).ToArray());
                        else plan.Add((line, quantity));
                    }
                }
                if (!ue.Any && plan.Count == 0) ue.Add("Nothing is left to fulfil", "INVALID", "fulfillment", "lineItemsByFulfillmentOrder");
                if (ue.Any) return ue.Payload(new JObject { ["fulfillment"] = null });

                foreach (var (line, quantity) in plan) line["remainingQuantity"] = (int)line["remainingQuantity"] - quantity;
                var input = c.Obj("fulfillment");
                var tracking = input["trackingInfo"] as JObject;
                var fulfillment = new JObject
                {
                    ["id"] = c.Store.NewId("Fulfillment"),
                    ["status"] = "SUCCESS",
                    ["createdAt"] = c.Store.Now,
                    ["locationId"] = first["locationId"] ?? first.SelectToken("assignedLocation.location.id"),
                    ["notifyCustomer"] = input["notifyCustomer"],
                    ["message"] = c["message"],
                    ["trackingInfo"] = tracking == null ? new JArray() : new JArray(((JArray)tracking["numbers"] ?? new JArray(JValue.CreateNull()))
                        .Select((n, k) => new JObject { ["company"] = tracking["company"], ["number"] = n, ["url"] = tracking["urls"]?.ElementAtOrDefault(k) })),
                    ["originAddress"] = input["originAddress"],
                    ["fulfillmentLineItems"] = new JArray(plan.Select(p => new JObject { ["lineItemId"] = p.line["lineItemId"] ?? p.line.SelectToken("lineItem.id"), ["quantity"] = p.quantity }))
                };
                if (!(order["fulfillments"] is JArray done)) order["fulfillments"] = done = new JArray();
                done.Add(fulfillment);
                c.Store.Reindex(order);
                return ue.Payload(new JObject { ["fulfillment"] = fulfillment });
            });

            g.Mutation("orderCapture", c =>
            {
                var ue = c.UserErrors();
                var order = ue.Existing(c.Args, "Order", "input", "id");
                var parent = Parent(c, ue, order, Json.Get(c.Obj("input"), "parentTransactionId"), "input", "parentTransactionId");
                decimal? amount = Amount(ue.Required(c.Args, "input", "amount"));
                if (parent != null && Kind(parent) != "AUTHORIZATION") ue.Add("Transaction " + parent["id"] + " is not an authorization", "INVALID", "input", "parentTransactionId");
                else if (parent != null && amount > Capturable(order, parent)) ue.Add("Amount " + amount + " is more than the " + Capturable(order, parent) + " left to capture", "INVALID", "input", "amount");
                if (ue.Any) return ue.Payload(new JObject { ["transaction"] = null });
                return ue.Payload(new JObject { ["transaction"] = View(order, Record(c.Store, order, "CAPTURE", amount.Value, (string)parent["gateway"], parent)) });
            });

            g.Mutation("transactionVoid", c =>
            {
                var ue = c.UserErrors();
                var parent = ue.Existing(c.Args, "OrderTransaction", "parentTransactionId");
                var order = parent == null ? null : OrderOf(parent);
                if (parent != null && (Kind(parent) != "AUTHORIZATION" || Capturable(order, parent) <= 0))
                    ue.Add("Transaction " + parent["id"] + " is not an open authorization", "AUTH_NOT_VOIDABLE", "parentTransactionId");
                if (ue.Any) return ue.Payload(new JObject { ["transaction"] = null });
                return ue.Payload(new JObject { ["transaction"] = View(order, Record(c.Store, order, "VOID", Amount(parent).Value, (string)parent["gateway"], parent)) });
            });

            g.Mutation("orderCreateManualPayment", c =>
            {
                var ue = c.UserErrors();
                var order = ue.Existing(c.Args, "Order", "id");
                decimal? amount = c.Obj("amount") == null ? null : Amount(ue.Required(c.Args, "amount", "amount"));
                if (order != null && amount == null)
                {
                    amount = Amount(Json.Get(order, "totalPriceSet.shopMoney.amount") ?? Json.Get(order, "totalPrice")) - Transactions(c.Store, order)
                        .Where(t => (Kind(t) == "SALE" || Kind(t) == "CAPTURE") && State(t) == "SUCCESS").Sum(t => Amount(t) ?? 0);
                    if (!(amount > 0)) ue.Add("Order has no outstanding amount to pay", "INVALID", "amount");
                }
                if (ue.Any) return ue.Payload(new JObject { ["order"] = null });
                var sale = Record(c.Store, order, "SALE", amount.Value, c.Str("paymentMethodName") ?? "manual", null);
                if (c.Str("processedAt") != null) sale["processedAt"] = c.Str("processedAt");
                return ue.Payload(new JObject { ["order"] = order });
            });

            g.Mutation("refundCreate", c =>
            {
                var ue = c.UserErrors();
                var order = ue.Existing(c.Args, "Order", "input", "orderId");
                var wanted = c.Obj("input")?["transactions"] as JArray ?? new JArray();
                var plan = new List<(JObject parent, decimal amount, string gateway)>();
                for (int i = 0; i < wanted.Count && order != null; i++)
                {
                    var parent = Parent(c, ue, order, wanted[i]["parentId"], "input", "transactions", i.ToString(), "parentId");
                    decimal? amount = Amount(ue.Required(c.Args, "input", "transactions", i.ToString(), "amount"));
                    if (parent == null || amount == null) continue;
                    decimal left = Refundable(order, parent) - plan.Where(p => p.parent == parent).Sum(p => p.amount);
                    if ((Kind(parent) != "SALE" && Kind(parent) != "CAPTURE") || State(parent) != "SUCCESS")
                        ue.Add("Transaction " + parent["id"] + " is not a successful sale or capture", "INVALID", "input", "transactions", i.ToString(), "parentId");
                    else if (amount > left) ue.Add("Amount " + amount + " is more than the " + left + " left to refund", "INVALID", "input", "transactions", i.ToString(), "amount");
                    else plan.Add((parent, amount.Value, (string)wanted[i]["gateway"] ?? (string)parent["gateway"]));
                }
                if (ue.Any) return ue.Payload(new JObject { ["refund"] = null });
                // Only the transaction refunds are recorded here. Refund line items, shipping and
                // restocking in the input are ignored, while Shopify applies them.
                var refund = new JObject
                {
                    ["id"] = c.Store.NewId("Refund"),
                    ["createdAt"] = c.Store.Now,
                    ["note"] = c.Obj("input")["note"],
                    ["transactionIds"] = new JArray(plan.Select(p => Record(c.Store, order, "REFUND", p.amount, p.gateway, p.parent)["id"]))
                };
                if (!(order["refunds"] is JArray refunds)) order["refunds"] = refunds = new JArray();
                refunds.Add(refund);
                c.Store.Reindex(order);
                return ue.Payload(new JObject { ["refund"] = refund });
            });
        }

        // The order's fulfillment orders; an order without any gets one at the first location holding every line item.
        static IEnumerable<JObject> FulfillmentOrders(ShopifyStore store, JObject order)
        {
            // Fulfillment orders are made on first read here, while Shopify creates them when the
            // order is placed.
            if (!(order["fulfillmentOrders"] is JArray list))
            {
                var items = order["lineItems"] is JArray a ? a : order["lineItems"] is JObject conn ? Connections.NodesOf(conn) ?? new JArray() : new JArray();
                var lines = items.OfType<JObject>().Where(l => l["id"] != null).Select(l => new JObject
                {
                    ["id"] = store.NewId("FulfillmentOrderLineItem"),
                    ["lineItemId"] = l["id"],
                    ["totalQuantity"] = Json.Int(l["quantity"]) ?? 1,
                    ["remainingQuantity"] = Json.Int(l["quantity"]) ?? 1
                }).ToList();
                order["fulfillmentOrders"] = list = new JArray();
                if (lines.Count > 0)
                    list.Add(new JObject
                    {
                        ["id"] = store.NewId("FulfillmentOrder"),
                        ["locationId"] = store.All("Location").FirstOrDefault()?["id"] ?? ShopifyStore.Gid("Location", 1),
                        ["lineItems"] = new JArray(lines)
                    });
                store.Reindex(order);
            }
            return list.OfType<JObject>();
        }

        static string Status(JObject fo)
        {
            var lines = ((JArray)fo["lineItems"] ?? new JArray()).OfType<JObject>().ToList();
            if (!Json.IsBlank(OrderOf(fo)?["cancelledAt"]) || lines.All(l => (int)l["remainingQuantity"] <= 0)) return "CLOSED";
            return lines.Any(l => (int)l["remainingQuantity"] < (Json.Int(l["totalQuantity"]) ?? 0)) ? "IN_PROGRESS" : "OPEN";
        }

        // The order a nested object (fulfillment order, transaction) is kept in.
        static JObject OrderOf(JToken nested)
        {
            for (var t = nested?.Parent; t != null; t = t.Parent)
                if (t is JObject o && ShopifyStore.TypeOf(o["id"]) == "Order") return o;
            return null;
        }

        static JObject Ref(ShopifyStore store, string id) => id == null ? null : store.Get(id) ?? new JObject { ["id"] = id };

        // The order's transactions, each with an OrderTransaction id and upper-case kind and status.
        static List<JObject> Transactions(ShopifyStore store, JObject order)
        {
            var items = order["transactions"] is JArray a ? a.OfType<JObject>().ToList() : new List<JObject>();
            bool changed = false;
            foreach (var t in items)
            {
                if (ShopifyStore.TypeOf(t["id"]) != "OrderTransaction") { Json.SetId(t, store.NewId("OrderTransaction")); changed = true; }
                foreach (var key in new[] { "kind", "status" })
                    if (t[key] != null && t[key].Type == JTokenType.String) t[key] = ((string)t[key]).ToUpperInvariant();
            }
            if (changed) store.Reindex(order);
            return items;
        }

        // The transaction as the writers read it: amountSet, and what is left to refund of a sale or capture.
        static JObject View(JObject order, JObject t)
        {
            var v = (JObject)t.DeepClone();
            string currency = (string)(t.SelectToken("amountSet.shopMoney.currencyCode") ?? Json.Get(t, "currency") ?? order?["currencyCode"]);
            v["amountSet"] = new JObject { ["shopMoney"] = new JObject { ["amount"] = Text(Amount(t) ?? 0), ["currencyCode"] = currency } };
            if (v["test"] == null) v["test"] = false;
            if (Kind(t) == "SALE" || Kind(t) == "CAPTURE") v["maximumRefundableV2"] = new JObject { ["amount"] = Text(Refundable(order, t)), ["currencyCode"] = currency };
            return v;
        }

        static JObject Record(ShopifyStore store, JObject order, string kind, decimal amount, string gateway, JObject parent)
        {
            var t = new JObject
            {
                ["id"] = store.NewId("OrderTransaction"),
                ["kind"] = kind,
                ["status"] = "SUCCESS",
                ["gateway"] = gateway,
                ["test"] = parent?["test"] ?? false,
                ["amount"] = Text(amount),
                ["currency"] = parent?.SelectToken("amountSet.shopMoney.currencyCode") ?? order["currencyCode"],
                ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["parentTransactionId"] = parent?["id"],
                ["paymentDetails"] = parent?["paymentDetails"]?.DeepClone()
            };
            if (!(order["transactions"] is JArray list)) order["transactions"] = list = new JArray();
            list.Add(t);
            store.Reindex(order);
            return t;
        }

        // The parent transaction at path: it must be one of the order's transactions.
        static JObject Parent(FieldContext c, UserErrors ue, JObject order, JToken id, params string[] path)
        {
            if (Json.IsBlank(id)) { ue.Required(c.Args, path); return null; }
            var parent = order == null ? null : Transactions(c.Store, order).FirstOrDefault(t => Json.SameId(t["id"], id));
            if (order != null && parent == null) ue.Add("Transaction does not exist on the order", "NOT_FOUND", path);
            return parent;
        }

        static IEnumerable<JObject> Children(JObject order, JObject parent, string kind) =>
            ((order?["transactions"] as JArray) ?? new JArray()).OfType<JObject>()
                .Where(t => Json.SameId(t["parentTransactionId"], parent["id"]) && Kind(t) == kind && State(t) == "SUCCESS");

        static decimal Capturable(JObject order, JObject t) =>
            Kind(t) != "AUTHORIZATION" || State(t) != "SUCCESS" || Children(order, t, "VOID").Any() ? 0
                : (Amount(t) ?? 0) - Children(order, t, "CAPTURE").Sum(x => Amount(x) ?? 0);

        static decimal Refundable(JObject order, JObject t) =>
            State(t) != "SUCCESS" ? 0 : (Amount(t) ?? 0) - Children(order, t, "REFUND").Sum(x => Amount(x) ?? 0);

        static string Kind(JObject t) => ((string)t["kind"])?.ToUpperInvariant();
        static string State(JObject t) => ((string)t["status"])?.ToUpperInvariant();

        static decimal? Amount(JToken t)
        {
            if (t is JObject o) t = o.SelectToken("amountSet.shopMoney.amount") ?? Json.Get(o, "amount");
            return !Json.IsBlank(t) && decimal.TryParse((string)t, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        static string Text(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
