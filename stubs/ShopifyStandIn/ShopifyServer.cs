// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (its GraphQL requests, REST paths, bulk uploads and downloads). It is not Shopify: it keeps only what the plug-in relies on.
//
// The HTTP server (System.Net.HttpListener on 127.0.0.1). Tests start it in-process:
//     using (var shop = new ShopifyServer(token: "secret")) { shop.Start(0); ... shop.BaseUrl ... shop.Store ... }
// Routes: POST /admin/api/<version>/graphql.json -> GraphQLEngine; /admin/api/<version>/<resource>...json -> RestApi;
// extra routes (bulk uploads/downloads) through Route(). Credentials: X-Shopify-Access-Token == token, or HTTP Basic
// whose password == token (the user is the API key, not checked). Without a token any non-empty credential passes;
// a request with none is refused with 401.
// Resolver modules are listed in Modules: a business area adds one line there.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn;

public sealed class HttpRequestData
{
    public string Method = "GET";
    public string Path = "/";
    public NameValueCollection Query = new NameValueCollection();
    public NameValueCollection Headers = new NameValueCollection();
    public string ContentType;
    public byte[] Body = new byte[0];
    public string Text => Encoding.UTF8.GetString(Body);
}

public sealed class Reply
{
    public int Status = 200;
    public string ContentType = "application/json; charset=utf-8";
    public byte[] Body = new byte[0];

    public static Reply Json(int status, JToken body) => Bytes(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(ShopifyStandIn.Json.Text(body)));
    public static Reply Bytes(int status, string contentType, byte[] body) => new Reply { Status = status, ContentType = contentType, Body = body };
}

public sealed class ShopifyServer : IDisposable
{
    /// Each module registers its root fields, field resolvers and routes. Add a business area here.
    public static readonly List<Action<ShopifyServer>> Modules = new List<Action<ShopifyServer>>
    {
        CoreResolvers.Register,
        ReadsResolvers.Register,
        BulkResolvers.Register,
        ProductsResolvers.Register,
        InventoryMetafieldsResolvers.Register,
        CustomersCompaniesResolvers.Register,
        OrdersEditsResolvers.Register,
        CancelsFulfillmentsTransactionsResolvers.Register,
        PricelistsCatalogsResolvers.Register,
    };

    static readonly Regex GraphQLPath = new Regex(@"^/admin/api/(?:[^/]+/)?graphql\.json$", RegexOptions.IgnoreCase);
    readonly List<(string method, string prefix, Func<HttpRequestData, Reply> handler, bool auth)> _routes = new List<(string, string, Func<HttpRequestData, Reply>, bool)>();
    HttpListener _listener;
    Thread _loop;

    public ShopifyStore Store { get; }
    public GraphQLEngine GraphQL { get; }
    public RestApi Rest { get; }
    public string Token { get; }
    public int Port { get; private set; }
    public string BaseUrl => "http://127.0.0.1:" + Port;
    /// The next n requests to the shop are refused with 429 (Shopify's rate limit), e.g. for a client's retry.
    public int TooManyRequests { get; set; }
    /// Receives one line per request when set (the command line sets it with --verbose).
    public Action<string> Log { get; set; }

    public ShopifyServer(string token = null, ShopifyStore store = null)
    {
        Token = string.IsNullOrEmpty(token) ? null : token;
        Store = store ?? new ShopifyStore();
        GraphQL = new GraphQLEngine(Store);
        Rest = new RestApi(this);
        if (Store.Shop == null) Store.Add("Shop", CoreResolvers.DefaultShop());
        foreach (var m in Modules) m(this);
    }

