/*
 * Decides whether a scheduled alert may become a Windows toast and, if so, builds and shows it,
 * reporting the outcome as a delivery result instead of throwing. Settings and severity are
 * checked first by the gate; only when it answers Shown is the toast XML built from the alert,
 * loaded into an XmlDocument and handed to the toast notifier. The test notification reuses the
 * same path with a fixed Warning alert, so it obeys the same settings. All work runs synchronously
 * and is wrapped in completed tasks.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace GalnoNor.Optimizer.Services
{
    /// <summary>
    /// Outcome of one delivery attempt, with a user-facing explanation in Message.
    /// </summary>
    public sealed class GalnoNorNotificationDeliveryResult
    {
        public GalnoNorNotificationDeliveryStatus Status { get; set; }

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// The gate also returns Shown to mean "allowed", so this is true both for a permitted
        /// alert and for a toast actually displayed.
        /// </summary>
        public bool Shown => Status == GalnoNorNotificationDeliveryStatus.Shown;
    }

    public sealed class GalnoNorNotificationService
    {
        /// <summary>
        /// Throws only for null arguments; a failure while building or showing the toast comes back
        /// as a Failed result with the exception message.
        /// </summary>
        public Task<GalnoNorNotificationDeliveryResult> TryShowScheduledAlertAsync(
            ScheduledAlertItem alert,
            ScheduledAlertSettings settings)
        {
            if (alert is null)
            {
                throw new ArgumentNullException(nameof(alert));
            }

            if (settings is null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // When the gate refuses, its result (Disabled, SeverityFiltered or QuietHours) is
            // returned as is and nothing is shown.
            var gate = EvaluateDeliveryGate(alert.Severity, settings, DateTimeOffset.Now);
            if (!gate.Shown)
            {
                return Task.FromResult(gate);
            }

            try
            {
                // Every value is escaped because it is interpolated straight into the XML string;
                // a raw "&" or "<" in a title would otherwise make LoadXml throw.
                var title = EscapeXml("GalnoNor • " + alert.SeverityText);
                var body = EscapeXml(string.IsNullOrWhiteSpace(alert.Title) ? "Scheduled Scan alert" : alert.Title);
                // The message is capped at 300 characters before escaping, so escaped entities can
                // make the XML text longer than that.
                var message = EscapeXml(LimitText(alert.Message, 300));

                var toastXml = $@"<toast>
  <visual>
    <binding template=""ToastGeneric"">
      <text>{title}</text>
      <text>{body}</text>
      <text>{message}</text>
    </binding>
  </visual>
</toast>";

                var doc = new XmlDocument();
                doc.LoadXml(toastXml);

                // Windows removes the toast once the expiration time, twelve hours from now, has
                // passed.
                var toast = new ToastNotification(doc)
                {
                    ExpirationTime = DateTimeOffset.Now.AddHours(12)
                };

                var notifier = ToastNotificationManager.CreateToastNotifier();
                notifier.Show(toast);

                return Task.FromResult(new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.Shown,
                    Message = "Windows notification displayed."
                });
            }
            catch (Exception exception)
            {
                return Task.FromResult(new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.Failed,
                    Message = "Windows notification could not be displayed: " + exception.Message
                });
            }
        }

        /// <summary>
        /// The test alert is Warning severity, so it is shown only if monitoring, Windows
        /// notifications and warning notifications are on and Quiet Hours do not suppress it.
        /// </summary>
        public Task<GalnoNorNotificationDeliveryResult> TryShowTestNotificationAsync(ScheduledAlertSettings settings)
        {
            if (settings is null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var testAlert = new ScheduledAlertItem
            {
                Severity = ScheduledAlertSeverity.Warning,
                Type = ScheduledAlertType.TaskHealth,
                Title = "GalnoNor notifications are working",
                Message = "This is a local Phase 2D test notification. No alert was added to history."
            };

            return TryShowScheduledAlertAsync(testAlert, settings);
        }

        /// <summary>
        /// Equal start and end mean Quiet Hours cover the whole day; start before end is a same-day
        /// window; otherwise the window wraps midnight. For 22:00 to 07:00, 23:30 and 06:00 are
        /// quiet, while 12:00 is not.
        /// </summary>
        public static bool IsQuietHoursActive(ScheduledAlertSettings settings, DateTimeOffset now)
        {
            if (settings is null || !settings.QuietHoursEnabled)
            {
                return false;
            }

            var start = NormalizeClockTime(settings.QuietHoursStart);
            var end = NormalizeClockTime(settings.QuietHoursEnd);
            // The time is converted to local time so it is compared on the same clock as the
            // configured start and end.
            var currentTime = now.ToLocalTime().TimeOfDay;

            if (start == end)
            {
                return true;
            }

            if (start < end)
            {
                return currentTime >= start && currentTime < end;
            }

            return currentTime >= start || currentTime < end;
        }

        /// <summary>
        /// Checks run in a fixed order and the first that fails decides the status; Info alerts
        /// never pass, whatever the other settings say.
        /// </summary>
        private static GalnoNorNotificationDeliveryResult EvaluateDeliveryGate(
            ScheduledAlertSeverity severity,
            ScheduledAlertSettings settings,
            DateTimeOffset now)
        {
            if (!settings.MonitoringEnabled)
            {
                return new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.Disabled,
                    Message = "Local monitoring is paused."
                };
            }

            if (!settings.WindowsNotificationsEnabled)
            {
                return new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.Disabled,
                    Message = "Windows notifications are disabled in GalnoNor."
                };
            }

            if (severity == ScheduledAlertSeverity.Info)
            {
                return new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.SeverityFiltered,
                    Message = "Info alerts are stored locally and do not create Windows notifications."
                };
            }

            if (severity == ScheduledAlertSeverity.Warning && !settings.NotifyOnWarnings)
            {
                return new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.SeverityFiltered,
                    Message = "Warning notifications are disabled."
                };
            }

            if (severity == ScheduledAlertSeverity.Critical && !settings.NotifyOnCritical)
            {
                return new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.SeverityFiltered,
                    Message = "Critical notifications are disabled."
                };
            }

            // During Quiet Hours only a Critical alert with AllowCriticalDuringQuietHours set gets
            // through; a Warning is always suppressed then.
            if (IsQuietHoursActive(settings, now) &&
                !(severity == ScheduledAlertSeverity.Critical && settings.AllowCriticalDuringQuietHours))
            {
                return new GalnoNorNotificationDeliveryResult
                {
                    Status = GalnoNorNotificationDeliveryStatus.QuietHours,
                    Message = "The alert was recorded locally, but the Windows notification was suppressed by Quiet Hours."
                };
            }

            return new GalnoNorNotificationDeliveryResult
            {
                Status = GalnoNorNotificationDeliveryStatus.Shown,
                Message = "Windows notification is allowed."
            };
        }

        /// <summary>
        /// Wraps any span into one day: 25:00 becomes 01:00, and -1:00 gives a negative remainder
        /// that is shifted to 23:00.
        /// </summary>
        private static TimeSpan NormalizeClockTime(TimeSpan value)
        {
            const long ticksPerDay = TimeSpan.TicksPerDay;
            var ticks = value.Ticks % ticksPerDay;
            if (ticks < 0)
            {
                ticks += ticksPerDay;
            }

            return TimeSpan.FromTicks(ticks);
        }

        /// <summary>
        /// SecurityElement.Escape replaces the five XML special characters with entities; null
        /// input becomes an empty string.
        /// </summary>
        private static string EscapeXml(string? value)
            => SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;

        /// <summary>
        /// Text longer than the limit keeps maxLength - 1 characters, trims trailing whitespace and
        /// adds an ellipsis, so 301 characters with a limit of 300 become 299 plus "…".
        /// </summary>
        private static string LimitText(string? value, int maxLength)
        {
            var text = value ?? string.Empty;
            if (text.Length <= maxLength)
            {
                return text;
            }

            return text[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
        }
    }
}
