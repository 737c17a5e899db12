// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// Enumerations, resource names, logging and the namespaces the plug-in imports without using anything from them.
using System;
using System.IO;

namespace Pelrobex.Resources
{
    public static class GlobalResources
    {
        // Transform options
        public const string SYS_CONNECT_TRAN_TYPE_OPT = "importtype";        // the import (system import id) a transform serves
        public const string SYS_CONNECT_UPDATE_OP_OPT = "updateoperation";   // eERPUpdateOperation, by name or number
        public const string XML_ATTR_WRITER_COMMIT_OPT = "commit";           // record id at which a writer commits
        public const string XML_ATTR_XML_READ_INIT_PATH_OPT = "initxpath";   // initial path of a read document
        // Field / record attributes
        public const string XML_ATTR_XML_READ_XPATH = "xpath";               // JSON path of a record or field
        public const string XML_ATTR_WRITER_EXPORT_FLD = "export";           // field is exported by template writers
        // System fields the host adds to reply records
        public const string TFM_SYSTEM_FLD_ERROR_MSG = "__ErrorMessage";
        public const string TFM_SYSTEM_FLD_WARNING_MSG = "__WarningMessage";
    }

    // Files spell the same operation differently; every spelling exists, one value per meaning.
    [Flags]
    public enum eERPUpdateOperation
    {
        INSERT = 1, Insert = INSERT, Add = INSERT, addNew = INSERT, CreateNew = INSERT,
        UPDATE = 2, Update = UPDATE, updateExported = UPDATE, UpdateIfMatched = UPDATE,
        Sync = INSERT | UPDATE | 4,   // insert, update, and remove what was not sent
    }

    public enum eTransformErrorAction
    {
        Continue = 0,   // the host's default: report the error and go on with the next record
        Stop = 1, STOP = Stop, abort = Stop, ABORT_OUT_OF_RETRIES = Stop, Fail = Stop, StopLoad = Stop, StopTransformAndRollback = Stop,
    }

    public enum TransformTypes
    {
        CONNECTOR = 1, Connector = CONNECTOR,
        DataExport, INPLACE, Import, Installer, Output, Push, ReadAndTransform, TransformAndWrite,
    }

    public enum IntManFieldTypeEnum
    {
        StringType = 0,
        Integer = 1, INTEGER = Integer,
    }
}

namespace Pelrobex.Resources.Modules { public static class ModulesPlaceholder { } }

namespace Pelrobex.Log
{
    public static class TraceUtility
    {
        // Appends to <PELROBEX_LOG_DIR or temp>/<fileName>.
        public static void WriteToTrace(string fileName, string message)
        {
            string dir = Environment.GetEnvironmentVariable("PELROBEX_LOG_DIR");
            if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
            lock (typeof(TraceUtility))
                File.AppendAllText(Path.Combine(dir, fileName), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
    }
}

namespace Pelrobex.Log.Model
{
    public class ErrorEntry
    {
        public string ResultCode { get; set; }
        public string ErrorReason { get; set; }
        public override string ToString() => ResultCode + ": " + ErrorReason;
    }
}

namespace Pelrobex.Log.Model.Business.Commands { public static class CommandsPlaceholder { } }
namespace Pelrobex.Log.Model.Business.Handlers { public static class HandlersPlaceholder { } }
namespace Pelrobex.Log.Model.Dtos { public static class DtosPlaceholder { } }
namespace Pelrobex.Other { public static class OtherPlaceholder { } }
namespace Pelrobex.Data { public static class DataPlaceholder { } }
namespace Pelrobex.Data.Model { public static class ModelPlaceholder { } }
namespace Pelrobex.Data.Repository { public static class RepositoryPlaceholder { } }
namespace Pelrobex.Utils.Data { public static class UtilsDataPlaceholder { } }
namespace Pelrobex.Scripting.Eval.VbScript { public interface IVbScriptEvaluatorFactory { } }
