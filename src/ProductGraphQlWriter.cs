/*
 * Builds and sends product mutations. While a product record and its child rows are written,
 * option fields are intercepted and collected per position; they later become the input's
 * productOptions and each variant's optionValues. Row references are tracked so that metafield
 * slots can be tied to the product, its main variant or each variant row. At commit the mutation
 * is chosen by whether the record has an id. The write is a productSet, a bulk variant update, or
 * both, and the reply is completed with further variant pages before slots are sent to the ids it
 * echoes. In bulk mode the record is captured instead and applied later by Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Product-specific GraphQL writer: adds product options, main-variant options, bulk variant updates,
	/// metafield slots and held (bulk) products to the generic mutation writer.
	/// </summary>
	internal class ProductGraphQlWriter : GraphQLWriterV2, IDeferredOutputWriter
	{
		/// <summary>
		/// Used as the owner label for product slot checks, the slot sender and the no-owner error
		/// message.
		/// </summary>
		internal const string PRODUCT_LABEL = "product";
		internal const string PRODUCT_SET = "productSet";
		private const string VARIANT_LABEL = "variant";
		/// <summary>
		/// Second request used by WriteProduct when every variant with data carries an id; it asks
		/// back variant and inventory item ids, which ShapedAsProductSet wraps so callers can read
		/// them as a productSet reply.
		/// </summary>
		internal const string VARIANTS_UPDATE_MUTATION =
			"mutation productVariantsBulkUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!, $allowPartialUpdates: Boolean) { " +
			"productVariantsBulkUpdate(productId: $productId, variants: $variants, allowPartialUpdates: $allowPartialUpdates) { " +
			"productVariants { id inventoryItem { id } } userErrors { field message } } }";

		/// <summary>
		/// Passed to the lazily created slot sender as its concurrency limit.
		/// </summary>
		private readonly int _maxConcurrentRequests;
		/// <summary>
		/// Null on the single-record path, which makes Held always return false.
		/// </summary>
		private readonly BulkModeSwitch _bulkMode;
		/// <summary>
		/// Becomes BulkRunSettings.MaxOperations when Complete runs the held products.
		/// </summary>
		private readonly int _maxBulkOperations;
		private readonly CancellationToken _cancellation;
		/// <summary>
		/// Copied once because ManageMutation overwrites GraphQlMutation on every commit; without
		/// this copy the configured mutation would be lost after the first record without an id.
		/// </summary>
		private readonly string _setMutation;
		/// <summary>
		/// The current product row; a Product row whose Data is a different reference starts a new
		/// product and resets the tracked rows.
		/// </summary>
		private Transaction _productRow;
		/// <summary>
		/// Indexed by option position minus one: the distinct value names seen on the main variant
		/// and the variant rows, in first-seen order, which AddProductOptions turns into each
		/// option's values.
		/// </summary>
		private List<string>[] _optionValues = new List<string>[VariantGraphQLWriter.MAX_OPTIONS];
		/// <summary>
		/// Option_N fields of the product row as {name, position}, waiting for AddProductOptions at
		/// commit.
		/// </summary>
		private JObject[] _productOptions = new JObject[VariantGraphQLWriter.MAX_OPTIONS];
		/// <summary>
		/// Variant_optionN fields of the product row as {optionName, name}, written onto the first
		/// entry of input.variants.
		/// </summary>
		private JObject[] _productMainVariantOptions = new JObject[VariantGraphQLWriter.MAX_OPTIONS];
		/// <summary>
		/// OptionN fields of the current Variants row, flushed into that row's optionValues and
		/// cleared in WriteTransaction.
		/// </summary>
		private JObject[] _variantOptions = new JObject[VariantGraphQLWriter.MAX_OPTIONS];

		// Per-product rows observed by WriteTransaction: the variant rows and the product/variant metafield rows.
		private readonly List<Transaction> _variantRows = new List<Transaction>();
		/// <summary>
		/// Rows with TransactionId ProductMetafields, each kept once by Data reference.
		/// </summary>
		private readonly List<Transaction> _productMetafieldRows = new List<Transaction>();
		/// <summary>
		/// Parallel to _variantRows: entry i holds the VariantMetafields rows that followed variant
		/// row i, since TrackRow adds to both lists together.
		/// </summary>
		private readonly List<List<Transaction>> _variantMetafieldRows = new List<List<Transaction>>();
		// Products held for the bulk run.
		private readonly List<HeldProduct> _held = new List<HeldProduct>();

		/// <summary>
		/// With no bulk switch, one bulk operation and no cancellation, every record is committed
		/// singly.
		/// </summary>
		public ProductGraphQlWriter(TransformDefinition tfmDef, int maxConcurrentRequests = 1)
			: this(tfmDef, maxConcurrentRequests, null, 1, CancellationToken.None) { } // single-record path

		public ProductGraphQlWriter(TransformDefinition tfmDef, int maxConcurrentRequests, BulkModeSwitch bulkMode,
			int maxBulkOperations, CancellationToken cancellation)
			: base(tfmDef)
		{
			_maxConcurrentRequests = maxConcurrentRequests;
			_bulkMode = bulkMode;
			_maxBulkOperations = maxBulkOperations;
			_cancellation = cancellation;
			_setMutation = GraphQlMutation; // user-configured productSet mutation
		}

		/// <summary>
		/// AddProductOptions must run before the write so productOptions is in the variables, and
		/// ManageMutation must pick the mutation before either the hold or the base commit reads
		/// it.
		/// </summary>
		public override void Commit(Transaction beingComitted, TransactionIterator.IteratorState state, ConfigurationServices configurationServices)
		{
			AddProductOptions();
			ManageMutation(beingComitted);
			if (Held(beingComitted))
				return;
			CommitWithSlots(beingComitted, () => base.Commit(beingComitted, state, configurationServices));
		}

		/// <summary>
		/// Same sequence as the overload with iterator state.
		/// </summary>
		public override void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
		{
			AddProductOptions();
			ManageMutation(beingComitted);
			if (Held(beingComitted))
				return;
			CommitWithSlots(beingComitted, () => base.Commit(beingComitted, configurationServices));
		}

		// Completes the slot sender, then applies the held products in bulk mode. <see cref="ProductBulkSetter.Run"/>
		public void Complete()
		{
			// The slot sender is completed even when nothing was held.
			_slots?.Complete();
			if (_held.Count == 0)
				return;

			// The bulk client and the PostGraphQL delegate both need the adapter type, so the
			// IoController must be a ShopifyIOControllerAdapter here.
			var io = (ShopifyIOControllerAdapter)IoController;
			// StopAfterFailure is true only when the audit error action is Stop.
			var run = new BulkRunSettings
			{
				MaxOperations = _maxBulkOperations,
				StopAfterFailure = TfmDefinition.AuditDefinition.ErrorAction == eTransformErrorAction.Stop,
				Progress = new BulkProgressLog(TfmDefinition, AuditController).Write
			};
			// Held products are run with the configured _setMutation, not with whichever mutation
			// the last ManageMutation chose; WriteBack is the per-product apply callback.
			new ProductBulkSetter(_setMutation, new BulkOperationClient(io), run, io.PostGraphQL,
				new BulkRecordReporter(TfmDefinition, AuditController), WriteBack, _cancellation).Run(_held);
		}

		public void Abandon()
		{
			// Only the slot sender is abandoned; _held is left as it is and applied only by
			// Complete.
			_slots?.Abandon();
		}

		// Holds the record for the bulk run when bulk mode applies to it.
		private bool Held(Transaction beingComitted)
		{
			bool held;
			try
			{
				// A record is held only when a bulk switch was given and it reports the record as
				// bulk.
				held = _bulkMode != null && _bulkMode.IsBulk(beingComitted);
				if (held)
				{
					_held.Add(Hold(beingComitted));
					// PopAndMoveToTop runs after a successful hold and again before rethrowing a
					// failure; a record that is not held returns without calling it.
					PopAndMoveToTop();
				}
			}
			catch
			{
				PopAndMoveToTop();
				throw;
			}
			return held;
		}

		private HeldProduct Hold(Transaction beingComitted)
		{
			// Slots are read first, so duplicate slots or main-variant slots alongside variant
			// rows fail the record before anything is held.
			var (metafields, mainVariantMetafields, variantMetafields) = ReadMetafields(beingComitted);

			JObject variables = OuterToken;
			GenerateAndResetNonRelativeFields(variables);
			// Null when identifier.id is absent or empty.
			string productId = ((string)variables.SelectToken("identifier.id")) is var id && !string.IsNullOrEmpty(id) ? id : null;

			// Requests edits the variables in place (empty variant ids, and when variants carry
			// ids also variants and productOptions), so the clones below are taken after that
			// split.
			var (setVariables, variantsVariables) = Requests(variables);
			// Deep clones keep the held copies from sharing nodes with the writer's outer token.
			var reconciled = (JObject)setVariables?.DeepClone();
			var node = reconciled?["identifier"];
			// For example an identifier of {"id": null} has no data and is removed, while {"id":
			// "x"} is kept.
			if (node != null && !HasData(node))
				reconciled.Remove("identifier"); // an all-empty identifier is dropped

			return new HeldProduct(beingComitted, productId, reconciled, (JObject)variantsVariables?.DeepClone(),
				metafields, mainVariantMetafields, variantMetafields);
		}

		// The apply function: writes the applied product's reply back to its record.
		private void WriteBack(HeldProduct product)
		{
			// Only the SequentialApply rewrite option writes the reply back; any other setting
			// leaves the record untouched.
			if (TfmDefinition.Options.GetProperty<WriterRewriteType>("rewrite") == WriterRewriteType.SequentialApply)
			{
				IWriterWriteback<string> replay = new JSONWriterSequentialReplay();
				replay.RewriteValues(TfmDefinition, product.Reply.ToString(), product.Record, null);
			}
		}

		// The metafield slots of a product record: the root's own (<c>metafield_</c> plus the product metafield rows),
		// the main variant's (<c>main_variant_metafield_</c>), and each variant row's. Main-variant slots together
		// with variant rows are rejected.
		private (List<MetafieldSlot> Metafields, List<MetafieldSlot> MainVariantMetafields, List<List<MetafieldSlot>> VariantMetafields) ReadMetafields(Transaction beingComitted)
		{
			// Product slots are the record's own metafield_ fields followed by those of the
			// tracked ProductMetafields rows.
			var productSlots = MetafieldSlots.Read(beingComitted, "metafield_").Concat(MetafieldSlots.ReadRows(_productMetafieldRows)).ToList();
			var mainVariantSlots = MetafieldSlots.Read(beingComitted, "main_variant_metafield_");
			// Each variant row's own metafield_ fields plus the metafield rows at the same index,
			// so slot list i belongs to variant row i.
			var variantSlots = _variantRows.Select((row, index) =>
				MetafieldSlots.Read(row, "metafield_").Concat(MetafieldSlots.ReadRows(_variantMetafieldRows[index])).ToList()).ToList();
			// Each owner's slots are checked for duplicates separately.
			MetafieldSlots.CheckDistinct(productSlots, PRODUCT_LABEL);
			MetafieldSlots.CheckDistinct(mainVariantSlots, VARIANT_LABEL);
			variantSlots.ForEach(slots => MetafieldSlots.CheckDistinct(slots, VARIANT_LABEL));
			// The main variant and explicit variant rows cannot both carry slots, because both
			// would map to the first variant id in the reply.
			if (mainVariantSlots.Count > 0 && _variantRows.Count > 0)
				throw new ShopifyException(ShopifyRsrc.PRODUCT_MAIN_VARIANT_SLOTS_WITH_VARIANT_ROWS);
			return (productSlots, mainVariantSlots, variantSlots);
		}

		// Runs the commit, then attaches the observed slot metafields to the ids the mutation's response echoes.
		// A slot without an owner id is an error.
		/// <param name="commit">The singly commit to run.</param>
		private void CommitWithSlots(Transaction beingComitted, Action commit)
		{
			// Slots are read before the write, so slot errors stop the record before any request
			// is sent.
			var (productSlots, mainVariantSlots, variantSlots) = ReadMetafields(beingComitted);
			// Cleared so that a commit which never reaches CommitWrite leaves no reply from an
			// earlier record; an absent reply parses as "{}", and any owner with slots then has no
			// id.
			_reply = null;
			commit();
			if (productSlots.Count > 0 || mainVariantSlots.Count > 0 || variantSlots.Any(slots => slots.Count > 0))
			{
				// Both write paths return the productSet shape, so one path reads the ids either
				// way.
				var product = JObject.Parse(_reply ?? "{}").SelectToken("data.productSet.product") as JObject;
				var variantIds = (product?.SelectToken("variants.nodes") as JArray)?
					.Select(node => (string)node["id"]).ToList() ?? new List<string>();
				// Product slots go to the product id, main-variant slots to the first variant id,
				// and variant row i to the i-th variant id in the reply; with two slotted rows and
				// a reply holding only one variant, the second row has no owner and the record
				// fails.
				var owners = new List<(List<MetafieldSlot> Slots, string Owner)>
				{
					(productSlots, (string)product?["id"]),
					(mainVariantSlots, variantIds.ElementAtOrDefault(0))
				};
				owners.AddRange(variantSlots.Select((slots, index) => (slots, variantIds.ElementAtOrDefault(index))));
				// The owner check runs over every owner before any Send, so a missing id sends
				// nothing for the record.
				if (owners.Any(owner => owner.Slots.Count > 0 && string.IsNullOrEmpty(owner.Owner)))
					throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_SLOT_NO_OWNER_ID, PRODUCT_LABEL));
				foreach (var owner in owners)
					Slots.Send(owner.Slots, owner.Owner, beingComitted);
			}
			// _slots stays null until some record has slots, so records before that report
			// nothing.
			_slots?.Report(beingComitted);
		}

		/// <summary>
		/// Created on first use, which happens only inside CommitWithSlots when a record has slots.
		/// </summary>
		private MetafieldSlots Slots => _slots ?? (_slots = new MetafieldSlots((ShopifyIOControllerAdapter)IoController,
			_maxConcurrentRequests, TfmDefinition, AuditController, PRODUCT_LABEL));
		private MetafieldSlots _slots;
		/// <summary>
		/// Set by CommitWrite and read by CommitWithSlots after the base commit returns.
		/// </summary>
		private string _reply;

		private void TrackRow(Transaction output)
		{
			// A new Data reference on a Product row clears the collected option values and all
			// per-product row lists; the same product row seen again is ignored.
			if (output.TransactionId == "Product" && !ReferenceEquals(_productRow?.Data, output.Data))
			{
				_productRow = output;
				Array.Clear(_optionValues, 0, _optionValues.Length);
				_variantRows.Clear();
				_productMetafieldRows.Clear();
				_variantMetafieldRows.Clear();
			}
			else if (output.TransactionId == "Variants" && !_variantRows.Any(row => ReferenceEquals(row.Data, output.Data)))
			{
				_variantRows.Add(output);
				_variantMetafieldRows.Add(new List<Transaction>());
			}
			else if (output.TransactionId == "ProductMetafields")
				AddOnce(_productMetafieldRows, output);
			else if (output.TransactionId == "VariantMetafields" && _variantMetafieldRows.Count > 0)
				AddOnce(_variantMetafieldRows[_variantMetafieldRows.Count - 1], output);
		}

		private static void AddOnce(List<Transaction> rows, Transaction row)
		{
			// Duplicates are judged by Data reference, not by field values.
			if (!rows.Any(existing => ReferenceEquals(existing.Data, row.Data)))
				rows.Add(row);
		}

		protected override void WriteTransaction(Transaction output)
		{
			// Tracking runs before the base write, so a new product's state is reset before its
			// fields are collected.
			TrackRow(output);
			base.WriteTransaction(output);

			// The base JSONWriter's private _context is read by reflection to get
			// NestedObjectInsertPoint, the object the base has just written this row into.
			object context = typeof(JSONWriter).GetField("_context", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(this);
			var insertPoint = context.GetType()
				.GetProperty("NestedObjectInsertPoint", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
				.GetValue(context) as JObject;

			// A product with its own variant rows must not also carry variants in its input.
			JToken input = insertPoint["input"];
			// ChildCount counts the product's child rows; any variants data in the same input then
			// throws.
			if (output.TransactionId == "Product" && output.ChildCount() > 0
				&& (input?["variants"] is { } variantsToken && HasData(variantsToken)))
				throw new ShopifyException(ShopifyRsrc.PRODUCT_MAIN_VARIANT_WITH_VARIANT_ROWS);

			// A variant row writes its accumulated option values as optionValues.
			if (output.TransactionId == "Variants" && (HasOptions(_productOptions) || HasOptions(_variantOptions)))
			{
				// Any existing optionValues are emptied, not merged, so the row carries only the
				// option values collected from its own fields, in position order.
				var optionValues = insertPoint["optionValues"] as JArray;
				if (optionValues == null)
				{
					optionValues = new JArray();
					insertPoint["optionValues"] = optionValues;
				}
				else
				{
					optionValues.Clear();
				}
				for (int i = 0; i < _variantOptions.Length; i++)
				{
					if (_variantOptions[i] != null)
						optionValues.Add(_variantOptions[i]);
				}
				// Cleared so the next variant row starts with no options.
				Array.Clear(_variantOptions, 0, _variantOptions.Length);
			}
			// The product's main-variant options go onto the first variant's optionValues.
			bool hasMainVariantOptions = HasOptions(_productMainVariantOptions);
			if (output.TransactionId == "Product" && hasMainVariantOptions)
			{
				// Assumes the product input has a variants array with a first entry to receive the
				// main variant's options.
				var shortcutVariants = insertPoint["input"]["variants"] as JArray;
				var firstVariant = shortcutVariants.FirstOrDefault();
				var mainVariantOptionValues = firstVariant["optionValues"] as JArray;
				if (mainVariantOptionValues == null)
				{
					mainVariantOptionValues = new JArray();
					firstVariant["optionValues"] = mainVariantOptionValues;
				}
				else
				{
					mainVariantOptionValues.Clear();
				}
				for (int i = 0; i < _productMainVariantOptions.Length; i++)
				{
					if (_productMainVariantOptions[i] != null)
						mainVariantOptionValues.Add(_productMainVariantOptions[i]);
				}
				// Cleared so the next product starts without main-variant options.
				Array.Clear(_productMainVariantOptions, 0, _productMainVariantOptions.Length);
			}

			// A product with no own variant rows, no variant id and no main-variant options gets the "Title" option
			// with the "Default Title" value, and its first variant the matching option value.
			bool hasOwnVariants = output.ChildCount() > 0;
			// A set, non-empty variant_id on the product row also skips the default option below.
			bool hasOwnVariantId = HasVariantId(output);
			if (output.TransactionId == "Product" && !hasOwnVariants && !hasOwnVariantId && !hasMainVariantOptions)
			{
				var variants = insertPoint["input"]["variants"] as JArray;
				// Without an input.variants array nothing is defaulted and the method ends here.
				if (variants == null) return;
				// An existing productOptions entry is kept; only a missing one is replaced by the
				// single Title option.
				if (input["productOptions"] == null)
					((JObject)input).Add(new JProperty("productOptions", new JArray(new JObject(new JProperty("name", "Title"), new JProperty("values", new JArray(new JObject(new JProperty("name", "Default Title"))))))));
				JToken mainVariant = variants.FirstOrDefault();
				var optionValues = mainVariant["optionValues"] as JArray;
				if (optionValues == null)
				{
					optionValues = new JArray();
					mainVariant["optionValues"] = optionValues;
				}
				else
				{
					optionValues.Clear();
				}
				// The first variant's optionValues end up as exactly [{optionName: Title, name:
				// Default Title}].
				optionValues.Add(new JObject(new JProperty("optionName", "Title"), new JProperty("name", "Default Title")));
			}
		}

		protected override void WriteValueToNode(Transaction transaction, JSONWriter.FieldWriteModel fieldModel, bool fieldSet, object fieldNode, MergeNodeAction mergeAction)
		{
			if (transaction.TransactionId == "Product" && fieldModel.FieldName.StartsWith("option_"))
			{
				// The position is the single character after the 7-character "option_" prefix, so
				// option_2 fills slot 1 with position 2; an unset field stores a null name.
				int optionPosition = int.Parse(fieldModel.FieldName.Substring(7, 1));
				_productOptions[optionPosition - 1] = new JObject(new JProperty("name", fieldSet ? transaction.GetValue(fieldModel.FieldName) : null), new JProperty("position", optionPosition));
			}
			else if (transaction.TransactionId == "Product" && fieldModel.FieldName.StartsWith("variant_option"))
			{
				// The index is the character after the 14-character "variant_option" prefix, so
				// variant_option1_name and variant_option1_value both fill slot 0.
				int optionValueIndex = int.Parse(fieldModel.FieldName.Substring(14, 1));
				var optionValue = _productMainVariantOptions[optionValueIndex - 1];
				if (optionValue == null)
				{
					optionValue = new JObject();
					_productMainVariantOptions[optionValueIndex - 1] = optionValue;
				}
				if (fieldModel.FieldName.EndsWith("name"))
				{
					// A field ending in "name" supplies the option name; any other suffix supplies
					// the value, which is also recorded once in that position's distinct values.
					optionValue.Add(new JProperty("optionName", transaction.GetValue(fieldModel.FieldName)));
				}
				else
				{
					var variantOptionValue = transaction.GetValue<string>(fieldModel.FieldName);
					optionValue.Add(new JProperty("name", variantOptionValue));
					if (_optionValues[optionValueIndex - 1] == null) _optionValues[optionValueIndex - 1] = new List<string>();
					if (!_optionValues[optionValueIndex - 1].Contains(variantOptionValue))
					{
						_optionValues[optionValueIndex - 1].Add(variantOptionValue);
					}
				}
			}
			else if (transaction.TransactionId == "Variants" && fieldModel.FieldName.StartsWith("option"))
			{
				// For a Variants row the index follows the 6-character "option" prefix, so
				// option3_value fills slot 2.
				int optionValueIndex = int.Parse(fieldModel.FieldName.Substring(6, 1));
				var optionValue = _variantOptions[optionValueIndex - 1];
				if (optionValue == null)
				{
					optionValue = new JObject();
					_variantOptions[optionValueIndex - 1] = optionValue;
				}
				if (fieldModel.FieldName.EndsWith("name"))
				{
					optionValue.Add(new JProperty("optionName", transaction.GetValue(fieldModel.FieldName)));
				}
				else
				{
					var variantOptionValue = transaction.GetValue<string>(fieldModel.FieldName);
					optionValue.Add(new JProperty("name", variantOptionValue));
					if (_optionValues[optionValueIndex - 1] == null) _optionValues[optionValueIndex - 1] = new List<string>();
					if (!_optionValues[optionValueIndex - 1].Contains(variantOptionValue))
					{
						_optionValues[optionValueIndex - 1].Add(variantOptionValue);
					}
				}
			}
			else if (fieldSet && fieldModel.FieldName == "inventory_management")
			{
				// inventory_management is written as a boolean: a parsable boolean as is, otherwise "shopify" means true.
				var raw = transaction.GetValue(fieldModel.FieldName)?.ToString();
				// For example "True" and "false" parse as given, "Shopify" gives true, and "none"
				// or an empty value gives false.
				bool inventoryManaged = bool.TryParse(raw, out bool parsed) ? parsed : string.Equals(raw, "shopify", StringComparison.OrdinalIgnoreCase);
				var property = new JProperty(fieldModel.Property.Name, inventoryManaged);
				JSONHelper.InsertNode(fieldNode as JContainer, property, mergeAction, false);
			}
			else
			{
				// Fields handled above never reach the base writer, so option fields appear only
				// through the collected arrays.
				base.WriteValueToNode(transaction, fieldModel, fieldSet, fieldNode, mergeAction);
			}
		}

		/// <summary>
		/// Expects input.productOptions to be an array; for option_1 = Size with variant values S,
		/// M, S, it becomes [{name: Size, position: 1, values: [{name: S}, {name: M}]}].
		/// </summary>
		private void AddProductOptions()
		{
			if (HasOptions(_productOptions))
			{
				JToken input = OuterToken["input"];
				var productOptions = input["productOptions"] as JArray;
				// The existing array is emptied and refilled in position order, skipping empty
				// positions.
				productOptions.Clear();
				for (int i = 0; i < _productOptions.Length; i++)
				{
					if (_productOptions[i] != null)
					{
						var optionValues = _optionValues[i];
						if (optionValues != null && optionValues.Count > 0)
						{
							JArray productOptionValues = new JArray();
							foreach (var optionValue in optionValues)
							{
								productOptionValues.Add(new JObject(new JProperty("name", optionValue)));
							}
							_productOptions[i].Add(new JProperty("values", productOptionValues));
						}
						productOptions.Add(_productOptions[i]);
					}
				}
				// Both arrays are cleared so the next product starts empty.
				Array.Clear(_productOptions, 0, _productOptions.Length);
				Array.Clear(_optionValues, 0, _optionValues.Length);
			}
		}

		private void ManageMutation(Transaction beingComitted)
		{
			// A set, non-empty id uses the configured productSet mutation; otherwise the product is created.
			bool hasId = beingComitted.HasField("id") && beingComitted.IsFieldSet("id") && !string.IsNullOrWhiteSpace(beingComitted.GetValue<string>("id"));
			// A record without a usable id gets a fixed productSet mutation whose reply lists the
			// first 250 variants with page info, which SetProduct follows; for example an id of "
			// " counts as missing.
			GraphQlMutation = hasId ? _setMutation : "mutation createProductAsynchronous($input: ProductSetInput!, $synchronous: Boolean!) { productSet(synchronous: $synchronous, input: $input) { product { id variants(first: 250) { nodes { id inventoryItem { id } } pageInfo { hasNextPage endCursor } } } userErrors { field message } } }";
		}

		protected override string CommitWrite(Transaction beingComitted)
		{
			// The base CommitWrite is replaced entirely, since WriteProduct decides which requests
			// are sent.
			_reply = WriteProduct(beingComitted); // kept for the slot attachment
			return _reply;
		}

		private string WriteProduct(Transaction beingComitted)
		{
			JObject variables = OuterToken;
			GenerateAndResetNonRelativeFields(variables);
			// Three outcomes: no variant ids sends only productSet, ids with other input sends
			// productSet then the bulk update, ids alone send only the bulk update.
			var (setVariables, variantsVariables) = Requests(variables);

			if (variantsVariables is null)
				return SetProduct(beingComitted);

			if (setVariables is not null)
			{
				var setRequest = new JObject()
				{
					["query"] = GraphQlMutation,
					["variables"] = setVariables
				};
				// In the two-request case the productSet response is processed but only the bulk
				// update's response is returned.
				GraphQLResponseProcessor.ProcessGraphQL(IoController.WriteDataSet(setRequest.ToString(), beingComitted), beingComitted.TransactionId);
			}

			var variantsRequest = new JObject()
			{
				["query"] = VARIANTS_UPDATE_MUTATION,
				["variables"] = variantsVariables
			};
			string response = GraphQLResponseProcessor.ProcessGraphQL(IoController.WriteDataSet(variantsRequest.ToString(), beingComitted), beingComitted.TransactionId);

			// The bulk update's response is returned in the productSet shape.
			JToken assembled = JObject.Parse(response).SelectToken("data.productVariantsBulkUpdate.productVariants");
			// The product id comes from the bulk variables, which Requests took from
			// identifier.id.
			return ShapedAsProductSet((string)variantsVariables["productId"], assembled).ToString();
		}

		// Splits a product write into the productSet variables and, when the variants carry ids, the bulk variant update variables.
		private static (JObject setVariables, JObject variantsVariables) Requests(JObject variables)
		{
			// Without a variants array the variables go out unchanged as a productSet.
			var variantsArray = variables.SelectToken("input.variants") as JArray;
			if (variantsArray == null)
				return (variables, null);

			// An empty or absent variant id is removed before the variants are counted.
			foreach (var idLessVariant in variantsArray.OfType<JObject>().Where(v => string.IsNullOrEmpty(v.Value<string>("id"))))
				idLessVariant.Remove("id");

			// After the cleanup a variant either has a non-empty id or none; variants without an
			// id count as new only if they hold data.
			int idsPresent = variantsArray.Count(v => v["id"] != null);
			int idsAbsent = variantsArray.Count(v => v["id"] == null && HasData(v));
			// For example three variants with ids, ids present 3 and none absent, pass on; two
			// with ids and one with only a sku throw with the counts 2 and 3.
			if (idsPresent == 0)
				return (variables, null); // all-new variants
			if (idsAbsent > 0)
				throw new ShopifyException(string.Format(ShopifyRsrc.PRODUCT_VARIANT_ID_MIXED, idsPresent, idsPresent + idsAbsent));

			// A bulk variant update needs the product's id from the identifier.
			var productId = (string)variables.SelectToken("identifier.id");
			if (string.IsNullOrEmpty(productId))
				throw new ShopifyException(ShopifyRsrc.PRODUCT_VARIANT_ID_NO_PRODUCT_ID);

			var input = (JObject)variables["input"];
			// Only variants with ids are kept; the id-less ones left at this point hold no data.
			var variants = new JArray(((JArray)input["variants"]).Where(v => v["id"] != null));
			foreach (var variant in variants.OfType<JObject>())
			{
				variant.Remove("inventoryQuantities"); // ProductVariantsBulkInput has no such argument
			}
			input.Remove("variants");
			// Variants and productOptions are removed from the set input, leaving them to the bulk
			// update.
			input.Remove("productOptions");

			var variantsVariables = new JObject()
			{
				["productId"] = productId,
				["variants"] = variants,
				["allowPartialUpdates"] = false
			};
			// If nothing with data remains in the input, no productSet is sent, only the bulk
			// update.
			return (HasData(input) ? variables : null, variantsVariables);
		}

		// The bulk-mutation response reassembled as its productSet equivalent (variants only).
		internal static JObject ShapedAsProductSet(string productId, JToken variants) =>
			new JObject()
			{
				["data"] = new JObject()
				{
					["productSet"] = new JObject()
					{
						["product"] = new JObject()
						{
							["id"] = productId,
							["variants"] = new JObject() { ["nodes"] = variants ?? new JArray() }
						},
						["userErrors"] = new JArray()
					}
				}
			};

		/// <summary>
		/// The base write sends the productSet; if its reply has variant nodes and page info, later
		/// pages are appended into those nodes and the whole reply is serialized again.
		/// </summary>
		private string SetProduct(Transaction beingComitted)
		{
			string setResponse = base.CommitWrite(beingComitted);

			JObject responseObject = JObject.Parse(setResponse);
			JObject product = responseObject.SelectToken("data.productSet.product") as JObject;
			if (product == null)
				return setResponse;
			JObject variantsObject = product["variants"] as JObject;
			JArray nodes = variantsObject?["nodes"] as JArray;
			JObject pageInfo = variantsObject?["pageInfo"] as JObject;
			if (nodes == null || pageInfo == null)
				return setResponse;

			string productId = product.Value<string>("id");
			// For example 600 variants give 250 in the first reply, then page requests returning
			// 250 and 100 nodes.
			bool hasNextPage = pageInfo.Value<bool?>("hasNextPage") ?? false;
			string endCursor = pageInfo.Value<string>("endCursor");
			int pages = 0;
			// The post-increment allows at most 1000 extra page requests; a missing page, false
			// hasNextPage or empty cursor also ends the loop.
			while (hasNextPage && !string.IsNullOrEmpty(endCursor) && pages++ < 1000)
			{
				var request = BuildVariantPageRequest(productId, endCursor);
				var page = JObject.Parse(GraphQLResponseProcessor.ProcessGraphQL(IoController.WriteDataSet(request, beingComitted), beingComitted.TransactionId)).SelectToken("data.product.variants") as JObject;
				if (page == null)
					break;
				var pageNodes = page["nodes"] as JArray;
				if (pageNodes != null)
					foreach (var node in pageNodes)
						nodes.Add(node);
				var nextPageInfo = page["pageInfo"] as JObject;
				hasNextPage = nextPageInfo?.Value<bool?>("hasNextPage") ?? false;
				endCursor = nextPageInfo?.Value<string>("endCursor");
			}

			return responseObject.ToString();
		}

		/// <summary>
		/// Fetches up to 250 variants after the given cursor, matching the page size of the create
		/// mutation.
		/// </summary>
		internal static string BuildVariantPageRequest(string productId, string endCursor) =>
			new JObject(
				new JProperty("query", "query($productId: ID!, $endCursor: String) { product(id: $productId) { variants(first: 250, after: $endCursor) { nodes { id inventoryItem { id } } pageInfo { hasNextPage endCursor } } } }"),
				new JProperty("variables", new JObject(new JProperty("productId", productId), new JProperty("endCursor", endCursor)))).ToString();

		/// <summary>
		/// The base JSONWriter's private _outerToken, the variables object this writer edits before
		/// the request is sent.
		/// </summary>
		private JObject OuterToken => typeof(JSONWriter).GetField("_outerToken", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(this) as JObject;
		private bool HasOptions(JObject[] options) => options.Any(i => i != null);
		/// <summary>
		/// True only when variant_id exists, is set and is non-empty.
		/// </summary>
		private static bool HasVariantId(Transaction transaction) => transaction.HasField("variant_id") && transaction.IsFieldSet("variant_id") && !string.IsNullOrEmpty(transaction.GetValue<string>("variant_id"));

		// Recursive emptiness: a container has data when any child has data; null and undefined values have none.
		private static bool HasData(JToken token) => token switch
		{
			JObject obj => obj.Properties().Any(p => HasData(p.Value)),
			JArray arr => arr.Any(HasData),
			_ => token.Type is not (JTokenType.Null or JTokenType.Undefined),
		};
	}
}
