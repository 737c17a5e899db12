// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// Pelrobex.JobDefinition: jobs, transforms, their records, fields, attributes and options.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pelrobex.Resources;
using Pelrobex.Utils;

namespace Pelrobex.JobDefinition
{
    public abstract class TransformSetup { }
    public class CustomConnectorTransformSetup : TransformSetup { }   // a transform written by a connector
    public class CustomReaderSetup : TransformSetup { }              // a transform read by a connector

    public class JobDefinition
    {
        public string JobId { get; set; }

        // An empty transform of this job (id = JobId); records, fields and options come from TransposeSystemImport.
        public TransformDefinition CreateTransform(object source, TransformSetup setup)
        {
            return new TransformDefinition
            {
                TransformId = JobId,
                TransformType = setup is CustomReaderSetup ? TransformTypes.ReadAndTransform : TransformTypes.TransformAndWrite,
            };
        }
    }

    public class ReaderOption
    {
        public ReaderOption(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public class AuditDefinition
    {
        public eTransformErrorAction ErrorAction { get; set; }
    }

    // What TransposeSystemImport copies. The stand-in always adds the import's missing records (with their
    // attributes), the import's options the transform has not set, and the import's field type/attributes onto
    // the fields the transform has; TgtMapFromSrc_CreateFields and Fields (and All) also create the fields it lacks; RecordAttributes creates
    // the fields of the records it adds; CreateFieldDefinitions only the records (CompanyWriter creates its fields itself).
    [Flags]
    public enum TranspositionOptions
    {
        TgtMapFromSrc_CreateFields = 1, CreateFieldDefinitions = 2, Fields = 4, Lookups = 8, OnErrorOptions = 16,
        RecordAttributes = 32, TransformAttributes = 64, Options = 128, CreateMapping = 256, CreateXPath = 512,
        CreateDefaults = 1024, TgtMapFromSrc_SkipDestMatch = 2048, Period = 4096, ERPInitializer = 8192,
        ExportSequence = 16384, Identity = 32768, Extentions = 65536, Conditions = 131072, Actions = 262144,
        Dependencies = 524288, All = -1,
    }

    public class TransformOptions
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetProperty(string name) => _values.TryGetValue(name, out string value) ? value : null;

        public T GetProperty<T>(string name) => (T)Converter.ConvertValue(GetProperty(name), typeof(T));

        // persist: the host would store the option with the job; the stand-in keeps jobs in memory only.
        public void SetProperty(string name, string value, bool persist = false) => _values[name] = value;

        internal bool Has(string name) => _values.ContainsKey(name);
    }

    public class AttributeCollection
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool HasAttribute(string name) => _values.ContainsKey(name);
        public string AttributeByName(string name) => _values.TryGetValue(name, out string value) ? value : null;

        public void CopyAttributesOntoNode(Dictionary<string, string> attributes, bool overwrite)
        {
            foreach (KeyValuePair<string, string> pair in attributes)
                if (overwrite || !_values.ContainsKey(pair.Key)) _values[pair.Key] = pair.Value;
        }

        internal void Set(string name, object value) => _values[name] = Converter.ToText(value);
    }

    public class TransformDefinition : IEnumerable<TransformRecordDefinition>
    {
        private readonly List<TransformRecordDefinition> _records = new List<TransformRecordDefinition>();

        internal TransformDefinition() { }

        public string TransformId { get; set; }
        public TransformTypes TransformType { get; set; }
        public string HashCode { get; } = Guid.NewGuid().ToString("N");
        public TransformOptions Options { get; } = new TransformOptions();
        public AuditDefinition AuditDefinition { get; } = new AuditDefinition();

        internal IEnumerable<TransformRecordDefinition> Records => _records;
        public TransformRecordDefinition TopRecordDefinition => _records.FirstOrDefault(r => r.Parent == null);
        public TransformRecordDefinition this[string recordId] => RecordDefById(recordId);
        public TransformRecordDefinition RecordDefById(string recordId) => _records.FirstOrDefault(r => r.RecordId == recordId);

