// Stand-in for the Shopify Admin API, written from what the connector sends: the Bulk root fields.
// stagedUploadsCreate hands out a target on this server (POST /staged-uploads/, multipart, no credentials) whose "key"
// parameter is the stagedUploadPath; bulkOperationRunMutation runs the mutation once per uploaded JSONL line through the
// same resolvers (the line is the variables) and bulkOperationRunQuery runs the query and writes its connection nodes, a
// nested connection's nodes carrying __parentId. Both finish at once; bulkOperation(id) reports them and the result
// is downloaded from GET /bulk-results/<n>.jsonl (no credentials).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GraphQLParser;
using GraphQLParser.AST;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class BulkResolvers
    {
        static readonly string[] Final = { "COMPLETED", "FAILED", "CANCELED", "EXPIRED" };

        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;
            var uploads = new Dictionary<string, string>();     // key -> uploaded JSONL text (null until uploaded)
            var results = new Dictionary<string, string>();     // operation gid -> result JSONL
            var operations = new List<JObject>();

            g.Mutation("stagedUploadsCreate", c =>
            {
                var ue = c.UserErrors();
                var targets = new JArray();
                var input = c.Arr("input") ?? new JArray();
                for (int i = 0; i < input.Count; i++)
                {
                    ue.Required(input[i], "resource"); ue.Required(input[i], "filename");
                    // Any resource other than BULK_MUTATION_VARIABLES is refused here, whereas
                    // Shopify's stagedUploadsCreate also accepts resources such as IMAGE and FILE.
                    if ((string)input[i]["resource"] != null && (string)input[i]["resource"] != "BULK_MUTATION_VARIABLES")
                        ue.Add("Only BULK_MUTATION_VARIABLES uploads are kept by the stand-in", "INVALID", "input", i.ToString(), "resource");
                    if (ue.Any) continue;
                    var key = "tmp/bulk/" + Guid.NewGuid().ToString("N") + "/" + (string)input[i]["filename"];
                    uploads[key] = null;
                    // Targets here point at this server and carry only "key" and "Content-Type".
                    // Shopify's targets point at cloud storage and carry signing parameters as
                    // well.
                    targets.Add(new JObject
                    {
                        ["url"] = server.BaseUrl + "/staged-uploads/",
                        ["resourceUrl"] = null,
                        ["parameters"] = new JArray(
                            new JObject { ["name"] = "key", ["value"] = key },
                            new JObject { ["name"] = "Content-Type", ["value"] = (string)input[i]["mimeType"] ?? "text/jsonl" })
                    });
                }
                return ue.Payload(new JObject { ["stagedTargets"] = ue.Any ? new JArray() : targets });
            });

            server.Route("POST", "/staged-uploads/", req =>
            {
                var parts = Multipart(req);
                if (!parts.TryGetValue("key", out var key) || !uploads.ContainsKey(key) || !parts.TryGetValue("file", out var file))
                    return Reply.Bytes(400, "application/xml", Encoding.UTF8.GetBytes("<Error><Code>InvalidArgument</Code><Message>Unknown key or no file</Message></Error>"));
                uploads[key] = file;
                return Reply.Bytes(201, "application/xml", Encoding.UTF8.GetBytes("<PostResponse><Key>" + key + "</Key></PostResponse>"));
            }, requireAuth: false);

            server.Route("GET", "/bulk-results/", req =>
            {
                var id = ShopifyStore.Gid("BulkOperation", long.TryParse(req.Path.Substring("/bulk-results/".Length).Replace(".jsonl", ""), out var n) ? n : -1);
                return results.TryGetValue(id, out var text)
                    ? Reply.Bytes(200, "application/jsonl", Encoding.UTF8.GetBytes(text))
                    : Reply.Bytes(404, "application/xml", Encoding.UTF8.GetBytes("<Error><Code>NoSuchKey</Code></Error>"));
            }, requireAuth: false);

            JObject Operation(string type, string query, List<string> lines)
            {
                var op = c0(type, query);
                operations.Add(op);
                var id = (string)op["id"];
                results[id] = string.Concat(lines.Select(l => l + "\n"));
                op["status"] = "COMPLETED";
                op["completedAt"] = server.Store.Now;
                op["objectCount"] = lines.Count.ToString();
                op["rootObjectCount"] = lines.Count.ToString();
                op["fileSize"] = Encoding.UTF8.GetByteCount(results[id]).ToString();
                op["url"] = lines.Count == 0 ? null : server.BaseUrl + "/bulk-results/" + Json.IdNumber(id) + ".jsonl";
                return op;
            }

            JObject c0(string type, string query) => new JObject
            {
                ["id"] = server.Store.NewId("BulkOperation"),
                ["type"] = type,
                ["query"] = query,
                ["status"] = "CREATED",
                ["errorCode"] = null,
                ["createdAt"] = server.Store.Now,
                ["url"] = null,
                ["partialDataUrl"] = null,
            };

            JObject Start(UserErrors ue, JObject op) => ue.Payload(new JObject { ["bulkOperation"] = op?.DeepClone() });

            g.Mutation("bulkOperationRunMutation", c =>
            {
                var ue = c.UserErrors();
                var mutation = c.Str("mutation"); var path = c.Str("stagedUploadPath");
                ue.Required(c.Args, "mutation"); ue.Required(c.Args, "stagedUploadPath");
                if (ue.Any) return Start(ue, null);
                if (!uploads.TryGetValue(path, out var text) || text == null)
                    return Start(ue.Add("The JSONL file could not be found. Try uploading the file again, and check that you've entered the URL correctly for the stagedUploadPath mutation argument.", "NO_SUCH_FILE", "stagedUploadPath"), null);
                var error = RootFields(mutation, OperationType.Mutation, out var root);
                if (error == null && !g.Has(root, true)) error = "Field '" + root + "' doesn't exist on type 'Mutation'";
                if (error != null) return Start(ue.Add("Failed to parse the mutation - " + error, "INVALID_MUTATION", "mutation"), null);
                var lines = new List<string>();
                var source = text.Split('\n');
                for (int i = 0, n = 0; i < source.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(source[i])) continue;
                    JObject result;
                    try { result = g.Execute(mutation, (JObject)Json.Parse(source[i])); }
                    catch (Exception e) { result = new JObject { ["errors"] = new JArray(new JObject { ["message"] = "Invalid JSONL line: " + e.Message }) }; }
                    var line = new JObject();
                    if (result["data"] != null) line["data"] = result["data"];
                    if (result["errors"] != null) line["errors"] = result["errors"];
                    line["__lineNumber"] = n++;
                    lines.Add(Json.Text(line));
                }
                return Start(ue, Operation("MUTATION", mutation, lines));
            });

            g.Mutation("bulkOperationRunQuery", c =>
            {
                var ue = c.UserErrors();
                var query = c.Str("query");
                ue.Required(c.Args, "query");
                if (ue.Any) return Start(ue, null);
                var error = RootFields(query, OperationType.Query, out _);
                var answer = error == null ? g.Execute(query) : null;
                if (error == null && answer["errors"] is JArray errs && errs.Count > 0) error = string.Join("; ", errs.Select(e => (string)e["message"]));
                if (error != null) return Start(ue.Add("Invalid bulk query: " + error, "INVALID", "query"), null);
                var lines = new List<string>();
                foreach (var p in ((JObject)answer["data"]).Properties()) Emit(p.Value, null, lines);
                return Start(ue, Operation("QUERY", query, lines));
            });

            g.Query("bulkOperation", c => operations.FirstOrDefault(o => (string)o["id"] == c.Str("id")));

            g.Mutation("bulkOperationCancel", c =>
            {
                var ue = c.UserErrors();
                var op = operations.FirstOrDefault(o => (string)o["id"] == c.Str("id"));
                if (op == null) ue.Add("Bulk operation does not exist", "NOT_FOUND", "id");
                else if (Final.Contains((string)op["status"])) ue.Add("A bulk operation cannot be canceled when it is " + ((string)op["status"]).ToLowerInvariant(), "INVALID", "id");
                else { op["status"] = "CANCELED"; op["partialDataUrl"] = op["url"]; op["url"] = null; }
                return ue.Payload(new JObject { ["bulkOperation"] = op?.DeepClone() });
            });
        }

        // null when the document holds one operation of the kind with exactly one root field (named in root).
        static string RootFields(string document, OperationType kind, out string root)
        {
            root = null;
            try
            {
                var ops = Parser.Parse(document ?? "").Definitions.OfType<GraphQLOperationDefinition>().ToList();
                if (ops.Count != 1 || ops[0].Operation != kind) return "expected one " + kind.ToString().ToLowerInvariant() + " operation";
                var fields = ops[0].SelectionSet.Selections.OfType<GraphQLField>().ToList();
                if (kind == OperationType.Mutation && fields.Count != 1) return "expected exactly one root field";
                root = fields.FirstOrDefault()?.Name.StringValue;
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        // The nodes of each connection become lines; a nested connection is taken out of its node and its nodes carry
        // __parentId = the id of the nearest enclosing node.
        static void Emit(JToken value, string parentId, List<string> lines)
        {
            if (value is JArray array) { foreach (var item in array) Emit(item, parentId, lines); return; }
            if (!(value is JObject o)) return;
            var nodes = o["edges"] is JArray edges ? edges.Select(e => e is JObject eo ? eo["node"] : null).ToList()
                : o["nodes"] is JArray ns ? ns.ToList() : null;
            if (nodes != null)
            {
                foreach (var node in nodes.OfType<JObject>())
                {
                    var line = (JObject)node.DeepClone();
                    var nested = Nested(line);
                    if (parentId != null) line["__parentId"] = parentId;
                    lines.Add(Json.Text(line));
                    foreach (var n in nested) Emit(n, (string)line["id"] ?? parentId, lines);
                }
                return;
            }
            foreach (var n in Nested(o)) Emit(n, (string)o["id"] ?? parentId, lines);
        }

        // Removes (and returns) the connections found in the object's fields, at any depth outside other connections.
        static List<JToken> Nested(JObject o)
        {
            var found = new List<JToken>();
            foreach (var p in o.Properties().ToList())
            {
                if (p.Value is JObject po && (po["edges"] is JArray || po["nodes"] is JArray)) { found.Add(po); p.Remove(); }
                else if (p.Value is JObject inner) found.AddRange(Nested(inner));
            }
            return found;
        }

        // The form fields of a multipart/form-data body (a file part under its field name).
        static Dictionary<string, string> Multipart(HttpRequestData req)
        {
            var parts = new Dictionary<string, string>();
            var type = req.ContentType ?? "";
            var at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return parts;
            var boundary = "--" + type.Substring(at + 9).Trim().Trim('"');
            foreach (var part in req.Text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                var head = part.Substring(0, split);
                var name = System.Text.RegularExpressions.Regex.Match(head, "name=\"([^\"]*)\"").Groups[1].Value;
                var body = part.Substring(split + 4);
                if (body.EndsWith("\r\n")) body = body.Substring(0, body.Length - 2);
                parts[name] = body;
            }
            return parts;
        }
    }
}
