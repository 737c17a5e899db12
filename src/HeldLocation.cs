/*
 * Tracks one company location record through a bulk run: its transaction, row and company gid, the
 * steps already sent for it, and one outcome with a message. Fail and NotSend settle the outcome
 * only while it is pending, so the first one wins, while Apply sets Applied directly.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelrobex.Connectors.Shopify
{
    //========================================================================================================================
    /// <summary>
    /// A company location held for the bulk run.
    /// </summary>
    //========================================================================================================================
    internal sealed class HeldLocation
    {
        /// <summary>
        /// Names of steps that went through, in order and with repeats, used for the message
        /// NotSend builds.
        /// </summary>
        private readonly List<string> _sentSteps = new List<string>();

        //--------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        //--------------------------------------------------------------------------------------------------------------------
        #region Constructor

        internal HeldLocation(Data.Transform.Transaction record, CompanyLocationWriter.LocationRow row, string companyGid)
        {
            Record = record;
            Row = row;
            CompanyGid = companyGid;
        }

        #endregion Constructor

        internal Data.Transform.Transaction Record { get; }
        internal CompanyLocationWriter.LocationRow Row { get; }

        /// <summary>The company the location is added to.</summary>
        internal string CompanyGid { get; }
        internal HeldLocationOutcome Outcome { get; private set; }
        internal string Message { get; private set; }

        //--------------------------------------------------------------------------------------------------------------------
        /// <summary>A part for the location went through.</summary>
        //--------------------------------------------------------------------------------------------------------------------
        #region Progress

        internal void Sent(string step)
        {
            _sentSteps.Add(step);
        }

        /// <summary>
        /// Apply does not check Settle's pending rule, so it overrides any earlier outcome; the
        /// setter applies only pending locations.
        /// </summary>
        internal void Apply()
        {
            Outcome = HeldLocationOutcome.Applied;
        }

        internal void Fail(string message)
        {
            Settle(HeldLocationOutcome.Failed, message);
        }

        /// <summary>Earlier parts changed Shopify's record: that is not undone, so it is said which of them went.</summary>
        internal void NotSend(string message)
        {
            // With no step sent the message stands alone; otherwise the distinct step names are
            // appended, so steps update, address, address give update, address.
            Settle(HeldLocationOutcome.NotSent, _sentSteps.Count == 0 ? message
                : message + " " + string.Format(ShopifyRsrc.BULK_RECORD_PART_SENT, string.Join(", ", _sentSteps.Distinct())));
        }

        private void Settle(HeldLocationOutcome outcome, string message)
        {
            // Once settled, later calls are ignored, so a location failed in one step is not
            // turned into not sent by a later stop.
            if (Outcome != HeldLocationOutcome.Pending)
            {
                return;
            }

            Outcome = outcome;
            Message = message;
        }

        #endregion Progress
    }
}
