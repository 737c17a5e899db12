/*
 * Declares three token types, with no behavior attached here.
 */
namespace Pelrobex.Connectors.Shopify
{
  public enum AuthTokenType
  {
    UserPassword,
    AccessToken,
    ClientCredentials
  }
}
