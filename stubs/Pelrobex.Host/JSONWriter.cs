// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// JSONWriter: builds one JSON document per committed transaction from each record's and field's xpath
// (see MetaDataDocument.cs) and hands it to IOControllerAdapter.WriteDataSet. GraphQLWriterV2 and its subclasses
// reach _ioController, _outerToken, _recordCache, _context (NestedObjectInsertPoint) and PopAndMoveToTop() by
// reflection: keep those names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Data.Transform
{
    public class RecordWriteModel
    {
        public List<JSONWriter.FieldWriteModel> FieldCacheItems { get; } = new List<JSONWriter.FieldWriteModel>();
        internal List<JSONNodeDefinition> PathTokens { get; set; }
        internal bool NewElement { get; set; }   // the record path ends with an array: one element per record
    }

    public class JSONWriter : IOutputWriter, IHierarchichalDataIterator
    {
        public class FieldWriteModel
        {
            public string FieldName { get; set; }
            public string Path { get; set; }
            public JSONNodeDefinition Property { get; set; }          // the last path segment: the property written
            public List<JSONNodeDefinition> PathTokens { get; set; }  // the segments before it
            public IntManFieldTypeEnum FieldType { get; set; }
            public string DefaultValue { get; set; }
            public bool HasDefaultValue { get; set; }
            public bool RelativePath { get; set; }                    // false: path from the document root, written at commit
            public bool AbsolutePathProcessed { get; set; }
            public Transaction Transaction { get; set; }              // the transaction an absolute field is waiting to write
            internal string JsonType { get; set; }
        }

        private class WriteContext
        {
            public JObject NestedObjectInsertPoint { get; set; }      // the object of the record written last
            public Stack<JObject> Parents { get; } = new Stack<JObject>();
        }

        private IOControllerAdapter _ioController;
        private JObject _outerToken = new JObject();
        private Dictionary<string, RecordWriteModel> _recordCache = new Dictionary<string, RecordWriteModel>();
        private WriteContext _context = new WriteContext();
        private TransformDefinition _tfmDef;
        private ITransformAuditController _auditController;
        private int _recordCount;
        private Transaction _topTransaction;

        protected ITransformAuditController AuditController => _auditController;

        public int RecordCount => _recordCount;

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache writeCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _auditController = auditController;
            _recordCache = new Dictionary<string, RecordWriteModel>();
            foreach (TransformRecordDefinition recDef in tfmDefinition.TransformRecords())
                Model(recDef.RecordId);
        }

        public void BeginTransaction()
        {
            _topTransaction = null;
            PopAndMoveToTop();
        }

        // A record below the top that starts a document (the host committed at its record) is written under its
        // top record again, as the first document of that top record had it.
        public void WriteRecord(Transaction output)
        {
            if (output.TransactionId == _tfmDef?.TopRecordDefinition?.RecordId) _topTransaction = output;
            else if (_outerToken.Count == 0 && _topTransaction != null)
            {
                WriteTransaction(_topTransaction);
                _context.Parents.Push(_context.NestedObjectInsertPoint);
            }
            WriteTransaction(output);
            _recordCount++;
        }

        public virtual void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            try
            {
                string reply = Send(beingComitted);
                if (Rewrites && !string.IsNullOrEmpty(reply))
                    RewriteValuesOntoTransaction(reply, beingComitted, configurationServices);
            }
            finally
            {
                PopAndMoveToTop();
            }
        }

        public virtual void Commit(Transaction beingComitted, TransactionIterator.IteratorState state, ConfigurationServices configurationServices)
        {
            try
            {
                string reply = Send(beingComitted);
                if (Rewrites && !string.IsNullOrEmpty(reply))
                    new JSONWriterSequentialReplay().RewriteValues(_tfmDef, reply, new TransactionIterator(state, configurationServices));
            }
            finally
            {
                PopAndMoveToTop();
            }
        }

        // Each commit writes its document; nothing is held back.
        public void WriteCachedRecords() { }

        public void MoveChild(string transactionId) => _context.Parents.Push(_context.NestedObjectInsertPoint ?? _outerToken);

        public void MoveParent()
        {
            if (_context.Parents.Count > 0) _context.Parents.Pop();
        }

        public void MoveNextRecord() => _context.Parents.Clear();

        protected virtual void WriteTransaction(Transaction output)
        {
            RecordWriteModel model = Model(output.TransactionId);
            JObject parent = _context.Parents.Count > 0 ? _context.Parents.Peek() : _outerToken;
            JObject insertPoint = model.PathTokens.Count == 0
                ? parent
                : JsonPath.ObjectAt((JContainer)JSONHelper.MergeNodeTokenPath(parent, model.PathTokens, model.NewElement ? MergeNodeAction.NoMerge : MergeNodeAction.Normal), false);
            _context.NestedObjectInsertPoint = insertPoint;

            foreach (FieldWriteModel field in model.FieldCacheItems)
            {
                bool fieldSet = output.IsFieldSet(field.FieldName);
                if (!fieldSet && !field.HasDefaultValue) continue;
                if (!field.RelativePath)
                {
                    field.Transaction = output;
                    field.AbsolutePathProcessed = false;
                    continue;
                }
                JToken node = field.PathTokens.Count == 0 ? insertPoint : JSONHelper.MergeNodeTokenPath(insertPoint, field.PathTokens, MergeNodeAction.Normal);
                WriteValueToNode(output, field, fieldSet, node, MergeNodeAction.Normal);
            }
        }

        // Writes the field's value (or its default) as a property of fieldNode, typed by jsontype / FieldType.
        protected virtual void WriteValueToNode(Transaction transaction, FieldWriteModel fieldModel, bool fieldSet, object fieldNode, MergeNodeAction mergeAction)
        {
            if (!fieldSet && !fieldModel.HasDefaultValue) return;
            string text = fieldSet ? Converter.ToText(transaction.GetValue(fieldModel.FieldName)) : fieldModel.DefaultValue;
            JSONHelper.InsertNode(fieldNode as JContainer, new JProperty(fieldModel.Property.Name, JsonValue(text, fieldModel)), mergeAction);
        }

        protected virtual void RewriteValuesOntoTransaction(string data, Transaction transaction, ConfigurationServices configurationServices) =>
            new JSONWriterSequentialReplay().RewriteValues(_tfmDef, data, transaction, null);

        private bool Rewrites => _tfmDef.Options.GetProperty<WriterRewriteType>("rewrite") == WriterRewriteType.Sequential;

        private string Send(Transaction beingComitted)
        {
            foreach (FieldWriteModel field in _recordCache.Values.SelectMany(m => m.FieldCacheItems))
            {
                if (field.RelativePath || field.Transaction == null || field.AbsolutePathProcessed) continue;
                JToken node = field.PathTokens.Count == 0 ? _outerToken : JSONHelper.MergeNodeTokenPath(_outerToken, field.PathTokens, MergeNodeAction.Normal);
                WriteValueToNode(field.Transaction, field, field.Transaction.IsFieldSet(field.FieldName), node, MergeNodeAction.Normal);
                field.AbsolutePathProcessed = true;
                field.Transaction = null;
            }
            return _ioController.WriteDataSet(_outerToken.ToString(), beingComitted);
        }

        // A fresh document: back to the top record, nothing pending.
        private void PopAndMoveToTop()
        {
            _outerToken = new JObject();
            _context.Parents.Clear();
            _context.NestedObjectInsertPoint = null;
            foreach (FieldWriteModel field in _recordCache.Values.SelectMany(m => m.FieldCacheItems))
                field.Transaction = null;
            _recordCount = 0;
        }

        private RecordWriteModel Model(string recordId)
        {
            if (_recordCache.TryGetValue(recordId ?? string.Empty, out RecordWriteModel model)) return model;
            TransformRecordDefinition recDef = _tfmDef?.RecordDefById(recordId);
            List<JSONNodeDefinition> recordPath = JsonPath.Parse(recDef?.Attributes.AttributeByName(GlobalResources.XML_ATTR_XML_READ_XPATH), out _);
            model = new RecordWriteModel { PathTokens = recordPath, NewElement = recordPath.Count > 0 && recordPath.Last().IsArray };
            foreach (TransformRecordField field in (IEnumerable<TransformRecordField>)recDef ?? Enumerable.Empty<TransformRecordField>())
            {
                string path = field.AttributeByName(GlobalResources.XML_ATTR_XML_READ_XPATH);
                if (string.IsNullOrEmpty(path)) continue;
                List<JSONNodeDefinition> tokens = JsonPath.Parse(path, out bool absolute);
                if (tokens.Count == 0) continue;
                model.FieldCacheItems.Add(new FieldWriteModel
                {
                    FieldName = field.Name,
                    Property = tokens.Last(),
                    PathTokens = tokens.Take(tokens.Count - 1).ToList(),
                    FieldType = field.Type,
                    DefaultValue = field.AttributeByName("defvalue"),
                    HasDefaultValue = field.HasAttribute("defvalue"),
                    RelativePath = !absolute,
                    JsonType = field.AttributeByName("jsontype"),
                });
            }
            _recordCache[recordId ?? string.Empty] = model;
            return model;
        }

        private static JToken JsonValue(string text, FieldWriteModel field)
        {
            if (text == null) return JValue.CreateNull();
            string type = (field.JsonType ?? (field.FieldType == IntManFieldTypeEnum.Integer ? "number" : "string")).ToLowerInvariant();
            switch (type)
            {
                case "number":
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)) return new JValue(whole);
                    if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number)) return new JValue(number);
                    return text.Trim().Length == 0 ? JValue.CreateNull() : new JValue(text);
                case "boolean":
                    return text.Trim().Length == 0 ? JValue.CreateNull() : new JValue(Converter.ConvertTo<bool>(text));
                case "array":
                    return new JArray(text.Split(new[] { TextUtil.ListSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                case "json":
                    return text.Trim().Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
                default:
                    return new JValue(text);
            }
        }
    }
}
