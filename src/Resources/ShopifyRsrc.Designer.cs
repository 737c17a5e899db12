namespace Pelrobex.Connectors.Shopify {
    using System.Reflection;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ShopifyRsrc {
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ShopifyRsrc() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Pelrobex.Connectors.Shopify.ShopifyRsrc", typeof(ShopifyRsrc).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string BUCKET_OVERFLOW_TOO_MANY_ATTEMPTS {
            get {
                return ResourceManager.GetString("BUCKET_OVERFLOW_TOO_MANY_ATTEMPTS", resourceCulture);
            }
        }
        
        internal static string BULK_INVENTORY_ROW_INCOMPLETE {
            get {
                return ResourceManager.GetString("BULK_INVENTORY_ROW_INCOMPLETE", resourceCulture);
            }
        }
        
        internal static string BULK_INVENTORY_ROWS_UNMATCHED {
            get {
                return ResourceManager.GetString("BULK_INVENTORY_ROWS_UNMATCHED", resourceCulture);
            }
        }
        
        internal static string BULK_LINE_CANCELLED {
            get {
                return ResourceManager.GetString("BULK_LINE_CANCELLED", resourceCulture);
            }
        }
        
        internal static string BULK_LINE_NOT_SENT {
            get {
                return ResourceManager.GetString("BULK_LINE_NOT_SENT", resourceCulture);
            }
        }
        
        internal static string BULK_LINE_TOO_LARGE {
            get {
                return ResourceManager.GetString("BULK_LINE_TOO_LARGE", resourceCulture);
            }
        }
        
        internal static string BULK_LINE_UNKNOWN {
            get {
                return ResourceManager.GetString("BULK_LINE_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string BULK_MODE_MIXED {
            get {
                return ResourceManager.GetString("BULK_MODE_MIXED", resourceCulture);
            }
        }
        
        internal static string BULK_OPERATION_ERROR {
            get {
                return ResourceManager.GetString("BULK_OPERATION_ERROR", resourceCulture);
            }
        }
        
        internal static string BULK_OPERATION_RUN_ERROR {
            get {
                return ResourceManager.GetString("BULK_OPERATION_RUN_ERROR", resourceCulture);
            }
        }
        
        internal static string BULK_OPERATION_START_ERROR {
            get {
                return ResourceManager.GetString("BULK_OPERATION_START_ERROR", resourceCulture);
            }
        }
        
        internal static string BULK_PROGRESS_FINISHED {
            get {
                return ResourceManager.GetString("BULK_PROGRESS_FINISHED", resourceCulture);
            }
        }
        
        internal static string BULK_PROGRESS_RUNNING {
            get {
                return ResourceManager.GetString("BULK_PROGRESS_RUNNING", resourceCulture);
            }
        }
        
        internal static string BULK_PROGRESS_STARTED {
            get {
                return ResourceManager.GetString("BULK_PROGRESS_STARTED", resourceCulture);
            }
        }
        
        internal static string BULK_PROGRESS_WAITING {
            get {
                return ResourceManager.GetString("BULK_PROGRESS_WAITING", resourceCulture);
            }
        }
        
        internal static string BULK_QUERY_FAILED {
            get {
                return ResourceManager.GetString("BULK_QUERY_FAILED", resourceCulture);
            }
        }
        
        internal static string BULK_QUERY_PROGRESS_FINISHED {
            get {
                return ResourceManager.GetString("BULK_QUERY_PROGRESS_FINISHED", resourceCulture);
            }
        }
        
        internal static string BULK_QUERY_PROGRESS_RUNNING {
            get {
                return ResourceManager.GetString("BULK_QUERY_PROGRESS_RUNNING", resourceCulture);
            }
        }
        
        internal static string BULK_QUERY_PROGRESS_STARTED {
            get {
                return ResourceManager.GetString("BULK_QUERY_PROGRESS_STARTED", resourceCulture);
            }
        }
        
        internal static string BULK_QUERY_PROGRESS_WAITING {
            get {
                return ResourceManager.GetString("BULK_QUERY_PROGRESS_WAITING", resourceCulture);
            }
        }
        
        internal static string BULK_RECORD_PART_SENT {
            get {
                return ResourceManager.GetString("BULK_RECORD_PART_SENT", resourceCulture);
            }
        }
        
        internal static string BULK_RUN_FAILED {
            get {
                return ResourceManager.GetString("BULK_RUN_FAILED", resourceCulture);
            }
        }
        
        internal static string BULK_STAGED_UPLOAD_ERROR {
            get {
                return ResourceManager.GetString("BULK_STAGED_UPLOAD_ERROR", resourceCulture);
            }
        }
        
        internal static string CANCEL_ORDER_ERROR {
            get {
                return ResourceManager.GetString("CANCEL_ORDER_ERROR", resourceCulture);
            }
        }
        
        internal static string CATALOG_NOT_FOUND {
            get {
                return ResourceManager.GetString("CATALOG_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string CATALOG_UPDATE_ERROR {
            get {
                return ResourceManager.GetString("CATALOG_UPDATE_ERROR", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_BULK_EARLIER_UNKNOWN {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_BULK_EARLIER_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_BULK_READ_FAILED {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_BULK_READ_FAILED", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_COMPANY_ID_REQUIRED {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_COMPANY_ID_REQUIRED", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_COMPANY_NOT_FOUND {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_COMPANY_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_EXTERNAL_ID_AMBIGUOUS {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_EXTERNAL_ID_AMBIGUOUS", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_INSERT_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_INSERT_NOT_ALLOWED", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_NO_ID_RETURNED {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_NO_ID_RETURNED", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_NOT_FOUND {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_REQUEST_ERROR {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_REQUEST_ERROR", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_UPDATE_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_UPDATE_NOT_ALLOWED", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_VALUE_INVALID {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_VALUE_INVALID", resourceCulture);
            }
        }
        
        internal static string COMPANY_LOCATION_WRONG_COMPANY {
            get {
                return ResourceManager.GetString("COMPANY_LOCATION_WRONG_COMPANY", resourceCulture);
            }
        }
        
        internal static string CONNECTOR_NAME {
            get {
                return ResourceManager.GetString("CONNECTOR_NAME", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_BULK_EMAIL_READ_FAILED {
            get {
                return ResourceManager.GetString("CUSTOMER_BULK_EMAIL_READ_FAILED", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_INSERT_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("CUSTOMER_INSERT_NOT_ALLOWED", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_LOOKUP_ERROR {
            get {
                return ResourceManager.GetString("CUSTOMER_LOOKUP_ERROR", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_NO_ID_RETURNED {
            get {
                return ResourceManager.GetString("CUSTOMER_NO_ID_RETURNED", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_SET_ERROR {
            get {
                return ResourceManager.GetString("CUSTOMER_SET_ERROR", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_STEP_ERROR {
            get {
                return ResourceManager.GetString("CUSTOMER_STEP_ERROR", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_UPDATE_NEEDS_KEY {
            get {
                return ResourceManager.GetString("CUSTOMER_UPDATE_NEEDS_KEY", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_UPDATE_NOT_FOUND {
            get {
                return ResourceManager.GetString("CUSTOMER_UPDATE_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string CUSTOMER_VALUE_INVALID {
            get {
                return ResourceManager.GetString("CUSTOMER_VALUE_INVALID", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CANNOT_PARSE_TIMESPAN_STRING {
            get {
                return ResourceManager.GetString("EXCEPTION_CANNOT_PARSE_TIMESPAN_STRING", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CANNOT_UPDATE_LOOKUP {
            get {
                return ResourceManager.GetString("EXCEPTION_CANNOT_UPDATE_LOOKUP", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FMT {
            get {
                return ResourceManager.GetString("EXCEPTION_FMT", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_TIMESPAN_REQUIRED {
            get {
                return ResourceManager.GetString("EXCEPTION_TIMESPAN_REQUIRED", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_AT_LOCATION {
            get {
                return ResourceManager.GetString("FULFILLMENT_AT_LOCATION", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_BULK_READ_FAILED {
            get {
                return ResourceManager.GetString("FULFILLMENT_BULK_READ_FAILED", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_ERROR {
            get {
                return ResourceManager.GetString("FULFILLMENT_ERROR", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_ERROR_AFTER {
            get {
                return ResourceManager.GetString("FULFILLMENT_ERROR_AFTER", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_LINE_ID_REQUIRED {
            get {
                return ResourceManager.GetString("FULFILLMENT_LINE_ID_REQUIRED", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_LINE_NOT_OPEN {
            get {
                return ResourceManager.GetString("FULFILLMENT_LINE_NOT_OPEN", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_LINE_SHORT {
            get {
                return ResourceManager.GetString("FULFILLMENT_LINE_SHORT", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_LOOKUP_ERROR {
            get {
                return ResourceManager.GetString("FULFILLMENT_LOOKUP_ERROR", resourceCulture);
            }
        }
        
        internal static string FULFILLMENT_NOTHING_LEFT {
            get {
                return ResourceManager.GetString("FULFILLMENT_NOTHING_LEFT", resourceCulture);
            }
        }
        
        internal static string FULFILMENT_ID_GET_ID_FIELD {
            get {
                return ResourceManager.GetString("FULFILMENT_ID_GET_ID_FIELD", resourceCulture);
            }
        }
        
        internal static string FULFILMENT_ID_GET_ID_FIELD_MISSING {
            get {
                return ResourceManager.GetString("FULFILMENT_ID_GET_ID_FIELD_MISSING", resourceCulture);
            }
        }
        
        internal static string FULFILMENT_ID_SET_EXCEPTION {
            get {
                return ResourceManager.GetString("FULFILMENT_ID_SET_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string GQL_CONVERTER_ARGUMENT_MISSING {
            get {
                return ResourceManager.GetString("GQL_CONVERTER_ARGUMENT_MISSING", resourceCulture);
            }
        }
        
        internal static string GQL_CONVERTER_NOT_A_NUMBER {
            get {
                return ResourceManager.GetString("GQL_CONVERTER_NOT_A_NUMBER", resourceCulture);
            }
        }
        
        internal static string GQL_CONVERTER_NOT_A_TIMESTAMP {
            get {
                return ResourceManager.GetString("GQL_CONVERTER_NOT_A_TIMESTAMP", resourceCulture);
            }
        }
        
        internal static string GQL_CONVERTER_UNKNOWN {
            get {
                return ResourceManager.GetString("GQL_CONVERTER_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string GQL_QUERY_PARSE_ERROR {
            get {
                return ResourceManager.GetString("GQL_QUERY_PARSE_ERROR", resourceCulture);
            }
        }
        
        internal static string GQL_TRIM_PATH_NOT_SELECTED {
            get {
                return ResourceManager.GetString("GQL_TRIM_PATH_NOT_SELECTED", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_BATCH_ERR {
            get {
                return ResourceManager.GetString("GRAPH_QL_BATCH_ERR", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_BATCH_UNKNOWN_ERR {
            get {
                return ResourceManager.GetString("GRAPH_QL_BATCH_UNKNOWN_ERR", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_EOF_ERR {
            get {
                return ResourceManager.GetString("GRAPH_QL_EOF_ERR", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_EXCEPTION {
            get {
                return ResourceManager.GetString("GRAPH_QL_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_FOLLOW_UP_CURSOR_STUCK {
            get {
                return ResourceManager.GetString("GRAPH_QL_FOLLOW_UP_CURSOR_STUCK", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_FOLLOW_UP_NO_CONNECTION {
            get {
                return ResourceManager.GetString("GRAPH_QL_FOLLOW_UP_NO_CONNECTION", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_FOLLOW_UP_NO_ITEMS {
            get {
                return ResourceManager.GetString("GRAPH_QL_FOLLOW_UP_NO_ITEMS", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_PROJECTION_COLLISION {
            get {
                return ResourceManager.GetString("GRAPH_QL_PROJECTION_COLLISION", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_PROJECTION_NOT_OBJECT {
            get {
                return ResourceManager.GetString("GRAPH_QL_PROJECTION_NOT_OBJECT", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_REQUEST_ERR {
            get {
                return ResourceManager.GetString("GRAPH_QL_REQUEST_ERR", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_THROTTLED {
            get {
                return ResourceManager.GetString("GRAPH_QL_THROTTLED", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_TRUNCATED_NO_FOLLOW_UP {
            get {
                return ResourceManager.GetString("GRAPH_QL_TRUNCATED_NO_FOLLOW_UP", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_TRUNCATED_NO_NODE_ID {
            get {
                return ResourceManager.GetString("GRAPH_QL_TRUNCATED_NO_NODE_ID", resourceCulture);
            }
        }
        
        internal static string GRAPH_QL_UPDATE_ERR {
            get {
                return ResourceManager.GetString("GRAPH_QL_UPDATE_ERR", resourceCulture);
            }
        }
        
        internal static string GRAPHQL_ID_EXCEPTION {
            get {
                return ResourceManager.GetString("GRAPHQL_ID_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string GRAPHQL_LOOKUP_ERROR {
            get {
                return ResourceManager.GetString("GRAPHQL_LOOKUP_ERROR", resourceCulture);
            }
        }
        
        internal static string GRAPHQL_LOOKUP_NO_MATCHING_DATA {
            get {
                return ResourceManager.GetString("GRAPHQL_LOOKUP_NO_MATCHING_DATA", resourceCulture);
            }
        }
        
        internal static string INVENTORY_COMPARE_REQUIRED {
            get {
                return ResourceManager.GetString("INVENTORY_COMPARE_REQUIRED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_KEY_REQUIRED {
            get {
                return ResourceManager.GetString("METAFIELD_KEY_REQUIRED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_NO_REPLY {
            get {
                return ResourceManager.GetString("METAFIELD_NO_REPLY", resourceCulture);
            }
        }
        
        internal static string METAFIELD_OWNER_ID_INVALID {
            get {
                return ResourceManager.GetString("METAFIELD_OWNER_ID_INVALID", resourceCulture);
            }
        }
        
        internal static string METAFIELD_OWNER_ID_REQUIRED {
            get {
                return ResourceManager.GetString("METAFIELD_OWNER_ID_REQUIRED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_OWNER_TYPE_REQUIRED {
            get {
                return ResourceManager.GetString("METAFIELD_OWNER_TYPE_REQUIRED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_OWNER_TYPE_UNKNOWN {
            get {
                return ResourceManager.GetString("METAFIELD_OWNER_TYPE_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string METAFIELD_ROW_KEY_REQUIRED {
            get {
                return ResourceManager.GetString("METAFIELD_ROW_KEY_REQUIRED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_SET_TWICE {
            get {
                return ResourceManager.GetString("METAFIELD_SET_TWICE", resourceCulture);
            }
        }
        
        internal static string METAFIELD_SLOT_NO_OWNER_ID {
            get {
                return ResourceManager.GetString("METAFIELD_SLOT_NO_OWNER_ID", resourceCulture);
            }
        }
        
        internal static string METAFIELD_SLOT_VALUE_NOT_MAPPED {
            get {
                return ResourceManager.GetString("METAFIELD_SLOT_VALUE_NOT_MAPPED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_SLOT_WRITE_ERROR {
            get {
                return ResourceManager.GetString("METAFIELD_SLOT_WRITE_ERROR", resourceCulture);
            }
        }
        
        internal static string METAFIELD_VALUE_NOT_MAPPED {
            get {
                return ResourceManager.GetString("METAFIELD_VALUE_NOT_MAPPED", resourceCulture);
            }
        }
        
        internal static string METAFIELD_WRITE_ERROR {
            get {
                return ResourceManager.GetString("METAFIELD_WRITE_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_CREATE_ERROR {
            get {
                return ResourceManager.GetString("ORDER_CREATE_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_BEGIN_ERROR {
            get {
                return ResourceManager.GetString("ORDER_EDIT_BEGIN_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_COMMIT_ERROR {
            get {
                return ResourceManager.GetString("ORDER_EDIT_COMMIT_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_CURRENCY_UNAVAILABLE {
            get {
                return ResourceManager.GetString("ORDER_EDIT_CURRENCY_UNAVAILABLE", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_DISCOUNT_EXCLUSIVE {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_DISCOUNT_EXCLUSIVE", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_DISCOUNT_REQUIRED {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_DISCOUNT_REQUIRED", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_ERROR {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_FIELD_REQUIRED {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_FIELD_REQUIRED", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_TYPE_REQUIRED {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_TYPE_REQUIRED", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_TYPE_UNKNOWN {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_TYPE_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_LINE_VALUE_INVALID {
            get {
                return ResourceManager.GetString("ORDER_EDIT_LINE_VALUE_INVALID", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_NO_CALCULATED_LINE {
            get {
                return ResourceManager.GetString("ORDER_EDIT_NO_CALCULATED_LINE", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_NO_CALCULATED_ORDER {
            get {
                return ResourceManager.GetString("ORDER_EDIT_NO_CALCULATED_ORDER", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_NO_REASON_GIVEN {
            get {
                return ResourceManager.GetString("ORDER_EDIT_NO_REASON_GIVEN", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_NOT_EDITABLE {
            get {
                return ResourceManager.GetString("ORDER_EDIT_NOT_EDITABLE", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_ORDER_ID_REQUIRED {
            get {
                return ResourceManager.GetString("ORDER_EDIT_ORDER_ID_REQUIRED", resourceCulture);
            }
        }
        
        internal static string ORDER_EDIT_ORDER_VALUE_INVALID {
            get {
                return ResourceManager.GetString("ORDER_EDIT_ORDER_VALUE_INVALID", resourceCulture);
            }
        }
        
        internal static string ORDER_FIELD_REQUIRED {
            get {
                return ResourceManager.GetString("ORDER_FIELD_REQUIRED", resourceCulture);
            }
        }
        
        internal static string ORDER_FIELD_REQUIRED_WITH {
            get {
                return ResourceManager.GetString("ORDER_FIELD_REQUIRED_WITH", resourceCulture);
            }
        }
        
        internal static string ORDER_INSERT_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("ORDER_INSERT_NOT_ALLOWED", resourceCulture);
            }
        }
        
        internal static string ORDER_LINE_ITEMS_READ_ERROR {
            get {
                return ResourceManager.GetString("ORDER_LINE_ITEMS_READ_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_NO_ID_RETURNED {
            get {
                return ResourceManager.GetString("ORDER_NO_ID_RETURNED", resourceCulture);
            }
        }
        
        internal static string ORDER_RATE_LIMIT_WAITING {
            get {
                return ResourceManager.GetString("ORDER_RATE_LIMIT_WAITING", resourceCulture);
            }
        }
        
        internal static string ORDER_RATE_LIMITED {
            get {
                return ResourceManager.GetString("ORDER_RATE_LIMITED", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_CUSTOM_ATTRIBUTE {
            get {
                return ResourceManager.GetString("ORDER_ROW_CUSTOM_ATTRIBUTE", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_LINE_ITEM {
            get {
                return ResourceManager.GetString("ORDER_ROW_LINE_ITEM", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_LINE_PROPERTY {
            get {
                return ResourceManager.GetString("ORDER_ROW_LINE_PROPERTY", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_LINE_TAX_LINE {
            get {
                return ResourceManager.GetString("ORDER_ROW_LINE_TAX_LINE", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_SHIPPING_LINE {
            get {
                return ResourceManager.GetString("ORDER_ROW_SHIPPING_LINE", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_SHIPPING_TAX_LINE {
            get {
                return ResourceManager.GetString("ORDER_ROW_SHIPPING_TAX_LINE", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_TAX_LINE {
            get {
                return ResourceManager.GetString("ORDER_ROW_TAX_LINE", resourceCulture);
            }
        }
        
        internal static string ORDER_ROW_TRANSACTION {
            get {
                return ResourceManager.GetString("ORDER_ROW_TRANSACTION", resourceCulture);
            }
        }
        
        internal static string ORDER_SHOP_CURRENCY_ERROR {
            get {
                return ResourceManager.GetString("ORDER_SHOP_CURRENCY_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_UPDATE_ERROR {
            get {
                return ResourceManager.GetString("ORDER_UPDATE_ERROR", resourceCulture);
            }
        }
        
        internal static string ORDER_UPDATE_NEEDS_ID {
            get {
                return ResourceManager.GetString("ORDER_UPDATE_NEEDS_ID", resourceCulture);
            }
        }
        
        internal static string ORDER_VALUE_INVALID {
            get {
                return ResourceManager.GetString("ORDER_VALUE_INVALID", resourceCulture);
            }
        }
        
        internal static string ORDER_VALUE_NOT_ONE_OF {
            get {
                return ResourceManager.GetString("ORDER_VALUE_NOT_ONE_OF", resourceCulture);
            }
        }
        
        internal static string PRICE_LIST_LOOKUP_ERR {
            get {
                return ResourceManager.GetString("PRICE_LIST_LOOKUP_ERR", resourceCulture);
            }
        }
        
        internal static string PRICELIST_BULK_BREAKS_NOT_DELETED {
            get {
                return ResourceManager.GetString("PRICELIST_BULK_BREAKS_NOT_DELETED", resourceCulture);
            }
        }
        
        internal static string PRICELIST_BULK_REMOVALS_FAILED {
            get {
                return ResourceManager.GetString("PRICELIST_BULK_REMOVALS_FAILED", resourceCulture);
            }
        }
        
        internal static string PRICELIST_BULK_ROWS_UNMATCHED {
            get {
                return ResourceManager.GetString("PRICELIST_BULK_ROWS_UNMATCHED", resourceCulture);
            }
        }
        
        internal static string PRICELIST_VARIANT_QUERY_ERR {
            get {
                return ResourceManager.GetString("PRICELIST_VARIANT_QUERY_ERR", resourceCulture);
            }
        }
        
        internal static string PRODUCT_BULK_VARIANTS_NOT_WRITTEN {
            get {
                return ResourceManager.GetString("PRODUCT_BULK_VARIANTS_NOT_WRITTEN", resourceCulture);
            }
        }
        
        internal static string PRODUCT_MAIN_VARIANT_SLOTS_WITH_VARIANT_ROWS {
            get {
                return ResourceManager.GetString("PRODUCT_MAIN_VARIANT_SLOTS_WITH_VARIANT_ROWS", resourceCulture);
            }
        }
        
        internal static string PRODUCT_MAIN_VARIANT_WITH_VARIANT_ROWS {
            get {
                return ResourceManager.GetString("PRODUCT_MAIN_VARIANT_WITH_VARIANT_ROWS", resourceCulture);
            }
        }
        
        internal static string PRODUCT_PUBLICATION_ERR {
            get {
                return ResourceManager.GetString("PRODUCT_PUBLICATION_ERR", resourceCulture);
            }
        }
        
        internal static string PRODUCT_VARIANT_ID_MIXED {
            get {
                return ResourceManager.GetString("PRODUCT_VARIANT_ID_MIXED", resourceCulture);
            }
        }
        
        internal static string PRODUCT_VARIANT_ID_NO_PRODUCT_ID {
            get {
                return ResourceManager.GetString("PRODUCT_VARIANT_ID_NO_PRODUCT_ID", resourceCulture);
            }
        }
        
        internal static string PUBLICATION_LOOKUP_ERR {
            get {
                return ResourceManager.GetString("PUBLICATION_LOOKUP_ERR", resourceCulture);
            }
        }
        
        internal static string PUBLICATION_TRANSLATION_ERR {
            get {
                return ResourceManager.GetString("PUBLICATION_TRANSLATION_ERR", resourceCulture);
            }
        }
        
        internal static string RDR_OPT_INVALID {
            get {
                return ResourceManager.GetString("RDR_OPT_INVALID", resourceCulture);
            }
        }
        
        internal static string RDR_OPT_ORD_STATUS_NAME {
            get {
                return ResourceManager.GetString("RDR_OPT_ORD_STATUS_NAME", resourceCulture);
            }
        }
        
        internal static string RDR_OPT_READ_TIMEOUT {
            get {
                return ResourceManager.GetString("RDR_OPT_READ_TIMEOUT", resourceCulture);
            }
        }
        
        internal static string READER_IMPORT_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("READER_IMPORT_NOT_SUPPORTED", resourceCulture);
            }
        }

        internal static string READER_OPTION_TIMESPAN_NAME {
            get {
                return ResourceManager.GetString("READER_OPTION_TIMESPAN_NAME", resourceCulture);
            }
        }
        
        internal static string SHOP_TIMEZONE_UNAVAILABLE {
            get {
                return ResourceManager.GetString("SHOP_TIMEZONE_UNAVAILABLE", resourceCulture);
            }
        }
        
        internal static string SHOP_TIMEZONE_UNKNOWN {
            get {
                return ResourceManager.GetString("SHOP_TIMEZONE_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string SHOPIFY_LOOKUP {
            get {
                return ResourceManager.GetString("SHOPIFY_LOOKUP", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_AMOUNT_REQUIRED {
            get {
                return ResourceManager.GetString("TRANSACTION_AMOUNT_REQUIRED", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_ERROR {
            get {
                return ResourceManager.GetString("TRANSACTION_ERROR", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_FIELD_REQUIRED {
            get {
                return ResourceManager.GetString("TRANSACTION_FIELD_REQUIRED", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_KIND_UNSUPPORTED {
            get {
                return ResourceManager.GetString("TRANSACTION_KIND_UNSUPPORTED", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_LOOKUP_ERROR {
            get {
                return ResourceManager.GetString("TRANSACTION_LOOKUP_ERROR", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_NO_AUTHORIZATION {
            get {
                return ResourceManager.GetString("TRANSACTION_NO_AUTHORIZATION", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_NO_REFUNDABLE {
            get {
                return ResourceManager.GetString("TRANSACTION_NO_REFUNDABLE", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_NOT_RETURNED {
            get {
                return ResourceManager.GetString("TRANSACTION_NOT_RETURNED", resourceCulture);
            }
        }
        
        internal static string TRANSACTION_ORDER_NOT_FOUND {
            get {
                return ResourceManager.GetString("TRANSACTION_ORDER_NOT_FOUND", resourceCulture);
            }
        }
    }
}
