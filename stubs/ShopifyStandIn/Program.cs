// Stand-in for the Shopify Admin API, written from what the Pelrobex Shopify connector sends and reads
// (its GraphQL requests, REST paths, bulk uploads and downloads). It is not Shopify: it keeps only what the plug-in relies on.
//
// mono ShopifyStandIn.exe <port> [seed.json] [--token T] [--verbose] [--no-stdin]
// Prints the base URL (http://127.0.0.1:<port>) as its first line, then serves until killed or until standard
// input is closed (an input that is empty from the start, such as /dev/null, is ignored; so is any with --no-stdin).
using System;
using System.Diagnostics;
using System.Threading;

namespace ShopifyStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        int? port = null; string seed = null, token = null;
        bool verbose = false, noStdin = false;
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--token" && i + 1 < args.Length) token = args[++i];
            else if (a == "--verbose") verbose = true;
            else if (a == "--no-stdin") noStdin = true;
            else if (port == null && int.TryParse(a, out var p)) port = p;
            else if (seed == null && !a.StartsWith("--")) seed = a;
            else return Usage("unknown argument " + a);
        }
        if (port == null) return Usage("a port is required (0 = a free one)");

        var server = new ShopifyServer(token);
        if (verbose) server.Log = line => Console.Error.WriteLine(line);
        try
        {
            if (seed != null) server.Store.LoadSeedFile(seed);
            server.Start(port.Value);
        }
        catch (Exception e) { Console.Error.WriteLine("ShopifyStandIn: " + e.Message); return 1; }
        Console.WriteLine(server.BaseUrl);
        Console.Out.Flush();
        if (token == null) Console.Error.WriteLine("ShopifyStandIn: no --token given; any credential is accepted, none is refused (401)");

        var started = Stopwatch.StartNew();
        if (!noStdin)
        {
            // Closing stdin stops the server; a stdin that is at its end at once (/dev/null) means "run until killed".
            while (Console.In.ReadLine() != null) { }
            if (started.ElapsedMilliseconds > 1000) { server.Stop(); return 0; }
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static int Usage(string why)
    {
        Console.Error.WriteLine("ShopifyStandIn: " + why);
        Console.Error.WriteLine("usage: ShopifyStandIn.exe <port> [seed.json] [--token T] [--verbose] [--no-stdin]");
        return 2;
    }
}
