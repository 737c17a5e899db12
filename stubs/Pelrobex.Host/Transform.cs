// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// Pelrobex.Data.Transform: transactions, their iterator and factory, the writer/reader interfaces, and
// TransformWrite, which drives an IOutputWriter over the input transactions.
//
// Transactions are XML:
//   <Transactions>                      any root element (a batch holds each top transaction in a <__top__>)
//     <T id="Product">                  a transaction; id = its record id
//       <F n="title">Shirt</F>          a set field (text value); <F n="x" nil="true"/> is set to null
//       <T id="Variants">...</T>        child transactions
//     </T>
//   </Transactions>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Data.Transform
{
    public class Transaction
    {
        internal const string T = "T", F = "F";
        private readonly TransformDefinition _tfmDef;

        internal Transaction(XmlElement data, TransformDefinition tfmDef)
        {
            Data = data;
            _tfmDef = tfmDef;
        }

        public XmlNode Data { get; }
        private XmlElement Element => (XmlElement)Data;
        public string TransactionId => Element.GetAttribute("id");
        public TransformRecordDefinition Definition => _tfmDef?.RecordDefById(TransactionId);

        public Transaction ParentTransaction =>
            Data.ParentNode is XmlElement parent && parent.Name == T ? new Transaction(parent, _tfmDef) : null;

        public Transaction NextTransaction
        {
            get
            {
                for (XmlNode next = Data.NextSibling; next != null; next = next.NextSibling)
                    if (next is XmlElement e && e.Name == T) return new Transaction(e, _tfmDef);
                return null;
            }
        }

        public int ChildCount() => Element.ChildNodes.OfType<XmlElement>().Count(e => e.Name == T);

        public bool HasField(string name) => Definition?.HasField(name) == true || FieldNode(name) != null;
        public bool IsFieldSet(string name) => FieldNode(name) != null;

        // The field's text, or null when it is not set (or set to null).
        public object GetValue(string name)
        {
            XmlElement node = FieldNode(name);
            return node == null || node.GetAttribute("nil") == "true" ? null : node.InnerText;
        }

        public T GetValue<T>(string name) => (T)Converter.ConvertValue(GetValue(name), typeof(T));

        public object GetValueNullReturn(string name) => IsFieldSet(name) ? GetValue(name) : null;

        // overwrite=false keeps a value that is already set.
        public void SetFieldValue(string name, object value, bool overwrite = true)
        {
            XmlElement node = FieldNode(name);
            if (node != null && !overwrite) return;
            if (node == null)
            {
                node = Data.OwnerDocument.CreateElement(F);
                node.SetAttribute("n", name);
                XmlNode firstChild = Element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == T);
                Element.InsertBefore(node, firstChild);
            }
            node.RemoveAttribute("nil");
            node.InnerText = string.Empty;
            if (value == null || value is DBNull) node.SetAttribute("nil", "true");
            else node.InnerText = Converter.ToText(value);
        }

        private XmlElement FieldNode(string name) =>
            Element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == F && e.GetAttribute("n") == name);
    }

    // Walks transactions: over a transaction element, that transaction; over any other node, its child
    // transactions. Read() moves to the next one (the first after construction or MoveFirst); Item() before the
    // first Read() is the first one.
    public class TransactionIterator
    {
        public class IteratorState
        {
            internal List<XmlElement> Items;
            internal int Position;
            internal TransformDefinition TransformDefinition;
        }

        private readonly Stack<IteratorState> _levels = new Stack<IteratorState>();
        private readonly TransformDefinition _tfmDef;

        public TransactionIterator(XmlNode node, TransformDefinition tfmDef, ConfigurationServices configurationServices)
        {
            _tfmDef = tfmDef;
            List<XmlElement> items = node is XmlElement e && e.Name == Transaction.T
                ? new List<XmlElement> { e }
                : Children(node, null);
            _levels.Push(new IteratorState { Items = items, Position = -1, TransformDefinition = tfmDef });
        }

        public TransactionIterator(IteratorState state, ConfigurationServices configurationServices)
        {
            _tfmDef = state.TransformDefinition;
            _levels.Push(new IteratorState { Items = state.Items, Position = state.Position, TransformDefinition = state.TransformDefinition });
        }

        private IteratorState Level => _levels.Peek();

        public bool Read() => ++Level.Position < Level.Items.Count;

        public void MoveFirst() => Level.Position = -1;

        public Transaction Item()
        {
            int index = Math.Max(Level.Position, 0);
            return index < Level.Items.Count ? new Transaction(Level.Items[index], _tfmDef) : null;
        }

        // Into the current transaction's children of that record; false (and no move) when it has none.
        public bool MoveChild(string recordId)
        {
            Transaction current = Item();
            List<XmlElement> children = current == null ? new List<XmlElement>() : Children(current.Data, recordId);
            if (children.Count == 0) return false;
            _levels.Push(new IteratorState { Items = children, Position = -1, TransformDefinition = _tfmDef });
            return true;
        }

        public void MoveParent()
        {
            if (_levels.Count > 1) _levels.Pop();
        }

        internal const string Top = "__top__";

        internal static List<XmlElement> Children(XmlNode node, string recordId) =>
            node.ChildNodes.OfType<XmlElement>().SelectMany(e => e.Name == Top ? e.ChildNodes.OfType<XmlElement>() : new[] { e })
                .Where(e => e.Name == Transaction.T && (recordId == null || e.GetAttribute("id") == recordId)).ToList();
    }

    public class TransactionFactory
    {
        private readonly TransformDefinition _tfmDef;
        private XmlDocument _batch;
        private readonly Dictionary<TransformRecordDefinition, XmlElement> _lastOfRecord = new Dictionary<TransformRecordDefinition, XmlElement>();

        public TransactionFactory(TransformDefinition tfmDef, ConfigurationServices configurationServices)
        {
            _tfmDef = tfmDef;
        }

        // newDocument: the transaction gets a document of its own (under a <Transactions> root). Otherwise it joins
        // this factory's batch: a top record's transaction under the batch root, a child record's transaction under
        // the last transaction this factory made for the parent record.
        public Transaction CreateNewTransaction(TransformRecordDefinition recDef, bool newDocument)
        {
            XmlDocument doc = newDocument ? NewDocument() : (_batch ?? (_batch = NewDocument()));
            XmlElement element = doc.CreateElement(Transaction.T);
            element.SetAttribute("id", recDef.RecordId);
            XmlNode parent = doc.DocumentElement;
            if (!newDocument && recDef.Parent != null && _lastOfRecord.TryGetValue(recDef.Parent, out XmlElement parentElement))
                parent = parentElement;
            else if (!newDocument) parent = parent.AppendChild(doc.CreateElement(TransactionIterator.Top)); // a top transaction's own __top__, as the platform gives writers
            parent.AppendChild(element);
            if (!newDocument) _lastOfRecord[recDef] = element;
            return new Transaction(element, _tfmDef);
        }

        private static XmlDocument NewDocument()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Transactions"));
            return doc;
        }
    }

    public interface ITransformAuditController
    {
        void OnError(string transformId, List<ErrorEntry> errors, Transaction transaction);
        void OnInsert(string transformId, Transaction transaction);
        void OnUpdate(string transformId, Transaction transaction);
        void WriteAuditLog(string transformId, ErrorEntry entry);
    }

    // Records a writer keeps between commits (the stand-in's writers keep none of their own here).
    public class WriteRecordCache { }

    public interface IOutputWriter
    {
        void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache writeCache, ITransformAuditController auditController);
        void BeginTransaction();
        void WriteRecord(Transaction output);
        void Commit(Transaction beingComitted, ConfigurationServices configurationServices);
        void WriteCachedRecords();
    }

    public interface IHierarchichalDataIterator
    {
        int RecordCount { get; }
        void MoveChild(string transactionId);
        void MoveNextRecord();
        void MoveParent();
    }

    public interface IBaseReader
    {
        void MoveNextSource();
        bool Read();
        void GetValues(TransformRecordDefinition recDef, string[] fieldIds, object[] values);
    }

    public interface IConnectorReader
    {
        List<string> ConnectorFields { get; }
        void ConnectorFieldValues(string[] fieldIds, object[] values);
    }

    public interface ICustomLookup
    {
        string[] Lookup(SystemConnectorDTO system, ref string[] select, string from, string where, string value, bool required);
    }

    public interface ITransformProcess
    {
        void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode, eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system, ITransformAuditController auditController);
        void Process();
    }

    public interface IWriterWriteback<T>
    {
        void RewriteValues(TransformDefinition tfmDef, T data, TransactionIterator iterator);
        void RewriteValues(TransformDefinition tfmDef, T data, Transaction transaction, object state);
    }

    public enum WriterRewriteType { None, Sequential, SequentialApply }

    // Writes a reply's values back onto transactions: each field with a returnpath attribute gets the value at that
    // JSON path; with an iterator, the n-th transaction gets the n-th value found.
    public class JSONWriterSequentialReplay : IWriterWriteback<string>
    {
        public void RewriteValues(TransformDefinition tfmDef, string data, TransactionIterator iterator)
        {
            JToken reply = JsonPath.Load(data);
            iterator.MoveFirst();
            for (int index = 0; iterator.Read(); index++)
                Apply(tfmDef, reply, iterator.Item(), index);
        }

        public void RewriteValues(TransformDefinition tfmDef, string data, Transaction transaction, object state) =>
            Apply(tfmDef, JsonPath.Load(data), transaction, 0);

        private static void Apply(TransformDefinition tfmDef, JToken reply, Transaction transaction, int index)
        {
            TransformRecordDefinition recDef = tfmDef.RecordDefById(transaction.TransactionId) ?? transaction.Definition;
            if (recDef == null) return;
            foreach (TransformRecordField field in recDef.Where(f => f.HasAttribute("returnpath")))
            {
                List<JToken> found = JsonPath.Select(reply, reply, field.AttributeByName("returnpath"))
                    .SelectMany(t => t is JArray a ? (IEnumerable<JToken>)a : new[] { t }).ToList();
                if (index < found.Count)
                    transaction.SetFieldValue(field.Name, JsonPath.Text(found[index]), true);
            }
        }
    }

    public static class TransformTaskListGenerator
    {
        // Replaces each {field} with the transaction's value of that field (fields it does not know stay as written).
        public static string TransformString(string template, Transaction transaction)
        {
            if (string.IsNullOrEmpty(template) || transaction == null) return template;
            return Regex.Replace(template, @"\{([^{}]+)\}", m =>
                transaction.HasField(m.Groups[1].Value) ? Converter.ToText(transaction.GetValue(m.Groups[1].Value)) ?? string.Empty : m.Value);
        }
    }

    // Drives a writer over the input: per top transaction BeginTransaction, WriteRecord for it and for each child
    // (between MoveChild and MoveParent when the writer is hierarchical), Commit; WriteCachedRecords at the end.
    // Where the transform's commit option names a record below the top, Commit follows each transaction of that
    // record (after its own children) instead of the top's; a failure there that the writer did not report is
    // reported on that transaction and the next one goes on.
    // A top transaction for which the writer reported nothing is reported as inserted (updated when the
    // update operation is UPDATE only); a failure the writer did not report is reported as an error. With an
    // error action other than Continue the first failure ends the run (the exception is rethrown).
    public class TransformWrite
    {
        private ITransformAuditController _auditController;
        private TransformDefinition _tfmDef;
        private TransactionIterator _iterator;
        private IOutputWriter _writer;
        private Watch _watch;
        private string _commitRecord;

        public void CreateController(ITransformAuditController auditController, TransformDefinition tfmDef, TransactionIterator iterator, IOControllerAdapter ioController, IOutputWriter writer)
        {
            _auditController = auditController;
            _tfmDef = tfmDef;
            _iterator = iterator;
            _writer = writer;
            _watch = new Watch(auditController);
            _commitRecord = tfmDef.Options.GetProperty(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT);
            if (_commitRecord == tfmDef.TopRecordDefinition?.RecordId) _commitRecord = null;
            List<string> exportSequence = tfmDef.TransformRecords().Select(r => r.RecordId).ToList();
            writer.InitClass(tfmDef, ioController, exportSequence, new WriteRecordCache(), _watch);
        }

        public void Process()
        {
            var configurationServices = new ConfigurationServices(new Pelrobex.Utils.FileSystem.Windows.FileSystem(), new Pelrobex.Utils.Windows.Implementation.WindowsConfigurationProvider());
            while (_iterator.Read())
            {
                Transaction transaction = _iterator.Item();
                _watch.Reset();
                try
                {
                    _writer.BeginTransaction();
                    _writer.WriteRecord(transaction);
                    WriteChildren(transaction, configurationServices);
                    if (string.IsNullOrEmpty(_commitRecord)) _writer.Commit(transaction, configurationServices);
                    if (!_watch.Reported)
                    {
                        eERPUpdateOperation op = _tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);
                        if (op == eERPUpdateOperation.UPDATE) _auditController.OnUpdate(_tfmDef.TransformId, transaction);
                        else _auditController.OnInsert(_tfmDef.TransformId, transaction);
                    }
                }
                catch (Exception ex)
                {
                    ReportFailure(ex, transaction);
                    if (_tfmDef.AuditDefinition.ErrorAction != eTransformErrorAction.Continue) throw;
                }
            }
            _writer.WriteCachedRecords();
        }

        private void WriteChildren(Transaction parent, ConfigurationServices configurationServices)
        {
            var hierarchical = _writer as IHierarchichalDataIterator;
            foreach (IGrouping<string, XmlElement> group in TransactionIterator.Children(parent.Data, null).GroupBy(e => e.GetAttribute("id")))
            {
                hierarchical?.MoveChild(group.Key);
                foreach (XmlElement element in group)
                {
                    var child = new Transaction(element, _tfmDef);
                    _writer.WriteRecord(child);
                    WriteChildren(child, configurationServices);
                    if (group.Key == _commitRecord) CommitChild(child, configurationServices);
                }
                hierarchical?.MoveParent();
            }
        }

        private void CommitChild(Transaction child, ConfigurationServices configurationServices)
        {
            _watch.ErrorReported = false;
            try
            {
                _writer.Commit(child, configurationServices);
            }
            catch (Exception ex) when (_tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Continue)
            {
                ReportFailure(ex, child);
            }
        }

        // Reports a failure on the transaction unless the writer reported it.
        private void ReportFailure(Exception ex, Transaction transaction)
        {
            if (!_watch.ErrorReported)
                _watch.OnError(_tfmDef.TransformId, new List<ErrorEntry> { new ErrorEntry { ResultCode = ex.GetType().Name, ErrorReason = ex.Message } }, transaction);
        }

        // Passes the writer's reports on and notes whether it reported anything for the current transaction.
        private class Watch : ITransformAuditController
        {
            private readonly ITransformAuditController _inner;
            public Watch(ITransformAuditController inner) { _inner = inner; }
            public bool Reported { get; private set; }
            public bool ErrorReported { get; set; }
            public void Reset() => Reported = ErrorReported = false;

            public void OnError(string transformId, List<ErrorEntry> errors, Transaction transaction)
            {
                Reported = ErrorReported = true;
                _inner?.OnError(transformId, errors, transaction);
            }

            public void OnInsert(string transformId, Transaction transaction)
            {
                Reported = true;
                _inner?.OnInsert(transformId, transaction);
            }

            public void OnUpdate(string transformId, Transaction transaction)
            {
                Reported = true;
                _inner?.OnUpdate(transformId, transaction);
            }

            public void WriteAuditLog(string transformId, ErrorEntry entry) => _inner?.WriteAuditLog(transformId, entry);
        }
    }
}
