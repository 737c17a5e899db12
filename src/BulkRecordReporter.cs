/*
 * Turns per-record bulk outcomes into audit calls: Applied records an update or an insert, while
 * Failed and NotSent both log an error entry, but only Failed adds to the failure count. Finish
 * throws when any record failed and the transform's error action is Stop, so the check covers
 * everything reported before it.
 */
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model;
using Pelrobex.Resources;
using System;
using System.Collections.Generic;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Reports the outcome of each bulk result line against its source record in the transform audit.
	/// </summary>
	sealed class BulkRecordReporter
	{
		const string RESULT_CODE = "ShopifyBulk";

		readonly TransformDefinition _tfmDef;
		readonly ITransformAuditController _auditController;
		/// <summary>
		/// Counts Failed calls only.
		/// </summary>
		int _failures;

		public BulkRecordReporter(TransformDefinition tfmDef, ITransformAuditController auditController)
		{
			_tfmDef = tfmDef; _auditController = auditController;
		}

		internal void Applied(Transaction record, bool updated)
		{
			if (updated) _auditController.OnUpdate(_tfmDef.TransformId, record);
			else _auditController.OnInsert(_tfmDef.TransformId, record);
		}

		internal void Failed(Transaction record, string message)
		{
			_failures++;
			this.Log(record, message);
		}

		/// <summary>
		/// Logged like a failure but not counted, so it never makes Finish throw.
		/// </summary>
		internal void NotSent(Transaction record, string message) => this.Log(record, message);

		void Log(Transaction record, string message) =>
			_auditController.OnError(_tfmDef.TransformId, new List<ErrorEntry> { new ErrorEntry { ErrorReason = message, ResultCode = RESULT_CODE } }, record);

		internal void Finish()
		{
			// Any other error action lets the run finish despite failures.
			if (_failures > 0 && _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Stop)
				throw new ShopifyException(String.Format(ShopifyRsrc.BULK_RUN_FAILED, _failures));
		}
	}
}
