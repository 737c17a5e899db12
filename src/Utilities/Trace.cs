/*
 * Gates the connector's diagnostic tracing on a TRACE flag read from the system's encrypted
 * connection string, and writes messages prefixed with the calling member's name to a log file
 * only when that flag is true. Initialise must run first; until then, or when the flag is absent,
 * Write does nothing.
 */
using System;
using System.Collections.Generic;

using System.Runtime.CompilerServices;

using Pelrobex.Log;

using Pelrobex.Utils;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
    internal static class Trace
    {
        // Constants
        private const string FILE_NAME = "Shopify.log";

        private const string CONNECT_STR_TRACE = "TRACE";
        private const string CONNECT_STR_MISSING_SETTING = "The configuration [{0}] is missing from the connection string.";
        private const string CONNECT_STR_INVALID_FORMAT = "Error converting config [{0}]. Could not convert [{1}] to type [{2}]";
        private const string MESSAGE_FORMAT = "{0} - {1}";

        // Members
        private static bool _trace = false;
        private static bool _initialised = false;

        public static void Initialise(SystemConnectorDTO system)
        {
            if (system != null && !_initialised)
            {
                if (!String.IsNullOrEmpty(system.ConnectionString))
                {
                    string connectString = Encryption.DecryptString(system.ConnectionString, String.Empty);
                    Dictionary<string, string> settings = ConnectionStringParser.ParseStringIntoTokens(connectString);

                    if (settings.ContainsKey(CONNECT_STR_TRACE))
                    {
                        _trace = Converter.ConvertTo<bool>(settings[CONNECT_STR_TRACE]);
                    }
                }
            }
            // Set even when system is null or has no connection string, so a later call with a
            // valid system cannot turn tracing on.
            _initialised = true;
        }

        public static void Write(string message, [CallerMemberName] string memberName = "")
        {
            // Formatting happens only when tracing is on; for example, Write("start") called from
            // a method Sync logs "Sync - start".
            if (_trace)
                TraceUtility.WriteToTrace(FILE_NAME, String.Format(MESSAGE_FORMAT, memberName, message));
        }
    }
}