    /// Starts listening on 127.0.0.1:port (0 = a free port); returns the port.
    public int Start(int port = 0)
    {
        for (int attempt = 0; ; attempt++)
        {
            var p = port != 0 ? port : FreePort();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + p + "/");
            try { l.Start(); }
            catch (Exception) when (port == 0 && attempt < 5) { l.Close(); continue; }
            _listener = l; Port = p;
            break;
        }
        _loop = new Thread(Loop) { IsBackground = true, Name = "ShopifyStandIn" };
        _loop.Start();
        return Port;
    }

    static int FreePort()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        try { return ((IPEndPoint)t.LocalEndpoint).Port; } finally { t.Stop(); }
    }

    public void Stop()
    {
        var l = _listener; _listener = null;
        if (l == null) return;
        try { l.Stop(); l.Close(); } catch (Exception) { }
    }

    public void Dispose() => Stop();

    /// An extra route (longest prefix wins), e.g. the staged-upload target: Route("POST", "/staged-uploads/", h, requireAuth: false).
    public void Route(string method, string pathPrefix, Func<HttpRequestData, Reply> handler, bool requireAuth = true)
    {
        _routes.Add((method, pathPrefix, handler, requireAuth));
        _routes.Sort((a, b) => b.prefix.Length.CompareTo(a.prefix.Length));
    }

    void Loop()
    {
        while (_listener != null)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { if (_listener == null) return; continue; }
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    void Serve(HttpListenerContext ctx)
    {
        try
        {
            var r = ctx.Request;
            var req = new HttpRequestData
            {
                Method = r.HttpMethod.ToUpperInvariant(),
                Path = Uri.UnescapeDataString(r.Url.AbsolutePath),
                Query = HttpUtility.ParseQueryString(r.Url.Query),
                Headers = r.Headers,
                ContentType = r.ContentType
            };
            using (var ms = new MemoryStream()) { r.InputStream.CopyTo(ms); req.Body = ms.ToArray(); }
            var reply = Handle(req);
            Log?.Invoke($"{req.Method} {r.Url.PathAndQuery} -> {reply.Status}");
            var resp = ctx.Response;
            resp.StatusCode = reply.Status;
            resp.ContentType = reply.ContentType;
            resp.ContentLength64 = reply.Body.Length;
            resp.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            resp.OutputStream.Close();
        }
        catch (Exception e)
        {
            Log?.Invoke("request failed: " + e.Message);
            try { ctx.Response.Abort(); } catch (Exception) { }
        }
    }

    /// Dispatches a request without HTTP (tests may call it directly).
    public Reply Handle(HttpRequestData req)
    {
        try
        {
            lock (Store.Sync)
            {
                foreach (var (method, prefix, handler, auth) in _routes)
                    if ((method == null || method == req.Method) && req.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return auth && !Authorized(req) ? Unauthorized() : handler(req);
                if (!Authorized(req)) return Unauthorized();
                if (TooManyRequests > 0) { TooManyRequests--; return Reply.Json(429, new JObject { ["errors"] = "Exceeded 2 calls per second for api client. Reduce request rates to resume uninterrupted service." }); }
                if (GraphQLPath.IsMatch(req.Path)) return GraphQLRequest(req);
                if (req.Path.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase)) return Rest.Handle(req);
                return Reply.Json(404, new JObject { ["errors"] = "Not Found" });
            }
        }
        catch (Exception e)
        {
            return Reply.Json(500, new JObject { ["errors"] = e.GetType().Name + ": " + e.Message });
        }
    }

    public bool Authorized(HttpRequestData req)
    {
        var token = req.Headers["X-Shopify-Access-Token"];
        if (!string.IsNullOrEmpty(token)) return Token == null || token == Token;
        var auth = req.Headers["Authorization"];
        if (auth != null && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string decoded;
            try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())); }
            catch (FormatException) { return false; }
            var colon = decoded.IndexOf(':');
            var password = colon < 0 ? "" : decoded.Substring(colon + 1);
            return Token == null ? decoded.Length > 0 : password == Token;
        }
        return false;
    }

    static Reply Unauthorized() =>
        Reply.Json(401, new JObject { ["errors"] = "[API] Invalid API key or access token (unrecognized login or wrong password)" });

    Reply GraphQLRequest(HttpRequestData req)
    {
        JObject body;
        try { body = Json.Parse(req.Text) as JObject; }
        catch (Exception e) { return Reply.Json(400, new JObject { ["errors"] = "Invalid JSON in request body: " + e.Message }); }
        if (body == null || Json.IsBlank(body["query"])) return Reply.Json(400, new JObject { ["errors"] = new JObject { ["query"] = "Required parameter missing or invalid" } });
        var query = (string)body["query"];
        var v = body["variables"];
        var variables = v is JObject vo ? vo : v?.Type == JTokenType.String && !Json.IsBlank(v) ? Json.Parse((string)v) as JObject : null;
        var operation = Json.IsBlank(body["operationName"]) ? null : (string)body["operationName"];
        return Reply.Json(200, GraphQL.Execute(query, variables, operation));
    }
}
