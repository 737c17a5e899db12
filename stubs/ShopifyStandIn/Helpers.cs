// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (the connections, userErrors and search strings its requests rely on). It is not Shopify: it keeps only what the plug-in relies on.
//
// Helpers for resolvers: connections (first/after/last/before, opaque cursors), mutation userErrors computed from
// the input, and Shopify's `query:` search strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

public static class Connections
{
    /// A connection { edges{cursor node} nodes pageInfo } over the items, paged by args first/after/last/before
    /// (and reversed by reverse:true). The result is marked as paged, so projection does not page it again.
    public static JObject Page(IEnumerable<JToken> items, JObject args, string nodeType = null)
    {
        // Shopify orders a connection by its sortKey argument. This stub ignores sortKey and keeps
        // the order the items arrive in; reverse only flips that order.
        var list = items.Where(x => x != null).ToList();
        if (Json.Bool(args?["reverse"]) == true) list.Reverse();
        int start = 0, end = list.Count;
        var after = (string)args?["after"]; var before = (string)args?["before"];
        if (!string.IsNullOrEmpty(after)) start = Math.Min(list.Count, Decode(after, list) + 1);
        if (!string.IsNullOrEmpty(before)) end = Math.Max(start, Math.Min(end, Decode(before, list)));
        // Shopify requires first or last on a connection and caps both at 250. Here, with neither
        // given, every item comes back in one page, and no upper bound is applied.
        var first = Json.Int(args?["first"]); var last = Json.Int(args?["last"]);
        if (first < 0 || last < 0) throw new GraphQLError("Invalid page size: first/last must be positive", "BAD_USER_INPUT");
        if (first != null && end - start > first) end = start + first.Value;
        if (last != null && end - start > last) start = end - last.Value;
        var slice = list.Skip(start).Take(end - start).ToList();
        var edges = new JArray(slice.Select((n, i) => new JObject
        {
            ["__typename"] = nodeType == null ? null : nodeType + "Edge",
            ["cursor"] = Encode(n, start + i),
            ["node"] = n
        }));
        return new JObject
        {
            ["__paged"] = true,
            ["__typename"] = nodeType == null ? null : nodeType + "Connection",
            ["edges"] = edges,
            ["nodes"] = new JArray(slice),
            ["pageInfo"] = new JObject
            {
                ["__typename"] = "PageInfo",
                ["hasNextPage"] = end < list.Count,
                ["hasPreviousPage"] = start > 0,
                ["startCursor"] = slice.Count == 0 ? null : Encode(slice[0], start),
                ["endCursor"] = slice.Count == 0 ? null : Encode(slice[slice.Count - 1], end - 1)
            }
        };
    }

    /// Items of a connection-shaped object ({nodes:[...]} or {edges:[{node}]}), or null.
    public static IEnumerable<JToken> NodesOf(JObject o) =>
        o["nodes"] is JArray n ? n : o["edges"] is JArray e ? e.Select(x => x is JObject xo ? xo["node"] : null) : null;

    static string Encode(JToken node, int index)
    {
        var c = new JObject { ["last_id"] = (node as JObject)?["id"], ["i"] = index };
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(c.ToString(Newtonsoft.Json.Formatting.None)));
    }

    static int Decode(string cursor, List<JToken> list)
    {
        try
        {
            var c = (JObject)Json.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(cursor)));
            var id = c["last_id"];
            if (!Json.IsBlank(id))
            {
                var at = list.FindIndex(x => x is JObject o && Json.SameId(o["id"], id));
                if (at >= 0) return at;
            }
            return (int)c["i"];
        }
        catch (Exception e) when (!(e is GraphQLError)) { throw new GraphQLError("Invalid cursor for current pagination sort.", "BAD_USER_INPUT"); }
    }
}

/// Collects mutation userErrors { field message code } computed from the input.
public sealed class UserErrors
{
    readonly ShopifyStore _store;
    public JArray List { get; } = new JArray();
    public UserErrors(ShopifyStore store) { _store = store; }
    public bool Any => List.Count > 0;

    public UserErrors Add(string message, string code, params string[] field)
    {
        List.Add(new JObject { ["field"] = field == null || field.Length == 0 ? null : new JArray(field), ["message"] = message, ["code"] = code });
        return this;
    }

    /// The value at path under root (object keys; list indexes as "0", "1" ...); adds "<Name> can't be blank" when missing.
    public JToken Required(JToken root, params string[] path)
    {
        var v = At(root, path);
        if (Json.IsBlank(v)) Add(Humanize(path.Last()) + " can't be blank", "BLANK", path);
        return v;
    }

    /// The stored object whose gid is at path under root; adds BLANK when missing, NOT_FOUND when unknown or of another type.
    public JObject Existing(JToken root, string expectedType, params string[] path)
    {
        var v = At(root, path);
        if (Json.IsBlank(v)) { Add(Humanize(path.Last()) + " can't be blank", "BLANK", path); return null; }
        var o = _store.Get((string)v);
        if (o == null || (expectedType != null && ShopifyStore.TypeOf(o["id"]) != expectedType))
        {
            Add((expectedType ?? ShopifyStore.TypeOf(v) ?? "Object") + " does not exist", "NOT_FOUND", path);
            return null;
        }
        return o;
    }

    /// The payload with the collected errors under key (default userErrors).
    public JObject Payload(JObject payload = null, string key = "userErrors")
    {
        payload = payload ?? new JObject();
        payload[key] = List.DeepClone();
        return payload;
    }

    public static JToken At(JToken root, params string[] path)
    {
        var cur = root;
        foreach (var p in path)
        {
            if (cur is JObject o) cur = Json.Get(o, p);
            else if (cur is JArray a && int.TryParse(p, out var i) && i >= 0 && i < a.Count) cur = a[i];
            else return null;
        }
        return cur;
    }

