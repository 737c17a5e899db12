// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (the GraphQL documents in its code and metadata). It is not Shopify: it keeps only what the plug-in relies on.
//
// GraphQL execution: the request is parsed with GraphQL-Parser; variables (with defaults and coercion of the
// strings the plug-in's reader sends), fragments, inline fragments, aliases and @skip/@include are resolved; each root
// field goes to a resolver registered by name; the JToken it returns is projected onto the selection set.
// Projection: scalars copied, objects recursed, lists mapped, __typename from the object (its "__typename" or its gid),
// absent -> null; a list (or {nodes}/{edges}) under a selection asking edges/nodes/pageInfo becomes a connection paged
// by the field's own first/after/last/before. An object that has only part of the fields but a gid id is completed
// from the store. Per-type field resolvers ("Order", "transactions") override plain property reads.
// Every answer carries extensions.cost.throttleStatus; "errors" appears only when there is one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GraphQLParser;
using GraphQLParser.AST;
using GraphQLParser.Exceptions;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

/// Thrown by resolvers (or the engine) to answer a top-level GraphQL error; the root field becomes null.
public sealed class GraphQLError : Exception
{
    public string Code { get; }
    public GraphQLError(string message, string code = "BAD_REQUEST") : base(message) { Code = code; }
}

/// What a resolver gets: the evaluated arguments, the store and shortcuts.
public sealed class FieldContext
{
    public GraphQLEngine Engine { get; internal set; }
    public ShopifyStore Store => Engine.Store;
    public string Name { get; internal set; }
    public JObject Args { get; internal set; }
    public GraphQLField Field { get; internal set; }
    public JObject Parent { get; internal set; }          // the object being projected (field resolvers), null at the root
    public JObject Variables { get; internal set; }

    public JToken this[string name] => Args[name];
    public string Str(string name) => Json.IsBlank(Args[name]) ? null : (string)Args[name];
    public int? Int(string name) => Json.Int(Args[name]);
    public bool? Bool(string name) => Json.Bool(Args[name]);
    public JObject Obj(string name) => Args[name] as JObject;
    public JArray Arr(string name) => Args[name] as JArray;
    public UserErrors UserErrors() => new UserErrors(Store);

    /// A paged connection over the items, honouring this field's first/after/last/before/reverse.
    public JObject Connection(IEnumerable<JToken> items, string nodeType = null) => Connections.Page(items, Args, nodeType);

    /// The stored objects of a type, filtered by this field's `query:` argument, as a connection.
    public JObject List(string type, IDictionary<string, string> searchAliases = null) =>
        Connection(SearchQuery.Filter(Store.All(type), Str("query"), searchAliases), type);
}

public sealed class GraphQLEngine
{
    readonly Dictionary<string, Func<FieldContext, JToken>> _queries = new();
    readonly Dictionary<string, Func<FieldContext, JToken>> _mutations = new();
    readonly Dictionary<string, Func<FieldContext, JToken>> _fields = new();

    public ShopifyStore Store { get; }

    public GraphQLEngine(ShopifyStore store) { Store = store; }

    public GraphQLEngine Query(string rootField, Func<FieldContext, JToken> resolver) { _queries[rootField] = resolver; return this; }
    public GraphQLEngine Mutation(string rootField, Func<FieldContext, JToken> resolver) { _mutations[rootField] = resolver; return this; }
    /// Resolver for a field of objects of a type (ctx.Parent is the object); replaces the plain property read.
    public GraphQLEngine Field(string typeName, string field, Func<FieldContext, JToken> resolver) { _fields[typeName + "." + field] = resolver; return this; }
    public bool Has(string rootField, bool mutation = false) => (mutation ? _mutations : _queries).ContainsKey(rootField);

    sealed class Exec
    {
        public string Source;
        public Dictionary<string, GraphQLFragmentDefinition> Fragments;
        public JObject Vars;
    }

