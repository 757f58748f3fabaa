/*
 * Drives the Performance page's sampling cycle: the Live Monitor button, a timer or another caller
 * runs CapturePerformanceAsync, which takes one snapshot, feeds it into rolling sample lists, and
 * re-renders every panel from them. The rolling lists are _liveTrendSamples for the graphs,
 * _pressureSamples for the pressure assessment and _offenderSamples for the contributor
 * assessment, and only the capture path adds to them. _busy makes captures run one at a time, so a
 * timer tick that arrives during a capture is dropped rather than queued. Plan checks from the
 * entitlement service decide button labels, info bars, the upgrade card and whether Live Monitor
 * may start.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.Pages
{
    public sealed partial class PerformancePage : Page
    {
        /// <summary>
        /// Toggles Live Monitor, so a click while monitoring is running always stops it. The plan
        /// check runs only when starting, which means a session can always be stopped whatever the
        /// plan.
        /// </summary>
        private async void LiveMonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (_liveMonitoring)
            {
                StopLiveMonitor(showStatus: true);
                return;
            }

            // Without full MonitoringAlerts access the upgrade prompt is shown, and no flag, timer
            // or UI state changes.
            if (!_entitlementService.HasFullAccess(GalnoNorFeature.MonitoringAlerts))
            {
                await ShowLiveMonitoringUpgradeAsync();
                return;
            }

            _liveMonitoring = true;
            LiveMonitorButton.Content = "Stop Live Monitor";
            PerformanceMonitoringPlanInfoBar.Severity = InfoBarSeverity.Success;
            PerformanceMonitoringPlanInfoBar.Title = "Live Monitor active";
            PerformanceMonitoringPlanInfoBar.Message = "GalnoNor is collecting the current-session Live Monitor samples. Stop Live Monitor remains available at any time.";
            PerformanceStatusText.Text = "Live monitor enabled.";
            // The first sample is awaited before the timer starts, and forceHistory makes sure the
            // session's opening sample is saved. The capture catches its own errors, so the timer
            // still starts even if this first sample fails, unless monitoring was stopped meanwhile.
            await CapturePerformanceAsync("Live", forceHistory: true, operationTitle: "Starting Live Monitor", showOperationSuccess: true, operationSuccessTitle: "Live Monitor started");
            if (_liveMonitoring)
            {
                _liveTimer.Start();
            }
        }

        /// <summary>
        /// Each tick passes forceHistory false, so the history service decides whether this sample
        /// is saved. If the previous capture is still running, the _busy guard makes this tick do
        /// nothing.
        /// </summary>
        private async void LiveTimer_Tick(object sender, object e)
        {
            await CapturePerformanceAsync("Live", forceHistory: false);
        }

        /// <summary>
        /// Stops the timer before clearing the flag so no further ticks start captures. Collected
        /// samples are kept. Re-rendering the entitlement resets the button to its Start label, and
        /// re-rendering the graphs switches their window label from "live" to "paused".
        /// </summary>
        private void StopLiveMonitor(bool showStatus = false)
        {
            _liveTimer.Stop();
            _liveMonitoring = false;
            RenderPerformanceMonitoringEntitlement();
            RenderLiveTrendGraphs();
            if (showStatus)
            {
                PageOperationStatus.ShowInfo("Live Monitor stopped", "Continuous current-session sampling has stopped. Manual Refresh remains available.");
            }
        }

        /// <summary>
        /// Runs one capture and refreshes every panel from it. The first capture wins while _busy
        /// is set, and a second call returns at once without sampling. operationTitle decides
        /// whether PageOperationStatus shows busy, success or error messages: with no title only
        /// PerformanceStatusText reports the outcome. Errors are caught here and never reach the
        /// caller.
        /// </summary>
        private async Task CapturePerformanceAsync(
            string source,
            bool forceHistory,
            string? operationTitle = null,
            bool showOperationSuccess = false,
            string? operationSuccessTitle = null)
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            // Only non-"Live" sources show the progress ring (compared case-insensitively), so
            // timer samples update quietly. These buttons are disabled during every capture, but
            // the Live Monitor button is left enabled so a session can be stopped mid-capture.
            var showProgress = !string.Equals(source, "Live", StringComparison.OrdinalIgnoreCase);
            PerformanceProgress.IsActive = showProgress;
            PerformanceProgress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            HistoryButton.IsEnabled = false;
            DiagnosticReportButton.IsEnabled = false;

            if (!string.IsNullOrWhiteSpace(operationTitle))
            {
                PageOperationStatus.ShowBusy(operationTitle, "Sampling CPU, memory, process I/O, drive state, and current process activity.");
            }

            try
            {
                // Set before the await so the message is visible while the service is sampling.
                PerformanceStatusText.Text = "Sampling performance for 1 second...";
                var snapshot = await _performanceService.CaptureAsync();
                // All three rolling windows are updated before any rendering, because each summary
                // below reads the lists rather than the snapshot.
                AddPressureSample(snapshot, source);
                AddLiveTrendSample(snapshot, source);
                AddOffenderSample(snapshot);
                // The result says whether this sample was actually written, and it decides the
                // "history saved" suffix in the status line below.
                var historySaved = _historyService.RecordSnapshot(snapshot, source, forceHistory);

                RenderSnapshot(snapshot);
                // The order matters: RefreshPressureSummary returns the pressure assessment that
                // RenderOffenderSummary needs, and RenderOffenderSummary sets
                // _latestOffenderAssessment, which the incident service reads on the next line.
                RefreshTrendSummary();
                var pressure = RefreshPressureSummary();
                RenderOffenderSummary(pressure);
                _incidentService.Update(snapshot, pressure, _latestOffenderAssessment);
                RenderIncidentSummary();
                RenderIncidentInsights();
                RenderRecommendations(snapshot, pressure);
                PerformanceStatusText.Text = historySaved
                    ? $"Last updated: {snapshot.CapturedAt:T} • history saved"
                    : $"Last updated: {snapshot.CapturedAt:T}";
                if (!string.IsNullOrWhiteSpace(operationTitle))
                {
                    // With a title but no success request, the busy message is cleared instead of
                    // being replaced by a success message.
                    if (showOperationSuccess)
                    {
                        PageOperationStatus.ShowSuccess(
                            operationSuccessTitle ?? "Performance sample complete",
                            $"CPU {snapshot.CpuUsagePercent:0}% • Memory {snapshot.MemoryUsedPercent:0}% • {snapshot.ProcessCount} active processes.");
                    }
                    else
                    {
                        PageOperationStatus.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(operationTitle))
                {
                    PageOperationStatus.ShowError("Performance sample failed", ex.Message);
                }

                PerformanceStatusText.Text = $"Performance sample failed: {ex.Message}";
            }
            finally
            {
                // Runs on success and failure alike, so the buttons are re-enabled, the ring is
                // hidden and _busy is released even when sampling throws.
                RefreshButton.IsEnabled = true;
                HistoryButton.IsEnabled = true;
                DiagnosticReportButton.IsEnabled = true;
                PerformanceProgress.IsActive = false;
                PerformanceProgress.Visibility = Visibility.Collapsed;
                _busy = false;
            }
        }

        /// <summary>
        /// Stores the snapshot as _latestSnapshot and copies its values into the metric cards.
        /// Percentages are rounded to whole numbers for display, and the progress bars receive the
        /// unrounded values.
        /// </summary>
        private void RenderSnapshot(PerformanceSnapshot snapshot)
        {
            _latestSnapshot = snapshot;
            CpuValueText.Text = $"{snapshot.CpuUsagePercent:0}%";
            CpuProgressBar.Value = snapshot.CpuUsagePercent;
            CpuDetailText.Text = $"{snapshot.LogicalProcessorCount} logical processors";

            MemoryValueText.Text = $"{snapshot.MemoryUsedPercent:0}%";
            MemoryProgressBar.Value = snapshot.MemoryUsedPercent;
            MemoryDetailText.Text = $"{PerformanceMonitorService.FormatBytes(snapshot.AvailableMemoryBytes)} available of {PerformanceMonitorService.FormatBytes(snapshot.TotalMemoryBytes)}";

            IoValueText.Text = PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessIoBytesPerSecond);
            IoDetailText.Text = $"Read {PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessReadBytesPerSecond)} • " +
                                $"Write {PerformanceMonitorService.FormatBytesPerSecond(snapshot.ProcessWriteBytesPerSecond)}";

            UptimeValueText.Text = PerformanceMonitorService.FormatUptime(snapshot.Uptime);
            DriveValueText.Text = PerformanceMonitorService.FormatBytes(snapshot.SystemDriveFreeBytes);
            DriveDetailText.Text = $"{snapshot.SystemDriveFreePercent:0}% free of {PerformanceMonitorService.FormatBytes(snapshot.SystemDriveTotalBytes)}";
            ProcessorText.Text = snapshot.ProcessorName;
            LogicalProcessorsText.Text = snapshot.LogicalProcessorCount.ToString();
            ProcessCountText.Text = snapshot.ProcessCount.ToString();
            LastSampleText.Text = snapshot.CapturedAt.ToString("T");

            // Setting null first makes each list rebind even if the snapshot passes back the same
            // collection object.
            TopCpuList.ItemsSource = null;
            TopCpuList.ItemsSource = snapshot.TopCpuProcesses;

            TopMemoryList.ItemsSource = null;
            TopMemoryList.ItemsSource = snapshot.TopMemoryProcesses;
        }

        /// <summary>
        /// Keeps a window of the newest MaxLiveTrendSamples entries for the graphs, trimming from
        /// index 0. With a window of 60, the 61st sample removes the oldest entry, so the list
        /// never grows beyond the limit.
        /// </summary>
        private void AddLiveTrendSample(PerformanceSnapshot snapshot, string source)
        {
            _liveTrendSamples.Add(new PerformanceHistoryEntry
            {
                CapturedAt = snapshot.CapturedAt,
                Source = source,
                CpuUsagePercent = snapshot.CpuUsagePercent,
                MemoryUsedPercent = snapshot.MemoryUsedPercent,
                ProcessReadBytesPerSecond = snapshot.ProcessReadBytesPerSecond,
                ProcessWriteBytesPerSecond = snapshot.ProcessWriteBytesPerSecond
            });

            while (_liveTrendSamples.Count > MaxLiveTrendSamples)
            {
                _liveTrendSamples.RemoveAt(0);
            }

            RenderLiveTrendGraphs();
        }

        /// <summary>
        /// Redraws the three live graphs and their labels from _liveTrendSamples. It is called
        /// after each new sample, when monitoring stops and when a canvas changes size.
        /// </summary>
        private void RenderLiveTrendGraphs()
        {
            // An empty window resets every label to a dash and clears the lines, so no values from
            // earlier renders are left on screen.
            if (_liveTrendSamples.Count == 0)
            {
                LiveTrendWindowText.Text = "Waiting for session samples";
                CpuLiveTrendValueText.Text = "—";
                MemoryLiveTrendValueText.Text = "—";
                IoLiveTrendValueText.Text = "—";
                CpuLiveTrendStatsText.Text = "Min — • Avg — • Peak —";
                MemoryLiveTrendStatsText.Text = "Min — • Avg — • Peak —";
                IoLiveTrendStatsText.Text = "Avg — • Peak —";
                IoLiveTrendScaleText.Text = "Auto scale";
                CpuLiveTrendLine.Points.Clear();
                MemoryLiveTrendLine.Points.Clear();
                IoLiveTrendLine.Points.Clear();
                return;
            }

            var latest = _liveTrendSamples[^1];
            CpuLiveTrendValueText.Text = $"{latest.CpuUsagePercent:0.0}%";
            MemoryLiveTrendValueText.Text = $"{latest.MemoryUsedPercent:0.0}%";
            IoLiveTrendValueText.Text = PerformanceMonitorService.FormatBytesPerSecond(latest.ProcessIoBytesPerSecond);
            var first = _liveTrendSamples[0].CapturedAt;
            var last = latest.CapturedAt;
            // The mode label reflects _liveMonitoring at render time, not the state when the
            // samples were taken.
            var mode = _liveMonitoring ? "live" : "paused";
            if (_liveTrendSamples.Count == 1)
            {
                LiveTrendWindowText.Text = $"1/{MaxLiveTrendSamples} sample • {mode}";
            }
            else
            {
                LiveTrendWindowText.Text = $"{_liveTrendSamples.Count}/{MaxLiveTrendSamples} samples • {first:T} → {last:T} • {mode}";
            }
            var cpuValues = _liveTrendSamples.Select(sample => sample.CpuUsagePercent).ToList();
            var memoryValues = _liveTrendSamples.Select(sample => sample.MemoryUsedPercent).ToList();
            var ioValues = _liveTrendSamples.Select(sample => sample.ProcessIoBytesPerSecond).ToList();
            var minimumCpu = cpuValues.Min();
            var averageCpu = cpuValues.Average();
            var peakCpu = cpuValues.Max();
            var minimumMemory = memoryValues.Min();
            var averageMemory = memoryValues.Average();
            var peakMemory = memoryValues.Max();
            var averageIo = ioValues.Average();
            var peakIo = ioValues.Max();
            CpuLiveTrendStatsText.Text = $"Min {minimumCpu:0.0}% • " +
                                         $"Avg {averageCpu:0.0}% • " +
                                         $"Peak {peakCpu:0.0}%";
            MemoryLiveTrendStatsText.Text = $"Min {minimumMemory:0.0}% • " +
                                            $"Avg {averageMemory:0.0}% • " +
                                            $"Peak {peakMemory:0.0}%";
            IoLiveTrendStatsText.Text = $"Avg {PerformanceMonitorService.FormatBytesPerSecond(averageIo)} • " +
                                        $"Peak {PerformanceMonitorService.FormatBytesPerSecond(peakIo)}";
            // The I/O axis has no fixed ceiling, so it is set to 10% above the peak, with a floor
            // of 1 MiB (1,048,576 B/s). A peak of 5,000,000 B/s gives a top of 5,500,000, and a
            // peak of 200,000 B/s gives 1,048,576. This keeps small traffic from filling the whole
            // graph.
            var ioMaximum = Math.Max(1024 * 1024, peakIo * 1.10);
            IoLiveTrendScaleText.Text = $"0–{PerformanceMonitorService.FormatBytesPerSecond(ioMaximum)}";

            // CPU and memory are percentages, so both are drawn against a fixed top of 100.
            RenderTrendLine(
                CpuLiveTrendLine,
                CpuTrendCanvas,
                cpuValues,
                100);
            RenderTrendLine(
                MemoryLiveTrendLine,
                MemoryTrendCanvas,
                memoryValues,
                100);
            RenderTrendLine(
                IoLiveTrendLine,
                IoTrendCanvas,
                ioValues,
                ioMaximum);
        }

        /// <summary>
        /// Maps values onto the canvas as a polyline. x is evenly spaced across the width, and y is
        /// measured from the bottom because canvas y grows downward.
        /// </summary>
        private static void RenderTrendLine(
            Polyline line,
            Canvas canvas,
            IReadOnlyList<double> values,
            double maximumValue)
        {
            // Cleared first so that every early return below leaves an empty line rather than
            // points from an earlier size or sample set.
            line.Points.Clear();

            if (values.Count == 0)
            {
                return;
            }

            var width = canvas.ActualWidth;
            var height = canvas.ActualHeight;

            // Before layout, or while collapsed, the canvas has no size, and nothing is drawn.
            // LiveTrendCanvas_SizeChanged redraws once a real size exists.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Guards the division against a zero or negative maximum.
            var safeMaximumValue = Math.Max(0.001, maximumValue);

            // A single point cannot form a line, so it is drawn as a flat line across the full
            // width at that value's height.
            if (values.Count == 1)
            {
                var normalized = Math.Clamp(values[0] / safeMaximumValue, 0, 1);
                var y = height - (normalized * height);

                line.Points.Add(new Windows.Foundation.Point(0, y));
                line.Points.Add(new Windows.Foundation.Point(width, y));
                return;
            }

            for (var index = 0; index < values.Count; index++)
            {
                // With 5 values on a 200-wide canvas, x runs 0, 50, 100, 150, 200. For a value of
                // 75 against a maximum of 100 on an 80-high canvas, normalized is 0.75 and y is 80
                // − 60 = 20. Values above the maximum are clamped to the top edge.
                var x = index * width / (values.Count - 1);
                var normalized = Math.Clamp(values[index] / safeMaximumValue, 0, 1);
                var y = height - (normalized * height);

                line.Points.Add(new Windows.Foundation.Point(x, y));
            }
        }

        /// <summary>
        /// Point positions depend on the canvas size, so every resize rebuilds all three graphs.
        /// </summary>
        private void LiveTrendCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RenderLiveTrendGraphs();
        }

        /// <summary>
        /// Summarises saved history, not the in-memory live samples. All stored samples up to
        /// FullPerformanceHistorySamples are loaded so TotalSamples can count them. The trend
        /// window is FreePerformanceHistorySamples on a limited plan and 20 otherwise.
        /// </summary>
        private void RefreshTrendSummary()
        {
            var entitlement = _entitlementService.Evaluate(GalnoNorFeature.PerformanceHistory);
            var allHistory = _historyService.GetHistory(FullPerformanceHistorySamples);
            var requestedWindow = entitlement.IsLimited ? FreePerformanceHistorySamples : 20;
            var minimumUsefulSamples = entitlement.IsLimited ? Math.Min(5, Math.Max(2, 5)) : 5;
            var trendSummary = _historyService.BuildTrendSummary(allHistory, requestedWindow, minimumUsefulSamples);

            HistorySamplesValueText.Text = trendSummary.TotalSamples.ToString();
            // With an empty window every figure falls back to a dash, and the detail lines ask for
            // more history.
            if (trendSummary.WindowSamples == 0)
            {
                TrendWindowText.Text = entitlement.IsLimited ? "Free plan • no history yet" : "No history yet";
                AverageCpuTrendText.Text = "—";
                PeakCpuTrendText.Text = "—";
                AverageMemoryTrendText.Text = "—";
                PeakIoTrendText.Text = "—";
                CpuTrendDetailText.Text = "More history needed.";
                MemoryTrendDetailText.Text = "More history needed.";
            }
            else
            {
                var planPrefix = entitlement.IsLimited ? "Free plan • " : string.Empty;
                // The pattern match unwraps both nullable bounds, and the time range is shown only
                // when both are present.
                if (trendSummary.WindowStart is { } windowStart && trendSummary.WindowEnd is { } windowEnd)
                {
                    var age = windowEnd - windowStart;
                    // A span under one minute shows both ends as long times. Longer spans show the
                    // start as a short date with a short time and the end as a short time only.
                    var timeRange = age.TotalMinutes < 1
                        ? $"{windowStart:T} → {windowEnd:T}"
                        : $"{windowStart:g} → {windowEnd:t}";
                    TrendWindowText.Text = $"{planPrefix}{trendSummary.WindowSamples} recent samples • {timeRange}";
                }
                else
                {
                    TrendWindowText.Text = $"{planPrefix}{trendSummary.WindowSamples} recent samples";
                }

                AverageCpuTrendText.Text = $"{trendSummary.AverageCpuPercent:0.0}%";
                PeakCpuTrendText.Text = $"{trendSummary.PeakCpuPercent:0.0}%";
                AverageMemoryTrendText.Text = $"{trendSummary.AverageMemoryPercent:0.0}%";
                PeakIoTrendText.Text = PerformanceMonitorService.FormatBytesPerSecond(trendSummary.PeakProcessIoBytesPerSecond);
                CpuTrendDetailText.Text = trendSummary.CpuTrendText;
                MemoryTrendDetailText.Text = trendSummary.MemoryTrendText;
            }
        }

        /// <summary>
        /// Refreshes the History button's label and tooltip from the PerformanceHistory
        /// entitlement. A limited plan adds the PLUS tag and names how many saved samples the free
        /// tier shows.
        /// </summary>
        private void RenderPerformanceHistoryEntitlement()
        {
            var historyEntitlement = _entitlementService.Evaluate(GalnoNorFeature.PerformanceHistory);
            HistoryButton.Content = historyEntitlement.IsLimited ? "History • PLUS" : "History";
            ToolTipService.SetToolTip(
                HistoryButton,
                historyEntitlement.IsLimited
                    ? $"GalnoNor Free includes the {FreePerformanceHistorySamples} most recent saved samples. Plus unlocks full Performance History."
                    : "View saved Performance History and Trends.");
        }

        /// <summary>
        /// Puts the Live Monitor button and the plan info bar in line with the current state. A
        /// running session takes priority over the plan check.
        /// </summary>
        private void RenderPerformanceMonitoringEntitlement()
        {
            var monitoringEntitlement = _entitlementService.Evaluate(GalnoNorFeature.MonitoringAlerts);

            // While a session runs, the bar always shows the active state, and the early return
            // skips RenderPerformanceUpgradePrompt.
            if (_liveMonitoring)
            {
                PerformanceMonitoringPlanInfoBar.IsOpen = true;
                LiveMonitorButton.Content = "Stop Live Monitor";
                ToolTipService.SetToolTip(LiveMonitorButton, "Stop the current Live Monitor session.");
                PerformanceMonitoringPlanInfoBar.Severity = InfoBarSeverity.Success;
                PerformanceMonitoringPlanInfoBar.Title = "Live Monitor active";
                PerformanceMonitoringPlanInfoBar.Message = "GalnoNor is collecting current-session Live Monitor samples. Stop Live Monitor remains available at any time.";
                return;
            }
            else
            {
                LiveMonitorButton.Content = monitoringEntitlement.HasFullAccess ? "Start Live Monitor" : "Start Live Monitor • PLUS";
                ToolTipService.SetToolTip(
                    LiveMonitorButton,
                    monitoringEntitlement.HasFullAccess
                        ? "Start continuous current-session performance monitoring."
                        : "Continuous Live Monitor sessions are available with GalnoNor Plus or Pro.");

                // With no session running, the bar opens only for plans with full access. Limited
                // plans still get their severity, title and message set, but the bar stays closed.
                PerformanceMonitoringPlanInfoBar.IsOpen = monitoringEntitlement.HasFullAccess;

                if (monitoringEntitlement.HasFullAccess)
                {
                    PerformanceMonitoringPlanInfoBar.Severity = InfoBarSeverity.Success;
                    PerformanceMonitoringPlanInfoBar.Title = $"Monitoring / Alerts included • GalnoNor {monitoringEntitlement.EffectiveTier}";
                    PerformanceMonitoringPlanInfoBar.Message = "Your plan includes continuous Live Monitor sessions and the Monitoring / Alerts entitlement used by future background notifications. Manual Refresh remains available on every plan.";
                }
                else
                {
                    PerformanceMonitoringPlanInfoBar.Severity = InfoBarSeverity.Informational;
                    PerformanceMonitoringPlanInfoBar.Title = "Monitoring / Alerts • PLUS";
                    PerformanceMonitoringPlanInfoBar.Message = "GalnoNor Free includes manual Performance refreshes, current resource analysis, pressure analysis, and limited Performance History. Plus and Pro unlock continuous Live Monitor sessions and future background alert features.";
                }
            }

            RenderPerformanceUpgradePrompt();
        }

        /// <summary>
        /// Shows the upgrade card when monitoring lacks full access or history is limited, and
        /// records the view event once. Later calls still update the card's visibility, but after
        /// _performanceUpgradePromptTracked is set they send nothing.
        /// </summary>
        private void RenderPerformanceUpgradePrompt()
        {
            var monitoringEntitlement = _entitlementService.Evaluate(GalnoNorFeature.MonitoringAlerts);
            var historyEntitlement = _entitlementService.Evaluate(GalnoNorFeature.PerformanceHistory);
            var shouldShowPrompt = !monitoringEntitlement.HasFullAccess || historyEntitlement.IsLimited;
            PerformanceUpgradePromptCard.Visibility = shouldShowPrompt ? Visibility.Visible : Visibility.Collapsed;

            if (!shouldShowPrompt || _performanceUpgradePromptTracked)
            {
                return;
            }

            TrackFeatureUpgradeEvent("feature_upgrade_shown", "performance", "monitoring_history");
            // The flag is set after tracking, so a hidden card never marks the event as sent.
            _performanceUpgradePromptTracked = true;
        }

        private void PerformanceUpgradePromptButton_Click(object sender, RoutedEventArgs e)
        {
            TrackFeatureUpgradeEvent("feature_upgrade_clicked", "performance", "monitoring_history");
            // Frame is null when the page is not hosted in a frame, and then no navigation
            // happens, but the click event has already been tracked.
            Frame?.Navigate(typeof(UpgradePage), "performance");
        }

        /// <summary>
        /// Sends the event without awaiting it, so the discarded task's outcome never affects the
        /// UI. Tier and status are sent as lower-case enum names, and the target plan is always
        /// "plus".
        /// </summary>
        private void TrackFeatureUpgradeEvent(string eventName, string surface, string feature)
        {
            var state = _subscriptionService.CurrentState;
            _ = _telemetryService.TrackAsync(eventName, state.Tier.ToString().ToLowerInvariant(), state.Status.ToString().ToLowerInvariant(), new Dictionary<string, object?>
            {
                ["surface"] = surface,
                ["feature"] = feature,
                ["target_plan"] = "plus"
            });
        }

        /// <summary>
        /// Stores a compact record for the pressure assessment, including the first entry of each
        /// top-process list. Empty lists record an empty name and zeros.
        /// </summary>
        private void AddPressureSample(PerformanceSnapshot snapshot, string source)
        {
            var topCpu = snapshot.TopCpuProcesses.FirstOrDefault();
            var topMemory = snapshot.TopMemoryProcesses.FirstOrDefault();

            _pressureSamples.Add(new PerformanceHistoryEntry
            {
                CapturedAt = snapshot.CapturedAt,
                Source = source,
                CpuUsagePercent = snapshot.CpuUsagePercent,
                MemoryUsedPercent = snapshot.MemoryUsedPercent,
                ProcessReadBytesPerSecond = snapshot.ProcessReadBytesPerSecond,
                ProcessWriteBytesPerSecond = snapshot.ProcessWriteBytesPerSecond,
                SystemDriveFreeBytes = snapshot.SystemDriveFreeBytes,
                ProcessCount = snapshot.ProcessCount,
                TopCpuProcessName = topCpu?.Name ?? string.Empty,
                TopCpuProcessId = topCpu?.ProcessId ?? 0,
                TopCpuProcessPercent = topCpu?.CpuPercent ?? 0,
                TopMemoryProcessName = topMemory?.Name ?? string.Empty,
                TopMemoryProcessId = topMemory?.ProcessId ?? 0,
                TopMemoryProcessBytes = topMemory?.WorkingSetBytes ?? 0
            });

            // Only the eight newest samples are kept, and _pressureService.Evaluate receives that
            // window.
            while (_pressureSamples.Count > 8)
            {
                _pressureSamples.RemoveAt(0);
            }
        }

        /// <summary>
        /// Evaluates the pressure window, stores the result as _latestPressure and returns it for
        /// the offender and incident steps in CapturePerformanceAsync.
        /// </summary>
        private PerformancePressureAssessment RefreshPressureSummary()
        {
            var assessment = _pressureService.Evaluate(_pressureSamples);
            _latestPressure = assessment;

            // Below three samples the label shows progress toward that minimum. Two samples, for
            // example, give "2/3 minimum samples".
            PressureWindowText.Text = assessment.SampleCount < 3
                ? $"{assessment.SampleCount}/3 minimum samples"
                : $"{assessment.SampleCount} consecutive recent samples";
            OverallPressureValueText.Text = assessment.OverallStatusText;
            OverallPressureDetailText.Text = assessment.OverallDetailText;
            CpuPressureValueText.Text = assessment.Cpu.StatusText;
            CpuPressureDetailText.Text = assessment.Cpu.DetailText;
            MemoryPressureValueText.Text = assessment.Memory.StatusText;
            MemoryPressureDetailText.Text = assessment.Memory.DetailText;
            IoPressureValueText.Text = assessment.ProcessIo.StatusText;
            IoPressureDetailText.Text = assessment.ProcessIo.DetailText;
            RenderPressureInfoBar(assessment);

            return assessment;
        }

        /// <summary>
        /// Chooses the pressure bar's severity and text. The checks run in order and the first
        /// match wins: fewer than three samples always shows the baseline message, whatever level
        /// the assessment reports.
        /// </summary>
        private void RenderPressureInfoBar(PerformancePressureAssessment pressure)
        {
            PressureInfoBar.IsOpen = true;

            if (pressure.SampleCount < 3)
            {
                PressureInfoBar.Severity = InfoBarSeverity.Informational;
                PressureInfoBar.Title = "Collecting performance baseline";
                PressureInfoBar.Message = pressure.OverallDetailText;
                return;
            }

            // Sustained high and elevated pressure both warn and differ only in title. The
            // findings are joined with single spaces into one message.
            if (pressure.OverallLevel == PerformancePressureLevel.SustainedHigh)
            {
                PressureInfoBar.Severity = InfoBarSeverity.Warning;
                PressureInfoBar.Title = "Sustained performance pressure detected";
                PressureInfoBar.Message = string.Join(" ", pressure.Findings);
                return;
            }

            if (pressure.OverallLevel == PerformancePressureLevel.Elevated)
            {
                PressureInfoBar.Severity = InfoBarSeverity.Warning;
                PressureInfoBar.Title = "Elevated resource activity";
                PressureInfoBar.Message = string.Join(" ", pressure.Findings);
                return;
            }

            if (pressure.OverallLevel == PerformancePressureLevel.BriefSpike)
            {
                PressureInfoBar.Severity = InfoBarSeverity.Informational;
                PressureInfoBar.Title = "Brief resource spike observed";
                PressureInfoBar.Message = string.Join(" ", pressure.Findings);
                return;
            }

            // Reached for any other level, including one not listed above, and shown as success.
            PressureInfoBar.Severity = InfoBarSeverity.Success;
            PressureInfoBar.Title = "No sustained performance pressure";
            PressureInfoBar.Message = string.Join(" ", pressure.Findings);
        }

        /// <summary>
        /// Keeps whole snapshots, not compact records, for the offender assessment, trimmed to the
        /// newest MaxOffenderSamples.
        /// </summary>
        private void AddOffenderSample(PerformanceSnapshot snapshot)
        {
            _offenderSamples.Add(snapshot);

            while (_offenderSamples.Count > MaxOffenderSamples)
            {
                _offenderSamples.RemoveAt(0);
            }
        }

        /// <summary>
        /// Evaluates the contributor window using the pressure result and stores it as
        /// _latestOffenderAssessment, which CapturePerformanceAsync then passes to the incident
        /// service.
        /// </summary>
        private void RenderOffenderSummary(PerformancePressureAssessment pressure)
        {
            var assessment = _offenderService.Evaluate(_offenderSamples, pressure);
            _latestOffenderAssessment = assessment;

            ContributorWindowText.Text = assessment.SampleCount < 3
                ? $"{assessment.SampleCount}/3 minimum samples"
                : $"{assessment.SampleCount} current-session samples";
            ContributorOverallValueText.Text = assessment.OverallStatusText;
            ContributorOverallDetailText.Text = assessment.OverallDetailText;
            CpuContributorValueText.Text = assessment.CpuStatusText;
            CpuContributorDetailText.Text = assessment.CpuDetailText;
            MemoryContributorValueText.Text = assessment.MemoryStatusText;
            MemoryContributorDetailText.Text = assessment.MemoryDetailText;

            ContributorInfoBar.IsOpen = true;

            // Severity follows the pressure result first: sustained or elevated pressure warns,
            // and a brief spike is informational. Only with none of these does the contributor
            // sample count matter, giving success at three or more samples and informational below
            // that.
            if (pressure.HasSustainedPressure)
            {
                ContributorInfoBar.Severity = InfoBarSeverity.Warning;
            }
            else if (pressure.HasElevatedPressure)
            {
                ContributorInfoBar.Severity = InfoBarSeverity.Warning;
            }
            else if (pressure.OverallLevel == PerformancePressureLevel.BriefSpike)
            {
                ContributorInfoBar.Severity = InfoBarSeverity.Informational;
            }
            else if (assessment.SampleCount >= 3)
            {
                ContributorInfoBar.Severity = InfoBarSeverity.Success;
            }
            else
            {
                ContributorInfoBar.Severity = InfoBarSeverity.Informational;
            }

            // Title and message always come from the contributor assessment, whichever severity
            // branch was taken.
            ContributorInfoBar.Title = assessment.OverallStatusText;
            ContributorInfoBar.Message = assessment.OverallDetailText;
        }
    }
}
