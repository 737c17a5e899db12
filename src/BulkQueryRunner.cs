using Pelrobex.Data.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Runs one bulk query from its start to the point its result may be read.
	///
	/// The result URL is read only once the bulk operation is in a terminal state.
	/// </summary>
	sealed class BulkQueryRunner
	{
		readonly BulkOperationClient _client;
		readonly BulkRunSettings _settings;

		public BulkQueryRunner(BulkOperationClient client, BulkRunSettings settings)
		{
			_client = client; _settings = settings;
		}

		internal BulkQueryResult Run(string query, CancellationToken cancellation)
		{
			var progress = BulkOperationProgress.ForQuery(_settings, query);
			String id = Start(query, progress, cancellation);
			progress.Started(id);

			// Read once before the loop, so an operation that is already terminal skips polling.
			BulkOperationState state = _client.Get(id);
			for (int poll = 0; !state.IsFinished; poll++)
			{
				progress.Running(state);
				// The operation is cancelled on the service before throwing, so it does not stay
				// in flight and make the next start come back busy.
				if (cancellation.IsCancellationRequested)
				{
					_client.Cancel(id);
					cancellation.ThrowIfCancellationRequested();
				}
				_settings.Wait(_settings.PollDelay(poll), cancellation);
				state = _client.Get(id);
			}
			progress.Finished(state);

			// FAILED, CANCELED and EXPIRED all throw here. The error code is appended in
			// parentheses only when present.
			if (state.Status != BulkOperationState.COMPLETED)
				throw new ShopifyException(String.Format(ShopifyRsrc.BULK_QUERY_FAILED, state.Id, state.Status,
					String.IsNullOrEmpty(state.ErrorCode) ? String.Empty : " (" + state.ErrorCode + ")"));

			// A completed operation without a url gives an empty result instead of a download.
			return new BulkQueryResult(String.IsNullOrEmpty(state.Url) ? new List<Newtonsoft.Json.Linq.JObject>() : _client.ReadResults(state.Url).ToList());
		}

		/// <summary>
		/// Polls through busy refusals rather than failing the batch.
		/// </summary>
		string Start(string query, BulkOperationProgress progress, CancellationToken cancellation)
		{
			for (int attempt = 0; ; attempt++)
			{
				BulkOperationStart start;
				start = _client.RunQuery(query);
				if (start.Id != null)
				{
					return start.Id;
				}
				if (!start.IsBusy)
				{
					throw new ShopifyException(String.Format(ShopifyRsrc.BULK_OPERATION_START_ERROR, start.Error));
				}
				progress.Waiting();
				_settings.Wait(_settings.PollDelay(attempt), cancellation);
				// Checked after the wait, so a cancel during the wait stops before another start
				// attempt.
				cancellation.ThrowIfCancellationRequested();
			}
		}
	}
}
