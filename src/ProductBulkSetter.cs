using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Applies products' full field sets through Bulk Operations via <c>productSet</c>. Several
    /// rows for one product are applied in separate rounds. Products carrying variant updates
    /// have those sent in a second stage of the round; written variants reach the write-back
    /// as productSet-shaped replies built from their payload.
    /// </summary>
    internal sealed class ProductBulkSetter
    {
        /// <summary>
        /// Mutation text sent for every productSet line in the first stage of each round.
        /// </summary>
        readonly string _setMutation;
        readonly BulkMutationRunner _runner;
        readonly BulkRunSettings _settings;
        readonly BulkMetafieldWriter _metafields;
        /// <summary>
        /// Takes a GraphQL request body and returns the response text; used only by AllVariants to
        /// read further variant pages after a productSet reply.
        /// </summary>
        readonly Func<string, string> _postGraphQL;
        readonly BulkRecordReporter _reporter;
        /// <summary>
        /// Called once for each product left Written after all rounds, before metafields are
        /// written; an exception it throws marks that product Failed instead.
        /// </summary>
        readonly Action<HeldProduct> _writeBack;
        readonly CancellationToken _cancellation;

        public ProductBulkSetter( string setMutation, BulkOperationClient client, BulkRunSettings settings, Func< string, string > postGraphQL, BulkRecordReporter reporter, Action< HeldProduct > writeBack, CancellationToken cancellation )
        {
            _setMutation = setMutation;
            // The runner and the metafield writer are built on the same settings object that Stage
            // later changes through MaxFileLines before each run.
            _runner = new BulkMutationRunner( client, settings );
            _settings       = settings;
            _metafields     = new BulkMetafieldWriter( client, settings, false, cancellation );
            _postGraphQL    = postGraphQL;
            _reporter       = reporter;
            _writeBack      = writeBack;
            _cancellation   = cancellation;
        }

        /// <summary>
        /// Products are processed in rounds: each round runs a productSet stage, then a
        /// variant-update stage. After all rounds come the write-backs, then metafields, then one
        /// report per product. Only products still Pending at entry take part in the rounds, but
        /// every product is reported.
        /// </summary>
        internal void Run( IReadOnlyList< HeldProduct > products )
        {
            var rounds = Rounds( products );
            // Before each round, Stopped checks for a stop reason against the current and all
            // later rounds. If one holds, it marks their Pending products NotSent and the loop
            // ends.
            for ( int round = 0; round < rounds.Count && !Stopped( products, rounds.Skip( round ).SelectMany( r => r ) ); round++ )
            {
                // Products without SetVariables skip this stage and stay Pending, so a
                // variants-only product goes straight to the second stage.
                Stage( rounds[ round ].Where( product => product.SetVariables != null ).ToList(),
                    _setMutation,
                    product => product.SetVariables,
                    ( product, line ) => SetAnswered( product, line ) );
                // A product whose productSet line applied but which still has variant updates
                // stays Pending, with FieldsWritten set, so this filter picks it up; a product
                // that failed its productSet line is left out.
                if ( !Stopped( products, rounds.Skip( round ).SelectMany( r => r ) ) )
                    Stage( rounds[ round ].Where( product => product.Outcome == HeldProductOutcome.Pending && product.VariantsVariables != null ).ToList(),
                        "mutation productVariantsBulkUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!, $allowPartialUpdates: Boolean) { productVariantsBulkUpdate(productId: $productId, variants: $variants, allowPartialUpdates: $allowPartialUpdates) { productVariants { id inventoryItem { id } } userErrors { field message } } }",
                        product => product.VariantsVariables,
                        ( product, line ) => VariantsAnswered( product, line ) );
            }

            // the write-backs run before the metafield writer
            foreach ( var product in products.Where( p => p.Outcome == HeldProductOutcome.Written ) )
            {
                // OutOfMemoryException is not caught and propagates; any other exception turns the
                // product Failed with the exception message.
                try { _writeBack( product ); }
                catch ( Exception x ) when ( !( x is OutOfMemoryException ) ) { product.Fail( x.Message ); }
            }
            // Runs after the write-backs so that a product failed by its write-back gets no
            // metafield writes.
            WriteMetafields( products );

            foreach ( var product in products )
                Report( product );
            // Cancellation is raised only after every product has been reported, and in that case
            // the reporter's Finish is not reached.
            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        /// <summary>
        /// Each product becomes one bulk line owned by that product, so the answer callback can map
        /// lines back to products. MaxFileLines is the line count divided by MaxOperations, rounded
        /// up, with a minimum of 1. For example, 250 lines with MaxOperations 100 give (250 + 99) /
        /// 100 = 3.
        /// </summary>
        void Stage( List< HeldProduct > products, string mutation, Func< HeldProduct, JObject > variables, Action< HeldProduct, BulkLine > answered )
        {
            if ( products.Count == 0 ) return;
            var lines = products.Select( product => new BulkLine( variables( product ), product ) ).ToList();
            _settings.MaxFileLines = Math.Max( 1, ( lines.Count + _settings.MaxOperations - 1 ) / _settings.MaxOperations );
            _runner.Run( mutation, lines, _cancellation );
            foreach ( var line in lines )
                answered( (HeldProduct) line.Owner, line );
        }

        /// <summary>
        /// A line that was not sent keeps its own message, and any other non-applied line fails
        /// with its user errors. An applied line with variant updates still to come only sets
        /// FieldsWritten and leaves the product Pending. Otherwise the product is written with the
        /// reply, completed with every existing variant.
        /// </summary>
        void SetAnswered( HeldProduct product, BulkLine line )
        {
            if ( line.Outcome == BulkLineOutcome.NotSent )
                product.NotSend( line.Message );
            else if ( line.Outcome != BulkLineOutcome.Applied )
                product.Fail( Message( line ) );
            else if ( product.VariantsVariables != null )
                product.FieldsWritten = true;
            else
                product.Write( new JObject { [ "data" ] = new JObject { [ "productSet" ] = AllVariants( line.Payload ) } } );
        }

        /// <summary>
        /// A rejection after the product fields were already applied is wrapped in the
        /// variants-not-written resource text, so the report shows that only the variants are
        /// missing.
        /// </summary>
        static void VariantsAnswered( HeldProduct product, BulkLine line )
        {
            string rejected = line.Outcome == BulkLineOutcome.Applied ? null
                : line.Outcome == BulkLineOutcome.NotSent ? line.Message
                : Message( line );
            if ( rejected != null && product.FieldsWritten )
                rejected = string.Format( ShopifyRsrc.PRODUCT_BULK_VARIANTS_NOT_WRITTEN, rejected );

            if ( line.Outcome == BulkLineOutcome.Applied )
                product.Write( ProductGraphQlWriter.ShapedAsProductSet( product.ProductId, line.Payload?[ "productVariants" ] ) );
            else if ( line.Outcome == BulkLineOutcome.NotSent )
                product.NotSend( rejected );
            else
                product.Fail( rejected );
        }

        /// <summary>
        /// Completes the reply with every variant already on the product: paged variant reads
        /// from where the inline read stopped are appended until the page info is exhausted.
        /// </summary>
        JObject AllVariants( JObject payload )
        {
            // The returned payload is changed in place: further variant nodes are appended to its
            // variants.nodes array, and the same object is returned.
            var product = payload?[ "product" ] as JObject;
            var variants = product?.SelectToken( "variants.nodes" ) as JArray;
            var pageInfo = product?.SelectToken( "variants.pageInfo" ) as JObject;
            string cursor = ( string ) pageInfo?[ "endCursor" ];

            // Paging continues only while an inline variants array exists, hasNextPage is true and
            // the cursor is non-empty. A reply without data.product.variants ends the loop and
            // keeps the variants gathered so far.
            while ( variants != null && ( bool?) pageInfo?[ "hasNextPage" ] == true && !string.IsNullOrEmpty( cursor ) )
            {
                string responseText = _postGraphQL( ProductGraphQlWriter.BuildVariantPageRequest( ( string ) product[ "id" ], cursor ) );
                var page = JObject.Parse( responseText ).SelectToken( "data.product.variants" ) as JObject;
                if ( page == null )
                    break;
                foreach ( var variant in page[ "nodes" ] as JArray ?? new JArray() )
                    variants.Add( variant );
                pageInfo = page[ "pageInfo" ] as JObject;
                cursor = ( string ) pageInfo?[ "endCursor" ];
            }
            return payload;
        }

        /// <summary>
        /// Owner ids come from the written reply: the product id for product slots and the first
        /// variant id for main-variant slots. VariantSlots at index i take the variant id at index
        /// i, so with variants [A, B] the main-variant slots and VariantSlots[0] both target A, and
        /// VariantSlots[1] targets B.
        /// </summary>
        void WriteMetafields( IReadOnlyList< HeldProduct > products )
        {
            var owned = new List< MetafieldWrite >();
            foreach ( var product in products.Where( p => p.Outcome == HeldProductOutcome.Written && p.HasMetafields ) )
            {
                var returned = product.Reply.SelectToken( "data.productSet.product" ) as JObject;
                var nodes = returned?.SelectToken( "variants.nodes" ) as JArray;
                var variantIds = nodes?.Select( node => ( string ) node[ "id" ] ).ToList() ?? new List< string >();
                var owners = new List< ( List< MetafieldSlot > slots, string ownerId ) > {
                    ( product.ProductSlots, ( string ) returned?[ "id" ] ),
                    ( product.MainVariantSlots, variantIds.ElementAtOrDefault( 0 ) )
                };
                owners.AddRange( product.VariantSlots.Select( ( slots, index ) => ( slots, variantIds.ElementAtOrDefault( index ) ) ) );
                // A non-empty slot list with no owner id fails the whole product, and none of its
                // metafield writes are queued.
                if ( owners.Any( owner => owner.slots.Count > 0 && string.IsNullOrEmpty( owner.ownerId ) ) )
                {
                    product.Fail( string.Format( ShopifyRsrc.METAFIELD_SLOT_NO_OWNER_ID, "product" ) );
                    continue;
                }
                foreach ( var owner in owners )
                    product.Metafields.AddRange( owner.slots.Select( slot => new MetafieldWrite( owner.ownerId, slot.Namespace, slot.Key, slot.Type, slot.Value, product ) ) );
                // Writes from all products are gathered into one list so that a single metafield
                // run covers them.
                owned.AddRange( product.Metafields );
            }
            if ( owned.Count == 0 ) return;

            // If a stop reason holds, no metafields are sent; each write carries the reason as its
            // error, and Report then classifies the product from those errors.
            string stop = StopReason( products );
            if ( stop != null )
                owned.ForEach( write => write.Error = stop );
            else
                _metafields.Run( owned );
        }

        /// <summary>
        /// A Written product is reported applied only when all its metafield writes succeeded. It
        /// is reported not sent when every failed write has only the not-sent or cancelled text,
        /// and failed otherwise. A product in any other outcome besides Failed, including one still
        /// Pending, is reported not sent.
        /// </summary>
        void Report( HeldProduct product )
        {
            switch ( product.Outcome )
            {
                case HeldProductOutcome.Written:
                    var failed = product.Metafields.Where( write => write.Error != null ).ToList();
                    string errors = string.Join( Environment.NewLine, failed.Select( write => string.Format( ShopifyRsrc.METAFIELD_SLOT_WRITE_ERROR, "product", write.Namespace, write.Key, write.OwnerId, write.Error ) ) );
                    if ( failed.Count == 0 )
                        _reporter.Applied( product.Record, product.ProductId != null );
                    else if ( failed.All( write => write.Error == ShopifyRsrc.BULK_LINE_NOT_SENT || write.Error == ShopifyRsrc.BULK_LINE_CANCELLED ) )
                        _reporter.NotSent( product.Record, errors );
                    else
                        _reporter.Failed( product.Record, errors );
                    break;
                case HeldProductOutcome.Failed:
                    _reporter.Failed( product.Record, product.Message );
                    break;
                default:
                    _reporter.NotSent( product.Record, product.Message );
                    break;
            }
        }

        /// <summary>
        /// Once a stop reason holds, the remaining pending units are settled rather than run.
        /// A product whose productSet line was already applied is marked as having its variants
        /// not written.
        /// </summary>
        bool Stopped( IReadOnlyList< HeldProduct > products, IEnumerable< HeldProduct > remaining )
        {
            // Besides answering, this settles the remaining Pending products as NotSent. Products
            // whose fields were already written get the variants-not-written wording.
            string reason = StopReason( products );
            if ( reason == null )
                return false;
            foreach ( var product in remaining.Where( p => p.Outcome == HeldProductOutcome.Pending ) )
                product.NotSend( product.FieldsWritten ? string.Format( ShopifyRsrc.PRODUCT_BULK_VARIANTS_NOT_WRITTEN, reason ) : reason );
            return true;
        }

        string StopReason( IReadOnlyList< HeldProduct > products )
        {
            // Cancellation takes precedence over the stop-after-failure rule.
            if ( _cancellation.IsCancellationRequested )
                return ShopifyRsrc.BULK_LINE_CANCELLED;
            return _settings.StopAfterFailure && products.Any( product => product.Outcome == HeldProductOutcome.Failed ) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
        }

        static string Message( BulkLine line )
        {
            // User errors are joined with "; ", and each is prefixed by its field path when one is
            // given. For example, field ["variants","0","price"] with the message "is invalid"
            // gives "variants.0.price: is invalid". With no user errors, the line's own message is
            // used.
            if ( line.UserErrors == null || line.UserErrors.Count == 0 )
                return line.Message;
            return string.Join( "; ", line.UserErrors.Select( error =>
            {
                var path = error[ "field" ] as JArray;
                return path != null && path.Count > 0
                    ? string.Format( "{0}: {1}", string.Join( ".", path.Select( part => ( string ) part ) ), error[ "message" ] )
                    : ( string ) error[ "message" ];
            } ) );
        }

        static List< List< HeldProduct > > Rounds( IEnumerable< HeldProduct > products )
        {
            // Product ids are compared case-insensitively, so "X" and "x" count as the same
            // product.
            var used = new Dictionary< string, int >( StringComparer.OrdinalIgnoreCase );
            var rounds = new List< List< HeldProduct > >();
            foreach ( var product in products.Where( p => p.Outcome == HeldProductOutcome.Pending ) )
            {
                // The nth Pending row for an id goes into round n, and rows without an id all go
                // into round 0. For example, ids X, Y, x and null give round 0 = [X, Y, null] and
                // round 1 = [x].
                int round = 0;
                if ( product.ProductId != null )
                {
                    used.TryGetValue( product.ProductId, out round );
                    used[ product.ProductId ] = round + 1;
                }
                // The round index is never more than rounds.Count, because an id seen k times
                // means rounds 0 to k−1 already exist, so adding one list is enough.
                if ( round == rounds.Count )
                    rounds.Add( new List< HeldProduct >() );
                rounds[ round ].Add( product );
            }
            return rounds;
        }
    }

    /// <summary>
    /// Per-row state shared by the stages: the mutation variables, the metafield slots, and the
    /// outcome, message and reply that are set as the stages answer.
    /// </summary>
    internal sealed class HeldProduct
    {
        internal Transaction Record { get; }
        internal string ProductId { get; }
        internal JObject SetVariables { get; }
        internal JObject VariantsVariables { get; }
        internal List< MetafieldSlot > ProductSlots { get; }
        internal List< MetafieldSlot > MainVariantSlots { get; }
        internal List< List< MetafieldSlot > > VariantSlots { get; }
        /// <summary>
        /// Filled by WriteMetafields with resolved owner ids, and read by Report to decide how a
        /// Written product is reported.
        /// </summary>
        internal List< MetafieldWrite > Metafields { get; } = new List< MetafieldWrite >();

        internal HeldProduct( Transaction record, string productId, JObject setVariables, JObject variantsVariables, List< MetafieldSlot > productSlots, List< MetafieldSlot > mainVariantSlots, List< List< MetafieldSlot > > variantSlots )
        {
            Record = record;
            ProductId = productId;
            SetVariables = setVariables;
            VariantsVariables = variantsVariables;
            ProductSlots = productSlots;
            MainVariantSlots = mainVariantSlots;
            VariantSlots = variantSlots;
        }

        internal bool HasMetafields => ProductSlots.Count > 0 || MainVariantSlots.Count > 0 || VariantSlots.Any( slots => slots.Count > 0 );

        /// <summary>
        /// Starts at the enum's default value and changes only through Write, Fail or NotSend.
        /// </summary>
        internal HeldProductOutcome Outcome { get; private set; }
        internal string Message { get; private set; }
        /// <summary>Whether this product's productSet bulk line was accepted and applied.</summary>
        internal bool FieldsWritten { get; set; }
        internal JObject Reply { get; private set; }

        /// <summary>
        /// Each of the three methods replaces the outcome, so a later call wins. For example, a
        /// write-back failure turns Written into Failed and leaves Reply set.
        /// </summary>
        internal void Write( JObject reply ) { Outcome = HeldProductOutcome.Written; Reply = reply; }
        internal void Fail( string message ) { Outcome = HeldProductOutcome.Failed; Message = message; }
        internal void NotSend( string message ) { Outcome = HeldProductOutcome.NotSent; Message = message; }
    }
}
