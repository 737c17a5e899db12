// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// Pelrobex.Utils.Xml: JSON paths, JSON building and JSON-to-XML conversion.
//
// JSON paths: segments separated by '/' (or by '.' when the path holds no '/'); a leading '/' starts at the
// document root, otherwise at the current node. A segment is a property name, optionally followed by
//   []          an array (writing: the value lives in an array element; reading: same as the bare name),
//   [n]         the n-th element of an array (1-based),
//   [key='v']   the array elements whose property key equals v.
// When reading, arrays met on the way are walked element by element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Utils.Xml
{
    public enum MergeNodeAction
    {
        Normal,    // reuse what exists on the path (the last element of an array)
        NoMerge,   // start a new element in the last array of the path
        Append,    // create what is missing on the path
    }

    public class JSONNodeDefinition
    {
        public string Name { get; set; }
        public bool IsPredicate { get; set; }
        internal bool IsArray { get; set; }
        internal string Predicate { get; set; }
    }

    public class JSONParser
    {
        public List<JSONNodeDefinition> Parse(string path) => JsonPath.Parse(path, out _);

        // The first node at the path: the property holding it (or the container itself for array elements).
        public static JContainer GetToken(JToken token, string path)
        {
            JToken match = JsonPath.Select(token, token, path).FirstOrDefault();
            if (match == null) return null;
            return match.Parent as JProperty ?? match as JContainer;
        }

        public static JContainer GetToken(string json, string path) => GetToken(JsonPath.Load(json), path);
    }

    public static class JSONHelper
    {
        // Inserts (or replaces) a property in the object at container; a JProperty container means its value,
        // an array container means its last element (a new one for NoMerge).
        public static void InsertNode(JContainer container, JProperty property, MergeNodeAction mergeAction, bool keepExisting = false)
        {
            JObject target = JsonPath.ObjectAt(container, mergeAction == MergeNodeAction.NoMerge);
            JProperty existing = target.Property(property.Name);
            if (existing == null) target.Add(property);
            else if (!keepExisting) existing.Value = property.Value;
        }

        // Walks (creating as needed) the path below container; returns the last property, or the array element
        // when the path ends with an array.
        public static JToken MergeNodeTokenPath(JContainer container, List<JSONNodeDefinition> tokens, MergeNodeAction mergeAction)
        {
            JToken current = container;
            int lastArray = tokens == null ? -1 : tokens.FindLastIndex(t => t.IsArray);
            for (int i = 0; tokens != null && i < tokens.Count; i++)
            {
                JSONNodeDefinition token = tokens[i];
                JObject owner = JsonPath.ObjectAt((JContainer)current, false);
                JProperty property = owner.Property(token.Name);
                if (token.IsArray)
                {
                    if (property == null) owner.Add(property = new JProperty(token.Name, new JArray()));
                    else if (!(property.Value is JArray)) property.Value = new JArray();
                    current = JsonPath.ElementOf((JArray)property.Value, mergeAction == MergeNodeAction.NoMerge && i == lastArray);
                }
                else
                {
                    if (property == null)
                    {
                        property = new JProperty(token.Name, new JObject());
                        owner.Add(property);
                    }
                    current = property;
                }
            }
            return current;
        }

        public static object ValueFromProperty(JProperty property)
        {
            if (property?.Value is JValue value) return value.Value;
            return property?.Value.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    public static class JSONConverter
    {
        public static XmlDocument ConvertJSON(string json)
        {
            // The document element is the answer's first property (its first item when it holds a list):
            // "/data/..." over a GraphQL answer, "/product/id" or "/fulfillment_orders[1]/id" over a REST one.
            string text = (json ?? string.Empty).Trim();
            JProperty first = text.StartsWith("{") ? ((JObject)JsonPath.Load(text)).Properties().FirstOrDefault() : null;
            if (first == null) return new XmlDocument();
            JToken value = first.Value is JArray list ? list.FirstOrDefault() : first.Value;
            return JsonConvert.DeserializeXmlNode(new JObject(new JProperty(first.Name, value)).ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    public static class XmlHelper
    {
        public static string GetNodeValue(XmlNode node) => node is XmlAttribute a ? a.Value : node?.InnerText;
    }

    internal static class JsonPath
    {
        internal static JToken Load(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json ?? string.Empty)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        internal static List<JSONNodeDefinition> Parse(string path, out bool absolute)
        {
            path = (path ?? string.Empty).Trim();
            absolute = path.StartsWith("/");
            char separator = path.IndexOf('/') >= 0 ? '/' : '.';
            var nodes = new List<JSONNodeDefinition>();
            var segment = new StringBuilder();
            int depth = 0;
            foreach (char c in path + separator)
            {
                if (c == '[') depth++;
                if (c == ']') depth--;
                if (c == separator && depth == 0)
                {
                    string s = segment.ToString().Trim();
                    segment.Clear();
                    if (s.Length == 0) continue;
                    int open = s.IndexOf('[');
                    var node = new JSONNodeDefinition { Name = (open < 0 ? s : s.Substring(0, open)).TrimStart('@') };
                    if (open >= 0)
                    {
                        string inner = s.Substring(open + 1, s.LastIndexOf(']') - open - 1).Trim();
                        if (inner.Length == 0) node.IsArray = true;
                        else { node.IsPredicate = true; node.Predicate = inner; }
                    }
                    nodes.Add(node);
                }
                else segment.Append(c);
            }
            return nodes;
        }

        // Every node the path reaches from start (or from root for an absolute path).
        internal static IEnumerable<JToken> Select(JToken root, JToken start, string path)
        {
            List<JSONNodeDefinition> nodes = Parse(path, out bool absolute);
            IEnumerable<JToken> current = new[] { absolute ? root : start };
            foreach (JSONNodeDefinition node in nodes)
            {
                var next = new List<JToken>();
                foreach (JToken token in current.SelectMany(Expand))
                {
                    IEnumerable<JToken> candidates;
                    if (node.Name == "" || node.Name == ".") candidates = new[] { token };
                    else if (node.Name == "*") candidates = (token as JObject)?.Properties().Select(p => p.Value) ?? Enumerable.Empty<JToken>();
                    else if (token is JObject obj && obj.TryGetValue(node.Name, out JToken value)) candidates = new[] { value };
                    else continue;
                    next.AddRange(node.IsPredicate ? candidates.SelectMany(c => ApplyPredicate(c, node.Predicate)) : candidates);
                }
                current = next;
            }
            return current.Where(t => t != null);
        }

        private static IEnumerable<JToken> Expand(JToken token) => token is JArray array ? (IEnumerable<JToken>)array : new[] { token };

        private static IEnumerable<JToken> ApplyPredicate(JToken candidate, string predicate)
        {
            if (int.TryParse(predicate, out int position))
            {
                if (candidate is JArray array) { if (position >= 1 && position <= array.Count) yield return array[position - 1]; }
                else if (position == 1) yield return candidate;
                yield break;
            }
            int eq = predicate.IndexOf('=');
            if (eq < 0) yield break;
            string key = predicate.Substring(0, eq).Trim().TrimStart('@');
            string expected = predicate.Substring(eq + 1).Trim().Trim('\'', '"');
            foreach (JToken element in Expand(candidate))
                if (element is JObject obj && obj[key] != null && Text(obj[key]) == expected)
                    yield return element;
        }

        // Scalar text of a value (null for JSON null); arrays of scalars joined by the list separator.
        internal static string Text(JToken token)
        {
            switch (token)
            {
                case null: return null;
                case JValue value: return value.Type == JTokenType.Null ? null : Utils.Converter.ToText(value.Value);
                case JArray array when array.All(e => e is JValue): return string.Join(TextUtil.ListSeparator, array.Select(Text));
                default: return token.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        // The object a value is inserted into (see JSONHelper.InsertNode).
        internal static JObject ObjectAt(JContainer container, bool newElement)
        {
            switch (container)
            {
                case JObject obj: return obj;
                case JArray array: return ElementOf(array, newElement);
                case JProperty property:
                    if (property.Value is JObject o) return o;
                    if (property.Value is JArray a) return ElementOf(a, newElement);
                    var created = new JObject();
                    property.Value = created;
                    return (JObject)property.Value;
                default: throw new ArgumentException("Cannot insert a JSON property into " + container?.Type);
            }
        }

        internal static JObject ElementOf(JArray array, bool newElement)
        {
            if (!newElement && array.Count > 0 && array.Last is JObject last) return last;
            array.Add(new JObject());
            return (JObject)array.Last;
        }
    }
}
