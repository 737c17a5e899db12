using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// One customer record set aside by a bulk write: everything needed to
	/// prepare its customerSet input, send it and find out whether the
	/// customer went in.
	/// </summary>
	internal sealed class HeldCustomer
	{
		/// <summary>
		/// Kept in send order; a step may repeat here and is deduplicated only when reported.
		/// </summary>
		private readonly List<string> _sentSteps = new List<string>();

		internal HeldCustomer(CustomerRecord record)
		{
			Record = record;
		}

		internal CustomerRecord Record { get; }

		/// <summary>
		/// The customerSet identifier sent for the customer.
		/// </summary>
		internal JObject Identifier { get; set; }

		/// <summary>
		/// What the bulk operation returned for this customer; null before the
		/// results are read back.
		/// </summary>
		internal JToken Customer { get; private set; }

		/// <summary>
		/// The customer's GID.
		/// </summary>
		internal string CustomerGid { get; private set; }

		/// <summary>The customer's numeric ID.</summary>
		internal string CustomerId { get; private set; }

		/// <summary>
		/// The customer's addresses - those the read-back carried, and each one
		/// as it is created afterwards.
		/// </summary>
		internal CustomerAddressBook Addresses { get; private set; }

		/// <summary>How the customer was settled; Pending until then.</summary>
		internal HeldCustomerOutcome Outcome { get; private set; }

		/// <summary>Why it was failed or not sent.</summary>
		internal string Message { get; private set; }

		/// <summary>
		/// Records what the read-back carried for the customer.
		/// </summary>
		/// <param name="customer">
		/// The customerSet payload: the customer and the addresses already on it.
		/// </param>
		/// <param name="customerGid">The customer's GID, taken from the payload.</param>
		internal void Written(JToken customer, string customerGid)
		{
			Customer = customer;
			CustomerGid = customerGid;
			CustomerId = CustomerGraphQlWriter.NumericId(customerGid);
			// Built from this payload, so addresses already on the customer are matched rather
			// than created again.
			Addresses = new CustomerAddressBook(customer);
		}

		/// <summary>
		/// Records a step already sent for the customer.
		/// </summary>
		/// <param name="step">The step's name.</param>
		internal void Sent(string step)
		{
			_sentSteps.Add(step);
		}

		internal void Apply()
		{
			Outcome = HeldCustomerOutcome.Applied;
		}

		internal void Fail(string message)
		{
			Settle(HeldCustomerOutcome.Failed, message);
		}

		internal void NotSend(string message)
		{
			// Steps already sent are appended, each once, so the message tells what did go out;
			// e.g. "address", "address", "metafield" is listed as "address, metafield".
			Settle(
				HeldCustomerOutcome.NotSent,
				_sentSteps.Count == 0
					? message
					: message + " " + string.Format(
						  ShopifyRsrc.BULK_RECORD_PART_SENT,
						  string.Join(", ", _sentSteps.Distinct())
					  )
			);
		}

		private void Settle(HeldCustomerOutcome outcome, string message)
		{
			// The first settlement wins; a later Fail or NotSend leaves outcome and message as
			// they are. Apply sets Applied without this check.
			if (Outcome == HeldCustomerOutcome.Pending)
			{
				Outcome = outcome;
				Message = message;
			}
		}
	}
}
