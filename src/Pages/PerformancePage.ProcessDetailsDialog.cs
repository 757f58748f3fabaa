/*
 * Builds and shows a read-only "Process Details" dialog for one process taken from the performance
 * page's latest sample. The method first gathers text from the page's pressure state and
 * contributor tracking, then awaits three analysis services in turn (intelligence, relationship,
 * aggregate impact). Their results fill a vertical stack of headed card grids and InfoBar
 * summaries. Two buttons re-read the page's latest snapshot when clicked before opening Explorer
 * or Task Manager. The whole stack is wrapped in a scroll viewer inside a ContentDialog, and the
 * method completes only after the dialog closes.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Pages;

/// <summary>
/// Read-only process activity explorer.
/// GalnoNor observes current Windows process data and makes no process-control,
/// cleanup, optimization, or system-setting changes from this page.
/// </summary>
public sealed partial class PerformancePage : Page
{
    /// <summary>
    /// listContext is shown after the PID in the identity card, so callers pass a short phrase
    /// describing which list the process was picked from.
    /// </summary>
    private async Task ShowProcessDetailsAsync(
        PerformanceProcessSnapshot process,
        string listContext)
    {
        // The status is looked up by process name rather than PID, and its text later decides the
        // InfoBar severity: a "Likely" prefix gives a warning.
        string contributorStatus = BuildContributorStatus(process.Name);
        // The pressure text is captured here, before any await. It reflects _latestPressure at the
        // moment the dialog was requested, even if the page updates that field while the services
        // run. When no assessment exists yet, a fixed fallback sentence is shown instead.
        string pressureContext = _latestPressure is null
            ? "No current pressure assessment."
            : $"{_latestPressure.OverallStatusText} • " +
              $"CPU {_latestPressure.Cpu.StatusText.ToLowerInvariant()} • " +
              $"Memory {_latestPressure.Memory.StatusText.ToLowerInvariant()}";

        // The three analyses run one after another rather than concurrently. The dialog only
        // appears once all three have returned.
        ProcessIntelligenceResult intelligence = await _processIntelligenceService.AnalyzeAsync(
            process.ProcessId,
            process.Name);

        ProcessRelationshipResult relationship = await _processRelationshipService.AnalyzeAsync(
            process.ProcessId,
            process.Name);

        // Unlike the other two services, aggregate impact works from _latestSnapshot as it stands
        // after the first two awaits, plus the selected process record.
        ProcessAggregateImpactResult aggregateImpact = await _processAggregateImpactService.AnalyzeAsync(
            _latestSnapshot,
            process);

        // The right margin of 16 keeps text clear of the vertical scroll bar added by the
        // enclosing ScrollViewer.
        StackPanel content = new()
        {
            Spacing = 14,
            Margin = new Thickness(0, 0, 16, 8)
        };

        content.Children.Add(new TextBlock
        {
            Text = "Read-only process snapshot",
            FontSize = 12,
            Opacity = 0.68,
            TextWrapping = TextWrapping.Wrap
        });

        Border identity = new()
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            Background = GetCardBrush()
        };

        StackPanel identityContent = new()
        {
            Spacing = 5
        };

        identityContent.Children.Add(CreateProcessDetailLabel("PROCESS"));
        identityContent.Children.Add(new TextBlock
        {
            Text = process.Name,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        identityContent.Children.Add(new TextBlock
        {
            Text = $"PID {process.ProcessId} • {listContext}",
            FontSize = 12,
            Opacity = 0.62
        });

        identity.Child = identityContent;
        content.Children.Add(identity);

        // The metrics grid has three equal star columns, so the CPU, memory and I/O cards share
        // the row width evenly.
        Grid metrics = new()
        {
            ColumnSpacing = 8
        };

        for (int columnIndex = 0; columnIndex < 3; columnIndex++)
        {
            metrics.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }

        // No Grid.SetColumn call is needed here; a grid child defaults to column 0 and row 0.
        Border cpuCard = CreateProcessDetailCard(
            "CPU",
            process.CpuText,
            "Observed during the latest sample.");

        metrics.Children.Add(cpuCard);

        Border memoryCard = CreateProcessDetailCard(
            "MEMORY",
            process.MemoryText,
            "Current working-set memory.");
        Grid.SetColumn(memoryCard, 1);
        metrics.Children.Add(memoryCard);

        Border ioCard = CreateProcessDetailCard(
            "SAMPLE I/O",
            process.IoText,
            "File I/O observed during this sample interval.");
        Grid.SetColumn(ioCard, 2);
        metrics.Children.Add(ioCard);

        content.Children.Add(metrics);

        content.Children.Add(new TextBlock
        {
            Text = "Process Intelligence",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = "Classification is based on observable file metadata, executable " +
                   "location, current Startup Manager data, and signer metadata when " +
                   "Windows exposes it. It is informational, not a safety verdict.",
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        // The intelligence cards sit in a 2×2 layout of equal columns with auto-height rows. Each
        // row grows to its tallest card, so a long executable path pushes down the startup and
        // signature row.
        Grid intelligenceGrid = new()
        {
            ColumnSpacing = 8,
            RowSpacing = 8
        };

        intelligenceGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        intelligenceGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        intelligenceGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        intelligenceGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        Border classificationCard = CreateProcessIntelligenceCard(
            "CLASSIFICATION",
            intelligence.ClassificationText,
            BuildPublisherDetail(intelligence));

        intelligenceGrid.Children.Add(classificationCard);

        // A null, empty or whitespace-only path falls back to a fixed sentence, so the detail line
        // is never blank.
        Border locationCard = CreateProcessIntelligenceCard(
            "INSTALL LOCATION",
            intelligence.LocationText,
            string.IsNullOrWhiteSpace(intelligence.ExecutablePath)
                ? "Executable path unavailable."
                : intelligence.ExecutablePath);

        Grid.SetColumn(locationCard, 1);
        intelligenceGrid.Children.Add(locationCard);

        // StartupEnabled is consulted only when a startup entry matched. For example, match found
        // with enabled false gives "Configured — Disabled", while no match gives "Not matched"
        // whatever StartupEnabled holds.
        Border startupCard = CreateProcessIntelligenceCard(
            "STARTUP",
            intelligence.StartupMatchFound
                ? intelligence.StartupEnabled
                    ? "Configured — Enabled"
                    : "Configured — Disabled"
                : "Not matched",
            intelligence.StartupStatusText);

        Grid.SetRow(startupCard, 1);
        intelligenceGrid.Children.Add(startupCard);

        // The card headline only reports whether signer metadata was found. The service's
        // SignatureText carries the detail underneath.
        Border signatureCard = CreateProcessIntelligenceCard(
            "SIGNATURE METADATA",
            intelligence.HasSignatureMetadata
                ? "Signer metadata detected"
                : "Not detected / unavailable",
            intelligence.SignatureText);

        Grid.SetColumn(signatureCard, 1);
        Grid.SetRow(signatureCard, 1);
        intelligenceGrid.Children.Add(signatureCard);

        content.Children.Add(intelligenceGrid);

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Process intelligence summary",
            Message = intelligence.SummaryText
        });

        content.Children.Add(new TextBlock
        {
            Text = "Process Relationship",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = "Relationship information is a current Windows process-tree " +
                   "snapshot. Parent/child links and instance counts can change " +
                   "as applications open, close, or restart.",
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        // The relationship grid uses the same 2×2 arrangement: parent and instance count on the
        // first row, children and pattern on the second.
        Grid relationshipGrid = new()
        {
            ColumnSpacing = 8,
            RowSpacing = 8
        };

        relationshipGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        relationshipGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        relationshipGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        relationshipGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        // ParentProcessName is used only when ParentAvailable is true, so the service's value for
        // an unavailable parent is never displayed.
        Border parentCard = CreateProcessIntelligenceCard(
            "PARENT PROCESS",
            relationship.ParentAvailable
                ? relationship.ParentProcessName
                : "Unavailable / none",
            relationship.ParentText);

        relationshipGrid.Children.Add(parentCard);

        // Math.Max clamps the instance count at zero, so a negative value from the service (for
        // example -1) displays as "0".
        Border instanceCard = CreateProcessIntelligenceCard(
            "RUNNING INSTANCES",
            Math.Max(0, relationship.SameNameInstanceCount).ToString(),
            relationship.InstanceText);

        Grid.SetColumn(instanceCard, 1);
        relationshipGrid.Children.Add(instanceCard);

        // The child count is displayed exactly as the service returns it.
        Border childCard = CreateProcessIntelligenceCard(
            "CHILD PROCESSES",
            relationship.ChildProcessCount.ToString(),
            relationship.ChildText);

        Grid.SetRow(childCard, 1);
        relationshipGrid.Children.Add(childCard);

        Border patternCard = CreateProcessIntelligenceCard(
            "PROCESS PATTERN",
            relationship.PatternText,
            relationship.StartText);

        Grid.SetColumn(patternCard, 1);
        Grid.SetRow(patternCard, 1);
        relationshipGrid.Children.Add(patternCard);

        content.Children.Add(relationshipGrid);

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Relationship summary",
            Message = relationship.SummaryText
        });

        content.Children.Add(new TextBlock
        {
            Text = "Aggregate Impact",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = "GalnoNor groups the selected process with same-name instances " +
                   "and its current descendant tree. Resource totals use the full " +
                   "accessible-process census captured with the current performance sample.",
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        // The three aggregate cards sit side by side in equal columns: the selected process alone,
        // its same-name family, and its descendant tree.
        Grid aggregateImpactGrid = new()
        {
            ColumnSpacing = 8
        };

        for (int columnIndex = 0; columnIndex < 3; columnIndex++)
        {
            aggregateImpactGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }

        // CreateAggregateImpactCard receives each group object whole and formats it itself, unlike
        // the other cards, which get prepared strings.
        Border impactSelectedCard = CreateAggregateImpactCard(
            "SELECTED PROCESS",
            aggregateImpact.SelectedProcess);

        aggregateImpactGrid.Children.Add(impactSelectedCard);

        Border impactFamilyCard = CreateAggregateImpactCard(
            "SAME-NAME FAMILY",
            aggregateImpact.SameNameFamily);

        Grid.SetColumn(impactFamilyCard, 1);
        aggregateImpactGrid.Children.Add(impactFamilyCard);

        Border impactTreeCard = CreateAggregateImpactCard(
            "PROCESS TREE",
            aggregateImpact.ProcessTree);

        Grid.SetColumn(impactTreeCard, 2);
        aggregateImpactGrid.Children.Add(impactTreeCard);

        content.Children.Add(aggregateImpactGrid);

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Aggregate impact summary",
            Message = aggregateImpact.SummaryText
        });

        // The service's coverage note is set in the smallest, faintest type on the dialog,
        // directly under the aggregate summary it qualifies.
        content.Children.Add(new TextBlock
        {
            Text = aggregateImpact.CoverageNote,
            FontSize = 10,
            Opacity = 0.58,
            TextWrapping = TextWrapping.Wrap
        });

        // The prefix test is ordinal and ignores case, so "likely contributor" and "LIKELY…" both
        // raise a Warning. Any other text, including an empty string, stays Informational.
        InfoBar contributorStatusInfoBar = new()
        {
            IsOpen = true,
            IsClosable = false,
            Severity = contributorStatus.StartsWith(
                "Likely",
                StringComparison.OrdinalIgnoreCase)
                ? InfoBarSeverity.Warning
                : InfoBarSeverity.Informational,
            Title = "Contributor status",
            Message = contributorStatus
        };

        content.Children.Add(contributorStatusInfoBar);

        // Severity is computed when this bar is built, after the awaits, rather than alongside the
        // pressureContext text captured at the start.
        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = GetCurrentPressureSeverity(),
            Title = "Current pressure context",
            Message = pressureContext
        });

        // This bar starts hidden and is shared by both button handlers. Each action receives it,
        // so any outcome that action reports appears in one place below the buttons.
        InfoBar actionStatus = new()
        {
            IsOpen = false,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Process action"
        };

        StackPanel actionPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        Button fileLocationButton = new()
        {
            Content = "Open File Location",
            Padding = new Thickness(14, 8, 14, 8)
        };

        ApplyGalnoNorPerformanceButtonBranding(
            fileLocationButton,
            primary: false);

        // Each click rebuilds the process identity from the original record and whatever
        // _latestSnapshot holds at click time, not at dialog-open time. The returned task is
        // discarded so the click handler returns immediately while the action continues in the
        // background.
        fileLocationButton.Click += (_, _) =>
        {
            PerformanceProcessSnapshot latestIdentity = CreateProcessIdentitySnapshot(
                process,
                _latestSnapshot);

            _ = OpenProcessFileLocationAsync(latestIdentity, actionStatus);
        };

        Button taskManagerButton = new()
        {
            Content = "Open Task Manager",
            Padding = new Thickness(14, 8, 14, 8)
        };

        ApplyGalnoNorPerformanceButtonBranding(
            taskManagerButton,
            primary: false);

        // This handler repeats the same fresh identity lookup as the file-location button, so both
        // actions see the latest sample independently.
        taskManagerButton.Click += (_, _) =>
        {
            PerformanceProcessSnapshot latestIdentity = CreateProcessIdentitySnapshot(
                process,
                _latestSnapshot);

            _ = OpenTaskManagerForProcessAsync(latestIdentity, actionStatus);
        };

        actionPanel.Children.Add(fileLocationButton);
        actionPanel.Children.Add(taskManagerButton);

        content.Children.Add(new TextBlock
        {
            Text = "Safe Actions",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = "These actions only open Windows tools or Explorer. GalnoNor " +
                   "will not end the process, change its priority, or modify " +
                   "Windows settings.",
            FontSize = 11,
            Opacity = 0.62,
            TextWrapping = TextWrapping.Wrap
        });

        // The status bar is added directly after the buttons so that results appear right beside
        // the controls that produced them.
        content.Children.Add(actionPanel);
        content.Children.Add(actionStatus);

        content.Children.Add(new TextBlock
        {
            Text = "GalnoNor is showing an observation from the current performance " +
                   "sample. High CPU, memory, or file I/O does not by itself mean a " +
                   "process is unsafe or malfunctioning. Contributor status is based " +
                   "on repeated correlation across the current session.",
            FontSize = 12,
            Opacity = 0.68,
            TextWrapping = TextWrapping.Wrap
        });

        // Disabling horizontal scrolling keeps content at the 690 width so that wrapped text wraps
        // instead of widening. MaxHeight 800 turns tall content into vertical scrolling.
        ScrollViewer scrollViewer = new()
        {
            Content = content,
            Width = 690,
            MaxHeight = 800,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // A ContentDialog in WinUI 3 needs the hosting element's XamlRoot to know where to
        // display, so the page's own root is passed.
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Process Details",
            Content = scrollViewer,
            CloseButtonText = "Close",
            Width = 730,
            MinWidth = 700,
            MaxWidth = 760
        };

        ApplyGalnoNorPerformanceDialogBranding(dialog);
        // ContentDialog's template bounds its width with these theme resources, so without
        // overriding them the Width, MinWidth and MaxWidth values above would be capped. The d
        // suffix stores them as double, the type the width resources take.
        dialog.Resources["ContentDialogMinWidth"] = 700d;
        dialog.Resources["ContentDialogMaxWidth"] = 760d;

        // Awaiting ShowAsync keeps the method pending until the user presses Close. Button clicks
        // inside the dialog run while this await is still outstanding.
        await dialog.ShowAsync();
    }
}