    public JObject Execute(string query, JObject variables = null, string operationName = null)
    {
        GraphQLDocument doc;
        try { doc = Parser.Parse(query ?? "", new ParserOptions { Ignore = IgnoreOptions.Comments }); }
        catch (GraphQLParserException e)
        {
            return Answer(null, new JArray(Error(e.Description ?? e.Message, "PARSE_ERROR", new JArray(new JObject { ["line"] = e.Location.Line, ["column"] = e.Location.Column }))));
        }
        // Shopify rejects a document with a fragment that is defined but never used, or with
        // fragments that spread each other in a cycle. This stub checks neither: it skips unused
        // fragments and breaks cycles quietly with the seen set in Collect.
        var ex = new Exec { Source = query, Fragments = doc.Definitions.OfType<GraphQLFragmentDefinition>().ToDictionary(f => f.FragmentName.Name.StringValue) };
        var ops = doc.Definitions.OfType<GraphQLOperationDefinition>().ToList();
        // Shopify answers an error when a document holds several operations and no operationName
        // is given. This stub runs the first operation instead.
        var op = operationName == null ? ops.FirstOrDefault() : ops.FirstOrDefault(o => o.Name?.StringValue == operationName);
        if (op == null) return Answer(null, new JArray(Error(operationName == null ? "No operations in the document" : "Unknown operation named \"" + operationName + "\"", "BAD_REQUEST")));
        var mutation = op.Operation == OperationType.Mutation;
        var rootType = mutation ? "Mutation" : "QueryRoot";
        var resolvers = mutation ? _mutations : _queries;

        var errors = new JArray();
        ex.Vars = Variables(op, variables ?? new JObject(), errors, ex);
        List<(string key, List<GraphQLField> fields)> roots;
        try { roots = Collect(op.SelectionSet, rootType, ex); }
        catch (GraphQLError e) { return Answer(null, new JArray(Error(e.Message, e.Code))); }
        foreach (var (key, fields) in roots)
            if (fields[0].Name.StringValue != "__typename" && !resolvers.ContainsKey(fields[0].Name.StringValue))
            {
                var name = fields[0].Name.StringValue;
                var err = Error($"Field '{name}' doesn't exist on type '{rootType}'", "undefinedField", Loc(fields[0], ex), new JArray(mutation ? "mutation" : "query", name));
                ((JObject)err["extensions"]).Add("typeName", rootType); ((JObject)err["extensions"]).Add("fieldName", name);
                errors.Add(err);
            }
        if (errors.Count > 0) return Answer(null, errors);

        var data = new JObject();
        foreach (var (key, fields) in roots)
        {
            var f = fields[0]; var name = f.Name.StringValue;
            if (name == "__typename") { data[key] = rootType; continue; }
            try
            {
                var ctx = new FieldContext { Engine = this, Name = name, Field = f, Args = Args(f, ex), Variables = ex.Vars };
                var value = resolvers[name](ctx);
                data[key] = ProjectField(value, f, Merge(fields), ctx.Args, ex);
            }
            catch (Exception e)
            {
                data[key] = null;
                errors.Add(Error(e.Message, e is GraphQLError ge ? ge.Code : "INTERNAL_SERVER_ERROR", Loc(f, ex), new JArray(key)));
            }
        }
        return Answer(data, errors.Count > 0 ? errors : null);
    }

    static JObject Answer(JObject data, JArray errors)
    {
        // Shopify's extensions.cost also reports requestedQueryCost and actualQueryCost, and its
        // currentlyAvailable drops as queries spend points. This stub sends only throttleStatus.
        var r = new JObject();
        if (errors != null) r["errors"] = errors;
        if (data != null) r["data"] = data;
        // The stand-in never throttles: its bucket is always full.
        r["extensions"] = new JObject { ["cost"] = new JObject { ["throttleStatus"] = new JObject { ["maximumAvailable"] = 2000.0, ["currentlyAvailable"] = 2000, ["restoreRate"] = 100.0 } } };
        return r;
    }

    static JObject Error(string message, string code, JArray locations = null, JArray path = null)
    {
        var e = new JObject { ["message"] = message };
        if (locations != null) e["locations"] = locations;
        if (path != null) e["path"] = path;
        e["extensions"] = new JObject { ["code"] = code };
        return e;
    }

    static JArray Loc(ASTNode node, Exec ex)
    {
        int pos = node.Location.Start, line = 1, col = 1;
        if (pos <= 0 && node.Location.End <= 0) return null;
        for (int i = 0; i < pos && i < ex.Source.Length; i++) { if (ex.Source[i] == '\n') { line++; col = 1; } else col++; }
        return new JArray(new JObject { ["line"] = line, ["column"] = col });
    }

    // ---- variables and arguments ----

