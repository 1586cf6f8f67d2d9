/*
 * Plots a recorder's channel samples in a dockable OxyPlot strip chart, next to a grid where
 * channels are chosen, ordered and given Y-axis settings. The grid rows, channelOrder and the
 * per-axis sets (scales, hiddenAxes, manualYAxes, lockedAutoAxes, axisOrder, valueAxes) are shared
 * state that RefreshView reconciles on each call: it reads a recorder snapshot, rebuilds rows, one
 * LineSeries per drawn channel with a lazily created Y axis, and the time window. In live mode a
 * 100 ms timer calls RefreshView while the window is shown. File mode loads a PCAP recording on a
 * worker thread and swaps history only after the load succeeds. Mouse handlers pan, zoom and fit
 * axes, marking navigated Y axes so refreshes keep their ranges.
 */
using Common;
using EtherCatCommunication;
using System.ComponentModel;
using System.Text.Json;
using WeifenLuo.WinFormsUI.Docking;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.WindowsForms;

namespace CommunicationSimulator
{
    internal sealed class VariableGraphWindow : DockContent
    {
        /// <summary>
        /// Owns the retained samples, channel selection and live values that every refresh reads;
        /// created in the constructor and disposed with the window.
        /// </summary>
        internal readonly VariableGraphRecorder Recorder;
        /// <summary>
        /// Set only after a recording has fully loaded and been imported; cleared by Clear history
        /// and by ResetForFile, which also disables the Inspect button through RefreshView.
        /// </summary>
        internal RecordingAnalysis Recording { get; private set; }
        /// <summary>
        /// Read once on the UI thread by LoadEtherCatRecordingAsync, then invoked on the worker
        /// thread; a null value passes a null catalog to RecordingAnalysis.Load.
        /// </summary>
        internal Func<EsiCatalog> LoadEsiCatalog;
        /// <summary>
        /// Non-null exactly while a recording load is running; RefreshView, the context menu and
        /// the mouse handlers check RecordingLoading and do nothing during a load.
        /// </summary>
        private CancellationTokenSource recordingLoad;
        internal bool RecordingLoading => recordingLoad != null;
        /// <summary>
        /// Turning capture on while a file is shown goes through ReturnToOnline, which clears all
        /// channels and history first; any other request just sets the Capture button, whose
        /// CheckedChanged handler updates the recorder.
        /// </summary>
        internal void SetCapture(bool enabled)
        {
            // Both conditions count as file mode, matching the fileSourceActive test in
            // RefreshView.
            if (enabled && (fileMode || Recorder.RecordingSource != null)) ReturnToOnline();
            else capture.Checked = enabled;
        }
        /// <summary>
        /// Serialisable per-axis settings used by CaptureConfiguration and ApplyConfiguration; null
        /// bounds mean automatic scaling on that side.
        /// </summary>
        internal sealed class AxisConfiguration
        {
            public string Name { get; set; }
            public double? Minimum { get; set; }
            public double? Maximum { get; set; }
            public bool AutoScaleLocked { get; set; }
            public bool Visible { get; set; } = true;
        }
        /// <summary>
        /// Builds an anonymous snapshot of selected channels, one entry per axis that has any
        /// stored setting, and the time-range index (0 to 3) so the layout can be saved and later
        /// fed to ApplyConfiguration.
        /// </summary>
        internal object CaptureConfiguration() => new
        {
            Selected = Recorder.SelectedNames,
            Axes = scales.Keys.Concat(hiddenAxes).Concat(lockedAutoAxes).Distinct().Select(n =>
            {
                // Axes known only from the hidden or locked sets have no stored bounds, so they
                // get the same NaN pair that means automatic scaling elsewhere.
                var s = scales.GetValueOrDefault(n) ?? [double.NaN, double.NaN];
                return new AxisConfiguration { Name = n, Minimum = double.IsNaN(s[0]) ? null : s[0],
                    Maximum = double.IsNaN(s[1]) ? null : s[1], Visible = !hiddenAxes.Contains(n),
                    AutoScaleLocked = lockedAutoAxes.Contains(n) };
            }).ToArray(),
            TimeSpan = timeRange.SelectedIndex
        };
        /// <summary>
        /// Replaces all chart layout state with a saved configuration; validation happens first, so
        /// bad input throws before anything is cleared.
        /// </summary>
        internal void ApplyConfiguration(string[] selected, AxisConfiguration[] axes, int span)
        {
            // Clearing the grid below would discard an uncommitted cell edit, so a pending edit is
            // refused instead.
            if (variableList.IsCurrentCellDirty) throw new InvalidOperationException("Finish Strip Chart cell edits first.");
            // The span must index one of the four time-range entries; bounds must be finite and,
            // when both are given, Min must be strictly less than Max, the same rule ValidateScale
            // enforces. For example, Minimum 5 with Maximum 5 is rejected.
            if (span is < 0 or > 3 || axes.Any(a => string.IsNullOrWhiteSpace(a.Name) || (a.Minimum is { } min &&
                !double.IsFinite(min)) || (a.Maximum is { } max && !double.IsFinite(max)) ||
                (a.Minimum is { } low && a.Maximum is { } high && low >= high)))
                throw new ArgumentException("Invalid chart axes/time span.");
            // Manual navigation state and cached axes are dropped, so restored axes are recreated
            // on the next refresh with their saved bounds and automatic scaling.
            scales.Clear(); hiddenAxes.Clear(); manualYAxes.Clear(); lockedAutoAxes.Clear(); axisOrder.Clear(); valueAxes.Clear();
            model.Axes.Clear(); model.Axes.Add(timeAxis);
            foreach (var a in axes)
            {
                // NaN stands for a missing bound, which RefreshView turns into an automatically
                // scaled side.
                scales[a.Name] = [a.Minimum ?? double.NaN, a.Maximum ?? double.NaN];
                if (!a.Visible) hiddenAxes.Add(a.Name);
                if (a.AutoScaleLocked) lockedAutoAxes.Add(a.Name);
            }
            // Names outside the saved selection are deselected and saved names are selected even
            // if the recorder does not currently list them, so later-appearing channels can still
            // show as selected.
            foreach (var name in Recorder.AvailableNames.Concat(selected).Distinct())
                Recorder.SetSelected(name, selected.Contains(name));
            // Ordinal distinct keeps the first occurrence, so a duplicated saved name still
            // produces one row in its first position.
            channelOrder.Clear(); channelOrder.AddRange(selected.Distinct(StringComparer.Ordinal));
            // Rows are rebuilt from channelOrder by RefreshView; setting the time range also
            // raises ApplyViewRange, which refreshes once before the explicit call.
            ClearVariableRows(); timeRange.SelectedIndex = span;
            RefreshView();
        }
        private readonly PlotView chart;
        private readonly DataGridView variableList;
        /// <summary>
        /// Y axes created so far, keyed by channel name; an axis stays in the model while hidden so
        /// its navigated range survives until the axis set is cleared.
        /// </summary>
        private readonly Dictionary<string, LinearAxis> valueAxes = [];
        /// <summary>
        /// Per-channel [Min, Max] from the grid or a configuration; NaN in either slot leaves that
        /// side to automatic scaling.
        /// </summary>
        private readonly Dictionary<string, double[]> scales = [];
        /// <summary>
        /// Display and drawing order of charted channels; grid row i corresponds to channelOrder[i]
        /// after a full row rebuild, which VariableKeyDown relies on.
        /// </summary>
        private readonly List<string> channelOrder = [];
        /// <summary>
        /// Channels whose Y axis is labelled, oldest choice first; NormalizeAxes caps it at four by
        /// hiding the oldest.
        /// </summary>
        private readonly List<string> axisOrder = [];
        /// <summary>
        /// Y axes the user has panned, zoomed or frozen; RefreshView skips resetting these, so
        /// their current range is kept.
        /// </summary>
        private readonly HashSet<string> manualYAxes = new(StringComparer.Ordinal);
        /// <summary>
        /// Y axes that are refitted to their plotted data on every refresh and ignore drag and
        /// wheel navigation.
        /// </summary>
        private readonly HashSet<string> lockedAutoAxes = new(StringComparer.Ordinal);
        /// <summary>
        /// Channels whose Y axis is drawn without a label; their lines are still plotted.
        /// </summary>
        private readonly HashSet<string> hiddenAxes = new(StringComparer.Ordinal);
        private readonly ToolStripButton capture;
        private readonly ToolStripDropDownButton source;
        private readonly ToolStripMenuItem liveSource;
        private readonly ToolStripMenuItem fileSource;
        private ToolStripButton openRecording;
        private ToolStripButton inspectRecording;
        private bool fileMode;
        private ToolStripButton clearHistory;
        private readonly ToolStripButton follow;
        private readonly ToolStripComboBox timeRange;
        /// <summary>
        /// 100 ms timer that drives live refreshes; SynchronizeRedraw enables it only while the
        /// window is actually visible.
        /// </summary>
        private readonly System.Windows.Forms.Timer redraw = new() { Interval = 100 };
        private readonly ToolTip tips = new();
        /// <summary>
        /// Re-entrancy guards: rebuildingList stops grid change events from acting on programmatic
        /// edits, and refreshing stops RefreshView from recursing through events it raises itself.
        /// </summary>
        private bool rebuildingList, refreshing;
        private readonly ContextMenuStrip chartMenu = new();
        /// <summary>
        /// Drag state: dragStart is set on a left press that hit something pannable, previousDrag
        /// is the last point panned to, dragAxes are the axes the drag moves, and clickedAxis is
        /// the axis under the press for click-to-fit.
        /// </summary>
        private Point? dragStart;
        private ScreenPoint previousDrag;
        private Axis[] dragAxes;
        private Axis clickedAxis;
        private bool dragging;
        /// <summary>
        /// Set when a right press or release lands on an axis, so that click fits the axis instead
        /// of opening the Zoom all menu; cleared each time the menu tries to open.
        /// </summary>
        private bool suppressChartMenu;
        /// <summary>
        /// Set once at the start of disposal so timers, refreshes and a completing recording load
        /// stop touching disposed controls.
        /// </summary>
        private bool graphDisposed;
        private readonly PlotModel model = new() { Title = "Local variables over time" };
        private readonly LinearAxis timeAxis = new()
        {
            Position = AxisPosition.Bottom,
            Title = "Elapsed time (seconds)",
            Minimum = 0,
            Maximum = 30
        };

