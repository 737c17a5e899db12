using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // The rules the bulk runs rest on: one mode per job, files cut by lines and bytes, results read back per line, polling, cancel.
    public class BulkTests
    {
        // A bulk service that answers each file from the given script: the states polled and the result lines.
        internal sealed class Service : BulkOperationClient
        {
            /// <summary>
            /// Holds one entry per uploaded file, with its lines in order; RunMutation and
            /// ReadResults both read it, so results always describe the latest upload.
            /// </summary>
            internal readonly List<IReadOnlyList<string>> Uploads = new List<IReadOnlyList<string>>();
            /// <summary>
            /// Holds the states returned by successive polls; once it is empty, every Get answers
            /// COMPLETED, so a test that enqueues nothing sees each operation end at its first
            /// poll.
            /// </summary>
            internal readonly Queue<string> States = new Queue<string>();
            /// <summary>
            /// Maps a line number, counted from 0, to that line's result JSON; returning null
            /// leaves the line without any result; the default result has an empty userErrors list.
            /// </summary>
            internal Func<int, string> Result = n => "{\"data\":{\"x\":{\"userErrors\":[]}},\"__lineNumber\":" + n + "}";
            internal int Cancels;

            internal Service() : base(null) { }
            internal override StagedUpload StageUpload() => new StagedUpload("http://upload", new List<KeyValuePair<string, string>>(), "key");
            internal override void Upload(StagedUpload target, IReadOnlyList<string> lines) => Uploads.Add(lines);
            /// <summary>
            /// Builds the id from the number of files uploaded so far, so each file's operation
            /// gets its own id and its own result and partial URLs.
            /// </summary>
            internal override BulkOperationStart RunMutation(string mutation, string path, string client) => BulkOperationStart.Started("gid://shopify/BulkOperation/" + Uploads.Count);
            internal override void Cancel(string id) => Cancels++;
            internal override BulkOperationState Get(string id) =>
                new BulkOperationState(id, States.Count > 0 ? States.Dequeue() : "COMPLETED", null, "http://result/" + id, "http://partial/" + id);
            /// <summary>
            /// A partial-data URL yields no lines, so after a failed or cancelled operation no line
            /// gets a result.
            /// </summary>
            internal override IEnumerable<JObject> ReadResults(string url) =>
                url.StartsWith("http://partial") ? Enumerable.Empty<JObject>()
                : Enumerable.Range(0, Uploads.Last().Count).Select(Result).Where(r => r != null).Select(JObject.Parse);
        }

        static List<BulkLine> Lines(params string[] texts) => texts.Select(t => new BulkLine(t, t)).ToList();

        static (Service, BulkRunSettings, List<TimeSpan>) Setup()
        {
            var waits = new List<TimeSpan>();
            // Records each delay instead of waiting, so the polling tests finish at once and can
            // check the backoff.
            return (new Service(), new BulkRunSettings { Wait = (delay, _) => waits.Add(delay) }, waits);
        }

        [Fact]
        public void MixingBulkModeInOneJobIsRefused()
        {
            using (var shop = new StandIn())
            {
                // Only the first record sets use_bulk_operations; the second, left unset, counts
                // as False, so it conflicts with the mode the first one fixed.
                string output = shop.Run("{'direction': 'push', 'testMode': false, 'import': 'Products', 'records': [{'record': 'Product', 'fields': {'title': 'Cap', 'use_bulk_operations': 'true'}}, {'record': 'Product', 'fields': {'title': 'Hat'}}]}".Replace('\'', '"'));

                Assert.Contains("error: Product: ShopifyException: use_bulk_operations is False on this record but True on earlier records", output);
                // Only the conflicting record is refused: Cap, sent before it, is still created.
                Assert.Equal(new[] { "Cap" }, shop.Server.Store.All("Product").Select(p => (string)p["title"]));
            }
        }

        [Fact]
        public void FilesAreCutByLinesAndBytesAndAnOversizedLineIsNotSent()
        {
            var (service, settings, _) = Setup();
            settings.MaxFileLines = 2;
            settings.MaxFileBytes = 10;
            // Costs, as the assertions show: a short line is 8 bytes, and the oversized line is 15
            // bytes, one more than its 14 characters, so it is over the 10-byte limit on its own.
            var lines = Lines("{\"a\":1}", "{\"b\":2}", "{\"c\":3}", "{\"toolarge\":4}", "{\"d\":4}");

            new BulkMutationRunner(service, settings).Run("mutation", lines, CancellationToken.None);

            Assert.Equal(new[] { 1, 1, 1, 1 }, service.Uploads.Select(u => u.Count));  // 8 bytes each: a second line passes 10
            settings.MaxFileBytes = 100;
            service.Uploads.Clear();
            // With 100 bytes allowed, the 2-line limit decides instead: three short lines go out
            // as a file of 2 and then a file of 1.
            new BulkMutationRunner(service, settings).Run("mutation", Lines("{}", "{}", "{}"), CancellationToken.None);
            Assert.Equal(new[] { 2, 1 }, service.Uploads.Select(u => u.Count));
            // These are the first run's lines: the oversized one is Rejected without being sent,
            // and the other four are Applied from the default result.
            Assert.Equal(BulkLineOutcome.Rejected, lines[3].Outcome);
            Assert.Contains("15 bytes", lines[3].Message);
            Assert.All(lines.Where(l => l != lines[3]), l => Assert.Equal(BulkLineOutcome.Applied, l.Outcome));
        }

        [Fact]
        public void ResultLinesAreReadBackOnTheirLines()
        {
            var (service, settings, _) = Setup();
            service.Result = n => n == 0 ? "{\"data\":{\"productSet\":{\"product\":{\"id\":\"p\"},\"userErrors\":[]}},\"__lineNumber\":0}"
                : n == 1 ? "{\"data\":{\"productSet\":{\"product\":null,\"userErrors\":[{\"field\":[\"input\",\"title\"],\"message\":\"Title can't be blank\"}]}},\"__lineNumber\":1}"
                : n == 2 ? "{\"errors\":[{\"message\":\"Variable $input was provided invalid value\"}],\"__lineNumber\":2}" : null;
            var lines = Lines("{}", "{}", "{}", "{}");

            new BulkMutationRunner(service, settings).Run("mutation", lines, CancellationToken.None);

            Assert.Equal("Applied Rejected Rejected Unknown", string.Join(" ", lines.Select(l => l.Outcome)));
            // Payload is the object under the mutation's name inside data (productSet here), so
            // product is read straight from it.
            Assert.Equal("p", (string)lines[0].Payload["product"]["id"]);
            Assert.Equal("Title can't be blank", lines[1].Message);
            Assert.Equal("Variable $input was provided invalid value", lines[2].Message);
            Assert.Contains("may or may not have been applied", lines[3].Message);
        }

        [Fact]
        public void PollsUntilTheOperationEndsAndReadsPartialDataWhenItFailed()
        {
            var (service, settings, waits) = Setup();
            // Four polls mean three waits between them.
            service.States.Enqueue("CREATED"); service.States.Enqueue("RUNNING"); service.States.Enqueue("RUNNING"); service.States.Enqueue("FAILED");
            var lines = Lines("{}");

            new BulkMutationRunner(service, settings).Run("mutation", lines, CancellationToken.None);

            // The delays double from one second: 1, 2, 4.
            Assert.Equal(new[] { 1, 2, 4 }, waits.Select(w => (int)w.TotalSeconds));
            // A FAILED operation is read through its partial URL, which gives nothing here, so the
            // line stays Unknown and its message names the state.
            Assert.Equal(BulkLineOutcome.Unknown, lines[0].Outcome);
            Assert.Contains("FAILED", lines[0].Message);
        }

        [Fact]
        public void ACancelledRunCancelsTheOperationOnceAndFollowsItToTheEnd()
        {
            var (service, settings, waits) = Setup();
            service.States.Enqueue("RUNNING"); service.States.Enqueue("CANCELING"); service.States.Enqueue("CANCELED");
            var cancellation = new CancellationTokenSource();
            // Cancels the token on every wait, so the runner sees cancellation at both waits.
            settings.Wait = (delay, _) => { waits.Add(delay); cancellation.Cancel(); };
            var lines = Lines("{}");

            new BulkMutationRunner(service, settings).Run("mutation", lines, cancellation.Token);

            // Cancel is sent only once, although the token is cancelled at both waits; the runner
            // keeps polling through CANCELING to CANCELED, which gives two waits.
            Assert.Equal(1, service.Cancels);
            Assert.Equal(2, waits.Count);
            Assert.Equal(BulkLineOutcome.Unknown, lines[0].Outcome);
        }
    }
}
