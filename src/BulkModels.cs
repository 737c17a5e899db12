using Newtonsoft.Json.Linq;
using Pelrobex.Data.Model;
using System;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Whether bulkOperationRunMutation was accepted. A busy rejection means the service still has an
	/// operation in flight - the caller waits and tries again rather than failing the batch.
	/// </summary>
	sealed class BulkOperationStart
	{
		/// <summary>
		/// Private, so only the three factories below build one. A started operation has an Id. A
		/// busy or refused one has a null Id and a message, and only Busy sets IsBusy.
		/// </summary>
		BulkOperationStart(string id, bool busy, string error) { Id = id; IsBusy = busy; Error = error; }

		internal string Id { get; }
		internal bool IsBusy { get; }
		internal string Error { get; }

		internal static BulkOperationStart Started(string id) => new BulkOperationStart(id, false, null);
		internal static BulkOperationStart Busy(string message) => new BulkOperationStart(null, true, message);
		internal static BulkOperationStart Refused(string message) => new BulkOperationStart(null, false, message);
	}

	sealed class BulkOperationState
	{
		internal const string COMPLETED = "COMPLETED";

		/// <summary>
		/// IsFinished matches these case-sensitively. A status not listed here, or a null one,
		/// keeps the caller polling.
		/// </summary>
		private static readonly string[] FINAL = { "COMPLETED", "FAILED", "CANCELED", "EXPIRED" };

		internal BulkOperationState(string id, string status, string errorCode, string url, string partialDataUrl, long objectCount = 0)
		{
			Id = id; Status = status; ErrorCode = errorCode; Url = url; PartialDataUrl = partialDataUrl; ObjectCount = objectCount;
		}

		internal string Id { get; }
		internal string Status { get; }
		internal string ErrorCode { get; }
		internal string Url { get; }
		internal string PartialDataUrl { get; }
		/// <summary>
		/// Defaults to 0 when the caller does not pass a count.
		/// </summary>
		internal long ObjectCount { get; }
		/// <summary>
		/// Whether the status is a terminal one.
		/// </summary>
		internal bool IsFinished => Array.IndexOf(FINAL, Status) >= 0;

		/// <summary>
		/// A completed operation's result is at url; any other terminal state leaves only partialDataUrl.
		/// </summary>
		internal string ResultUrl => Status == COMPLETED ? Url : PartialDataUrl;
	}
}
