/*
 * Holds state for a WinUI page: the most recent result of each of four driver recommendation
 * operations, all null until assigned, plus a refresh flag.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class DriverAndUpdateHealthPage : Page
    {
        private DriverRecommendationTrackingResult? _lastRecommendationTracking;
        private DriverRecommendationWorkflowResult? _lastRecommendationWorkflow;
        private DriverRecommendationDecisionNotesResult? _lastDecisionNotes;
        private DriverRecommendationFollowUpsResult? _lastRecommendationFollowUps;
        /// <summary>
        /// Starts false, the default for a bool field.
        /// </summary>
        private bool _refreshInProgress;
    }
}
