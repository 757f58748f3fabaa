/*
 * Connects the named elements of a performance page's markup to the page's fields and event
 * handlers, and builds binding objects for two item templates. The markup loader calls Connect
 * once per element that has a connection id. Each id either stores the element in a field or also
 * subscribes one of the page's handlers. For template roots 8 and 16, GetBindingConnector instead
 * returns a binding object. The object for id 8 keeps five TextBlocks from its own Connect and
 * receives a process snapshot either from the Grid's DataContext or from list item processing.
 * Update_ then copies the snapshot's CPU, memory, I/O, name and process id into those TextBlocks
 * through the shared null-to-empty text setter.
 */
namespace GalnoNor.Optimizer.Pages {
    /// <summary>
    /// PerformancePage
    /// </summary>
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.GalnoNor_OptimizerVtableClasses.GalnoNor_Optimizer_Pages_UnifiedActionCenterPageWinRTTypeDetails))]
    public sealed partial class PerformancePage : Microsoft.UI.Xaml.Controls.Page, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Connect()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void Connect(int connectionId, object target)
        {
            // Each case casts the target with As, which resolves WinRT projections as well as
            // plain managed types, and stores the result in the matching field. Any id not listed
            // goes to default and is ignored. If an id in the markup changes without a matching
            // change here, that field stays null. Ids 8 and 16 are handled by GetBindingConnector,
            // and ids 9 to 13 by the item binding object's own Connect.
            switch(connectionId)
            {
            case 1:
                {
                    // Id 1 is the page root. Loaded and Unloaded are attached here rather than in
                    // a constructor, so they exist only after connection. In XAML both events can
                    // fire more than once if the page leaves the visual tree and is added back, so
                    // the handlers must tolerate repeated calls.
                    global::Microsoft.UI.Xaml.Controls.Page element1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Page>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element1).Loaded += this.PerformancePage_Loaded;
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element1).Unloaded += this.PerformancePage_Unloaded;
                }
                break;
            case 2:
                // From here on, most cases only store the element. Code that reads these fields
                // before the loader reaches the matching id sees null.
                this.PageOperationStatus = global::WinRT.CastExtensions.As<global::GalnoNor.Optimizer.Controls.GalnoNorOperationStatus>(target);
                break;
            case 3:
                this.PerformanceMonitoringPlanInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 4:
                this.PerformanceUpgradePromptCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 5:
                this.PerformanceStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 6:
                // TopMemoryList (id 6) and TopCpuList (id 14) share ProcessList_ItemClick, so that
                // handler gets no hint of which list was clicked other than its sender and the
                // clicked item. ListView raises ItemClick only when IsItemClickEnabled is true on
                // the list.
                this.TopMemoryList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.TopMemoryList).ItemClick += this.ProcessList_ItemClick;
                break;
            case 14:
                this.TopCpuList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.TopCpuList).ItemClick += this.ProcessList_ItemClick;
                break;
            case 22:
                this.PerformanceRecommendationsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 23:
                this.ActionCenterInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 24:
                this.ActionCenterRecommendationInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 25:
                this.ActionCenterActionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 26:
                this.ActionCenterActionStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 27:
                // Ids 27 to 31 are action buttons. Each is stored in a field and given a Click
                // handler in the same step, so the handler is live as soon as the button connects.
                this.ActionCenterProcessDetailsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActionCenterProcessDetailsButton).Click += this.ActionCenterProcessDetailsButton_Click;
                break;
            case 28:
                this.ActionCenterFileLocationButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActionCenterFileLocationButton).Click += this.ActionCenterFileLocationButton_Click;
                break;
            case 29:
                this.ActionCenterTaskManagerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActionCenterTaskManagerButton).Click += this.ActionCenterTaskManagerButton_Click;
                break;
            case 30:
                this.ActionCenterStartupButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActionCenterStartupButton).Click += this.ActionCenterStartupButton_Click;
                break;
            case 31:
                // The action-center history button shares IncidentHistoryButton_Click with the
                // incident section's button at id 63. Both buttons run the same code, and the
                // handler cannot tell them apart except through its sender argument.
                this.ActionCenterIncidentHistoryButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ActionCenterIncidentHistoryButton).Click += this.IncidentHistoryButton_Click;
                break;
            case 32:
                this.ActionCenterStartupContextText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 33:
                this.ActionCenterStartupContextDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 34:
                this.ActionCenterRecommendedActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 35:
                this.ActionCenterRecommendedActionDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 36:
                this.ActionCenterAppTypeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 37:
                this.ActionCenterAppTypeDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 38:
                this.ActionCenterCurrentStateText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 39:
                this.ActionCenterCurrentStateDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 40:
                this.ActionCenterImpactText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 41:
                this.ActionCenterImpactDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 42:
                this.ActionCenterFrequencyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 43:
                this.ActionCenterFrequencyDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 44:
                this.ActionCenterContributorText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 45:
                this.ActionCenterContributorDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 46:
                // Ids 46 to 90 are read-only display elements (InfoBars and TextBlocks) for
                // incidents, contributors, pressure and trends. They get no handlers here, so any
                // change to their content must come from page code writing to these fields.
                this.IncidentPatternInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 47:
                this.IncidentHighestCpuText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 48:
                this.IncidentHighestCpuDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 49:
                this.IncidentTopContributorText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 50:
                this.IncidentTopContributorDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 51:
                this.Incident30DayCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 52:
                this.Incident30DayDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 53:
                this.Incident7DayCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 54:
                this.Incident7DayDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 55:
                this.IncidentInsightsWindowText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 56:
                this.IncidentInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 57:
                this.IncidentContributorText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 58:
                this.IncidentContributorDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 59:
                this.IncidentPressureText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 60:
                this.IncidentPeakText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 61:
                this.IncidentStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 62:
                this.IncidentTimeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 63:
                this.IncidentHistoryButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.IncidentHistoryButton).Click += this.IncidentHistoryButton_Click;
                break;
            case 64:
                this.ContributorInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 65:
                this.MemoryContributorValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 66:
                this.MemoryContributorDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 67:
                this.CpuContributorValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 68:
                this.CpuContributorDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 69:
                this.ContributorOverallValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 70:
                this.ContributorOverallDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 71:
                this.ContributorWindowText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 72:
                this.PressureInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 73:
                this.IoPressureValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 74:
                this.IoPressureDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 75:
                this.MemoryPressureValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 76:
                this.MemoryPressureDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 77:
                this.CpuPressureValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 78:
                this.CpuPressureDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 79:
                this.OverallPressureValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 80:
                this.OverallPressureDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 81:
                this.PressureWindowText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 82:
                this.PeakIoTrendText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 83:
                this.AverageMemoryTrendText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 84:
                this.MemoryTrendDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 85:
                this.PeakCpuTrendText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 86:
                this.AverageCpuTrendText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 87:
                this.CpuTrendDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 88:
                this.HistorySamplesValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 89:
                this.TrendWindowText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 90:
                this.IoLiveTrendStatsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 91:
                {
                    // The three trend canvases (ids 91, 96 and 100) share
                    // LiveTrendCanvas_SizeChanged. The handler must use its sender to know which
                    // canvas resized. Each canvas's Polyline is connected at the id right after it
                    // (92, 97 and 101).
                    this.IoTrendCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.IoTrendCanvas).SizeChanged += this.LiveTrendCanvas_SizeChanged;
                }
                break;
            case 92:
                this.IoLiveTrendLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Polyline>(target);
                break;
            case 93:
                this.IoLiveTrendValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 94:
                this.IoLiveTrendScaleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 95:
                this.MemoryLiveTrendStatsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 96:
                {
                    this.MemoryTrendCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.MemoryTrendCanvas).SizeChanged += this.LiveTrendCanvas_SizeChanged;
                }
                break;
            case 97:
                this.MemoryLiveTrendLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Polyline>(target);
                break;
            case 98:
                this.MemoryLiveTrendValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 99:
                this.CpuLiveTrendStatsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 100:
                {
                    this.CpuTrendCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)this.CpuTrendCanvas).SizeChanged += this.LiveTrendCanvas_SizeChanged;
                }
                break;
            case 101:
                this.CpuLiveTrendLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Polyline>(target);
                break;
            case 102:
                this.CpuLiveTrendValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 103:
                this.LiveTrendWindowText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 104:
                this.LastSampleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 105:
                this.ProcessCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 106:
                this.LogicalProcessorsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 107:
                this.ProcessorText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 108:
                this.DriveValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 109:
                this.DriveDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 110:
                this.UptimeValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 111:
                this.IoValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 112:
                this.IoDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 113:
                this.MemoryValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 114:
                // MemoryProgressBar and CpuProgressBar are stored only. Their Value and range come
                // from page code, not from this wiring.
                this.MemoryProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 115:
                this.MemoryDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 116:
                this.CpuValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 117:
                this.CpuProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 118:
                this.CpuDetailText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 119:
                // Ids 119 to 124 are the page's command buttons. Each Click handler is attached as
                // the button connects, so a button declared in markup without one of these ids
                // would have no handler.
                this.PerformanceUpgradePromptButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PerformanceUpgradePromptButton).Click += this.PerformanceUpgradePromptButton_Click;
                break;
            case 120:
                this.PerformanceProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                break;
            case 121:
                this.HistoryButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HistoryButton).Click += this.HistoryButton_Click;
                break;
            case 122:
                this.DiagnosticReportButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DiagnosticReportButton).Click += this.DiagnosticReportButton_Click;
                break;
            case 123:
                this.LiveMonitorButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LiveMonitorButton).Click += this.LiveMonitorButton_Click;
                break;
            case 124:
                this.RefreshButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RefreshButton).Click += this.RefreshButton_Click;
                break;
            default:
                break;
            }
            // This runs at the end of every call, whichever id matched or even if none did, so the
            // flag is true as soon as the first element connects.
            this._contentLoaded = true;
        }
        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Only ids 8 and 16 have compiled bindings. Every other id returns null, which tells
            // the loader the element has no binding connector.
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch(connectionId)
            {
            case 8:
                {
                    // This uses a direct cast rather than As, so a target that is not a Grid
                    // throws InvalidCastException instead of yielding null.
                    global::Microsoft.UI.Xaml.Controls.Grid element8 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    // A new binding object is made for each template root instance, so every
                    // realized list item has its own object and its own cached TextBlocks.
                    PerformancePage_obj8_Bindings bindings = new PerformancePage_obj8_Bindings();
                    returnValue = bindings;
                    // The current DataContext seeds the data root. If it is null, SetDataRoot
                    // returns false and leaves dataRoot null, so a later Update writes nothing.
                    bindings.SetDataRoot(((global::Microsoft.UI.Xaml.FrameworkElement)element8).DataContext);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element8).DataContextChanged += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.FrameworkElement, global::Microsoft.UI.Xaml.DataContextChangedEventArgs>(bindings.DataContextChangedHandler);
                    // Registering the binding object as the template extension lets the list call
                    // ProcessBindings on it during container content changes, instead of relying
                    // only on DataContextChanged.
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance((global::Microsoft.UI.Xaml.FrameworkElement)element8, bindings);
                    // This attaches the same object as the template component, so the list can
                    // reach it again when the container is recycled or reused.
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element8, bindings);
                }
                break;
            case 16:
                {
                    // Id 16 follows the same sequence as id 8 but creates its own bindings type.
                    // The two template roots therefore never share a binding object.
                    global::Microsoft.UI.Xaml.Controls.Grid element16 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    PerformancePage_obj16_Bindings bindings = new PerformancePage_obj16_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(((global::Microsoft.UI.Xaml.FrameworkElement)element16).DataContext);
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element16).DataContextChanged += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.FrameworkElement, global::Microsoft.UI.Xaml.DataContextChangedEventArgs>(bindings.DataContextChangedHandler);
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance((global::Microsoft.UI.Xaml.FrameworkElement)element16, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element16, bindings);
                }
                break;
            default:
                break;
            }
            // For ids 8 and 16 this is the newly made binding object. For any other id it is still
            // null.
            return returnValue;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static class XamlBindingSetters
        {
            /// <summary>
            /// A null value is replaced by targetNullValue when one is given. Otherwise null
            /// becomes String.Empty. Every caller in this file passes null as targetNullValue, so a
            /// null CpuText, for example, shows as an empty TextBlock rather than throwing or
            /// keeping stale text.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null)
                    value = targetNullValue;
                obj.Text = value ?? global::System.String.Empty;
            }
        }

        /// <summary>
        /// PerformancePage_obj8_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.GalnoNor_OptimizerVtableClasses.GalnoNor_Optimizer_Pages_AutomationRulesPage_AutomationRulesPage_obj16_BindingsWinRTTypeDetails))]
        private class PerformancePage_obj8_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::GalnoNor.Optimizer.Pages.PerformancePage.IPerformancePage_Bindings
        {
            /// <summary>
            /// The snapshot whose values are shown. It stays null until SetDataRoot receives a
            /// non-null object, and it is replaced only by a non-null value.
            /// </summary>
            private global::GalnoNor.Optimizer.Models.PerformanceProcessSnapshot dataRoot;
            
            private bool initialized = false;
            /// <summary>
            /// NOT_PHASED is bit 31 (int.MinValue) and marks a full, unphased update. Phase bits
            /// are made as 1 &lt;&lt; phase, so phase 0 gives 1, phase 1 gives 2, and so on; they
            /// never collide with bit 31 for phases below 31.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            /// <summary>
            /// Makes sure the DataContextChanged handler is detached at most once, on the first
            /// phase-0 call to ProcessBindings.
            /// </summary>
            private bool removedDataContextHandler = false;
            
            /// <summary>
            /// The root Grid is held only weakly, so this object does not keep the Grid alive. The
            /// target can be null after collection, and ProcessBindings checks for that. The five
            /// TextBlocks below are held strongly.
            /// </summary>
            private global::System.WeakReference obj8;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj9;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj10;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj11;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj12;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj13;
            /// <summary>
            /// PerformancePage_obj8_Bindings()
            /// </summary>
            public PerformancePage_obj8_Bindings()
            {
            }
            
            /// <summary>
            /// Connect(int connectionId, object target)
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                // Ids 9 to 13 map in order to obj9 through obj13, which are the targets of the
                // five Update_ setters. Direct casts throw if an element has an unexpected type.
                // Unknown ids are ignored by default.
                switch(connectionId)
                {
                default:
                    break;
                case 8:
                    this.obj8 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);
                    break;
                case 9:
                    this.obj9 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                    break;
                case 10:
                    this.obj10 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                    break;
                case 11:
                    this.obj11 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                    break;
                case 12:
                    this.obj12 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                    break;
                case 13:
                    this.obj13 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                    break;
                }
            }
            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // The item template has no nested bindings, so this always returns null.
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }
            
            /// <summary>
            /// DataContextChangedHandler(Microsoft.UI.Xaml.FrameworkElement sender, Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                // SetDataRoot returns false for a null new DataContext. In that case no update
                // runs and the TextBlocks keep the previous item's text.
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }
            
            /// <summary>
            /// ProcessBindings(Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                // nextPhase is always -1 here, which tells the list that no further phases are
                // needed for this item.
                int nextPhase = -1;
                this.ProcessBindings(args.Item, args.ItemIndex, (int) args.Phase, out nextPhase);
                return nextPhase;
            }
            
            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                // Delegates to Recycle, which does nothing, so resetting leaves both the cached
                // TextBlocks and dataRoot unchanged.
                this.Recycle();
            }
            
            /// <summary>
            /// ProcessBindings(global::System.Object item, int itemIndex, int phase, int nextPhase)
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                // Phase 0 is the first pass for a newly realized or reused container. It rebinds
                // the data root before any values are written.
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    // A null item is ignored by SetDataRoot, so dataRoot can keep the previous
                    // snapshot. Update_ below uses the item directly, though, so a null item
                    // writes nothing.
                    SetDataRoot(item);
                    // After the list starts driving updates through ProcessBindings,
                    // DataContextChanged is detached. Without this, each reuse could update the
                    // TextBlocks twice, once from each path.
                    if (!this.removedDataContextHandler)
                    {
                        this.removedDataContextHandler = true;
                        // The weak reference may have lost its Grid. In that case the handler
                        // cannot be removed, but the flag is still set so no further attempt is
                        // made.
                        var target = this.obj8.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if(target != null)
                        {
                            target.DataContextChanged -= this.DataContextChangedHandler;
                        }
                    }
                    // Marks the object initialized, so a later Initialize call does not repeat a
                    // full update over values the list has already set.
                    this.initialized = true;
                }
                // The item is cast directly, so an item that is not a PerformanceProcessSnapshot
                // throws InvalidCastException. Only phase 0 (mask 1) passes the test in Update_,
                // so calls with phase 1 (mask 2) or higher write nothing.
                this.Update_((global::GalnoNor.Optimizer.Models.PerformanceProcessSnapshot) item, (1 << phase));
            }
            
            /// <summary>
            /// Recycle()
            /// </summary>
            public void Recycle()
            {
            }
            
            /// <summary>
            /// Initialize()
            /// </summary>
            public void Initialize()
            {
                // Runs a full update only if neither Update nor phase-0 processing has already
                // run.
                if (!this.initialized)
                {
                    this.Update();
                }
            }
            
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                // Passing NOT_PHASED satisfies every phase test, so all five setters run from the
                // stored dataRoot. If dataRoot is null, nothing is written but initialized still
                // becomes true.
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// StopTracking()
            /// </summary>
            public void StopTracking()
            {
            }
            
            /// <summary>
            /// DisconnectUnloadedObject(int connectionId)
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                // The template has no elements loaded on demand, so every call throws, whatever id
                // is passed.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
            
            /// <summary>
            /// SetDataRoot(object newDataRoot)
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                // Any non-null value replaces dataRoot and returns true, even if it is the same
                // snapshot. So a repeated DataContext still triggers a full update.
                if (newDataRoot != null)
                {
                    // As performs a WinRT-aware cast to the snapshot type. An object of another
                    // type is not silently accepted.
                    this.dataRoot = global::WinRT.CastExtensions.As<global::GalnoNor.Optimizer.Models.PerformanceProcessSnapshot>(newDataRoot);
                    return true;
                }
                return false;
            }
            
            // Update_ methods
            
            /// <summary>
            /// Update_(global::GalnoNor.Optimizer.Models.PerformanceProcessSnapshot obj, int phase)
            /// </summary>
            private void Update_(global::GalnoNor.Optimizer.Models.PerformanceProcessSnapshot obj, int phase)
            {
                // A null snapshot skips every setter, so the TextBlocks keep whatever text they
                // last showed.
                if (obj != null)
                {
                    // The mask accepts either bit 31 or bit 0. Tracing it: Update passes
                    // int.MinValue, and the AND is non-zero, so the block runs. Phase 0 passes 1,
                    // and the AND is 1, so it runs. Phase 2 passes 4, and the AND is 0, so it is
                    // skipped.
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        // The five properties are read in a fixed order and each goes to its own
                        // TextBlock: CpuText to obj9, MemoryText to obj10, IoText to obj11, Name
                        // to obj12 and ProcessId to obj13.
                        this.Update_CpuText(obj.CpuText, phase);

                        this.Update_MemoryText(obj.MemoryText, phase);

                        this.Update_IoText(obj.IoText, phase);

                        this.Update_Name(obj.Name, phase);

                        this.Update_ProcessId(obj.ProcessId, phase);

                    }
                }
            }

            /// <summary>
            /// Update_CpuText(global::System.String obj, int phase)
            /// </summary>
            private void Update_CpuText(global::System.String obj, int phase)
            {

                // The same phase test is repeated in each setter method, so each one stays correct
                // even when called on its own with a phase that has neither bit set.
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // A null TextBlock at obj9, which happens if id 9 never connected, would throw
                    // NullReferenceException inside the shared setter.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj9, obj, null);
                }
            }
            /// <summary>
            /// Update_MemoryText(global::System.String obj, int phase)
            /// </summary>
            private void Update_MemoryText(global::System.String obj, int phase)
            {

                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj10, obj, null);
                }
            }
            /// <summary>
            /// Update_IoText(global::System.String obj, int phase)
            /// </summary>
            private void Update_IoText(global::System.String obj, int phase)
            {

                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj11, obj, null);
                }
            }
            /// <summary>
            /// Update_Name(global::System.String obj, int phase)
            /// </summary>
            private void Update_Name(global::System.String obj, int phase)
            {

                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj12, obj, null);
                }
            }
            /// <summary>
            /// Update_ProcessId(global::System.Int32 obj, int phase)
            /// </summary>
            private void Update_ProcessId(global::System.Int32 obj, int phase)
            {

                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // The integer id is turned into text with ToString under the current culture.
                    // For example 4321 becomes "4321". The value is never null, so the null
                    // substitute is never used here.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj13, obj.ToString(), null);
                }
            }

        }
    }
}
