/*
 * Sends GET, POST and PUT requests to the shop's base URL with basic authentication built from the
 * system's user id and password. Each call goes through ProcessRequest, which retries on HTTP 429,
 * then reads the whole response body as text. WebExceptions are wrapped in ShopifyException with
 * the server's response body in the message. The QueryShopify overloads convert the JSON answer to
 * XML and pick values with XPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.HttpClient;
using Pelrobex.Utils.Xml;
using SystemConnectorDTO = Pelrobex.Utils.DTO.SystemConnectorDTO;

namespace Pelrobex.Connectors.Shopify
{
	public class ShopifyClient
	{
		const string APP_NAME = "PelrobexIMan";
		const string APP_VERSION = "2.1";
		const string AUTH_HEADER = "Authorization";
		const string BASIC_PREFIX = "Basic ";
		const string CONTENT_TYPE_HEADER = "ContentType";
		const string CONTENT_TYPE = "application/json";
		/// <summary>
		/// 429 is retried up to 10 times with a 2-second wait each, so a persistently throttled
		/// call waits about 20 seconds before failing.
		/// </summary>
		const int BUCKET_OVERFLOW = 429;
		const int BUCKET_OVERFLOW_WAIT_SECONDS = 2;
		const int BUCKET_OVERFLOW_ATTEMPT_RETRIES = 10;

		private SystemConnectorDTO _system;

		public ShopifyClient(SystemConnectorDTO system, bool testMode)
		{
			_system = system;
			Trace.Initialise( _system );
		}

		/// <summary>
		/// A missing node gives an empty string rather than an exception.
		/// </summary>
		public string QueryShopify(string url, string resultQueryPath)
		{
			string json = ProcessPullRequest( url );
			var doc = JSONConverter.ConvertJSON(json);
			return GetValueFromDocument(resultQueryPath, doc, false);
		}

		/// <summary>
		/// One request serves all paths; with required set, the first path that finds no node
		/// throws and no values are returned.
		/// </summary>
		public string[] QueryShopify(string url, string[] queryPaths, bool required)
		{
			string json = ProcessPullRequest(url);
			var doc = JSONConverter.ConvertJSON(json);

			var retVal = new string[queryPaths.Length];
			for (int i = 0; i < retVal.Length; i++)
			{
				retVal[i] = GetValueFromDocument(queryPaths[i], doc, required);
			}
			return retVal;
		}

		public string ProcessPullRequest(string urlPath)
		{
			HttpWebResponse response;
			string json;

			try
			{
				Trace.Write(urlPath, "ProcessPullRequest");
				string url = GetUrl(urlPath);
				response = ProcessRequest(() => HttpClient.Get(url, GetAuthHeaders()), url);
				using (response) json = new StreamReader(response.GetResponseStream()).ReadToEnd();
			}
			catch (WebException Ex)
			{
				// Only WebExceptions are wrapped here; a ShopifyException from exhausted retries
				// passes through unchanged.
				throw GenerateShopifyException(Ex);
			}
			
			return json;
		}

		public string Create(string urlPath, string body)
		{
			HttpWebResponse response;
			string json;

			try
			{
				Trace.Write(urlPath, "Create");
				Trace.Write(body, "Create");
				string url = GetUrl(urlPath);
				response = ProcessRequest(() => HttpClient.Post(url, GetAuthHeaders(), body), url);
				using (response) json = new StreamReader(response.GetResponseStream()).ReadToEnd();
			}
			catch (WebException Ex)
			{
				throw GenerateShopifyException(Ex);
			}

			return json;
		}

		public string Update(string urlPath, string body)
		{
			HttpWebResponse response;
			string json;

			try
			{
				Trace.Write(urlPath, "Update");
				Trace.Write(body, "Update");
				string url = GetUrl(urlPath);
				response = ProcessRequest(() => HttpClient.Put(url, GetAuthHeaders(), body), url);
				using (response) json = new StreamReader(response.GetResponseStream()).ReadToEnd();
			}
			catch (WebException Ex)
			{
				throw GenerateShopifyException(Ex);
			}

			return json;
		}
		
		/// <summary>
		/// Returns the first response that succeeds. A 429 closes the error response, waits and
		/// counts; any other WebException is rethrown. After ten consecutive 429s the loop ends and
		/// a ShopifyException naming the count and URL is thrown.
		/// </summary>
		private HttpWebResponse ProcessRequest(Func<HttpWebResponse> request, string url)
		{
			int bucketOverflowCount = 0;

			do
			{
				try
				{
					return request.Invoke();
				}
				catch (WebException Ex)
				{
					if (Ex.Response != null && ((HttpWebResponse)Ex.Response).StatusCode == (HttpStatusCode)BUCKET_OVERFLOW)
					{
						Ex.Response.Close();
						// The event is never set, so WaitOne simply blocks for the full 2000 ms.
						using (var wait = new ManualResetEvent(false)) wait.WaitOne(BUCKET_OVERFLOW_WAIT_SECONDS * 1000);
						bucketOverflowCount++;
					}
					else throw;
				}
			}
			while (bucketOverflowCount < BUCKET_OVERFLOW_ATTEMPT_RETRIES);

			throw new ShopifyException(string.Format(ShopifyRsrc.BUCKET_OVERFLOW_TOO_MANY_ATTEMPTS, BUCKET_OVERFLOW_ATTEMPT_RETRIES, url));
		}

		private ShopifyException GenerateShopifyException(WebException Ex)
		{
			string responseStr = string.Empty;
			if (Ex.Response != null)
			{
				// The error response is disposed after its body is read; the message combines the
				// status, the exception message and that body.
				using (Ex.Response)
				using (var sr = new StreamReader(Ex.Response.GetResponseStream()))
					responseStr = sr.ReadToEnd();
			}
			return new ShopifyException(string.Format(ShopifyRsrc.EXCEPTION_FMT, Ex.Status, Ex.Message, responseStr), Ex);
		}

		private Dictionary<string, string> GetAuthHeaders()
		{
			var headers = new Dictionary<string, string>();
			headers.Add(CONTENT_TYPE_HEADER, CONTENT_TYPE);
			// For example, user "a" and password "b" give "a:b", encoded as "Basic YTpi".
			headers.Add(AUTH_HEADER, GetBasicAuthHeader(_system.UserId, _system.Password));
			return headers;
		}

		private string GetValueFromDocument(string queryPath, XmlDocument document, bool required)
		{
			XmlNode node = document.SelectSingleNode(queryPath);
			// With required set, a missing node throws; otherwise the caller gets an empty string.
			if (required && node == null) throw new ShopifyException(string.Format(ShopifyRsrc.SHOPIFY_LOOKUP, queryPath));
			return node == null ? string.Empty : XmlHelper.GetNodeValue(node);
		}

		private string GetBasicAuthHeader(string userName, string userPassword)
		{
			string credentials = userName + ":" + userPassword;
			credentials = Convert.ToBase64String(Encoding.Default.GetBytes(credentials));
			return BASIC_PREFIX + credentials;
		}

		private string GetUrl( string path )
		{
			// The path is appended to the base URL with no separator added.
			return new BaseUrlProvider(_system).Url + path;
		}
	}
}
