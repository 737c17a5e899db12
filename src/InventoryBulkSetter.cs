using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;

using Pelrobex.Data.Transform;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
	/**
	 * Applies inventory quantities through a bulk mutation, in rounds.
	 *
	 * Rows missing their quantity, an item, a location, a quantity or a compare quantity fail before
	 * anything is sent. A round holds at most one row per item and location; rows of the same item and
	 * location go into later rounds. Each line of a round carries at most MAX_ROWS_PER_LINE rows sharing
	 * one name, reason and reference document. Once cancelled, or after a failure when the settings say
	 * to stop, the remaining rounds are not sent. Every row is reported at the end.
	 */
	sealed class InventoryBulkSetter
	{
		internal const int MAX_ROWS_PER_LINE = 250;

		const string INVENTORY_ITEM_ID = "inventoryItemId";
		const string LOCATION_ID = "locationId";
		const string QUANTITY = "quantity";
		const string CHANGE_FROM_QUANTITY = "changeFromQuantity";

		readonly string _mutation;
		readonly BulkMutationRunner _runner;
		readonly BulkRunSettings _settings;
		readonly BulkRecordReporter _reporter;
		readonly CancellationToken _cancellation;

		public InventoryBulkSetter(string mutation, BulkOperationClient client, BulkRunSettings settings, BulkRecordReporter reporter, CancellationToken cancellation)
		{
			_mutation = mutation;
			_runner = new BulkMutationRunner(client, settings);
			_settings = settings;
			_reporter = reporter;
			_cancellation = cancellation;
		}

		/**
		 * Rows are sent in the order they arrive.
		 */
		internal void Run(IReadOnlyList<InventoryRow> rows)
		{
			var sendable = new List<InventoryRow>();
			foreach (var row in rows)
			{
				if (row.Quantity == null)
				{
					row.Fail(ShopifyRsrc.BULK_INVENTORY_ROWS_UNMATCHED);
				}
				else if (new[] { INVENTORY_ITEM_ID, LOCATION_ID, QUANTITY }.Any(field => IsBlank(row.Quantity[field])))
				{
					row.Fail(ShopifyRsrc.BULK_INVENTORY_ROW_INCOMPLETE);
				}
				else if (row.Quantity.Property(CHANGE_FROM_QUANTITY) == null)
				{
					row.Fail(ShopifyRsrc.INVENTORY_COMPARE_REQUIRED);
				}
				else
				{
					sendable.Add(row);
				}
			}
			// Only rows that passed the checks above are put into rounds. Rows already failed stay
			// out of every round but are still reported below.
			var rounds = Rounds(sendable);
			for (var r = 0; r < rounds.Count; r++)
			{
				// This is checked before every round, including the first. It looks at all rows,
				// so with StopAfterFailure set, a row failed during the checks above stops
				// everything from being sent.
				var stopped = StopReason(rows);
				if (stopped != null)
				{
					foreach (var row in rounds.Skip(r).SelectMany(round => round))
					{
						row.NotSend(stopped);
					}
					break;
				}
				var resend = Send(rounds[r]);
				if (resend.Count > 0)
				{
					// Rows to resend become the very next round, ahead of later rows for the same
					// item and location. The loop bound re-reads rounds.Count, so the inserted
					// round is reached.
					rounds.Insert(r + 1, resend);
				}
			}
			// Every input row is reported, in input order, whatever its outcome.
			foreach (var row in rows)
			{
				Report(row);
			}
			// When cancelled this throws after reporting, so Finish is not called.
			_cancellation.ThrowIfCancellationRequested();
			_reporter.Finish();
		}

		List<InventoryRow> Send(List<InventoryRow> rows)
		{
			// Each line holds up to MAX_ROWS_PER_LINE rows with equal name, reason and reference
			// document. The chunk array becomes the line's Owner, in the same order as its
			// quantities.
			var lines = rows.GroupBy(row => (row.Name, row.Reason, row.ReferenceDocumentUri)).SelectMany(group => ListChunk.Chunk(group, MAX_ROWS_PER_LINE)).Select(chunk => new BulkLine(Variables(chunk), chunk)).ToList();
			// This is the ceiling of lines over MaxOperations, at least 1. For example, 7 lines
			// with MaxOperations 3 gives (7 + 2) / 3 = 3. MaxOperations must be above zero.
			_settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
			_runner.Run(_mutation, lines, _cancellation);
			var resend = new List<InventoryRow>();
			foreach (var line in lines)
			{
				var settling = (InventoryRow[])line.Owner;
				if (line.Outcome == BulkLineOutcome.Applied)
				{
					Array.ForEach(settling, row => row.Apply());
				}
				else if (line.Outcome == BulkLineOutcome.NotSent)
				{
					Array.ForEach(settling, row => row.NotSend(line.Message));
				}
				else if (line.Outcome == BulkLineOutcome.Rejected && line.UserErrors != null && line.UserErrors.Count > 0)
				{
					// Errors are attributed to the rows they name; errors naming no row fail every row
					// without its own error, and rows with no error at all are sent again in the next round.
					var attribution = InventoryRowErrors.Of(line.UserErrors, settling.Length);
					for (var i = 0; i < settling.Length; i++)
					{
						// Error indices are positions within this line's quantities array, which
						// follows the order of settling.
						if (attribution.ByRow.TryGetValue(i, out var messages))
						{
							settling[i].Fail(string.Join("; ", messages));
						}
						else if (attribution.Unattributed.Count > 0)
						{
							settling[i].Fail(string.Join("; ", attribution.Unattributed));
						}
						else
						{
							resend.Add(settling[i]);
						}
					}
				}
				else
				{
					// Any other outcome fails every row of the line with the line's own message.
					Array.ForEach(settling, row => row.Fail(line.Message));
				}
			}
			return resend;
		}

		string StopReason(IReadOnlyList<InventoryRow> rows)
		{
			if (_cancellation.IsCancellationRequested)
			{
				return ShopifyRsrc.BULK_LINE_CANCELLED;
			}
			// The count includes rows failed by the checks in Run, not only rows failed by a sent
			// round.
			return _settings.StopAfterFailure && rows.Any(row => row.Outcome == InventoryRowOutcome.Failed) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
		}

		void Report(InventoryRow row)
		{
			switch (row.Outcome)
			{
				case InventoryRowOutcome.Applied: _reporter.Applied(row.Record, true); break;
				case InventoryRowOutcome.Failed: _reporter.Failed(row.Record, row.Message); break;
				default: _reporter.NotSent(row.Record, row.Message); break;
			}
		}

		/** Splits the rows into rounds holding at most one row per item and location, in arrival order. */
		static List<List<InventoryRow>> Rounds(IEnumerable<InventoryRow> rows)
		{
			var nextRound = new Dictionary<string, int>();
			var rounds = new List<List<InventoryRow>>();
			foreach (var row in rows)
			{
				// Rows count as the same pair when their item and location strings joined by "@"
				// are equal.
				var itemLocation = (string)row.Quantity[INVENTORY_ITEM_ID] + "@" + (string)row.Quantity[LOCATION_ID];
				// A new key leaves round at 0. A key's next round is never beyond rounds.Count, so
				// at most one new round is added per row. For example, rows A, A, B go to rounds
				// 0, 1, 0.
				nextRound.TryGetValue(itemLocation, out var round);
				nextRound[itemLocation] = round + 1;
				if (round == rounds.Count)
				{
					rounds.Add(new List<InventoryRow>());
				}
				rounds[round].Add(row);
			}
			return rounds;
		}

		/** One chunk's variables: the set's constants once, every row's leaf objects in the quantities list. */
		static JObject Variables(InventoryRow[] rows)
		{
			// All rows in a chunk share name, reason and reference document, and a chunk is never
			// empty, so the first row stands for all of them.
			var input = rows[0];
			var data = new JObject();
			Set(data, "name", input.Name);
			Set(data, "reason", input.Reason);
			Set(data, "referenceDocumentUri", input.ReferenceDocumentUri);
			// Clones are added so that building the request never alters a row's own Quantity
			// object.
			data["quantities"] = new JArray(rows.Select(row => row.Quantity.DeepClone()));
			// Every line gets a fresh idempotency key, so a row resent in a later round is sent
			// under a new key.
			return new JObject { ["data"] = data, ["idempotencyKey"] = Guid.NewGuid().ToString() };
		}

		static void Set(JObject data, string property, string value)
		{
			// A null value is left out of the data, while an empty string is still sent.
			if (value != null)
			{
				data[property] = value;
			}
		}

		/// <summary>
		/// Blank means missing, JSON null, or a string of only whitespace. A numeric 0 is not
		/// blank.
		/// </summary>
		static bool IsBlank(JToken value) => value == null || value.Type == JTokenType.Null || value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)value);
	}
}
