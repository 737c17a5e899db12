using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Resources.Modules;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Shopify prices a GraphQL query as if every connection were read in full: the
    /// requested node count multiplied out through each level of nesting.
    /// <para>
    /// This class keeps only the selections a load reads and, for a paged feed, narrows
    /// the top connection's page size so the estimated cost stays within
    /// <see cref="MAX_QUERY_COST"/>.
    /// </para>
    /// </summary>
    internal static class GraphQLQueryTrimmer
    {
        /// <summary>The cost ceiling a trimmed query is sized against.</summary>
        internal const int MAX_QUERY_COST = 1000;

        /// <summary>
        /// Every absolute path handed in must begin here, since both pruning and the served check
        /// start at this level.
        /// </summary>
        private const string DATA_ROOT = "/data";
        private const string PAGE_INFO = "pageInfo";
        private const string ID = "id";
        private const string TYPENAME = "__typename";

        /// <summary>
        /// The page size assumed when a <c>first</c> or <c>last</c> argument is a variable.
        /// </summary>
        private const int VARIABLE_PAGE_SIZE = 250;

        private static readonly Regex _predicate = new Regex(@"\[[^\]]*\]", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 keeps the "first:" prefix and its spacing, so a rewrite touches only the number.
        /// </summary>
        private static readonly Regex _firstLiteral = new Regex(@"(\bfirst\s*:\s*)(\d+)", RegexOptions.Compiled);
        /// <summary>
        /// A $variable is captured with its sign, so it fails to parse as a number and is priced as
        /// a variable.
        /// </summary>
        private static readonly Regex _pageArgument = new Regex(@"\b(?:first|last)\s*:\s*(\$?\w+)", RegexOptions.Compiled);

        /// <summary>
        /// The fields and records this load reads, taken from the binding of each field and
        /// record of the transform, trimmed out of the query and its follow-up queries.
        /// </summary>
        public static GraphQLTrimmedRequest Trim(
            TransformDefinition tfmDef,
            string query,
            string initPath,
            string pagingPath,
            Dictionary<string, GraphQLFollowUpQuery> followUpQueries,
            Dictionary<string, Dictionary<string, string>> projections)
        {
            var fields = new HashSet<string>(StringComparer.Ordinal);
            var records = new HashSet<string>(StringComparer.Ordinal);

            TransformRecordDefinition topRecord = tfmDef.TopRecordDefinition;
            // The top record sits at the initial path joined with its own record path, and every
            // child path resolves from there.
            Collect(topRecord, Combine(Normalise(initPath), RecordPath(topRecord)), fields, records);

            // Only field paths are projected back; record paths stay as collected.
            HashSet<string> downloaded = ProjectBack(fields, projections);

            return new GraphQLTrimmedRequest
            {
                Query = Trim(query, downloaded, records, pagingPath),
                FollowUpQueries = TrimFollowUps(followUpQueries, downloaded, records),
            };
        }

        /// <summary>
        /// Keeps, inside each level of <c>data</c>, only the fields and connections the
        /// given paths need, and returns the rendered query.
        /// <para>
        /// Paths are absolute - "/data/orders/lineItems". A pageInfo is kept alongside any
        /// other kept selection at its level. Fails when a required path is not selected.
        /// </para>
        /// </summary>
        internal static string Trim(
            string query,
            ICollection<string> fields,
            ICollection<string> records,
            string pagingPath)
        {
            GraphQLDocument document = GraphQLDocument.Parse(query);
            var required = new RequiredPaths(fields, records);
            List<GraphQLSelection> selections = Prune(document.Selections, DATA_ROOT, required);

            // Checked against the pruned tree, so a path that pruning dropped counts as missing
            // too.
            var served = new HashSet<string>(StringComparer.Ordinal);
            CollectServed(selections, DATA_ROOT, served);

            var missing = required.All.Where(path => !served.Contains(path))
                                      .OrderBy(path => path, StringComparer.Ordinal)
                                      .ToList();
            // Missing paths are listed in ordinal order, so the message is the same for the same
            // inputs.
            if (missing.Count > 0)
            {
                throw new ShopifyException(
                    string.Format(ShopifyRsrc.GQL_TRIM_PATH_NOT_SELECTED, string.Join(", ", missing)));
            }

            // Sizing runs after pruning, so the cost counts only kept selections. The connection
            // is the parent of the paging path.
            if (!string.IsNullOrEmpty(pagingPath))
            {
                SizeTopConnection(selections, Parent(Normalise(pagingPath)));
            }

            return new GraphQLDocument(document.Header, selections).Render();
        }

        /// <summary>
        /// Shopify estimates a selection from its declared page size: a connection costs its
        /// <c>first</c> argument times what each of its nodes costs, however many nodes it
        /// returns.
        /// </summary>
        internal static int Cost(IEnumerable<GraphQLSelection> set) =>
            set.Sum(Cost);

        /// <summary>Drops predicates, blank and "." steps, and resolves ".." against the step before it.</summary>
        internal static string Normalise(string path)
        {
            // Example: "orders[1]/./edges/../node" becomes "/orders/node". A ".." at the root is
            // dropped, and null or "" gives "/".
            var segments = new List<string>();
            foreach (string segment in _predicate.Replace(path ?? string.Empty, string.Empty).Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                {
                    continue;
                }

                if (segment == "..")
                {
                    if (segments.Count > 0)
                    {
                        segments.RemoveAt(segments.Count - 1);
                    }

                    continue;
                }

                segments.Add(segment);
            }

            // The result is always absolute, with no trailing slash except for the root "/".
            return "/" + string.Join("/", segments);
        }

        private static void Collect(
            TransformRecordDefinition recDef,
            string path,
            HashSet<string> fields,
            HashSet<string> records)
        {
            // Every record's path is required even when none of its fields is bound, so its object
            // still comes down.
            records.Add(path);

            foreach (string fieldId in recDef.FieldIds())
            {
                string fieldPath = GraphQLFieldBinding.Path(recDef.FieldByName(fieldId));
                // A field with no binding path adds no requirement.
                if (!string.IsNullOrEmpty(fieldPath))
                {
                    fields.Add(Combine(path, fieldPath));
                }
            }

            foreach (TransformRecordDefinition child in recDef.ChildrenRecords)
            {
                Collect(child, Combine(path, RecordPath(child)), fields, records);
            }
        }

        // The typed binding where there is one, the record's read XPath otherwise.
        private static string RecordPath(TransformRecordDefinition recDef) =>
            GraphQLFieldBinding.RecordPath(recDef) ?? recDef.Attributes.AttributeByName(GlobalResources.XML_ATTR_XML_READ_XPATH);

        /// <summary>Resolves a relative path against the base path; an absolute path stands on its own.</summary>
        private static string Combine(string basePath, string relative)
        {
            // With no relative step, the record or field sits at the base path itself; a record
            // with no path shares its parent's.
            if (string.IsNullOrEmpty(relative))
            {
                return basePath;
            }

            // Example: base "/data/orders" with "../shop" gives "/data/shop"; "/data/x" stays
            // "/data/x".
            return Normalise(relative.StartsWith("/", StringComparison.Ordinal) ? relative : basePath + "/" + relative);
        }

        /// <summary>
        /// Maps each field path that a projection reads from its source onto the path it is
        /// declared under, so the query names what comes down.
        /// </summary>
        private static HashSet<string> ProjectBack(
            HashSet<string> fields,
            Dictionary<string, Dictionary<string, string>> projections)
        {
            // With nothing to project, the same set instance is returned, not a copy.
            if (projections == null || projections.Count == 0)
            {
                return fields;
            }

            var projected = new HashSet<string>(StringComparer.Ordinal);
            foreach (string field in fields)
            {
                string result = field;
                foreach (KeyValuePair<string, Dictionary<string, string>> entry in projections)
                {
                    // Example: key "/data/a/b" with {"x": "y"} maps field "/data/a/y" to
                    // "/data/a/b/x".
                    string source = Normalise(entry.Key);
                    foreach (KeyValuePair<string, string> declared in entry.Value)
                    {
                        string fromSource = Parent(source) + "/" + declared.Value;
                        // This is an exact string match, and the declared value is not normalised.
                        // When several entries match, the last one wins.
                        if (field == fromSource)
                        {
                            result = source + "/" + declared.Key;
                        }
                    }
                }

                // Unmatched fields pass through unchanged, and two fields mapped to one path
                // collapse into one.
                projected.Add(result);
            }

            return projected;
        }

        private static Dictionary<string, GraphQLFollowUpQuery> TrimFollowUps(
            Dictionary<string, GraphQLFollowUpQuery> followUpQueries,
            HashSet<string> fields,
            HashSet<string> records)
        {
            if (followUpQueries == null)
            {
                return null;
            }

            var trimmed = new Dictionary<string, GraphQLFollowUpQuery>();
            foreach (KeyValuePair<string, GraphQLFollowUpQuery> entry in followUpQueries)
            {
                // A null follow-up keeps its key, with a null value.
                if (entry.Value == null)
                {
                    trimmed.Add(entry.Key, null);
                    continue;
                }

                // Paths under the key, where the follow-up's data sits in the main query, are
                // moved onto ConnectionPath in the follow-up's own query.
                string from = Normalise(entry.Key);
                string to = Normalise(entry.Value.ConnectionPath);
                // Example: with from "/data/orders" and to "/data/order", "/data/orders/id"
                // becomes "/data/order/id", and "/data/ordersX" is not moved.
                List<string> subFields = Rebase(fields, from, to);
                List<string> subRecords = Rebase(records, from, to);

                // An unread follow-up is left out of the result entirely, unlike a null one.
                if (subFields.Count == 0 && subRecords.Count == 0)
                {
                    // Nothing reads this follow-up's connection.
                    continue;
                }

                // No paging path is passed, so a follow-up's page size is never narrowed. Trim
                // still throws when the follow-up lacks a needed path.
                trimmed.Add(entry.Key, new GraphQLFollowUpQuery
                {
                    Query = Trim(entry.Value.Query, subFields, subRecords, null),
                    ConnectionPath = entry.Value.ConnectionPath,
                });
            }

            return trimmed;
        }

        /// <summary>Moves the paths at and beneath <paramref name="from"/> onto <paramref name="to"/>.</summary>
        private static List<string> Rebase(IEnumerable<string> paths, string from, string to) =>
            paths.Where(path => path == from || path.StartsWith(from + "/", StringComparison.Ordinal))
                 .Select(path => to + path.Substring(from.Length))
                 .ToList();

        /// <param name="path">Absolute path of the level these selections are at.</param>
        private static List<GraphQLSelection> Prune(
            List<GraphQLSelection> set,
            string path,
            RequiredPaths required)
        {
            // Keyed by the original selection, so the result can keep the query's order.
            var kept = new Dictionary<GraphQLSelection, GraphQLSelection>();
            foreach (GraphQLSelection selection in set)
            {
                GraphQLSelection pruned = Prune(selection, path, required);
                if (pruned != null)
                {
                    kept.Add(selection, pruned);
                }
            }

            // A pageInfo is kept whenever anything else at its level is kept.
            if (kept.Keys.Any(selection => !IsPageInfo(selection)))
            {
                // KeepAll adds the pageInfo as written, subtree and all.
                KeepAll(set, kept, IsPageInfo);
            }

            // A level that keeps a selection with paging beneath it keeps its plain id too.
            if (kept.Values.Any(selection => !IsPageInfo(selection) && HasNestedPageInfo(selection)))
            {
                // Only an unaliased leaf id outside a fragment qualifies. The check reads pruned
                // values, so paging removed by pruning does not count.
                KeepAll(set, kept, selection =>
                    !selection.IsInlineFragment && selection.Alias == null && selection.Name == ID && selection.IsLeaf);
            }

            // Selections come back in query order, each in its pruned form.
            return set.Where(kept.ContainsKey).Select(selection => kept[selection]).ToList();
        }

        /// <summary>
        /// <paramref name="path"/> is the path of the level the selection is at. Returns the
        /// pruned selection, or null when nothing beneath it is needed.
        /// </summary>
        private static GraphQLSelection Prune(
            GraphQLSelection selection,
            string path,
            RequiredPaths required)
        {
            if (selection.IsInlineFragment)
            {
                // An inline fragment adds no step to the path; it is kept while any of its
                // members is.
                List<GraphQLSelection> children = Prune(selection.Children, path, required);
                return children.Count == 0 ? null : selection.WithChildren(children);
            }

            string full = path + "/" + selection.Key;
            // A whole match also keeps unread siblings inside that subtree.
            if (required.IsWhole(full))
            {
                // The field or one of its ancestors is read whole, so its subtree stays as it is.
                return selection;
            }

            // A leaf that is not read whole, or a branch nothing needs, is dropped.
            if (selection.IsLeaf || !required.IsNeeded(full))
            {
                return null;
            }

            List<GraphQLSelection> kept = Prune(selection.Children, full, required);

            // A record with nothing else selected still asks for its type name.
            if (kept.Count == 0 && required.IsRecord(full))
            {
                // The added __typename also makes the record's path count as served.
                kept.Add(new GraphQLSelection { Name = TYPENAME });
            }

            return kept.Count == 0 ? null : selection.WithChildren(kept);
        }

        private static void KeepAll(
            List<GraphQLSelection> set,
            Dictionary<GraphQLSelection, GraphQLSelection> kept,
            Func<GraphQLSelection, bool> predicate)
        {
            foreach (GraphQLSelection selection in set.Where(predicate))
            {
                // A pruned version already kept is never overwritten.
                if (!kept.ContainsKey(selection))
                {
                    kept.Add(selection, selection);
                }
            }
        }

        private static bool IsPageInfo(GraphQLSelection selection) =>
            !selection.IsInlineFragment && selection.Name == PAGE_INFO;

        /// <summary>
        /// Searches through inline fragments and nested fields, at any depth.
        /// </summary>
        private static bool HasNestedPageInfo(GraphQLSelection selection) =>
            !selection.IsLeaf && selection.Children.Any(child => IsPageInfo(child) || HasNestedPageInfo(child));

        /// <summary>Collects the absolute path of every selected field.</summary>
        private static void CollectServed(List<GraphQLSelection> set, string path, HashSet<string> served)
        {
            foreach (GraphQLSelection selection in set)
            {
                // Fragment members are served at the fragment's parent path.
                if (selection.IsInlineFragment)
                {
                    CollectServed(selection.Children, path, served);
                    continue;
                }

                string full = path + "/" + selection.Key;
                served.Add(full);
                if (!selection.IsLeaf)
                {
                    CollectServed(selection.Children, full, served);
                }
            }
        }

        /// <summary>
        /// Narrows the literal <c>first</c> argument of the feed's top connection so that the
        /// query's estimated cost stays within <see cref="MAX_QUERY_COST"/>.
        /// </summary>
        private static void SizeTopConnection(List<GraphQLSelection> set, string connectionPath)
        {
            GraphQLSelection selection = Find(set, DATA_ROOT, connectionPath);
            // Neither last nor a variable page size is ever rewritten.
            Match literal = selection?.Arguments == null ? null : _firstLiteral.Match(selection.Arguments);
            if (literal == null || !literal.Success)
            {
                // No literal page size to narrow.
                return;
            }

            int declared = int.Parse(literal.Groups[2].Value);
            // pageInfo is paid once per connection, not per node, so it stays out of the per-node
            // cost.
            int perNode = Cost(selection.Children.Where(child => !IsPageInfo(child)));
            // The split holds when no connection encloses this one, so declared × perNode is
            // counted once in the total.
            int fixedCost = Cost(set) - declared * perNode;

            // Example: declared 250, perNode 5, fixedCost 12 gives a total of 1262. (1000 - 12) /
            // 5 = 197, for a cost of 997. The size never grows and never drops below 1, so a fixed
            // cost over the ceiling still yields a query above it.
            int pageSize = perNode == 0
                ? declared
                : Math.Max(1, Math.Min(declared, (MAX_QUERY_COST - fixedCost) / perNode));

            // Only the first match is rewritten, and Arguments is changed in place on the kept
            // selection.
            selection.Arguments = _firstLiteral.Replace(
                selection.Arguments, match => match.Groups[1].Value + pageSize, 1);
        }

        private static GraphQLSelection Find(List<GraphQLSelection> set, string path, string target)
        {
            foreach (GraphQLSelection selection in set)
            {
                // Fragments add no step, so their members are searched at the same path.
                string full = selection.IsInlineFragment ? path : path + "/" + selection.Key;

                if (!selection.IsInlineFragment && full == target)
                {
                    return selection;
                }

                // The search descends only where the branch path is a prefix of the target; the
                // first match in query order wins.
                if (!selection.IsLeaf && target.StartsWith(full, StringComparison.Ordinal))
                {
                    GraphQLSelection found = Find(selection.Children, full, target);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The estimated cost of a selection: a connection costs what it reads per node times
        /// the page size it asks for, and a leaf costs nothing.
        /// </summary>
        private static int Cost(GraphQLSelection selection)
        {
            if (selection.IsLeaf)
            {
                return 0;
            }

            if (selection.IsInlineFragment)
            {
                return Cost(selection.Children);
            }

            // Any first or last argument makes the selection a connection.
            int? pageSize = PageSize(selection.Arguments);
            if (pageSize == null)
            {
                // A single object, not a connection: it costs only what its subtree costs.
                return 1 + Cost(selection.Children);
            }

            // Example: orders(first: 50) { id lineItems(first: 10) { title } pageInfo {
            // hasNextPage } }. Here lineItems is 2 + 10 × 0 = 2, pageInfo is 1, and orders is 2 +
            // 50 × 2 + 1 = 103.
            return 2 + pageSize.Value * Cost(selection.Children.Where(child => !IsPageInfo(child)))
                     + Cost(selection.Children.Where(IsPageInfo));
        }

        /// <summary>
        /// The literal page size of a <c>first</c> or <c>last</c> argument; a variable is
        /// priced at <see cref="VARIABLE_PAGE_SIZE"/>.
        /// </summary>
        private static int? PageSize(string arguments)
        {
            // Only the first first or last in the argument text is read.
            Match match = arguments == null ? null : _pageArgument.Match(arguments);
            if (match == null || !match.Success)
            {
                return null;
            }

            // A number too large for int also fails to parse and is priced as a variable.
            return int.TryParse(match.Groups[1].Value, out int literal) ? literal : VARIABLE_PAGE_SIZE;
        }

        private static string Parent(string path)
        {
            // Example: "/data/orders" gives "/data", and "/data" gives "". The empty result ends
            // the prefix loops.
            int idx = path.LastIndexOf('/');
            return idx <= 0 ? string.Empty : path.Substring(0, idx);
        }

        /// <summary>
        /// The load's own needs, indexed so that every selection set is pruned against its
        /// absolute path with a set lookup.
        /// </summary>
        private sealed class RequiredPaths
        {
            private readonly HashSet<string> _fields;
            private readonly HashSet<string> _records;
            private readonly HashSet<string> _needed = new HashSet<string>(StringComparer.Ordinal);

            public RequiredPaths(IEnumerable<string> fields, IEnumerable<string> records)
            {
                _fields = new HashSet<string>(fields, StringComparer.Ordinal);
                _records = new HashSet<string>(records, StringComparer.Ordinal);

                // Every path and each of its prefixes has to come down to reach it.
                foreach (string path in All)
                {
                    // Example: "/data/orders/id" adds itself, "/data/orders" and "/data".
                    for (string prefix = path; prefix.Length > 0; prefix = Parent(prefix))
                    {
                        _needed.Add(prefix);
                    }
                }
            }

            /// <summary>
            /// Fields come first, then records; a path in both appears twice.
            /// </summary>
            public IEnumerable<string> All => _fields.Concat(_records);

            /// <param name="path">Absolute path of the selection, including every ancestor.</param>
            public bool IsNeeded(string path) => _needed.Contains(path);

            public bool IsRecord(string path) => _records.Contains(path);

            /// <summary>True when the path or any of its ancestors is one of this load's own fields.</summary>
            public bool IsWhole(string path)
            {
                // Only fields count, so a required record does not keep its subtree whole.
                for (string prefix = path; prefix.Length > 0; prefix = Parent(prefix))
                {
                    if (_fields.Contains(prefix))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
