/*
 * Turns verification outcomes into the short labels and explanatory sentences shown to customers,
 * and into a separate set of internal labels. CustomerOutcome lets a restart state or a deferred
 * outcome override every other outcome, and collapses Regressed, Failed and unlisted values into
 * one shared label. CustomerDetail picks its sentence by matching the label CustomerOutcome
 * returns, except that Regressed is checked first so it gets its own text.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public static class VerificationPresentationService
    {
        /// <summary>
        /// The state defaults to Verified, so callers passing only an outcome get the restart label
        /// only for DeferredUntilRestart.
        /// </summary>
        public static string CustomerOutcome(VerificationOutcome outcome, VerifiedOptimizationState state = VerifiedOptimizationState.Verified)
        {
            if (state == VerifiedOptimizationState.RestartRequired
                || outcome == VerificationOutcome.DeferredUntilRestart)
                return "Restart required";

            return outcome switch
            {
                VerificationOutcome.Improved => "Improved",
                VerificationOutcome.VerifiedActionOnly => "Fixed",
                VerificationOutcome.Unchanged => "No measurable change",
                VerificationOutcome.Regressed => "Could not verify",
                VerificationOutcome.Failed => "Could not verify",
                _ => "Could not verify"
            };
        }

        public static string CustomerDetail(VerifiedOptimizationSession session)
        {
            var outcome = CustomerOutcome(session.OverallOutcome, session.State);
            // Checked before the label match because Regressed shares its label with Failed; it
            // also wins over a RestartRequired state, which would otherwise give the restart text.
            if (session.OverallOutcome == VerificationOutcome.Regressed)
                return "Follow-up evidence moved in an unfavorable direction. GalnoNor does not treat the action as a verified improvement; review the measured detail before taking another step.";
            // Compares against the literal labels above, so renaming one in CustomerOutcome sends
            // that case to the final fallback sentence. The plural suffix follows the count: 1
            // gives "1 supported metric", 3 gives "3 supported metrics".
            return outcome == "Fixed"
                ? "The requested action completed and GalnoNor verified the resulting state. No extra performance improvement is claimed unless before/after measurements support it."
                : outcome == "Improved"
                ? $"GalnoNor measured an improvement in {session.ImprovedMetricCount} supported metric{(session.ImprovedMetricCount == 1 ? string.Empty : "s")} compared with the saved before state."
                : outcome == "No measurable change"
                ? "The action completed, but the available before/after measurements did not move enough to support an improvement claim."
                : outcome == "Restart required"
                ? "The action needs a Windows restart before GalnoNor can collect the follow-up evidence required to finish verification."
                : "GalnoNor could not establish a reliable verified result from the available follow-up evidence. Review the detail before deciding on another action.";
        }

        /// <summary>
        /// Unlike CustomerOutcome, keeps each enum value distinct and takes no restart state;
        /// unlisted values give "Unknown".
        /// </summary>
        public static string InternalOutcome(VerificationOutcome outcome) => outcome switch
        {
            VerificationOutcome.Improved => "Improved",
            VerificationOutcome.Unchanged => "Unchanged",
            VerificationOutcome.Regressed => "Regressed",
            VerificationOutcome.VerifiedActionOnly => "Verified action only",
            VerificationOutcome.DeferredUntilRestart => "Deferred until restart",
            VerificationOutcome.Failed => "Failed",
            _ => "Unknown"
        };
    }
}
