using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using MediatR;
using Newtonsoft.Json.Linq;
using Pelrobex.Connectors.Common;
using Pelrobex.Data.Model.WebBehaviours;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Lookup;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Scripting.Eval.VbScript;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Entities;
using Pelrobex.Utils.FileSystem.Model;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;
using TransformTypes = Pelrobex.Resources.TransformTypes;
using eERPUpdateOperation = Pelrobex.Resources.eERPUpdateOperation;

namespace Pelrobex.Connectors.Shopify
{
	/********************************************************************************************************************
	 * ShopifyIOControllerAdapter
	 * --------------------------
	 * Used to write data to Shopify or retrieve data from Shopify. When writing data, the adapter does not require
	 * any further options. When reading data however, the directive OrderStatus is used to restrict the order retrieval
	 * to only those with a certain order status value. If this is not set, the 'unshipped' status is used. The possible
	 * values are:
	 *
	 * any:      Order statuses will not be taken into account
	 * open:     Only pending orders will be retrieved
	 * close:    Orders close if they are cancelled, refunded or finished
	 * unshipped:Orders that are not yet fulfilled and not cancelled (default).
	 * ******************************************************************************************************************/
	public class ShopifyIOControllerAdapter : IOControllerAdapter
	{
		private const string INSERT_URL_OPTION = "url";
		private const string DEFAULT_ORDER_STATUS = "unshipped";
		private const int DEFAULT_TIMESPAN_SECONDS = 30;
		private const string PAGE_FMT = "&page={0}";

		// Update directives for the connector - used to replicate the default update behaviour of the Xero connector
		//
		private const string UPDATE_URL_OPTION = "updateurl";
		private const string UPDATE_FIELD_OPTION = "updatefield";
		private const string UPDATE_QUERY_OPTION = "updatequeryurl";
		private const string UPDATE_QUERY_PATH_OPTION = "updatequerypath";
		private const string RETURN_PATH_FLD_ATTRIB = "returnpath";

		// GraphQL (Admin API) endpoint, relative to the shop's base url
		//
		private const string GRAPHQL_URL = "/admin/api/2026-10/graphql.json";
		private const string JSON_CONTENT_TYPE = "application/json";
		private const string API_OPTION = "API";

		private ShopifyClient _client;
		private bool _testMode;
		private string _transactionId;
		private SystemConnectorDTO _system;
		private string _importId;
		private string _orderStatus;
		private string _timeSpan;
		private string _payoutStatus;
		private int _dataPosition;
		private string _eofTest;
		private List<string> _retrievedData;
		private eERPUpdateOperation _updateOp;
		private string _insertUrl;
		private string _updateUrl;
		private string _updateField;
		private string _updateQueryPath;
		private string _updateQuery;
		private IBaseUrlProvider _urlProvider;
		private ITransformAuditController _auditController;
		private IVbScriptEvaluatorFactory _vbScriptFactory;
		private IMediator _mediator;
		private IConnectorSettingsManager _connectorSettingsManager;
		private IFileSystem _fileSystem;

		public ShopifyIOControllerAdapter(TransformDefinition tfmDef, PropertyHelper controller, bool testMode, SystemConnectorDTO system) :
			base(tfmDef, controller)
		{
			_tfmDef = tfmDef;
			_testMode = testMode;
			_system = system;
			Trace.Initialise(_system);
			_client = new ShopifyClient(_system, _testMode);
			_transactionId = tfmDef.TopRecordDefinition.RecordId;
			_auditController = new AuditProxy();
			InitialiseWebservice(CreateConnection(_auditController), new BaseUrlProvider(system));

			// Construction does the reading. With ReadAndTransform the reader options are checked,
			// every page is fetched and the lookup is updated before any record is read; otherwise
			// only write options are taken.
			if (_tfmDef.TransformType == TransformTypes.ReadAndTransform)
			{
				SetReaderOptions();
				RetrieveData();
			}
			else SetWriteOptions();
		}

