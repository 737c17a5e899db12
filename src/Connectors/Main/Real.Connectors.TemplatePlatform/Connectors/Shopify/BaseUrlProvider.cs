using Pelrobex.Data.Transform;
using Pelrobex.Utils.DTO;


namespace Pelrobex.Connectors.Shopify
{
	class BaseUrlProvider : IBaseUrlProvider
	{
		private readonly SystemConnectorDTO _connector;

		public BaseUrlProvider(SystemConnectorDTO connector)
		{
			_connector = connector;
		}

		public string Url => $"https://{_connector.Company}.myshopify.com";
	}
}
