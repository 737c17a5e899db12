namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for a held location, no behavior attached.
  /// </summary>
  internal enum HeldLocationOutcome { Pending, Applied, Failed, NotSent }
}
