/*
 * Prepares a transform definition for reading and changes the same instance in place before
 * returning it. It loads embedded metadata, applies a system-import definition when one matches,
 * marks the connector's own fields as not imported, forces an in-place transform type and, for
 * GraphQL, copies the init path option.
 */
using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.JobDefinition;
using System.Collections.Generic;
using System;
using Pelrobex.Utils;

namespace Pelrobex.Connectors.Shopify
{
  internal class TransformDefTransposer
  {
    public static TransformDefinition TransposeRead(TransformDefinition transformDef, string metaDataResourceName, List<string> connectorFields)
    {
      // The resource is loaded from the assembly that contains PullDataInterop.
      MetaDataDocument mdd = new MetaDataDocument(ResourceHelper.GetEmbeddedResource(metaDataResourceName, typeof(PullDataInterop).Assembly));
      string sysImportDefName = transformDef.Options.GetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);
      // Left unchanged when the metadata has no definition under the option's name.
      if (mdd.Contains(sysImportDefName))
      {
        transformDef.TransposeSystemImport(mdd[sysImportDefName]);
      }
      transformDef.TransformRecords().ForEach(
        delegate (TransformRecordDefinition recDef)
        {
          // Each connector field present in each record gets import=false; fields a record lacks
          // are skipped.
          connectorFields.ForEach(
            delegate (string ctlFld)
            {
              if (recDef.HasField(ctlFld))
              {
                recDef.FieldByName(ctlFld).SetAttribute("import", false);
              }
            });
        });
      transformDef.TransformType = Pelrobex.Resources.TransformTypes.INPLACE;
      // Only for GraphQL; an empty or missing gqlinitxpath leaves the read init path untouched.
      if (ShopifyReaderOptions.Api(transformDef.Options.GetProperty<string>("API")) == ShopifyApi.GraphQL)
      {
        string inpath = transformDef.Options.GetProperty<string>("gqlinitxpath");
        if (!String.IsNullOrEmpty(inpath))
        {
          transformDef.Options.SetProperty(GlobalResources.XML_ATTR_XML_READ_INIT_PATH_OPT, inpath, false);
        }
      }
      return transformDef;
    }
  }
}
