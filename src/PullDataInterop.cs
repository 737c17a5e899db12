/*
 * Reads Shopify data as JSON for the import pipeline, choosing a GraphQL controller or the paged
 * REST adapter from the transform's options in Initialise. The base JSONReader then reads records
 * through the field and record caches, whose paths are replaced by GraphQL paths where the binding
 * defines them. GetValues lets the GraphQL binding adjust each record's values after the base
 * reader fills them. Initialise must run first, because it sets the system that the "website"
 * connector field is read from.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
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
		/// <summary>
		/// Transform option holding the GraphQL document; the reader uses it as its query text.
		/// </summary>
		private const string GRAPH_QUERY_OPT = "gqlmutation";
		/// <summary>
		/// Fetched only to read the shop's time zone for GraphQL timestamp handling.
		/// </summary>
		private const string SHOP_URL = "/admin/api/2026-10/shop.json";

		private SystemConnectorDTO _system;
		/// <summary>
		/// Stays null for REST reads, so GetValues leaves the values as the base reader filled
		/// them.
		/// </summary>
		private GraphQLFieldBinding _binding;

		public void Initialise(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system)
		{
			Trace.Initialise( system );
			Trace.Write("[transformDef = " + transformDef.TransformId + "], [testMode = " + testMode.ToString() + "], [system = " + system.SystemId + "]", "Initialise");

			// Used to record the system in battle for this import
			//
			this._system = system;

			// Get meta data and suppress connector fields (API option, gqlinitxpath)
			//
			TransformDefTransposer.TransposeRead(transformDef, "PullMetaData.xml", ConnectorFields);

			// GraphQL or REST: a graph query without a REST url, or with both and the API option
			//
			ShopifyIOControllerAdapter adapter = null;
			if (ShopifyReaderOptions.ReadsGraphQL(transformDef.Options.GetProperty("API"), transformDef.Options.GetProperty(GRAPH_QUERY_OPT), transformDef.Options.GetProperty("url")))
			{
				GraphQLReaderOptions options = CreateReaderOptions(transformDef, testMode, system);
				_binding = new GraphQLFieldBinding(options.Timestamps, options.ShopTimeZone);
				adapter = new ShopifyIOControllerAdapter(transformDef, null, testMode, system).CreateGraphQLController(transformDef, options);
			}

			// Set transform type
			//
			transformDef.TransformType = TransformTypes.ReadAndTransform;
			// TransformType is set just above so that this REST adapter takes its read path,
			// reading its options and pulling every page inside its constructor.
			if (adapter == null) adapter = new ShopifyIOControllerAdapter(transformDef, null, testMode, system);

			// Standard append to make a complete XML document
			//
			base.Initialise(transformDef, adapter, testMode);
		}

		// The GraphQL read the transform's options describe; the shop's time zone is read from shop.json when first needed
		//
		private static GraphQLReaderOptions CreateReaderOptions(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system)
		{
			// A missing or empty option gives no child page size; a non-numeric value makes
			// int.Parse throw.
			string childPageSize = transformDef.Options.GetProperty("gqlchildpagesize");
			var options = new GraphQLReaderOptions
			{
				GraphQuery = transformDef.Options.GetProperty(GRAPH_QUERY_OPT),
				PagingPath = transformDef.Options.GetProperty("gqlpageinfopath"),
				Parameters = Json<Dictionary<string, string>>(transformDef, "gqlvariables") ?? new Dictionary<string, string>(),
				Url = transformDef.Options.GetProperty("gqlurl"),
				FollowUpQueries = Json<Dictionary<string, GraphQLFollowUpQuery>>(transformDef, "gqlfollowups"),
				ChildPageSize = string.IsNullOrEmpty(childPageSize) ? null : int.Parse(childPageSize),
				Projections = Json<Dictionary<string, Dictionary<string, string>>>(transformDef, "gqlprojections"),
				Timestamps = ShopifyReaderOptions.Timestamps(transformDef.Options.GetProperty("Timestamps")),
				ShopTimeZone = new ShopTimeZone(() => ShopTimeZone.IanaIdFromShopDocument(new ShopifyClient(system, testMode).ProcessPullRequest(SHOP_URL)))
			};

			// The trimmed query and follow-ups replace the raw ones before the options are
			// returned, so the controller built in Initialise only ever sees the trimmed forms.
			GraphQLTrimmedRequest trimmed = GraphQLQueryTrimmer.Trim(transformDef, options.GraphQuery,
				transformDef.Options.GetProperty(GlobalResources.XML_ATTR_XML_READ_INIT_PATH_OPT), options.PagingPath, options.FollowUpQueries, options.Projections);
			options.GraphQuery = trimmed.Query;
			options.FollowUpQueries = trimmed.FollowUpQueries;
			return options;
		}

		/// <summary>
		/// An empty option yields null, which lets callers fall back with ??; malformed JSON makes
		/// JsonConvert throw.
		/// </summary>
		private static T Json<T>(TransformDefinition transformDef, string option) where T : class
		{
			string value = transformDef.Options.GetProperty(option);
			return string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<T>(value);
		}

		#region GraphQL field and record bindings

		/// <summary>
		/// The base reader fills values first; the binding then rewrites entries in the same array
		/// in place.
		/// </summary>
		public override void GetValues(TransformRecordDefinition recDef, string[] fieldIds, object[] values)
		{
			base.GetValues(recDef, fieldIds, values);
			_binding?.Apply(recDef, fieldIds, values);
		}

		protected override FieldCache CreateFieldCache(TransformRecordField fldDef)
		{
			FieldCache defaultCache = base.CreateFieldCache(fldDef);
			// Fields without a GraphQL path keep the JSON path the base reader chose.
			defaultCache.JPath = GraphQLFieldBinding.Path(fldDef) ?? defaultCache.JPath;
			return defaultCache;
		}

		protected override RecordCache CreateRecordCache(TransformRecordDefinition recDef)
		{
			RecordCache defaultCache = base.CreateRecordCache(recDef);
			defaultCache.JPath = GraphQLFieldBinding.RecordPath(recDef) ?? defaultCache.JPath;
			return defaultCache;
		}

		#endregion

		#region IConnectorReader Implementation

		/// <summary>
		/// Passed to TransposeRead in Initialise, so these fields are left out of the metadata and
		/// filled by ConnectorFieldValues instead.
		/// </summary>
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
			// Ids other than "website" are left untouched; the value comes from the system stored
			// by Initialise.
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