        /// <summary>
        /// Builds the toolbar, split grid and chart, creates the recorder over the shared variable
        /// list, and wires every handler before the first RefreshView so that refresh sees a
        /// complete control tree.
        /// </summary>
        internal VariableGraphWindow(SyncList<AutoResponseStaticVariable> variables)
        {
            chart = new PlotView { Dock = DockStyle.Fill };
            variableList = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AccessibleName = "Variables and Y scales",
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            capture = new ToolStripButton("Capture")
            {
                CheckOnClick = true,
                Checked = true,
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Properties.Resources.RecordSmall,
                ToolTipText = "Record checked channels at 2 Hz, plus every faster value assignment. Stopping capture turns off Track time."
            };
            source = new ToolStripDropDownButton("Live")
            { ToolTipText = "Choose Live to chart variable assignments while connected or disconnected, or File to browse a recording." };
            liveSource = new ToolStripMenuItem("Live")
            { ToolTipText = "Chart local variables and live channels independently of the communications connection." };
            fileSource = new ToolStripMenuItem("File")
            { ToolTipText = "Pause live charting and enable recording file controls." };
            follow = new ToolStripButton("Track time")
            {
                CheckOnClick = true,
                Checked = true,
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                ToolTipText = "Track time: follow the newest captured data on the X axis. Y-axis adjustments and Auto Y locks do not stop tracking. Available only while Capture is on."
            };
            timeRange = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = false,
                Width = 70,
                ToolTipText = "Choose the visible time span; retained samples and CSV export are unchanged."
            };

            PikaIcons.Watch(this);
            Text = TabText = "Strip Chart";
            Icon = Properties.Resources.StripChartIcon;
            HideOnClose = true;
            Size = new Size(900, 550);
            Recorder = new VariableGraphRecorder(variables, 100000);
            model.Axes.Add(timeAxis);
            model.Legends.Add(new Legend { LegendPosition = LegendPosition.TopRight });
            chart.Model = model;
            ConfigureChartInteraction();
            follow.Image = CreateTrackTimeIcon();

