/*
 * Writes order fulfillments to a Shopify store through GraphQL. For each transaction,
 * FulfillmentWriter collects the LineItems view rows it receives between BeginTransaction and
 * Commit. FulfillmentRecord.Read then turns the top record and those rows into an order id, an
 * optional location, lines and a fulfillment input. In bulk mode the record is held until Complete
 * hands every held record to one bulk run. Otherwise the writer pages through the order's
 * fulfillment orders, sends each planned fulfillmentCreate call in turn, writes the first
 * fulfillment id back into the transaction and audits the insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
	// One transaction is one order's fulfillment: the order, the location, the tracking
	// and the lines of the LineItems view. Each is planned against the order's
	// fulfillment orders and sent as one or more fulfillmentCreate calls.
	internal sealed class FulfillmentWriter : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {
		// The fulfillment orders an order's line items can be fulfilled against.
		internal const string FULFILLMENT_ORDER_SELECTION = @"id status supportedActions { action } assignedLocation { location { id } } lineItems(first: 100) { nodes { id remainingQuantity lineItem { id } } pageInfo { hasNextPage endCursor } }";
		/// <summary>
		/// Reads fulfillment orders 25 per page; each node carries its first 100 line items and a
		/// pageInfo, so longer line lists can be continued with FULFILLMENT_ORDER_LINES.
		/// </summary>
		internal const string FULFILLMENT_ORDERS = @"query orderFulfillmentOrders($id: ID!, $after: String) { order(id: $id) { fulfillmentOrders(first: 25, after: $after) { nodes { id status supportedActions { action } assignedLocation { location { id } } lineItems(first: 100) { nodes { id remainingQuantity lineItem { id } } pageInfo { hasNextPage endCursor } } } pageInfo { hasNextPage endCursor } } } }";
		/// <summary>
		/// Continues one fulfillment order's line items from a cursor, 250 per page, with the same
		/// node shape as the nested selection so the pages can be appended to the same array.
		/// </summary>
		internal const string FULFILLMENT_ORDER_LINES = @"query fulfillmentOrderLines($id: ID!, $after: String) { fulfillmentOrder(id: $id) { lineItems(first: 250, after: $after) { nodes { id remainingQuantity lineItem { id } } pageInfo { hasNextPage endCursor } } } }";

		/// <summary>
		/// CommitInternal checks the userErrors list in the response; a non-empty list throws and
		/// ends the transaction.
		/// </summary>
		internal const string FULFILL = @"mutation fulfillmentCreate($fulfillment: FulfillmentInput!, $message: String) { fulfillmentCreate(fulfillment: $fulfillment, message: $message) { fulfillment { id status } userErrors { field message } } }";
		/// <summary>
		/// TransactionId of the child rows WriteRecord keeps; rows of any other view, apart from
		/// the top record, are ignored.
		/// </summary>
		internal const string LINE_ITEMS_VIEW = "LineItems";

		/// <summary>
		/// Asked for each top record in WriteRecord whether the current transaction goes to the
		/// bulk run.
		/// </summary>
		private readonly BulkModeSwitch _bulkMode;
		private readonly int _maxBulkOperations;
		private readonly CancellationToken _cancellation;

		private TransformDefinition _tfmDef;
		private ShopifyIOControllerAdapter _adapter;
		private ITransformAuditController _auditController;
		/// <summary>
		/// Line rows of the current transaction only; cleared by BeginTransaction so rows do not
		/// carry into the next transaction.
		/// </summary>
		private readonly List<Transaction> _lines = new List<Transaction>();
		/// <summary>
		/// Records held across all transactions until Complete.
		/// </summary>
		private readonly List<HeldFulfillment> _held = new List<HeldFulfillment>();
		/// <summary>
		/// Set from each top record and read by the Commit of that same transaction.
		/// </summary>
		private bool _bulk;

		public FulfillmentWriter( BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation )
		{
			_bulkMode = bulkMode;
			_maxBulkOperations = maxBulkOperations;
			_cancellation = cancellation;
		}
		public void InitClass( TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController )
		{
			_tfmDef = tfmDefinition;
			// The cast throws InvalidCastException for any other adapter type.
			_adapter = (ShopifyIOControllerAdapter)ioController;
			_auditController = auditController;
		}
		public void BeginTransaction() { _lines.Clear(); }
		public void WriteRecord( Transaction output )
		{
			// The top record only decides bulk mode here; Commit receives it again as the
			// transaction itself.
			if ( output.TransactionId == _tfmDef.TopRecordDefinition.RecordId ) { _bulk = _bulkMode.IsBulk( output ); return; }
			if ( output.TransactionId != LINE_ITEMS_VIEW ) { return; }

			// Duplicates are judged by reference on Data, so the same row written twice is kept
			// once, while two distinct rows with equal values are both kept.
			if ( !_lines.Any( line => ReferenceEquals( line.Data, output.Data ) ) ) { _lines.Add( output ); }
		}
		public void Commit( Transaction beingComitted, ConfigurationServices configurationServices ) { CommitInternal( beingComitted ); }
		public void WriteCachedRecords() { }
		public int RecordCount { get { return 0; } }
		public void MoveChild( string transactionId ) { }
		public void MoveNextRecord() { }
		public void MoveParent() { }
		/// <summary>
		/// Does nothing when nothing was held. Otherwise one FulfillmentBulkSetter run covers the
		/// records held by every transaction. It stops after a failure only when the audit error
		/// action is Stop.
		/// </summary>
		public void Complete()
		{
			if ( _held.Count == 0 ) { return; }

			new FulfillmentBulkSetter( new BulkOperationClient( _adapter ),
				new BulkRunSettings { MaxOperations = _maxBulkOperations, StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Stop,
					Progress = new BulkProgressLog( _tfmDef, _auditController ).Write },
				new BulkRecordReporter( _tfmDef, _auditController ), _cancellation ).Run( _held );
		}
		public void Abandon() { }

		private void CommitInternal( Transaction transaction )
		{
			// A cancelled run throws before the record is read or any call is made.
			_cancellation.ThrowIfCancellationRequested();

			// Read throws on a missing order id, a missing line id, an invalid quantity or notify
			// value, or origin fields given without a country code, so bad input fails before any
			// request is sent.
			FulfillmentRecord record = FulfillmentRecord.Read( transaction, _lines );

			// A bulk run holds the work back to the run that sets.
			if ( _bulk ) { _held.Add( new HeldFulfillment( record ) ); return; }

			// All fulfillment orders, with all their lines, are fetched before planning; the plan
			// may produce several requests for one record.
			List<FulfillmentRequest> requests = FulfillmentRequest.Plan( record, FulfillmentOrders( record ) );
			string fulfillmentGid = null;
			foreach ( FulfillmentRequest request in requests )
			{
				// Builds the error format for this call with "{0}" and "{1}" left in place, so a
				// second Format can fill in a newline and the error text. The first call reports
				// the order only; later calls also name the location and the fulfillment already
				// created.
				string perCall = fulfillmentGid == null ? string.Format( ShopifyRsrc.FULFILLMENT_ERROR, record.OrderId, "{0}", "{1}" )
					: string.Format( ShopifyRsrc.FULFILLMENT_ERROR_AFTER, record.OrderId, OrderGraphQlWriter.NumericId( request.LocationGid ), OrderGraphQlWriter.NumericId( fulfillmentGid ), "{0}", "{1}" );
				JObject response = Send( FULFILL, request.Variables, "fulfillmentCreate", perCall );
				// response is data.fulfillmentCreate; when it is absent, no userErrors check
				// applies and no id is taken.
				JArray userErrors = response?[ "userErrors" ] as JArray;
				if ( userErrors != null && userErrors.Count > 0 ) { throw new ShopifyGraphQLException( string.Format( perCall, Environment.NewLine, CustomerGraphQlWriter.Describe( userErrors ) ) ); }
				// More than one call means more than one fulfillment, and one id goes
				// back - the first; the rest are still on the store.
				fulfillmentGid = fulfillmentGid ?? (string)response?.SelectToken( "fulfillment.id" );
			}
			// With no requests, fulfillmentGid stays null, nothing is written back, and the insert
			// is still audited.
			WriteBack( record, fulfillmentGid );
			_auditController.OnInsert( _tfmDef.TransformId, transaction );
		}

		internal static void WriteBack( FulfillmentRecord record, string fulfillmentGid )
		{
			// When NumericId gives null, the id field is left unchanged; it is also left unchanged
			// when the transaction has no id field.
			string id = OrderGraphQlWriter.NumericId( fulfillmentGid );
			if ( id != null && record.Transaction.HasField( "id" ) ) { record.Transaction.SetFieldValue( "id", id, true ); }
		}

		// Every fulfillment order the order has, each with every line item it has.
		private List<JObject> FulfillmentOrders( FulfillmentRecord record )
		{
			// Same placeholder scheme as the fulfillment error: the order id is filled in now, and
			// the newline and error text are filled in by Send.
			string format = string.Format( ShopifyRsrc.FULFILLMENT_LOOKUP_ERROR, record.OrderId, "{0}", "{1}" );
			List<JObject> result = new List<JObject>();

			string cursor = null;
			do
			{
				// On the first pass cursor is null, so "after" is sent as null and the first page
				// is returned.
				JObject variables = new JObject { { "id", record.OrderGid }, { "after", cursor } };
				JObject page = Send( FULFILLMENT_ORDERS, variables, "order.fulfillmentOrders", format );
				// A null page means data.order.fulfillmentOrders was missing, which is reported as
				// order not found.
				if ( page == null ) { throw new ShopifyException( string.Format( ShopifyRsrc.TRANSACTION_ORDER_NOT_FOUND, record.OrderId ) ); }

				result.AddRange( page[ "nodes" ].OfType<JObject>() );
				// A missing hasNextPage counts as false, which ends the loop.
				cursor = ( (bool?)page.SelectToken( "pageInfo.hasNextPage" ) ).GetValueOrDefault() ? (string)page.SelectToken( "pageInfo.endCursor" ) : null;
			} while ( cursor != null );

			foreach ( JObject fulfillmentOrder in result )
			{
				// The nested array is extended in place, so each object in result ends up holding
				// all of its line items.
				JArray lines = (JArray)fulfillmentOrder.SelectToken( "lineItems.nodes" );
				string next = NextPage( fulfillmentOrder[ "lineItems" ] );
				while ( next != null )
				{
					JObject variables = new JObject { { "id", fulfillmentOrder[ "id" ] }, { "after", next } };
					JObject page = Send( FULFILLMENT_ORDER_LINES, variables, "fulfillmentOrder.lineItems", format );
					// A missing page adds nothing, and NextPage(null) returns null, which ends the
					// loop.
					foreach ( JToken line in page?[ "nodes" ] ?? new JArray() ) { lines.Add( line ); }
					next = NextPage( page );
				}
			}
			return result;
		}

		/// <summary>
		/// Returns endCursor only when hasNextPage is true; a null connection or a missing flag
		/// gives null.
		/// </summary>
		private static string NextPage( JToken connection ) => ( (bool?)connection?.SelectToken( "pageInfo.hasNextPage" ) ).GetValueOrDefault() ? (string)connection.SelectToken( "pageInfo.endCursor" ) : null;

		private JObject Send( string query, JObject variables, string path, string format )
		{
			JObject response;
			try
			{
				string body = new JObject { { "query", query }, { "variables", variables } }.ToString( Formatting.None );
				// Any failure while posting or parsing is rethrown with the caller's format and
				// the original exception kept as the inner exception.
				response = JObject.Parse( _adapter.PostGraphQL( body ) );
			}
			catch ( Exception ex ) { throw new ShopifyGraphQLException( string.Format( format, Environment.NewLine, ex.Message ), ex ); }

			// Errors reported in the body of a response that was received still throw, with their
			// descriptions joined into the message.
			if ( response[ "errors" ] is JArray errors && errors.Count > 0 ) { throw new ShopifyGraphQLException( string.Format( format, Environment.NewLine, CustomerGraphQlWriter.Describe( errors ) ) ); }

			// Returns null when the path is missing or does not lead to an object.
			return response.SelectToken( "data." + path ) as JObject;
		}
	}

	/// <summary>
	/// Parsed view of one fulfillment transaction: GIDs for the order, location and lines, plus the
	/// FulfillmentInput fields built from the top record.
	/// </summary>
	internal sealed class FulfillmentRecord
	{
		private static readonly char[] LIST_SEPARATORS = { '|' };

		private FulfillmentRecord( Transaction transaction ) { Transaction = transaction; }
		public Transaction Transaction { get; }
		public string OrderId { get; private set; }
		public string OrderGid { get; private set; }
		public string LocationGid { get; private set; }

		// Line item GID, numeric line id, quantity.
		public List<(string LineGid, string LineId, int? Quantity)> Lines { get; private set; }

		public JObject Input { get; private set; }
		public string Message { get; private set; }

		public static FulfillmentRecord Read( Transaction transaction, IEnumerable<Transaction> lineRows )
		{
			FulfillmentRecord record = new FulfillmentRecord( transaction ) { OrderId = Text( transaction, "order_id" ), Message = Text( transaction, "message" ) };
			// The order id is the only required field on the top record.
			if ( record.OrderId == null ) { throw new ShopifyException( string.Format( ShopifyRsrc.TRANSACTION_FIELD_REQUIRED, "Order Id" ) ); }
			record.OrderGid = ShopifyId.ConverttoGqlId( record.OrderId, "Order" ).ToString();

			string location = Text( transaction, "location_id" );
			// The location is optional and stays null when it is not given.
			record.LocationGid = location == null ? null : ShopifyId.ConverttoGqlId( location, "Location" ).ToString();

			record.Lines = new List<(string, string, int?)>();
			int position = 0;
			foreach ( Transaction row in lineRows )
			{
				// Position is 1-based and is used only to name the offending row in the error.
				position++;
				string lineId = Text( row, "id" );
				if ( lineId == null ) { throw new ShopifyException( string.Format( ShopifyRsrc.FULFILLMENT_LINE_ID_REQUIRED, position ) ); }

				int? quantity = Read<int>( row, "quantity", "Quantity" );
				string lineGid = ShopifyId.ConverttoGqlId( lineId, "LineItem" ).ToString();
				// The numeric id falls back to the raw id text when NumericId gives null.
				record.Lines.Add( (lineGid, OrderGraphQlWriter.NumericId( lineId ) ?? lineId, quantity) );
			}

			record.Input = new JObject();
			bool? notify = Read<bool>( transaction, "notify_customer", "Notify Customer" );
			if ( notify != null ) { record.Input.Add( "notifyCustomer", notify.Value ); }

			JObject tracking = new JObject();
			string company = Text( transaction, "tracking_company" );
			if ( company != null ) { tracking.Add( "company", company ); }
			// Pipe-separated lists, for example "123 | 456||" become ["123","456"], because empty
			// and blank entries are dropped.
			AddList( tracking, "numbers", Text( transaction, "tracking_numbers" ) );
			AddList( tracking, "urls", Text( transaction, "tracking_urls" ) );
			if ( tracking.HasValues ) { record.Input.Add( "trackingInfo", tracking ); }

			JObject origin = new JObject();
			// Reads origin_address1, origin_address2, origin_city and origin_zip into fields of
			// the same names.
			foreach ( string part in "address1 address2 city zip".Split( ' ' ) ) { AddText( origin, part, Text( transaction, "origin_" + part ) ); }
			AddText( origin, "provinceCode", Text( transaction, "origin_province_code" ) );
			// The country code is upper-cased, so "us" is sent as "US".
			AddText( origin, "countryCode", Text( transaction, "origin_country_code" )?.ToUpperInvariant() );
			if ( origin.HasValues )
			{
				// Any origin field makes the country code mandatory; with no origin fields at all,
				// originAddress is left out.
				if ( origin[ "countryCode" ] == null ) { throw new ShopifyException( string.Format( ShopifyRsrc.ORDER_FIELD_REQUIRED_WITH, "Origin Country Code", "the other Origin fields" ) ); }
				record.Input.Add( "originAddress", origin );
			}
			return record;
		}

		private static void AddText( JObject target, string name, string value ) { if ( value != null ) { target.Add( name, value ); } }
		private static void AddList( JObject target, string name, string raw )
		{
			// An empty raw string still adds the key, holding an empty array.
			if ( raw != null ) { target.Add( name, new JArray( raw.Split( LIST_SEPARATORS, StringSplitOptions.RemoveEmptyEntries ).Select( item => item.Trim() ).Where( item => item.Length > 0 ).ToArray() ) ); }
		}
		private static string Text( Transaction transaction, string fieldName ) => MetafieldsWriter.ReadText( transaction, fieldName );
		private static T? Read<T>( Transaction transaction, string fieldName, string displayName ) where T : struct
		{
			string raw = Text( transaction, fieldName );
			// A field that Text reports as null counts as unset, so the caller leaves it out.
			if ( raw == null ) { return null; }

			// A conversion failure is reported with the raw text and the display name.
			try { return transaction.GetValue<T>( fieldName ); }
			catch ( Exception ) { throw new ShopifyException( string.Format( ShopifyRsrc.ORDER_VALUE_INVALID, raw, displayName ) ); }
		}
	}
}
