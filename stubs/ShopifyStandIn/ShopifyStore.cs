// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (the objects its requests create, change and read back). It is not Shopify: it keeps only what the plug-in relies on.
//
// The in-memory store. Objects are JObjects kept by GraphQL type name ("Product", "Order", "ProductVariant" ...),
// each with "id": "gid://shopify/<Type>/<n>" (n from a per-type counter; REST shows the same n as a number).
// It is changed only by the requests the server receives, or filled from a seed file.
//
// Seed file format (a JSON object whose keys are GraphQL type names; the value is one object or a list):
// {
//   "Shop":    { "name": "Acme", "currencyCode": "EUR", "ianaTimezone": "Europe/Berlin" },    // merged over the defaults
//   "Product": [ { "id": "gid://shopify/Product/7", "title": "Hat",
//                  "variants": [ { "id": "gid://shopify/ProductVariant/3", "sku": "H-1" } ] },
//                { "title": "Scarf" } ],                                 // no id: the next free one (Product/8)
//   "Order":   [ { "id": 1001, "email": "a@b.c", "created_at": "2024-05-01T10:00:00Z" } ] // a number n = gid://shopify/Order/n
// }
// Nested objects carrying a gid "id" are indexed too (node(id:) and REST /variants/3.json find them) and advance
// their type's counter. Keys may be camelCase (GraphQL) or snake_case (REST): readers on each side fall back to the
// other spelling (Json.Get). "created_at"/"updated_at" are stamped when the object has no created/updated time.
//
// Thread safety: every method locks Sync (re-entrant); the server runs each request under the same lock, so
// resolvers may read and change live objects freely.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

public sealed class ShopifyStore
{
    readonly object _sync = new object();
    readonly Dictionary<string, SortedDictionary<long, JObject>> _byType = new();
    readonly Dictionary<string, JObject> _index = new();   // gid -> object (top level or nested)
    readonly Dictionary<string, long> _counters = new();

    public object Sync => _sync;
    public string Now => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static string Gid(string type, long n) => "gid://shopify/" + type + "/" + n;

    /// Accepts "gid://shopify/T/n" (also with "?model_name=..."); false for anything else.
    public static bool TryParseGid(JToken id, out string type, out long n)
    {
        type = null; n = 0;
        var s = id?.Type == JTokenType.String ? (string)id : null;
        if (s == null || !s.StartsWith("gid://shopify/", StringComparison.Ordinal)) return false;
        var q = s.IndexOf('?'); if (q >= 0) s = s.Substring(0, q);
        var parts = s.Substring(14).Split('/');
        if (parts.Length != 2 || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out n)) return false;
        type = parts[0];
        return true;
    }

    public static string TypeOf(JToken id) => TryParseGid(id, out var t, out _) ? t : null;

    public string NewId(string type)
    {
        lock (_sync)
        {
            _counters.TryGetValue(type, out var n);
            _counters[type] = ++n;
            return Gid(type, n);
        }
    }

    /// Stores a new top-level object of the type; its id is kept when it is a gid of the type or a number, else assigned.
    public JObject Add(string type, JObject obj)
    {
        lock (_sync)
        {
            long n;
            var id = obj["id"];
            if (TryParseGid(id, out var t, out n) && t == type) { }
            else if (id != null && (id.Type == JTokenType.Integer || id.Type == JTokenType.String) && long.TryParse((string)id, out n) && n > 0) { }
            else TryParseGid(NewId(type), out _, out n);
            Json.SetId(obj, Gid(type, n));
            Bump(type, n);
            if (Json.Get(obj, "created_at") == null) obj["created_at"] = Now;
            if (Json.Get(obj, "updated_at") == null) obj["updated_at"] = Json.Get(obj, "created_at");
            if (!_byType.TryGetValue(type, out var bucket)) _byType[type] = bucket = new SortedDictionary<long, JObject>();
            if (bucket.TryGetValue(n, out var old)) Unindex(old);
            bucket[n] = obj;
            Index(obj);
            return obj;
        }
    }

    public JObject Get(string gid)
    {
        if (gid == null) return null;
        var q = gid.IndexOf('?'); if (q >= 0) gid = gid.Substring(0, q);
        lock (_sync) return _index.TryGetValue(gid, out var o) ? o : null;
    }

    public JObject Get(string type, long n) => Get(Gid(type, n));

    /// Top-level objects of a type, by id.
    public List<JObject> All(string type)
    {
        lock (_sync) return _byType.TryGetValue(type, out var b) ? b.Values.ToList() : new List<JObject>();
    }

    public JObject Shop => All("Shop").FirstOrDefault();

    /// Merges the changes into the stored object (objects recursively, lists of objects with ids by id), stamps updated_at.
    public JObject Update(string gid, JObject changes)
    {
        lock (_sync)
        {
            var target = Get(gid);
            if (target == null) return null;
            Unindex(target);
            changes = (JObject)changes.DeepClone();
            changes.Remove("id");
            Merge(target, changes);
            target[Json.Has(target, "updatedAt") && !target.ContainsKey("updated_at") ? "updatedAt" : "updated_at"] = Now;
            Index(target);
            return target;
        }
    }

    /// Removes a top-level object, or a nested one from the list that holds it.
    public bool Remove(string gid)
    {
        lock (_sync)
        {
            var o = Get(gid);
            if (o == null) return false;
            Unindex(o);
            if (TryParseGid(o["id"], out var type, out var n) && _byType.TryGetValue(type, out var b) && b.TryGetValue(n, out var top) && top == o) b.Remove(n);
            else if (o.Parent is JArray) o.Remove();
            else if (o.Parent is JProperty p) p.Value = JValue.CreateNull();
            return true;
        }
    }

    /// Re-reads the ids inside an object after a resolver changed it in place (new nested objects with gids).
    public void Reindex(JObject o) { lock (_sync) { Unindex(o); Index(o); } }

    public void LoadSeedFile(string path) => LoadSeed((JObject)Json.Parse(File.ReadAllText(path, Encoding.UTF8)));

    public void LoadSeed(JObject seed)
    {
        lock (_sync)
        {
            foreach (var p in seed.Properties())
            {
                var items = p.Value is JArray a ? a.OfType<JObject>().ToList() : p.Value is JObject one ? new List<JObject> { one } : new List<JObject>();
                foreach (var item in items)
                {
                    var copy = (JObject)item.DeepClone();
                    if (p.Name == "Shop" && Shop != null) { copy.Remove("id"); Merge(Shop, copy); Reindex(Shop); }
                    else Add(p.Name, copy);
                }
            }
        }
    }

    /// Objects merge recursively; a list whose new items carry ids merges item by item (others are appended); anything else is replaced.
    public static void Merge(JObject target, JObject changes)
    {
        foreach (var p in changes.Properties())
        {
            var cur = target[p.Name];
            if (cur is JObject co && p.Value is JObject no) Merge(co, no);
            else if (cur is JArray ca && p.Value is JArray na && na.Count > 0 && na.All(x => x is JObject xo && xo["id"] != null))
            {
                foreach (JObject item in na)
                {
                    var match = ca.OfType<JObject>().FirstOrDefault(x => Json.SameId(x["id"], item["id"]));
                    if (match != null) { var c = (JObject)item.DeepClone(); c.Remove("id"); Merge(match, c); }
                    else ca.Add(item.DeepClone());
                }
            }
            else target[p.Name] = p.Value.DeepClone();
        }
    }

    void Bump(string type, long n)
    {
        _counters.TryGetValue(type, out var c);
        if (n > c) _counters[type] = n;
    }

    void Index(JObject o)
    {
        foreach (var x in o.DescendantsAndSelf().OfType<JObject>())
            if (TryParseGid(x["id"], out var t, out var n)) { _index[Gid(t, n)] = x; Bump(t, n); }
    }

    void Unindex(JObject o)
    {
        foreach (var x in o.DescendantsAndSelf().OfType<JObject>())
            if (TryParseGid(x["id"], out var t, out var n) && _index.TryGetValue(Gid(t, n), out var cur) && cur == x) _index.Remove(Gid(t, n));
    }
}

