using System.Collections.Generic;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// A staged-upload target, returned by the staged-uploads mutation and required by the bulk mutation.
	/// </summary>
	sealed class StagedUpload
	{
		/// <summary>
		/// Nothing is checked here. StagedUploadPath is kept apart from Parameters so callers need
		/// not search the list for the key.
		/// </summary>
		internal StagedUpload(string url, IReadOnlyList<KeyValuePair<string, string>> parameters, string stagedUploadPath)
		{
			Url = url; Parameters = parameters; StagedUploadPath = stagedUploadPath;
		}

		internal string Url { get; }
		internal IReadOnlyList<KeyValuePair<string, string>> Parameters { get; }
		/// <summary>
		/// The value of the target's "key" parameter, which the bulk mutation takes as its stagedUploadPath.
		/// </summary>
		internal string StagedUploadPath { get; }
	}
}
