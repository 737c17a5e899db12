// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (the REST paths in its code and its metadata's url options). It is not Shopify: it keeps only what the plug-in relies on.
//
// Generic REST over the store, for any resource:
//   GET  /admin/api/<v>/<res>.json[?page=N&limit=L&filters]  list (page N, 1-based; past the end an empty list)
//   GET  /admin/api/<v>/<res>/search.json?query=field:value  {"<res>": [...]} the objects the search query matches
//   POST /admin/api/<v>/<res>.json  {"<singular>": {...}}    create -> 201 {"<singular>": {... "id": n}}
//   GET|PUT /admin/api/<v>/<res>/<id>.json                   one object (PUT merges {"<singular>": {...}})
//   GET|POST /admin/api/<v>/<parent>/<id>/<child>.json       children: items of the parent's own list <child>, plus
//            objects of the child type linked by <parent_singular>_id (metafields: owner_id / owner.id)
//   GET|PUT /admin/api/<v>/<parent>/<id>/<child>/<cid>.json
//   GET  /admin/api/<v>/shop.json
// The version segment is optional. REST shows objects snake_cased, with gids in id / *_id turned into numbers and
// admin_graphql_api_id added. A resource maps to a GraphQL type by TypeNames, else by singular + PascalCase.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

public sealed class RestApi
{
    /// REST resource (plural, as in the path or as a list property) -> GraphQL type, where singular+Pascal is wrong.
    public static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
    {
        ["variants"] = "ProductVariant", ["addresses"] = "MailingAddress", ["transactions"] = "OrderTransaction",
        ["custom_collections"] = "Collection", ["smart_collections"] = "Collection", ["images"] = "ProductImage",
        ["options"] = "ProductOption", ["inventory_levels"] = "InventoryLevel",
    };

    /// Lists whose items get ids on create (a REST order's line_items, a product's variants ...).
    public static readonly HashSet<string> IdLists = new HashSet<string>
    {
        "line_items", "variants", "images", "options", "fulfillments", "fulfillment_orders", "refunds", "transactions", "addresses", "shipping_lines",
    };

    /// Fields a create must carry (422 "can't be blank" otherwise), by resource.
    public static readonly Dictionary<string, string[]> Required = new Dictionary<string, string[]>
    {
        ["products"] = new[] { "title" },
        ["metafields"] = new[] { "key", "value" },
    };

    static readonly Regex PathRx = new Regex(@"^/admin/(?:api/[^/]+/)?(.+)\.json$", RegexOptions.IgnoreCase);
    static readonly HashSet<string> Paging = new HashSet<string> { "page", "limit", "fields", "order", "page_info" };
    readonly ShopifyServer _server;
    ShopifyStore Store => _server.Store;

    public RestApi(ShopifyServer server) { _server = server; }

    public static string Singular(string res)
    {
        if (res.EndsWith("ies")) return res.Substring(0, res.Length - 3) + "y";
        if (res.EndsWith("sses") || res.EndsWith("shes") || res.EndsWith("ches") || res.EndsWith("xes")) return res.Substring(0, res.Length - 2);
        return res.EndsWith("s") && !res.EndsWith("ss") ? res.Substring(0, res.Length - 1) : res;
    }

    public static string TypeFor(string res) => TypeNames.TryGetValue(res, out var t) ? t : Json.Pascal(Singular(res));

    /// GraphQL type -> REST resource (plural).
    public static string ResourceFor(string type) =>
        TypeNames.FirstOrDefault(kv => kv.Value == type).Key ?? Json.Snake(type) + (Json.Snake(type).EndsWith("s") ? "es" : "s");

    public Reply Handle(HttpRequestData req)
    {
        var m = PathRx.Match(req.Path);
        if (!m.Success) return NotFound();
        var seg = m.Groups[1].Value.Split('/');
        var method = req.Method;
        if (seg.Length == 1 && seg[0] == "shop") return method == "GET" ? Reply.Json(200, new JObject { ["shop"] = View(Store.Shop) }) : NotFound();
        switch (seg.Length)
        {
            case 1:
                if (method == "GET") return List(seg[0], null, null, req);
                if (method == "POST") return Create(seg[0], null, null, req);
                break;
            case 2:
                if (seg[1] == "search" && method == "GET") return Reply.Json(200, new JObject { [seg[0]] = new JArray(SearchQuery.Filter(Store.All(TypeFor(seg[0])), req.Query["query"]).Select(o => View(o))) });
                return Item(seg[0], Find(seg[0], seg[1]), req);
            case 3:
            case 4:
                var parent = Find(seg[0], seg[1]);
                if (parent == null) return NotFound();
                if (seg.Length == 4) return Item(seg[2], Children(seg[0], parent, seg[2]).FirstOrDefault(o => Json.SameId(o["id"], seg[3])), req);
                if (method == "GET") return List(seg[2], seg[0], parent, req);
                if (method == "POST") return Create(seg[2], seg[0], parent, req);
                break;
        }
        return NotFound();
    }

