namespace Pelrobex.Connectors.Shopify {
    using System.Reflection;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ShopifyRsrc {
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ShopifyRsrc() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Pelrobex.Connectors.Shopify.ShopifyRsrc", typeof(ShopifyRsrc).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string BUCKET_OVERFLOW_TOO_MANY_ATTEMPTS {
            get {
                return ResourceManager.GetString("BUCKET_OVERFLOW_TOO_MANY_ATTEMPTS", resourceCulture);
            }
        }
        
        internal static string CONNECTOR_NAME {
            get {
                return ResourceManager.GetString("CONNECTOR_NAME", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CANNOT_PARSE_TIMESPAN_STRING {
            get {
                return ResourceManager.GetString("EXCEPTION_CANNOT_PARSE_TIMESPAN_STRING", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CANNOT_UPDATE_LOOKUP {
            get {
                return ResourceManager.GetString("EXCEPTION_CANNOT_UPDATE_LOOKUP", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FMT {
            get {
                return ResourceManager.GetString("EXCEPTION_FMT", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_TIMESPAN_REQUIRED {
            get {
                return ResourceManager.GetString("EXCEPTION_TIMESPAN_REQUIRED", resourceCulture);
            }
        }
        
        internal static string RDR_OPT_ORD_STATUS_NAME {
            get {
                return ResourceManager.GetString("RDR_OPT_ORD_STATUS_NAME", resourceCulture);
            }
        }
        
        internal static string RDR_OPT_READ_TIMEOUT {
            get {
                return ResourceManager.GetString("RDR_OPT_READ_TIMEOUT", resourceCulture);
            }
        }
        
        internal static string READER_IMPORT_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("READER_IMPORT_NOT_SUPPORTED", resourceCulture);
            }
        }

        internal static string READER_OPTION_TIMESPAN_NAME {
            get {
                return ResourceManager.GetString("READER_OPTION_TIMESPAN_NAME", resourceCulture);
            }
        }
        
        internal static string SHOPIFY_LOOKUP {
            get {
                return ResourceManager.GetString("SHOPIFY_LOOKUP", resourceCulture);
            }
        }
    }
}