    JObject Variables(GraphQLOperationDefinition op, JObject given, JArray errors, Exec ex)
    {
        var vars = new JObject();
        if (op.Variables == null) return vars;
        foreach (var def in op.Variables)
        {
            var name = def.Variable.Name.StringValue;
            var v = given[name];
            if (v == null && def.DefaultValue != null) v = Value(def.DefaultValue, ex);
            if ((v == null || v.Type == JTokenType.Null) && def.Type is GraphQLNonNullType)
            {
                errors.Add(Error($"Variable ${name} of type {TypeText(def.Type)} was provided invalid value", "INVALID_VARIABLE", Loc(def, ex)));
                continue;
            }
            vars[name] = Coerce(v, def.Type);
        }
        return vars;
    }

            static string TypeText(GraphQLType t) => t is GraphQLNonNullType nn ? TypeText(nn.Type) + "!" : t is GraphQLListType l ? "[" + TypeText(l.Type) + "]" : ((GraphQLNamedType)t).Name.StringValue;

    /// The reader sends every variable as a string: turn "50" into 50 for Int, "true" into true for Boolean, and so on.
    static JToken Coerce(JToken v, GraphQLType type)
    {
        // Shopify rejects a string sent for an Int, Float or Boolean variable with an
        // invalid-value error. This stub converts the string instead, and passes it on unchanged
        // when it does not parse.
        if (v == null || v.Type == JTokenType.Null) return JValue.CreateNull();
        if (type is GraphQLNonNullType nn) return Coerce(v, nn.Type);
        if (type is GraphQLListType lt) return v is JArray a ? new JArray(a.Select(x => Coerce(x, lt.Type))) : new JArray(Coerce(v, lt.Type));
        var name = ((GraphQLNamedType)type).Name.StringValue;
        if (v.Type != JTokenType.String) return v.DeepClone();
        var s = (string)v;
        switch (name)
        {
            case "Int": return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? (JToken)l : v;
            case "Float": return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (JToken)d : v;
            case "Boolean": return bool.TryParse(s, out var b) ? (JToken)b : v;
            default:
                // an input object or list sent as JSON text
                if (name != "String" && name != "ID" && (s.StartsWith("{") || s.StartsWith("[")))
                    try { return Json.Parse(s); } catch { }
                return v;
        }
    }

