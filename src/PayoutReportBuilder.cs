/*
 * Builds one JSON document of payouts issued on or after a given time, and attaches to each payout
 * the balance transactions that point at it. Build runs two paged GraphQL pulls one after the
 * other, first payouts and then balance transactions. Each query's text, paging path and record
 * location come from an embedded metadata import. Both filters are search strings passed in query
 * variable q. The results are joined in memory by payout id into {"payouts":[{...,
 * "transactions":[...]}]}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Issues the two GraphQL pulls, filtered by issue date, and assembles one payout JSON
    /// document in memory: each payout entry with a <c>transactions</c> array holding the balance
    /// transactions for which <c>associatedPayout.id</c> equals the payout id.
    /// </summary>
    internal class PayoutReportBuilder
    {
        /// <summary>
        /// These are option keys read from the query transform's properties after the metadata has
        /// been transposed.
        /// </summary>
        private const string OPT_INIT_XPATH = "initxpath";
        private const string GRAPH_QL_QUERY_VAR = "q";
        private const string PAYOUTS_ROOT = "payouts";
        private const string TRANSACTIONS_PROP = "transactions";
        private const string PAYOUT_ID_PROP = "id";
        private const string ASSOCIATED_PAYOUT_ID_PATH = "associatedPayout.id";

        /// <summary>
        /// The adapter creates the GraphQL controller for each of the two pulls.
        /// </summary>
        private readonly ShopifyIOControllerAdapter _adapter;
        private readonly string _transformId;

        public PayoutReportBuilder(ShopifyIOControllerAdapter adapter, string transformId)
        {
            _adapter = adapter;
            _transformId = transformId;
        }

        public string Build(DateTime issuedAfter, string payoutStatus)
        {
            // Both pulls share the same date and status. Payouts filter on the full issue
            // timestamp, while transactions filter on the payout date.
            List<JObject> payoutNodes = FetchNodes("PayoutsQuery",
                BuildPayoutFilter(issuedAfter, payoutStatus));
            List<JObject> txnNodes = FetchNodes("BalanceTransactionsQuery",
                BuildBalanceTransactionFilter(issuedAfter, payoutStatus));
            return BuildMergedDocument(payoutNodes, txnNodes);
        }

        /// <summary>Payout query filter on the issue date and, when given, the payout status.</summary>
        internal static string BuildPayoutFilter(DateTime issuedAfter, string payoutStatus)
        {
            // For example, a status of " paid " gives "issued_at:>='<timestamp>' status:paid". A
            // blank status adds no term.
            List<string> terms = new List<string>
            {
                $"issued_at:>='{FormatTimestamp(issuedAfter)}'"
            };
            if (!string.IsNullOrWhiteSpace(payoutStatus))
            {
                terms.Add($"status:{payoutStatus.Trim()}");
            }
            return string.Join(" ", terms);
        }

        /// <summary>Balance transaction query filter: the transactions search axis is the payout date.</summary>
        internal static string BuildBalanceTransactionFilter(DateTime issuedAfter, string payoutStatus)
        {
            List<string> terms = new List<string>
            {
                $"payout_date:>='{FormatDate(issuedAfter)}'"
            };
            if (!string.IsNullOrWhiteSpace(payoutStatus))
            {
                terms.Add($"payout_status:{payoutStatus.Trim()}");
            }
            return string.Join(" ", terms);
        }

        private static string FormatTimestamp(DateTime dt)
        {
            // The value is converted to UTC first. A DateTime of unspecified kind is treated as
            // local time by ToUniversalTime.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static string FormatDate(DateTime dt)
        {
            // Only the UTC day is kept, so the transaction pull can return transactions whose
            // payouts fall earlier that day. The merge keeps only transactions whose payout was
            // also fetched.
            return dt.ToUniversalTime().ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Groups balance transactions by associated payout id, attaches each group to its payout entry
        /// and serializes the payouts array document.
        /// </summary>
        internal static string BuildMergedDocument(IEnumerable<JObject> payoutNodes, IEnumerable<JObject> txnNodes)
        {
            // Buckets are keyed by the exact payout id string. Each bucket keeps the transactions
            // in fetch order.
            Dictionary<string, JArray> txnsByPayout = new Dictionary<string, JArray>(StringComparer.Ordinal);
            foreach (JObject txn in txnNodes)
            {
                // The dotted path reads associatedPayout.id. Transactions without it are skipped.
                string payoutId = txn.SelectToken(ASSOCIATED_PAYOUT_ID_PATH)?.ToString();
                if (string.IsNullOrEmpty(payoutId))
                    continue;
                if (!txnsByPayout.TryGetValue(payoutId, out JArray bucket))
                {
                    bucket = new JArray();
                    txnsByPayout[payoutId] = bucket;
                }
                bucket.Add(txn);
            }

            JArray payouts = new JArray();
            foreach (JObject payout in payoutNodes)
            {
                string payoutId = payout[PAYOUT_ID_PROP]?.ToString();
                // A payout with no id or no matching transactions gets an empty array, so every
                // entry has a transactions property. Transactions whose payout is not in
                // payoutNodes are dropped.
                JArray attached = payoutId != null && txnsByPayout.TryGetValue(payoutId, out JArray bucket)
                    ? bucket : new JArray();
                // This overwrites any existing transactions property on the payout node itself.
                payout[TRANSACTIONS_PROP] = attached;
                payouts.Add(payout);
            }

            return new JObject { [PAYOUTS_ROOT] = payouts }.ToString(Formatting.None);
        }

        /// <summary>
        /// Pages a query connection until exhausted, returning the record nodes in connection order.
        /// </summary>
        private List<JObject> FetchNodes(string queryImportId, string filter)
        {
            TransformDefinition queryTransform = CreateQueryTransform(queryImportId);

            // An init path of "/data/payouts" becomes the token path "data.payouts".
            string nodeTokenPath = ToTokenPath(queryTransform.Options.GetProperty<string>(OPT_INIT_XPATH));
            GraphQLReaderOptions pagingOptions = new GraphQLReaderOptions
            {
                GraphQuery = queryTransform.Options.GetProperty<string>("gqlmutation"),
                PagingPath = queryTransform.Options.GetProperty<string>("gqlpageinfopath"),
                Parameters = new Dictionary<string, string> { { GRAPH_QL_QUERY_VAR, filter } }
            };
            GraphQLIOController graphQL = _adapter.CreateGraphQLController(queryTransform, pagingOptions);

            List<JObject> nodes = new List<JObject>();
            // The controller is reset before paging. Each FetchNextTextData call returns one page
            // of JSON, and the loop ends when the controller reports EOF.
            graphQL.ResetController(null);
            while (!graphQL.EOF)
            {
                nodes.AddRange(ExtractNodes(graphQL.FetchNextTextData(), nodeTokenPath));
            }
            return nodes;
        }

        private TransformDefinition CreateQueryTransform(string queryImportId)
        {
            // Both query transforms reuse the caller's transform id. Only the job id and the
            // import taken from GraphQLPushMeta.xml differ.
            JobDefinition.JobDefinition job = new JobDefinition.JobDefinition { JobId = queryImportId };
            TransformDefinition transform = job.CreateTransform(null, new CustomConnectorTransformSetup());
            transform.TransformId = _transformId;

            MetaDataDocument metaDoc = new MetaDataDocument(
                ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PayoutReportBuilder).Assembly));
            SystemImport systemImport = metaDoc[queryImportId];

            // CreateFields builds the transform's fields from the import. The options read in
            // FetchNodes also come from this import.
            transform.TransposeSystemImport(systemImport, TranspositionOptions.TgtMapFromSrc_CreateFields);
            transform.TransformType = TransformTypes.Push;
            return transform;
        }

        /// <summary>
        /// Parses one result page, returning the record nodes at node token path and removing them from the page.
        /// </summary>
        internal static IEnumerable<JObject> ExtractNodes(string pageJson, string nodeTokenPath)
        {
            // If the path is missing or is not an array, the page yields no nodes and paging
            // continues.
            JObject page = JObject.Parse(pageJson);
            JArray nodes = page.SelectToken(nodeTokenPath) as JArray;
            if (nodes == null)
                return Enumerable.Empty<JObject>();

            // The nodes are copied into a list first, because removing them while enumerating the
            // live array would modify it during iteration.
            List<JObject> values = nodes.OfType<JObject>().ToList();
            foreach (JObject node in values)
            {
                // Removing detaches each node from the page, so it has no parent when it is later
                // added to a bucket or to the payouts array.
                node.Remove();
            }
            return values;
        }

        /// <summary>
        /// Converts an XPath style init path (e.g. /data/payouts) to a dotted token path.
        /// </summary>
        private static string ToTokenPath(string initXPath)
        {
            // Leading and trailing slashes are trimmed and the inner ones become dots.
            return initXPath.Trim('/').Replace('/', '.');
        }
    }
}
