using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Utils.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Output writer that pushes post-order line items and discounts onto an existing Shopify order using the
    /// orderEdit family of GraphQL mutations.  Every edit flows through the same session lifecycle:
    ///
    ///     orderEditBegin          -> open an edit session against the order and fetch its calculatedOrder id
    ///     orderEditAddShippingLine / orderEditAddCustomItem / orderEditAddVariant   -> add one line per input record
    ///     orderEditAddLineItemDiscount                                              -> optional discounts
    ///     orderEditCommit         -> apply the staged changes to the order
    ///
    /// The top record carries the order id, the notify flag and the staff note; each "Lines" record carries one
    /// edit line.
    ///
    ///   Type         Required fields
    ///   --------------------------------------------------------------------------------------------------------
    ///   Shipping     Title, Amount [, Currency Code]
    ///   Custom       Title, Amount [, Quantity, Currency Code, Taxable, Requires Shipping, Location Id]
    ///   Variant      Variant Id [, Quantity, Location Id, Allow Duplicates]
    ///   Discount     Line Item Id, and exactly one of Discount Amount / Discount Percent
    ///                [, Discount Description]
    ///
    /// A discount may also be attached inline to a "Custom" or "Variant" record by leaving its discount
    /// amount/percent populated; the writer applies it against the line it just added.
    /// </summary>
    class OrderEditWriter : IOutputWriter, IHierarchichalDataIterator
    {
        private const string LINES_RECORD_ID = "Lines";
        private const string BEGIN_IMPORT_ID = "OrderEditBegin";
        private const string CHECK_IMPORT_ID = "OrderEditCheck";
        private const string ADD_SHIPPING_LINE_IMPORT_ID = "OrderEditAddShippingLine";
        private const string ADD_CUSTOM_ITEM_IMPORT_ID = "OrderEditAddCustomItem";
        private const string ADD_VARIANT_IMPORT_ID = "OrderEditAddVariant";
        private const string ADD_LINE_ITEM_DISCOUNT_IMPORT_ID = "OrderEditAddLineItemDiscount";
        private const string COMMIT_IMPORT_ID = "OrderEditCommit";
        private const string ADD_CUSTOM_ITEM_MUTATION = "orderEditAddCustomItem";
        private const string ADD_VARIANT_MUTATION = "orderEditAddVariant";

        private const string ORDER_ID_FIELD = "order_id";
        private const string NOTIFY_CUSTOMER_FIELD = "notify_customer";
        private const string STAFF_NOTE_FIELD = "staff_note";
        private const string TYPE_FIELD = "type";
        private const string TITLE_FIELD = "title";
        private const string AMOUNT_FIELD = "amount";
        private const string CURRENCY_CODE_FIELD = "currency_code";
        private const string QUANTITY_FIELD = "quantity";
        private const string VARIANT_ID_FIELD = "variant_id";
        private const string TAXABLE_FIELD = "taxable";
        private const string REQUIRES_SHIPPING_FIELD = "requires_shipping";
        private const string LOCATION_ID_FIELD = "location_id";
        private const string ALLOW_DUPLICATES_FIELD = "allow_duplicates";
        private const string LINE_ITEM_ID_FIELD = "line_item_id";
        private const string DISCOUNT_AMOUNT_FIELD = "discount_amount";
        private const string DISCOUNT_PERCENT_FIELD = "discount_percent";
        private const string DISCOUNT_DESCRIPTION_FIELD = "discount_description";

        private const string TITLE_NAME = "Title";
        private const string AMOUNT_NAME = "Amount";
        private const string QUANTITY_NAME = "Quantity";
        private const string VARIANT_ID_NAME = "Variant Id";
        private const string LINE_ITEM_ID_NAME = "Line Item Id";
        private const string TAXABLE_NAME = "Taxable";
        private const string REQUIRES_SHIPPING_NAME = "Requires Shipping";
        private const string ALLOW_DUPLICATES_NAME = "Allow Duplicates";
        private const string DISCOUNT_AMOUNT_NAME = "Discount Amount";
        private const string DISCOUNT_PERCENT_NAME = "Discount Percent";
        private const string NOTIFY_CUSTOMER_NAME = "Notify Customer";

        private const string ORDER_NAMESPACE = "Order";
        private const string PRODUCT_VARIANT_NAMESPACE = "ProductVariant";
        private const string LOCATION_NAMESPACE = "Location";
        private const string CALCULATED_LINE_ITEM_NAMESPACE = "CalculatedLineItem";

        private const int DEFAULT_QUANTITY = 1;

        /// <summary>
        /// Built from the enum names, so renaming a member changes both the accepted Type text and
        /// the messages.
        /// </summary>
        private static readonly string PERMITTED_TYPES = string.Join(", ", Enum.GetNames(typeof(LineType)));

        private TransformDefinition _tfmDef;
        private IOControllerAdapter _ioController;
        /// <summary>
        /// Query text keyed by import id, filled once in InitClass.
        /// </summary>
        private readonly Dictionary<string, string> _mutations = new Dictionary<string, string>();
        private readonly List<LineRow> _lines = new List<LineRow>();

        private string _orderId;
        private bool _notifyCustomer;
        private string _staffNote;

        /// <summary>
        /// Member names are the accepted Type values, matched ignoring case.
        /// </summary>
        private enum LineType
        {
            Shipping,
            Custom,
            Variant,
            Discount
        }

        /// <summary>
        /// A single edit-line input record.  Every field is optional when read; which ones are required is decided
        /// by the line's type once the whole transaction has been read.
        /// </summary>
        private sealed class LineRow
        {
            /// <summary>
            /// The 1-based order among this transaction's Lines records, used in every line error.
            /// </summary>
            public int Position { get; set; }
            public LineType Type { get; set; }
            public string Title { get; set; }
            public decimal? Amount { get; set; }
            public string CurrencyCode { get; set; }
            public int? Quantity { get; set; }
            public string VariantId { get; set; }
            public bool? Taxable { get; set; }
            public bool? RequiresShipping { get; set; }
            public string LocationId { get; set; }
            public bool? AllowDuplicates { get; set; }
            public string LineItemId { get; set; }
            public decimal? DiscountAmount { get; set; }
            public decimal? DiscountPercent { get; set; }
            public string DiscountDescription { get; set; }

            /// <summary>
            /// A discount is present when either value is set, even when that value is zero.
            /// </summary>
            public bool HasDiscount
            {
                get { return DiscountAmount.HasValue || DiscountPercent.HasValue; }
            }
        }

        /// <summary>
        /// The state of the current orderEditBegin session.  CalculatedOrderId is what every subsequent orderEdit*
        /// mutation is keyed against; CurrencyCode is used to build money values for lines that did not carry their
        /// own currency.
        /// </summary>
        private sealed class EditSession
        {
            public string CalculatedOrderId { get; set; }
            public string CurrencyCode { get; set; }
        }

        /// <summary>
        /// Sets up the output writer, loading the GraphQL mutations defined in GraphQLPushMeta.xml.
        /// </summary>
        /// <param name="tfmDefinition">The transform definition describing the transaction structure.</param>
        /// <param name="ioController">The IO controller used to send GraphQL commands to Shopify.</param>
        /// <param name="transactionExportSequence">The order in which transactions are exported.</param>
        /// <param name="wrcRecordCache">The record cache (unused in this implementation).</param>
        /// <param name="auditController">The audit controller (unused in this implementation).</param>
        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            LoadMutations();
        }

        /// <summary>
        /// Resets the per-order accumulation state.  This writer buffers the whole edit rather than pushing
        /// record-by-record.
        /// </summary>
        public void BeginTransaction()
        {
            // Reset per transaction, so lines and flags from the previous order never carry over.
            _orderId = null;
            _notifyCustomer = false;
            _staffNote = null;
            _lines.Clear();
        }

        /// <summary>
        /// Reads one transaction off the export stream: the top record carries the order identity and the
        /// staff note/notification flags, and each Lines transaction carries one edit line.
        /// </summary>
        /// <param name="output">The transaction being written.</param>
        public void WriteRecord(Transaction output)
        {
            if (output.TransactionId == _tfmDef.TopRecordDefinition.RecordId)
            {
                // If the top record is written more than once in a transaction, the last one wins.
                _orderId = ReadText(output, ORDER_ID_FIELD);
                _notifyCustomer = ReadOrderBool(output, NOTIFY_CUSTOMER_FIELD, NOTIFY_CUSTOMER_NAME);
                _staffNote = ReadText(output, STAFF_NOTE_FIELD);
            }
            else if (output.TransactionId == LINES_RECORD_ID)
            {
                // The position comes from the count so far, so the third Lines record gets
                // position 3.
                _lines.Add(ReadLine(output, _lines.Count + 1));
            }
        }

        /// <summary>
        /// Builds and runs the whole edit session: begin, one add* mutation per line, then commit.
        /// </summary>
        /// <param name="beingComitted">The transaction being committed.</param>
        /// <param name="configurationServices">The configuration services instance.</param>
        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            // Nothing is sent while records are read. The whole edit runs here.
            CommitInternal(beingComitted);
        }

        /// <summary>
        /// This writer does not use the write record cache.  Kept for IOutputWriter compatibility.
        /// </summary>
        public void WriteCachedRecords()
        {
        }

        public int RecordCount
        {
            get { return 0; }
        }
        /// <summary>
        /// Leaf writer: it never descends into child records.
        /// </summary>
        public void MoveChild(string transactionId)
        {
        }
        /// <summary>
        /// Leaf writer: it never advances within child records.
        /// </summary>
        public void MoveNextRecord()
        {
        }
        /// <summary>
        /// Leaf writer: it has no children to leave.
        /// </summary>
        public void MoveParent()
        {
        }

        /// <summary>
        /// Validates the buffered edit and runs begin -> add* -> commit against the Shopify GraphQL API.
        /// </summary>
        /// <param name="beingComitted">The transaction that triggered the commit.</param>
        private void CommitInternal(Transaction beingComitted)
        {
            if (string.IsNullOrEmpty(_orderId))
            {
                throw new ShopifyException(ShopifyRsrc.ORDER_EDIT_ORDER_ID_REQUIRED);
            }

            // Every line is validated before orderEditBegin, so one malformed line rejects the
            // edit before a session is opened.
            ValidateLines();

            string orderGid = ShopifyId.ConverttoGqlId(_orderId, ORDER_NAMESPACE).ToString();
            EditSession session = BeginSession(orderGid, beingComitted);

            // Lines are staged in input order. A failure throws before CommitSession, so nothing
            // staged is committed.
            foreach (LineRow line in _lines)
            {
                AddLine(session, line, beingComitted);
            }

            CommitSession(session, beingComitted);
        }

        /// <summary>
        /// Enforces the per-type required-field matrix from the class summary so a malformed edit is rejected before
        /// anything is staged against the order, and the row number of the offending input is reported.
        /// </summary>
        private void ValidateLines()
        {
            foreach (LineRow line in _lines)
            {
                // Quantity, currency and the flags stay optional. Their defaults are applied when
                // the line is staged.
                switch (line.Type)
                {
                    case LineType.Shipping:
                    case LineType.Custom:
                        RequireText(line, line.Title, TITLE_NAME);
                        RequireValue(line, line.Amount, AMOUNT_NAME);
                        break;
                    case LineType.Variant:
                        RequireText(line, line.VariantId, VARIANT_ID_NAME);
                        break;
                    case LineType.Discount:
                        RequireText(line, line.LineItemId, LINE_ITEM_ID_NAME);
                        if (!line.HasDiscount)
                        {
                            throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_DISCOUNT_REQUIRED, line.Position, line.Type));
                        }
                        break;
                }

                // Applies to every type, so an inline discount may carry only one of amount or
                // percent.
                if (line.DiscountAmount.HasValue && line.DiscountPercent.HasValue)
                {
                    throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_DISCOUNT_EXCLUSIVE, line.Position, line.Type));
                }
            }
        }

        /// <summary>
        /// Opens an edit session against an order and captures the calculatedOrder id the later add* mutations are
        /// keyed against.  The currency code of the order is recovered here as a default for lines that supplied a
        /// price without their own currency.
        /// </summary>
        /// <param name="orderGid">The order GID the edit is opened on.</param>
        /// <param name="transaction">The transaction, used by the IO controller to drive the GraphQL request.</param>
        /// <returns>The active edit session.</returns>
        private EditSession BeginSession(string orderGid, Transaction transaction)
        {
            JObject variables = new JObject(new JProperty("id", orderGid));
            JObject response = Post(BEGIN_IMPORT_ID, variables, transaction, ex => BeginError(orderGid, transaction, ex));

            // The "as JObject" cast turns a missing or non-object value into null, which then
            // fails on the id check below.
            JToken calculatedOrder = response.SelectToken("data.orderEditBegin.calculatedOrder") as JObject;
            string calculatedOrderId = calculatedOrder == null ? null : (string)calculatedOrder["id"];

            if (string.IsNullOrEmpty(calculatedOrderId))
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_NO_CALCULATED_ORDER, _orderId));
            }

            return new EditSession
            {
                CalculatedOrderId = calculatedOrderId,
                CurrencyCode = (string)calculatedOrder.SelectToken("originalOrder.currencyCode")
            };
        }

        /// <summary>
        /// Wraps the orderEditBegin failure with Shopify's own "why can't this order be edited" answer when that can
        /// be retrieved.  If the reasons cannot be read, the original failure is what gets reported.
        /// </summary>
        /// <param name="orderGid">The order GID the edit was being opened on.</param>
        /// <param name="transaction">The transaction, used by the IO controller to drive the GraphQL request.</param>
        /// <param name="ex">The orderEditBegin failure.</param>
        /// <returns>The error to throw in its place.</returns>
        private Exception BeginError(string orderGid, Transaction transaction, Exception ex)
        {
            // The extra query is made only after orderEditBegin has failed.
            string reasons = GetNotEditableReasons(orderGid, transaction);

            if (reasons != null)
            {
                return new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_NOT_EDITABLE, _orderId, reasons, Environment.NewLine, ex.Message), ex);
            }

            return new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_BEGIN_ERROR, _orderId, Environment.NewLine, ex.Message), ex);
        }

        /// <summary>
        /// Reads the order's merchantEditable flag and its merchantEditableErrors.  Returns null when the order is
        /// editable or the answer cannot be determined, the latter so that a failure here never masks the
        /// orderEditBegin failure it would be explaining.
        /// </summary>
        /// <param name="orderGid">The order GID to query.</param>
        /// <param name="transaction">The transaction, used by the IO controller to drive the GraphQL request.</param>
        /// <returns>The reasons, semicolon separated; a default text if none were returned; null if not applicable.</returns>
        private string GetNotEditableReasons(string orderGid, Transaction transaction)
        {
            JObject variables = new JObject(new JProperty("id", orderGid));

            try
            {
                JObject request = new JObject(
                    new JProperty("query", _mutations[CHECK_IMPORT_ID]),
                    new JProperty("variables", variables));

                JToken order = JObject.Parse(_ioController.WriteDataSet(request.ToString(), transaction)).SelectToken("data.order");

                // Only an explicit false yields reasons. A missing order, a missing flag or true
                // means the original failure is reported.
                if (order == null || (bool?)order["merchantEditable"] != false)
                {
                    return null;
                }

                JArray errors = order["merchantEditableErrors"] as JArray;

                // Reasons are joined with "; ", so two errors read "A; B". A missing or empty list
                // falls back to the default text.
                string reasons = errors == null ? string.Empty : string.Join("; ", errors.Select(reason => (string)reason).ToArray());

                return string.IsNullOrEmpty(reasons) ? ShopifyRsrc.ORDER_EDIT_NO_REASON_GIVEN : reasons;
            }
            catch (Exception)
            {
                // Any failure of the check is swallowed so that it cannot replace the
                // orderEditBegin failure.
                return null;
            }
        }

        /// <summary>
        /// Stages one edit line against the open session using the mutation the line type requires.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="line">The edit line to stage.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void AddLine(EditSession session, LineRow line, Transaction transaction)
        {
            switch (line.Type)
            {
                case LineType.Shipping:
                    AddShippingLine(session, line, transaction);
                    break;
                case LineType.Custom:
                    AddCustomItem(session, line, transaction);
                    break;
                case LineType.Variant:
                    AddVariant(session, line, transaction);
                    break;
                case LineType.Discount:
                    // A Discount line's Line Item Id is turned into a CalculatedLineItem id before
                    // it is used.
                    AddLineItemDiscount(session, line, CalculatedLineItemGid(line.LineItemId), transaction);
                    break;
            }
        }

        /// <summary>
        /// Adds a shipping line with its title and price.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="line">The edit line to stage.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void AddShippingLine(EditSession session, LineRow line, Transaction transaction)
        {
            JObject variables = new JObject(
                new JProperty("id", session.CalculatedOrderId),
                new JProperty("shippingLine", new JObject(
                    new JProperty(TITLE_FIELD, line.Title),
                    new JProperty("price", Money(line.Amount.Value, line, session)))));

            PostLine(ADD_SHIPPING_LINE_IMPORT_ID, variables, line, transaction);
        }

        /// <summary>
        /// Adds a custom item line (an item that exists on no Shopify product).  Location, requires-shipping and
        /// taxable are only sent when supplied.  An inline discount, if present, is applied against the calculated
        /// line that the mutation returns.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="line">The edit line to stage.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void AddCustomItem(EditSession session, LineRow line, Transaction transaction)
        {
            JObject variables = new JObject(
                new JProperty("id", session.CalculatedOrderId),
                new JProperty(TITLE_FIELD, line.Title),
                new JProperty("price", Money(line.Amount.Value, line, session)),
                new JProperty(QUANTITY_FIELD, line.Quantity.GetValueOrDefault(DEFAULT_QUANTITY)));

            AddGid(variables, "locationId", line.LocationId, LOCATION_NAMESPACE);
            AddBool(variables, "requiresShipping", line.RequiresShipping);
            AddBool(variables, TAXABLE_FIELD, line.Taxable);

            JObject response = PostLine(ADD_CUSTOM_ITEM_IMPORT_ID, variables, line, transaction);
            // The inline discount is posted right after the add, against the line that the add
            // returned.
            ApplyInlineDiscount(session, line, response, ADD_CUSTOM_ITEM_MUTATION, transaction);
        }

        /// <summary>
        /// Adds a product variant line.  An inline discount, if present, is applied against the calculated line
        /// that the mutation returns.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="line">The edit line to stage.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void AddVariant(EditSession session, LineRow line, Transaction transaction)
        {
            JObject variables = new JObject(
                new JProperty("id", session.CalculatedOrderId),
                new JProperty("variantId", ShopifyId.ConverttoGqlId(line.VariantId, PRODUCT_VARIANT_NAMESPACE).ToString()),
                new JProperty(QUANTITY_FIELD, line.Quantity.GetValueOrDefault(DEFAULT_QUANTITY)));

            AddGid(variables, "locationId", line.LocationId, LOCATION_NAMESPACE);
            AddBool(variables, "allowDuplicates", line.AllowDuplicates);

            JObject response = PostLine(ADD_VARIANT_IMPORT_ID, variables, line, transaction);
            ApplyInlineDiscount(session, line, response, ADD_VARIANT_MUTATION, transaction);
        }

        /// <summary>
        /// Stages the discount carried inline on an Add Custom Item / Add Variant input line against the calculated
        /// line the mutation returned.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="line">The edit line carrying the inline discount.</param>
        /// <param name="response">The JSON response from the add* mutation.</param>
        /// <param name="mutationName">The mutation field whose calculatedLineItem is being retrieved.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void ApplyInlineDiscount(EditSession session, LineRow line, JObject response, string mutationName, Transaction transaction)
        {
            if (!line.HasDiscount)
            {
                return;
            }

            // The response path is built from the mutation name, so ADD_CUSTOM_ITEM_MUTATION and
            // ADD_VARIANT_MUTATION must match the response's field names.
            string lineItemId = (string)response.SelectToken(string.Format("data.{0}.calculatedLineItem.id", mutationName));

            if (string.IsNullOrEmpty(lineItemId))
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_NO_CALCULATED_LINE, line.Position, line.Type));
            }

            AddLineItemDiscount(session, line, lineItemId, transaction);
        }

        /// <summary>
        /// Stages a discount (amount or percent) against an existing calculated line's id.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="line">The edit line carrying the discount.</param>
        /// <param name="lineItemId">The GID of the calculated line to discount.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void AddLineItemDiscount(EditSession session, LineRow line, string lineItemId, Transaction transaction)
        {
            JObject discount = new JObject();

            if (!string.IsNullOrEmpty(line.DiscountDescription))
            {
                discount.Add("description", line.DiscountDescription);
            }
            // ValidateLines guarantees that at most one of fixedValue and percentValue is added.
            if (line.DiscountAmount.HasValue)
            {
                // A fixed discount follows the same currency rule as a price, so it can fail when
                // neither the line nor the order has a currency.
                discount.Add("fixedValue", Money(line.DiscountAmount.Value, line, session));
            }
            if (line.DiscountPercent.HasValue)
            {
                discount.Add("percentValue", line.DiscountPercent.Value);
            }

            JObject variables = new JObject(
                new JProperty("id", session.CalculatedOrderId),
                new JProperty("lineItemId", lineItemId),
                new JProperty("discount", discount));

            PostLine(ADD_LINE_ITEM_DISCOUNT_IMPORT_ID, variables, line, transaction);
        }

        /// <summary>
        /// Commits the session, applying the staged changes to the order with the caller's notify flag and staff note.
        /// </summary>
        /// <param name="session">The active edit session.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        private void CommitSession(EditSession session, Transaction transaction)
        {
            JObject variables = new JObject(
                new JProperty("id", session.CalculatedOrderId),
                new JProperty("notifyCustomer", _notifyCustomer));

            // A blank staff note is omitted rather than sent empty.
            if (!string.IsNullOrEmpty(_staffNote))
            {
                variables.Add("staffNote", _staffNote);
            }

            Post(COMMIT_IMPORT_ID, variables, transaction,
                ex => new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_COMMIT_ERROR, _orderId, Environment.NewLine, ex.Message), ex));
        }

        /// <summary>
        /// Runs one add-line mutation, attaching the line context to any failure.
        /// </summary>
        /// <param name="importId">The importID of the mutation to run.</param>
        /// <param name="variables">The mutation variables.</param>
        /// <param name="line">The edit line being staged, used for error context.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        /// <returns>The parsed JSON response.</returns>
        private JObject PostLine(string importId, JObject variables, LineRow line, Transaction transaction)
        {
            return Post(importId, variables, transaction,
                ex => new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_ERROR, line.Position, line.Type, _orderId, Environment.NewLine, ex.Message), ex));
        }

        /// <summary>
        /// Runs a mutation through the IO controller and parses the JSON response, routing failures through the
        /// supplied error factory.
        /// </summary>
        /// <param name="importId">The importID of the mutation (resolved against _mutations).</param>
        /// <param name="variables">The mutation variables.</param>
        /// <param name="transaction">The transaction used to drive the GraphQL request.</param>
        /// <param name="errorFactory">Builds the exception to throw for the failing operation.</param>
        /// <returns>The parsed JSON response.</returns>
        private JObject Post(string importId, JObject variables, Transaction transaction, Func<Exception, Exception> errorFactory)
        {
            // The mutation lookup sits outside the try, so it is not routed through the error
            // factory.
            JObject request = new JObject(
                new JProperty("query", _mutations[importId]),
                new JProperty("variables", variables));

            try
            {
                return JObject.Parse(_ioController.WriteDataSet(request.ToString(), transaction));
            }
            catch (Exception ex)
            {
                // Send and parse failures alike, including an unparseable response, go through the
                // factory with the original as the inner exception.
                throw errorFactory(ex);
            }
        }

        /// <summary>
        /// Builds a GraphQL MoneyInput from a decimal amount, defaulting the currency code where the line did not
        /// supply one.
        /// </summary>
        /// <param name="amount">The monetary amount.</param>
        /// <param name="line">The edit line the amount came from.</param>
        /// <param name="session">The active edit session, used for the currency default.</param>
        /// <returns>The MoneyInput object to place on a variable list.</returns>
        private JObject Money(decimal amount, LineRow line, EditSession session)
        {
            // The line's own currency is used first, then the order's. When neither exists, the
            // error names the line.
            string currencyCode = line.CurrencyCode ?? session.CurrencyCode;

            if (string.IsNullOrEmpty(currencyCode))
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.ORDER_EDIT_CURRENCY_UNAVAILABLE, line.Position, line.Type, _orderId));
            }

            return new JObject(
                new JProperty(AMOUNT_FIELD, amount),
                new JProperty("currencyCode", currencyCode));
        }

        /// <summary>
        /// Forms the CalculatedLineItem GID from the supplied line item id.
        /// </summary>
        /// <param name="lineItemId">The line item id.</param>
        /// <returns>The CalculatedLineItem GID.</returns>
        private static string CalculatedLineItemGid(string lineItemId)
        {
            ShopifyId shopifyId = ShopifyId.ConverttoGqlId(lineItemId, CALCULATED_LINE_ITEM_NAMESPACE);
            // The namespace is set again so the result names CalculatedLineItem whatever
            // ConverttoGqlId returned.
            shopifyId.Namespace = CALCULATED_LINE_ITEM_NAMESPACE;
            return shopifyId.ToString();
        }

        /// <summary>
        /// Adds a GID variable only where a value was supplied.
        /// </summary>
        /// <param name="variables">The variable list to add to.</param>
        /// <param name="name">The variable name.</param>
        /// <param name="value">The raw id; GID form is built from it.</param>
        /// <param name="shopifyNamespace">The GID namespace.</param>
        private static void AddGid(JObject variables, string name, string value, string shopifyNamespace)
        {
            // A null or empty id is omitted.
            if (!string.IsNullOrEmpty(value))
            {
                variables.Add(name, ShopifyId.ConverttoGqlId(value, shopifyNamespace).ToString());
            }
        }

        /// <summary>
        /// Adds a boolean variable only where the input record actually carried one.
        /// </summary>
        /// <param name="variables">The variable list to add to.</param>
        /// <param name="name">The variable name.</param>
        /// <param name="value">The flag; omitted when null.</param>
        private static void AddBool(JObject variables, string name, bool? value)
        {
            if (value.HasValue)
            {
                variables.Add(name, value.Value);
            }
        }

        /// <summary>
        /// Builds a LineRow from one Lines transaction, validating and parsing each field as it goes.
        /// </summary>
        /// <param name="output">The Lines transaction.</param>
        /// <param name="position">The 1-based position of this record among the edit's input records.</param>
        /// <returns>The populated LineRow.</returns>
        private LineRow ReadLine(Transaction output, int position)
        {
            string type = ReadText(output, TYPE_FIELD);

            // ReadText has already turned a blank value into null, so a blank type is reported as
            // missing.
            if (string.IsNullOrEmpty(type))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_TYPE_REQUIRED, position, PERMITTED_TYPES));
            }

            LineType lineType;

            if (!TryParseLineType(type, out lineType))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_TYPE_UNKNOWN, position, type, PERMITTED_TYPES));
            }

            return new LineRow
            {
                Position = position,
                Type = lineType,
                Title = ReadText(output, TITLE_FIELD),
                Amount = ReadDecimal(output, AMOUNT_FIELD, AMOUNT_NAME, position, lineType),
                CurrencyCode = ReadText(output, CURRENCY_CODE_FIELD),
                Quantity = ReadInt(output, QUANTITY_FIELD, QUANTITY_NAME, position, lineType),
                VariantId = ReadText(output, VARIANT_ID_FIELD),
                Taxable = ReadBool(output, TAXABLE_FIELD, TAXABLE_NAME, position, lineType),
                RequiresShipping = ReadBool(output, REQUIRES_SHIPPING_FIELD, REQUIRES_SHIPPING_NAME, position, lineType),
                LocationId = ReadText(output, LOCATION_ID_FIELD),
                AllowDuplicates = ReadBool(output, ALLOW_DUPLICATES_FIELD, ALLOW_DUPLICATES_NAME, position, lineType),
                LineItemId = ReadText(output, LINE_ITEM_ID_FIELD),
                DiscountAmount = ReadDecimal(output, DISCOUNT_AMOUNT_FIELD, DISCOUNT_AMOUNT_NAME, position, lineType),
                DiscountPercent = ReadDecimal(output, DISCOUNT_PERCENT_FIELD, DISCOUNT_PERCENT_NAME, position, lineType),
                DiscountDescription = ReadText(output, DISCOUNT_DESCRIPTION_FIELD)
            };
        }

        private static bool TryParseLineType(string value, out LineType lineType)
        {
            // Only the enum names match: "shipping" is accepted, but a numeric string such as "0"
            // is not.
            foreach (LineType candidate in Enum.GetValues(typeof(LineType)).Cast<LineType>())
            {
                if (string.Equals(candidate.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    lineType = candidate;
                    return true;
                }
            }

            // A placeholder only. Callers ignore it when false is returned.
            lineType = LineType.Shipping;
            return false;
        }

        private static void RequireText(LineRow line, string value, string fieldName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_FIELD_REQUIRED, line.Position, line.Type, fieldName));
            }
        }

        private static void RequireValue(LineRow line, decimal? value, string fieldName)
        {
            if (!value.HasValue)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_FIELD_REQUIRED, line.Position, line.Type, fieldName));
            }
        }

        /// <summary>
        /// Reads a text field, already trimmed.
        /// </summary>
        /// <param name="transaction">The transaction to read from.</param>
        /// <param name="fieldName">The name of the field being read.</param>
        /// <returns>The field's value, or null if the field is absent, not set or blank.</returns>
        private static string ReadText(Transaction transaction, string fieldName)
        {
            // A field that is absent, unset or blank reads as null, and kept text is trimmed.
            if (!(transaction.HasField(fieldName) && transaction.IsFieldSet(fieldName)))
            {
                return null;
            }

            string value = transaction.GetValue<string>(fieldName);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Reads the order-level 'notify_customer' field.  An omitted value defaults to false, so the customer is
        /// not notified; a populated value that will not convert to a boolean is reported as an error.
        /// </summary>
        /// <param name="transaction">The top record transaction.</param>
        /// <param name="fieldName">The name of the field being read.</param>
        /// <param name="displayName">The friendly name, used in error messages.</param>
        /// <returns>The parsed value, false if the field was absent or unpopulated.</returns>
        private static bool ReadOrderBool(Transaction transaction, string fieldName, string displayName)
        {
            // Checked through ReadText so that a blank value counts as omitted and yields false.
            string raw = ReadText(transaction, fieldName);

            if (raw == null)
            {
                return false;
            }

            try
            {
                return transaction.GetValue<bool>(fieldName);
            }
            catch (Exception)
            {
                // The trimmed raw text is quoted in the error.
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_ORDER_VALUE_INVALID, raw, displayName));
            }
        }

        /// <summary>
        /// Reads a numeric field off a Lines transaction, converting a conversion failure into a row-attributed,
        /// friendly-named error.
        /// </summary>
        /// <param name="transaction">The Lines transaction.</param>
        /// <param name="fieldName">The name of the field being read.</param>
        /// <param name="displayName">The friendly name, used in error messages.</param>
        /// <param name="position">The 1-based position of this edit line.</param>
        /// <param name="lineType">The edit line type, used in error messages.</param>
        /// <returns>The parsed value, or null if the field was absent or unpopulated.</returns>
        private static decimal? ReadDecimal(Transaction transaction, string fieldName, string displayName, int position, object lineType)
        {
            return ReadValue(transaction, fieldName, displayName, position, lineType,
                () => transaction.GetValue<decimal>(fieldName));
        }

        /// <summary>
        /// Reads an integer field off a Lines transaction; see ReadDecimal.
        /// </summary>
        /// <param name="transaction">The Lines transaction.</param>
        /// <param name="fieldName">The name of the field being read.</param>
        /// <param name="displayName">The friendly name, used in error messages.</param>
        /// <param name="position">The 1-based position of this edit line.</param>
        /// <param name="lineType">The edit line type, used in error messages.</param>
        /// <returns>The parsed value, or null if the field was absent or unpopulated.</returns>
        private static int? ReadInt(Transaction transaction, string fieldName, string displayName, int position, object lineType)
        {
            return ReadValue(transaction, fieldName, displayName, position, lineType,
                () => transaction.GetValue<int>(fieldName));
        }

        /// <summary>
        /// Reads a boolean field off a Lines transaction; see ReadDecimal.
        /// </summary>
        /// <param name="transaction">The Lines transaction.</param>
        /// <param name="fieldName">The name of the field being read.</param>
        /// <param name="displayName">The friendly name, used in error messages.</param>
        /// <param name="position">The 1-based position of this edit line.</param>
        /// <param name="lineType">The edit line type, used in error messages.</param>
        /// <returns>The parsed value, or null if the field was absent or unpopulated.</returns>
        private static bool? ReadBool(Transaction transaction, string fieldName, string displayName, int position, object lineType)
        {
            return ReadValue(transaction, fieldName, displayName, position, lineType,
                () => transaction.GetValue<bool>(fieldName));
        }

        private static T? ReadValue<T>(Transaction transaction, string fieldName, string displayName, int position, object lineType, Func<T> convert) where T : struct
        {
            string raw = ReadText(transaction, fieldName);

            // An absent, unset or blank field yields null, not a conversion error.
            if (raw == null)
            {
                return null;
            }

            try
            {
                // The conversion reads the field afresh from the transaction, not the trimmed text
                // above.
                return convert();
            }
            catch (Exception)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_EDIT_LINE_VALUE_INVALID, position, lineType, raw, displayName));
            }
        }
        
        private void LoadMutations()
        {
            // The resource is loaded from the assembly that holds PaymentReader.
            var metaDataDoc = new MetaDataDocument(Pelrobex.Utils.ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));

            string[] mutationsToLoad = new[]
            {
                BEGIN_IMPORT_ID,
                CHECK_IMPORT_ID,
                ADD_SHIPPING_LINE_IMPORT_ID,
                ADD_CUSTOM_ITEM_IMPORT_ID,
                ADD_VARIANT_IMPORT_ID,
                ADD_LINE_ITEM_DISCOUNT_IMPORT_ID,
                COMMIT_IMPORT_ID
            };

            // All seven are loaded in InitClass, including the check query that is used only after
            // a begin failure.
            foreach (string importId in mutationsToLoad)
            {
                _mutations[importId] = metaDataDoc[importId].Options["gqlmutation"];
            }
        }

        public OrderEditWriter ()
        {}
    }

}
