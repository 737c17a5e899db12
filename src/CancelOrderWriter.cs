using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
    // Cancels the imported orders - orderCancel returns once Shopify has queued the cancellation,
    // so the underlying job is then polled until it finishes and the cancelled date written back.
    internal sealed class CancelOrderWriter : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {
        internal static readonly TimeSpan JOB_POLL = TimeSpan.FromSeconds(1);
        internal const string CANCEL = @"mutation orderCancel($orderId: ID!, $reason: OrderCancelReason!, $restock: Boolean!, $refundMethod: OrderCancelRefundMethodInput, $notifyCustomer: Boolean, $staffNote: String) { orderCancel(orderId: $orderId, reason: $reason, restock: $restock, refundMethod: $refundMethod, notifyCustomer: $notifyCustomer, staffNote: $staffNote) { job { id done } orderCancelUserErrors { code field message } } }";
        internal const string CANCELLED = @"query cancelled($job: ID!, $order: ID!) { job(id: $job) { done } order(id: $order) { cancelledAt } }";
        // How many times a cancellation job is polled before the record is passed on.
        internal const int JOB_POLLS = 30;

        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;
        private readonly List<HeldCancel> _held = new List<HeldCancel>();
        /// <summary>
        /// The default wait blocks on the token's wait handle, so cancellation ends the delay early
        /// instead of sleeping out the full second.
        /// </summary>
        internal static Action<TimeSpan, CancellationToken> Wait = (delay, cancellation) => cancellation.WaitHandle.WaitOne(delay);
        private TransformDefinition _tfmDef;
        private ShopifyIOControllerAdapter _adapter;
        private ITransformAuditController _auditController;
        private bool _bulk;

        public CancelOrderWriter(BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence,
                              WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _adapter = (ShopifyIOControllerAdapter)ioController;
            _auditController = auditController;
        }

        public void BeginTransaction() { }
        /// <summary>
        /// Only the mode is captured here; Commit then reads and sends the row, using the mode from
        /// the last WriteRecord.
        /// </summary>
        public void WriteRecord(Transaction output) => _bulk = _bulkMode.IsBulk(output);
        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices) => CommitInternal(beingComitted);
        public void WriteCachedRecords() { }

        public int RecordCount => 0;

        public void MoveChild(string transactionId) { }
        public void MoveNextRecord() { }
        public void MoveParent() { }

        // In bulk mode the held cancels are sent as bulk operations instead of sequential calls.
        public void Complete()
        {
            if (_held.Count == 0)
            {
                return;
            }
            var runSettings = new BulkRunSettings
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.StopLoad,
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };
            new CancelOrderBulkSetter(new BulkOperationClient(_adapter), runSettings, new BulkRecordReporter(_tfmDef, _auditController),
                                      _adapter.PostGraphQL, _cancellation).Run(_held);
        }

        public void Abandon() { }

        private void CommitInternal(Transaction transaction)
        {
            // This is checked first, so a cancelled run neither holds nor sends another record.
            _cancellation.ThrowIfCancellationRequested();
            CancelOrderRecord record = CancelOrderRecord.Read(transaction);
            // Held records are sent and reported in Complete, so a held record is not audited
            // here.
            if (_bulk)
            {
                _held.Add(new HeldCancel(record));
                return;
            }
            // Only the order id is filled in now; "{0}" and "{1}" are passed through so the later
            // string.Format calls can still supply a newline and the error text.
            string context = string.Format(ShopifyRsrc.CANCEL_ORDER_ERROR, record.OrderId, "{0}", "{1}");
            JObject cancel = Send(CANCEL, record.Variables, "orderCancel", context);
            // User errors are raised before polling, so a rejected cancel never waits on a job.
            if (cancel?["orderCancelUserErrors"] is JArray userErrors && userErrors.Count > 0)
            {
                throw new ShopifyGraphQLException(string.Format(context, Environment.NewLine, CustomerGraphQlWriter.Describe(userErrors)));
            }
            string jobId = (string)cancel?.SelectToken("job.id");
            // Polling stops when no job id came back, after JOB_POLLS tries (about 30 seconds at
            // JOB_POLL), or on cancellation. In each of these cases the record is still audited
            // below, without a cancelled date.
            for (int i = 0; jobId != null && i < JOB_POLLS && !_cancellation.IsCancellationRequested; i++)
            {
                // An empty field name returns the whole data object, so both job.done and
                // order.cancelledAt can be read from one response.
                JObject job = Send(CANCELLED, new JObject
                {
                    new JProperty("job", jobId),
                    new JProperty("order", record.OrderGid)
                }, "", context);
                // A missing job or done flag counts as not done, and polling goes on.
                if (((bool?)job?.SelectToken("job.done")).GetValueOrDefault())
                {
                    WriteBack(record, (string)job.SelectToken("order.cancelledAt"));
                    break;
                }
                Wait(JOB_POLL, _cancellation);
            }
            // This is reached only when the mutation raised no errors, whether or not the job was
            // seen to finish.
            _auditController.OnInsert(_tfmDef.TransformId, transaction);
        }

        // Stamps the record's cancelled date when the order reports one and the record has the field.
        internal static void WriteBack(CancelOrderRecord record, string cancelledAt)
        {
            // A date that fails to parse is skipped silently, leaving the field unchanged.
            if (cancelledAt != null && record.Transaction.HasField("cancelled_at") &&
                DateTimeOffset.TryParse(cancelledAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var cancelled))
            {
                record.Transaction.SetFieldValue("cancelled_at", cancelled.LocalDateTime, true);
            }
        }

        private JObject Send(string query, JObject variables, string field, string format)
        {
            JObject response;
            try
            {
                JObject body = new JObject { new JProperty("query", query), new JProperty("variables", variables) };
                response = JObject.Parse(_adapter.PostGraphQL(body.ToString(Formatting.None)));
            }
            catch (Exception ex)
            {
                // Transport and JSON parse failures both surface as ShopifyGraphQLException, with
                // the source kept as the inner exception.
                throw new ShopifyGraphQLException(string.Format(format, Environment.NewLine, ex.Message), ex);
            }
            // Top-level errors are raised even when data is also present.
            if (response["errors"] is JArray errors && errors.Count > 0)
            {
                throw new ShopifyGraphQLException(string.Format(format, Environment.NewLine, CustomerGraphQlWriter.Describe(errors)));
            }
            // If the selected token is missing or not an object, this returns null, and callers
            // guard it with ?.
            return (field.Length == 0 ? response["data"] : response.SelectToken("data." + field)) as JObject;
        }
    }

    // The row state carried across the Complete call.
    internal sealed class CancelOrderRecord
    {
        // Accepted cancel reasons - a missing reason is sent as the last one.
        private static readonly string[] REASONS = new[] { "CUSTOMER", "DECLINED", "FRAUD", "INVENTORY", "STAFF", "OTHER" };
        private static readonly string[] REFUNDS = new[] { "original", "store_credit", "true", "false" };

        private CancelOrderRecord(Transaction transaction) => Transaction = transaction;

        public Transaction Transaction { get; }
        public string OrderId { get; private set; }
        public string OrderGid { get; private set; }
        public JObject Variables { get; private set; }

        // Reason and Restock are mandatory in orderCancel, the rest group behind them.
        public static CancelOrderRecord Read(Transaction transaction)
        {
            var record = new CancelOrderRecord(transaction) { OrderId = Text(transaction, "order_id") };
            if (record.OrderId == null)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.TRANSACTION_FIELD_REQUIRED, "Order Id"));
            }
            // The GID form goes into the mutation and the poll query; the plain OrderId is used in
            // error messages.
            record.OrderGid = ShopifyId.ConverttoGqlId(record.OrderId, "Order").ToString();
            string text = Text(transaction, "cancel_reason");
            // Matching ignores case, so "fraud" is accepted. The error lists the choices in lower
            // case.
            string reason = text == null ? REASONS.Last() : text.ToUpperInvariant();
            if (!REASONS.Contains(reason))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_VALUE_NOT_ONE_OF, text, "Reason", string.Join(", ", REASONS.Select(choice => choice.ToLowerInvariant()))));
            }
            record.Variables = new JObject
            {
                new JProperty("orderId", record.OrderGid),
                new JProperty("reason", reason),
                new JProperty("restock", Read<bool>(transaction, "restock", "Restock") ?? false),
                new JProperty("refundMethod", RefundMethod(transaction))
            };
            // When the column is empty, notifyCustomer is left out of the variables rather than
            // sent as false.
            if (Read<bool>(transaction, "email", "Notify Customer") is bool notify)
            {
                record.Variables.Add(new JProperty("notifyCustomer", notify));
            }
            if (Text(transaction, "staff_note") is string staffNote)
            {
                record.Variables.Add(new JProperty("staffNote", staffNote));
            }
            return record;
        }

        // Refund takes the Data Out's choices - store_credit reads an optional expiry.
        private static JObject RefundMethod(Transaction transaction)
        {
            string text = Text(transaction, "refund");
            // For example, "Store Credit" becomes "store_credit". A missing value becomes "false",
            // which sends originalPaymentMethodsRefund set to false.
            string method = text?.Replace(' ', '_').ToLowerInvariant() ?? "false";
            if (!REFUNDS.Contains(method))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_VALUE_NOT_ONE_OF, text, "Refund", string.Join(", ", REFUNDS)));
            }
            if (method == "store_credit")
            {
                var credit = new JObject();
                // Without an expiry, an empty storeCreditRefund object is sent.
                if (Read<DateTime>(transaction, "store_credit_expires_at", "Store Credit Expires At") is DateTime expires)
                {
                    credit.Add(new JProperty("expiresAt", OrderRecord.FormatDate(expires)));
                }
                return new JObject { new JProperty("storeCreditRefund", credit) };
            }
            // Both "original" and "true" refund to the original payment methods.
            return new JObject { new JProperty("originalPaymentMethodsRefund", method == "original" || method == "true") };
        }

        private static string Text(Transaction transaction, string fieldName) => MetafieldsWriter.ReadText(transaction, fieldName);

        // An invalid value names the column in its error.
        private static T? Read<T>(Transaction transaction, string fieldName, string displayName) where T : struct
        {
            string text = Text(transaction, fieldName);
            if (text == null)
            {
                return null;
            }
            try
            {
                // Any conversion failure is replaced by an error that names the column and its
                // text; the original exception is dropped.
                return transaction.GetValue<T>(fieldName);
            }
            catch (Exception)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_VALUE_INVALID, text, displayName));
            }
        }
    }
}
