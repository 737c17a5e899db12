using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Buffers the row records of one pricelist transaction and posts them as one GraphQL
    /// request. Rows that Shopify rejects are reported and removed, the remaining rows are sent again,
    /// positional correspondence to the buffered rows is kept at every POST.
    /// </summary>
    internal sealed class PricelistBatchWriter : GraphQLWriterV2
    {
        private readonly string _rowRecordId;
        private readonly string _rowsProperty;
        private readonly List<Transaction> _rows = new List<Transaction>();

        public PricelistBatchWriter(TransformDefinition tfmDefinition, string rowRecordId, string rowsProperty)
            : base(tfmDefinition)
        {
            _rowRecordId = rowRecordId;
            _rowsProperty = rowsProperty;
        }

        /// <summary>
        /// Redirects the post step. When set, a commit hands the price list id, the buffered rows and the
        /// sent rows (null when they do not line up) to it instead of posting them.
        /// </summary>
        internal Action<string, List<Transaction>, JArray> Hold { get; set; }

        public override void Commit(Transaction beingComitted, ConfigurationServices configurationServices) => CommitRows();

        public override void Commit(Transaction beingComitted, TransactionIterator.IteratorState state,
            ConfigurationServices configurationServices) => CommitRows();

        protected override void WriteTransaction(Transaction output)
        {
            base.WriteTransaction(output);
            // Only rows of the row record are buffered. Other records are only passed to the base
            // writer.
            if (output.TransactionId == _rowRecordId)
            {
                _rows.Add(output);
            }
        }

        private void CommitRows()
        {
            // The buffer is cleared before building and posting, so a failure here never leaks
            // rows into the next commit.
            List<Transaction> rows = new List<Transaction>(_rows);
            _rows.Clear();

            JObject request;
            try
            {
                request = BuildRequest();
            }
            finally
            {
                // Runs even when BuildRequest throws, so the writer is back at the top record for
                // the next transaction.
                PopAndMoveToTop();
            }

            JArray sent = request.SelectToken("variables.input." + _rowsProperty) as JArray;
            // An empty buffer or a count mismatch means rows can not be paired with sent entries,
            // so per-row reporting is skipped.
            bool aligned = sent != null && rows.Count > 0 && sent.Count == rows.Count;

            // When Hold is set, it takes precedence over posting in both the aligned and the
            // unaligned case.
            if (Hold != null)
            {
                Hold((string)request.SelectToken("variables.priceListId"), rows,
                    aligned ? sent : null);
            }
            else if (!aligned)
            {
                // Rows can not be matched to the request, only the overall outcome is reported.
                JArray transportErrors = Post(request);
                // Top-level errors already throw inside Post. Here only user errors reach this
                // check, and all of them fail the commit.
                if (transportErrors != null)
                {
                    throw new ShopifyGraphQLException(
                        string.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, _rowRecordId, transportErrors.ToString()));
                }
            }
            else
            {
                // The last buffered row is treated as the transaction being committed, and Report
                // throws its failure last.
                Report(Send(request, sent, rows), rows[rows.Count - 1]);
            }
        }

        /// <summary>
        /// Posts the request until it is delivered or fails as a whole. Rows rejected by a user error are
        /// recorded and removed from the sent array, the remainder is sent again. A user error that names no
        /// row fails all remaining rows.
        /// </summary>
        /// <returns>The buffered rows rejected with their messages.</returns>
        private List<KeyValuePair<Transaction, string>> Send(JObject request, JArray sent, List<Transaction> rows)
        {
            List<KeyValuePair<Transaction, string>> failures = new List<KeyValuePair<Transaction, string>>();
            List<Transaction> pending = new List<Transaction>(rows);
            // Every pass either breaks or removes at least one rejected row, so the loop ends. Any
            // user error is either unmapped, which breaks, or mapped to a row that is removed.
            while (pending.Count > 0)
            {
                JArray userErrors;
                try
                {
                    userErrors = Post(request);
                }
                catch (Exception ex)
                {
                    // Rows rejected in earlier passes keep their own messages. Only the rows still
                    // pending get the exception message.
                    failures.AddRange(pending.Select(row => new KeyValuePair<Transaction, string>(row, ex.Message)));
                    break; // transport failure, the outcome is uniform across the batch
                }
                if (userErrors == null)
                    break; // delivered without any user error

                Dictionary<int, List<string>> rejected = new Dictionary<int, List<string>>();
                List<string> unmapped = new List<string>();
                foreach (JToken error in userErrors)
                {
                    // Indices in the response refer to the array just sent, so they are checked
                    // against pending, not the original rows.
                    int? index = RowIndex(error, pending.Count);
                    string message = (string)error["message"];
                    if (!index.HasValue)
                    {
                        unmapped.Add(message);
                    }
                    else if (rejected.TryGetValue(index.Value, out List<string> messages))
                    {
                        messages.Add(message);
                    }
                    else
                    {
                        rejected.Add(index.Value, new List<string> { message });
                    }
                }
                failures.AddRange(rejected.OrderBy(rejection => rejection.Key)
                    .Select(rejection => new KeyValuePair<Transaction, string>(pending[rejection.Key],
                        string.Join("; ", rejection.Value))));
                if (unmapped.Count > 0)
                {
                    // A user error without a known row can not be attributed, all remaining rows fail.
                    string message = string.Join("; ", unmapped);
                    // Rows already rejected in this pass keep their own messages. Every other
                    // remaining row gets the joined unmapped messages.
                    failures.AddRange(pending.Where((row, index) => !rejected.ContainsKey(index))
                        .Select(row => new KeyValuePair<Transaction, string>(row, message)));
                    break;
                }
                // Removes from the highest index down so lower indices stay valid. sent and
                // pending shrink together to keep their positional match. With {1,3} rejected out
                // of 5, rows 0, 2 and 4 become 0, 1 and 2 for the next POST.
                foreach (int index in rejected.Keys.OrderByDescending(index => index))
                {
                    sent.RemoveAt(index);
                    pending.RemoveAt(index);
                }
            }
            return failures;
        }

        /// <summary>
        /// Serializes and posts the batch request, returning the user error array of the mutation
        /// response or null when there is none.
        /// </summary>
        private JArray Post(JObject request)
        {
            string jsonResponse = ((ShopifyIOControllerAdapter)IoController).PostGraphQL(request.ToString(Formatting.None));
            JObject response = JObject.Parse(jsonResponse);

            JArray responseErrors = response["errors"] as JArray;
            // Top-level errors fail the whole request. Send catches them as a failure shared by
            // every pending row.
            if (responseErrors != null && responseErrors.Count > 0)
            {
                throw new ShopifyGraphQLException(
                    string.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, _rowRecordId, responseErrors.ToString()));
            }

            // The first property of data is taken as the mutation payload. A missing payload is an
            // error.
            if (!(response["data"] is JObject data)
                || !(data.Properties().FirstOrDefault()?.Value is JObject payload))
            {
                throw new ShopifyGraphQLException(
                    string.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, _rowRecordId, jsonResponse));
            }

            JArray userErrors = payload["userErrors"] as JArray;
            // An empty userErrors array is treated as delivered.
            return userErrors != null && userErrors.Count > 0 ? userErrors : null;
        }

        /// <summary>
        /// Maps the field path of a user error (input, rows property, index) to the index of the buffered
        /// row, null when the error carries no index within range.
        /// </summary>
        private int? RowIndex(JToken userError, int rowCount)
        {
            JArray field = userError["field"] as JArray;
            // The path must begin input, rowsProperty, index. For example, input, rowsProperty,
            // "2", price maps to row 2.
            if (field == null || field.Count < 3 || (string)field[0] != "input" || (string)field[1] != _rowsProperty
                || !int.TryParse((string)field[2], out int index))
                return null;
            // An out-of-range index counts as unmapped, which fails all remaining rows.
            return index >= 0 && index < rowCount ? index : (int?)null;
        }

        private void Report(List<KeyValuePair<Transaction, string>> failures, Transaction committing)
        {
            string committingMessage = null;
            foreach (KeyValuePair<Transaction, string> failure in failures)
            {
                // The committing row's failure is held back so the other rows are reported first.
                // An abort on another row still throws at once.
                if (ReferenceEquals(failure.Key, committing))
                {
                    committingMessage = failure.Value;
                }
                else if (failure.Key.Definition.TransformDefinition.AuditDefinition.ErrorAction
                    == Resources.eTransformErrorAction.abort)
                {
                    throw new ShopifyGraphQLException(failure.Value);
                }
                else
                {
                    string reason = string.Format(ShopifyRsrc.GRAPH_QL_UPDATE_ERR, "update", "Pricelist",
                        Environment.NewLine, failure.Value);
                    AuditController.OnError(
                        failure.Key.Definition.TransformDefinition.TransformId,
                        new List<ErrorEntry> { new ErrorEntry { ErrorReason = reason, ResultCode = nameof(ShopifyGraphQLException) } },
                        failure.Key);
                }
            }
            if (committingMessage != null)
            {
                throw new ShopifyGraphQLException(committingMessage);
            }
        }
    }
}
