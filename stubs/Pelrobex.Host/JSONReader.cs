// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// JSONReader: takes each text page from IOControllerAdapter.FetchNextTextData (MoveNextSource, until EOF), parses
// it, and walks the records by each record's path: Read() visits every record item, parents before children
// (CurrentRecord says which record); GetValues gives field values by each field's path (see MetaDataDocument.cs).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Data.Transform
{
    public class JSONReader : IBaseReader
    {
        public class FieldCache
        {
            public string JPath { get; set; }
        }

        public class RecordCache
        {
            public string JPath { get; set; }
        }

        // One record item: its record and the current item of that record and of each ancestor record.
        private class Entry
        {
            public TransformRecordDefinition Record;
            public Dictionary<TransformRecordDefinition, JToken> Items;
        }

        protected IOControllerAdapter _iocCtrl;
        protected TransformDefinition _tfmDef;
        protected JToken _topPtr;   // the current top-record item

        private string _initialPath;
        private List<Entry> _entries = new List<Entry>();
        private int _position = -1;
        private readonly Dictionary<TransformRecordDefinition, RecordCache> _recordCaches = new Dictionary<TransformRecordDefinition, RecordCache>();
        private readonly Dictionary<TransformRecordField, FieldCache> _fieldCaches = new Dictionary<TransformRecordField, FieldCache>();

        public JSONReader() { }

        // The initial path is the transform's initxpath option (every caller gives initialPathAttribute empty or not at all).
        public JSONReader(TransformDefinition tfmDef, IOControllerAdapter ioController, bool designMode = false, string initialPathAttribute = "")
        {
            Initialise(tfmDef, ioController, designMode);
        }

        public void Initialise(TransformDefinition tfmDef, IOControllerAdapter ioController, bool designMode)
        {
            _tfmDef = tfmDef;
            _iocCtrl = ioController;
            _initialPath = tfmDef.Options.GetProperty(GlobalResources.XML_ATTR_XML_READ_INIT_PATH_OPT);
        }

        public TransformRecordDefinition CurrentRecord => Current?.Record;

        private Entry Current => _entries.Count == 0 ? null : _entries[System.Math.Min(System.Math.Max(_position, 0), _entries.Count - 1)];

        // The next text page (nothing once the controller is at EOF).
        public void MoveNextSource()
        {
            _entries = new List<Entry>();
            _position = -1;
            _topPtr = null;
            if (_iocCtrl.EOF) return;
            string text = _iocCtrl.FetchNextTextData();
            if (string.IsNullOrWhiteSpace(text)) return;
            JToken document = JsonPath.Load(text);
            TransformRecordDefinition top = _tfmDef.TopRecordDefinition;
            if (top == null) return;
            JToken start = string.IsNullOrEmpty(_initialPath) ? document : JsonPath.Select(document, document, _initialPath).FirstOrDefault();
            if (start == null) return;
            foreach (JToken item in Items(document, start, top))
                AddEntries(document, top, item, new Dictionary<TransformRecordDefinition, JToken>());
            _topPtr = _entries.FirstOrDefault()?.Items[top];
        }

        public bool Read()
        {
            if (++_position >= _entries.Count) return false;
            _topPtr = Current.Items[_tfmDef.TopRecordDefinition];
            return true;
        }

        public virtual void GetValues(TransformRecordDefinition recDef, string[] fieldIds, object[] values)
        {
            JToken item = null;
            if (recDef == _tfmDef.TopRecordDefinition) item = _topPtr;
            else Current?.Items.TryGetValue(recDef, out item);
            JToken document = item?.Root;
            for (int i = 0; i < fieldIds.Length; i++)
            {
                TransformRecordField field = recDef.FieldByName(fieldIds[i]);
                if (field != null && field.AttributeByName("import") == "false") continue;   // left to the connector
                string path = field == null ? fieldIds[i] : Cache(field).JPath;
                JToken value = item == null ? null : JsonPath.Select(document, item, path).FirstOrDefault();
                values[i] = JsonPath.Text(value);
            }
        }

        protected virtual FieldCache CreateFieldCache(TransformRecordField fldDef) =>
            new FieldCache { JPath = fldDef.AttributeByName(GlobalResources.XML_ATTR_XML_READ_XPATH) ?? fldDef.Name };

        protected virtual RecordCache CreateRecordCache(TransformRecordDefinition recDef) =>
            new RecordCache { JPath = recDef.Attributes.AttributeByName(GlobalResources.XML_ATTR_XML_READ_XPATH) ?? string.Empty };

        private FieldCache Cache(TransformRecordField field)
        {
            if (!_fieldCaches.TryGetValue(field, out FieldCache cache)) _fieldCaches[field] = cache = CreateFieldCache(field);
            return cache;
        }

        private RecordCache Cache(TransformRecordDefinition record)
        {
            if (!_recordCaches.TryGetValue(record, out RecordCache cache)) _recordCaches[record] = cache = CreateRecordCache(record);
            return cache;
        }

        private IEnumerable<JToken> Items(JToken document, JToken parentItem, TransformRecordDefinition record)
        {
            string path = Cache(record).JPath;
            IEnumerable<JToken> found = string.IsNullOrEmpty(path) ? new[] { parentItem } : JsonPath.Select(document, parentItem, path);
            return found.SelectMany(t => t is JArray a ? (IEnumerable<JToken>)a : new[] { t }).Where(t => t.Type != JTokenType.Null);
        }

        private void AddEntries(JToken document, TransformRecordDefinition record, JToken item, Dictionary<TransformRecordDefinition, JToken> ancestors)
        {
            var items = new Dictionary<TransformRecordDefinition, JToken>(ancestors) { [record] = item };
            _entries.Add(new Entry { Record = record, Items = items });
            foreach (TransformRecordDefinition child in record.ChildrenRecords)
            {
                if (string.IsNullOrEmpty(Cache(child).JPath)) continue;   // a child record needs a path of its own
                foreach (JToken childItem in Items(document, item, child))
                    AddEntries(document, child, childItem, items);
            }
        }
    }
}