    static string Humanize(string name)
    {
        var s = Json.Snake(name).Replace('_', ' ').Trim();
        return s.Length == 0 ? name : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}

/// Shopify search syntax, enough for the plug-in: `email:foo@x.y`, `id:123`, `updated_at:>=2024-01-01`, `title:Hat*`,
/// `-status:archived`, `NOT tag:x`, quoted values, bare words (any text field contains), AND (implicit) and OR.
public sealed class SearchQuery
{
    sealed class Term { public string Field, Op = ":", Value; public bool Not; }
    readonly List<List<Term>> _groups = new();
    readonly IDictionary<string, string> _aliases;

    SearchQuery(IDictionary<string, string> aliases) { _aliases = aliases; }

    /// aliases map a search field to a (dotted) property path, e.g. { ["email"] = "defaultEmailAddress.emailAddress" }.
    public static SearchQuery Parse(string q, IDictionary<string, string> aliases = null)
    {
        var sq = new SearchQuery(aliases);
        var group = new List<Term>(); sq._groups.Add(group);
        bool not = false;
        foreach (var tok in Tokens(q ?? ""))
        {
            if (tok == "AND") continue;
            if (tok == "OR") { group = new List<Term>(); sq._groups.Add(group); continue; }
            if (tok == "NOT") { not = true; continue; }
            var t = new Term { Not = not }; not = false;
            var s = tok;
            if (s.StartsWith("-") && s.Length > 1) { t.Not = !t.Not; s = s.Substring(1); }
            var colon = s.IndexOf(':');
            if (colon > 0 && !s.StartsWith("\""))
            {
                t.Field = s.Substring(0, colon);
                var v = s.Substring(colon + 1);
                foreach (var op in new[] { ">=", "<=", ">", "<", "=" })
                    if (v.StartsWith(op)) { t.Op = op; v = v.Substring(op.Length); break; }
                t.Value = Unquote(v);
            }
            else t.Value = Unquote(s);
            group.Add(t);
        }
        return sq;
    }

    public static IEnumerable<JObject> Filter(IEnumerable<JObject> items, string q, IDictionary<string, string> aliases = null)
    {
        if (string.IsNullOrWhiteSpace(q)) return items;
        var sq = Parse(q, aliases);
        return items.Where(sq.Matches);
    }

    public bool Matches(JObject o) => _groups.Any(g => g.All(t => Match(o, t) != t.Not));

    bool Match(JObject o, Term t)
    {
        if (t.Field == null)
            return o.Descendants().OfType<JValue>().Any(v => v.Type == JTokenType.String && ((string)v).IndexOf(t.Value, StringComparison.OrdinalIgnoreCase) >= 0);
        var field = _aliases != null && _aliases.TryGetValue(t.Field, out var a) ? a : t.Field;
        var val = Json.Get(o, field) ?? (field == "tag" ? Json.Get(o, "tags") : null);
        if (val == null) return false;
        IEnumerable<JToken> values = val is JArray arr ? arr
            : (field == "tag" || field == "tags") && val.Type == JTokenType.String ? ((string)val).Split(',').Select(x => (JToken)x.Trim())
            : new[] { val };
        return values.Any(v => Compare(v, t, field));
    }

    static bool Compare(JToken v, Term t, string field)
    {
        if (t.Op == ":" || t.Op == "=")
        {
            if (field == "id" || field.EndsWith("_id") || field.EndsWith("Id")) { if (Json.IdNumber(t.Value) != null) return Json.SameId(v, t.Value); }
            var s = v.Type == JTokenType.String ? (string)v : v.ToString(Newtonsoft.Json.Formatting.None);
            if (t.Value == "*") return !Json.IsBlank(v);
            if (t.Value.EndsWith("*")) return s.StartsWith(t.Value.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);
            return string.Equals(s, t.Value, StringComparison.OrdinalIgnoreCase);
        }
        int c;
        var dv = Json.Date(v); var dt = Json.Date(t.Value);
        if (dv != null && dt != null && !IsNumber(t.Value)) c = dv.Value.CompareTo(dt.Value);
        else if (decimal.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var nv) && decimal.TryParse(t.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var nt)) c = nv.CompareTo(nt);
        else if (Json.IdNumber(v) != null && Json.IdNumber(t.Value) != null) c = Json.IdNumber(v).Value.CompareTo(Json.IdNumber(t.Value).Value);
        else c = string.Compare(v.ToString(), t.Value, StringComparison.OrdinalIgnoreCase);
        return t.Op == ">" ? c > 0 : t.Op == ">=" ? c >= 0 : t.Op == "<" ? c < 0 : c <= 0;
    }

    static bool IsNumber(string s) => decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    static string Unquote(string s) => s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[s.Length - 1] == s[0] ? s.Substring(1, s.Length - 2).Replace("\\\"", "\"") : s;

    static IEnumerable<string> Tokens(string q)
    {
        var sb = new StringBuilder(); char quote = '\0';
        // Shopify's search syntax groups terms with parentheses. This tokenizer treats parentheses
        // only as separators, so "a OR (b c)" is read as "a OR b c".
        for (int i = 0; i < q.Length; i++)
        {
            var ch = q[i];
            if (quote != '\0') { if (ch == '\\' && i + 1 < q.Length) { sb.Append(ch).Append(q[++i]); continue; } if (ch == quote) quote = '\0'; sb.Append(ch); }
            else if (ch == '"' || ch == '\'') { quote = ch; sb.Append(ch); }
            else if (char.IsWhiteSpace(ch) || ch == '(' || ch == ')') { if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); } }
            else sb.Append(ch);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }
}