/// JSON helpers shared by the REST and GraphQL sides.
public static class Json
{
    /// Property by name, falling back to the snake_case / camelCase spelling; a dotted name walks objects. Null when absent.
    public static JToken Get(JObject o, string name)
    {
        if (o == null || name == null) return null;
        var dot = name.IndexOf('.');
        if (dot > 0) return Get(Get(o, name.Substring(0, dot)) as JObject, name.Substring(dot + 1));
        if (o.TryGetValue(name, out var v)) return v;
        var s = Snake(name); if (s != name && o.TryGetValue(s, out v)) return v;
        var c = Camel(name); if (c != name && o.TryGetValue(c, out v)) return v;
        return null;
    }

    /// Sets "id" as the first property.
    public static void SetId(JObject o, string gid) { o.Remove("id"); o.AddFirst(new JProperty("id", gid)); }

    public static bool Has(JObject o, string name) => Get(o, name) != null;

    public static bool IsBlank(JToken t) =>
        t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined || (t.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)t));

    public static string Snake(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch) && i > 0 && name[i - 1] != '_' && !char.IsUpper(name[i - 1])) sb.Append('_');
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    public static string Camel(string name)
    {
        var parts = name.Split('_');
        return parts[0] + string.Concat(parts.Skip(1).Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1)));
    }

    public static string Pascal(string name) => string.IsNullOrEmpty(name) ? name : char.ToUpperInvariant(name[0]) + Camel(name).Substring(1);

    /// The n of a gid or a plain number (as number or text); null otherwise.
    public static long? IdNumber(JToken t)
    {
        if (t == null) return null;
        if (ShopifyStore.TryParseGid(t, out _, out var n)) return n;
        if ((t.Type == JTokenType.Integer || t.Type == JTokenType.String) && long.TryParse((string)t, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return n;
        return null;
    }

    /// Same object id: equal numbers, and equal types when both are gids.
    public static bool SameId(JToken a, JToken b)
    {
        var na = IdNumber(a); var nb = IdNumber(b);
        if (na == null || nb == null) return a != null && b != null && (string)a == (string)b;
        var ta = ShopifyStore.TypeOf(a); var tb = ShopifyStore.TypeOf(b);
        return na == nb && (ta == null || tb == null || ta == tb);
    }

    public static int? Int(JToken t)
    {
        if (Json.IsBlank(t)) return null;
        if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (int)(double)t;
        return int.TryParse((string)t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (int?)null;
    }

    public static bool? Bool(JToken t)
    {
        if (Json.IsBlank(t)) return null;
        if (t.Type == JTokenType.Boolean) return (bool)t;
        return bool.TryParse((string)t, out var b) ? b : (bool?)null;
    }

    public static DateTime? Date(JToken t)
    {
        if (Json.IsBlank(t)) return null;
        if (t.Type == JTokenType.Date) return ((DateTime)t).ToUniversalTime();
        var s = ((string)t).Trim('\'', '"');
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTime?)null;
    }

    /// Parses JSON keeping date-like strings as strings and decimals exact.
    public static JToken Parse(string text)
    {
        using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
        {
            var t = JToken.ReadFrom(r);
            while (r.Read()) if (r.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text after the JSON value.");
            return t;
        }
    }

    public static string Text(JToken t, Formatting f = Formatting.None) => t == null ? "null" : t.ToString(f);
}
