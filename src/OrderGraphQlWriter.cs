/*
 * Writes order transactions to Shopify over GraphQL, either one order per commit or by holding
 * orders for a bulk run at the end. WriteRecord reads the bulk switch from each top-level record
 * and gathers that order's child rows and metafield rows. Commit builds an OrderRecord from those
 * rows, checks that the operation is allowed, and then either holds the record or sends
 * orderCreate or orderUpdate. After a direct send it pages in the line items, writes ids, totals
 * and the customer id back into the transaction, sends metafields and tells the audit controller.
 * Complete finishes the metafield slots and runs the bulk setter over any held orders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Connectors;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Upserts orders through the Shopify Admin GraphQL API. With bulk mode off each record is
    /// committed as it arrives: inserts go through <c>orderCreate</c>, updates through
    /// <c>orderUpdate</c>, and the remaining lines are read back with <c>lineItems</c> so the
    /// returned ids and totals are written into the transaction. With bulk mode on, orders are
    /// held for the whole run and handed to the bulk setter when the run completes. Metafields
    /// are sent through the metafield slots.
    /// </summary>
    internal sealed class OrderGraphQlWriter : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {
        /// <summary>
        /// Shared by create and update so both responses carry the same fields; only the first 250
        /// lines come back here, and pageInfo lets LineItems fetch the rest.
        /// </summary>
        internal const string ORDER_SELECTION =
            "id name number subtotalPriceSet { shopMoney { amount } } totalDiscountsSet { shopMoney { amount } } totalPriceSet { shopMoney { amount } } totalTaxSet { shopMoney { amount } } totalWeight customer { id } lineItems(first: 250) { nodes { id originalTotalSet { shopMoney { amount } } } pageInfo { hasNextPage endCursor } }";
        internal const string ORDER_CREATE =
            "mutation orderCreate($order: OrderCreateOrderInput!, $options: OrderCreateOptionsInput) { orderCreate(order: $order, options: $options) { order { " + ORDER_SELECTION + " } userErrors { code field message } } }";
        internal const string ORDER_UPDATE =
            "mutation orderUpdate($input: OrderInput!) { orderUpdate(input: $input) { order { " + ORDER_SELECTION + " } userErrors { field message } } }";
        /// <summary>
        /// Fetches one further page of lines, starting after the endCursor of the previous page.
        /// </summary>
        internal const string LINE_ITEMS_PAGE =
            "query orderLineItems($id: ID!, $after: String) { order(id: $id) { lineItems(first: 250, after: $after) { nodes { id originalTotalSet { shopMoney { amount } } } pageInfo { hasNextPage endCursor } } } }";
        /// <summary>
        /// Sent at most once per writer, because ShopCurrency caches the answer in _shopCurrency.
        /// </summary>
        internal const string SHOP_CURRENCY = "query shopCurrency { shop { currencyCode } }";

        private const string LINE_ITEMS_SELECTION =
            "lineItems(first: 250) { nodes { id originalTotalSet { shopMoney { amount } } } pageInfo { hasNextPage endCursor } }";
        private const string LINE_ITEMS_AFTER_SELECTION =
            "lineItems(first: 250, after: $after) { nodes { id originalTotalSet { shopMoney { amount } } } pageInfo { hasNextPage endCursor } }";

        /// <summary>
        /// Length of each rate-limit pause; with RATE_LIMIT_RETRIES at 12 the pauses add up to 180
        /// seconds.
        /// </summary>
        internal static readonly TimeSpan RATE_LIMIT_WAIT = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Static and replaceable, so a new delegate applies to every instance; waiting on the
        /// cancellation handle ends the pause early once the token is cancelled.
        /// </summary>
        internal static Action<TimeSpan, CancellationToken> Wait = (delay, cancellation) => cancellation.WaitHandle.WaitOne(delay);

        // orderCreate fails outright with "Too many attempts" once the limit is hit. 12 waits
        // (about three minutes) are allowed before giving up. The first wait is reported to the
        // transformation log.
        private const string RATE_LIMITED_MESSAGE = "Too many attempts";
        internal const int RATE_LIMIT_RETRIES = 12;

        /// <summary>
        /// Filled only in bulk mode and never cleared here, so held orders pile up across commits
        /// until Complete passes them all to the bulk setter.
        /// </summary>
        private readonly List<HeldOrder> _held = new List<HeldOrder>();
        /// <summary>
        /// Child rows of the order being built; cleared by BeginTransaction.
        /// </summary>
        private readonly List<Transaction> _rows = new List<Transaction>();
        private readonly List<Transaction> _metafieldRows = new List<Transaction>();
        /// <summary>
        /// Handed to MetafieldSlots as its concurrency limit.
        /// </summary>
        private readonly int _maxConcurrentRequests;

        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;

        private TransformDefinition _tfmDef;
        private ShopifyIOControllerAdapter _adapter;
        private ITransformAuditController _auditController;
        private eERPUpdateOperation _updateOperation;
        private MetafieldSlots _slots;
        private string _shopCurrency;
        /// <summary>
        /// Makes the rate-limit notice appear once per writer instance, not once per order.
        /// </summary>
        private bool _rateLimitLogged;
        /// <summary>
        /// Set by each top-level record and read by the next commit, so the bulk decision can
        /// differ from one order to the next.
        /// </summary>
        private bool _bulk;

        public OrderGraphQlWriter(int maxConcurrentRequests, BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            _maxConcurrentRequests = maxConcurrentRequests;
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        /// <summary>
        /// Must run before any record is written; the cast throws if the adapter is not a
        /// ShopifyIOControllerAdapter.
        /// </summary>
        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _adapter = (ShopifyIOControllerAdapter)ioController;
            _auditController = auditController;
            _updateOperation = _tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);
        }

        /// <summary>
        /// Without this reset, rows from the previous order would be read into the next
        /// OrderRecord.
        /// </summary>
        public void BeginTransaction()
        {
            _rows.Clear();
            _metafieldRows.Clear();
        }

        public void WriteRecord(Transaction output)
        {
            // The top-level record adds no rows; it only decides whether the coming commit is
            // bulk.
            if (output.TransactionId == _tfmDef.TopRecordDefinition.RecordId)
            {
                _bulk = _bulkMode.IsBulk(output);
                return;
            }

            // Rows whose id is "OrderMetafields" go to the metafield list and every other row goes
            // to the line list; checking Data by reference keeps one copy when the same row is
            // written twice.
            var into = output.TransactionId == "OrderMetafields" ? _metafieldRows : _rows;
            if (!into.Any(row => ReferenceEquals(row.Data, output.Data)))
            {
                into.Add(output);
            }
        }

        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            CommitInternal(beingComitted);
        }

        public void WriteCachedRecords()
        {
        }

        /// <summary>
        /// Always zero; this writer keeps no count of records.
        /// </summary>
        public int RecordCount => 0;

        public void MoveChild(string transactionId)
        {
            // Changes the current selected record from self to the child identified by the transactionId provided.
        }

        public void MoveNextRecord()
        {
            // Writers don't have a cursor concept, only the read operation does.
        }

        // Moves up a record to the parent level
        public void MoveParent()
        {
            // Writers don't have a cursor concept, only the read operation does.
        }

        /// <summary>
        /// Slots are completed first, so metafields from direct commits are finished even when no
        /// orders are held.
        /// </summary>
        public void Complete()
        {
            _slots?.Complete();

            if (_held.Count == 0)
            {
                return;
            }

            // StopAfterFailure is true only when the audit error action is STOP.
            var settings = new BulkRunSettings
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.STOP,
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };
            // LineItems is passed as a delegate so that the bulk setter pages lines the same way a
            // direct commit does.
            new OrderBulkSetter(new BulkOperationClient(_adapter), settings, new BulkRecordReporter(_tfmDef, _auditController), LineItems, _cancellation).Run(_held);
        }

        public void Abandon()
        {
            _slots?.Abandon();
        }

        private void CommitInternal(Transaction transaction)
        {
            // ShopCurrency is passed as a method group, so the shop query only runs if OrderRecord
            // calls it.
            var record = OrderRecord.Read(transaction, _rows, _metafieldRows, ShopCurrency);
            // Runs before the bulk check, so a disallowed insert or update fails at commit even
            // when the order would be held.
            CheckKeys(record, _updateOperation);

            if (_bulk)
            {
                _held.Add(new HeldOrder(record));
                return;
            }

            var order = record.IsUpdate ? Update(record) : Create(record);
            var orderGid = (string)order?["id"];
            // A missing or empty id throws before anything is written back or audited.
            if (string.IsNullOrEmpty(orderGid))
            {
                throw new ShopifyGraphQLException(ShopifyRsrc.ORDER_NO_ID_RETURNED);
            }

            WriteBack(transaction, record.Lines, record.IsUpdate, order, LineItems(order, orderGid));
            if (record.Metafields.Count > 0)
            {
                // The first order with metafields creates the slots lazily.
                Slots.Send(record.Metafields, orderGid, transaction);
            }

            // Once slots exist, this runs for every later order, including orders without
            // metafields.
            _slots?.Report(transaction);

            if (record.IsUpdate)
            {
                _auditController.OnUpdate(_tfmDef.TransformId, transaction);
            }
            else
            {
                _auditController.OnInsert(_tfmDef.TransformId, transaction);
            }
        }

        /// <summary>
        /// Updates need the UPDATE flag and inserts need the INSERT flag; Allows tests each flag
        /// bitwise.
        /// </summary>
        internal static void CheckKeys(OrderRecord record, eERPUpdateOperation updateOperation)
        {
            if (record.IsUpdate && !Allows(updateOperation, eERPUpdateOperation.UPDATE))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_INSERT_NOT_ALLOWED, record.OrderId));
            }

            if (!record.IsUpdate && !Allows(updateOperation, eERPUpdateOperation.INSERT))
            {
                throw new ShopifyException(ShopifyRsrc.ORDER_UPDATE_NEEDS_ID);
            }
        }

        internal static JObject CreateVariables(OrderRecord record)
        {
            var variables = new JObject();
            variables.Add(new JProperty("order", record.CreateInput));
            variables.Add(new JProperty("options", record.Options));
            return variables;
        }

        internal static JObject UpdateVariables(OrderRecord record)
        {
            var variables = new JObject();
            variables.Add(new JProperty("input", record.UpdateInput));
            return variables;
        }

        /// <summary>
        /// True only when there is at least one user error and every message starts with the
        /// rate-limit text, ignoring case; a mix that includes any other error counts as a normal
        /// failure, so ThrowUserErrors raises it.
        /// </summary>
        internal static bool IsRateLimited(JObject payload)
        {
            var errors = payload?["userErrors"] as JArray;
            return errors != null && errors.Count > 0 &&
                errors.All(error => ((string)error["message"])?.StartsWith(RATE_LIMITED_MESSAGE, StringComparison.OrdinalIgnoreCase) == true);
        }

        private JObject Create(OrderRecord record)
        {
            var variables = CreateVariables(record);
            // waits counts the pauses already taken: the first 12 rate-limited replies each lead
            // to a pause, and the 13th throws, reporting Seconds(12), which is 180.
            for (var waits = 0; ; waits++)
            {
                var payload = Send(ORDER_CREATE, variables, "orderCreate", ShopifyRsrc.ORDER_CREATE_ERROR);
                if (!IsRateLimited(payload))
                {
                    ThrowUserErrors(payload, ShopifyRsrc.ORDER_CREATE_ERROR);
                    return payload?["order"] as JObject;
                }

                // payload cannot be null here, because IsRateLimited returned true and that needs
                // a userErrors array.
                if (waits >= RATE_LIMIT_RETRIES)
                {
                    throw new ShopifyGraphQLException(string.Format(
                        ShopifyRsrc.ORDER_RATE_LIMITED,
                        Seconds(RATE_LIMIT_RETRIES),
                        Describe((JArray)payload["userErrors"])));
                }
                // The notice reports Seconds(1), the length of a single 15-second pause.
                if (!_rateLimitLogged)
                {
                    _rateLimitLogged = true;
                    new BulkProgressLog(_tfmDef, _auditController).Write(string.Format(ShopifyRsrc.ORDER_RATE_LIMIT_WAITING, Seconds(1)));
                }
                Wait(RATE_LIMIT_WAIT, _cancellation);
                _cancellation.ThrowIfCancellationRequested();
            }
        }

        private JObject Update(OrderRecord record)
        {
            // The order id fills the first placeholder, and the literal texts "{0}" and "{1}" are
            // put back in the next two, so the result is again a format string that Send and
            // ThrowUserErrors finish with a newline and the error text.
            var error = string.Format(ShopifyRsrc.ORDER_UPDATE_ERROR, record.OrderId, "{0}", "{1}");
            var payload = Send(ORDER_UPDATE, UpdateVariables(record), "orderUpdate", error);
            ThrowUserErrors(payload, error);
            return payload?["order"] as JObject;
        }

        // Pages through the order's lines in Shopify's own order, so they correspond one for one
        // with the transaction's child records.
        private List<JToken> LineItems(JObject order, string orderGid)
        {
            // The first page comes from the create or update response itself, so no extra request
            // is needed when an order has 250 lines or fewer.
            var lines = order.SelectTokens("lineItems.nodes[*]").ToList();
            var pageInfo = order.SelectToken("lineItems.pageInfo");
            var error = string.Format(ShopifyRsrc.ORDER_LINE_ITEMS_READ_ERROR, NumericId(orderGid), "{0}", "{1}");

            // The loop ends when hasNextPage is not true; a null page adds no nodes and leaves
            // pageInfo null, which also ends it.
            while ((bool?)pageInfo?["hasNextPage"] == true)
            {
                var variables = new JObject { { "id", orderGid }, { "after", pageInfo["endCursor"] } };
                var page = Send(LINE_ITEMS_PAGE, variables, "order", error);
                lines.AddRange(page?.SelectTokens("lineItems.nodes[*]") ?? Enumerable.Empty<JToken>());
                pageInfo = page?.SelectToken("lineItems.pageInfo");
            }

            return lines;
        }

        internal static void WriteBack(Transaction transaction, IReadOnlyList<Transaction> lines, bool isUpdate, JObject order, IReadOnlyList<JToken> lineNodes)
        {
            WriteBack(transaction, "id", NumericId((string)order["id"]));
            WriteBack(transaction, "name", (string)order["name"]);
            WriteBack(transaction, "number", (string)order["number"]);
            WriteBack(transaction, "subtotal_price", Amount(order["subtotalPriceSet"]));
            WriteBack(transaction, "total_discounts", Amount(order["totalDiscountsSet"]));
            WriteBack(transaction, "total_price", Amount(order["totalPriceSet"]));
            WriteBack(transaction, "total_tax", Amount(order["totalTaxSet"]));
            WriteBack(transaction, "total_weight", (string)order["totalWeight"]);
            // Sums originalTotalSet over every page, counting unparseable or missing amounts as
            // zero; for example, lines of 10.00 and 5.50 give 15.50.
            WriteBack(transaction, "total_line_items_price", lineNodes.Sum(node => Amount(node["originalTotalSet"]) ?? 0m));

            // A customer id that the transaction already holds is never overwritten.
            if (OrderRecord.Text(transaction, "Customer_id") == null)
            {
                WriteBack(transaction, "Customer_id", NumericId((string)order.SelectToken("customer.id")));
            }

            // On updates, line ids are left alone; only inserts write the new line ids back into
            // the child rows.
            if (isUpdate)
            {
                return;
            }

            // Child rows and returned lines are paired by position, up to the shorter of the two
            // lists; with 3 child rows and 2 nodes, only the first two rows get ids.
            for (var index = 0; index < lines.Count && index < lineNodes.Count; index++)
            {
                WriteBack(lines[index], "id", NumericId((string)lineNodes[index]["id"]));
            }
        }

        private string ShopCurrency()
        {
            if (_shopCurrency == null)
            {
                var shop = Send(SHOP_CURRENCY, new JObject(), "shop", ShopifyRsrc.ORDER_SHOP_CURRENCY_ERROR);
                _shopCurrency = (string)shop?["currencyCode"];
            }

            return _shopCurrency;
        }

        /// <summary>
        /// format must take the newline as {0} and the error text as {1}; transport and parse
        /// failures, as well as any top-level errors array, come out as ShopifyGraphQLException.
        /// </summary>
        private JObject Send(string query, JObject variables, string field, string format)
        {
            JObject response;
            try
            {
                var request = new JObject { { "query", query }, { "variables", variables } }.ToString(Formatting.None);
                response = JObject.Parse(_adapter.PostGraphQL(request));
            }
            catch (Exception exception)
            {
                throw new ShopifyGraphQLException(String.Format(format, Environment.NewLine, exception.Message), exception);
            }

            var errors = response["errors"] as JArray;
            if (errors != null && errors.Count > 0)
            {
                throw new ShopifyGraphQLException(String.Format(format, Environment.NewLine, Describe(errors)));
            }

            // Returns the object found at data.field, or null when that path is absent or not an
            // object.
            return response.SelectToken("data." + field) as JObject;
        }

        private static void ThrowUserErrors(JObject payload, string format)
        {
            var errors = payload?["userErrors"] as JArray;
            if (errors != null && errors.Count > 0)
            {
                throw new ShopifyGraphQLException(String.Format(format, Environment.NewLine, Describe(errors)));
            }
        }

        internal static string Describe(JArray errors)
        {
            return CustomerGraphQlWriter.Describe(errors);
        }

        private static string Seconds(int waits)
        {
            // The pause length times the count, truncated to whole seconds; for example, 12 pauses
            // of 15 seconds give "180".
            return ((int)(RATE_LIMIT_WAIT.TotalSeconds * waits)).ToString(CultureInfo.InvariantCulture);
        }

        // MoneyBag amounts arrive as decimal-formatted strings with the currency alongside.
        private static decimal? Amount(JToken moneyBag)
        {
            var text = (string)moneyBag?.SelectToken("shopMoney.amount");
            // Parsed with invariant culture, so "12.50" gives 12.50; missing or unparseable text
            // gives null, and WriteBack then skips the field.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : (decimal?)null;
        }

        private static void WriteBack(Transaction transaction, string fieldName, object value)
        {
            // Null values and fields the transaction does not define are skipped without error.
            if (value != null && transaction.HasField(fieldName))
            {
                transaction.SetFieldValue(fieldName, value, true);
            }
        }

        internal static string NumericId(string gid)
        {
            return CustomerGraphQlWriter.NumericId(gid);
        }

        private static bool Allows(eERPUpdateOperation updateOperation, eERPUpdateOperation operation)
        {
            // Bitwise flag test; for example, a setting of INSERT | UPDATE allows both operations,
            // while INSERT alone rejects updates.
            return (updateOperation & operation) == operation;
        }

        /// <summary>
        /// Created on first use, with "order" passed as the owner type for the metafields.
        /// </summary>
        private MetafieldSlots Slots => _slots ?? (_slots = new MetafieldSlots(_adapter, _maxConcurrentRequests, _tfmDef, _auditController, "order"));
    }
}