        // All records, each parent before its children.
        public List<TransformRecordDefinition> TransformRecords()
        {
            var ordered = new List<TransformRecordDefinition>();
            void Add(TransformRecordDefinition record)
            {
                ordered.Add(record);
                foreach (TransformRecordDefinition child in record.ChildrenRecords) Add(child);
            }
            foreach (TransformRecordDefinition root in _records.Where(r => r.Parent == null)) Add(root);
            return ordered;
        }

        public TransformRecordDefinition CreateTransformRecord(string recordId) => AddRecord(recordId, null);

        internal TransformRecordDefinition AddRecord(string recordId, TransformRecordDefinition parent)
        {
            var record = new TransformRecordDefinition(this, recordId, parent);
            _records.Add(record);
            return record;
        }

        public void TransposeSystemImport(SystemImport systemImport, TranspositionOptions options = 0)
        {
            if (systemImport == null) throw new ArgumentNullException(nameof(systemImport), "No system import to transpose.");

            foreach (KeyValuePair<string, string> option in systemImport.Options)
                if (!Options.Has(option.Key)) Options.SetProperty(option.Key, option.Value);

            bool createFields = (options & (TranspositionOptions.TgtMapFromSrc_CreateFields | TranspositionOptions.Fields)) != 0;
            foreach (RecordAttributes source in systemImport.Records)
            {
                TransformRecordDefinition record = RecordDefById(source.Id);
                bool createRecordFields = createFields || (record == null && (options & TranspositionOptions.RecordAttributes) != 0);
                record = record ?? AddRecord(source.Id, source.ParentId == null ? null : RecordDefById(source.ParentId));
                record.Attributes.CopyAttributesOntoNode(source.Attributes, false);

                foreach (FieldAttributes sourceField in source.Fields.Where(f => f != null))
                {
                    TransformRecordField field = record.FieldByName(sourceField.Id);
                    if (field == null)
                    {
                        if (!createRecordFields) continue;
                        field = record.CreateField(sourceField.Id);
                        field.Type = sourceField.FieldType;
                    }
                    field.Attributes.CopyAttributesOntoNode(sourceField.Attributes, false);
                }
            }
        }

        public IEnumerator<TransformRecordDefinition> GetEnumerator() => TransformRecords().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TransformRecordDefinition : IEnumerable<TransformRecordField>
    {
        private readonly List<TransformRecordField> _fields = new List<TransformRecordField>();

        internal TransformRecordDefinition(TransformDefinition owner, string recordId, TransformRecordDefinition parent)
        {
            TransformDefinition = owner;
            RecordId = recordId;
            Parent = parent;
        }

        public string RecordId { get; set; }
        public string HashCode { get; private set; } = Guid.NewGuid().ToString("N");
        public AttributeCollection Attributes { get; } = new AttributeCollection();
        public TransformDefinition TransformDefinition { get; }
        internal TransformRecordDefinition Parent { get; }

        public IEnumerable<TransformRecordDefinition> ChildrenRecords =>
            TransformDefinition.Records.Where(r => r.Parent == this).ToList();

        public bool HasField(string name) => FieldByName(name) != null;
        public TransformRecordField FieldByName(string name) => _fields.FirstOrDefault(f => f.Name == name);
        public IEnumerable<string> FieldIds() => _fields.Select(f => f.Name).ToList();
        public int FieldCount() => _fields.Count;

        public TransformRecordField CreateField(string name) => CreateField(name, Guid.NewGuid().ToString("N"));

        // Returns the existing field of that name, or a new one.
        public TransformRecordField CreateField(string name, string hashCode)
        {
            TransformRecordField field = FieldByName(name);
            if (field == null) _fields.Add(field = new TransformRecordField(name, hashCode));
            return field;
        }

        public IEnumerator<TransformRecordField> GetEnumerator() => _fields.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TransformRecordField
    {
        internal TransformRecordField(string name, string hashCode)
        {
            Name = name;
            HashCode = hashCode;
        }

        public string Name { get; }
        public string HashCode { get; }
        public IntManFieldTypeEnum Type { get; set; }
        public AttributeCollection Attributes { get; } = new AttributeCollection();

        public bool HasAttribute(string name) => Attributes.HasAttribute(name);
        public string AttributeByName(string name) => Attributes.AttributeByName(name);
        public void SetAttribute(string name, object value) => Attributes.Set(name, value);
    }
}
