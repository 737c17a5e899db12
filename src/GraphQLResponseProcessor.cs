/*
 * Checks Shopify GraphQL responses for errors. Any response with a top-level "errors" property
 * throws ShopifyGraphQLException. The single-result overloads also throw when the first property
 * under "data" holds a non-empty "userErrors" array, and otherwise return the response text
 * unchanged. The batch variant matches each user error to a transaction through an index in the
 * error's field path. It reports every transaction to the audit controller before throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.Log.Model;
using Pelrobex.Resources.Modules;
using Pelrobex.Utils.Net;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// GraphQl interface leaves the task of detecting whether a batch of mutations has
    /// succeeded or not to the clients, hence this tiny parser
    /// </summary>
    /// <seealso cref="https://shopify.dev/docs/api/admin-graphql/2022-04/mutations/productvariantsbulkupdate"/>
    internal class GraphQLResponseProcessor
    {
        private const string ERRORS_PROPERTY = "errors";
        private const string USER_ERRORS_PROPERTY = "userErrors";
        private const string DATA_PROPERTY = "data";
        private const string SHOPIFY_GRAPHQL_EX_CODE = "ShopifyGraphQl";

        /// <summary>
        /// One shared list is reported for each transaction that a user error does not name itself.
        /// </summary>
        private static readonly List<ErrorEntry> _batchError = new List<ErrorEntry>
        {
            new ErrorEntry
            {
                ResultCode = SHOPIFY_GRAPHQL_EX_CODE,
                ErrorReason = ShopifyRsrc.GRAPH_QL_BATCH_ERR,
            },
        };

        /// <summary>
        /// Throws a ShopifyGraphQLException when the response reports errors or user errors.
        /// </summary>
        /// <param name="response"></param>
        /// <returns>the json response, if there's no errors, for further parsing</returns>
        public static string ProcessGraphQL(IResponse<string> response, Transaction transaction) =>
            ProcessGraphQL(response.Value, transaction.TransactionId);

        public static string ProcessGraphQL(IResponse<string> response, string graphQLId) =>
            ProcessGraphQL(response.Value, graphQLId);

        public static string ProcessGraphQL(string response, string graphQLId)
        {
            JContainer resultContainer = GetResultContainer(graphQLId, response);
            JArray userErrorsNode = GetUsersErrorNode(resultContainer);

            if (userErrorsNode != null)
            {
                // The message carries the whole userErrors JSON, not just the first entry.
                throw new ShopifyGraphQLException(
                    String.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, graphQLId, userErrorsNode.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Order responses are a bit more complex because, as explained in the Src link,
        /// we can definitively have two kind of errors:
        /// - Errors reported for particular mutations where we must match the error ID with the ID of the mutation
        /// - Generic errors, such as invalid authentication
        /// </summary>
        /// <seealso cref="https://shopify.dev/docs/api/admin-graphql/2022-10/mutations/orderupdate"/>
        public static void ProcessGraphQLBatchResponse(string response, TransactionIterator iterator,
            ITransformAuditController auditController)
        {
            iterator.MoveFirst();
            // The first transaction's id names the whole batch in messages, and its transform id
            // is used for every audit call.
            string graphQlId = iterator.Item().TransactionId;
            string graphQLtransformId = iterator.Item().Definition.TransformDefinition.TransformId;
            JContainer resultContainer = GetResultContainer(graphQlId, response);

            JArray userErrorNodes = GetUsersErrorNode(resultContainer);
            if(userErrorNodes == null) return;

            // Sorting by index lets the loop below advance the iterator forward only, once per
            // transaction.
            var errorsByItem = new SortedDictionary<int, List<ErrorEntry>>();

            foreach (JObject node in userErrorNodes)
            {
                string errorMessage = node["message"].ToString();

                var fieldNode = (JArray)node["field"];

                // The item index is the third element of a field array with more than three
                // elements. For example, a field of [a, b, "2", c] gives item 2 and the reason
                // "a-b-c - message".
                string itemIndexStr = fieldNode?.Count > 3 ? fieldNode[2].ToString() : null;

                // One error without a readable index aborts the whole batch before anything is
                // audited.
                if (!int.TryParse(itemIndexStr, out int itemIndex))
                {
                    throw new ShopifyGraphQLException(String.Format(ShopifyRsrc.GRAPH_QL_BATCH_UNKNOWN_ERR,
                        graphQlId, userErrorNodes));
                }

                if (!errorsByItem.TryGetValue(itemIndex, out var currentErrors))
                {
                    errorsByItem.Add(itemIndex, currentErrors = new List<ErrorEntry>());
                }

                currentErrors.Add(new ErrorEntry
                {
                    ResultCode = SHOPIFY_GRAPHQL_EX_CODE,
                    ErrorReason = $"{fieldNode[0]}-{fieldNode[1]}-{fieldNode[3]} - {errorMessage}",
                });
            }

            // This counts the transactions read so far. With errors at indexes 1 and 3, the reads
            // go: batch error, own errors, batch error, own errors, and then the trailing loop.
            int lastReadOkItem = 0;

            foreach (var entry in errorsByItem)
            {
                for (int okReaderIndex = lastReadOkItem; okReaderIndex < entry.Key; okReaderIndex++)
                {
                    iterator.Read();
                    auditController.OnError(graphQLtransformId, _batchError, iterator.Item());
                    lastReadOkItem++;
                }

                // An index past the last transaction drops its errors, but the counter still
                // advances.
                if (iterator.Read())
                {
                    auditController.OnError(graphQLtransformId, entry.Value, iterator.Item());
                }

                lastReadOkItem++;
            }

            // Transactions after the last failing index get the generic batch error.
            while (iterator.Read())
            {
                auditController.OnError(graphQLtransformId, _batchError, iterator.Item());
            }

            // The method always throws once it has audited the transactions, so one user error
            // fails the batch.
            throw new ShopifyGraphQLException(
                String.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, graphQlId, userErrorNodes.ToString()));
        }

        private static JContainer GetResultContainer(string graphQLTransactionId, string result)
        {
            var resultContainer = (JContainer)JToken.Parse(result);

            // Top-level errors, such as a failed authentication, are checked before any userErrors
            // are read.
            if (resultContainer[ERRORS_PROPERTY] != null)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, graphQLTransactionId,
                    resultContainer[ERRORS_PROPERTY]));
            }

            return resultContainer;
        }

        private static JArray GetUsersErrorNode(JContainer resultContainer)
        {
            JToken dataNode = resultContainer[DATA_PROPERTY];

            if (dataNode != null && dataNode.HasValues)
            {
                // Only the first property under "data", the first mutation's result, is inspected.
                var firstProp = dataNode.First as JProperty;
                var firstObj = firstProp?.Value as JObject;

                // An empty userErrors array counts as success, and null is returned.
                if (firstObj?[USER_ERRORS_PROPERTY] != null && firstObj[USER_ERRORS_PROPERTY].Count() > 0)
                {
                    return (JArray)firstObj[USER_ERRORS_PROPERTY];
                }
            }

            return null;
        }
    }
}
