/*
 * Checks the pieces that GraphQL reads are built from, each called directly with queued JSON
 * answers in place of HTTP. These pieces are the paging handler, response processor, throttle,
 * query trimmer, nested connection pager, array projector, reader options and option validation.
 * The only shared state touched is ShopifyGraphQLThrottle.Sleep, a static hook that the throttle
 * test swaps out and restores in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Net;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // The rules the GraphQL reads rest on: paging, response checks, throttling, trimming, nested paging, projection, options
    public class GraphQLReadRuleTests
    {
        /// <summary>
        /// A minimal response that carries a canned body back to the code under test.
        /// </summary>
        private class Answer : IResponse<string>
        {
            public string Value { get; set; }
        }

        /// <summary>
        /// Builds an orders page with no nodes, so the paging tests depend only on hasNextPage and
        /// endCursor.
        /// </summary>
        private static string Page(bool hasNext, string cursor) =>
            "{'data':{'orders':{'nodes':[],'pageInfo':{'hasNextPage':" + hasNext.ToString().ToLower() + ",'endCursor':'" + cursor + "'}}}}";

        [Fact]
        public void PagingHandlerSendsTheLastEndCursorAndEndsOnTheLastPageOrWithoutAPagingPath()
        {
            var bodies = new List<string>();
            var answers = new Queue<string>(new[] { Page(true, "c1"), Page(false, "c2"), Page(true, "c3") });
            // The sender records every request body and returns the queued answers in order.
            PageRequestHandler<string> send = (url, body, headers) => { bodies.Add(body); return new Answer { Value = answers.Dequeue() }; };
            var handler = new GraphQLPagingHandler("/data/orders/pageInfo") { NextHandler = PagingFactory.Get(null) };
            string url = "/graphql.json", request = "{'query':'q','variables':{}}";
            bool end = false;

            // The first page reports more data at c1, so end stays false. The second request
            // carries c1 and gets a last page, so end becomes true.
            handler.PageRequest(ref url, ref request, ref end, null, send);
            Assert.False(end);
            handler.PageRequest(ref url, ref request, ref end, null, send);
            Assert.True(end);
            // The first request has no cursor at all, rather than an empty one.
            Assert.Null(JObject.Parse(bodies[0])["variables"]["endCursor"]);
            Assert.Equal("c1", (string)JObject.Parse(bodies[1])["variables"]["endCursor"]);

            // With no paging path, one request is enough to end, even though the answer it gets
            // reports another page.
            var single = new GraphQLPagingHandler(null) { NextHandler = PagingFactory.Get(null) };
            single.PageRequest(ref url, ref request, ref end, null, send);
            Assert.True(end);
        }

        [Fact]
        public void ResponseProcessorRefusesErrorsAndUserErrorsAndPassesACleanAnswer()
        {
            // A top-level errors array is refused with a prefix naming the record. A userErrors
            // array nested under data is refused too.
            var errors = Assert.Throws<ShopifyGraphQLException>(() => GraphQLResponseProcessor.ProcessGraphQL("{'errors':[{'message':'boom'}]}", "Order"));
            Assert.StartsWith("The Shopify GraphQL request for Order returned errors:", errors.Message);
            Assert.Contains("boom", errors.Message);
            var userErrors = Assert.Throws<ShopifyGraphQLException>(() => GraphQLResponseProcessor.ProcessGraphQL("{'data':{'x':{'userErrors':[{'message':'bad id'}]}}}", "Order"));
            Assert.Contains("bad id", userErrors.Message);
            const string clean = "{'data':{'x':{'userErrors':[]}}}";
            // An empty userErrors list passes, and the very same string instance is returned.
            Assert.Same(clean, GraphQLResponseProcessor.ProcessGraphQL(clean, "Order"));
        }

        [Fact]
        public void ThrottleWaitsForTheShortfallAtTheRestoreRateThenRetriesAndGivesUpAfterItsBudget()
        {
            // Cost 500 against 100 available at 50 per second leaves a shortfall of 400, which is
            // an 8-second wait.
            const string throttled = "{'errors':[{'message':'Throttled','extensions':{'code':'THROTTLED'}}],'extensions':{'cost':{'requestedQueryCost':500,'throttleStatus':{'currentlyAvailable':100,'restoreRate':50}}}}";
            var waits = new List<TimeSpan>();
            Action<TimeSpan> sleep = ShopifyGraphQLThrottle.Sleep;
            // The hook records waits instead of sleeping, so the test runs without delay.
            ShopifyGraphQLThrottle.Sleep = waits.Add;
            try
            {
                var answers = new Queue<string>(new[] { throttled, "{'data':{}}" });
                Assert.Equal("{'data':{}}", ShopifyGraphQLThrottle.Execute(() => new Answer { Value = answers.Dequeue() }, "/graphql.json").Value);
                Assert.Equal(new[] { TimeSpan.FromSeconds(8) }, waits);

                int requests = 0;
                // A request that is always throttled is sent once plus RETRY_BUDGET retries before
                // the throttle gives up.
                var refused = Assert.Throws<ShopifyGraphQLException>(() => ShopifyGraphQLThrottle.Execute(() => { requests++; return new Answer { Value = throttled }; }, "/graphql.json"));
                Assert.Equal(ShopifyGraphQLThrottle.RETRY_BUDGET + 1, requests);
                Assert.Equal("Shopify kept throttling the GraphQL request to /graphql.json after 5 retries.", refused.Message);
            }
            finally
            {
                ShopifyGraphQLThrottle.Sleep = sleep;
            }
        }

        [Fact]
        public void TrimmerKeepsWhatTheLoadReadsSizesTheTopPageAndRefusesAPathTheQueryLacks()
        {
            // The query selects email and title that the load never reads, and asks for 250 orders
            // with 50 line items each.
            const string query = "query ($endCursor: String) { orders(first: 250, after: $endCursor) { nodes { id name email lineItems(first: 50) { nodes { sku title } pageInfo { hasNextPage endCursor } } } pageInfo { hasNextPage endCursor } } }";
            var records = new[] { "/data/orders/nodes", "/data/orders/nodes/lineItems/nodes" };

            // Only name and sku are requested, with both record paths and the top paging path
            // given.
            string trimmed = GraphQLQueryTrimmer.Trim(query, new[] { "/data/orders/nodes/name", "/data/orders/nodes/lineItems/nodes/sku" }, records, "/data/orders/pageInfo");

            Assert.DoesNotContain("email", trimmed);
            Assert.DoesNotContain("title", trimmed);
            // The top-level page size is rewritten from 250 to 18.
            Assert.Contains("first: 18", trimmed);
            // Splitting on pageInfo gives three parts, so both pageInfo blocks survive trimming.
            Assert.Equal(3, trimmed.Split(new[] { "pageInfo" }, StringSplitOptions.None).Length);
            // id stays on the order nodes although the load did not ask for it.
            Assert.Contains(GraphQLDocument.Parse(trimmed).Selections[0].Children[0].Children, s => s.Name == "id");
            // A requested path the query does not select is refused, and the message lists the
            // missing paths.
            var missing = Assert.Throws<ShopifyException>(() => GraphQLQueryTrimmer.Trim(query, new[] { "/data/orders/nodes/phone" }, records, null));
            Assert.Equal("The GraphQL query does not select these paths: /data/orders/nodes/phone.", missing.Message);
        }

        [Fact]
        public void NestedPagerCompletesATruncatedListByItsFollowUpAndRefusesOneWithoutAFollowUp()
        {
            // Order 1's line items stop after A with more at c1, and the orders list itself also
            // has another page.
            const string body = "{'data':{'orders':{'nodes':[{'id':'gid://shopify/Order/1','lineItems':{'nodes':[{'sku':'A'}],'pageInfo':{'hasNextPage':true,'endCursor':'c1'}}}],'pageInfo':{'hasNextPage':true,'endCursor':'o1'}}}}";
            var options = new GraphQLReaderOptions
            {
                PagingPath = "/data/orders/pageInfo",
                FollowUpQueries = new Dictionary<string, GraphQLFollowUpQuery> { ["/data/orders/nodes/lineItems"] = new GraphQLFollowUpQuery { Query = "fq", ConnectionPath = "/data/node/lineItems" } }
            };
            var sent = new List<JObject>();
            var pages = new Queue<string>(new[] { "{'data':{'node':{'lineItems':{'nodes':[{'sku':'B'}],'pageInfo':{'hasNextPage':true,'endCursor':'c2'}}}}}",
                                                  "{'data':{'node':{'lineItems':{'nodes':[{'sku':'C'}],'pageInfo':{'hasNextPage':false,'endCursor':'c3'}}}}}" });

            // The callback receives each follow-up request as JSON and returns the next queued
            // page of line items.
            JObject completed = JObject.Parse(GraphQLNestedConnectionPager.Complete(body, options, followUp => { sent.Add(JObject.Parse(followUp)); return pages.Dequeue(); }));

            // The follow-up pages are appended in order. The inner pageInfo is marked complete,
            // while the outer orders paging is left as it was.
            Assert.Equal(new[] { "A", "B", "C" }, completed.SelectTokens("data.orders.nodes[0].lineItems.nodes[*].sku").Select(t => (string)t));
            Assert.False((bool)completed.SelectToken("data.orders.nodes[0].lineItems.pageInfo.hasNextPage"));
            Assert.True((bool)completed.SelectToken("data.orders.pageInfo.hasNextPage"));
            // Each follow-up carries the previous end cursor and the parent order's id.
            Assert.Equal(new[] { "c1", "c2" }, sent.Select(s => (string)s["variables"]["cursor"]));
            Assert.All(sent, s => Assert.Equal("gid://shopify/Order/1", (string)s["variables"]["id"]));
            // Once the follow-up query is removed, the same truncated list is refused.
            options.FollowUpQueries.Clear();
            var refused = Assert.Throws<ShopifyGraphQLException>(() => GraphQLNestedConnectionPager.Complete(body, options, followUp => null));
            Assert.Equal("Connection /data/orders/nodes/lineItems has more pages, but no follow-up query is defined to read them.", refused.Message);
        }

        [Fact]
        public void ProjectorAddsTheKeysValuesBesideTheArrayAndRefusesATakenName()
        {
            // For arrays at the variants path, each element's sku is to be gathered into a skus
            // array beside nodes.
            var options = new GraphQLReaderOptions { Projections = new Dictionary<string, Dictionary<string, string>> { ["/data/products/nodes/variants/nodes"] = new Dictionary<string, string> { ["sku"] = "skus" } } };

            // Elements with a null sku or no sku are skipped, so only A and B are collected.
            JObject projected = JObject.Parse(GraphQLArrayProjector.Apply("{'data':{'products':{'nodes':[{'variants':{'nodes':[{'sku':'A'},{'sku':null},{'id':1},{'sku':'B'}]}}]}}}", options));

            Assert.Equal(new[] { "A", "B" }, projected.SelectToken("data.products.nodes[0].variants.skus").Select(t => (string)t));
            // If skus already exists beside the array, the projection is refused rather than
            // overwriting it.
            Assert.Throws<ShopifyGraphQLException>(() => GraphQLArrayProjector.Apply("{'data':{'products':{'nodes':[{'variants':{'skus':[],'nodes':[]}}]}}}", options));
        }

        [Fact]
        public void ReaderOptionsChooseTheApiAndTheExtenderRefusesAnUnknownValue()
        {
            // The API value is trimmed and compared without case. With a query and no REST path,
            // even rest reads GraphQL, while legacy or a missing query does not.
            Assert.True(ShopifyReaderOptions.ReadsGraphQL(null, "query", null));
            Assert.True(ShopifyReaderOptions.ReadsGraphQL("rest", "query", null));
            Assert.True(ShopifyReaderOptions.ReadsGraphQL(" GraphQL ", "query", "/orders.json"));
            Assert.False(ShopifyReaderOptions.ReadsGraphQL("legacy", "query", "/orders.json"));
            Assert.False(ShopifyReaderOptions.ReadsGraphQL(null, null, "/orders.json"));
            Assert.Equal(ShopifyTimestamps.ShopLocal, ShopifyReaderOptions.Timestamps("Shop"));

            var extender = new PullMetaExtender { ConnectorSettings = new SystemConnectorDTO { SystemId = "1", Company = "demo" } };
            var options = extender.GetReaderOptions("en");
            // Builds a value array aligned with the options, filling only API and Timestamps and
            // leaving all others null.
            string[] Values(string api, string timestamps) => options.Select(o => o.Name == "API" ? api : o.Name == "Timestamps" ? timestamps : null).ToArray();
            extender.ValidateSettings(null, options, Values("rest", "utc"));
            // An unknown API value is refused with the list of allowed values. A Timestamps value
            // of local is also refused when API is left empty.
            var refused = Assert.Throws<ShopifyException>(() => extender.ValidateSettings(null, options, Values("soap", "utc")));
            Assert.Equal("'soap' is not a valid value for the API option; use one of: graphql, rest, legacy.", refused.Message);
            Assert.Throws<ShopifyException>(() => extender.ValidateSettings(null, options, Values(null, "local")));
        }
    }
}
