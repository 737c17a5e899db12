/*
 * Writes transaction rows to Shopify through GraphQL, either right away on commit or held for one
 * bulk run at Complete. WriteRecord decides bulk mode for the row. Commit then either queues a
 * HeldTransaction or, outside bulk mode, optionally looks up the order, plans and sends a
 * mutation, copies returned fields back into the row and reports the insert to the audit
 * controller. InitClass must run before Commit or Complete, because it sets the definition,
 * adapter and audit controller they use. The iterator and cache members do nothing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Model;
using Pelrobex.Data.Repository;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model;
using Pelrobex.Resources;
using Pelrobex.Utils.Services;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{   
    internal sealed class TransactionGraphQlWriter : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {        
        /// <summary>
        /// The same field selection that each mutation below inlines for its returned transaction;
        /// WriteBack reads these names (id, status, test, errorCode, amountSet, paymentDetails).
        /// </summary>
        internal const string TRANSACTION_SELECTION = "id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } }";
        internal const string CAPTURE = "mutation orderCapture($input: OrderCaptureInput!) { orderCapture(input: $input) { transaction { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } userErrors { field message } } }";
        internal const string VOID = "mutation transactionVoid($parentTransactionId: ID!) { transactionVoid(parentTransactionId: $parentTransactionId) { transaction { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } userErrors { code field message } } }";
        /// <summary>
        /// Returns the order's whole transaction list rather than a single transaction, with
        /// createdAt added to the selection.
        /// </summary>
        internal const string MANUAL_PAYMENT = "mutation orderCreateManualPayment($id: ID!, $amount: MoneyInput, $paymentMethodName: String, $processedAt: DateTime) { orderCreateManualPayment(id: $id, amount: $amount, paymentMethodName: $paymentMethodName, processedAt: $processedAt) { order { transactions(first: 250) { createdAt id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } } userErrors { code field message } } }";
        internal const string REFUND = "mutation refundCreate($input: RefundInput!, $idempotencyKey: String!) { refundCreate(input: $input) @idempotent(key: $idempotencyKey) { refund { transactions(first: 10) { nodes { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } } } userErrors { field message } } }";
        /// <summary>
        /// Sent only when TransactionRecord.NeedsOrder is true; its result (currency, transactions
        /// with gateway and refundable amount, and the capturable alias filtered to capturable
        /// ones) is passed to TransactionRequest.Plan.
        /// </summary>
        internal const string ORDER_TRANSACTIONS = "query orderTransactions($id: ID!) { order(id: $id) { currencyCode transactions(first: 250) { id kind status gateway maximumRefundableV2 { amount } } capturable: transactions(first: 250, capturable: true) { id gateway } } }";

        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;

        private TransformDefinition _tfmDef;
        private ShopifyIOControllerAdapter _adapter;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Set by WriteRecord and read by the following Commit, so WriteRecord must run for each
        /// row before its Commit or the previous row's mode is reused.
        /// </summary>
        private bool _bulk;
        /// <summary>
        /// Filled only in bulk mode and consumed once by Complete.
        /// </summary>
        private readonly List<HeldTransaction> _held = new List<HeldTransaction>();

        public TransactionGraphQlWriter(BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            // The cast throws InvalidCastException if a different adapter type is supplied.
            _adapter = (ShopifyIOControllerAdapter)ioController;
            _auditController = auditController;
        }

        public void BeginTransaction()
        {
        }

        public void WriteRecord(Transaction output)
        {
            _bulk = _bulkMode.IsBulk(output);
        }

        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            CommitInternal(beingComitted);
        }

        public void WriteCachedRecords()
        {
        }

        public int RecordCount
        {
            get { return 0; }
        }

        public void MoveChild(string transactionId)
        {
        }

        public void MoveNextRecord()
        {
        }

        public void MoveParent()
        {
        }

        public void Complete()
        {
            // When no row was held, for example when every row went through non-bulk mode, no bulk
            // run is started.
            if (_held.Count == 0)
            {
                return;
            }
            // StopAfterFailure is true only when the audit error action is
            // StopTransformAndRollback; other actions let the run continue past failed operations.
            BulkRunSettings settings = new BulkRunSettings()
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = (_tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.StopTransformAndRollback),
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };
            // The adapter's PostGraphQL is handed over as a delegate, so bulk requests go through
            // the same connection as single sends.
            new TransactionBulkSetter(new BulkOperationClient(_adapter), settings, new BulkRecordReporter(_tfmDef, _auditController), _adapter.PostGraphQL, _cancellation).Run(_held);
        }

        public void Abandon()
        {
        }

        private void CommitInternal(Transaction transaction)
        {
            // Checking here makes a cancelled run throw OperationCanceledException before the row
            // is read or anything is sent.
            _cancellation.ThrowIfCancellationRequested();

            TransactionRecord record = TransactionRecord.Read(transaction);
            if (_bulk)
            {
                // Held rows skip the order lookup, write-back and audit insert here.
                _held.Add(new HeldTransaction(record));
                return;
            }
            // The message format is built in two stages: the order id is filled now, while "{0}"
            // and "{1}" stay as placeholders that Send fills with a newline and the error text.
            JObject order = record.NeedsOrder ? Send(ORDER_TRANSACTIONS, new JObject(new JProperty("id", record.OrderGid)), "order", String.Format(ShopifyRsrc.TRANSACTION_LOOKUP_ERROR, record.OrderId, "{0}", "{1}")) : null;
            // Send returns null when data.order is missing or null, which is reported here as an
            // order that was not found.
            if (record.NeedsOrder && order == null)
            {
                throw new ShopifyException(String.Format(ShopifyRsrc.TRANSACTION_ORDER_NOT_FOUND, record.OrderId));
            }
            TransactionRequest request = TransactionRequest.Plan(record, order);

            string format = String.Format(ShopifyRsrc.TRANSACTION_ERROR, record.Kind.ToLowerInvariant(), record.OrderId, "{0}", "{1}");
            JObject returned = Send(request.Mutation, request.Variables, request.Field, format);
            // userErrors sit inside the data payload, so Send does not catch them; throwing here
            // means the row gets no write-back and no audit insert.
            JArray userErrors = returned?["userErrors"] as JArray;
            if (userErrors != null && userErrors.Count > 0)
            {
                throw new ShopifyGraphQLException(String.Format(format, Environment.NewLine, CustomerGraphQlWriter.Describe(userErrors)));
            }
            // request.Recorded picks the resulting transaction out of the reply; a null result
            // makes WriteBack throw.
            WriteBack(record, request, request.Recorded(returned));
            _auditController.OnInsert(_tfmDef.TransformId, transaction);
        }

        /// <summary>
        /// Copies returned values into the row, turning GraphQL ids into numeric ids and
        /// lowercasing status and errorCode, so "SUCCESS" is stored as "success".
        /// </summary>
        internal static void WriteBack(TransactionRecord record, TransactionRequest request, JObject recorded)
        {
            if (recorded == null)
            {
                throw new ShopifyGraphQLException(String.Format(ShopifyRsrc.TRANSACTION_NOT_RETURNED, record.Kind.ToLowerInvariant(), record.OrderId));
            }
            Transaction transaction = record.Transaction;
            WriteBack(transaction, "id", OrderGraphQlWriter.NumericId((string)recorded["id"]));
            WriteBack(transaction, "status", ((string)recorded["status"])?.ToLowerInvariant());
            WriteBack(transaction, "test", (bool?)recorded["test"]);
            WriteBack(transaction, "error_code", ((string)recorded["errorCode"])?.ToLowerInvariant());
            JObject payment = recorded["paymentDetails"] as JObject;
            WriteBack(transaction, "payment_avs_result_code", (string)payment?["avsResultCode"]);
            WriteBack(transaction, "payment_cvv_result_code", (string)payment?["cvvResultCode"]);
            WriteBack(transaction, "payment_credit_card_bin", (string)payment?["bin"]);
            WriteBack(transaction, "payment_credit_card_number", (string)payment?["number"]);
            WriteBack(transaction, "payment_credit_card_company", (string)payment?["company"]);
            // The amount is only filled from shopMoney when the row gave none, so an amount
            // supplied in the row is never overwritten.
            if (!record.Amount.HasValue)
            {
                WriteBack(transaction, "amount", (string)recorded.SelectToken("amountSet.shopMoney.amount"));
            }
            // When the row had no parent_id, the parent chosen while planning the request is
            // written back as a numeric id.
            if (record.ParentGid == null)
            {
                WriteBack(transaction, "parent_id", OrderGraphQlWriter.NumericId(request.ParentGid));
            }
        }

        /// <summary>
        /// Null values and fields the row does not have are skipped, so absent columns are
        /// tolerated and existing values are never cleared with null.
        /// </summary>
        private static void WriteBack(Transaction transaction, string fieldName, object value)
        {
            if (value != null && transaction.HasField(fieldName))
            {
                transaction.SetFieldValue(fieldName, value, true);
            }
        }

        /// <summary>
        /// Wraps query and variables into one JSON body and posts it. Any failure in posting or
        /// parsing, and any top-level errors array, becomes a ShopifyGraphQLException built from
        /// format. The result is data.&lt;field&gt;, or null when that token is absent or is not an
        /// object.
        /// </summary>
        private JObject Send(string query, JObject variables, string field, string format)
        {
            JObject document;
            try
            {
                JObject request = new JObject(new JProperty("query", query), new JProperty("variables", variables));
                document = JObject.Parse(_adapter.PostGraphQL(request.ToString(Formatting.None)));
            }
            catch (Exception ex)
            {
                throw new ShopifyGraphQLException(String.Format(format, Environment.NewLine, ex.Message), ex);
            }
            JArray errors = document["errors"] as JArray;
            if (errors != null && errors.Count > 0)
            {
                throw new ShopifyGraphQLException(String.Format(format, Environment.NewLine, CustomerGraphQlWriter.Describe(errors)));
            }
            return document.SelectToken("data." + field) as JObject;
        }
    }

}
