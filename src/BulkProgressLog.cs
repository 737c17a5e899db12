/*
 * BulkProgressLog appends each message to the transform's audit log as an entry with a fixed
 * result code, holding a lock so concurrent callers write one at a time. BulkOperationProgress
 * formats the waiting, started, running and finished messages of a single bulk operation and
 * passes them to the settings' Progress callback. Waiting and Running are throttled by Due, while
 * Started and Finished always report. Started restarts the clock, so later elapsed times count
 * from the operation's start, not from the first attempt.
 */
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Writes bulk progress messages to the transform's audit log.
	/// </summary>
	sealed class BulkProgressLog
	{
		/// <summary>
		/// Fixed result code put on every progress entry.
		/// </summary>
		const string RESULT_CODE = "-1";

		readonly string _transformId;
		readonly ITransformAuditController _auditController;
		readonly object _lock = new object();

		public BulkProgressLog(TransformDefinition tfmDef, ITransformAuditController auditController)
		{
			_transformId = tfmDef.TransformId;
			_auditController = auditController;
		}

		internal void Write(string message)
		{
			lock (_lock)
			{
				_auditController.WriteAuditLog(_transformId, new ErrorEntry
				{
					ResultCode = RESULT_CODE,
					ErrorReason = message
				});
			}
		}
	}

	/// <summary>
	/// The progress messages for one bulk operation, throttled to the settings' progress interval.
	/// </summary>
	sealed class BulkOperationProgress
	{
		/// <summary>
		/// The first field of the document, which names the operation in the progress messages.
		/// </summary>
		static readonly Regex FIRST_FIELD = new Regex(@"\{\s*(\w+)");

		readonly BulkRunSettings _settings;
		/// <summary>
		/// Starts at construction, so Waiting measures time since the first start attempt until
		/// Started restarts it.
		/// </summary>
		readonly Stopwatch _elapsed = Stopwatch.StartNew();
		readonly String _name;
		readonly Int32 _file;
		/// <summary>
		/// ForQuery passes zeros here, and a zero file count is what marks a query.
		/// </summary>
		readonly Int32 _files;
		readonly Int32 _lines;
		TimeSpan _reported;
		/// <summary>
		/// Set by Started; null in any message sent before it.
		/// </summary>
		String _id;

		BulkOperationProgress(BulkRunSettings settings, String document, Int32 file, Int32 files, Int32 lines)
		{
			_settings = settings;
			// The name is the first word after the first opening brace, e.g. "{ products { edges"
			// gives products; with no match it is empty.
			Match first = FIRST_FIELD.Match(document ?? String.Empty);
			_name = first != null && first.Success ? first.Groups[1].Value : String.Empty;
			_file = file;
			_files = files;
			_lines = lines;
		}

		internal static BulkOperationProgress ForFile(BulkRunSettings settings, String mutation, Int32 file, Int32 files, Int32 lines) =>
			new BulkOperationProgress(settings, mutation, file, files, lines);

		internal static BulkOperationProgress ForQuery(BulkRunSettings settings, String query) =>
			new BulkOperationProgress(settings, query, 0, 0, 0);

		Boolean IsQuery => _files == 0;

		#region Reporting

		internal void Waiting()
		{
			if (!Due())
				return;
			_settings.Progress(IsQuery
				? String.Format(ShopifyRsrc.BULK_QUERY_PROGRESS_WAITING, _name, Elapsed())
				: String.Format(ShopifyRsrc.BULK_PROGRESS_WAITING, _name, _file, _files, Elapsed()));
		}

		internal void Started(String id)
		{
			_id = id;
			_elapsed.Restart();
			// With _reported at zero on a restarted clock, a Running call within ProgressInterval
			// of the start is suppressed.
			_reported = TimeSpan.Zero;
			_settings.Progress(IsQuery
				? String.Format(ShopifyRsrc.BULK_QUERY_PROGRESS_STARTED, _name, _id)
				: String.Format(ShopifyRsrc.BULK_PROGRESS_STARTED, _name, _file, _files, _id, _lines));
		}

		internal void Running(BulkOperationState state)
		{
			if (!Due())
				return;
			_settings.Progress(IsQuery
				? String.Format(ShopifyRsrc.BULK_QUERY_PROGRESS_RUNNING, _name, _id, state.Status, state.ObjectCount, Elapsed())
				: String.Format(ShopifyRsrc.BULK_PROGRESS_RUNNING, _name, _file, _files, _id, state.Status, state.ObjectCount, _lines, Elapsed()));
		}

		internal void Finished(BulkOperationState state)
		{
			_settings.Progress(IsQuery
				? String.Format(ShopifyRsrc.BULK_QUERY_PROGRESS_FINISHED, _name, _id, state.Status, state.ObjectCount, Elapsed())
				: String.Format(ShopifyRsrc.BULK_PROGRESS_FINISHED, _name, _file, _files, _id, state.Status, state.ObjectCount, _lines, Elapsed()));
		}

		#endregion

		/// <summary>
		/// Reports once at least ProgressInterval has passed since the last report, then moves the
		/// mark; with 30 seconds, calls at 10s, 29s and 31s report only at 31s, and the next is due
		/// from 61s.
		/// </summary>
		Boolean Due()
		{
			TimeSpan now = _elapsed.Elapsed;
			if (now - _reported < _settings.ProgressInterval)
				return false;
			_reported = now;
			return true;
		}

		String Elapsed()
		{
			TimeSpan span = _elapsed.Elapsed;
			// Whole total hours, then minutes and seconds from the span: 1 h 5 min 7 s prints
			// 1:05:07, and 26 hours print 26:00:00.
			return String.Format("{0}:{1:mm\\:ss}", (Int32) span.TotalHours, span);
		}
	}
}
