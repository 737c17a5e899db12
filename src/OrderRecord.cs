using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelrobex.Connectors.Shopify {

    /// <summary>
    /// One row from the mapping, read as an Order - a create or an update.
    /// A create is the whole order: its lines, transactions, tax lines, shipping
    /// lines and custom attributes ride inside the one orderCreate call.
    /// </summary>
    internal sealed class OrderRecord {
        internal const string LINE_ITEMS_VIEW = "LineItems";
        internal const string LINE_PROPERTIES_VIEW = "LineItemProperties";
        internal const string LINE_TAX_LINES_VIEW = "LineItemTaxLines";
        internal const string TRANSACTIONS_VIEW = "Transactions";
        internal const string TAX_LINES_VIEW = "TaxLines";
        internal const string SHIPPING_LINES_VIEW = "ShippingLines";
        internal const string SHIPPING_TAX_LINES_VIEW = "ShippingLineTaxLines";
        internal const string CUSTOM_ATTRIBUTES_VIEW = "CustomAttributes";
        internal const string ORDER_ID_FIELD = "id";
        internal const string CUSTOMER_ID_FIELD = "Customer_id";
        internal const string ORDER_LABEL = "order";

        private const string ORDER_NAMESPACE = "Order";

        // The Shopify enum values.
        private const string FIXED_DISCOUNT = "FIXED_AMOUNT";
        private const string PERCENTAGE_DISCOUNT = "PERCENTAGE";
        private const string SHIPPING_DISCOUNT = "SHIPPING";
        private const string UNFULFILLED = "UNFULFILLED";

        private static readonly char[] LIST_SEPARATORS = { ',' };            // a list is comma separated
        private static readonly char[] TRACKING_SEPARATORS = { '|' };        // several tracking codes split on '|'

        /// <summary>
        /// Choice compares the normalised value exactly, so every entry must be upper case with
        /// underscores.
        /// </summary>
        private static readonly string[] FINANCIAL_STATUSES = { "PENDING", "AUTHORIZED", "PARTIALLY_PAID", "PAID", "PARTIALLY_REFUNDED", "REFUNDED", "VOIDED", "EXPIRED" };
        private static readonly string[] FULFILLMENT_STATUSES = { "FULFILLED", "PARTIAL", "RESTOCKED" };
        private static readonly string[] INVENTORY_BEHAVIOURS = { "BYPASS", "DECREMENT_IGNORING_POLICY", "DECREMENT_OBEYING_POLICY" };
        private static readonly string[] TRANSACTION_KINDS = { "SALE", "CAPTURE", "AUTHORIZATION", "VOID", "REFUND", "CHANGE", "EMV_AUTHORIZATION", "SUGGESTED_REFUND" };
        private static readonly string[] TRANSACTION_STATUSES = { "SUCCESS", "FAILURE", "PENDING", "ERROR", "AWAITING_RESPONSE", "UNKNOWN" };
        private static readonly string[] SHIPMENT_STATUSES = { "ATTEMPTED_DELIVERY", "CARRIER_PICKED_UP", "CONFIRMED", "DELAYED", "DELIVERED", "FAILURE", "IN_TRANSIT", "LABEL_PRINTED", "LABEL_PURCHASED", "OUT_FOR_DELIVERY", "PICKED_UP", "READY_FOR_PICKUP" };
        private static readonly string[] DISCOUNT_TYPES = { FIXED_DISCOUNT, PERCENTAGE_DISCOUNT, SHIPPING_DISCOUNT };

        // OrderInput's root string fields - column and input name.
        private static readonly string[,] TEXT_FIELDS = {
            { "name", "name" }, { "email", "email" }, { "phone", "phone" }, { "note", "note" },
            { "po_number", "poNumber" }, { "source_identifier", "sourceIdentifier" },
            { "source_name", "sourceName" }, { "source_url", "sourceUrl" }, { "referring_site", "referringSite" } };

        // CustomerInput's string fields.
        private static readonly string[,] CUSTOMER_TEXT_FIELDS = {
            { "Customer_email", "email" }, { "Customer_first_name", "firstName" },
            { "Customer_last_name", "lastName" }, { "Customer_phone", "phone" },
            { "Customer_note", "note" }, { "Customer_multipass_identifier", "multipassIdentifier" } };

        // The customer address's string fields, read from the Customer_Address_ columns.
        private static readonly string[,] CUSTOMER_ADDRESS_FIELDS = {
            { "address1", "address1" }, { "address2", "address2" }, { "city", "city" },
            { "company", "company" }, { "first_name", "firstName" }, { "last_name", "lastName" },
            { "phone", "phone" }, { "zip", "zip" } };

        private readonly Transaction _order;
        private readonly IReadOnlyList<Transaction> _rows;
        private readonly Func<string> _shopCurrency;

        // The order's currency the money groups are labelled with - read once and kept.
        private string _currency;

        private OrderRecord(Transaction order, IReadOnlyList<Transaction> rows, Func<string> shopCurrency) {
            _order = order;
            _rows = rows;
            _shopCurrency = shopCurrency;
        }

        public Transaction Transaction => _order;

        /// <summary>The Order view's id.</summary>
        public string OrderId {
            get;
            private set;
        }

        /// <summary>The order's gid, set when the row has an order id.</summary>
        public string OrderGid {
            get;
            private set;
        }

        /// <summary>True when the row updates an existing order rather than creating one.</summary>
        public bool IsUpdate => OrderGid != null;

        /// <summary>The one orderCreate input - this order, its lines and child tables.</summary>
        public JObject CreateInput {
            get;
            private set;
        }

        /// <summary>The orderCreate options (sendReceipt, sendFulfillmentReceipt,
        /// inventoryBehaviour) - a separate argument to the create, and absent when
        /// the row sets none.</summary>
        public JObject Options {
            get;
            private set;
        }

        /// <summary>The one orderUpdate input.</summary>
        public JObject UpdateInput {
            get;
            private set;
        }

        /// <summary>This order's LineItems child rows, in row order.</summary>
        public List<Transaction> Lines {
            get;
            private set;
        }

        /// <summary>This order's metafields - the sibling columns and the child rows, in row order.</summary>
        public List<MetafieldSlot> Metafields {
            get;
            private set;
        }

        /// <summary>Builds the order from one mapped row and the groups gathered beneath it, choosing an
        /// orderUpdate when the row has an order id and otherwise building an order - a valid one or rejecting it.</summary>
        public static OrderRecord Read(Transaction order, IReadOnlyList<Transaction> rows, IEnumerable<Transaction> metafieldRows, Func<string> shopCurrency) {
            // Whether the row has an order id alone decides between update and create.
            var record = new OrderRecord(order, rows, shopCurrency) { OrderId = Text(order, ORDER_ID_FIELD) };
            record.OrderGid = record.OrderId == null ? null
                : ShopifyId.ConverttoGqlId(record.OrderId, ORDER_NAMESPACE).ToString();
            // Lines are read for updates too, because the writer passes them to WriteBack.
            record.Lines = record.Children(order, LINE_ITEMS_VIEW);

            if (record.IsUpdate) {
                record.UpdateInput = record.ReadUpdate();
            } else {
                record.CreateInput = record.ReadCreate();
                record.Options = record.ReadOptions();
            }

            // Column metafields come first, then child-row metafields, in row order.
            record.Metafields = MetafieldSlots.Read(order, "metafield_").Concat(MetafieldSlots.ReadRows(metafieldRows)).ToList();

            // The sibling columns and child rows together must be distinct.
            MetafieldSlots.CheckDistinct(record.Metafields, ORDER_LABEL);

            return record;
        }

        // A new order from the row's sibling columns and its child groups.
        private JObject ReadCreate() {
            var input = new JObject();

            // The root strings, skipping blanks.
            for (var t = 0; t < TEXT_FIELDS.GetLength(0); t++) {
                AddText(input, TEXT_FIELDS[t, 1], Text(_order, TEXT_FIELDS[t, 0]));
            }

            // Upper-cased only; the currency value is not checked against a list.
            AddText(input, "currency", Upper(Text(_order, "currency")));
            AddText(input, "presentmentCurrency", Upper(Text(_order, "presentment_currency")));
            AddText(input, "processedAt", Date(_order, "processed_at", "Processed At"));
            AddText(input, "closedAt", Date(_order, "closed_at", "Closed At"));
            AddBool(input, "test", Bool(_order, "test", "Test"));
            AddBool(input, "taxesIncluded", Bool(_order, "taxes_included", "Taxes Included"));
            AddBool(input, "buyerAcceptsMarketing", Bool(_order, "Customer_accepts_marketing", "Customer Accepts Marketing"));
            // An unknown status throws here, before anything is sent.
            AddText(input, "financialStatus", Choice(_order, "financial_status", "Financial Status", FINANCIAL_STATUSES));

            // UNFULFILLED is the field's default, left unset the same.
            var fulfilment = Text(_order, "fulfillment_status");
            // A blank value normalises to null, which is not UNFULFILLED, and then Choice returns
            // null, so nothing is added. "unfulfilled" in any case is skipped, and "partial"
            // becomes "PARTIAL".
            if (Normalise(fulfilment) != UNFULFILLED) {
                AddText(input, "fulfillmentStatus", Choice(Normalise(fulfilment), fulfilment, "Fulfillment Status", FULFILLMENT_STATUSES));
            }

            AddText(input, "userId", Gid(_order, "user_id", "StaffMember"));
            AddText(input, "companyLocationId", Gid(_order, "company_location_id", "CompanyLocation"));
            AddList(input, "tags", Text(_order, "tags"));
            AddObject(input, "billingAddress", MailingAddress(_order, "BillTo_"));
            AddObject(input, "shippingAddress", MailingAddress(_order, "ShipTo_"));
            AddObject(input, "customer", Customer());
            AddObject(input, "discountCode", DiscountCode());
            AddObject(input, "fulfillment", Fulfillment());
            // Positions are 1-based, for the error labels. AddArray materialises each Select here,
            // so a bad child row throws inside ReadCreate.
            AddArray(input, "lineItems", Lines.Select((line, n) => LineItem(line, n + 1)));
            AddArray(input, "transactions", Children(_order, TRANSACTIONS_VIEW).Select((row, n) => OrderTransaction(row, n + 1)));
            AddArray(input, "taxLines", Children(_order, TAX_LINES_VIEW).Select((row, n) => TaxLine(row, string.Format(ShopifyRsrc.ORDER_ROW_TAX_LINE, n + 1))));
            AddArray(input, "shippingLines", Children(_order, SHIPPING_LINES_VIEW).Select((row, n) => ShippingLine(row, n + 1)));
            AddArray(input, "customAttributes", CustomAttributes());

            return input;
        }

        // The orderCreate options - two Booleans and an enum.
        private JObject ReadOptions() {
            var options = new JObject();
            AddBool(options, "sendReceipt", Bool(_order, "send_receipt", "Send Receipt"));
            AddBool(options, "sendFulfillmentReceipt", Bool(_order, "send_fulfillment_receipt", "Send Fulfillment Receipt"));
            AddText(options, "inventoryBehaviour", Choice(_order, "inventory_behaviour", "Inventory Behaviour", INVENTORY_BEHAVIOURS));

            // Null rather than an empty object when none of the three columns is given.
            return options.HasValues ? options : null;
        }

        // An update - the id plus only what the row carries, since only the given
        // fields are changed. Lines are not editable here.
        private JObject ReadUpdate() {
            // Only these fields can be changed; billing address, customer, discount, fulfillment
            // and child tables are never sent on an update.
            var input = new JObject { new JProperty(ORDER_ID_FIELD, OrderGid) };
            AddText(input, "email", Text(_order, "email"));
            AddText(input, "phone", Text(_order, "phone"));
            AddText(input, "note", Text(_order, "note"));
            AddText(input, "poNumber", Text(_order, "po_number"));
            AddList(input, "tags", Text(_order, "tags"));
            AddObject(input, "shippingAddress", MailingAddress(_order, "ShipTo_"));
            AddArray(input, "customAttributes", CustomAttributes());

            return input;
        }

        // The order's customer - { toAssociate: { id } } when only the customer id
        // is given, otherwise { toUpsert: { ... } } with the customer's fields and,
        // when given, its id. Null when the row carries neither.
        private JObject Customer() {
            var id = Gid(_order, CUSTOMER_ID_FIELD, "Customer");
            var fields = new JObject();
            for (var i = 0; i < CUSTOMER_TEXT_FIELDS.GetLength(0); i++) {
                AddText(fields, CUSTOMER_TEXT_FIELDS[i, 1], Text(_order, CUSTOMER_TEXT_FIELDS[i, 0]));
            }

            AddList(fields, "tags", Text(_order, "Customer_tags"));
            AddBool(fields, "taxExempt", Bool(_order, "Customer_tax_exempt", "Customer Tax Exempt"));
            var address = OrderCustomerAddress();
            if (address != null) {
                // The single address is sent as a one-element array.
                fields.Add(new JProperty("addresses", new JArray(address)));
            }

            if (!fields.HasValues) {
                return id == null ? null : new JObject { new JProperty("toAssociate", new JObject { new JProperty(ORDER_ID_FIELD, id) }) };
            }

            if (id != null) {
                // The id goes with the upsert fields, so it names the customer being upserted
                // rather than just associating one.
                fields.AddFirst(new JProperty(ORDER_ID_FIELD, id));
            }

            return new JObject { new JProperty("toUpsert", fields) };
        }

        // The customer's single address - the `Customer_Address_` columns, whose `country` and `province`
        // come from either the country/province or the country_code/province_code column.
        private JObject OrderCustomerAddress() {
            var address = new JObject();
            for (var i = 0; i < CUSTOMER_ADDRESS_FIELDS.GetLength(0); i++) {
                AddText(address, CUSTOMER_ADDRESS_FIELDS[i, 1], Text(_order, "Customer_Address_" + CUSTOMER_ADDRESS_FIELDS[i, 0]));
            }

            // The name column wins over the code column when both are given.
            AddText(address, "country", Text(_order, "Customer_Address_country") ?? Text(_order, "Customer_Address_country_code"));
            AddText(address, "province", Text(_order, "Customer_Address_province") ?? Text(_order, "Customer_Address_province_code"));

            return address.HasValues ? address : null;
        }

        // A MailingAddressInput - the given columns, or none at all when none was.
        private static JObject MailingAddress(Transaction transaction, string prefix) {
            var address = CustomerAddress.ReadInput(transaction, prefix);
            return address.HasValues ? address : null;
        }

        // The OrderDiscountCodeInput - exactly one of the three discount code forms.
        // The type column chooses between them; when it is left out a percentage
        // makes a percentage discount and an amount a fixed one.
        private JObject DiscountCode() {
            var code = Text(_order, "discount_code");
            var amount = Decimal(_order, "discount_code_amount", "Discount Code Amount");
            var percentage = Decimal(_order, "discount_code_percentage", "Discount Code Percentage");

            // The values choose the discount type, when the column is left out.
            var type = Choice(_order, "discount_code_type", "Discount Code Type", DISCOUNT_TYPES)
                ?? (percentage.HasValue ? PERCENTAGE_DISCOUNT : amount.HasValue ? FIXED_DISCOUNT : null);

            // Any discount type, whether given or derived from a value, requires a code.
            if (code == null) {
                if (type != null) {
                    throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_FIELD_REQUIRED_WITH, "Discount Code", "the other Discount Code fields"));
                }

                return null;
            }

            // A code with no type, amount or percentage reaches the default and is rejected.
            // SHIPPING ignores any amount or percentage.
            switch (type) {
                case PERCENTAGE_DISCOUNT:
                    return new JObject { new JProperty("itemPercentageDiscountCode", new JObject {
                        new JProperty("code", code), new JProperty("percentage", percentage) }) };

                case FIXED_DISCOUNT:
                    return new JObject { new JProperty("itemFixedDiscountCode", new JObject {
                        new JProperty("code", code),
                        new JProperty("amountSet", amount.HasValue ? Money(amount.Value) : null) }) };

                case SHIPPING_DISCOUNT:
                    return new JObject { new JProperty("freeShippingDiscountCode", new JObject { new JProperty("code", code) }) };

                default:
                    throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_FIELD_REQUIRED_WITH, "Discount Code Type", "a Discount Code"));
            }
        }

        // The OrderFulfillmentInput's own scalars - not the fulfillmentOrders input,
        // which is IDs of existing fulfillment orders and so has nothing to give here.
        private JObject Fulfillment() {
            var fields = new JObject();
            AddBool(fields, "notifyCustomer", Bool(_order, "fulfillment_notify_customer", "Fulfillment Notify Customer"));
            AddText(fields, "shipmentStatus", Choice(_order, "fulfillment_shipment_status", "Fulfillment Shipment Status", SHIPMENT_STATUSES));
            AddText(fields, "trackingCompany", Text(_order, "fulfillment_tracking_company"));
            AddList(fields, "trackingNumbers", Text(_order, "fulfillment_tracking_numbers"), TRACKING_SEPARATORS);

            var origin = new JObject();
            foreach (var field in new[] { "address1", "address2", "city", "zip" }) {
                AddText(origin, field, Text(_order, "fulfillment_origin_" + field));
            }

            AddText(origin, "provinceCode", Text(_order, "fulfillment_origin_province_code"));
            AddText(origin, "countryCode", Upper(Text(_order, "fulfillment_origin_country_code")));

            // Any origin field makes the origin country code mandatory.
            if (origin.HasValues) {
                if (origin["countryCode"] == null) {
                    throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_FIELD_REQUIRED_WITH, "Fulfillment Origin Country Code", "the other Fulfillment Origin fields"));
                }

                fields.Add(new JProperty("originAddress", origin));
            }

            var locationId = Gid(_order, "fulfillment_location_id", "Location");
            // Any fulfillment field at all makes a location id mandatory. With none given, no
            // fulfillment is sent.
            if (locationId == null) {
                if (fields.HasValues) {
                    throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_FIELD_REQUIRED_WITH, "Fulfillment Location Id", "the other Fulfillment fields"));
                }

                return null;
            }

            fields.AddFirst(new JProperty("locationId", locationId));

            return fields;
        }

        // An OrderLineItemInput - quantity is the one mandatory field and the rest
        // skipped when blank.
        private JObject LineItem(Transaction line, int position) {
            var label = string.Format(ShopifyRsrc.ORDER_ROW_LINE_ITEM, position);
            var input = new JObject();
            AddText(input, "title", Text(line, "title"));
            // Quantity is checked first, so a missing quantity is reported before any other
            // problem on the line.
            input.Add(new JProperty("quantity", Required(Int(line, "quantity", "Quantity on " + label), "Quantity", label)));

            var price = Decimal(line, "price", "Price on " + label);
            if (price.HasValue) {
                input.Add(new JProperty("priceSet", Money(price.Value)));
            }

            AddText(input, "sku", Text(line, "sku"));
            AddText(input, "vendor", Text(line, "vendor"));
            AddText(input, "productId", Gid(line, "product_id", "Product"));
            AddText(input, "variantId", Gid(line, "variant_id", "ProductVariant"));
            AddText(input, "variantTitle", Text(line, "variant_title"));
            AddBool(input, "taxable", Bool(line, "taxable", "Taxable on " + label));
            AddBool(input, "requiresShipping", Bool(line, "requires_shipping", "Requires Shipping on " + label));
            AddBool(input, "giftCard", Bool(line, "gift_card", "Gift Card on " + label));
            AddText(input, "fulfillmentService", Text(line, "fulfillment_service"));

            var grams = Decimal(line, "grams", "Grams on " + label);
            if (grams.HasValue) {
                // Grams are sent as a weight with the GRAMS unit, and the value is passed through
                // unchanged.
                input.Add("weight", new JObject { new JProperty("value", grams.Value), new JProperty("unit", "GRAMS") });
            }

            AddArray(input, "properties", Children(line, LINE_PROPERTIES_VIEW).Select((row, n) =>
                NameValue(row, "name", "value", "name", "value", string.Format(ShopifyRsrc.ORDER_ROW_LINE_PROPERTY, n + 1, position))));
            AddArray(input, "taxLines", Children(line, LINE_TAX_LINES_VIEW).Select((row, n) => TaxLine(row, string.Format(ShopifyRsrc.ORDER_ROW_LINE_TAX_LINE, n + 1, position))));

            return input;
        }

        // An OrderTransactionInput - one payment event. amountSet is the one
        // mandatory field.
        private JObject OrderTransaction(Transaction row, int position) {
            var label = string.Format(ShopifyRsrc.ORDER_ROW_TRANSACTION, position);
            var input = new JObject { new JProperty("amountSet", Money(Required(Decimal(row, "amount", "Amount on " + label), "Amount", label))) };
            AddText(input, "kind", Choice(row, "kind", "Kind on " + label, TRANSACTION_KINDS));
            AddText(input, "status", Choice(row, "status", "Status on " + label, TRANSACTION_STATUSES));
            AddText(input, "gateway", Text(row, "gateway"));
            AddText(input, "authorizationCode", Text(row, "authorization_code"));
            AddText(input, "processedAt", Date(row, "processed_at", "Processed At on " + label));
            AddText(input, "locationId", Gid(row, "location_id", "Location"));
            AddText(input, "deviceId", Gid(row, "device_id", "PointOfSaleDevice"));
            AddText(input, "giftCardId", Gid(row, "gift_card_id", "GiftCard"));
            AddText(input, "userId", Gid(row, "user_id", "StaffMember"));
            AddBool(input, "test", Bool(row, "test", "Test on " + label));

            return input;
        }

        // A tax line - the order's, a line's or a shipping line's - the same
        // mandatory title and rate, plus an optional price and channelLiable.
        private JObject TaxLine(Transaction row, string label) {
            // Title is checked before rate, so a row missing both reports the title.
            var input = new JObject { new JProperty("title", Required(Text(row, "title"), "Title", label)), new JProperty("rate", Required(Decimal(row, "rate", "Rate on " + label), "Rate", label)) };
            var amount = Decimal(row, "price", "Price on " + label);
            if (amount.HasValue) {
                input.Add(new JProperty("priceSet", Money(amount.Value)));
            }

            AddBool(input, "channelLiable", Bool(row, "channel_liable", "Channel Liable on " + label));

            return input;
        }

        // An OrderShippingLineInput - title and priceSet are mandatory. It can
        // carry its own tax lines.
        private JObject ShippingLine(Transaction row, int position) {
            var label = string.Format(ShopifyRsrc.ORDER_ROW_SHIPPING_LINE, position);
            var input = new JObject {
                new JProperty("title", Required(Text(row, "title"), "Title", label)),
                new JProperty("priceSet", Money(Required(Decimal(row, "price", "Price on " + label), "Price", label))) };
            AddText(input, "code", Text(row, "code"));
            AddText(input, "source", Text(row, "source"));
            AddArray(input, "taxLines", Children(row, SHIPPING_TAX_LINES_VIEW).Select((taxRow, n) => TaxLine(taxRow, string.Format(ShopifyRsrc.ORDER_ROW_SHIPPING_TAX_LINE, n + 1, position))));

            return input;
        }

        private IEnumerable<JObject> CustomAttributes() {
            return Children(_order, CUSTOM_ATTRIBUTES_VIEW).Select((row, n) => NameValue(row, "key", "value", "key", "value", string.Format(ShopifyRsrc.ORDER_ROW_CUSTOM_ATTRIBUTE, n + 1)));
        }

        // A name and value pair - a line's properties and an order's custom
        // attributes are the same shape, both mandatory, the field name naming the error.
        private static JObject NameValue(Transaction row, string nameField, string valueField, string nameInput, string valueInput, string label) {
            var input = new JObject();
            input.Add(new JProperty(nameInput, Required(Text(row, nameField), Title(nameField), label)));
            input.Add(new JProperty(valueInput, Required(Text(row, valueField), Title(valueField), label)));
            return input;
        }

        // The rows of the given view that sit beneath the parent, in row order.
        private List<Transaction> Children(Transaction parent, string view) {
            // Rows anywhere beneath the parent count, not only direct children. Lines' and
            // shipping lines' tax rows use their own views, so they never mix with the order's
            // TaxLines.
            return _rows.Where(row => row.TransactionId == view && IsWithin(row.Data, parent.Data)).ToList();
        }

        private static bool IsWithin(System.Xml.XmlNode node, System.Xml.XmlNode ancestor) {
            // Starts at the parent node, so a row never counts as within itself.
            for (var step = node?.ParentNode; step != null; step = step.ParentNode) {
                if (ReferenceEquals(step, ancestor)) {
                    return true;
                }
            }

            return false;
        }

        // A Money group - amount and the order's own currency, or the shop's when
        // the order has none (the currency is read only once).
        private JObject Money(decimal amount) {
            // Fixed at the first Money call. The shop is queried only when the order has no
            // currency column and some money group is actually built.
            if (_currency == null) {
                _currency = Upper(Text(_order, "currency")) ?? _shopCurrency();
            }

            return new JObject {
                new JProperty("shopMoney", new JObject {
                    new JProperty("amount", amount.ToString(CultureInfo.InvariantCulture)),
                    new JProperty("currencyCode", _currency) })
            };
        }

        // The mandatory-field guard - a value or an error naming the field and
        // the row it was on, before anything is sent.
        private static T Required<T>(T? value, string field, string label) where T : struct {
            if (!value.HasValue) {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_FIELD_REQUIRED, field, label));
            }

            return value.Value;
        }

        private static string Required(string value, string field, string label) {
            if (value == null) {
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_FIELD_REQUIRED, field, label));
            }

            return value;
        }

        // The field name with each word capitalised - for the error a name is
        // shown by, since the view's is lower case.
        private static string Title(string field) {
            // For example, "name" becomes "Name" and "key" becomes "Key".
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(field);
        }

        internal static string Text(Transaction transaction, string fieldName) {
            return MetafieldsWriter.ReadText(transaction, fieldName);
        }

        private static string Upper(string value) => value?.ToUpperInvariant();

        // A value as the API offers it - upper case with underscores for spaces.
        private static string Normalise(string value) => value?.Replace(' ', '_').ToUpperInvariant();

        private static string Choice(Transaction transaction, string fieldName, string displayName, string[] allowed) {
            var raw = Text(transaction, fieldName);
            return Choice(Normalise(raw), raw, displayName, allowed);
        }

        // The normalised value when it is one of the allowed, an error otherwise.
        private static string Choice(string value, string raw, string displayName, string[] allowed) {
            if (value == null) {
                return null;
            }

            if (!allowed.Contains(value)) {
                // Shows the value as entered and the choices in lower case, for example
                // "fulfilled, partial, restocked".
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_VALUE_NOT_ONE_OF, raw, displayName, string.Join(", ", allowed.Select(choice => choice.ToLowerInvariant()))));
            }

            return value;
        }

        // A column of raw ids into a gid - never minted, as they are ids of
        // Shopify entities that already exist.
        private static string Gid(Transaction transaction, string fieldName, string shopifyNamespace) {
            var raw = Text(transaction, fieldName);
            // The raw value is wrapped in the given type's gid; a blank column gives null and so
            // is omitted.
            return raw == null ? null : ShopifyId.ConverttoGqlId(raw, shopifyNamespace).ToString();
        }

        private static bool? Bool(Transaction transaction, string fieldName, string displayName) => Read<bool>(transaction, fieldName, displayName);

        private static int? Int(Transaction transaction, string fieldName, string displayName) => Read<int>(transaction, fieldName, displayName);

        private static decimal? Decimal(Transaction transaction, string fieldName, string displayName) => Read<decimal>(transaction, fieldName, displayName);

        private static string Date(Transaction transaction, string fieldName, string displayName) {
            var value = Read<DateTime>(transaction, fieldName, displayName);
            return value == null ? null : FormatDate(value.Value);
        }

        // An ISO 8601 date-time - with Z for UTC, with the offset for local,
        // and without either otherwise.
        internal static string FormatDate(DateTime value) {
            // Whole seconds only; any fraction is dropped.
            switch (value.Kind) {
                case DateTimeKind.Utc:
                    return value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

                case DateTimeKind.Local:
                    return value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

                default:
                    return value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        // A typed sibling column - GetValue converts it, and one that will not
        // convert is reported with its raw value. Null when the column is left out.
        private static T? Read<T>(Transaction transaction, string fieldName, string displayName) where T : struct {
            var raw = Text(transaction, fieldName);
            // A null Text means the column is left out, and GetValue is never called for it.
            if (raw == null) {
                return null;
            }

            try {
                return transaction.GetValue<T>(fieldName);
            }
            catch (Exception) {
                // Any conversion failure becomes the same invalid-value error, carrying the raw
                // text and display name.
                throw new ShopifyException(string.Format(ShopifyRsrc.ORDER_VALUE_INVALID, raw, displayName));
            }
        }

        private static void AddText(JObject target, string name, string value) {
            if (value != null) {
                target.Add(new JProperty(name, value));
            }
        }

        private static void AddBool(JObject target, string name, bool? value) {
            if (value.HasValue) {
                target.Add(new JProperty(name, value.Value));
            }
        }

        private static void AddObject(JObject target, string name, JObject value) {
            if (value != null) {
                target.Add(new JProperty(name, value));
            }
        }

        private static void AddArray(JObject target, string name, IEnumerable<JObject> items) {
            // Materialised at once, so errors from building items surface here. An empty sequence
            // leaves the property out.
            var array = new JArray(items.Cast<object>().ToArray());
            if (array.Count > 0) {
                target.Add(new JProperty(name, array));
            }
        }

        private static void AddList(JObject target, string name, string raw, char[] separators = null) {
            if (raw == null) {
                return;
            }

            // Trims, drops empty entries and keeps the first of any duplicates, so "a, b,,a"
            // becomes ["a","b"]. A non-null value that yields nothing, such as " , ", still adds
            // an empty array.
            var items = raw.Split(separators ?? LIST_SEPARATORS, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .Distinct()
                .ToList();

            target.Add(new JProperty(name, new JArray(items)));
        }

    }

}