		/*****************************************************************************************************
		 * The GraphQL adapter: writes and reads through the shop's GraphQL endpoint on the given connection.
		 * ***************************************************************************************************/
		public ShopifyIOControllerAdapter(TransformDefinition tfmDef, bool designMode, SystemConnectorDTO system, ITransformAuditController auditController,
			IVbScriptEvaluatorFactory vbScriptFactory, IMediator mediator, HttpConnection connection, IBaseUrlProvider urlProvider,
			IConnectorSettingsManager connectorSettingsManager, IFileSystem fileSystem = null) :
			base(tfmDef, null)
		{
			_tfmDef = tfmDef;
			_testMode = designMode;
			_system = system;
			Trace.Initialise(_system);
			_client = new ShopifyClient(_system, _testMode);
			_transactionId = tfmDef.TopRecordDefinition.RecordId;
			_auditController = auditController;
			_vbScriptFactory = vbScriptFactory;
			_mediator = mediator;
			_connectorSettingsManager = connectorSettingsManager;
			_fileSystem = fileSystem;
			InitialiseWebservice(connection, urlProvider);
			// This constructor never reads, whatever the transform type, and Copy always builds
			// through it.
			SetWriteOptions();
		}

		// A connection of the connector's own, where the host hands none in
		//
		internal static HttpConnection CreateConnection(ITransformAuditController auditController)
		{
			var config = new ConfigurationServices(new Pelrobex.Utils.FileSystem.Windows.FileSystem(), new Pelrobex.Utils.Windows.Implementation.WindowsConfigurationProvider());
			return new HttpConnection(auditController, null, HandlerFactoryFactory.Create(null, auditController, config));
		}

		private void InitialiseWebservice(HttpConnection connection, IBaseUrlProvider urlProvider)
		{
			_urlProvider = urlProvider;
			HttpConnection = connection;
			WebserviceBehaviour = GetWebserviceBehaviour(_system, urlProvider);
			PagingHandler = PagingFactory.Get(WebserviceBehaviour);
			Url = GRAPHQL_URL;
		}

		public static WebBehaviourDto GetWebserviceBehaviour(SystemConnectorDTO system, IBaseUrlProvider urlProvider)
		{
			// The system's password is sent as the token header on every request made with this
			// behaviour.
			return new WebBehaviourDto
			{
				BaseUrl = urlProvider.Url,
				Headers = new Dictionary<string, string> { { ShopifyConstants.AUTHORISATION_TOKEN_NAME, system.Password } }
			};
		}

		internal GraphQLIOController CreateGraphQLController(TransformDefinition tfmDef, GraphQLReaderOptions options)
		{
			return new GraphQLIOController(tfmDef, _testMode, _system, _auditController, _vbScriptFactory, _mediator, HttpConnection, options,
				_urlProvider, _connectorSettingsManager, _fileSystem);
		}

		public ShopifyIOControllerAdapter Copy(TransformDefinition tfmDef)
		{
			// The copy shares this adapter's connection, audit controller and url provider.
			return new ShopifyIOControllerAdapter(tfmDef, _testMode, _system, _auditController, _vbScriptFactory, _mediator, HttpConnection,
				_urlProvider, _connectorSettingsManager, _fileSystem);
		}

		// POST a GraphQL request body ({query, variables}) to the shop; the answer text is returned as it is, errors included
		//
		public string PostGraphQL(string body)
		{
			Trace.Write(body, "PostGraphQL");
			return ShopifyGraphQLThrottle.Execute(() => HttpConnection.Write(GRAPHQL_URL, WebserviceBehaviour, HttpVerb.POST, body,
				CharacterEncoding, JSON_CONTENT_TYPE, JSON_CONTENT_TYPE, null, _tfmDef.TransformId), GRAPHQL_URL).Value;
		}

		// Staged uploads and bulk results live in storage outside the shop: no Shopify credentials are sent
		//
		public void PostToStorage(string url, string body, string contentType)
		{
			HttpConnection.Write(url, new WebBehaviourDto(), HttpVerb.POST, body, CharacterEncoding, contentType, null, null, _tfmDef.TransformId);
		}

		public string GetFromStorage(string url)
		{
			return HttpConnection.Get(url, new WebBehaviourDto(), CharacterEncoding, null, _tfmDef.TransformId).Value;
		}

