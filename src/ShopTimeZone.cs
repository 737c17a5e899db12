using System;

using Newtonsoft.Json.Linq;

using TimeZoneConverter;

namespace Pelrobex.Connectors.Shopify
{
    // The shop's own clock, resolved from the shop's IANA timezone identifier.
    //
    // Resolution is lazy: until a value is needed there is nothing to resolve, so a file that
    // never asks about timezones does not fail on one.
    internal sealed class ShopTimeZone
    {
        internal const string IANA_TIMEZONE_PROPERTY = "iana_timezone";
        internal const string SHOP_PROPERTY = "shop";

        private readonly Func<string> _ianaIdSource;
        private TimeZoneInfo _resolved;

        public ShopTimeZone(Func<string> ianaIdSource)
        {
            _ianaIdSource = ianaIdSource ?? throw new ArgumentNullException(nameof(ianaIdSource));
        }

        // The resolved clock. Throws ShopifyException when the shop's zone will not resolve.
        public TimeZoneInfo Value
        {
            // Only a successful resolution is cached. If Resolve throws, _resolved stays null, so
            // the next read calls the id source again.
            get { return _resolved ?? (_resolved = Resolve()); }
        }

        // Reads the shop's IANA id out of a Shop document: the bare object, or one wrapped
        // in a "shop" property.
        internal static string IanaIdFromShopDocument(string json)
        {
            var document = JObject.Parse(json);
            // A document with a "shop" property is read through it; otherwise the root object is
            // taken as the shop itself.
            var shop = document[SHOP_PROPERTY] ?? document;
            return (string)shop[IANA_TIMEZONE_PROPERTY];
        }

        private TimeZoneInfo Resolve()
        {
            var ianaId = _ianaIdSource();
            // A null, empty or whitespace id is reported as unavailable and is never passed to
            // TZConvert.
            if (string.IsNullOrWhiteSpace(ianaId))
                throw new ShopifyException(ShopifyRsrc.SHOP_TIMEZONE_UNAVAILABLE);

            try
            {
                return TZConvert.GetTimeZoneInfo(ianaId);
            }
            catch (TimeZoneNotFoundException ex)
            {
                // Callers only need to catch ShopifyException; the TimeZoneNotFoundException is
                // kept as the inner exception.
                throw new ShopifyException(string.Format(ShopifyRsrc.SHOP_TIMEZONE_UNKNOWN, ianaId), ex);
            }
        }
    }
}
