// Stand-in for the Shopify Admin API, written from what the connector sends: the OrdersEdits root fields.
// orderCreate/orderUpdate/order(id) (OrderGraphQlWriter, OrderBulkSetter), the order edit session (OrderEditWriter:
// orderEditBegin, orderEditAdd*, orderEditCommit); the order's metafields go through metafieldsSet (InventoryMetafields.cs).
// References to other objects are kept as ids (customerId, variantId, originalOrderId), so the store's index of
// nested gids keeps pointing at the real objects; field resolvers turn the customer and the original order back into objects.
// RateLimit(server, n): the next n orderCreate calls answer the userError "Too many attempts" (as Shopify does).
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class OrdersEditsResolvers
    {
        static readonly ConditionalWeakTable<ShopifyStore, StrongBox<int>> _rateLimited = new ConditionalWeakTable<ShopifyStore, StrongBox<int>>();

        /// The next `times` orderCreate calls of this server are refused with "Too many attempts".
        public static void RateLimit(ShopifyServer server, int times) => _rateLimited.GetOrCreateValue(server.Store).Value = times;

        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;
            g.Field("Order", "customer", c => Ref(c, "customerId"));
            g.Field("Order", "merchantEditable", c => Json.IsBlank(Json.Get(c.Parent, "cancelledAt")));
            g.Field("Order", "merchantEditableErrors", c => new JArray(Json.IsBlank(Json.Get(c.Parent, "cancelledAt")) ? new string[0] : new[] { "The order is cancelled." }));
            g.Field("CalculatedOrder", "originalOrder", c => Ref(c, "originalOrderId"));

            g.Mutation("orderCreate", c =>
            {
                var ue = c.UserErrors();
                var box = _rateLimited.GetOrCreateValue(c.Store);
                if (box.Value > 0)
                {
                    box.Value--;
                    return ue.Add("Too many attempts. Please try again later.", null).Payload(new JObject { ["order"] = null });
                }
                var input = c.Obj("order");
                var currency = (string)Json.Get(input, "currency") ?? (string)c.Store.Shop["currencyCode"];
                var lines = new JArray();
                var inputLines = input?["lineItems"] as JArray;
                if (inputLines == null || inputLines.Count == 0) ue.Add("Line items can't be blank", "BLANK", "order", "lineItems");
                for (var i = 0; inputLines != null && i < inputLines.Count; i++)
                {
                    var li = inputLines[i];
                    ue.Required(input, "lineItems", i.ToString(), "quantity");
                    var variant = Json.IsBlank(li["variantId"]) ? null : ue.Existing(input, "ProductVariant", "lineItems", i.ToString(), "variantId");
                    if (Json.IsBlank(li["variantId"]) && Json.IsBlank(li["title"])) ue.Add("Title can't be blank", "BLANK", "order", "lineItems", i.ToString(), "title");
                    var price = Amount(li["priceSet"]) ?? Dec(Json.Get(variant, "price"));
                    lines.Add(new JObject
                    {
                        ["id"] = c.Store.NewId("LineItem"),
                        ["title"] = li["title"] ?? Json.Get(variant, "title"),
                        ["quantity"] = li["quantity"],
                        ["sku"] = li["sku"] ?? Json.Get(variant, "sku"),
                        ["variantId"] = li["variantId"],
                        ["variantTitle"] = li["variantTitle"],
                        ["taxLines"] = li["taxLines"],
                        ["customAttributes"] = li["properties"],
                        ["originalUnitPriceSet"] = Money(price, currency),
                        ["weight"] = li["weight"]
                    });
                }
                string customerId = null;
                var toAssociate = Json.Get(input, "customer.toAssociate") as JObject;
                var toUpsert = Json.Get(input, "customer.toUpsert") as JObject;
                if (toAssociate != null) customerId = (string)ue.Existing(input, "Customer", "customer", "toAssociate", "id")?["id"];
                if (ue.Any) return ue.Payload(new JObject { ["order"] = null });
                if (toUpsert != null) customerId = Upsert(c.Store, toUpsert);

                var order = (JObject)input.DeepClone();
                foreach (var key in new[] { "lineItems", "customer", "currency", "presentmentCurrency", "transactions", "financialStatus", "fulfillmentStatus" }) order.Remove(key);
                order["currencyCode"] = currency;
                order["presentmentCurrencyCode"] = (string)Json.Get(input, "presentmentCurrency") ?? currency;
                order["displayFinancialStatus"] = (string)Json.Get(input, "financialStatus") ?? "PENDING";
                order["displayFulfillmentStatus"] = (string)Json.Get(input, "fulfillmentStatus") ?? "UNFULFILLED";
                order["customerId"] = customerId;
                order["lineItems"] = lines;
                order["transactions"] = new JArray(((input["transactions"] as JArray) ?? new JArray()).OfType<JObject>().Select(t =>
                {
                    var tr = (JObject)t.DeepClone();
                    tr.AddFirst(new JProperty("id", c.Store.NewId("OrderTransaction")));
                    tr["kind"] = tr["kind"] ?? "SALE"; tr["status"] = tr["status"] ?? "SUCCESS";
                    return tr;
                }));
                order["cancelledAt"] = null;
                order = c.Store.Add("Order", order);
                var n = Json.IdNumber(order["id"]).Value;
                order["number"] = n;
                if (Json.IsBlank(order["name"])) order["name"] = "#" + (1000 + n);
                Totals(order);
                c.Store.Reindex(order);
                return ue.Payload(new JObject { ["order"] = order });
            });

            g.Mutation("orderUpdate", c =>
            {
                var ue = c.UserErrors();
                var order = ue.Existing(c.Args, "Order", "input", "id");
                if (ue.Any) return ue.Payload(new JObject { ["order"] = null });
                order = c.Store.Update((string)order["id"], c.Obj("input"));
                Totals(order);
                return ue.Payload(new JObject { ["order"] = order });
            });

            g.Mutation("orderEditBegin", c =>
            {
                var ue = c.UserErrors();
                var order = ue.Existing(c.Args, "Order", "id");
                if (order != null && !Json.IsBlank(Json.Get(order, "cancelledAt"))) ue.Add("The order cannot be edited.", "INVALID", "id");
                if (ue.Any) return ue.Payload(new JObject { ["calculatedOrder"] = null });
                // Each calculated line copies only the id, title and quantity of the order line,
                // unlike Shopify's CalculatedLineItem, which also carries that line's variant, sku
                // and prices.
                var calculated = c.Store.Add("CalculatedOrder", new JObject
                {
                    ["originalOrderId"] = order["id"],
                    ["lineItems"] = new JArray(((order["lineItems"] as JArray) ?? new JArray()).OfType<JObject>().Select(li => new JObject
                    {
                        ["id"] = ShopifyStore.Gid("CalculatedLineItem", Json.IdNumber(li["id"]) ?? 0),
                        ["lineItemId"] = li["id"],
                        ["title"] = li["title"],
                        ["quantity"] = li["quantity"]
                    })),
                    ["shippingLines"] = new JArray()
                });
                return ue.Payload(new JObject { ["calculatedOrder"] = calculated });
            });

            g.Mutation("orderEditAddVariant", c => AddLine(c, (ue, calc) =>
            {
                var variant = ue.Existing(c.Args, "ProductVariant", "variantId");
                ue.Required(c.Args, "quantity");
                return variant == null ? null : new JObject
                {
                    ["title"] = Json.Get(variant, "title"),
                    ["sku"] = Json.Get(variant, "sku"),
                    ["variantId"] = variant["id"],
                    ["quantity"] = c["quantity"],
                    ["originalUnitPriceSet"] = Money(Dec(Json.Get(variant, "price")), Currency(c, calc))
                };
            }));

            g.Mutation("orderEditAddCustomItem", c => AddLine(c, (ue, calc) =>
            {
                ue.Required(c.Args, "title"); ue.Required(c.Args, "quantity"); ue.Required(c.Args, "price", "amount");
                return new JObject
                {
                    ["title"] = c["title"],
                    ["quantity"] = c["quantity"],
                    ["taxable"] = c["taxable"],
                    ["requiresShipping"] = c["requiresShipping"],
                    ["originalUnitPriceSet"] = Money(Dec(Json.Get(c.Obj("price"), "amount")), (string)Json.Get(c.Obj("price"), "currencyCode") ?? Currency(c, calc))
                };
            }));

            g.Mutation("orderEditAddShippingLine", c =>
            {
                var ue = c.UserErrors();
                var calc = ue.Existing(c.Args, "CalculatedOrder", "id");
                ue.Required(c.Args, "shippingLine", "title"); ue.Required(c.Args, "shippingLine", "price", "amount");
                if (ue.Any) return ue.Payload(new JObject { ["calculatedShippingLine"] = null });
                var line = new JObject
                {
                    ["id"] = c.Store.NewId("CalculatedShippingLine"),
                    ["title"] = Json.Get(c.Obj("shippingLine"), "title"),
                    ["priceSet"] = Money(Dec(Json.Get(c.Obj("shippingLine"), "price.amount")), (string)Json.Get(c.Obj("shippingLine"), "price.currencyCode") ?? Currency(c, calc))
                };
                ((JArray)calc["shippingLines"]).Add(line);
                c.Store.Reindex(calc);
                return ue.Payload(new JObject { ["calculatedShippingLine"] = line, ["calculatedOrder"] = calc });
            });

            g.Mutation("orderEditAddLineItemDiscount", c =>
            {
                var ue = c.UserErrors();
                var calc = ue.Existing(c.Args, "CalculatedOrder", "id");
                var line = calc == null ? null : ((JArray)calc["lineItems"]).OfType<JObject>().FirstOrDefault(l => Json.SameId(l["id"], c["lineItemId"]));
                if (calc != null && line == null) ue.Add("Line item does not exist", "NOT_FOUND", "lineItemId");
                var fixedValue = Dec(Json.Get(c.Obj("discount"), "fixedValue.amount"));
                var percent = Dec(Json.Get(c.Obj("discount"), "percentValue"));
                if (fixedValue == null && percent == null) ue.Add("Discount must have a fixed value or a percent value", "BLANK", "discount");
                if (ue.Any) return ue.Payload(new JObject { ["calculatedLineItem"] = null });
                line["discount"] = new JObject { ["description"] = Json.Get(c.Obj("discount"), "description"), ["fixedValue"] = fixedValue, ["percentValue"] = percent };
                return ue.Payload(new JObject { ["calculatedLineItem"] = line, ["calculatedOrder"] = calc });
            });

            g.Mutation("orderEditCommit", c =>
            {
                var ue = c.UserErrors();
                var calc = ue.Existing(c.Args, "CalculatedOrder", "id");
                if (ue.Any) return ue.Payload(new JObject { ["order"] = null });
                var order = c.Store.Get((string)calc["originalOrderId"]);
                var currency = (string)order["currencyCode"];
                var lines = (JArray)(order["lineItems"] as JArray ?? (order["lineItems"] = new JArray()));
                foreach (JObject cl in ((JArray)calc["lineItems"]).OfType<JObject>())
                {
                    var li = cl["lineItemId"] != null ? lines.OfType<JObject>().FirstOrDefault(l => Json.SameId(l["id"], cl["lineItemId"])) : null;
                    if (li == null)
                    {
                        li = new JObject { ["id"] = c.Store.NewId("LineItem"), ["title"] = cl["title"], ["quantity"] = cl["quantity"], ["sku"] = cl["sku"],
                            ["variantId"] = cl["variantId"], ["originalUnitPriceSet"] = cl["originalUnitPriceSet"] };
                        lines.Add(li);
                    }
                    if (cl["discount"] is JObject d)
                    {
                        var total = (Amount(li["originalUnitPriceSet"]) ?? 0m) * (Json.Int(li["quantity"]) ?? 0);
                        var off = Dec(d["fixedValue"]) ?? decimal.Round(total * (Dec(d["percentValue"]) ?? 0m) / 100m, 2);
                        li["discountDescription"] = d["description"];
                        li["totalDiscountSet"] = Money(off, currency);
                    }
                }
                var shipping = (JArray)(order["shippingLines"] as JArray ?? (order["shippingLines"] = new JArray()));
                foreach (JObject sl in ((JArray)calc["shippingLines"]).OfType<JObject>())
                    shipping.Add(new JObject { ["title"] = sl["title"], ["priceSet"] = sl["priceSet"] });
                if (!Json.IsBlank(c["staffNote"])) order["staffNote"] = c["staffNote"];
                order["updated_at"] = c.Store.Now;
                Totals(order);
                c.Store.Remove((string)calc["id"]);
                c.Store.Reindex(order);
                return ue.Payload(new JObject { ["order"] = order });
            });
        }

        // Adds a line built by make to the calculated order named by the id argument.
        static JToken AddLine(FieldContext c, System.Func<UserErrors, JObject, JObject> make)
        {
            var ue = c.UserErrors();
            var calc = ue.Existing(c.Args, "CalculatedOrder", "id");
            var line = calc == null ? null : make(ue, calc);
            if (ue.Any || line == null) return ue.Payload(new JObject { ["calculatedLineItem"] = null });
            line.AddFirst(new JProperty("id", c.Store.NewId("CalculatedLineItem")));
            ((JArray)calc["lineItems"]).Add(line);
            c.Store.Reindex(calc);
            return ue.Payload(new JObject { ["calculatedLineItem"] = line, ["calculatedOrder"] = calc });
        }

        // An order's money totals, from its lines, discounts, shipping lines and tax lines.
        static void Totals(JObject order)
        {
            var currency = (string)order["currencyCode"];
            decimal lines = 0, discounts = 0, tax = 0, weight = 0;
            foreach (var li in ((order["lineItems"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                var qty = Json.Int(li["quantity"]) ?? 0;
                var total = (Amount(li["originalUnitPriceSet"]) ?? 0m) * qty;
                li["originalTotalSet"] = Money(total, currency);
                lines += total;
                discounts += Amount(li["totalDiscountSet"]) ?? 0m;
                tax += TaxOf(li);
                weight += (Dec(Json.Get(li, "weight.value")) ?? 0m) * qty;
            }
            var code = order["discountCode"] as JObject;
            discounts += Amount(Json.Get(code, "itemFixedDiscountCode.amountSet")) ?? decimal.Round(lines * (Dec(Json.Get(code, "itemPercentageDiscountCode.percentage")) ?? 0m) / 100m, 2);
            decimal shipping = 0;
            foreach (var sl in ((order["shippingLines"] as JArray) ?? new JArray()).OfType<JObject>()) { shipping += Amount(sl["priceSet"]) ?? 0m; tax += TaxOf(sl); }
            tax += TaxOf(order);
            var subtotal = lines - discounts;
            order["subtotalPriceSet"] = Money(subtotal, currency);
            order["totalDiscountsSet"] = Money(discounts, currency);
            order["totalShippingPriceSet"] = Money(shipping, currency);
            order["totalTaxSet"] = Money(tax, currency);
            order["totalPriceSet"] = Money(subtotal + shipping + (Json.Bool(order["taxesIncluded"]) == true ? 0m : tax), currency);
            // The total here is weight.value times quantity, truncated, with weight.unit never
            // read, unlike Shopify, which reports totalWeight in grams.
            order["totalWeight"] = (long)weight;
        }

        static decimal TaxOf(JObject o) => ((o["taxLines"] as JArray) ?? new JArray()).OfType<JObject>().Sum(t => Amount(t["priceSet"]) ?? 0m);

        // Creates the customer of an order, or changes the one named by its id or found by its email.
        static string Upsert(ShopifyStore store, JObject input)
        {
            var fields = (JObject)input.DeepClone();
            var existing = store.Get((string)fields["id"]) ?? (Json.IsBlank(fields["email"]) ? null : store.All("Customer").FirstOrDefault(x => (string)Json.Get(x, "email") == (string)fields["email"]));
            return (string)(existing != null ? store.Update((string)existing["id"], fields) : store.Add("Customer", fields))["id"];
        }

        static JToken Ref(FieldContext c, string idField) => Json.IsBlank(Json.Get(c.Parent, idField)) ? Json.Get(c.Parent, c.Name) : new JObject { ["id"] = Json.Get(c.Parent, idField) };

        static string Currency(FieldContext c, JObject calc) => (string)c.Store.Get((string)calc["originalOrderId"])?["currencyCode"] ?? (string)c.Store.Shop["currencyCode"];

        static JObject Money(decimal? amount, string currency)
        {
            // presentmentMoney is always a copy of shopMoney with the same currency code, even
            // when the order's presentmentCurrencyCode differs, unlike Shopify, which gives
            // presentmentMoney in the presentment currency.
            var m = new JObject { ["amount"] = (amount ?? 0m).ToString("0.00", CultureInfo.InvariantCulture), ["currencyCode"] = currency };
            return new JObject { ["shopMoney"] = m, ["presentmentMoney"] = m.DeepClone() };
        }

        static decimal? Amount(JToken moneyBag) => Dec(moneyBag is JObject o ? Json.Get(o, "shopMoney.amount") ?? Json.Get(o, "amount") : null);

        static decimal? Dec(JToken t) => t == null || t.Type == JTokenType.Null ? (decimal?)null
            : decimal.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
    }
}
