using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// A bulk query result: the JSONL objects, the top level ones as Roots and the nested ones found
	/// through their __parentId.
	/// </summary>
	sealed class BulkQueryResult
	{
		const string PARENT_ID = "__parentId";

		readonly ILookup<string, JObject> _children;

		public BulkQueryResult(IReadOnlyList<JObject> objects)
		{
			Objects = objects;
			// Built once. ChildrenOf an id with no children, or an unknown id, yields an empty
			// sequence rather than throwing.
			_children = objects.Where(item => item[PARENT_ID] != null)
				.ToLookup(item => (string) item[PARENT_ID]);
		}

		internal IReadOnlyList<JObject> Objects { get; }
		internal IEnumerable<JObject> Roots => Objects.Where(item => item[PARENT_ID] == null);
		internal IEnumerable<JObject> ChildrenOf(string id) => _children[id];
	}
}
