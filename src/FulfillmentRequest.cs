/*
 * Turns one fulfillment record and the order's fulfillment orders into mutation variables, one set
 * per assigned location. Plan first filters the fulfillment orders. It then shares each record
 * line's quantity out across the matching fulfillment order lines, in the order they appear, and
 * refuses the whole record before any request is built if a line cannot be met. A running tally of
 * what earlier record lines took stops a line item from being claimed twice. BuildVariables copies
 * the record's input and attaches the allocated lines, grouped by fulfillment order.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    ///	One fulfillment to write: the fulfillment orders of one location. It keeps a copy of the
    ///	record's own input and adds the fulfillment orders and quantities it fulfils.
    /// </summary>
    internal sealed class FulfillmentRequest
    {
        /// <summary>
        /// The action value a fulfillment order must list under supportedActions before Plan will
        /// use it.
        /// </summary>
        private const string CREATE_FULFILLMENT = "CREATE_FULFILLMENT";

        private FulfillmentRequest(string locationGid, JObject variables)
        {
            LocationGid = locationGid;
            Variables = variables;
        }

        internal string LocationGid { get; }
        internal JObject Variables { get; }

        /// <summary>
        ///	Matches the record's lines against the fulfillment orders and builds one request per
        ///	location. Only fulfillment orders that support creating a fulfillment are used, and only
        ///	those at the record's location when it names one.
        ///	The whole record is matched up front, so a line that is already fulfilled or asks for
        ///	more than is left is refused before anything is sent. A record with nothing left to
        ///	fulfil is refused too, naming the location.
        ///	A record with no lines fulfils what is left.
        /// </summary>
        internal static List<FulfillmentRequest> Plan(FulfillmentRecord record, IReadOnlyList<JObject> fulfillmentOrders)
        {
            // An order without supportedActions yields null through the ?. operator, so comparing
            // with true drops it instead of throwing.
            List<JObject> restricted = fulfillmentOrders
                .Where(order => order["supportedActions"]?.Any(action => (string)action["action"] == CREATE_FULFILLMENT) == true)
                .Where(order => record.LocationGid == null ||
                                (string)order.SelectToken("assignedLocation.location.id") == record.LocationGid)
                .ToList();
            // Text naming the location, added to refusal messages; it is empty when the record
            // names no location.
            string where = record.LocationGid == null
                ? string.Empty
                : string.Format(ShopifyRsrc.FULFILLMENT_AT_LOCATION, OrderGraphQlWriter.NumericId(record.LocationGid));

            // Keeps fulfillment orders in first-seen order; a null line list means the fulfillment
            // order is sent with no line items of its own.
            List<(JObject order, List<JObject> lines)> groups = new List<(JObject, List<JObject>)>();
            if (record.Lines.Count == 0)
            {
                // With no record lines, each fulfillment order that has at least one line with
                // remainingQuantity above zero is taken whole.
                groups.AddRange(restricted.Where(order => order.SelectTokens("lineItems.nodes[*]")
                                                               .Any(line => (int)line["remainingQuantity"] > 0))
                                          .Select(order => (order, (List<JObject>)null)));
                if (groups.Count == 0)
                    throw new ShopifyException(string.Format(ShopifyRsrc.FULFILLMENT_NOTHING_LEFT, record.OrderId, where));
            }
            else
            {
                // Maps a fulfillment order object, by reference, to the line list already placed
                // in groups, so later record lines add to the same entry.
                Dictionary<JObject, List<JObject>> existing = new Dictionary<JObject, List<JObject>>();
                // Quantity already given out by earlier record lines, keyed by fulfillment order
                // line id.
                Dictionary<string, int> taken = new Dictionary<string, int>();

                foreach ((string lineGid, string lineId, int? quantity) in record.Lines)
                {
                    // One line item can sit in several fulfillment orders. Each match's left is
                    // its remainingQuantity less what taken holds, and matches with nothing left
                    // are dropped.
                    List<(JObject order, JToken line, int left)> matches = restricted
                        .SelectMany(order => order.SelectTokens("lineItems.nodes[*]")
                                                  .Where(line => (string)line.SelectToken("lineItem.id") == lineGid)
                                                  .Select(line => (order, line, left: Left((int)line["remainingQuantity"], (string)line["id"], taken))))
                        .Where(item => item.left > 0)
                        .ToList();
                    int left = matches.Sum(item => item.left);
                    if (left == 0)
                        throw new ShopifyException(string.Format(ShopifyRsrc.FULFILLMENT_LINE_NOT_OPEN, record.OrderId, lineId, where));

                    // A null quantity asks for everything left on the line.
                    int remaining = quantity ?? left;
                    if (remaining > left)
                        throw new ShopifyException(string.Format(ShopifyRsrc.FULFILLMENT_LINE_SHORT, record.OrderId, lineId, left, where, remaining));

                    foreach ((JObject order, JToken line, int matched) in matches)
                    {
                        if (remaining == 0)
                            break;
                        // Worked example: matches with 2 and 3 left and a quantity of 4 give 2 to
                        // the first and 2 to the second; the loop then stops at zero.
                        int fulfils = System.Math.Min(matched, remaining);
                        remaining -= fulfils;
                        // Recording the amount makes a later record line for the same line item
                        // see only what is still free.
                        taken[(string)line["id"]] = (taken.TryGetValue((string)line["id"], out int used) ? used : 0) + fulfils;

                        if (!existing.TryGetValue(order, out List<JObject> lines))
                        {
                            existing[order] = lines = new List<JObject>();
                            groups.Add((order, lines));
                        }

                        // A repeated record line for the same fulfillment order line adds to the
                        // existing entry's quantity instead of adding a second entry.
                        JObject item = lines.FirstOrDefault(entry => (string)entry["id"] == (string)line["id"]);
                        if (item != null)
                            item["quantity"] = (int)item["quantity"] + fulfils;
                        else
                            lines.Add(new JObject { { "id", line["id"] }, { "quantity", fulfils } });
                    }
                }
            }

            // Fulfillment orders are grouped by their assigned location id, and each group becomes
            // one request.
            return groups
                .GroupBy(item => (string)item.order.SelectToken("assignedLocation.location.id"))
                .Select(location => new FulfillmentRequest(location.Key, BuildVariables(record, location)))
                .ToList();
        }

        /// <summary>
        /// Worked example: remaining 5 with 3 already taken leaves 2.
        /// </summary>
        private static int Left(int remaining, string lineId, Dictionary<string, int> taken)
            => remaining - (taken.TryGetValue(lineId, out int used) ? used : 0);

        private static JObject BuildVariables(FulfillmentRecord record, IEnumerable<(JObject order, List<JObject> lines)> orders)
        {
            // A deep copy is needed because every request built from the record adds its own
            // lineItemsByFulfillmentOrder, and record.Input must stay unchanged.
            JObject fulfillment = (JObject)record.Input.DeepClone();
            fulfillment.Add(new JProperty("lineItemsByFulfillmentOrder", new JArray(orders.Select(order =>
            {
                JObject item = new JObject { { "fulfillmentOrderId", order.order["id"] } };
                // Entries without allocated lines carry only the fulfillment order id.
                if (order.lines != null)
                    item.Add(new JProperty("fulfillmentOrderLineItems", new JArray(order.lines.ToArray())));
                return item;
            }).ToArray())));

            JObject variables = new JObject { { "fulfillment", fulfillment } };
            // The message is added only when the record has one.
            if (record.Message != null)
                variables.Add(new JProperty("message", record.Message));
            return variables;
        }
    }
}