    JObject Find(string res, string id) => long.TryParse(id, out var n) ? Store.Get(TypeFor(res), n) : null;

    Reply Item(string res, JObject obj, HttpRequestData req)
    {
        if (obj == null) return NotFound();
        var sing = Singular(res);
        switch (req.Method)
        {
            case "GET": return Reply.Json(200, new JObject { [sing] = View(obj, req.Query["fields"]) });
            case "PUT":
                var body = Body(req, sing, out var bad);
                if (bad != null) return bad;
                PrepareNested(body);
                return Reply.Json(200, new JObject { [sing] = View(Store.Update((string)obj["id"], body)) });
        }
        return NotFound();
    }

    Reply List(string res, string parentRes, JObject parent, HttpRequestData req)
    {
        var items = Filter(parent == null ? Store.All(TypeFor(res)) : Children(parentRes, parent, res), res, req.Query).ToList();
        var limit = Math.Max(1, Math.Min(250, Json.Int(req.Query["limit"]) ?? 50));
        var page = Math.Max(1, Json.Int(req.Query["page"]) ?? 1);
        var slice = items.Skip((page - 1) * limit).Take(limit);
        return Reply.Json(200, new JObject { [res] = new JArray(slice.Select(o => View(o, req.Query["fields"]))) });
    }

    Reply Create(string res, string parentRes, JObject parent, HttpRequestData req)
    {
        var sing = Singular(res);
        var obj = Body(req, sing, out var bad);
        if (bad != null) return bad;
        if (Required.TryGetValue(res, out var req_))
        {
            var missing = req_.Where(f => Json.IsBlank(Json.Get(obj, f))).ToList();
            if (missing.Count > 0) return Reply.Json(422, new JObject { ["errors"] = new JObject(missing.Select(f => new JProperty(f, new JArray("can't be blank")))) });
        }
        obj.Remove("id");
        PrepareNested(obj);
        var type = TypeFor(res);
        JObject stored;
        if (parent != null)
        {
            if (res == "metafields") { obj["owner_id"] = Json.IdNumber(parent["id"]); obj["owner_resource"] = Singular(parentRes); }
            else obj[Singular(parentRes) + "_id"] = Json.IdNumber(parent["id"]);
        }
        if (parent != null && Json.Get(parent, res) is JArray own)
        {
            Json.SetId(obj, Store.NewId(type));
            obj["created_at"] = obj["updated_at"] = Store.Now;
            own.Add(obj);
            Store.Reindex(parent);
            stored = obj;
        }
        else stored = Store.Add(type, obj);
        return Reply.Json(201, new JObject { [sing] = View(stored) });
    }

    JObject Body(HttpRequestData req, string sing, out Reply bad)
    {
        bad = null;
        JObject body = null;
        try { body = Json.Parse(req.Text) as JObject; } catch (Exception) { }
        if (body?[sing] is JObject o) return (JObject)o.DeepClone();
        bad = Reply.Json(400, new JObject { ["errors"] = new JObject { [sing] = "Required parameter missing or invalid" } });
        return null;
    }

    /// Gives ids to the items of IdLists (numbers become gids of the list's type), recursively.
    void PrepareNested(JObject o)
    {
        foreach (var p in o.Properties().ToList())
        {
            if (p.Value is JArray a)
                foreach (var item in a.OfType<JObject>())
                {
                    if (IdLists.Contains(Json.Snake(p.Name)))
                    {
                        var type = TypeFor(Json.Snake(p.Name));
                        var n = Json.IdNumber(item["id"]);
                        Json.SetId(item, n != null ? ShopifyStore.Gid(type, n.Value) : Store.NewId(type));
                    }
                    PrepareNested(item);
                }
            else if (p.Value is JObject c) PrepareNested(c);
        }
    }

