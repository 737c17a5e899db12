// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
//
// MetaDataDocument reads a connector's metadata XML (an embedded resource) into SystemImports.
// Format (element and attribute names are case-sensitive):
//
//   <MetaData>
//     <Import Id="Products" Description="Products with variants">
//       <Option Name="gqlmutation"><![CDATA[mutation productSet($input: ProductSetInput!) { ... }]]></Option>
//       <Option Name="rewrite" Value="Sequential"/>
//       <Record Id="Product" Description="A product" xpath="">
//         <Field Id="id" Type="StringType" xpath="identifier/id" gqlnmspc="Product" returnpath="/data/productSet/product/id"/>
//         <Field Id="title" xpath="input/title"/>
//         <Field Id="use_bulk_operations" defvalue="false"/>
//         <Record Id="Variants" xpath="input/variants[]">
//           <Field Id="price" xpath="price"/>
//         </Record>
//       </Record>
//     </Import>
//   </MetaData>
//
// - Import: Id (the import id, SYS_CONNECT_TRAN_TYPE_OPT), Description; holds Options and Records.
// - Option: Name; the value is the Value attribute or else the element's text (CDATA suits GraphQL documents).
// - Record: Id, Description; a Record inside a Record is its child record. Field: Id, Description,
//   Type (IntManFieldTypeEnum name: StringType (default) or Integer).
// - Every other attribute of a Record or Field is kept as an attribute under its own name and read by the
//   plug-in and the host with AttributeByName, e.g. xpath, gqlxpath, gqlnmspc, converter, defvalue,
//   returnpath, returnisrel, import, export, gqlid, istext, Key.
// Attributes the host itself reads:
//   xpath (record)   reading: JSON path of the record's items (relative to the parent item, or to the document
//                    / the initxpath option for a top record); writing: path of the record's object below its
//                    parent's object ("name[]" appends one array element per record).
//   xpath (field)    JSON path of the value, relative to the record's object ('/...' = from the document root
//                    when writing, deferred to the commit); a field without xpath is not written; read by name.
//   defvalue         written when the field is not set.
//   jsontype         written JSON type: string, number, boolean, array (split at '|'), json (raw JSON text);
//                    by default Integer fields are numbers and others strings.
//   returnpath       JSON path in a writer's reply whose value is written back to the field (rewrite=Sequential).
//   import="false"   the reader leaves the field to the connector (IConnectorReader.ConnectorFieldValues).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Pelrobex.Resources;
using Pelrobex.Utils;

namespace Pelrobex.Connectors
{
    public class MetaDataDocument : IEnumerable<SystemImport>
    {
        private static readonly string[] RecordKeys = { "Id", "Description" };
        private static readonly string[] FieldKeys = { "Id", "Description", "Type" };
        private readonly List<SystemImport> _imports = new List<SystemImport>();

        public MetaDataDocument(Stream stream)
        {
            var doc = new XmlDocument();
            doc.Load(stream);
            foreach (XmlElement importElement in doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Import"))
            {
                var import = new SystemImport { Id = importElement.GetAttribute("Id"), Description = importElement.GetAttribute("Description") };
                foreach (XmlElement child in importElement.ChildNodes.OfType<XmlElement>())
                {
                    if (child.Name == "Option")
                        import.Options[child.GetAttribute("Name")] = child.HasAttribute("Value") ? child.GetAttribute("Value") : child.InnerText;
                    else if (child.Name == "Record")
                        ReadRecord(import, child, null);
                }
                _imports.Add(import);
            }
        }

        private static void ReadRecord(SystemImport import, XmlElement element, string parentId)
        {
            var record = new RecordAttributes { Id = element.GetAttribute("Id"), Description = element.GetAttribute("Description"), ParentId = parentId };
            CopyAttributes(element, RecordKeys, record.Attributes);
            import.Records.Add(record);
            foreach (XmlElement fieldElement in element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Field"))
            {
                var field = new FieldAttributes(fieldElement.GetAttribute("Id"), fieldElement.GetAttribute("Description"), FieldType(fieldElement.GetAttribute("Type")));
                CopyAttributes(fieldElement, FieldKeys, field.Attributes);
                record.Fields.Add(field);
            }
            foreach (XmlElement childElement in element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Record"))
                ReadRecord(import, childElement, record.Id);
        }

        private static void CopyAttributes(XmlElement element, string[] reserved, Dictionary<string, string> target)
        {
            foreach (XmlAttribute attribute in element.Attributes)
                if (!reserved.Contains(attribute.Name)) target[attribute.Name] = attribute.Value;
        }

        private static IntManFieldTypeEnum FieldType(string type)
        {
            if (string.IsNullOrEmpty(type)) return IntManFieldTypeEnum.StringType;
            if (Enum.TryParse(type, true, out IntManFieldTypeEnum parsed)) return parsed;
            throw new FormatException("Unknown field Type '" + type + "' in metadata (StringType or Integer).");
        }

        public SystemImport this[string importId] =>
            _imports.FirstOrDefault(i => i.Id == importId)
            ?? throw new KeyNotFoundException("The metadata document has no import '" + importId + "'.");

        public bool Contains(string importId) => _imports.Any(i => i.Id == importId);

        public IEnumerator<SystemImport> GetEnumerator() => _imports.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
