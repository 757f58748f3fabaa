/*
 * Shows the Free, Plus and Pro plans with prices, a feature comparison table and a personalised
 * recommendation, and sends each plan button either to Stripe Checkout or to the Stripe billing
 * portal. On load it initializes the auth and subscription services, refreshes the synced
 * subscription when a user is signed in, and only then builds the table, prices and card states,
 * so all rendering reads fresh state. HasExistingPaidSubscription is the central gate: while it is
 * true, every plan change goes through the billing portal instead of a new checkout. The
 * navigation parameter becomes _upgradeSource, which is passed to checkout and added to all
 * telemetry metadata. After each checkout or portal attempt, RenderCurrentPlan runs again to set
 * the button states back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class UpgradePage : Page
    {
        /// <summary>
        /// Shared singleton services; the page reads _subscriptionService.CurrentState again at
        /// each use instead of caching it, so every render and check sees the latest synced state.
        /// </summary>
        private readonly SubscriptionService _subscriptionService = SubscriptionService.Instance;
        private readonly FeatureEntitlementService _entitlementService = FeatureEntitlementService.Instance;
        private readonly SupabaseAuthService _authService = SupabaseAuthService.Instance;
        private readonly StripeCheckoutService _checkoutService = StripeCheckoutService.Instance;
        private readonly SupabaseSubscriptionSyncService _subscriptionSyncService = SupabaseSubscriptionSyncService.Instance;
        private readonly StripeBillingPortalService _billingPortalService = StripeBillingPortalService.Instance;
        private readonly GalnoNorTelemetryService _telemetryService = GalnoNorTelemetryService.Instance;
        /// <summary>
        /// Holds "plans_navigation" until OnNavigatedTo replaces it, and it is also the value any
        /// unrecognised navigation parameter falls back to.
        /// </summary>
        private string _upgradeSource = "plans_navigation";
        /// <summary>
        /// Border colour of the card that matches the current tier; the same colour is used for the
        /// "GALNONOR PLANS" caption in branded dialogs.
        /// </summary>
        private readonly Brush _accentBrush = new SolidColorBrush(Color.FromArgb(255, 0, 210, 255));
        /// <summary>
        /// Border for non-current cards, the same colour as the border of branded dialogs.
        /// </summary>
        private readonly Brush _normalBorderBrush = new SolidColorBrush(Color.FromArgb(255, 27, 58, 82));

        public UpgradePage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // A non-string parameter becomes null through the as cast, and NormalizeUpgradeSource
            // turns null into "plans_navigation".
            _upgradeSource = NormalizeUpgradeSource(e.Parameter as string);
        }

        /// <summary>
        /// Lets only a fixed set of source keys through, so telemetry and checkout never receive
        /// free-form text. Examples: "  Cleanup " becomes "cleanup"; "settings", null and "" all
        /// become "plans_navigation".
        /// </summary>
        private static string NormalizeUpgradeSource(string? value)
        {
            var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;

            return normalized switch
            {
                "cleanup" => "cleanup",
                "startup" => "startup",
                "performance" => "performance",
                "maintenance" => "maintenance",
                "scheduled_scans" => "scheduled_scans",
                "monitoring_center" => "monitoring_center",
                "smart_scan" => "smart_scan",
                "hardware_upgrade_advisor" => "hardware_upgrade_advisor",
                "technician_review" => "technician_review",
                "remote_support" => "remote_support",
                "user_guide" => "user_guide",
                "shell_plan_card" => "shell_plan_card",
                _ => "plans_navigation"
            };
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Comparing with true covers a null Frame too: the null-conditional gives null, the
            // test fails, and the Navigate call below is skipped as well.
            if (Frame?.CanGoBack == true)
            {
                Frame.GoBack();
                return;
            }

            // Without back history the page goes to Settings instead of leaving the user stranded.
            Frame?.Navigate(typeof(SettingsPage));
        }

        private async void UpgradePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Auth has to finish initializing before IsSignedIn is read below, and the
            // subscription service has to be ready before the sync refresh updates it.
            await _authService.InitializeAsync();
            await _subscriptionService.InitializeAsync();

            if (_authService.IsSignedIn)
            {
                // The refresh runs only for signed-in users; anonymous users see whatever state
                // the subscription service loaded locally.
                await _subscriptionSyncService.RefreshAsync();
            }

            // These three render calls come after the refresh so that the card labels and the
            // recommendation reflect the server-verified state.
            BuildFeatureComparison();
            RenderPricing();
            RenderCurrentPlan();

            var currentState = _subscriptionService.CurrentState;
            // Telemetry is fire-and-forget through a discard, so a slow or failing send never
            // holds up the page; tier and status are sent as lower-case enum names such as "plus"
            // and "trialing".
            _ = _telemetryService.TrackAsync("upgrade_page_viewed", currentState.Tier.ToString().ToLowerInvariant(), currentState.Status.ToString().ToLowerInvariant(), BuildUpgradeTelemetryMetadata("page_view"));
            // This event is sent only when the current state has been confirmed by the server,
            // never for locally assumed state.
            if (currentState.IsServerVerified)
            {
                _ = _telemetryService.TrackAsync("subscription_verified", currentState.Tier.ToString().ToLowerInvariant(), currentState.Status.ToString().ToLowerInvariant(), null);
            }

            // The status bar has three cases, checked in order: not signed in, an existing paid
            // subscription (portal only), or ready for a new checkout.
            PricingStatusInfoBar.IsOpen = true;
            if (!_authService.IsSignedIn)
            {
                PricingStatusInfoBar.Severity = InfoBarSeverity.Informational;
                PricingStatusInfoBar.Title = "Sign in required";
                PricingStatusInfoBar.Message = "Sign in from Settings to start a 7-day Plus trial or subscribe to Pro.";
            }
            else if (HasExistingPaidSubscription())
            {
                PricingStatusInfoBar.Severity = InfoBarSeverity.Success;
                PricingStatusInfoBar.Title = "Subscription already active";
                PricingStatusInfoBar.Message = "Use Stripe Manage Billing to change plans, update payment methods, or cancel. GalnoNor will not create a second subscription.";
            }
            else
            {
                PricingStatusInfoBar.Severity = InfoBarSeverity.Success;
                PricingStatusInfoBar.Title = "Stripe Checkout connected";
                // The email is shown only when it is not blank; otherwise the generic checkout
                // message is used.
                PricingStatusInfoBar.Message = string.IsNullOrWhiteSpace(_authService.Email)
                    ? "Start a 7-day Plus trial or subscribe to Pro through secure Stripe Checkout."
                    : $"Signed in as {_authService.Email}. Start a 7-day Plus trial or subscribe to Pro through secure Stripe Checkout.";
            }
        }

        /// <summary>
        /// Prices are fixed strings. ShowBillingPreviewAsync and RenderRecommendation repeat the
        /// same amounts, so a price change must be made in all three places.
        /// </summary>
        private void RenderPricing()
        {
            FreePriceText.Text = "$0";
            PlusPriceText.Text = "$7.99 / month";
            PlusBillingText.Text = "7 days free, then $7.99/month";
            ProPriceText.Text = "$14.99 / month";
            ProBillingText.Text = "Billed monthly";
        }

        /// <summary>
        /// The header shows the stored tier and the effective tier from the entitlement service
        /// side by side, but the card highlight follows only the stored tier.
        /// </summary>
        private void RenderCurrentPlan()
        {
            var currentState = _subscriptionService.CurrentState;
            var effectiveTier = _entitlementService.GetEffectiveTier();
            CurrentPlanHeaderText.Text = $"Current plan: {currentState.Tier} • Effective access: {effectiveTier}";

            SetCardState(FreePlanCard, FreePlanButton, SubscriptionTier.Free, currentState.Tier);
            SetCardState(PlusPlanCard, PlusPlanButton, SubscriptionTier.Plus, currentState.Tier);
            SetCardState(ProPlanCard, ProPlanButton, SubscriptionTier.Pro, currentState.Tier);
            RenderRecommendation();
        }

        /// <summary>
        /// Example with a verified active Plus subscription: the Plus card is highlighted and
        /// disabled as "Current Plan", Free reads "Manage Downgrade" and Pro reads "Switch to Pro".
        /// For a Free user without a paid subscription, Plus reads "Start 7-Day Free Trial" and Pro
        /// reads "Upgrade to Pro".
        /// </summary>
        private void SetCardState(Border card, Button button, SubscriptionTier cardTier, SubscriptionTier currentTier)
        {
            var isCurrent = cardTier == currentTier;
            card.BorderBrush = isCurrent ? _accentBrush : _normalBorderBrush;
            card.BorderThickness = isCurrent ? new Thickness(2) : new Thickness(1);

            if (isCurrent)
            {
                button.Content = "Current Plan";
                button.IsEnabled = false;
            }
            else
            {
                // Enabling here is what turns buttons back on after StartCheckoutAsync or
                // OpenBillingPortalAsync disabled them, because both call RenderCurrentPlan in
                // their finally blocks.
                button.IsEnabled = true;

                // With a paid subscription in place, the labels point to plan switching through
                // the portal, not to new purchases, which matches the routing in the click
                // handlers.
                if (HasExistingPaidSubscription())
                {
                    button.Content = cardTier == SubscriptionTier.Free
                        ? "Manage Downgrade"
                        : $"Switch to {cardTier}";
                    return;
                }

                button.Content = cardTier switch
                {
                    SubscriptionTier.Free => "Free Plan",
                    SubscriptionTier.Plus => "Start 7-Day Free Trial",
                    SubscriptionTier.Pro => "Upgrade to Pro",
                    _ => "Select Plan"
                };
            }
        }

        private void OpenTechnicianReviewButton_Click(object sender, RoutedEventArgs e)
        {
            Frame?.Navigate(typeof(TechnicianReviewPage));
        }

        private void OpenRemoteSupportButton_Click(object sender, RoutedEventArgs e)
        {
            Frame?.Navigate(typeof(RemoteSupportPage));
        }

        private void OpenUserGuideButton_Click(object sender, RoutedEventArgs e)
        {
            Frame?.Navigate(typeof(UserGuidePage));
        }

        private async void FreePlanButton_Click(object sender, RoutedEventArgs e)
        {
            // A paid subscriber moves down to Free by cancelling in the Stripe portal; without a
            // paid subscription only the informational preview is shown.
            if (HasExistingPaidSubscription())
            {
                await OpenBillingPortalAsync(
                    "Opening billing portal",
                    "Use Stripe to cancel or change your paid subscription. Your paid access remains available according to your current billing period and subscription status.");
                return;
            }

            await ShowBillingPreviewAsync(SubscriptionTier.Free);
        }

        private async void PlusPlanButton_Click(object sender, RoutedEventArgs e)
        {
            // Plus and Pro share one checkout path; the sign-in check and the
            // duplicate-subscription check happen inside it.
            await StartCheckoutAsync(SubscriptionTier.Plus);
        }

        private async void ProPlanButton_Click(object sender, RoutedEventArgs e)
        {
            await StartCheckoutAsync(SubscriptionTier.Pro);
        }

        private async Task StartCheckoutAsync(SubscriptionTier targetTier)
        {
            // Checkout needs an account, so an anonymous user gets a dialog that can navigate to
            // Settings, and no checkout is attempted.
            if (!_authService.IsSignedIn)
            {
                var signInDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Sign in required",
                    Content = "Sign in to your GalnoNor account before starting a Plus or Pro subscription.",
                    PrimaryButtonText = "Go to Settings",
                    CloseButtonText = "Cancel"
                };

                ApplyGalnoNorUpgradeDialogBranding(signInDialog);
                var signInResult = await signInDialog.ShowAsync();
                if (signInResult == ContentDialogResult.Primary)
                {
                    Frame?.Navigate(typeof(SettingsPage));
                }

                return;
            }

            // Guards against a second subscription: an account that already pays is sent to the
            // portal to switch to targetTier.
            if (HasExistingPaidSubscription())
            {
                await OpenBillingPortalAsync(
                    "Opening billing portal",
                    $"GalnoNor already has a paid subscription for this account. Use Stripe to switch to {targetTier} without creating a duplicate subscription.");
                return;
            }

            var targetTierName = targetTier.ToString().ToLowerInvariant();
            // The event name and the metadata action depend on the tier:
            // "plus_trial_clicked"/"plus_trial_cta" for Plus,
            // "pro_checkout_clicked"/"pro_checkout_cta" for Pro.
            _ = _telemetryService.TrackAsync(targetTier == SubscriptionTier.Plus ? "plus_trial_clicked" : "pro_checkout_clicked", targetTierName, _subscriptionService.CurrentState.Status.ToString().ToLowerInvariant(), BuildUpgradeTelemetryMetadata(targetTier == SubscriptionTier.Plus ? "plus_trial_cta" : "pro_checkout_cta"));
            // Both paid buttons are disabled while the checkout call is awaited, so repeated
            // clicks cannot start parallel sessions; the Free button stays enabled.
            PlusPlanButton.IsEnabled = false;
            ProPlanButton.IsEnabled = false;
            PricingStatusInfoBar.IsOpen = true;
            PricingStatusInfoBar.Severity = InfoBarSeverity.Informational;
            PricingStatusInfoBar.Title = targetTier == SubscriptionTier.Plus
                ? "Starting Plus trial"
                : "Opening Stripe Checkout";
            PricingStatusInfoBar.Message = targetTier == SubscriptionTier.Plus
                ? "Preparing your 7-day GalnoNor Plus trial."
                : "Preparing GalnoNor Pro checkout.";

            try
            {
                // The normalised navigation source is passed to checkout, so a session opened
                // from, say, the "cleanup" entry point carries that key.
                var checkoutResult = await _checkoutService.OpenCheckoutAsync(targetTier, _upgradeSource);

                // When checkout fails, the service's own message is shown and the success
                // telemetry is skipped; the finally block still runs and enables the buttons
                // again.
                if (!checkoutResult.Succeeded)
                {
                    PricingStatusInfoBar.Severity = InfoBarSeverity.Error;
                    PricingStatusInfoBar.Title = "Checkout could not start";
                    PricingStatusInfoBar.Message = checkoutResult.Message;
                    return;
                }

                _ = _telemetryService.TrackAsync("checkout_opened", targetTierName, _subscriptionService.CurrentState.Status.ToString().ToLowerInvariant(), BuildUpgradeTelemetryMetadata("checkout_opened"));
                PricingStatusInfoBar.Severity = InfoBarSeverity.Success;
                PricingStatusInfoBar.Title = targetTier == SubscriptionTier.Plus
                    ? "Plus trial checkout opened"
                    : "Stripe Checkout opened";
                PricingStatusInfoBar.Message = targetTier == SubscriptionTier.Plus
                    ? "Complete the trial signup in your browser. Stripe will notify GalnoNor when the trial starts."
                    : "Complete checkout in your browser. Stripe will notify GalnoNor when the subscription changes.";
            }
            finally
            {
                // Runs on success, on failure and on an exception, so the buttons never stay
                // disabled.
                RenderCurrentPlan();
            }
        }


        /// <summary>
        /// True only when the state is server-verified, has a non-blank provider subscription ID,
        /// and its status is Active, Trialing or PastDue. Examples: a verified Canceled
        /// subscription gives false, so a new checkout is allowed; an unverified local Active state
        /// also gives false.
        /// </summary>
        private bool HasExistingPaidSubscription()
        {
            var currentState = _subscriptionService.CurrentState;
            if (!currentState.IsServerVerified || string.IsNullOrWhiteSpace(currentState.ProviderSubscriptionId))
            {
                return false;
            }

            return currentState.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing or SubscriptionStatus.PastDue;
        }

        /// <summary>
        /// Disables all three plan buttons while the portal call is awaited; RenderCurrentPlan in
        /// the finally block enables the non-current ones again.
        /// </summary>
        private async Task OpenBillingPortalAsync(string title, string message)
        {
            PricingStatusInfoBar.IsOpen = true;
            PricingStatusInfoBar.Severity = InfoBarSeverity.Informational;
            PricingStatusInfoBar.Title = title;
            PricingStatusInfoBar.Message = message;
            FreePlanButton.IsEnabled = false;
            PlusPlanButton.IsEnabled = false;
            ProPlanButton.IsEnabled = false;

            try
            {
                var result = await _billingPortalService.OpenAsync();
                // On failure the service's message replaces the caller's title and text, and no
                // telemetry is sent.
                if (!result.Succeeded)
                {
                    PricingStatusInfoBar.Severity = InfoBarSeverity.Error;
                    PricingStatusInfoBar.Title = "Billing portal could not open";
                    PricingStatusInfoBar.Message = result.Message;
                    return;
                }

                var currentState = _subscriptionService.CurrentState;
                // The billing_portal_opened event is sent with the "manage_billing" action,
                // whichever caller opened the portal.
                _ = _telemetryService.TrackAsync("billing_portal_opened", currentState.Tier.ToString().ToLowerInvariant(), currentState.Status.ToString().ToLowerInvariant(), BuildUpgradeTelemetryMetadata("manage_billing"));

                PricingStatusInfoBar.Severity = InfoBarSeverity.Success;
                PricingStatusInfoBar.Title = "Manage Billing opened";
                PricingStatusInfoBar.Message = "Use Stripe to switch plans, update payment methods, or cancel your subscription.";
            }
            finally
            {
                RenderCurrentPlan();
            }
        }

        /// <summary>
        /// Builds and shows a read-only dialog with a single Close button; it never opens Stripe or
        /// changes the subscription.
        /// </summary>
        private async Task ShowBillingPreviewAsync(SubscriptionTier targetTier)
        {
            var currentState = _subscriptionService.CurrentState;
            // Maps the tier to its price text; any unlisted tier gives an empty string.
            var actionDetail = targetTier switch
            {
                SubscriptionTier.Free => "$0",
                SubscriptionTier.Plus => "$7.99/month",
                SubscriptionTier.Pro => "$14.99/month",
                _ => string.Empty
            };
            // For a Free target the text depends on the stored tier: "already on Free" if it is
            // Free, otherwise a pointer to Manage Billing. Any other target gets a sentence built
            // from the price text, e.g. "GalnoNor Pro is $14.99/month."
            var actionText = targetTier == SubscriptionTier.Free
                ? currentState.Tier == SubscriptionTier.Free
                    ? "You are already on GalnoNor Free."
                    : "Use Manage Billing to cancel or change your paid subscription."
                : $"GalnoNor {targetTier} is {actionDetail}. Paid checkout opens securely in Stripe.";

            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = $"GalnoNor {targetTier}",
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock
            {
                Text = actionText,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.78
            });
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Title = "Free plan",
                Message = "GalnoNor Free does not require Stripe checkout."
            });

            // The dialog title is a plain string, so the branding call below replaces it with the
            // captioned title panel.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Subscription checkout preview",
                Content = panel,
                CloseButtonText = "Close"
            };

            ApplyGalnoNorUpgradeDialogBranding(dialog);
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Clears the panel first, so calling this again from a later Loaded event rebuilds the
        /// table instead of adding a second copy of the rows.
        /// </summary>
        private void BuildFeatureComparison()
        {
            FeatureComparisonPanel.Children.Clear();
            FeatureComparisonPanel.Children.Add(CreateComparisonHeader());

            foreach (var row in GetComparisonRows())
            {
                FeatureComparisonPanel.Children.Add(CreateComparisonRow(row.Feature, row.Free, row.Plus, row.Pro));
            }
        }

        private static Grid CreateComparisonHeader()
        {
            var grid = CreateComparisonGrid();
            // Only the header row gets this darker background; data rows have no background of
            // their own.
            grid.Background = new SolidColorBrush(Color.FromArgb(255, 16, 34, 49));
            AddComparisonText(grid, "FEATURE", 0, semibold: true);
            AddComparisonText(grid, "FREE", 1, semibold: true);
            AddComparisonText(grid, "PLUS", 2, semibold: true);
            AddComparisonText(grid, "PRO", 3, semibold: true);
            return grid;
        }

        private static Grid CreateComparisonRow(string feature, string free, string plus, string pro)
        {
            var grid = CreateComparisonGrid();
            // The feature name in column 0 is semibold; the three tier cells use normal weight.
            AddComparisonText(grid, feature, 0, semibold: true);
            AddComparisonText(grid, free, 1, semibold: false);
            AddComparisonText(grid, plus, 2, semibold: false);
            AddComparisonText(grid, pro, 3, semibold: false);
            return grid;
        }

        /// <summary>
        /// Header and rows each get their own grid with the same column definitions, which keeps
        /// their columns aligned.
        /// </summary>
        private static Grid CreateComparisonGrid()
        {
            var grid = new Grid
            {
                Padding = new Thickness(16, 11, 16, 11),
                ColumnSpacing = 12
            };

            // The column widths are in the ratio 2.2:1:1:1, so the feature column gets 2.2/5.2,
            // about 42% of the width left after padding and spacing, and each tier column about
            // 19%.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private static void AddComparisonText(Grid grid, string text, int column, bool semibold)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = column == 0 ? 0.92 : 0.78,
                FontWeight = semibold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            };

            Grid.SetColumn(textBlock, column);
            grid.Children.Add(textBlock);
        }

        /// <summary>
        /// Each tuple lists its values in header order (feature, Free, Plus, Pro). The iterator is
        /// lazy and is enumerated again on every table build.
        /// </summary>
        private static IEnumerable<(string Feature, string Free, string Plus, string Pro)> GetComparisonRows()
        {
            yield return ("Dashboard / Health Score", "Included", "Included", "Included");
            yield return ("Smart Scan", "Included", "Included", "Included");
            yield return ("Performance Scan", "Included", "Included", "Included");
            yield return ("Startup Analysis", "Included", "Included", "Included");
            yield return ("Cleanup", "Limited", "Full", "Full");
            yield return ("Advanced Cleanup", "Not included", "Included", "Included");
            yield return ("Startup Optimization", "Limited", "Full", "Full");
            yield return ("Performance Optimization", "Limited", "Full", "Full");
            yield return ("Performance History", "10 samples", "Full", "Full");
            yield return ("PC Performance Baseline", "Score + latest 5", "Extended history", "Extended history");
            yield return ("Automation Rules", "Preview + manual evaluate", "Recommended rules", "Custom / advanced");
            yield return ("Live Monitor / Alerts", "Not included", "Included", "Included");
            yield return ("Automatic Maintenance", "Not included", "Included", "Included");
            yield return ("Scheduled Scans", "Not included", "Included", "Included");
            yield return ("Hardware Upgrade Advisor", "Basic inventory", "Basic inventory", "Full analysis");
            yield return ("Technician Support", "Not included", "Not included", "Included");
            yield return ("Remote Support", "Not included", "Not included", "Included");
            yield return ("Technician Review", "Not included", "Included", "Included");
        }

        private void RenderRecommendation()
        {
            var currentState = _subscriptionService.CurrentState;
            var effectiveTier = _entitlementService.GetEffectiveTier();

            // A paying account sees a description of its own plan instead of an upsell; Pro text
            // appears only when the effective tier is Pro, and every other effective tier gets the
            // Plus text.
            if (HasExistingPaidSubscription())
            {
                RecommendationBadgeText.Text = "YOUR CURRENT SUBSCRIPTION";

                if (effectiveTier == SubscriptionTier.Pro)
                {
                    RecommendationTitleText.Text = "GalnoNor Pro already includes the full feature set";
                    RecommendationMessageText.Text = "Pro includes everything in Plus, plus advanced/custom Automation Rules, the full Hardware Upgrade Advisor, priority technician assistance, and Remote Support. Use Manage Billing for subscription changes.";
                    RecommendationPriceText.Text = "$14.99/mo";
                }
                else
                {
                    RecommendationTitleText.Text = "GalnoNor Plus already covers automatic optimization";
                    RecommendationMessageText.Text = "Plus is the maintenance tier: full cleanup and optimization, monitoring, automatic maintenance, scheduled scans, full history, recommended Automation Rules, and Technician Review. Pro adds custom automation, Remote Support, and premium technician assistance.";
                    RecommendationPriceText.Text = "$7.99/mo";
                }

                return;
            }

            RecommendationBadgeText.Text = "RECOMMENDED FOR YOU";
            // The non-subscriber badge and price always promote the Plus trial, whatever the scan
            // result is.
            RecommendationPriceText.Text = "7 days free\nthen $7.99/mo";

            // The latest Smart Scan result is shared static state; null means no scan has run yet,
            // and a generic Plus pitch is shown.
            var latest = ScanState.LatestResult;
            if (latest == null)
            {
                RecommendationTitleText.Text = "Plus adds the maintenance layer when you want GalnoNor to do more";
                RecommendationMessageText.Text = "Free finds and explains problems. Plus maintains the PC with full cleanup and optimization, monitoring, recommended automation, scheduled scans, automatic maintenance, full history, and Technician Review. Pro adds advanced automation and hands-on assistance with Remote Support.";
                return;
            }

            var cleanupSize = SmartScanService.FormatBytes(latest.CleanupRecommendedBytes);
            // A null recommendation list counts as 0. The plural suffix is dropped only at exactly
            // 1: 1 gives "1 recommendation", while 0 and 3 give "0 recommendations" and "3
            // recommendations".
            var recommendationCount = latest.Recommendations?.Count ?? 0;
            RecommendationTitleText.Text = "Your latest Smart Scan highlights where Plus can add ongoing maintenance";
            RecommendationMessageText.Text = $"Your latest scan reported {cleanupSize} of recommended safe cleanup, {latest.StartupItemCount} startup items, and {recommendationCount} recommendation{(recommendationCount == 1 ? "" : "s")}. " +
                "Plus unlocks full maintenance actions plus monitoring, recommended Automation Rules, automatic maintenance, scheduled scans, complete performance history, and Technician Review. Review each action before applying changes.";
        }

        /// <summary>
        /// Returns "pro" only for an effective Pro tier; Free and Plus both map to "plus", which
        /// matches the upsell target in RenderRecommendation.
        /// </summary>
        private string GetRecommendedPlanKey()
        {
            var effectiveTier = _entitlementService.GetEffectiveTier();

            if (effectiveTier == SubscriptionTier.Pro)
            {
                return "pro";
            }

            return "plus";
        }

        /// <summary>
        /// Builds a new dictionary on each call, so every event captures the upgrade source, the
        /// recommended plan and the scan context at the moment it is sent.
        /// </summary>
        private IReadOnlyDictionary<string, object?> BuildUpgradeTelemetryMetadata(string action)
        {
            var latestScan = ScanState.LatestResult;

            return new Dictionary<string, object?>
            {
                ["surface"] = "upgrade_page",
                ["action"] = action,
                ["upgrade_source"] = _upgradeSource,
                ["recommended_plan"] = GetRecommendedPlanKey(),
                ["has_scan_context"] = latestScan != null,
                ["scan_recommendation_count"] = latestScan?.Recommendations?.Count ?? 0
            };
        }

        /// <summary>
        /// Must be called before ShowAsync. The title is replaced only while it is still a string,
        /// so a second call on the same dialog leaves the already-built title panel unchanged.
        /// </summary>
        private void ApplyGalnoNorUpgradeDialogBranding(ContentDialog dialog)
        {
            dialog.Background = new SolidColorBrush(Color.FromArgb(255, 13, 26, 39));
            dialog.Foreground = new SolidColorBrush(Color.FromArgb(255, 246, 250, 253));
            dialog.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 27, 58, 82));
            dialog.BorderThickness = new Thickness(1);
            dialog.CornerRadius = new CornerRadius(14);

            // The close-button style is applied only if the page's own resources hold a Style
            // under that key; otherwise the default style stays.
            if (Resources["RfDialogCloseButton"] is Style closeStyle)
            {
                dialog.CloseButtonStyle = closeStyle;
            }

            if (dialog.Title is string title)
            {
                // The string title is replaced by a panel with a small accent caption above the
                // original title text, wrapped for long titles.
                var titlePanel = new StackPanel { Spacing = 3 };
                titlePanel.Children.Add(new TextBlock
                {
                    Text = "GALNONOR PLANS",
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    CharacterSpacing = 80,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 210, 255))
                });
                titlePanel.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 20,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 246, 250, 253)),
                    TextWrapping = TextWrapping.Wrap
                });
                dialog.Title = titlePanel;
            }
        }
    }
}