		private void SetWriteOptions()
		{
			_insertUrl = _tfmDef.Options.GetProperty( INSERT_URL_OPTION );
			_updateOp = (eERPUpdateOperation) _tfmDef.Options.GetProperty<int>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);
			// The update options are read only when UpdateIfMatched is set. WriteDataSet reads
			// them under the same flag, so otherwise they stay null.
			if ((_updateOp & eERPUpdateOperation.UpdateIfMatched) == eERPUpdateOperation.UpdateIfMatched)
			{
				_updateUrl = _tfmDef.Options.GetProperty(UPDATE_URL_OPTION);
				_updateField = _tfmDef.Options.GetProperty(UPDATE_FIELD_OPTION);
				_updateQuery = _tfmDef.Options.GetProperty(UPDATE_QUERY_OPTION);
				_updateQueryPath = _tfmDef.Options.GetProperty(UPDATE_QUERY_PATH_OPTION);
			}
		}

		internal void SetReaderOptions()
		{
			_importId = _tfmDef.Options.GetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);
			_eofTest = _tfmDef.Options.GetProperty( "emptyresult" );

			switch(_importId)
			{
				case "Orders":
				case "Fulfillments":
					_orderStatus = _tfmDef.Options.GetProperty<string> ( "OrderStatus" );
					if ( string.IsNullOrEmpty( _orderStatus )) _orderStatus = DEFAULT_ORDER_STATUS;
					break;
				
				// Variants need no TimeSpan even in test mode and get no lookup, and RetrieveData
				// never updates one for them.
				case "Variants":
					// Nothing else to set - variants have no time span or lookup to track.
					return;

				case "Payouts":
					_payoutStatus = _tfmDef.Options.GetProperty<string>("PayoutStatus");
					break;
				
				default:
					// An unsupported import fails at construction, before any request is made.
					throw new NotSupportedException ( string.Format( ShopifyRsrc.READER_IMPORT_NOT_SUPPORTED, _importId ) );
			}

