// The host's part, and no more: reads a job file, builds the transform through the host stand-in, calls the
// connector's public classes as the Pelrobex platform would, and prints what came back.
//
//   mono ConnectorRun.exe <job.json> [base url]
//
// The base url (the Shopify stand-in's) is added to the connection string as BASEURL. See README.md for the job file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Pelrobex.Connectors;
using Pelrobex.Connectors.Common;
using Pelrobex.Connectors.Shopify;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;

namespace ConnectorRun
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                Run(JObject.Parse(File.ReadAllText(args[0])), args.Length > 1 ? args[1] : null, Console.Out);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        public static void Run(JObject job, string baseUrl, TextWriter output)
        {
            // Without a "connector" object every setting below reads as null, so Company, UserId
            // and Password stay null and SystemId falls back to "1".
            var settings = (JObject)job["connector"] ?? new JObject();
            string connection = (string)settings["connection"] ?? string.Empty;
            if (baseUrl != null) connection += ";BASEURL=" + baseUrl;
            var system = new SystemConnectorDTO
            {
                SystemId = (string)settings["systemId"] ?? "1",
                Company = (string)settings["company"],
                UserId = (string)settings["user"],
                Password = (string)settings["password"],
                ConnectionString = Encryption.EncryptString(connection.Trim(';')),
            };
            string import = (string)job["import"];
            // Each property of the job's "options" object becomes one string entry. This
            // dictionary is later given to CreateTransform, and Push also writes the update
            // operation into it.
            var options = ((JObject)job["options"] ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
            // When "testMode" is absent, the connector runs in test mode.
            bool testMode = (bool?)job["testMode"] ?? true;

            switch ((string)job["direction"])
            {
                case "meta":
                    var push = new PushMetaExtender { Api = options.TryGetValue("API", out string api) ? api : null, ConnectorSettings = system };
                    var pull = new PullMetaExtender { ConnectorSettings = system };
                    // The meta direction only reports what the extenders offer and then checks the
                    // reader options. No data is read or written.
                    output.WriteLine("connector: " + push.PrettifiedConnectorName("en") + ", bitmap " + push.ConnectorBitmap.Width + "x" + push.ConnectorBitmap.Height);
                    output.WriteLine("push imports: " + string.Join(", ", push.PermittedImports.Select(i => i.Id)));
                    output.WriteLine("pull imports: " + string.Join(", ", pull.PermittedImports.Select(i => i.Id)));
                    if (import != null)
                    {
                        pull.ImportType = import;
                        // ImportType is set on the extender before MetaDataDocument is indexed,
                        // the same order the pull direction uses.
                        foreach (RecordAttributes record in pull.MetaDataDocument[import])
                            output.WriteLine("pull record " + record.Id + ": " + string.Join(", ", record.Fields.Select(f => f.Id)));
                    }
                    foreach (ReaderOption option in pull.GetReaderOptions("en"))
                        output.WriteLine("reader option " + option.Name + ": " + option.Description);
                    // Without an import, the transform for the settings check is built for
                    // "Orders".
                    var tfm = CreateTransform(import ?? "Orders", new CustomReaderSetup(), options);
                    // The values array is built from the same reader-option list in the same
                    // order, so each value lines up with its option by index. "settings valid" is
                    // printed only when this call returns; a throw reaches Main, which prints it
                    // and returns 1.
                    pull.ValidateSettings(tfm, pull.GetReaderOptions("en"), pull.GetReaderOptions("en").Select(o => tfm.Options.GetProperty(o.Name)).ToArray());
                    output.WriteLine("settings valid");
                    break;

                case "push":
                    Push(job, import, options, system, testMode, output);
                    break;

                case "pull":
                    // The transform is created, then filled from the connector's pull metadata,
                    // and only then handed to Initialise.
                    var readTfm = CreateTransform(import, new CustomReaderSetup(), options);
                    // The designer chose the import on the extender (which adds its connector fields), then built the transform from it
                    var reads = new PullMetaExtender { ConnectorSettings = system, ImportType = import };
                    readTfm.TransposeSystemImport(reads.MetaDataDocument[import], TranspositionOptions.TgtMapFromSrc_CreateFields);
                    var reader = new PullDataInterop();
                    reader.Initialise(readTfm, testMode, system);
                    // The one PullDataInterop object serves both as the JSON reader and as the
                    // source of connector-only field values.
                    Read(reader, reader, output);
                    break;

                case "lookup":
                    var lookup = (JObject)job["lookup"];
                    // select is passed by ref, so the printout below pairs each entry of select,
                    // as it stands after the call, with the value at the same index.
                    string[] select = lookup["select"].ToObject<string[]>();
                    string[] values = ((ICustomLookup)new Lookup()).Lookup(system, ref select, (string)lookup["from"], (string)lookup["where"], (string)lookup["value"], (bool?)lookup["required"] ?? false);
                    for (int i = 0; i < select.Length; i++) output.WriteLine(select[i] + " = " + values[i]);
                    break;

                case "graphqllookup":
                    var function = new ShopifyGraphQLLookup();
                    // Initialise runs once; every call in "calls" then goes to the same function
                    // object.
                    function.Initialise(system);
                    foreach (JObject call in (JArray)job["calls"])
                    {
                        // "variables" is passed as JSON text, or null when absent. "mustReturn"
                        // defaults to false.
                        object result = function.GraphQLLookup((string)call["query"], call["variables"]?.ToString(), (string)call["returnPath"], (bool?)call["mustReturn"] ?? false, (string)call["pageInfoPath"]);
                        output.WriteLine((string)call["returnPath"] + " = " + (result ?? "(none)"));
                    }
                    break;

                case "payments":
                    var pay = (JObject)job["payments"];
                    string[] payFields = pay["fields"].ToObject<string[]>();
                    // The "fields" list both defines the transform and sets the size and order of
                    // each order's value array. Status and kind default to empty strings, and the
                    // import to "Payments".
                    var payTfm = PaymentReader.CreateTransform(payFields, import ?? "Payments");
                    var payments = new PaymentReader((string)pay["status"] ?? "", (string)pay["kind"] ?? "", payFields, payTfm, new ShopifyIOControllerAdapter(payTfm, null, testMode, system));
                    foreach (string orderId in pay["orders"].ToObject<string[]>())
                    {
                        // A fresh value array is made per order. When GetValues throws for one
                        // order, its message is printed and the loop moves on to the next order.
                        var payValues = new object[payFields.Length];
                        try { payments.GetValues(orderId, payValues); }
                        catch (Exception e) { output.WriteLine(orderId + ": error: " + e.Message); continue; }
                        output.WriteLine(orderId + ": " + string.Join(", ", payFields.Select((f, i) => f + "=" + payValues[i])));
                    }
                    break;

                default:
                    // A missing or unknown direction ends up in Main's handler, which prints it
                    // and returns 1.
                    throw new ArgumentException("direction must be meta, push, pull, lookup, graphqllookup or payments");
            }
        }

        /// <summary>
        /// Builds a transform whose job id is the import name. SYS_CONNECT_TRAN_TYPE_OPT is set to
        /// the import first, then every job option is applied, so an option with the same key
        /// overrides it.
        /// </summary>
        private static TransformDefinition CreateTransform(string import, TransformSetup setup, Dictionary<string, string> options)
        {
            var tfm = new JobDefinition { JobId = import }.CreateTransform(null, setup);
            tfm.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, import);
            foreach (var option in options) tfm.Options.SetProperty(option.Key, option.Value);
            return tfm;
        }

        private static void Push(JObject job, string import, Dictionary<string, string> options, SystemConnectorDTO system, bool testMode, TextWriter output)
        {
            // Enum.Parse here is case-sensitive and throws for an unknown name. When absent, the
            // operation defaults to CreateNew and the error action to Continue.
            var updateOperation = (eERPUpdateOperation)Enum.Parse(typeof(eERPUpdateOperation), (string)job["updateOperation"] ?? "CreateNew");
            var errorAction = (eTransformErrorAction)Enum.Parse(typeof(eTransformErrorAction), (string)job["errorAction"] ?? "Continue");
            // The update operation is stored as its integer value in the options before
            // CreateTransform runs, so it is among the transform's options. This also changes the
            // caller's dictionary.
            options[GlobalResources.SYS_CONNECT_UPDATE_OP_OPT] = ((int)updateOperation).ToString();
            var tfm = CreateTransform(import, new CustomConnectorTransformSetup(), options);
            tfm.AuditDefinition.ErrorAction = errorAction;

            // The designer built the transform's records and fields from the import the connector offers
            var extender = new PushMetaExtender { Api = options.TryGetValue("API", out string api) ? api : null, ConnectorSettings = system };
            // Transposition happens before any transaction is added, so the records that
            // AddTransaction looks up by id already exist in the transform.
            tfm.TransposeSystemImport(extender.MetaDataDocument[import], TranspositionOptions.TgtMapFromSrc_CreateFields);

            var factory = new TransactionFactory(tfm, null);
            XmlNode root = null;
            // root ends up as the document element of the last record's transaction document. With
            // an empty "records" array it stays null, and that null is what the iterators receive.
            foreach (JObject record in (JArray)job["records"]) root = AddTransaction(factory, tfm, record).Data.OwnerDocument.DocumentElement;

            var audit = new AuditProxy();
            var interop = new PushDataInterop();
            interop.Initialise(tfm, new TransactionIterator(root, tfm, null), testMode, errorAction, updateOperation, system, audit);
            // Because the printout is in a finally block, the records and the audit's inserted,
            // updated and error lists are shown even when Process throws. The exception then still
            // reaches Main.
            try
            {
                interop.Process();
            }
            finally
            {
                output.WriteLine("records after the run:");
                // A new iterator walks the transactions from the start, so the printout shows the
                // field values as the run left them.
                var iterator = new TransactionIterator(root, tfm, null);
                while (iterator.Read()) Print(iterator.Item(), 1, output);
                foreach (var entry in audit.Inserted) output.WriteLine("inserted: " + entry);
                foreach (var entry in audit.Updated) output.WriteLine("updated: " + entry);
                foreach (var entry in audit.Errors) output.WriteLine("error: " + entry);
            }
        }

        /// <summary>
        /// Creates one transaction for a JSON record and then, recursively, one for each entry in
        /// its optional "children" array. The recursive calls' return values are not used; only the
        /// top transaction is returned.
        /// </summary>
        private static Transaction AddTransaction(TransactionFactory factory, TransformDefinition tfm, JObject record)
        {
            Transaction transaction = factory.CreateNewTransaction(tfm.RecordDefById((string)record["record"]), false);
            foreach (JProperty field in ((JObject)record["fields"] ?? new JObject()).Properties())
                transaction.SetFieldValue(field.Name, field.Value.Type == JTokenType.Object || field.Value.Type == JTokenType.Array ? field.Value.ToString() : (string)field.Value);
            foreach (JObject child in (JArray)record["children"] ?? new JArray()) AddTransaction(factory, tfm, child);
            return transaction;
        }

        /// <summary>
        /// Prints only the fields that are set, indented two spaces per depth level, so top-level
        /// transactions (depth 1) get two spaces. Child transactions are the "T" elements directly
        /// under this transaction's XML, each wrapped through a new iterator's Item().
        /// </summary>
        private static void Print(Transaction transaction, int depth, TextWriter output)
        {
            var fields = transaction.Definition.FieldIds().Where(transaction.IsFieldSet).Select(f => f + "=" + transaction.GetValue(f));
            output.WriteLine(new string(' ', depth * 2) + transaction.TransactionId + ": " + string.Join(", ", fields));
            foreach (XmlElement child in transaction.Data.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "T"))
                Print(new TransactionIterator(child, transaction.Definition.TransformDefinition, null).Item(), depth + 1, output);
        }

        // The host's read loop: each source page, each record item in it, its values and the connector's own fields
        public static void Read(JSONReader reader, IConnectorReader connector, TextWriter output)
        {
            // count is a running total across all source pages, not a per-page count.
            int count = 0;
            // The outer loop moves to a source and reads its first item. The inner do-while
            // handles items until Read returns false, then moves to the next source; the outer
            // Read then decides whether that source has an item.
            for (reader.MoveNextSource(); reader.Read(); )
            {
                do
                {
                    TransformRecordDefinition record = reader.CurrentRecord;
                    string[] ids = record.FieldIds().ToArray();
                    var values = new object[ids.Length];
                    // Values are fetched for every field id of the current record, in the order of
                    // ids.
                    reader.GetValues(record, ids, values);
                    for (int i = 0; i < ids.Length; i++)
                        if (record.FieldByName(ids[i]).AttributeByName("import") == "false")
                        {
                            var own = new object[1];
                            connector?.ConnectorFieldValues(new[] { ids[i] }, own);
                            values[i] = own[0];
                        }
                    output.WriteLine(record.RecordId + ": " + string.Join(", ", ids.Select((id, i) => id + "=" + values[i])));
                    count++;
                }
                while (reader.Read());
                reader.MoveNextSource();
            }
            output.WriteLine(count + " records read");
        }
    }
}
