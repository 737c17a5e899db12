/*
 * Holds one JSONL line of mutation variables together with the object it was built for, and
 * records what the bulk operation reported for it. Answer reads one result object: top-level
 * errors, or userErrors inside the first data property, reject the line with their messages joined
 * by "; ". Anything else marks it applied.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    // One variable set of the JSONL file and its outcome, read back from the operation's results.
    internal sealed class BulkLine
    {
        /// <summary>
        /// Serialized without indentation so the variables stay on a single JSONL line.
        /// </summary>
        public BulkLine(JObject variables, object owner) : this(variables.ToString(Newtonsoft.Json.Formatting.None), owner) { }

        public BulkLine(string variables, object owner)
        {
            Owner = owner;
            Text = variables;
        }

        internal object Owner { get; }
        internal string Text { get; }
        internal BulkLineOutcome Outcome { get; set; }
        internal string OperationId { get; set; }
        internal JObject Payload { get; private set; }
        internal JArray UserErrors { get; private set; }
        internal string Message { get; set; }

        internal void Answer(JObject result, string operationId)
        {
            OperationId = operationId;
            if (result["errors"] is JArray errors && errors.Count > 0)
            {
                Outcome = BulkLineOutcome.Rejected;
                Message = string.Join("; ", errors.Select(error => (string)error["message"]));
                return;
            }
            // The first property under data is taken as the mutation payload, e.g.
            // {"data":{"metafieldsSet":{...}}} gives the metafieldsSet object; with no data,
            // Payload and UserErrors stay null and the line counts as applied.
            Payload = (result["data"] as JObject)?.Properties().FirstOrDefault()?.Value as JObject;
            UserErrors = Payload?["userErrors"] as JArray;
            if (UserErrors != null && UserErrors.Count > 0)
            {
                Outcome = BulkLineOutcome.Rejected;
                Message = string.Join("; ", UserErrors.Select(error => (string)error["message"]));
            }
            else
            {
                Outcome = BulkLineOutcome.Applied;
            }
        }
    }
}
