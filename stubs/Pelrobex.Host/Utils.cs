// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// Pelrobex.Utils and its sub-namespaces: settings, conversions, resources, the metadata model (SystemImport,
// RecordAttributes, FieldAttributes) and the meta-extender / reader interfaces the plug-in implements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Pelrobex.Connectors;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Utils
{
    public static class ResourceHelper
    {
        // The manifest resource whose name equals, or ends with ".<name>", the bare file name.
        public static Stream GetEmbeddedResource(string name, Assembly assembly)
        {
            string bare = Path.GetFileName(name);
            string found = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                string.Equals(n, bare, StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("." + bare, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new FileNotFoundException("Embedded resource " + bare + " not found in " + assembly.GetName().Name);
            return assembly.GetManifestResourceStream(found);
        }
    }

    public static class StreamUtil
    {
        public static byte[] ReadAllBytes(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public static class Converter
    {
        public static T ConvertTo<T>(string value) => (T)ConvertValue(value, typeof(T));

        // Host conversion of a stored text (or any value) to a target type; empty text gives the type's default.
        internal static object ConvertValue(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            string text = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            if (target == typeof(string)) return text;
            if (text.Trim().Length == 0)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            text = text.Trim();
            if (target == typeof(bool))
            {
                switch (text.ToLowerInvariant())
                {
                    case "1": case "true": case "yes": case "y": case "on": return true;
                    case "0": case "false": case "no": case "n": case "off": return false;
                }
                return bool.Parse(text);
            }
            if (target.IsEnum) return Enum.Parse(target, text, true);
            if (target == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (target == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            if (target == typeof(Guid)) return Guid.Parse(text);
            if (target == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }

        // Host text form of a value (invariant culture; dates round-trip).
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset o: return o.ToString("o", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }

    // AES with a key derived from a pass phrase (the host's own when none is given); text is Base64(IV + cipher).
    public static class Encryption
    {
        private const string HOST_PASSPHRASE = "Pelrobex.Host";
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("Pelrobex.Salt.v1");

        public static string EncryptString(string text) => Encrypt(text, HOST_PASSPHRASE);

        public static string DecryptString(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return text;
            using (Aes aes = CreateAes(string.IsNullOrEmpty(key) ? HOST_PASSPHRASE : key))
            {
                byte[] data = System.Convert.FromBase64String(text);
                byte[] iv = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, iv))
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        private static string Encrypt(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return text;
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    return System.Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(key, Salt, 1000))
                aes.Key = derive.GetBytes(32);
            return aes;
        }
    }

    public static class ConnectionStringParser
    {
        // "KEY=value;KEY2=value2" -> tokens (keys case-insensitive; the value is everything after the first '=').
        public static Dictionary<string, string> ParseStringIntoTokens(string text)
        {
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? string.Empty).Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) tokens[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                else if (part.Trim().Length > 0) tokens[part.Trim()] = string.Empty;
            }
            return tokens;
        }
    }

    public static class TextUtil
    {
        public const string ListSeparator = "|";
    }

    public static class ExceptionExtensions
    {
        public static void Check<TException>(bool condition, string format, params object[] args) where TException : Exception
        {
            if (!condition)
                throw (TException)Activator.CreateInstance(typeof(TException), string.Format(format, args));
        }
    }

    // The host database; its connection string is the setting PELROBEX_DATABASE (environment).
    public class PelrobexDataUtils
    {
        public SqlConnection IntegrationManagerDatabase()
        {
            string setting = Environment.GetEnvironmentVariable("PELROBEX_DATABASE");
            if (string.IsNullOrEmpty(setting))
                throw new InvalidOperationException("The host database setting PELROBEX_DATABASE is not set.");
            var connection = new SqlConnection(setting);
            connection.Open();
            return connection;
        }

        public static void ExecuteCommand(string sql)
        {
            using (SqlConnection connection = new PelrobexDataUtils().IntegrationManagerDatabase())
            using (var command = new SqlCommand(sql, connection))
                command.ExecuteNonQuery();
        }
    }

    // Controller properties a job passes to an IO controller (the plug-in receives null).
    public class PropertyHelper { }

    public interface IConnectorSettingsManager { }

    public interface ICustomMetaExtender
    {
        Bitmap ConnectorBitmap { get; }
        SystemConnectorDTO ConnectorSettings { get; set; }
        List<string> CustomFieldAttributes { get; }
        List<string> CustomRecordAttributes { get; }
        string ImportType { get; set; }
        MetaDataDocument MetaDataDocument { get; }
        List<SystemImport> PermittedImports { get; }
        string PrettifiedConnectorName(string language);
    }

    public interface ICustomReader
    {
        IList<ReaderOption> GetReaderOptions(string language);
        void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues);
    }

    // One import of a metadata document: its records (flattened, parents first) and options.
    public class SystemImport : IEnumerable<RecordAttributes>
    {
        public string Id { get; internal set; }
        public string Description { get; internal set; }
        public List<RecordAttributes> Records { get; } = new List<RecordAttributes>();
        public Dictionary<string, string> Options { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public RecordAttributes this[string recordId] => Records.FirstOrDefault(r => r.Id == recordId);

        public IEnumerator<RecordAttributes> GetEnumerator() => Records.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RecordAttributes
    {
        public string Id { get; internal set; }
        public string Description { get; internal set; }
        public string ParentId { get; internal set; }   // null for a top record
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<FieldAttributes> Fields { get; } = new List<FieldAttributes>();

        public bool Contains(string fieldId) => Fields.Any(f => f != null && f.Id == fieldId);
        public void Add(FieldAttributes field) => Fields.Add(field);
        public FieldAttributes this[string fieldId] => Fields.FirstOrDefault(f => f != null && f.Id == fieldId);
    }

    public class FieldAttributes
    {
        public FieldAttributes(string id, string description, IntManFieldTypeEnum fieldType)
        {
            Id = id;
            Description = description;
            FieldType = fieldType;
        }

        public string Id { get; set; }
        public string Description { get; set; }
        public IntManFieldTypeEnum FieldType { get; set; }
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace Pelrobex.Utils.DTO
{
    // A configured system (shop): the connector's settings.
    public class SystemConnectorDTO
    {
        public string SystemId { get; set; }
        public string Company { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string ConnectionString { get; set; }   // encrypted (Encryption.EncryptString) token list "KEY=value;..."
    }
}

namespace Pelrobex.Utils.Model
{
    public interface IConfigurationProvider { }
}

namespace Pelrobex.Utils.Windows.Implementation
{
    public class WindowsConfigurationProvider : Pelrobex.Utils.Model.IConfigurationProvider { }
}

namespace Pelrobex.Utils.FileSystem.Model
{
    public interface IFileSystem { }
}

namespace Pelrobex.Utils.FileSystem.Windows
{
    public class FileSystem : Pelrobex.Utils.FileSystem.Model.IFileSystem { }
}

namespace Pelrobex.Utils.Services
{
    public class ConfigurationServices
    {
        public ConfigurationServices(Pelrobex.Utils.FileSystem.Model.IFileSystem fileSystem, Pelrobex.Utils.Model.IConfigurationProvider configurationProvider) { }
    }
}
