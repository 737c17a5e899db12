namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for a held order, no behavior attached.
  /// </summary>
  internal enum HeldOrderOutcome { Pending, Applied, Failed, NotSent }
}
