using Pelrobex.Data.Transform;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
	/*******************************************************************
	' Lookup - Incorporated in the PullData.xml interop as part of the
	'          import configuration. Used to get a specified field value.
	'          Requires data source, web: xxxx, shop number as value
	'          and the path in the return document for the required value.
	' *****************************************************************/
	public class Lookup : Pelrobex.Data.Transform.ICustomLookup
	{
		private ShopifyClient _client;

		string[] ICustomLookup.Lookup(SystemConnectorDTO system, ref string[] select, string from, string where, string value, bool required)
		{
			Trace.Write("Lookup - Entry", "Lookup");

			if ( _client == null )
			{
				_client = new ShopifyClient(system, false);
			}

			return _client.QueryShopify(from, select, required);
		}

	}

}
