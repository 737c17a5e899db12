/*
 * Holds one cancel's record together with the outcome and message the bulk run settles for it.
 */
namespace Pelrobex.Connectors.Shopify
{
    /// <summary>Holds the outcome of a cancelOrder until the staging step has finished.</summary>
    internal sealed class HeldCancel
    {
        internal HeldCancel(CancelOrderRecord record)
        {
            Record = record;
        }

        internal CancelOrderRecord Record { get; }

        internal HeldOrderOutcome Outcome { get; private set; }

        internal string Message { get; private set; }

        /// <summary>
        /// Unlike Fail and NotSend, sets Applied without checking, replacing any earlier outcome
        /// and leaving Message unchanged.
        /// </summary>
        internal void Apply()
        {
            Outcome = HeldOrderOutcome.Applied;
        }

        internal void Fail(string message)
        {
            Settle(HeldOrderOutcome.Failed, message);
        }

        internal void NotSend(string message)
        {
            Settle(HeldOrderOutcome.NotSent, message);
        }

        private void Settle(HeldOrderOutcome outcome, string message)
        {
            // Once the outcome has left Pending, later Fail or NotSend calls are ignored, so the
            // first reason is kept.
            if (Outcome != HeldOrderOutcome.Pending) return;
            Outcome = outcome;
            Message = message;
        }
    }
}