            clearHistory = new ToolStripButton("Clear history")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Properties.Resources.eraser,
                ToolTipText = "Clear retained graph samples and restart elapsed time; keep checked variables."
            };
            var export = new ToolStripButton("Export CSV")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Properties.Resources.save,
                ToolTipText = "Export all retained samples for checked variables, including repeated and nonnumeric assignments."
            };
            openRecording = new ToolStripButton("Open EtherCAT recording")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Properties.Resources.open,
                ToolTipText = "Open an EtherCAT PCAP or session segment; replace chart history with recorded diagnostic metrics without connecting or changing runtime variables."
            };
            inspectRecording = new ToolStripButton("Inspect EtherCAT recording")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Properties.Resources.info,
                ToolTipText = "Inspect the loaded EtherCAT recording's frames, initialization boundaries and diagnostic evidence."
            };
            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            toolbar.Items.AddRange(new ToolStripItem[] { source, capture, follow, clearHistory, export, openRecording, inspectRecording, new ToolStripLabel("View:"), timeRange });
            source.DropDownItems.AddRange(new ToolStripItem[] { liveSource, fileSource });
            liveSource.Click += CaptureSource_Click;
            fileSource.Click += FileSource_Click;
            timeRange.Items.AddRange(new object[] { "30 s", "60 s", "5 min", "All" });
            // The default 30 s span is chosen before SelectedIndexChanged is wired, so it triggers
            // no refresh here.
            timeRange.SelectedIndex = 0;

            // SplitterDistance 310 gives the grid the left part of the window; the chart fills the
            // rest.
            var split = new SplitContainer { Dock = DockStyle.Fill, Size = Size, SplitterDistance = 310 };
            split.Panel1.Controls.Add(variableList);
            split.Panel2.Controls.Add(chart);
            Controls.Add(split);
            Controls.Add(toolbar);
            tips.SetToolTip(variableList, "Start with an empty chart. Click Add channels in the new row to browse and select channels with Shift or Ctrl.");
            tips.SetToolTip(chart, "Right-click the plot for Zoom all. Left- or right-click an axis to auto scale it; wheel over an axis to zoom it. Left-drag to pan. Only X-axis navigation turns off Track time. Y-axis adjustments preserve tracking; Auto Y locks continuous auto scaling. Recording continues.");
            tips.SetToolTip(split, "Drag the divider to resize the variable list and graph.");

            // Handlers are attached after initial Checked values were set in the initialisers, so
            // those defaults raise no events.
            capture.CheckedChanged += Capture_Changed;
            follow.CheckedChanged += ControlChanged;
            clearHistory.Click += Clear_Click;
            export.Click += Export_Click;
            openRecording.Click += OpenRecording_Click;
            inspectRecording.Click += InspectRecording_Click;
            timeRange.SelectedIndexChanged += ApplyViewRange;

            // Columns are added in a fixed order and other handlers address them by index: On 0,
            // Axis 1, Variable 2, Value 3, Min 4, Max 5, AutoY 6.
            variableList.Columns.Add(new DataGridViewCheckBoxColumn { Name = "On", HeaderText = "On", MinimumWidth = 32, FillWeight = 30 });
            variableList.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Axis",
                HeaderText = "Y axis",
                MinimumWidth = 55,
                FillWeight = 45,
                ToolTipText = "Show up to four Y axes. Selecting another axis unchecks the oldest selection without changing capture or plotted lines."
            });
            // The Variable cell stores the full channel name; VariableCellFormatting shows the
            // short chart label, and an empty value marks the Add channels row.
            variableList.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "Variable",
                HeaderText = "Channel …",
                ReadOnly = true,
                MinimumWidth = 90,
                FillWeight = 110,
                ToolTipText = "Open the channel browser to insert channels before this row. Use the empty Add channels row to append."
            });
            variableList.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Value",
                HeaderText = "Value",
                ReadOnly = true,
                MinimumWidth = 80,
                FillWeight = 85,
                ToolTipText = "Latest runtime value, including when this variable is unchecked or capture is stopped."
            });
            variableList.Columns.Add(new DataGridViewTextBoxColumn { Name = "Min", HeaderText = "Min", MinimumWidth = 60, FillWeight = 70 });
            variableList.Columns.Add(new DataGridViewTextBoxColumn { Name = "Max", HeaderText = "Max", MinimumWidth = 60, FillWeight = 70 });
            variableList.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "AutoY",
                HeaderText = "Auto Y",
                MinimumWidth = 60,
                FillWeight = 50,
                ToolTipText = "Lock this Y axis to continuous auto scaling. Uncheck to freeze its current range. Locked axes ignore manual Y zoom and pan; Track time is independent."
            });
            // Checkbox clicks are committed immediately so CellValueChanged fires on the click
            // rather than when the cell loses focus.
            variableList.CurrentCellDirtyStateChanged += CommitVariableCheck;
            variableList.CellValueChanged += VariableCellChanged;
            variableList.CellContentClick += VariableCellClick;
            variableList.KeyDown += VariableKeyDown;
            variableList.CellValidating += ValidateScale;
            variableList.CellFormatting += VariableCellFormatting;
            variableList.CellEndEdit += VariableCellEndEdit;
            redraw.Tick += Redraw_Tick;
            VisibleChanged += Graph_Hidden;
            DockStateChanged += Graph_DockStateChanged;
            // Builds the initial rows and placeholder; it draws nothing if the window is not yet
            // visible, and SynchronizeRedraw repeats it once it is shown.
            RefreshView();
        }

        /// <summary>
        /// Returns the visible axis under a point outside the plot area, preferring the X axis when
        /// both are reported, or null inside the plot area or over no visible axis.
        /// </summary>
        private Axis AxisAt(Point point)
        {
            var screen = new ScreenPoint(point.X, point.Y);
            if (model.PlotArea.Contains(screen)) return null;
            model.GetAxesFromPoint(screen, out var xAxis, out var yAxis);
            return xAxis?.IsAxisVisible == true ? xAxis : yAxis?.IsAxisVisible == true ? yAxis : null;
        }
        /// <summary>
        /// Chooses which axes a drag or wheel acts on: the axis under the pointer alone; inside the
        /// plot area the time axis plus every Y axis that has a line series; elsewhere none.
        /// </summary>
        private Axis[] NavigationAxes(Point point)
        {
            var clicked = AxisAt(point);
            if (clicked is not null) return [clicked];
            return !model.PlotArea.Contains(new ScreenPoint(point.X, point.Y)) ? Array.Empty<Axis>() :
                model.Axes.Where(a => ReferenceEquals(a, timeAxis) || model.Series.OfType<LineSeries>()
                    .Any(line => line.YAxisKey == a.Key)).ToArray();
        }
        /// <summary>
        /// Checking Auto Y adds a continuous fit; unchecking freezes the axis at the range it
        /// currently shows by zooming to its actual bounds and marking it manual, so the next
        /// refresh does not reset it.
        /// </summary>
        private void SetAutoScaleLock(string name, bool enabled)
        {
            if (enabled) { lockedAutoAxes.Add(name); manualYAxes.Remove(name); }
            else
            {
                lockedAutoAxes.Remove(name);
                manualYAxes.Add(name);
                if (valueAxes.TryGetValue(name, out var axis)) axis.Zoom(axis.ActualMinimum, axis.ActualMaximum);
            }
            RefreshView();
        }
        /// <summary>
        /// Touching the time axis stops Track time; touched Y axes are marked manual unless Auto Y
        /// locks them, so tracking keeps running during Y navigation.
        /// </summary>
        private void BeginManualNavigation(IEnumerable<Axis> axes)
        {
            var selected = axes.ToArray();
            if (selected.Contains(timeAxis)) follow.Checked = false;
            foreach (var axis in selected.Where(axis => !ReferenceEquals(axis, timeAxis) &&
                !lockedAutoAxes.Contains(axis.Key)))
                manualYAxes.Add(axis.Key);
        }
        /// <summary>
        /// Fits an axis to the finite points of the lines drawn on it (all lines for the time axis)
        /// with 5 % padding. For values 2 to 12 the padding is 0.5, giving 1.5 to 12.5; a flat
        /// series at 100 pads by max(1, 5) to 95 to 105, and a flat 0 gives −1 to 1. With no finite
        /// points the axis is left as is.
        /// </summary>
        private void FitAxis(Axis axis)
        {
            var values = model.Series.OfType<LineSeries>()
                .Where(line => ReferenceEquals(axis, timeAxis) || line.YAxisKey == axis.Key)
                .SelectMany(line => line.Points).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
                .Select(p => ReferenceEquals(axis, timeAxis) ? p.X : p.Y).ToArray();
            if (values.Length == 0) return;
            var minimum = values.Min(); var maximum = values.Max();
            var padding = maximum > minimum ? (maximum - minimum) * .05 : Math.Max(1, Math.Abs(minimum) * .05);
            axis.Zoom(minimum - padding, maximum + padding);
        }
        /// <summary>
        /// Marks the axes as manually set, refreshes so the series hold current samples, then fits
        /// each axis; the order matters because a refresh after fitting would otherwise reset
        /// unmarked Y axes.
        /// </summary>
        private void AutoScaleAxes(IEnumerable<Axis> axes)
        {
            var selected = axes.ToArray();
            BeginManualNavigation(selected);
            RefreshView();
            foreach (var axis in selected) FitAxis(axis);
            model.InvalidatePlot(false);
        }

        /// <summary>
        /// Replaces OxyPlot's default mouse bindings with the handlers below, so panning, wheel
        /// zoom and axis fitting follow this window's rules for Track time and Auto Y locks.
        /// </summary>
        private void ConfigureChartInteraction()
        {
            var controller = new PlotController();
            // Without UnbindAll the default controller would also pan and zoom, bypassing
            // BeginManualNavigation and the lock checks.
            controller.UnbindAll();
            chart.Controller = controller;

            // Keep explicit actions in a context menu so normal left-drag remains available for panning.
            var zoomAll = new ToolStripMenuItem("Zoom all")
            { ToolTipText = "Fit all retained plotted data on the time axis and every Y axis; turn off Track time." };
            // Zoom all includes the time axis, so it turns off Track time as BeginManualNavigation
            // runs inside AutoScaleAxes.
            zoomAll.Click += (_, _) => AutoScaleAxes(model.Axes.ToArray());
            chartMenu.ShowItemToolTips = true;
            chartMenu.Items.Add(zoomAll);
            chart.ContextMenuStrip = chartMenu;
            // The menu is suppressed during a load and when the right click hit an axis; the flag
            // is cleared each time so the next plot right-click opens the menu again.
            chartMenu.Opening += (_, e) => { e.Cancel = RecordingLoading || suppressChartMenu; suppressChartMenu = false; };

            chart.MouseDown += (_, e) =>
            {
                // Recorded on the press because the context menu may open before the release
                // handler runs.
                if (e.Button == MouseButtons.Right) suppressChartMenu = AxisAt(e.Location) is not null;
                if (e.Button != MouseButtons.Left || RecordingLoading) return;
                // Auto-scale-locked Y axes cannot be moved by drag or wheel
                // navigation until their lock is cleared.
                dragAxes = NavigationAxes(e.Location).Where(axis => ReferenceEquals(axis, timeAxis) ||
                    !lockedAutoAxes.Contains(axis.Key)).ToArray();
                // A press where nothing is pannable starts no drag, so the release handler also
                // ignores it.
                if (dragAxes.Length == 0) return;
                clickedAxis = AxisAt(e.Location);
                dragStart = e.Location;
                previousDrag = new ScreenPoint(e.X, e.Y);
                dragging = false;
                // Capturing the mouse keeps move and release events coming while the pointer
                // leaves the chart.
                chart.Capture = true;
            };
            chart.MouseMove += (_, e) =>
            {
                if (dragStart is not { } start || dragAxes == null) return;
                // Movements under 4 pixels in total (X plus Y distance) from the press still count
                // as a click, so a slightly shaky click on an axis fits it instead of panning.
                if (!dragging && Math.Abs(e.X - start.X) + Math.Abs(e.Y - start.Y) < 4) return;
                dragging = true;
                var current = new ScreenPoint(e.X, e.Y);
                // Only axes whose coordinate changed are panned and marked manual: the time axis
                // follows horizontal motion, Y axes vertical, so a purely vertical drag leaves
                // Track time on.
                var movedAxes = dragAxes.Where(axis => ReferenceEquals(axis, timeAxis)
                        ? current.X != previousDrag.X : current.Y != previousDrag.Y).ToArray();
                BeginManualNavigation(movedAxes);
                foreach (var axis in movedAxes)
                    axis.Pan(previousDrag, current);
                previousDrag = current;
                model.InvalidatePlot(false);
            };
            chart.MouseUp += (_, e) =>
            {
                // A right release on an axis fits that axis and suppresses the menu; elsewhere the
                // menu opens normally.
                if (e.Button == MouseButtons.Right && !RecordingLoading)
                {
                    var axis = AxisAt(e.Location);
                    suppressChartMenu = axis is not null;
                    if (axis is not null) AutoScaleAxes([axis]);
                    return;
                }
                // Drag state is cleared before fitting so a click that fits an axis cannot leave a
                // drag pending.
                if (e.Button != MouseButtons.Left || dragStart is null) return;
                var clickAxis = clickedAxis;
                var click = !dragging;
                dragStart = null;
                dragAxes = null;
                chart.Capture = false;
                if (click && clickAxis is not null) AutoScaleAxes([clickAxis]);
            };
            // Losing capture without a release, such as on focus change, abandons the drag so
            // later moves do not pan.
            chart.MouseCaptureChanged += (_, _) => { if (!chart.Capture) { dragStart = null; dragAxes = null; } };
            chart.MouseWheel += (_, e) =>
            {
                if (RecordingLoading || e.Delta == 0) return;
                var axes = NavigationAxes(e.Location).Where(axis => ReferenceEquals(axis, timeAxis) ||
                    !lockedAutoAxes.Contains(axis.Key)).ToArray();
                if (axes.Length == 0) return;
                BeginManualNavigation(axes);
                // Each 120-unit wheel notch gives a factor of 1.2 and the notch count is clamped
                // to ±10; one notch up gives 1.2, two notches down gives 1/1.44.
                var scale = Math.Pow(1.2, Math.Clamp(e.Delta / 120d, -10, 10));
                // The zoom centre is the data value under the pointer on each axis: X for
                // horizontal axes, Y for vertical ones.
                foreach (var axis in axes) axis.ZoomAt(scale, axis.InverseTransform(axis.Position == AxisPosition.Bottom ||
                    axis.Position == AxisPosition.Top ? e.X : e.Y));
                model.InvalidatePlot(false);
            };
        }

        /// <summary>
        /// Inserts channels at a grid position, clamped to 0..channelOrder.Count, keeping their
        /// given order; names the recorder does not list or that are already charted are skipped,
        /// and each inserted name is selected for capture.
        /// </summary>
        internal void AddChannels(string[] names, int insertionIndex)
        {
            var available = new HashSet<string>(Recorder.AvailableNames, StringComparer.Ordinal);
            var index = Math.Clamp(insertionIndex, 0, channelOrder.Count);
            foreach (var name in names.Distinct(StringComparer.Ordinal))
                if (available.Contains(name) && !channelOrder.Contains(name))
                { channelOrder.Insert(index++, name); Recorder.SetSelected(name, true); }
            // Existing rows are cleared because RefreshView only appends new rows at the end; a
            // full rebuild puts the inserted channels at their positions.
            ClearVariableRows();
            RefreshView();
        }

        /// <summary>
        /// Opens a modal picker of channels not yet charted and inserts the chosen ones before the
        /// given row; the placeholder row's index equals channelOrder.Count, so it appends.
        /// </summary>
        private void BrowseChannels(int insertionIndex)
        {
            // A cell edit that fails validation aborts the browse, keeping the grid consistent
            // before rows are rebuilt.
            if (!variableList.EndEdit()) return;
            using var dialog = new Form { Text = "Channel browser", StartPosition = FormStartPosition.CenterParent, Size = new(760, 500), MinimizeBox = false, MaximizeBox = false };
            var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Search variables, channel names or full mappings…" };
            var sources = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Channel source" };
            sources.Items.AddRange(["All sources", "Local variables (including CAN Watch)", "EtherCAT channels"]);
            sources.SelectedIndex = 0;
            var list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended };
            // Refreshed by BuildVisibleSet and compared by the inventory timer to detect channels
            // appearing or disappearing while the dialog is open.
            string[] candidates = Recorder.AvailableNames.Where(name => !channelOrder.Contains(name)).ToArray();
            var selection = new HashSet<string>(StringComparer.Ordinal);
            string[] visible = []; bool filtering = false;
            // Replaces the remembered state of the currently listed names with the list's
            // selection; names filtered out of view keep their remembered state.
            void RememberVisibleSelection()
            {
                foreach (var name in visible) selection.Remove(name);
                foreach (int index in list.SelectedIndices) selection.Add(visible[index]);
            }
            // Rebuilds the list from the search text and source filter, then reselects remembered
            // names; the filtering flag stops the list's own change events from overwriting the
            // selection while items are cleared and refilled.
            void BuildVisibleSet()
            {
                RememberVisibleSelection();
                filtering = true;
                try
                {
                    candidates = Recorder.AvailableNames.Where(name => !channelOrder.Contains(name)).ToArray();
                    // Source index 0 shows everything, 1 only runtime variables and 2 only the
                    // rest; the search matches the label or the full name, ignoring case.
                    visible = candidates.Where(name => (sources.SelectedIndex == 0 ||
                            Recorder.IsRuntimeVariable(name) == (sources.SelectedIndex == 1)) &&
                        (ChartLabel(name) + " " + name).Contains(search.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
                    list.BeginUpdate(); list.Items.Clear();
                    // Labels that collide within the visible list get the full channel name
                    // appended so the entries can be told apart.
                    var repeat = visible.GroupBy(ChartLabel).Where(g => g.Count() > 1).Select(g => g.Key)
                        .ToHashSet(StringComparer.Ordinal);
                    foreach (var name in visible) list.Items.Add((Recorder.IsRuntimeVariable(name) ? "[Variable] " : "[EtherCAT] ") +
                        ChartLabel(name) + (repeat.Contains(ChartLabel(name)) ? " — " + name : ""));
                    for (int i = 0; i < visible.Length; i++) if (selection.Contains(visible[i])) list.SetSelected(i, true);
                }
                finally { list.EndUpdate(); filtering = false; }
            }
            search.TextChanged += (_, _) => BuildVisibleSet();
            sources.SelectedIndexChanged += (_, _) => BuildVisibleSet();
            list.SelectedIndexChanged += (_, _) => { if (!filtering) RememberVisibleSelection(); };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42 };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            tips.SetToolTip(search, "Search short channel names and full mapping identities.");
            tips.SetToolTip(sources, "Choose all sources, local variables including CAN Watch assignments, or EtherCAT channels. Source filters preserve selections.");
            tips.SetToolTip(list, "Select one or more channels with Shift or Ctrl. OK adds them to the chart.");
            tips.SetToolTip(ok, "Add selected channels to the chart grid.");
            tips.SetToolTip(cancel, "Close the browser without adding channels.");
            buttons.Controls.AddRange([ok, cancel]); dialog.Controls.Add(list); dialog.Controls.Add(search);
            dialog.Controls.Add(sources); dialog.Controls.Add(buttons); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            BuildVisibleSet();
            using var inventoryTimer = new System.Windows.Forms.Timer { Interval = 500 };
            // Every 500 ms the list is rebuilt if the set of addable channels changed, keeping
            // remembered selections.
            inventoryTimer.Tick += (_, _) => { if (!candidates.SequenceEqual(Recorder.AvailableNames.Where(name => !channelOrder.Contains(name)))) BuildVisibleSet(); };
            inventoryTimer.Start();
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            RememberVisibleSelection();
            // Only names still addable when the dialog closes are inserted, in recorder order
            // rather than click order.
            AddChannels(candidates.Where(selection.Contains).ToArray(), insertionIndex);
        }

        /// <summary>
        /// Keeps axisOrder to the given channels that are not hidden, adds newly shown ones at the
        /// end, and hides the oldest while more than four remain; with five new shown channels the
        /// first becomes hidden.
        /// </summary>
        private void NormalizeAxes(IEnumerable<string> names)
        {
            var available = new HashSet<string>(names, StringComparer.Ordinal);
            axisOrder.RemoveAll(name => !available.Contains(name) || hiddenAxes.Contains(name));
            foreach (var name in names.Where(name => !hiddenAxes.Contains(name) && !axisOrder.Contains(name)))
                axisOrder.Add(name);
            while (axisOrder.Count > 4) { hiddenAxes.Add(axisOrder[0]); axisOrder.RemoveAt(0); }
        }

        private static Bitmap CreateTrackTimeIcon() => PikaIcons.Create("track-time", 16);

        /// <summary>
        /// Keeps the redraw timer running only while the window is shown and not auto-hidden, and
        /// refreshes straight away on becoming visible because RefreshView skipped updates while
        /// hidden.
        /// </summary>
        private void SynchronizeRedraw()
        {
            if (graphDisposed || IsDisposed || Disposing) return;
            redraw.Enabled = Visible && !IsHidden;
            if (redraw.Enabled) RefreshView();
        }
        /// <summary>
        /// Cancels any load, drops the recording, clears all grid, axis and channel state and the
        /// recorder's history, and leaves fileMode off; callers set the mode they want afterwards.
        /// </summary>
        internal void ResetForFile()
        {
            fileMode = false;
            recordingLoad?.Cancel();
            Recording = null;
            variableList.CancelEdit(); ClearVariableRows();
            scales.Clear(); hiddenAxes.Clear(); manualYAxes.Clear(); lockedAutoAxes.Clear(); axisOrder.Clear(); valueAxes.Clear();
            model.Axes.Clear(); model.Axes.Add(timeAxis);
            Recorder.Clear(true);
            channelOrder.Clear(); RefreshView();
        }
        internal void CancelRecordingLoad() => recordingLoad?.Cancel();
        /// <summary>
        /// Clears everything like ResetForFile, then restores live defaults: capture on, Track time
        /// on and a 30 s window.
        /// </summary>
        internal void ReturnToOnline()
        {
            ResetForFile();
            capture.Checked = true; Recorder.Capturing = true;
            follow.Checked = true; timeRange.SelectedIndex = 0; RefreshView();
        }
        /// <summary>
        /// Loads and prepares the recording on a worker thread, then replaces history on the UI
        /// thread. Only one load may run at a time, and cancellation or disposal during the load
        /// leaves the current graph untouched.
        /// </summary>
        internal async Task LoadEtherCatRecordingAsync(string path)
        {
            if (RecordingLoading) throw new InvalidOperationException("An EtherCAT recording is already loading.");
            if (variableList.IsCurrentCellDirty) throw new InvalidOperationException("Finish the chart cell edit before loading a recording.");
            // Assigning this source makes RecordingLoading true, which disables the toolbar
            // controls and chart navigation until the finally block runs.
            using var cancellation = new CancellationTokenSource();
            recordingLoad = cancellation;
            try
            {
                // Copied to a local so the worker thread invokes the loader that was set when the
                // load started.
                var catalogLoader = LoadEsiCatalog;
                // Decode and prepare the whole recording before mutating retained
                // runtime samples, so a failed load leaves the current graph unchanged.
                var (analysis, prepared) = await Task.Run(() =>
                {
                    var loaded = RecordingAnalysis.Load(path, cancellation.Token, catalogLoader?.Invoke());
                    return (Analysis: loaded, Samples: Recorder.PrepareRecording(loaded));
                }, cancellation.Token);
                // A cancel requested after the worker finished is still honoured before anything
                // is replaced.
                cancellation.Token.ThrowIfCancellationRequested();
                // The window may have been disposed while awaiting; finishing the import would
                // touch disposed controls.
                if (graphDisposed || IsDisposed || Disposing) throw new OperationCanceledException();
                // Unchecking capture and Track time here raises their handlers, so the recorder
                // stops capturing before the recording's samples are imported.
                fileMode = true; capture.Checked = false; follow.Checked = false;
                Recorder.ImportPreparedRecording(analysis, prepared);
                Recording = analysis;
                ClearVariableRows(); channelOrder.Clear(); scales.Clear();
                hiddenAxes.Clear(); manualYAxes.Clear(); lockedAutoAxes.Clear(); axisOrder.Clear(); valueAxes.Clear();
                model.Axes.Clear(); model.Axes.Add(timeAxis);
                // The All span shows from 0 to the latest sample time, and the time axis is then
                // zoomed to the recording's own range with a minimum width of 0.001 s so a
                // single-instant recording still has a valid range.
                timeRange.SelectedIndex = 3;
                var start = analysis.MinimumSeconds; var end = analysis.MaximumSeconds;
                model.ResetAllAxes(); timeAxis.Zoom(start, Math.Max(start + .001, end));
                RefreshView();
            }
            finally
            {
                // Cleared only if still set to this load's source; the final refresh re-enables
                // the controls and draws the imported data now that RecordingLoading is false.
                if (ReferenceEquals(recordingLoad, cancellation)) recordingLoad = null;
                RefreshView();
            }
        }

        /// <summary>
        /// Validates Min and Max edits and applies them immediately. Blank means automatic; text is
        /// tried in the current culture, then the invariant one, and must be finite. A value equal
        /// to the stored one, including blank staying blank, since NaN equals NaN here, changes
        /// nothing; otherwise Min must stay below Max.
        /// </summary>
        private void ValidateScale(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Only columns 4 (Min) and 5 (Max) on rows that hold a channel are validated; the
            // placeholder row is skipped.
            if (e.ColumnIndex < 4 || e.ColumnIndex > 5 || string.IsNullOrEmpty(variableList.Rows[e.RowIndex].Cells["Variable"].Value as string)) return;
            var row = variableList.Rows[e.RowIndex]; string id = (string)row.Cells["Variable"].Value;
            // Works on a copy so a rejected edit leaves the stored scale unchanged.
            var values = scales.ContainsKey(id) ? (double[])scales[id].Clone() : new[] { double.NaN, double.NaN };
            string text = Convert.ToString(e.FormattedValue).Trim(); double number = double.NaN;
            if (text.Length > 0 && (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out number) &&
                !double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number)))
            { row.ErrorText = "Enter a finite number or leave blank for automatic scaling."; e.Cancel = true; return; }
            if (number.Equals(values[e.ColumnIndex - 4])) { row.ErrorText = ""; return; }
            values[e.ColumnIndex - 4] = number;
            if (!double.IsNaN(values[0]) && !double.IsNaN(values[1]) && values[0] >= values[1])
            { row.ErrorText = "Min must be less than Max."; e.Cancel = true; return; }
            // A typed bound replaces any Auto Y lock or manual navigation, and the axis is reset
            // so the new bound takes effect at once.
            lockedAutoAxes.Remove(id); manualYAxes.Remove(id); scales[id] = values;
            if (valueAxes.TryGetValue(id, out var axis))
            { axis.Minimum = values[0]; axis.Maximum = values[1]; axis.Reset(); }
            row.ErrorText = "";
        }
        /// <summary>
        /// Synchronises toolbar state, grid rows and chart with the recorder. The button states are
        /// always updated; the rest is skipped while a load runs, while hidden, or on re-entry, and
        /// the caller's later refresh or the redraw timer catches up.
        /// </summary>
        internal void RefreshView()
        {
            // File mode is also assumed while the recorder still has a recording source, so
            // capture, Track time and Clear history stay disabled then.
            bool fileSourceActive = fileMode || Recorder.RecordingSource != null;
            source.Text = fileSourceActive ? "File" : "Live";
            source.Enabled = !RecordingLoading; liveSource.Checked = !fileSourceActive; fileSource.Checked = fileSourceActive;
            if (openRecording != null) openRecording.Enabled = fileSourceActive && !RecordingLoading;
            if (inspectRecording != null) inspectRecording.Enabled = fileSourceActive && Recording is not null && !RecordingLoading;
            capture.Enabled = !fileSourceActive && !RecordingLoading; follow.Enabled = !fileSourceActive && capture.Checked && !RecordingLoading;
            if (clearHistory != null) clearHistory.Enabled = !fileSourceActive && !RecordingLoading;
            if (refreshing || rebuildingList || graphDisposed || RecordingLoading || !Visible || IsHidden ||
                IsDisposed || Disposing) return;
            refreshing = true;
            try
            {
            var traces = Recorder.DisplaySnapshot();
            model.Title = Recorder.RecordingSource == null ? "Local variables over time" : "EtherCAT recorded diagnostics";
            var recorderNames = Recorder.AvailableNames;
            // Channels the recorder no longer lists are dropped; channels selected elsewhere, for
            // example by ApplyConfiguration, are appended so every selected channel has a row.
            channelOrder.RemoveAll(name => !recorderNames.Contains(name));
            foreach (var name in Recorder.SelectedNames.Where(name => recorderNames.Contains(name) && !channelOrder.Contains(name)))
                channelOrder.Add(name);
            var names = channelOrder.ToArray();
            NormalizeAxes(names);
            var values = Recorder.LiveValues();
            // Existing rows are matched to channels by the full name stored in the Variable cell;
            // the placeholder row has an empty name and is excluded.
            var rowsById = variableList.Rows.Cast<DataGridViewRow>()
                .Where(r => !string.IsNullOrEmpty(r.Cells["Variable"].Value as string))
                .ToDictionary(r => (string)r.Cells["Variable"].Value, StringComparer.Ordinal);
            var selected = new HashSet<string>(traces.Where(t => t.Selected).Select(t => t.Name), StringComparer.Ordinal);
            var additions = new List<object[]>();
            rebuildingList = true;
            try
            {
                foreach (string id in names)
                {
                    rowsById.TryGetValue(id, out var row);
                    bool on = selected.Contains(id); string value = values.TryGetValue(id, out var latest) ? latest : "";
                    value ??= "";
                    if (row is null)
                    {
                        var scale = scales.ContainsKey(id) ? scales[id] : [double.NaN, double.NaN];
                        additions.Add([on, !hiddenAxes.Contains(id), id, value,
                            double.IsNaN(scale[0]) ? "" : scale[0].ToString(System.Globalization.CultureInfo.CurrentCulture),
                            double.IsNaN(scale[1]) ? "" : scale[1].ToString(System.Globalization.CultureInfo.CurrentCulture), lockedAutoAxes.Contains(id)]);
                        continue;
                    }
                    row.Cells["Variable"].ToolTipText = id;
                    row.Cells["Axis"].Value = !hiddenAxes.Contains(id);
                    row.Cells["AutoY"].Value = lockedAutoAxes.Contains(id);
                    // Cells are written only when they differ, avoiding needless repaints and
                    // change events on every timer tick.
                    if (Convert.ToBoolean(row.Cells["On"].Value) != on) row.Cells["On"].Value = on;
                    if (!string.Equals(Convert.ToString(row.Cells["Value"].Value), value, StringComparison.Ordinal))
                        row.Cells["Value"].Value = value;
                }
                // New rows go after all existing channel rows, just before the placeholder;
                // callers that need a different order clear the rows first so everything is added
                // in channelOrder order.
                if (additions.Count > 0)
                {
                    int firstAdded = rowsById.Count;
                    if (variableList.Rows.Count == firstAdded) variableList.Rows.Add(additions.Count);
                    else variableList.Rows.Insert(firstAdded, additions.Count);
                    for (int i = 0; i < additions.Count; i++)
                    {
                        var row = variableList.Rows[firstAdded + i];
                        row.SetValues(additions[i]);
                        row.Cells["Variable"].ToolTipText = (string)additions[i][2];
                    }
                }
                // Rows whose channel left channelOrder are removed after additions, so the
                // insertion position above was computed from the old row count.
                var desired = new HashSet<string>(names, StringComparer.Ordinal);
                foreach (var stale in rowsById.Where(pair => !desired.Contains(pair.Key)).Select(pair => pair.Value))
                    variableList.Rows.Remove(stale);
                // Guarantees exactly one trailing Add channels row; it is read-only, and
                // VariableCellClick opens the browser from it.
                int placeholder = variableList.Rows.Count - 1;
                if (placeholder < 0 || !string.IsNullOrEmpty(variableList.Rows[placeholder].Cells["Variable"].Value as string))
                    placeholder = variableList.Rows.Add(false, false, "", "", "", "", false);
                foreach (DataGridViewCell cell in variableList.Rows[placeholder].Cells) cell.ReadOnly = true;
                variableList.Rows[placeholder].Cells["Variable"].ToolTipText = "Add channels …";
            }
            finally { rebuildingList = false; }
            // Only selected, charted channels are drawn, in grid order, so series order and axis
            // tiers follow the rows.
            var draw = traces.Where(t => t.Selected && channelOrder.Contains(t.Name)).OrderBy(t => channelOrder.IndexOf(t.Name)).ToArray();
            double latestTime = draw.SelectMany(t => t.Samples).Select(s => s.Seconds).DefaultIfEmpty().Max();
            // Span index 1 is 60 s, 2 is 300 s, 3 (All) is the latest sample time but at least 1
            // s, and anything else 30 s. With the latest sample at 75 s and 30 s chosen, the
            // window starts at 45 s.
            double span = timeRange.SelectedIndex switch { 1 => 60, 2 => 300, 3 => Math.Max(1, latestTime), _ => 30 };
            double start = Math.Max(0, latestTime - span);
            // Series are rebuilt from scratch each refresh; every Y axis is hidden first and only
            // axes with drawable data are shown again below.
            model.Series.Clear(); foreach (var axis in valueAxes.Values) axis.IsAxisVisible = false;
            int visibleTier = 0;
            // Allows one labelled Y axis per 90 pixels after 180 reserved pixels, but at least
            // one: a 900-pixel chart fits 8, a 300-pixel chart 1.
            int tierCapacity = Math.Max(1, (chart.ClientSize.Width - 180) / 90); int labeledTraces = 0;
            foreach (var trace in draw)
            {
                // With Track time on only samples inside the window are plotted; with it off all
                // retained samples are, so panning back shows older data.
                var samples = trace.Samples.Where(s => !follow.Checked || s.Seconds >= start).ToArray();
                // Channels with no finite value get no series and no axis this refresh.
                if (!samples.Any(s => !double.IsNaN(s.Value) && !double.IsInfinity(s.Value))) continue;
                if (!valueAxes.TryGetValue(trace.Name, out var axis))
                {
                    double[] saved = scales.ContainsKey(trace.Name) ? scales[trace.Name] : [double.NaN, double.NaN];
                    axis = new LinearAxis { Key = trace.Name, Position = AxisPosition.Left, Title = ChartLabel(trace.Name), Minimum = saved[0], Maximum = saved[1] };
                    valueAxes.Add(trace.Name, axis); model.Axes.Add(axis);
                }
                // Labelled axes beyond the capacity stay hidden but still scale their line; the
                // subtitle below reports the shortfall.
                bool labeled = !hiddenAxes.Contains(trace.Name); if (labeled) labeledTraces++;
                axis.IsAxisVisible = labeled && visibleTier < tierCapacity;
                if (axis.IsAxisVisible) axis.PositionTier = visibleTier++;
                // Unless navigated or Auto Y locked, the axis returns to its configured bounds,
                // with NaN sides autoscaled, on every refresh.
                if (!manualYAxes.Contains(trace.Name) && !lockedAutoAxes.Contains(trace.Name)) axis.Reset();
                var line = new LineSeries
                {
                    Title = ChartLabel(trace.Name),
                    YAxisKey = trace.Name,
                    StrokeThickness = 1.5,
                    Decimator = OxyPlot.Decimator.Decimate,
                    CanTrackerInterpolatePoints = false,
                    MarkerType = samples.Count(s => double.IsFinite(s.Value)) == 1 ? MarkerType.Circle : MarkerType.None,
                    MarkerSize = 3
                };
                foreach (var sample in samples) line.Points.Add(new DataPoint(sample.Seconds, sample.Value));
                model.Series.Add(line);
            }
            // Locked axes are fitted after all series exist so the fit sees the current points.
            foreach (var axis in valueAxes.Values.Where(a => lockedAutoAxes.Contains(a.Key))) FitAxis(axis);
            // The legend is hidden above eight drawn traces.
            model.IsLegendVisible = draw.Length <= 8;
            model.Subtitle = labeledTraces > visibleTier ? draw.Length + " traces; " + visibleTier +
                " axis labels fit. Use Y axis to choose labels or widen the chart." : "";
            // Following shows from the window start to at least the span. With the latest sample
            // at 10 s and a 30 s span the axis shows 0 to 30; at 75 s it shows 45 to 75.
            if (follow.Checked) timeAxis.Zoom(start, Math.Max(start + 1, Math.Max(span, latestTime)));
            model.InvalidatePlot(true);
            }
            finally { refreshing = false; }
        }
        /// <summary>
        /// Clears the grid without letting the resulting events update selection or axis state,
        /// restoring the previous guard value so calls inside a rebuild stay guarded.
        /// </summary>
        private void ClearVariableRows()
        {
            bool old = rebuildingList; rebuildingList = true;
            try { variableList.Rows.Clear(); }
            finally { rebuildingList = old; }
        }

        /// <summary>
        /// Prefers the recorder's alias; otherwise shortens names that start with "EtherCAT/" and
        /// contain " [station 0x" to the text between them plus the six characters starting at
        /// "0x", for example "EtherCAT/Temp [station 0x1001] …" becomes "Temp (0x1001)". Any other
        /// name is shown unchanged.
        /// </summary>
        private string ChartLabel(string name)
        {
            var alias = Recorder.Alias(name);
            if (!string.IsNullOrEmpty(alias)) return alias;
            // EtherCAT names include stable station identifiers for routing; the
            // chart label only needs the readable name plus station address.
            int marker = name.IndexOf(" [station 0x", StringComparison.Ordinal);
            // marker > 9 requires a non-empty name after the 9-character prefix, and the length
            // check ensures the six characters read after the marker exist.
            return name.StartsWith("EtherCAT/", StringComparison.Ordinal) && marker > 9 && name.Length >= marker + 16
                ? name.Substring(9, marker - 9) + " (" + name.Substring(marker + 10, 6) + ")" : name;
        }

        /// <summary>
        /// A user close only hides the window, so its channels and history stay available when it
        /// is shown again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        }

        /// <summary>
        /// Runs the cleanup once, cancelling a running load so its continuation sees graphDisposed
        /// and stops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !graphDisposed)
            {
                graphDisposed = true;
                recordingLoad?.Cancel();
                redraw.Stop(); redraw.Dispose(); Recorder.Dispose(); tips.Dispose();
                chartMenu.Dispose(); var trackIcon = follow.Image; follow.Dispose(); trackIcon?.Dispose(); // Mono: off the toolbar before its image goes
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Choosing Live while a file is shown returns to online capture, discarding the recording.
        /// </summary>
        private void CaptureSource_Click(object s, EventArgs e) { if (fileMode) ReturnToOnline(); }
        /// <summary>
        /// Switches to file mode with an empty chart: clears everything, stops capture and
        /// tracking, and tells the recorder to enter file mode; it is ignored during a load or
        /// while a cell edit fails to commit.
        /// </summary>
        private void FileSource_Click(object s, EventArgs e)
        {
            if (fileMode || RecordingLoading || !variableList.EndEdit()) return;
            ResetForFile(); fileMode = true; capture.Checked = false; follow.Checked = false;
            Recorder.EnterFileMode(); RefreshView();
        }
        /// <summary>
        /// Stopping capture also turns off Track time, since tracking follows the newest captured
        /// data.
        /// </summary>
        private void Capture_Changed(object s, EventArgs e) { Recorder.Capturing = capture.Checked; follow.Enabled = capture.Checked; if (!capture.Checked) follow.Checked = false; RefreshView(); }
        private void ControlChanged(object s, EventArgs e) => RefreshView();
        /// <summary>
        /// Drops retained samples and any loaded recording and resets axis zoom; checked channels
        /// stay charted.
        /// </summary>
        private void Clear_Click(object s, EventArgs e) { recordingLoad?.Cancel(); Recording = null; Recorder.Clear(false); model.ResetAllAxes(); RefreshView(); }
        /// <summary>
        /// Export failures are reported in a message box instead of propagating out of the click
        /// handler.
        /// </summary>
        private void Export_Click(object s, EventArgs e)
        {
            using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "VariableGraph.csv", DefaultExt = "csv", AddExtension = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { Recorder.ExportCsv(dialog.FileName); }
            catch (Exception ex) { MessageBox.Show(this, "Could not export strip chart: " + ex.Message, "Strip Chart", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// A cancelled load is ignored silently; other failures are shown, and the graph is left as
        /// it was since nothing is replaced until loading succeeds.
        /// </summary>
        private async void OpenRecording_Click(object s, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "EtherCAT recordings (*.pcap)|*.pcap",
                Title = "Open EtherCAT recording or INIT session segment"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { await LoadEtherCatRecordingAsync(dialog.FileName); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "EtherCAT recording", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// The inspector is modal and disposed when closed.
        /// </summary>
        private void InspectRecording_Click(object s, EventArgs e)
        {
            if (Recording is null) { MessageBox.Show(this, "Open an EtherCAT recording first.", "EtherCAT recording"); return; }
            using var inspector = new EtherCatRecordingInspector(Recording); inspector.ShowDialog(this);
        }
        private void ApplyViewRange(object s, EventArgs e) => RefreshView();
        private void CommitVariableCheck(object s, EventArgs e)
        { if (variableList.CurrentCell is DataGridViewCheckBoxCell && variableList.IsCurrentCellDirty) variableList.CommitEdit(DataGridViewDataErrorContexts.Commit); }
        /// <summary>
        /// Handles the On (0), Axis (1) and AutoY (6) checkboxes of channel rows; edits made while
        /// rows are being rebuilt are ignored.
        /// </summary>
        private void VariableCellChanged(object s, DataGridViewCellEventArgs e)
        {
            if (rebuildingList || e.RowIndex < 0 || (e.ColumnIndex > 1 && e.ColumnIndex != 6) ||
                string.IsNullOrEmpty(variableList.Rows[e.RowIndex].Cells["Variable"].Value as string)) return;
            var row = variableList.Rows[e.RowIndex]; string id = (string)row.Cells["Variable"].Value;
            // On changes only the recorder's selection; the row stays and its line disappears on
            // refresh.
            if (e.ColumnIndex == 0) Recorder.SetSelected(id, Convert.ToBoolean(row.Cells["On"].Value));
            else if (e.ColumnIndex == 6) { SetAutoScaleLock(id, Convert.ToBoolean(row.Cells["AutoY"].Value)); return; }
            else { axisOrder.Remove(id); if (Convert.ToBoolean(row.Cells["Axis"].Value)) { hiddenAxes.Remove(id); axisOrder.Add(id); } else hiddenAxes.Add(id); }
            RefreshView();
        }
        /// <summary>
        /// Column 2 is the Variable button; clicking a channel row inserts before it, and clicking
        /// the placeholder appends.
        /// </summary>
        private void VariableCellClick(object s, DataGridViewCellEventArgs e)
        { if (e.RowIndex >= 0 && e.ColumnIndex == 2) BrowseChannels(e.RowIndex); }
        /// <summary>
        /// Delete removes the current channel and deselects it; Alt+Up or Alt+Down swaps it with
        /// its neighbour. Rows are rebuilt afterwards and the current cell follows the moved
        /// channel.
        /// </summary>
        private void VariableKeyDown(object s, KeyEventArgs e)
        {
            if (variableList.IsCurrentCellInEditMode || variableList.CurrentRow is null) return;
            int index = variableList.CurrentRow.Index;
            // The placeholder row and any row past the channel list are ignored.
            if (index >= channelOrder.Count) return;
            if (e.KeyCode == Keys.Delete)
            { Recorder.SetSelected(channelOrder[index], false); channelOrder.RemoveAt(index); }
            else if (e.Alt && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
            {
                // Moves past the first or last channel do nothing.
                int target = index + (e.KeyCode == Keys.Up ? -1 : 1);
                if (target < 0 || target >= channelOrder.Count) return;
                (channelOrder[index], channelOrder[target]) = (channelOrder[target], channelOrder[index]); index = target;
            }
            else return;
            // Rows are cleared so the rebuild follows the new channelOrder; RefreshView alone
            // would keep the old row order.
            e.Handled = true; e.SuppressKeyPress = true; ClearVariableRows(); RefreshView();
            if (variableList.Rows.Count > index) variableList.CurrentCell = variableList.Rows[index].Cells["Variable"];
        }
        /// <summary>
        /// Shows the short chart label for channel rows and the Add channels text for the
        /// placeholder, while the cell keeps the full name that the handlers use as the key.
        /// </summary>
        private void VariableCellFormatting(object s, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == variableList.Columns["Variable"].Index &&
                e.Value is string name) { e.Value = name.Length == 0 ? "Add channels …" : ChartLabel(name); e.FormattingApplied = true; }
        }
        /// <summary>
        /// Clears any validation message left on the row and redraws with the committed scale.
        /// </summary>
        private void VariableCellEndEdit(object s, DataGridViewCellEventArgs e)
        {
            if (rebuildingList || e.RowIndex < 0 || e.RowIndex >= variableList.Rows.Count) return;
            variableList.Rows[e.RowIndex].ErrorText = "";
            RefreshView();
        }
        /// <summary>
        /// Stopping first keeps ticks from piling up while a refresh runs; the timer restarts only
        /// if the window is still shown and not disposed.
        /// </summary>
        private void Redraw_Tick(object s, EventArgs e)
        {
            redraw.Stop();
            try { if (Visible && !IsHidden && !RecordingLoading) RefreshView(); }
            finally { if (!graphDisposed && Visible && !IsHidden) redraw.Start(); }
        }
        /// <summary>
        /// Visibility and dock-state changes both decide whether the redraw timer should run.
        /// </summary>
        private void Graph_Hidden(object s, EventArgs e) => SynchronizeRedraw();
        private void Graph_DockStateChanged(object s, EventArgs e) => SynchronizeRedraw();
    }
}