			if (_testMode)
			{
				_timeSpan = _tfmDef.Options.GetProperty<string>("TimeSpan");
				// Test mode reads a window ending now and needs TimeSpan. Production reads from
				// the time stored in the lookup, which RetrieveData then moves on.
				if ( string.IsNullOrEmpty( _timeSpan ) ) throw new ArgumentException(ShopifyRsrc.EXCEPTION_TIMESPAN_REQUIRED);
			}
			else
			{
				LookupHelper.CreateLookup(_tfmDef);
			}
		}

		public override string CharacterEncoding
		{
			// The encoding is always UTF-8; a value set is passed to the base but never read back
			// here.
			get { return System.Text.Encoding.UTF8.WebName; }
			set { base.CharacterEncoding = value; }
		}

		public override void BeginTransaction()
		{
			throw new NotSupportedException();
		}

		public override void Commit()
		{
			throw new NotSupportedException();
		}

		public override List<string> ControllerFields
		{
			get { return new List<string>(); }
		}

		public override bool EOF
		{
			get { return _retrievedData.Count <= _dataPosition; }
		}

		public override byte[] FetchNextBinaryData()
		{
			throw new NotSupportedException();
		}

		public override string FetchNextTextData()
		{
			// There is no bounds check, so callers test EOF first.
			return _retrievedData[_dataPosition++];
		}

		public override string GetField(string field)
		{
			return string.Empty;
		}

		public override bool IsValidController()
		{
			return true;
		}

		public override bool Monitor
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void ResetController()
		{
			// Test mode fetches again with a window ending at the new now. Production replays the
			// pages already read, without another request or lookup update.
			if ( _testMode ) RetrieveData();
			_dataPosition = 0;
		}

		// A read by option (PaymentReader's OrderId): the value is a variable of the transform's GraphQL query
		//
		public override void SetOption(string option, object value)
		{
			// option becomes the query variable's name and value its text. Each call builds a new
			// controller and keeps only its first page, replacing any data read before.
			GraphQLIOController graphQL = CreateGraphQLController(_tfmDef, new GraphQLReaderOptions
			{
				GraphQuery = _tfmDef.Options.GetProperty("gqlmutation"),
				Parameters = new Dictionary<string, string> { { option, Convert.ToString(value) } }
			});
			graphQL.ResetController(null);
			_retrievedData = new List<string> { graphQL.FetchNextTextData() };
			_dataPosition = 0;
		}

		public override bool SupportsMonitor
		{
			get { return false; }
		}

		public override byte[] WriteDataSet(byte[] data, Transaction transaction)
		{
			throw new NotSupportedException();
		}

		/*****************************************************************************************************
		 * WriteDataSet
		 * -----------
		 * When writing data to Shopify, updates can be implemented in one of two ways. Firstly, if an update
		 * url has been specified. The data will be sent to that endpoint - otherwise the update Url will be
		 * transformed and used of create a new record.
		 * 
		 * If an update url hasn't been set, a create url is provided. Data that is transmitted to Shopify is
		 * returned with a number of Shopify properties that should be copied onto the transaction. This is
		 * done using the field attribute returnpath - returning property values from Shopify.
		 * ***************************************************************************************************/
		public override string WriteDataSet(string text, Transaction transaction)
		{
			string updateId = string.Empty;
			Trace.Write(text, "WriteDataSet");

			// On GraphQL the body is posted unchanged, whatever the update operation, and values
			// are replayed only when there is a transaction.
			if (ShopifyReaderOptions.Api(_tfmDef.Options.GetProperty<string>(API_OPTION)) == ShopifyApi.GraphQL)
			{
				string response = PostGraphQL(text);
				if (transaction != null) ReplayValuesOntoTransaction(response, transaction);
				return response;
			}

			if ((_updateOp & eERPUpdateOperation.UpdateIfMatched) == eERPUpdateOperation.UpdateIfMatched)
			{
				updateId = transaction.GetValueNullReturn(_updateField) as string;
				if (string.IsNullOrEmpty(updateId) && !string.IsNullOrEmpty(_updateQuery))
				{
					// The lookup runs only when the transaction holds no id and an update query is
					// set. A null result means no id.
					object lookupRslt = Lookup(_updateQuery, _updateQueryPath, transaction);
					updateId = lookupRslt != null ? lookupRslt.ToString() : string.Empty;
				}

				if (!string.IsNullOrEmpty(updateId))
				{
					// The id is written back before the url is built so the update url template
					// can use it.
					transaction.SetFieldValue(_updateField, updateId, true);
					string url = TransformTaskListGenerator.TransformString(_updateUrl, transaction);
					string json = _client.Update(url, text);
					ReplayValuesOntoTransaction(json, transaction);
					return json;
				}
			}

			// This is reached when UpdateIfMatched is off or no id was found, so with both flags
			// set an unmatched record is created.
			if ((_updateOp & eERPUpdateOperation.CreateNew) == eERPUpdateOperation.CreateNew)
			{
				string url = TransformTaskListGenerator.TransformString(_insertUrl, transaction);
				string json = _client.Create(url, text);
				ReplayValuesOntoTransaction(json, transaction);
				return json;
			}

			// With neither flag set, nothing is sent.
			return string.Empty;
		}

		public override R WriteDataSet<R, W>(W stream, Transaction transaction)
		{
			throw new NotSupportedException();
		}

		private void ReplayValuesOntoTransaction( string data, Transaction transaction )
		{
			var doc = JSONConverter.ConvertJSON(data);

			foreach (TransformRecordField recFld in transaction.Definition)
			{
				if (recFld.Attributes.HasAttribute(RETURN_PATH_FLD_ATTRIB))
				{
					// returnpath is an XPath over the XML converted from the JSON answer. A path
					// with no node leaves the field as it was.
					XmlNode node = doc.SelectSingleNode(recFld.Attributes.AttributeByName(RETURN_PATH_FLD_ATTRIB));
					if (node != null)
					{
						transaction.SetFieldValue(recFld.Name, XmlHelper.GetNodeValue(node), true);
					}
				}
			}
		}

		private void RetrieveData()
		{
			int pageNumber = 0;
			bool finished = false;
			string jsonResult = string.Empty;
			_retrievedData = new List<string>();

			// This is taken once before the first request, so every page shares the same window
			// end. The lookup is set to this time, so records arriving during paging are read on
			// the next run.
			DateTime utcNow = DateTime.UtcNow;

			do
			{
				// Pages count from 1 and are appended as &page=N, so the url option must already
				// hold a query string.
				string page = string.Format( PAGE_FMT, ++pageNumber );
				string url = _tfmDef.Options.GetProperty( INSERT_URL_OPTION ) + page;

				switch (_importId)
				{
					case "Orders":
						DateTime ordTime = DateTime.MinValue;
						if (_testMode)
						{
							ordTime = utcNow.Subtract(TimeSpanHelper.Parse(_timeSpan));
						}

						else
						{
							string timeStr = LookupHelper.ReadLookup(_tfmDef);
							if (!string.IsNullOrWhiteSpace(timeStr)) ordTime = Converter.ConvertTo<DateTime>(timeStr);
						}

						// The url option is a format string with {0} for the time and {1} for the
						// order status, and Fulfillments below use the same format. The Z is
						// copied as a literal. With no stored time the earliest DateTime is sent,
						// so no record is excluded by time.
						url = string.Format(url, ordTime.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture), _orderStatus);
						break;

					case "Fulfillments":
						if (_testMode)
						{
							var fulTime = utcNow.Subtract(TimeSpanHelper.Parse(_timeSpan));
							url = string.Format(url, fulTime.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture), _orderStatus);
						}
						else
						{
							string timeStr = LookupHelper.ReadLookup(_tfmDef);
							DateTime fulTime = DateTime.MinValue;
							if (!string.IsNullOrWhiteSpace(timeStr)) fulTime = Converter.ConvertTo<DateTime>(timeStr);
							url = string.Format(url, fulTime.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture), _orderStatus);
						}
						break;

					case  "Variants":
						// Nothing additional (no time argument to track)
						break;

					case "Payouts":
						// One document: the payouts issued since the time, each with its balance transactions
						DateTime issuedAfter = DateTime.MinValue;
						if (_testMode)
						{
							issuedAfter = utcNow.Subtract(TimeSpanHelper.Parse(_timeSpan));
						}
						else
						{
							string timeStr = LookupHelper.ReadLookup(_tfmDef);
							if (!string.IsNullOrWhiteSpace(timeStr)) issuedAfter = Converter.ConvertTo<DateTime>(timeStr);
						}
						// Payouts are one document with no paging. The lookup moves on here, and
						// the return skips both the loop and the lookup update below.
						_retrievedData.Add(new PayoutReportBuilder(this, _tfmDef.TransformId).Build(issuedAfter, _payoutStatus));
						if (!_testMode) LookupHelper.UpdateLookup(_tfmDef, utcNow);
						return;

					default:
						throw new NotSupportedException( string.Format( ShopifyRsrc.READER_IMPORT_NOT_SUPPORTED, _importId ) );
				}

				jsonResult = _client.ProcessPullRequest( url);
				Trace.Write("Returned JSON - " + jsonResult, "RetrieveData");

				// Paging ends on an answer equal to emptyresult or one whose top-level arrays are
				// all empty, and that ending page is not kept. A non-JSON answer throws unless it
				// equals emptyresult.
				finished = jsonResult == _eofTest || !JToken.Parse(jsonResult).SelectTokens("*[*]").Any(); // a page without records ends it too
				if (!finished) _retrievedData.Add(jsonResult);
			}
			while (!finished);

			// Update the lookup at this point if we are in production mode
			//
			if (!_testMode && _importId != "Variants")
			{
				// The lookup is updated only after every page was read, so a failure part way
				// leaves the old time and the next run reads the window again.
				LookupHelper.UpdateLookup(_tfmDef, utcNow);
			}
		}

		private object Lookup(string url, string returnPath, Transaction transaction)
		{
			// The update query url is relative to the shop's base url.
			var lookup = CreateEntity(GetUrl(url), returnPath);
			return new WebserviceLookup().Lookup(lookup, transaction, string.Empty);
		}

		private string GetUrl(string path)
		{
			return _urlProvider.Url + path;
		}

		private WebserviceLookupEntity CreateEntity(string url, string returnPath)
		{
			return new WebserviceLookupEntity
			{
				ContentType = HttpContentType.Json,
				QueryUrl = url, 
				ReturnPath = returnPath,
				WebserviceBehaviour = GetWebserviceBehaviour()
			};
		}

		private Pelrobex.Utils.Entities.WebserviceBehaviour GetWebserviceBehaviour()
		{
			// The REST update lookup authenticates with Basic UserId and password, not the token
			// header that GraphQL requests carry.
			return new WebserviceBehaviour
			{
				AuthenticationObject = GetHttpAuthorisation(),
				AuthenticationType = HttpAuthenticationType.Basic, 
				Trace = true
			};
		}

		private Pelrobex.Utils.Entities.BasicHttpAuth GetHttpAuthorisation()
		{
			return new BasicHttpAuth
			{
				UserId = _system.UserId,
				Password = Encryption.EncryptString(_system.Password)
			};
		}
	}
}
