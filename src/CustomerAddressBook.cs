using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// One address input to send - an empty Mutation is the match-only case,
	/// which needs no write.
	/// </summary>
	internal sealed class AddressRequest
	{
		internal AddressRequest(string mutation, string field, JObject variables, string addressGid)
		{
			Mutation = mutation;
			Field = field;
			Variables = variables;
			AddressGid = addressGid;
		}

		/// <summary>The mutation, or null where the address needs only a match.</summary>
		internal string Mutation { get; }

		/// <summary>Which root field's payload to read the address from.</summary>
		internal string Field { get; }

		/// <summary>The mutation's variables.</summary>
		internal JObject Variables { get; }

		/// <summary>
		/// The address the request concerns; null for one still to be created.
		/// </summary>
		internal string AddressGid { get; }
	}

	/// <summary>
	/// The customer's addresses as one send needs them: matched to, created and
	/// carried forward as it goes, so two address inputs in one send share an
	/// id rather than the second creating a duplicate.
	/// </summary>
	internal sealed class CustomerAddressBook
	{
		/// <summary>
		/// Every address the customer has on Shopify's side - those the
		/// customerSet read-back carried, and each one this send created.
		/// </summary>
		private readonly List<JToken> _known;

		/// <summary>The default address's numeric id.</summary>
		private string _defaultId;

		/// <param name="customer">The customerSet payload: the customer and what it carries.</param>
		internal CustomerAddressBook(JToken customer)
		{
			_known = new List<JToken>(customer.SelectTokens("addressesV2.nodes[*]"));
			_defaultId = CustomerGraphQlWriter.NumericId((string)customer.SelectToken("defaultAddress.id"));
		}

		/// <summary>The call one address input needs, if any.</summary>
		/// <param name="address">The input.</param>
		/// <param name="customerGid">The customer's GID.</param>
		internal AddressRequest Plan(CustomerAddress address, string customerGid)
		{
			string addressGid = address.AddressGid;
			JObject input = address.Input;

			// No stored GID but a match - the customer's copy is adopted as the
			// target rather than a duplicate created.
			if (addressGid == null)
			{
				JToken match = _known.FirstOrDefault(address.Matches);
				addressGid = match == null ? null : (string)match["id"];
				// A matched copy gets no field writes, so only becoming the default can still call
				// for an update.
				input = new JObject();
			}

			// Neither a stored GID nor a match: the address is created.
			if (addressGid == null)
			{
				// Creates send address.Input, since input was emptied on the match path above.
				return new AddressRequest(
					CustomerGraphQlWriter.ADDRESS_CREATE,
					"customerAddressCreate",
					Variables(customerGid, null, address.Input, address.SetAsDefault),
					null
				);
			}

			// Compared by numeric id, the form _defaultId is held in.
			bool wasDefault = CustomerGraphQlWriter.NumericId(addressGid) == _defaultId;

			// An update only where there is something to write, or the
			// address is to become the default.
			if (input.HasValues || (address.SetAsDefault && !wasDefault))
			{
				return new AddressRequest(
					CustomerGraphQlWriter.ADDRESS_UPDATE,
					"customerAddressUpdate",
					Variables(customerGid, addressGid, input, address.SetAsDefault),
					addressGid
				);
			}

			// Match-only: no call is made, and Written returns this GID unchanged.
			return new AddressRequest(null, null, null, addressGid);
		}

		/// <summary>Records a send that was made, and what it left behind.</summary>
		/// <param name="address">The input the request asked for.</param>
		/// <param name="request">The call, as planned.</param>
		/// <param name="payload">Its payload; null for a match-only (no-mutation) one.</param>
		/// <returns>The stored address's GID.</returns>
		internal string Written(CustomerAddress address, AddressRequest request, JToken payload)
		{
			string addressGid = request.AddressGid;

			if (request.Mutation == CustomerGraphQlWriter.ADDRESS_CREATE)
			{
				// The new GID comes from the payload alone; a missing payload or id leaves it
				// null.
				addressGid = (string)(payload as JObject)?.SelectToken("address.id");
				// Adding the created address lets a later input in this send match it rather than
				// create a second copy.
				_known.Add(address.ReadBack(addressGid));
			}

			if (address.SetAsDefault)
			{
				// Kept current so a later input's wasDefault check sees this address as the
				// default and skips an update it doesn't need.
				_defaultId = CustomerGraphQlWriter.NumericId(addressGid);
			}

			return addressGid;
		}

		/// <summary>The variables shape the address mutations share.</summary>
		private static JObject Variables(
			string customerGid, string addressGid, JObject address, bool setAsDefault
		)
		{
			JObject variables = new JObject { new JProperty("customerId", customerGid) };

			if (addressGid != null)
			{
				// Only updates name an address; a create has none yet.
				variables.Add(new JProperty("addressId", addressGid));
			}

			variables.Add(new JProperty("address", address));

			if (setAsDefault)
			{
				// Left out unless true rather than sent as false.
				variables.Add(new JProperty("setAsDefault", true));
			}

			return variables;
		}
	}
}
