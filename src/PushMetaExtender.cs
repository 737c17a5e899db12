using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
	public class PushMetaExtender : ICustomMetaExtender
	{
		const string CONNECTOR_NAME = "Shopify";
		const string CONNECTOR_BITMAP = "Shopify.bmp";
		internal const string API_OPTION = "API";

		private SystemConnectorDTO _connectorSettings;
		private string _currentImportId;
		private MetaDataDocument _metaDocument;

		public Bitmap ConnectorBitmap
		{
			get
			{
				// A new Bitmap is built on each call, and the caller owns and disposes it.
				return new Bitmap(ResourceHelper.GetEmbeddedResource(CONNECTOR_BITMAP, GetType().Assembly));
			}
		}

		// The API the imports are written through (the transform option API): GraphQL imports unless it is rest or legacy
		//
		public string Api { get; set; }

		public SystemConnectorDTO ConnectorSettings
		{
			get { return _connectorSettings; }
			set
			{
				// The document is rebuilt only on the first assignment or a different SystemId.
				// Setting the same system again, even after changing Api, keeps the document
				// already built.
				if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
				{
					_connectorSettings = value;

					// Reset the meta data document based on the new settings - remove fields associated with
					// reply from the meta data document. Where required, Shopify doesn't return data so we don't 
					// need to implement a reply handler to recognise records: https://help.shopify.com/manual/orders/fulfillment.
					//
					string document = ShopifyReaderOptions.Api(Api) == ShopifyApi.Rest ? "PushMetaData.xml" : GraphQLConstants.GRAPH_QL_PUSH_META;
					var metaDocument = new MetaDataDocument(ResourceHelper.GetEmbeddedResource(document, GetType().Assembly));
					foreach (SystemImport systemImport in metaDocument)
					{
						foreach ( RecordAttributes recAttrs in systemImport.Records )
						{
							var errMsgFld = recAttrs.Fields.FirstOrDefault(f => f.Id == GlobalResources.TFM_SYSTEM_FLD_ERROR_MSG);
							var warningMsgFld = recAttrs.Fields.FirstOrDefault(f => f.Id == GlobalResources.TFM_SYSTEM_FLD_WARNING_MSG);

							// Error and warning message fields are taken out of every record of
							// every import, so the transposed imports never carry them.
							recAttrs.Fields.Remove(errMsgFld);
							recAttrs.Fields.Remove(warningMsgFld);

							foreach (FieldAttributes fld in recAttrs.Fields)
							{
								fld.Description = fld.Id;
							}
						}
					}

					_metaDocument = metaDocument;
				}
			}
		}

		public List<string> CustomFieldAttributes
		{
			get { return new List<string>(); }
		}

		public List<string> CustomRecordAttributes
		{
			get { return new List<string>(); }
		}

		public string ImportType
		{
			get { return _currentImportId; }
			set { _currentImportId = value; }
		}

		public MetaDataDocument MetaDataDocument
		{
			get { return _metaDocument; }
		}

		public List<SystemImport> PermittedImports
		{
			get
			{
				// This throws until ConnectorSettings is set, since the document is built there.
				// The list returned is a new copy on each call.
				if (_connectorSettings == null) throw new InvalidOperationException("SystemConnector has not been set.");
				return new List<SystemImport>(_metaDocument);
			}
		}

		public string PrettifiedConnectorName(string language)
		{
			return ShopifyRsrc.CONNECTOR_NAME;
		}

		private void Trace(string message)
		{
			Pelrobex.Log.TraceUtility.WriteToTrace("Shopify.txt", message);
		}
	}
}
