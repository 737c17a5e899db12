using System.Text;
using System.Xml;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Xml;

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
		/// <summary>
		/// Created on the first ICustomLookup call and reused afterwards. The system passed to
		/// later calls is then ignored.
		/// </summary>
		private ShopifyClient _client;
		private HttpConnection _connection;
		private IBaseUrlProvider _urlProvider;

		public Lookup()
		{
		}

		/// <summary>
		/// ShopifyLookup uses the connection and URL provider, so it needs an instance built with
		/// this constructor.
		/// </summary>
		public Lookup(HttpConnection connection, IBaseUrlProvider urlProvider)
		{
			_connection = connection;
			_urlProvider = urlProvider;
		}

		// GET the path from the shop and return the value at the return path (an XPath over the answer)
		//
		public object ShopifyLookup(SystemConnectorDTO system, string path, string returnPath, Transaction transaction)
		{
			Trace.Write(path, "ShopifyLookup");
			var behaviour = ShopifyIOControllerAdapter.GetWebserviceBehaviour(system, _urlProvider);
			// The transaction id is passed only when a transaction is given.
			string json = _connection.Get(path, behaviour, Encoding.UTF8.WebName, null, transaction?.TransactionId).Value;
			// The JSON answer is converted to XML so returnPath is read as an XPath. No matching
			// node returns null.
			XmlNode node = JSONConverter.ConvertJSON(json).SelectSingleNode(returnPath);
			return node == null ? null : XmlHelper.GetNodeValue(node);
		}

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
