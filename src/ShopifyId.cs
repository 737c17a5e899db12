using System;
using System.Collections.Generic;

namespace Pelrobex.Connectors.Shopify
{
    class ShopifyId
    {
        public const string GQL_ID_PFX = "gid://shopify/";
        public string Namespace { get; set; }
        public long Id { get; set; }

        public override string ToString()
        {
            return $"{GQL_ID_PFX}{Namespace}/{Id}";
        }

        /// <summary>
        /// Attempts to parse an incoming string as either
        /// a Shopify gql id or simple integer id.
        /// </summary>
        /// <param name="input">string in form gid://<namespace>/<id> or <id>.</param>
        /// <param name="result">A Shopify GQL id.</param>
        /// <returns>True if the conversion succeeded.</returns>
        public static bool TryParse(string input, out ShopifyId result)
        {
            result = null;

            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            if (input.StartsWith(GQL_ID_PFX))
            {
                string[] segments = input.Substring(GQL_ID_PFX.Length).Split('/');

                if (segments.Length == 2      &&
                    long.TryParse(segments[1], out long idValue))
                {
                    result = new ShopifyId { Namespace = segments[0], Id = idValue };
                    return true;
                }
            }
            else
            {
                if (long.TryParse(input, out long idValue))
                {
                    // An empty Namespace marks a plain integer input so callers can supply their
                    // own.
                    result = new ShopifyId { Namespace = string.Empty, Id = idValue };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Make an incoming id into a ShopifyId. Input may be
        /// a GQL still or simple integer.
        /// </summary>
        /// <param name="id">Simple integer or gql formatted id.</param>
        /// <param name="shopifyNamespace">Defaults to this namespace.</param>
        /// <returns></returns>
        /// <exception cref="ShopifyGraphQLIdException"></exception>
        public static ShopifyId ConverttoGqlId(string id, string shopifyNamespace)
        {
            if (TryParse(id, out ShopifyId gqlId))
            {
                // Only an empty namespace is replaced. A gid naming another namespace keeps its
                // own.
                if (string.IsNullOrEmpty(gqlId.Namespace))
                {
                    gqlId.Namespace = shopifyNamespace;
                }
            
                return gqlId;
            }

            if (!long.TryParse(id, out long idValue))
            {
                // Null, empty, a malformed gid or non-integer text ends here.
                throw new ShopifyGraphQLIdException(string.Format(ShopifyRsrc.GRAPHQL_ID_EXCEPTION, id));
            }

            return new ShopifyId() { Id = idValue, Namespace = shopifyNamespace };
        }

        public override bool Equals(object obj)
        {
            // Namespace comparison is ordinal and case-sensitive.
            return obj is ShopifyId targetId
                && Namespace == targetId.Namespace
                && Id == targetId.Id;
        }

        public override int GetHashCode()
        {
            // The hash combines the same two fields Equals compares, so equal ids hash equally.
            var hashCode = -158296768;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Namespace);
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            return hashCode;
        }
    }
}
