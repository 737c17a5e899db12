using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
	/*****************************************************************************************************
	 * PushDataInterop
	 * ---------------
	 * Transaction iteratation is handled via the TransactionIterator; each transaction is written as JSON
	 * through the ShopifyIOControllerAdapter.
	 * ***************************************************************************************************/
	public class PushDataInterop : ITransformProcess
	{
		TransformWrite _writer;

		public void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode, eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system, ITransformAuditController auditController)
		{
			var extender = new PushMetaExtender {ConnectorSettings = system};
			var import = extender.MetaDataDocument[ transformDef.Options.GetProperty( GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT ) ];
			
			transformDef.TransposeSystemImport( import, TranspositionOptions.Fields | TranspositionOptions.Lookups | TranspositionOptions.OnErrorOptions );
			transformDef.TransformType = TransformTypes.TransformAndWrite;
			
			var adapter = new ShopifyIOControllerAdapter(transformDef, null, testMode, system );
			_writer = new TransformWrite();
			_writer.CreateController(auditController, transformDef, iterator, adapter, new JSONWriter());
		}

		public void Process()
		{
			_writer.Process();
		}
	}
}
