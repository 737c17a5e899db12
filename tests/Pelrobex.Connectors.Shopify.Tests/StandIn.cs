using System;
using System.IO;
using Newtonsoft.Json.Linq;
using ShopifyStandIn;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // A Shopify stand-in started in-process, and jobs run against it through the example program, as the host runs them.
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The only token the server accepts. Run passes it as the connector password.
        /// </summary>
        public const string TOKEN = "secret";

        public ShopifyServer Server { get; } = new ShopifyServer(TOKEN);

        public StandIn()
        {
            // Port 0 lets the system pick a free port, and BaseUrl reports it.
            Server.Start(0);
        }

        public void Seed(string json) => Server.Store.LoadSeed(JObject.Parse(json));

        // Runs a job (the connector settings are added when missing) and returns what the example program printed
        // (also into output, when given, so that a job that throws still shows it)
        public string Run(string jobJson, TextWriter output = null)
        {
            JObject job = JObject.Parse(jobJson);
            // A job that brings its own connector settings keeps them.
            if (job["connector"] == null)
                job["connector"] = new JObject { ["company"] = "demo", ["user"] = "key", ["password"] = TOKEN, ["connection"] = "TRACE=false" };
            output = output ?? new StringWriter();
            ConnectorRun.Program.Run(job, Server.BaseUrl, output);
            return output.ToString();
        }

        public void Dispose() => Server.Stop();
    }
}
