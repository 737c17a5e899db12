/*
 * Rewrites a JSON response body. Next to each array whose normalised path is configured, it adds
 * one new array per key pair, holding that key's values from the array's elements. Paths are
 * matched in the form produced by GraphQLNestedConnectionPager.NormalisePath. When nothing is
 * configured or nothing matches, the body string comes back untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    ///	For each array at a configured path, adds beside it one array per configured pair, holding
    ///	the value of the pair's key in each element. Missing and null values are left out.
    /// </summary>
    internal static class GraphQLArrayProjector
    {
        public static string Apply(string body, GraphQLReaderOptions options)
        {
            if (options?.Projections == null || options.Projections.Count == 0)
                return body;

            JObject doc = JObject.Parse(body);
            bool changed = false;

            // ToList takes a snapshot first, because the properties added below would otherwise
            // change the tree while it is being enumerated.
            foreach (JProperty property in doc.Descendants().OfType<JProperty>().ToList())
            {
                if (!(property.Value is JArray array))
                    continue;

                string path = GraphQLNestedConnectionPager.NormalisePath(property.Path);
                if (path == null ||
                    !options.Projections.TryGetValue(path, out Dictionary<string, string> pairs)
                    || pairs == null)
                    continue;

                // The new arrays go on the object that owns the array property, so they sit beside
                // it.
                JObject element = (JObject)property.Parent;
                foreach (KeyValuePair<string, string> pair in pairs)
                {
                    // An existing property of that name is refused, not overwritten. Two pairs
                    // giving the same new name also fail, because the first addition makes the
                    // second collide.
                    if (element.Property(pair.Value) != null)
                        throw new ShopifyGraphQLException(string.Format(
                            ShopifyRsrc.GRAPH_QL_PROJECTION_COLLISION, pair.Value, path));

                    JArray flattened = new JArray();
                    foreach (JToken record in array)
                    {
                        // Every element must be an object; one scalar element fails the whole
                        // projection.
                        if (!(record is JObject recordObject))
                            throw new ShopifyGraphQLException(string.Format(
                                ShopifyRsrc.GRAPH_QL_PROJECTION_NOT_OBJECT, path, pair.Value));

                        JToken value = recordObject[pair.Key];
                        if (value == null || value.Type == JTokenType.Null)
                            continue;

                        flattened.Add(value.DeepClone());
                    }

                    element.Add(pair.Value, flattened);
                    changed = true;
                }
            }

            // An unchanged body is returned exactly as given, keeping its original formatting.
            return changed ? doc.ToString(Newtonsoft.Json.Formatting.None) : body;
        }
    }
}
