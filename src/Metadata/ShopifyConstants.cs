/*
 * Shared string constants for the connector: reader option keys, the names of the embedded pull
 * and push metadata documents, a URL format, an access-token header name, a date format, a custom
 * field name and import ids. PullMetaExtender uses these option keys when it builds its reader
 * options, and it adds the website field to each record of the selected import.
 */
using System;

namespace Pelrobex.Connectors.Shopify
{
    internal class ShopifyConstants
    {
        #region Connector Contants

        // Reader Constants
        public const string RDR_OPT_ORD_STATUS = "OrderStatus";
        public const string RDR_OPT_READ_TIMEOUT = "ReadTimeout";
        /// <summary>
        /// Key of the timespan reader option, which PullMetaExtender lists under the
        /// READER_OPTION_TIMESPAN_NAME label.
        /// </summary>
        public const string RDR_OPT_READ_TIMESPAN = "TimeSpan";
        public const string RDR_OPT_SHIPMENT_ORDER_SQL = "ShipmentOrderSQL";
        public const string RDR_OPT_READ_EOF_TEST = "emptyresult";

        // Connector Constants

        public const string PULL_META_DOCUMENT = "PullMetaData.xml";
        public const string PUSH_META_DOCUMENT = "PushMetaData.xml";

        public const string TFM_OPTION_URL = "url";

        // Access Token
        public const string URL_FMT = "https://{0}.myshopify.com{1}";
        public const string AUTHORISATION_TOKEN_NAME = "X-Shopify-Access-Token";
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ssZ";

        // Custom Field
        public const string CONNECTOR_FIELD_WEBSITE = "website";

        // Import Ids
        public const string IMP_ID_ORDER = "Orders";
        public const string IMP_ID_FULFILL = "Fulfillments";
        public const string IMP_ID_VARIANTS = "Variants";

        #endregion
    }
}
