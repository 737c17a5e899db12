/*
 * Keeps one last-download time per transform and import type as a row in the LOOKUP table,
 * identified by LOOKUPID "SHOPIFY" and a key built by LookupKey. CreateLookup must run before
 * UpdateLookup, which throws when the row is absent. ReadLookup returns an empty string until a
 * time has been written. Every method first calls LookupExists, which opens its own connection to
 * run the select.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;

namespace Pelrobex.Connectors.Shopify
{
	/*********************************************************************
	' LookupHelper
	' -------------
	' Used to store last run date and time of outbound connector. The
	' returned date and time is used as a reference to the last time this
	' import task ran downloading data from the Shopify instance. Managed
	' via. the LOOKUP table within the default iManaging database schema/
	*********************************************************************/
	internal class LookupHelper
	{
		const string LOOKUP_ID = "SHOPIFY";
		const string LOOKUP_DESCRIPTION = "Logs the last date and time this connector downloaded from Shopify.";
		const string LOOKUP_SELECT = "SELECT * FROM LOOKUP WHERE LOOKUPID = '{0}' AND LKUPKEY = '{1}'";
		/// <summary>
		/// Fills the first four columns by position (id, key, result, description) and sets each
		/// remaining column to an empty string.
		/// </summary>
		const string LOOKUP_INSERT = "INSERT INTO LOOKUP VALUES ('{0}', '{1}', '{2}', '{3}', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '')";
		const string LOOKUP_DELETE = "DELETE FROM LOOKUP WHERE LOOKUPID = '{0}' AND LKUPKEY = '{1}'";
		const string LOOKUP_UPDATE = "UPDATE LOOKUP SET LKUPRESULT = '{0}' WHERE LOOKUPID = '{1}' AND LKUPKEY = '{2}'";

		public static void CreateLookup( TransformDefinition transformDef )
		{
			if( LookupExists( transformDef)) return;
			// The result column starts empty, so ReadLookup returns "" until the first
			// UpdateLookup, and readers then start from DateTime.MinValue.
			string sqlInsert = string.Format(LOOKUP_INSERT, LOOKUP_ID, SqlText( LookupKey( transformDef ) ), string.Empty, LOOKUP_DESCRIPTION );
			PelrobexDataUtils.ExecuteCommand(sqlInsert);
		}

		public static void UpdateLookup(TransformDefinition transformDef, DateTime time)
		{
			if ( ! LookupExists( transformDef ) ) throw new InvalidOperationException(string.Format(ShopifyRsrc.EXCEPTION_CANNOT_UPDATE_LOOKUP, transformDef.HashCode ));
			// "Z" is not a format specifier and is copied literally, and the value is not
			// converted, so callers pass UTC (the adapter passes DateTime.UtcNow).
			string sqlUpdate = string.Format( LOOKUP_UPDATE, time.ToString( "yyyy-MM-dd HH:mm:ssZ" ), LOOKUP_ID, SqlText( LookupKey(transformDef) ) );
			PelrobexDataUtils.ExecuteCommand(sqlUpdate);
		}

		public static string ReadLookup(TransformDefinition transformDef)
		{
			if ( ! LookupExists( transformDef )) return string.Empty;
			var pelrobexDataUtils = new PelrobexDataUtils();

			string sqlSelect = string.Format( LOOKUP_SELECT, LOOKUP_ID, SqlText( LookupKey(transformDef) ));

			using (var sqlConnection = pelrobexDataUtils.IntegrationManagerDatabase())
			{
				var table = new DataTable();
				new SqlDataAdapter(sqlSelect, sqlConnection).Fill(table);
				// Rows[0] relies on the LookupExists check above; if several rows share the key,
				// the first one wins.
				return table.Rows[0]["LKUPRESULT"].ToString().Trim();
			}
		}

		public static void DeleteLookup(TransformDefinition transformDef)
		{
			if (! LookupExists( transformDef)) return;

			string sqlDelete = string.Format(LOOKUP_DELETE, LOOKUP_ID, SqlText( LookupKey(transformDef) ));
			PelrobexDataUtils.ExecuteCommand(sqlDelete);
		}

		public static bool LookupExists(TransformDefinition transformDef)
		{
			var pelrobexDataUtils = new PelrobexDataUtils();

			string sqlSelect = string.Format(LOOKUP_SELECT, LOOKUP_ID, SqlText( LookupKey(transformDef) ));

			using (var sqlConnection = pelrobexDataUtils.IntegrationManagerDatabase())
			{
				var table = new DataTable();
				new SqlDataAdapter(sqlSelect, sqlConnection).Fill(table);

				return table.Rows.Count > 0;
			}
		}

		public static string LookupKey( TransformDefinition transformDef )
		{
			string importType = transformDef.Options.GetProperty( GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT );
			// For example, HashCode "A1" and import type "Orders" give "A1-Orders", so each import
			// type of one transform keeps its own time.
			return string.Format( "{0}-{1}", transformDef.HashCode, importType );
		}

		private static string SqlText( string value )
		{
			// Doubling single quotes keeps the value inside the quoted SQL literal; null passes
			// through and string.Format renders it as empty.
			return value == null ? null : value.Replace( "'", "''" );
		}


	}
}
