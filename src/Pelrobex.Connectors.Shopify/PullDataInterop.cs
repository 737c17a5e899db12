using System.Collections.Generic;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
    /*********************************************************************
	' PullDataInterop.cs
	' ------------------
	' Implementation of Shopify API https://help.shopify.com/api/reference.
	' This connector pulls data into a number of importable formats with 
	' XML data and processed through the import XML translation mechanism.
    *********************************************************************/
    public class PullDataInterop : JSONReader, IConnectorReader, IBaseReader
	{
		private SystemConnectorDTO _system;

		public void Initialise(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system)
		{
			Trace.Initialise( system );
			Trace.Write("[transformDef = " + transformDef.TransformId + "], [testMode = " + testMode.ToString() + "], [system = " + system.SystemId + "]", "Initialise");

			// Used to record the system in battle for this import
			//
			this._system = system;

			// Get meta data and suppress connector fields
			//
			var metaDoc = new MetaDataDocument( ResourceHelper.GetEmbeddedResource("PullMetaData.xml", GetType().Assembly));

			string connectorType = transformDef.Options.GetProperty( GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT );
			transformDef.TransposeSystemImport( metaDoc[ connectorType ], TranspositionOptions.Fields | TranspositionOptions.Lookups | TranspositionOptions.OnErrorOptions );

			// Get rid of shopify field for website on output.
			//
			transformDef.TransformRecords().ForEach((recDef) => ConnectorFields.ForEach((ctlFld) =>
			{
				if ( recDef.HasField( ctlFld ) ) recDef.FieldByName( ctlFld ).SetAttribute( "import", false );
		    }));

			var adapter = new ShopifyIOControllerAdapter(transformDef, null, testMode, system);

			// Set transform type
			//
			transformDef.TransformType = TransformTypes.ReadAndTransform;

			// Standard append to make a complete XML document
			//
			base.Initialise(transformDef, adapter, testMode);
		}

		#region IConnectorReader Implementation

		public List<string> ConnectorFields
		{
			get 
			{
				return new List<string>()
					{
						"website"
					};
			}
		}

		public void ConnectorFieldValues(string[] fieldIds, object[] values)
		{
			for (int i = 0; i < fieldIds.Length; i++)
			{
                switch ( fieldIds[i] )
                {
                    case "website":
                        values[i] = _system.Company;
                        break;    
                }
			}
		}

		#endregion
	}
}
