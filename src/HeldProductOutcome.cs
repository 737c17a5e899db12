namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for a held product, using Written instead of Applied.
  /// </summary>
  internal enum HeldProductOutcome { Pending, Written, Failed, NotSent }
}
