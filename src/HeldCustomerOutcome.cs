namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for a held customer, no behavior attached.
  /// </summary>
  internal enum HeldCustomerOutcome { Pending, Applied, Failed, NotSent }
}
