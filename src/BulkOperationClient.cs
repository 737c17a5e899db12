/*
 * Wraps the bulk operation GraphQL calls behind one Post helper, which sends a query and its
 * variables through the adapter and parses the reply into a JObject. A bulk mutation run goes
 * StageUpload, then Upload of the JSONL lines to the returned storage target, then RunMutation
 * with that target's StagedUploadPath, while a query run needs only RunQuery. Both starts go
 * through Start, which sorts the reply into a started, busy or refused BulkOperationStart. Get
 * then gives the state to poll until it is terminal, and ReadResults parses the JSONL at the
 * result URL.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Drives the Shopify Admin GraphQL Bulk Operation protocol: staging the variables upload, starting bulk
	/// mutations and queries, polling, cancelling and reading the JSONL results.
	/// Building the JSONL stays with the caller because the per-record field selections vary between releases.
	/// </summary>
	class BulkOperationClient
	{
		/// <summary>
		/// Asks for one storage target per input entry; StageUpload sends a single entry and reads
		/// only stagedTargets[0].
		/// </summary>
		private const string STAGE =
			"mutation stagedUploadsCreate($input: [StagedUploadInput!]!) {" +
			" stagedUploadsCreate(input: $input) {" +
			" stagedTargets { url parameters { name value } }" +
			" userErrors { field message }" +
			" } }";

		/// <summary>
		/// The userErrors code field is what Start compares with BUSY_CODES; clientIdentifier may
		/// be sent as null.
		/// </summary>
		private const string RUN_MUTATION =
			"mutation bulkOperationRunMutation($mutation: String!, $stagedUploadPath: String!, $clientIdentifier: String) {" +
			" bulkOperationRunMutation(mutation: $mutation, stagedUploadPath: $stagedUploadPath, clientIdentifier: $clientIdentifier) {" +
			" bulkOperation { id status }" +
			" userErrors { code field message }" +
			" } }";

		private const string RUN_QUERY =
			"mutation bulkOperationRunQuery($query: String!) {" +
			" bulkOperationRunQuery(query: $query) {" +
			" bulkOperation { id status }" +
			" userErrors { code field message }" +
			" } }";

		/// <summary>
		/// Get reads objectCount as text and parses it itself, falling back to 0.
		/// </summary>
		private const string GET =
			"query bulkOperation($id: ID!) {" +
			" bulkOperation(id: $id) { id status errorCode objectCount url partialDataUrl }" +
			" }";

		private const string CANCEL =
			"mutation bulkOperationCancel($id: ID!) {" +
			" bulkOperationCancel(id: $id) {" +
			" bulkOperation { id status }" +
			" userErrors { field message }" +
			" } }";

		/// <summary>
		/// Used both as the staged filename and as the filename of the file part in Upload.
		/// </summary>
		internal const string FILE_NAME = "bulk_op_vars.jsonl";

		/// <summary>
		/// The staged target parameter whose value becomes StagedUpload.StagedUploadPath.
		/// </summary>
		private const string STAGED_UPLOAD_PATH_PARAMETER = "key";

		/// <summary>The userErrors codes that mean another bulk operation is still running, so the start may be retried.</summary>
		private static readonly string[] BUSY_CODES = { "LIMIT_REACHED", "OPERATION_IN_PROGRESS" };

		private readonly ShopifyIOControllerAdapter _adapter;

		public BulkOperationClient(ShopifyIOControllerAdapter adapter) { _adapter = adapter; }

		#region Staging the upload

		// Holds both the staged storage target and the userErrors that refused it
		internal virtual StagedUpload StageUpload()
		{
			// A single BULK_MUTATION_VARIABLES target requested for POST, which matches the
			// multipart form that Upload later builds.
			JObject stage = Post(STAGE, new JObject
			{
				["input"] = new JArray(new JObject
				{
					["resource"] = "BULK_MUTATION_VARIABLES",
					["filename"] = FILE_NAME,
					["mimeType"] = "text/jsonl",
					["httpMethod"] = "POST"
				})
			});
			JObject target = stage.SelectToken("data.stagedUploadsCreate.stagedTargets[0]") as JObject;
			String userErrors = Messages(stage.SelectToken("data.stagedUploadsCreate.userErrors") as JArray);
			// A target that comes back beside a userErrors message still counts as a refusal.
			if (target == null || !String.IsNullOrEmpty(userErrors))
			{
				// With no userErrors text the compact reply becomes the message, so the cause
				// still reaches the exception.
				throw new ShopifyException(String.Format(ShopifyRsrc.BULK_STAGED_UPLOAD_ERROR,
					String.IsNullOrEmpty(userErrors) ? stage.ToString(Newtonsoft.Json.Formatting.None) : userErrors));
			}
			// Keeps the parameters in reply order, because Upload writes them back as form fields
			// ahead of the file part; a missing parameters array gives an empty list.
			var parameters = ((target["parameters"] as JArray) ?? new JArray())
				.Select(parameter => new KeyValuePair<string, string>((string) parameter["name"], (string) parameter["value"]))
				.ToList();
			// With no "key" parameter FirstOrDefault yields a default pair, so StagedUploadPath is
			// null.
			return new StagedUpload((string) target["url"], parameters,
				parameters.FirstOrDefault(parameter => parameter.Key == STAGED_UPLOAD_PATH_PARAMETER).Value);
		}

		// A multipart form: the file part carries the bulk operation input.
		internal virtual void Upload(StagedUpload target, IReadOnlyList<string> lines)
		{
			// A new GUID per call gives each body its own boundary.
			String boundary = "----IManBulk" + Guid.NewGuid().ToString("N");
			StringBuilder head = new StringBuilder();
			foreach (KeyValuePair<string, string> parameter in target.Parameters)
			{
				head.Append("--").Append(boundary).Append("\r\n")
					.Append("Content-Disposition: form-data; name=\"").Append(parameter.Key).Append("\"\r\n\r\n")
					.Append(parameter.Value).Append("\r\n");
			}
			// The file part comes after all the target's parameters.
			head.Append("--").Append(boundary).Append("\r\n")
				.Append("Content-Disposition: form-data; name=\"file\"; filename=\"").Append(FILE_NAME).Append("\"\r\n")
				.Append("Content-Type: text/jsonl\r\n\r\n");
			// The closing delimiter is the boundary with a trailing "--".
			String tail = "\r\n--" + boundary + "--\r\n";

			// Capacity is head, every line, one newline between each pair of lines, and tail; 3
			// lines of 10 characters add 30 + 2, and Math.Max keeps an empty list from subtracting
			// one.
			StringBuilder body = new StringBuilder(head.Length + lines.Sum(line => line.Length) + Math.Max(0, lines.Count - 1) + tail.Length);
			body.Append(head);
			// Lines are joined with "\n" and get no trailing newline, so an empty list leaves the
			// file part empty.
			for (int i = 0; i < lines.Count; i++)
				body.Append(i == 0 ? String.Empty : "\n").Append(lines[i]);
			body.Append(tail);

			_adapter.PostToStorage(target.Url, body.ToString(), "multipart/form-data; boundary=" + boundary);
		}

		#endregion

		#region Running the mutation

		internal virtual BulkOperationStart RunMutation(string mutation, string stagedUploadPath, string clientIdentifier)
		{
			return Start(Post(RUN_MUTATION, new JObject
			{
				["mutation"] = mutation,
				["stagedUploadPath"] = stagedUploadPath,
				["clientIdentifier"] = clientIdentifier
			}), "bulkOperationRunMutation");
		}

		internal virtual BulkOperationStart RunQuery(string query)
		{
			return Start(Post(RUN_QUERY, new JObject { ["query"] = query }), "bulkOperationRunQuery");
		}

		/// <summary>
		/// The reply is discarded; only a top level error thrown by Post reaches the caller.
		/// </summary>
		internal virtual void Cancel(string id)
		{
			Post(CANCEL, new JObject { ["id"] = id });
		}

		/// <summary>
		/// Reads a bulk operation's state for polling.
		/// </summary>
		internal virtual BulkOperationState Get(string id)
		{
			JObject reply = Post(GET, new JObject { ["id"] = id });
			JObject operation = reply.SelectToken("data.bulkOperation") as JObject;
			// A reply without a bulkOperation object throws instead of yielding a state with no
			// status.
			if (operation == null)
			{
				throw new ShopifyException(String.Format(ShopifyRsrc.BULK_OPERATION_ERROR,
					reply.ToString(Newtonsoft.Json.Formatting.None)));
			}
			// objectCount falls back to 0 when it is absent or not a whole number.
			return new BulkOperationState(
				(string) operation["id"], (string) operation["status"], (string) operation["errorCode"],
				(string) operation["url"], (string) operation["partialDataUrl"],
				Int64.TryParse((string) operation["objectCount"], out long count) ? count : 0);
		}

		/// <summary>
		/// The result is streamed as JSONL rather than returned as one array.
		/// </summary>
		internal virtual IEnumerable<JObject> ReadResults(string url)
		{
			// Runs only once enumeration begins, since this is an iterator; a null download is
			// treated as empty and yields nothing.
			String text = _adapter.GetFromStorage(url) ?? String.Empty;
			foreach (String line in text.Split('\n'))
			{
				// Blank lines, including the one after a final newline, are skipped.
				if (!String.IsNullOrWhiteSpace(line))
					yield return JObject.Parse(line);
			}
		}

		#endregion

		#region Reading the reply

		private static BulkOperationStart Start(JObject reply, string mutationName)
		{
			// A returned id wins even when userErrors are also present.
			JArray userErrors = reply.SelectToken("data." + mutationName + ".userErrors") as JArray;
			String id = (string) reply.SelectToken("data." + mutationName + ".bulkOperation.id");
			if (!String.IsNullOrEmpty(id))
				return BulkOperationStart.Started(id);
			// Busy only when every userError has a busy code: LIMIT_REACHED alone is busy, while
			// LIMIT_REACHED plus any other code is refused.
			if (userErrors != null && userErrors.Count > 0 && userErrors.All(error => BUSY_CODES.Contains((string) error["code"])))
				return BulkOperationStart.Busy(Messages(userErrors));
			// Top level errors, which Post lets through when data is also present, take precedence
			// over userErrors.
			String message = reply["errors"] is JArray errors
				? String.Join("; ", errors.Select(error => (String) error["message"]))
				: Messages(userErrors);
			return BulkOperationStart.Refused(String.IsNullOrEmpty(message)
				? reply.ToString(Newtonsoft.Json.Formatting.None)
				: message);
		}

		/// <summary>
		/// A reply carrying errors with no data is treated as a top level failure.
		/// </summary>
		private JObject Post(string query, JObject variables)
		{
			String reply = _adapter.PostGraphQL(new JObject { ["query"] = query, ["variables"] = variables }
				.ToString(Newtonsoft.Json.Formatting.None));
			JObject document = JObject.Parse(reply);
			JArray errors = document["errors"] as JArray;
			// Errors beside non-null data are returned so that Start can report them.
			if (errors != null && errors.Count > 0 && document["data"] == null)
				throw new ShopifyGraphQLException(String.Join("; ", errors.Select(error => (String) error["message"])));
			return document;
		}

		/// <summary>
		/// Null gives null and an empty array gives an empty string; callers test both with
		/// IsNullOrEmpty.
		/// </summary>
		private static string Messages(JArray userErrors) => userErrors == null ? null : String.Join("; ", userErrors.Select(error => (String) error["message"]));

		#endregion
	}
}
