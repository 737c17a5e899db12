using System.Collections.Generic;
using Pelrobex.Data.Transform;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;


namespace Pelrobex.Connectors.Shopify
{
	class BaseUrlProvider : IBaseUrlProvider
	{
		// Connection string setting that points the connector at another base url (a local stand-in)
		private const string CONNECT_STR_BASE_URL = "BASEURL";

		private readonly SystemConnectorDTO _connector;

		public BaseUrlProvider(SystemConnectorDTO connector)
		{
			_connector = connector;
		}

		public string Url => BaseUrlSetting() ?? $"https://{_connector.Company}.myshopify.com";

		private string BaseUrlSetting()
		{
			if (string.IsNullOrEmpty(_connector.ConnectionString)) return null;
			Dictionary<string, string> settings = ConnectionStringParser.ParseStringIntoTokens(Encryption.DecryptString(_connector.ConnectionString, string.Empty));
			return settings.TryGetValue(CONNECT_STR_BASE_URL, out string url) && !string.IsNullOrEmpty(url) ? url.TrimEnd('/') : null;
		}
	}
}