    JToken Value(GraphQLValue v, Exec ex)
    {
        switch (v)
        {
            case GraphQLVariable var: return ex.Vars?[var.Name.StringValue]?.DeepClone() ?? JValue.CreateNull();
            case GraphQLIntValue i: return long.Parse(i.Value.ToString(), CultureInfo.InvariantCulture);
            case GraphQLFloatValue f: return decimal.Parse(f.Value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
            case GraphQLStringValue s: return s.Value.ToString();
            case GraphQLBooleanValue b: return b.BoolValue;
            case GraphQLEnumValue e: return e.Name.StringValue;
            case GraphQLListValue l: return new JArray(l.Values?.Select(x => Value(x, ex)) ?? Enumerable.Empty<JToken>());
            case GraphQLObjectValue o:
                var r = new JObject();
                if (o.Fields != null) foreach (var f in o.Fields) r[f.Name.StringValue] = Value(f.Value, ex);
                return r;
            default: return JValue.CreateNull();
        }
    }

    JObject Args(GraphQLField f, Exec ex)
    {
        var r = new JObject();
        // Shopify rejects an argument that the field does not define. This stub keeps every
        // argument given and passes it to the resolver.
        if (f.Arguments != null) foreach (var a in f.Arguments) r[a.Name.StringValue] = Value(a.Value, ex);
        return r;
    }

    // ---- selections ----

    bool Included(GraphQLDirectives dirs, Exec ex)
    {
        if (dirs == null) return true;
        foreach (var d in dirs)
        {
            var cond = d.Arguments?.FirstOrDefault(a => a.Name.StringValue == "if");
            if (cond == null) continue;
            var b = Json.Bool(Value(cond.Value, ex)) ?? false;
            if (d.Name.StringValue == "skip" && b) return false;
            if (d.Name.StringValue == "include" && !b) return false;
        }
        return true;
    }

    /// A fragment on the interface Node matches any object.
    static bool Matches(string condition, string typeName) => condition == null || typeName == null || condition == typeName || condition == "Node";

    /// Fields by response key, in document order, for an object of the type (fragments expanded).
    List<(string key, List<GraphQLField> fields)> Collect(GraphQLSelectionSet sel, string typeName, Exec ex)
    {
        var result = new List<(string, List<GraphQLField>)>();
        var byKey = new Dictionary<string, List<GraphQLField>>();
        void Walk(GraphQLSelectionSet s, HashSet<string> seen)
        {
            if (s?.Selections == null) return;
            foreach (var node in s.Selections)
            {
                switch (node)
                {
                    case GraphQLField f:
                        if (!Included(f.Directives, ex)) break;
                        var key = f.Alias?.Name.StringValue ?? f.Name.StringValue;
                        if (!byKey.TryGetValue(key, out var list)) { byKey[key] = list = new List<GraphQLField>(); result.Add((key, list)); }
                        list.Add(f);
                        break;
                    case GraphQLFragmentSpread sp:
                        var name = sp.FragmentName.Name.StringValue;
                        if (!ex.Fragments.TryGetValue(name, out var frag)) throw new GraphQLError($"Fragment {name} was used, but not defined", "useAndDefineFragment");
                        if (!Included(sp.Directives, ex) || !seen.Add(name)) break;
                        if (Matches(frag.TypeCondition?.Type.Name.StringValue, typeName)) Walk(frag.SelectionSet, seen);
                        seen.Remove(name);
                        break;
                    case GraphQLInlineFragment inl:
                        if (Included(inl.Directives, ex) && Matches(inl.TypeCondition?.Type.Name.StringValue, typeName)) Walk(inl.SelectionSet, seen);
                        break;
                }
            }
        }
        Walk(sel, new HashSet<string>());
        return result;
    }

    static GraphQLSelectionSet Merge(List<GraphQLField> fields)
    {
        var sets = fields.Where(f => f.SelectionSet != null).Select(f => f.SelectionSet).ToList();
        if (sets.Count <= 1) return sets.FirstOrDefault();
        return new GraphQLSelectionSet(sets.SelectMany(s => s.Selections).ToList());
    }

    bool AsksConnection(GraphQLSelectionSet sel, Exec ex) =>
        sel != null && Collect(sel, null, ex).Any(k => k.fields[0].Name.StringValue is var n && (n == "edges" || n == "nodes" || n == "pageInfo"));

    // ---- projection ----

    JToken ProjectField(JToken value, GraphQLField f, GraphQLSelectionSet sel, JObject args, Exec ex)
    {
        if (value is JObject jo && jo["__paged"] != null) { }
        else if (sel != null && (value is JArray || value is JObject) && AsksConnection(sel, ex))
        {
            var items = value is JArray a ? a : Connections.NodesOf((JObject)value);
            if (items != null) value = Connections.Page(items, args);
        }
        else if (value is JArray arr && (args["first"] != null || args["last"] != null))
        {
            var first = Json.Int(args["first"]); var last = Json.Int(args["last"]);
            IEnumerable<JToken> items = arr;
            if (first != null) items = items.Take(first.Value);
            if (last != null) items = items.Skip(Math.Max(0, arr.Count - last.Value));
            value = new JArray(items);
        }
        return Project(value, sel, f.Name.StringValue, ex);
    }

    JToken Project(JToken v, GraphQLSelectionSet sel, string hint, Exec ex)
    {
        if (v == null || v.Type == JTokenType.Null || v.Type == JTokenType.Undefined) return JValue.CreateNull();
        if (v is JArray a) return new JArray(a.Select(x => Project(x, sel, hint, ex)));
        if (sel == null) return v.DeepClone();
        if (!(v is JObject o)) return JValue.CreateNull();
        var full = ShopifyStore.TypeOf(o["id"]) != null ? Store.Get((string)o["id"]) : null;
        if (full == o) full = null;
        var typeName = (string)o["__typename"] ?? ShopifyStore.TypeOf(o["id"]) ?? (string)full?["__typename"] ?? Json.Pascal(hint);
        var result = new JObject();
        foreach (var (key, fields) in Collect(sel, typeName, ex))
        {
            var f = fields[0]; var name = f.Name.StringValue;
            if (name == "__typename") { result[key] = typeName; continue; }
            var args = Args(f, ex);
            JToken val;
            if (_fields.TryGetValue(typeName + "." + name, out var fr))
                val = fr(new FieldContext { Engine = this, Name = name, Field = f, Args = args, Parent = full ?? o, Variables = ex.Vars });
            else val = Json.Get(o, name) ?? (full != null ? Json.Get(full, name) : null);
            result[key] = ProjectField(val, f, Merge(fields), args, ex);
        }
        return result;
    }
}