    /// The parent's own list <child> plus stored objects of the child type linked to the parent.
    IEnumerable<JObject> Children(string parentRes, JObject parent, string child)
    {
        var list = (Json.Get(parent, child) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        var link = Singular(parentRes) + "_id";
        foreach (var o in Store.All(TypeFor(child)))
        {
            var linked = child == "metafields"
                ? Json.SameId(Json.Get(o, "owner_id") ?? Json.Get(o, "owner.id"), parent["id"])
                : Json.SameId(Json.Get(o, link), parent["id"]);
            if (linked && !list.Contains(o)) list.Add(o);
        }
        return list;
    }

    static JToken FieldValue(JObject o, string field)
    {
        var v = Json.Get(o, field);
        if (v == null && field == "owner_resource") { var t = ShopifyStore.TypeOf(Json.Get(o, "owner_id") ?? Json.Get(o, "owner.id")); if (t != null) v = Singular(ResourceFor(t)); }
        if (v == null && field == "owner_id") v = Json.Get(o, "owner.id");
        return v;
    }

    /// The list filters the plug-in sends: <date>_min/_max, fulfillment_status (orders' meanings), and any other parameter
    /// naming a field the objects have (metafield[owner_id]=5 -> owner_id).
    public static IEnumerable<JObject> Filter(IEnumerable<JObject> items, string res, NameValueCollection q)
    {
        var list = items.ToList();
        foreach (var key in q.AllKeys.Where(k => k != null))
        {
            var val = q[key];
            if (string.IsNullOrEmpty(val)) continue;
            var dm = Regex.Match(key, @"^(\w+_at)_(min|max)$");
            if (dm.Success)
            {
                var limit = Json.Date(val);
                if (limit == null) continue;
                list = list.Where(o => Json.Date(Json.Get(o, dm.Groups[1].Value)) is DateTime d && (dm.Groups[2].Value == "min" ? d >= limit : d <= limit)).ToList();
                continue;
            }
            if (Paging.Contains(key)) continue;
            if (res == "orders" && key == "fulfillment_status")
            {
                Func<JObject, string> fs = o => ((string)Json.Get(o, "fulfillment_status") ?? "").ToLowerInvariant();
                if (val == "any") continue;
                if (val == "shipped") list = list.Where(o => fs(o) == "fulfilled").ToList();
                else if (val == "unshipped") list = list.Where(o => fs(o) == "" || fs(o) == "unfulfilled" || fs(o) == "null").ToList();
                else if (val == "unfulfilled") list = list.Where(o => fs(o) != "fulfilled").ToList();
                else list = list.Where(o => fs(o) == val).ToList();
                continue;
            }
            var bm = Regex.Match(key, @"^\w+\[(\w+)\]$");
            var field = bm.Success ? bm.Groups[1].Value : key;
            if (!list.Any(o => FieldValue(o, field) != null)) continue;   // not a field of these objects: ignored
            list = list.Where(o => Loose(FieldValue(o, field), field, val)).ToList();
        }
        return list;
    }

    static bool Loose(JToken v, string field, string want)
    {
        if (v == null) return false;
        if (v is JArray a) return a.Any(x => Loose(x, field, want));
        if ((field == "id" || field.EndsWith("_id")) && Json.IdNumber(want) != null) return Json.SameId(v, want);
        var s = v.Type == JTokenType.String ? (string)v : v.ToString();
        return string.Equals(s, want, StringComparison.OrdinalIgnoreCase) || string.Equals(Singular(s), Singular(want), StringComparison.OrdinalIgnoreCase);
    }

    /// The REST rendering of a stored object: snake_case keys, gid ids as numbers, internal "__" keys dropped.
    public static JObject View(JObject o, string fields = null)
    {
        var v = (JObject)Convert(o, null);
        if (ShopifyStore.TypeOf(o["id"]) != null) v["admin_graphql_api_id"] = o["id"].DeepClone();
        if (!string.IsNullOrEmpty(fields))
        {
            var keep = new HashSet<string>(fields.Split(',').Select(f => f.Trim()));
            foreach (var p in v.Properties().ToList()) if (!keep.Contains(p.Name)) p.Remove();
        }
        return v;
    }

    static JToken Convert(JToken t, string key)
    {
        if (t is JObject o)
        {
            var r = new JObject();
            foreach (var p in o.Properties())
            {
                if (p.Name.StartsWith("__")) continue;
                var k = Json.Snake(p.Name);
                r[k] = Convert(p.Value, k);
            }
            return r;
        }
        if (t is JArray a) return new JArray(a.Select(x => Convert(x, key)));
        if (key != null && (key == "id" || key.EndsWith("_id")) && ShopifyStore.TryParseGid(t, out _, out var n)) return n;
        return t.DeepClone();
    }

    static Reply NotFound() => Reply.Json(404, new JObject { ["errors"] = "Not Found" });
}
