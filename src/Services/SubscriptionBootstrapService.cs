/*
 * Initializes SubscriptionService and then SupabaseAuthService, and asks
 * SupabaseSubscriptionSyncService to refresh only when a user is signed in. Errors never propagate
 * to the caller.
 */
using System;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Services
{
    public sealed class SubscriptionBootstrapService
    {
        public async Task RefreshAsync()
        {
            try
            {
                await SubscriptionService.Instance.InitializeAsync();
                await SupabaseAuthService.Instance.InitializeAsync();

                if (SupabaseAuthService.Instance.IsSignedIn)
                {
                    var result = await SupabaseSubscriptionSyncService.Instance.RefreshAsync();

                    // A failed refresh is only logged at info level and is not thrown, so the
                    // caller can't tell that it happened.
                    if (!result.Succeeded)
                    {
                        GalnoNorDiagnosticLogService.LogInfo(
                            "Subscription.Bootstrap",
                            result.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the three services ends here and is logged.
                GalnoNorDiagnosticLogService.LogException(
                    "Subscription.Bootstrap",
                    ex);
            }
        }
    }
}
