/*
 * Writes Shopify JSON through the base JSONWriter and steps in only when the transform's
 * transaction-type option is "Fulfillments". For those imports, the "Fulfillment" header
 * transaction must carry order_id and every other transaction must carry id. Those fields are not
 * written as supplied: the order's fulfillment orders are queried from Shopify and the returned id
 * is written in their place. The Lookup and its HttpConnection are created on first use, then
 * reused until Dispose releases them.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model.Business.Commands;
using Pelrobex.Log.Model.Business.Handlers;
using Pelrobex.Log.Model.Dtos;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
    
    using static ShopifyRsrc;
    using static IntManFieldTypeEnum;

    internal class ShopifyJsonWriter : JSONWriter, IDisposable
    {
        private const string FULFILLMENT_IMP_ID = "Fulfillments";
        private const string FULFILLMENT_HDR_REC_ID = "Fulfillment";

        /// <summary>
        /// Header model: writes the fetched fulfillment order id as an integer
        /// "fulfillment_order_id" under "line_items_by_fulfillment_order". Being static, it is
        /// shared by every writer, and its DefaultValue holds the last id fetched.
        /// </summary>
        private static FieldWriteModel _fulfilmentOrderFld = new FieldWriteModel()
        {
            FieldName = "FulfillmentOrderId", 
            Property = new JSONNodeDefinition() { Name = "fulfillment_order_id", IsPredicate = false },
            PathTokens = new List<JSONNodeDefinition>() {
                new JSONNodeDefinition() { Name = "line_items_by_fulfillment_order", IsPredicate = false }
            },
            Path = "line_items_by_fulfillment_order/fulfillment_order_id",
            FieldType = INTEGER
        };

        /// <summary>
        /// Line model: writes the fetched fulfillment order line item id as the integer property
        /// "id".
        /// </summary>
        private static FieldWriteModel _fulfilmentOrderItemFld = new FieldWriteModel()
        {
            FieldName = "FulfillmentOrderItemId",
            Property = new JSONNodeDefinition() { Name = "id", IsPredicate = false },
            FieldType = INTEGER
        };

        private readonly SystemConnectorDTO _systemConnector;
        private readonly TransformDefinition _tfmDef;
        private readonly IBaseUrlProvider _urlProvider;

        private string _importType;

        private Lookup _lookup;
        private HttpConnection _httpConnection;

        public ShopifyJsonWriter(SystemConnectorDTO systemConnector,
                                 TransformDefinition tfmDef,
                                 IBaseUrlProvider urlProvider)
        {
            _systemConnector = systemConnector;
            _tfmDef = tfmDef;
            _urlProvider = urlProvider;
            // Read once here; every later check compares it with FULFILLMENT_IMP_ID.
            _importType = _tfmDef.Options.GetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);
        }

        // Special interception of fulfillment transactions, which require ids that exist in Shopify but are not part of the supplied data.
        protected override void WriteTransaction(Transaction output)
        {
            if (_importType == FULFILLMENT_IMP_ID)
            {
                // The return values are discarded: these calls only make a transaction without its
                // id field fail before any of it is written.
                if (output.TransactionId == FULFILLMENT_HDR_REC_ID)
                {
                    GetIdFieldForFulfillment(output, "order_id");
                }
                else
                {
                    GetIdFieldForFulfillment(output, "id");
                }
            }
            base.WriteTransaction(output);
        }

        // Special interception of fulfillment transactions, which require ids that exist in Shopify but are not part of the supplied data
        protected override void WriteValueToNode(Transaction transaction, 
                                                 FieldWriteModel fieldModel, 
                                                 bool fieldSet, 
                                                 object fieldNode, 
                                                 MergeNodeAction mergeAction)
        {
            if (_importType == FULFILLMENT_IMP_ID)
            {
                if (transaction.TransactionId == FULFILLMENT_HDR_REC_ID)
                {
                    if (fieldModel.FieldName == "order_id")
                    {
                        // The header takes the id of the first fulfillment order of the order.
                        var orderId = GetIdFieldForFulfillment(transaction, "order_id");
                        var returnPath = "/fulfillment_orders[1]/id";
                        WriteFulfillmentId(transaction, fieldNode, mergeAction, _fulfilmentOrderFld, orderId, returnPath, "order_id");
                        return;
                    }
                }
                else
                {
                    if (fieldModel.FieldName == "id")
                    {
                        // A line item reads order_id from its parent header, so the header must
                        // carry it. With line item id 42, the path becomes
                        // "/fulfillment_orders[1]/line_items[line_item_id='42']/id".
                        var orderId = GetIdFieldForFulfillment(transaction.ParentTransaction, "order_id");
                        var lineItemId = GetIdFieldForFulfillment(transaction, "id");
                        var returnPath = "/fulfillment_orders[1]/line_items[line_item_id='" + lineItemId + "']/id";
                        WriteFulfillmentId(transaction, fieldNode, mergeAction, _fulfilmentOrderItemFld, orderId, returnPath, "id");
                        return;
                    }
                }
            }
            // All other fields, transactions and import types are written unchanged.
            base.WriteValueToNode(transaction, fieldModel, fieldSet, fieldNode, mergeAction);
        }
        
        // Get fulfillment order from shopify
        private void WriteFulfillmentId(Transaction transaction, 
                                        object fieldNode, 
                                        MergeNodeAction mergeAction, 
                                        FieldWriteModel fieldModel, 
                                        string orderId, 
                                        string returnPath,
                                        string idField)
        {
            try
            {
                // The order id comes straight from the transaction's field, and the API version is
                // fixed in the path.
                var path = $"/admin/api/2022-07/orders/{orderId}/fulfillment_orders.json";
                var result = CreateLookup().ShopifyLookup(_systemConnector, path, returnPath, transaction)?.ToString();
                // A null or empty result means Shopify returned no matching id, which is raised as
                // a missing-field error.
                Pelrobex.Utils.ExceptionExtensions.Check<ShopifyException>(!string.IsNullOrEmpty(result), FULFILMENT_ID_GET_ID_FIELD_MISSING, idField, transaction.TransactionId);
                // fieldSet is passed as false so that the base writer falls back to this default
                // value, which is the fetched id.
                fieldModel.DefaultValue = result;
                fieldModel.HasDefaultValue = true;
                base.WriteValueToNode(transaction, fieldModel, false, fieldNode, mergeAction); 
            }
            catch(Exception ex)
            {
                // Any failure, including the check above, is rethrown carrying only the original
                // message; the inner exception is not attached.
                throw new ShopifyException(string.Format(FULFILMENT_ID_SET_EXCEPTION, Environment.NewLine, ex.Message));
            }
        }

        // Get order id that has been stored as a field in the transaction
        private string GetIdFieldForFulfillment(Transaction transaction, string idField)
        {
            // The field must exist and also be set; either condition failing throws a
            // ShopifyException naming the field and transaction.
            bool hasField = transaction.HasField(idField) && transaction.IsFieldSet(idField);
            Pelrobex.Utils.ExceptionExtensions.Check<ShopifyException>(hasField, FULFILMENT_ID_GET_ID_FIELD, idField, transaction.TransactionId);
            return transaction.GetValue(idField).ToString();
        }

        // Create a lookup that can be used for Shopify lookups
        private Lookup CreateLookup() 
        {
            // Built on the first fulfillment lookup, so writers that never handle fulfillments
            // open no connection.
            if(_lookup is null)
            {
                ConfigurationServices config = new ConfigurationServices(new Pelrobex.Utils.FileSystem.Windows.FileSystem(), 
                                                                         new Pelrobex.Utils.Windows.Implementation.WindowsConfigurationProvider());
                // The HttpConnection is kept in a field so Dispose can release it; no mediator is
                // passed.
                _httpConnection = new HttpConnection(AuditController, mediator: null, HandlerFactoryFactory.Create(mediator: null, AuditController, config));
                _lookup = new Lookup(_httpConnection, _urlProvider); 
            }
            return _lookup;
        }

        // Dispose of the lookup
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The lookup reference is dropped before the connection it wraps is disposed.
                _lookup = null;
                _httpConnection?.Dispose();
            }
        }

        // Dispose of the lookup
        public void Dispose()
        {
            Dispose(disposing: true);
            // Dispose(true) has already released everything, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }
    }
}
