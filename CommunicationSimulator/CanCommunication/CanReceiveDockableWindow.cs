/*
 * Shows received CAN frames in a grid bound to the bus's live message list. Any row whose frame
 * has decoded signals can expand a child grid of signal names and values beneath its message line.
 * Grid, bus and toolbar events all lead to RefreshReceiveDisplay, which applies the Notes filter,
 * then places the child grids through ArrangeSignalGrids, then syncs their rows with each frame.
 * The signalGrids dictionary, keyed by channel and message id, is the state shared by toggling,
 * layout, expander painting and disposal. Pausing rebinds the grid to snapshot copies while
 * reception continues, and the DATA column is painted byte by byte with fade colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace CanCommunication
{
    /// <summary>
    /// Dockable receive window; the CanBus property must be set before the bus-driven handlers and
    /// descriptor actions can work.
    /// </summary>
    public class CanReceiveDockableWindow : WeifenLuo.WinFormsUI.Docking.DockContent
    {
        /// <summary>
        /// One open detail grid per expanded frame; a key's presence here is what "expanded" means
        /// everywhere else. Each grid is a child control of dataGridView_CanBus and is disposed on
        /// collapse, on bus change, or when no row carries its key.
        /// </summary>
        private readonly Dictionary<string, DataGridView> signalGrids = new();
        /// <summary>
        /// Coalesces bursts of binding events into a single posted refresh; cleared inside the
        /// posted callback.
        /// </summary>
        private bool signalLayoutScheduled;
        /// <summary>
        /// Re-entrancy guard for layout: setting row heights raises RowHeightChanged, which would
        /// otherwise start a nested pass.
        /// </summary>
        private bool arrangingSignals;
        /// <summary>
        /// True if the last layout pass enlarged any row, so layout still runs once after the final
        /// grid is gone and shrinks rows back to messageRowHeight.
        /// </summary>
        private bool signalRowsExpanded;
        /// <summary>
        /// Height of a plain message line, captured from the row template before any expansion; an
        /// expanded row is this plus its detail strip.
        /// </summary>
        private int messageRowHeight;
        /// <summary>
        /// Fixed-width filter box; its trimmed text is matched case-insensitively against each
        /// bound message's Notes in ApplyNotesFilter.
        /// </summary>
        private readonly ToolStripTextBox notesFilter = new()
        {
            Name = "notesFilter",
            AutoSize = false,
            Width = 180,
            AccessibleName = "Search CAN receive notes",
            ToolTipText = "Filter receive rows by signal name or text in Notes (case-insensitive)",
        };
        /// <summary>
        /// Non-null only while paused; holds the snapshot list bound to the grid, which the bus
        /// handlers update by hand because snapshots do not follow the bus.
        /// </summary>
        private CanRxMessages? pausedMessages;
        /// <summary>
        /// Joins channel and message id with an underscore, e.g. channel 2 and id 100 give "2_100".
        /// Frames sharing both values share one expansion state, which survives rebinding to
        /// snapshots.
        /// </summary>
        static string SignalKey(CanRxMessage message) => message.ChannelNumber + "_" + message.MessageId;
        /// <summary>
        /// Raised from a detail grid's "Add to Watch" item with the live bus frame, never the
        /// paused snapshot, plus the signal name.
        /// </summary>
        public event Action<CanRxMessage, string>? SignalWatchRequested;

        /// <summary>
        /// Disposing each grid also detaches it from the parent grid. ArrangeSignalGrids then still
        /// runs because signalRowsExpanded remains set, which restores every row's height and
        /// padding.
        /// </summary>
        void ClearSignalDetails()
        {
            foreach (var grid in signalGrids.Values)
                grid.Dispose();
            signalGrids.Clear();
            ArrangeSignalGrids();
        }

        /// <summary>
        /// Must run after InitializeComponent, since it reads the row template height and hooks
        /// dataGridView_CanBus. Manual row resizing is turned off because layout owns every row
        /// height.
        /// </summary>
        void InitializeSignalDetails()
        {
            messageRowHeight = dataGridView_CanBus.RowTemplate.Height;
            dataGridView_CanBus.AllowUserToResizeRows = false;
            // A left click on the row header toggles that row's details.
            dataGridView_CanBus.RowHeaderMouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    ToggleSignalDetails(e.RowIndex);
            };
            // Right expands and Left collapses; the key is consumed only when the state actually
            // changes, so other arrow presses still move the current cell.
            dataGridView_CanBus.KeyDown += (s, e) =>
            {
                if (e.KeyCode is not (Keys.Left or Keys.Right)) return;
                // While a cell editor is open, plain arrows belong to the editor and only
                // Alt+arrow toggles; with no current row there is nothing to toggle.
                if (dataGridView_CanBus.IsCurrentCellInEditMode && !e.Alt || dataGridView_CanBus.CurrentRow == null) return;
                if (dataGridView_CanBus.CurrentRow.DataBoundItem is not CanRxMessage frame || frame.Signals.Count == 0) return;
                bool expanded = signalGrids.ContainsKey(SignalKey(frame));
                if ((e.KeyCode == Keys.Right && !expanded) || (e.KeyCode == Keys.Left && expanded))
                {
                    ToggleSignalDetails(dataGridView_CanBus.CurrentRow.Index);
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            // Draws the plus/minus box in the row header of rows that have signals.
            dataGridView_CanBus.CellPainting += PaintSignalExpander;
            // Row header tooltip, offered only for rows that can expand.
            dataGridView_CanBus.CellToolTipTextNeeded += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == -1 &&
                    dataGridView_CanBus.Rows[e.RowIndex].DataBoundItem is CanRxMessage f && f.Signals.Count > 0)
                    e.ToolTipText = "Expand or collapse descriptor signals (Alt+Left/Alt+Right keys also work)";
            };
            // Child grids sit at pixel positions taken from row display rectangles, so any scroll,
            // resize, header change or sort must reposition them.
            dataGridView_CanBus.Scroll += (s, e) => ArrangeSignalGrids();
            dataGridView_CanBus.SizeChanged += (s, e) => ArrangeSignalGrids();
            dataGridView_CanBus.ColumnHeadersHeightChanged += (s, e) => ArrangeSignalGrids();
            dataGridView_CanBus.RowHeadersWidthChanged += (s, e) => ArrangeSignalGrids();
            dataGridView_CanBus.Sorted += (s, e) => ArrangeSignalGrids();
            // Binding changes are deferred via BeginInvoke, so the refresh runs once the grid's
            // rows reflect the new source.
            dataGridView_CanBus.DataBindingComplete += (s, e) => ScheduleSignalLayout();
            dataGridView_CanBus.DataSourceChanged += (s, e) => ScheduleSignalLayout();
            // Row heights changed by the layout itself must not start another layout pass.
            dataGridView_CanBus.RowHeightChanged += (_, _) => { if (!arrangingSignals) ArrangeSignalGrids(); };
            // Refresh on becoming visible, since changes may have arrived while hidden.
            VisibleChanged += (s, e) => { if (Visible) RefreshReceiveDisplay(); };
        }

        /// <summary>
        /// Needs a window handle for BeginInvoke and skips work when one is already pending. The
        /// flag is reset before refreshing, so events raised during that refresh can schedule
        /// another pass.
        /// </summary>
        void ScheduleSignalLayout()
        {
            if (signalLayoutScheduled || !IsHandleCreated || IsDisposed)
                return;
            signalLayoutScheduled = true;
            BeginInvoke(() =>
            {
                signalLayoutScheduled = false;
                if (!IsDisposed) RefreshReceiveDisplay();
            });
        }

        /// <summary>
        /// Ignores header and out-of-range rows, as well as frames without signals. Collapsing
        /// disposes the grid; expanding builds it and hooks its menu and keys. Either way the row
        /// is re-laid out through RefreshReceiveDisplay.
        /// </summary>
        void ToggleSignalDetails(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dataGridView_CanBus.Rows.Count)
                return;
            if (dataGridView_CanBus.Rows[rowIndex].DataBoundItem is not CanRxMessage frame || frame.Signals.Count == 0)
                return;
            // Ends any open cell edit before the row's height and padding change under the editor.
            dataGridView_CanBus.CancelEdit();
            var key = SignalKey(frame);
            if (signalGrids.TryGetValue(key, out var grid))
            {
                signalGrids.Remove(key);
                grid.Dispose();
            }
            else
            {
                // Read-only, header-less, two fill columns, using the parent grid's font so both
                // grids read alike.
                grid = new DataGridView
                {
                    ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false, AutoGenerateColumns = false, RowHeadersVisible = false,
                    MultiSelect = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                    EditMode = DataGridViewEditMode.EditProgrammatically,
                    BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                    ColumnHeadersHeight = 24, RowTemplate = { Height = 22 },
                    DefaultCellStyle = { Font = dataGridView_CanBus.DefaultCellStyle.Font }
                };
                // Names the grid for screen readers by channel and message.
                grid.AccessibleName = "Descriptor signals for channel " + frame.ChannelNumber + ", message " + frame.MessageId;
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "SIGNAL", HeaderText = "Signal name", FillWeight = 45,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    ToolTipText = "Descriptor signal name"
                });
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "VALUE", HeaderText = "Value", FillWeight = 55,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    ToolTipText = "Decoded signal value and unit; unchanged values fade to gray"
                });
                // Colors only the value column: ByteAgeColors by the signal's FadeLevel when
                // Status is "OK", gray text otherwise, and plain window text in high contrast. Tag
                // is set by layout, so cells format nothing until the first layout pass.
                grid.CellFormatting += (s, e) =>
                {
                    if (e.ColumnIndex != 1 || grid.Tag is not CanRxMessage row || e.RowIndex < 0 || e.RowIndex >= row.Signals.Count) return;
                    var item = row.Signals[e.RowIndex];
                    e.CellStyle!.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText
                        : item.Status == "OK" ? ByteAgeColors[item.FadeLevel] : SystemColors.GrayText;
                };
                // Menu owned by this grid and disposed with it.
                var watchMenu = new ContextMenuStrip();
                var addToWatch = new ToolStripMenuItem("Add to Watch") { ToolTipText = "Add this descriptor signal to CAN Watch" };
                watchMenu.Items.Add(addToWatch);
                grid.ContextMenuStrip = watchMenu;
                grid.Disposed += (_, _) => watchMenu.Dispose();
                // Per-grid selection captured by the handlers below; it stays null unless the
                // right-click landed on a signal name.
                CanRxMessage? selectedFrame = null;
                string? selectedSignal = null;
                grid.CellMouseDown += (s, e) =>
                {
                    // Reset on every mouse down, so a menu opened over the value column or empty
                    // space has no selection and gets cancelled.
                    selectedFrame = null;
                    selectedSignal = null;
                    if (e.Button != MouseButtons.Right || e.ColumnIndex != 0 || e.RowIndex < 0) return;
                    if (grid.Tag is not CanRxMessage message || e.RowIndex >= message.Signals.Count) return;
                    // Moves the current cell so the user sees which signal the menu acts on.
                    grid.CurrentCell = grid.Rows[e.RowIndex].Cells[0];
                    selectedFrame = message;
                    selectedSignal = message.Signals[e.RowIndex].SignalName;
                };
                // The menu opens only if the frame's descriptor file knows this signal.
                watchMenu.Opening += (_, e) =>
                {
                    var file = selectedFrame == null ? null : canBus.GetDescriptorFile(selectedFrame);
                    e.Cancel = selectedSignal == null || file == null || file.GetSignalInfo(selectedFrame!.MessageId, selectedSignal) == null;
                };
                // Looks up the live frame by key, because Tag may be a paused snapshot. If that
                // frame is no longer in the live list, e.g. after Clear, nothing is raised.
                addToWatch.Click += (s, e) =>
                {
                    if (selectedFrame == null || selectedSignal == null) return;
                    var liveFrame = canBus.CanMessages.FirstOrDefault(m => SignalKey(m) == SignalKey(selectedFrame));
                    var file = canBus.GetDescriptorFile(selectedFrame);
                    if (liveFrame != null && file != null && file.GetSignalInfo(liveFrame.MessageId, selectedSignal) != null)
                        SignalWatchRequested?.Invoke(liveFrame, selectedSignal);
                };
                // Escape collapses this grid's own row and returns focus to the parent; the key is
                // swallowed even when no row is found.
                grid.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.Escape) return;
                    if (grid.Tag is CanRxMessage frame)
                    {
                        // The row is found by key, not index, because sorting or rebinding may
                        // have moved it.
                        var row = dataGridView_CanBus.Rows.Cast<DataGridViewRow>()
                            .FirstOrDefault(r => r.DataBoundItem is CanRxMessage f && SignalKey(f) == SignalKey(frame));
                        if (row != null) { ToggleSignalDetails(row.Index); dataGridView_CanBus.Focus(); }
                    }
                    e.Handled = true;
                };
                // Hosting inside the parent grid puts bounds in its client coordinates, which
                // ArrangeSignalGridsCore computes.
                signalGrids.Add(key, grid);
                dataGridView_CanBus.Controls.Add(grid);
            }
            // Sizes the row and fills the new grid's rows; without this the grid would stay empty
            // and unpositioned.
            RefreshReceiveDisplay();
        }

        /// <summary>
        /// Order matters: filtering first hides rows, so layout can hide their grids; layout sets
        /// each grid's Tag, which the row sync below reads.
        /// </summary>
        public void RefreshReceiveDisplay()
        {
            if (IsDisposed || Disposing)
                return;
            ApplyNotesFilter();
            ArrangeSignalGrids();
            foreach (var grid in signalGrids.Values)
            {
                if (grid.Tag is not CanRxMessage frame) continue;
                // Rows are rebuilt only if the signal count or any name differs; otherwise only
                // values are written, which keeps the user's selection and scroll in the child
                // grid.
                bool structureChanged = grid.Rows.Count != frame.Signals.Count;
                if (!structureChanged)
                    for (int i = 0; i < frame.Signals.Count; i++)
                        if (!Equals(grid.Rows[i].Cells[0].Value, frame.Signals[i].SignalName)) { structureChanged = true; break; }
                if (structureChanged)
                {
                    grid.Rows.Clear();
                    foreach (var signal in frame.Signals)
                        grid.Rows.Add(signal.SignalName, signal.Value);
                    grid.ClearSelection();
                }
                else
                {
                    // Update only the value cells that changed.
                    for (int i = 0; i < frame.Signals.Count; i++)
                        if (!Equals(grid.Rows[i].Cells[1].Value, frame.Signals[i].Value))
                            grid.Rows[i].Cells[1].Value = frame.Signals[i].Value;
                }
                // Repaints even when values are equal, so CellFormatting picks up new fade levels.
                if (grid.Visible) grid.Invalidate();
            }
            // Repaints the parent for expander glyphs and byte fade colors.
            dataGridView_CanBus.Invalidate();
        }

        /// <summary>
        /// Skips work when no grid is open now and none was in the last pass.
        /// </summary>
        void ArrangeSignalGrids()
        {
            if (arrangingSignals || dataGridView_CanBus.IsDisposed || (signalGrids.Count == 0 && !signalRowsExpanded)) return;
            arrangingSignals = true;
            try { ArrangeSignalGridsCore(); }
            finally { arrangingSignals = false; }
        }

        /// <summary>
        /// For each bound row, sets its height and bottom padding to fit its detail strip, then
        /// positions and clips that row's grid. Afterwards it disposes grids whose key no bound row
        /// has.
        /// </summary>
        void ArrangeSignalGridsCore()
        {
            var present = new HashSet<string>();
            signalRowsExpanded = false;
            // Visible detail area is the client area below the column headers, minus
            // scrollbar-sized margins on the right and bottom.
            int headerHeight = dataGridView_CanBus.ColumnHeadersVisible ? dataGridView_CanBus.ColumnHeadersHeight : 0;
            var visibleDetails = new Rectangle(0, headerHeight, dataGridView_CanBus.ClientSize.Width - SystemInformation.VerticalScrollBarWidth,
                Math.Max(0, dataGridView_CanBus.ClientSize.Height - headerHeight - SystemInformation.HorizontalScrollBarHeight));
            foreach (DataGridViewRow row in dataGridView_CanBus.Rows)
            {
                if (row.DataBoundItem is not CanRxMessage frame) continue;
                var key = SignalKey(frame);
                bool expanded = frame.Signals.Count > 0 && signalGrids.TryGetValue(key, out var grid);
                signalRowsExpanded |= expanded;
                // Strip height, e.g. 3 signals: 28 + 3*22 + 6 = 100; 12 signals cap at 8 rows: 28
                // + 176 + 6 = 210, and the child grid scrolls the rest; collapsed rows get 0.
                int height = expanded ? 28 + Math.Min(8, frame.Signals.Count) * 22 + 6 : 0;
                // Assigning only on change avoids needless RowHeightChanged events and repaints.
                if (row.Height != messageRowHeight + height) row.Height = messageRowHeight + height;
                // Bottom padding keeps the row's own text above the detail strip.
                if (row.DefaultCellStyle.Padding.Bottom != height)
                    row.DefaultCellStyle.Padding = new Padding(0, 0, 0, height);
                if (!expanded) continue;
                // Re-read because the out variable from the && expression is not definitely
                // assigned here.
                grid = signalGrids[key];
                // Marks the key as still backed by a row, so the cleanup below keeps it.
                present.Add(key);
                // Retagged on every pass, so after pause or resume the grid shows whichever frame
                // object is now bound under that key.
                grid.Tag = frame;
                // A filtered-out row keeps its grid but hides it.
                if (!row.Visible) { grid.Visible = false; continue; }
                var display = dataGridView_CanBus.GetRowDisplayRectangle(row.Index, false);
                // Inset 6 pixels past the row headers and 3 below the message line, with 6 pixels
                // trimmed from the width on each side and from the height, e.g. a 100-pixel strip
                // gives a 94-pixel grid.
                var bounds = new Rectangle(dataGridView_CanBus.RowHeadersWidth + 6, display.Top + messageRowHeight + 3,
                    Math.Max(1, visibleDetails.Width - dataGridView_CanBus.RowHeadersWidth - 12), height - 6);
                // Region clips the part of the child grid under the column headers or scrollbar
                // margin. The previous region is disposed after replacing it.
                var visible = Rectangle.Intersect(bounds, visibleDetails);
                grid.Bounds = bounds;
                var oldRegion = grid.Region;
                grid.Region = new Region(new Rectangle(visible.X - bounds.X, visible.Y - bounds.Y, Math.Max(0, visible.Width), Math.Max(0, visible.Height)));
                oldRegion?.Dispose();
                // Fully off-screen grids are hidden rather than left as zero-area regions.
                grid.Visible = visible.Width > 0 && visible.Height > 0;
            }
            // ToArray is needed because entries are removed while iterating; this drops grids for
            // frames cleared from or absent in the current source.
            foreach (var stale in signalGrids.Keys.Where(k => !present.Contains(k)).ToArray())
            {
                var grid = signalGrids[stale];
                signalGrids.Remove(stale);
                grid.Dispose();
            }
        }

        /// <summary>
        /// Draws only in row headers of rows with signals, and paints the normal header without its
        /// focus cue. A box with a minus means expanded; the added vertical stroke makes a plus for
        /// collapsed.
        /// </summary>
        void PaintSignalExpander(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != -1) return;
            if (dataGridView_CanBus.Rows[e.RowIndex].DataBoundItem is not CanRxMessage frame || frame.Signals.Count == 0) return;
            e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
            // Scales with DPI, e.g. 96 DPI gives 12 pixels and 144 DPI gives 18, with a minimum of
            // 12.
            int size = Math.Max(12, (int)(12 * e.Graphics.DpiX / 96));
            var box = new Rectangle(e.CellBounds.Left + (e.CellBounds.Width - size) / 2,
                e.CellBounds.Top + (messageRowHeight - size) / 2, size, size);
            using var pen = new Pen(SystemColors.ControlText);
            e.Graphics.DrawRectangle(pen, box);
            int center = box.Top + size / 2;
            e.Graphics.DrawLine(pen, box.Left + 3, center, box.Right - 3, center);
            if (!signalGrids.ContainsKey(SignalKey(frame)))
                e.Graphics.DrawLine(pen, box.Left + size / 2, box.Top + 3, box.Left + size / 2, box.Bottom - 3);
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the inner receive grid.
        /// </summary>
        public DataGridView DataGridView { get => dataGridView_CanBus; }

        private CanBus canBus;
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public CanBus CanBus
        {
            get { return canBus; }
            set
            {
                if (!ReferenceEquals(canBus, value))
                    ClearSignalDetails();
                if (canBus != null)
                {
                    canBus.MessageIDRenderTypeChanged -= CanBus_MessageIDRenderTypeChanged;
                    canBus.DeltaTypeChanged -= CanBus_DeltaTypeChanged;
                    canBus.DataRenderTypeChanged -= CanBus_DataRenderTypeChanged;
                    canBus.DescriptorNotesChanged -= CanBus_DescriptorNotesChanged;
                }
                // Unchecking the pause button runs ReceivePause_CheckedChanged and drops any
                // snapshot.
                toolStripButton1.Checked = false;

                canBus = value;
                if (canBus != null)
                {
                    // Removing before adding keeps one subscription even if the same instance is
                    // assigned twice.
                    canBus.MessageIDRenderTypeChanged -= CanBus_MessageIDRenderTypeChanged;
                    canBus.MessageIDRenderTypeChanged += CanBus_MessageIDRenderTypeChanged;

                    canBus.DeltaTypeChanged -= CanBus_DeltaTypeChanged;
                    canBus.DeltaTypeChanged += CanBus_DeltaTypeChanged;

                    canBus.DataRenderTypeChanged -= CanBus_DataRenderTypeChanged;
                    canBus.DescriptorNotesChanged -= CanBus_DescriptorNotesChanged;
                    canBus.DataRenderTypeChanged += CanBus_DataRenderTypeChanged;
                    canBus.DescriptorNotesChanged += CanBus_DescriptorNotesChanged;

                    // The delta handler reads the bool from sender, so the current DeltaAsMs is
                    // passed in that role.
                    CanBus_DeltaTypeChanged(canBus.DeltaAsMs, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Updates snapshots only; live rows pick up descriptor changes through the bus. ResetItem
        /// notifies the binding, so each row redraws with its new Notes and signals.
        /// </summary>
        void CanBus_DescriptorNotesChanged(object? sender, EventArgs e)
        {
            if (pausedMessages != null)
                for (int i = 0; i < pausedMessages.Count; i++)
                {
                    // Pause preserves a snapshot, but descriptor files may still be edited while paused.
                    pausedMessages[i].Notes = canBus.GetMessageSignalNotes(pausedMessages[i]);
                    canBus.RefreshMessageSignals(pausedMessages[i]);
                    pausedMessages.ResetItem(i);
                }
            RefreshReceiveDisplay();
        }

        /// <summary>
        /// sender carries the new CanBusDataType; snapshots copy it, since they no longer track the
        /// bus.
        /// </summary>
        void CanBus_DataRenderTypeChanged(object? sender, EventArgs e)
        {
            if (pausedMessages != null)
                foreach (var message in pausedMessages)
                    message.DataRenderType = (CanBusDataType)sender!;
            RefreshReceiveDisplay();
        }

        /// <summary>
        /// sender carries the new DeltaAsMs flag. Snapshot deltas are converted between
        /// milliseconds and hertz as v becomes 1000/v, e.g. 20 ms gives 50 Hz and 50 Hz gives 20
        /// ms. Zero is left as is to avoid dividing by it, and the column header follows the unit.
        /// </summary>
        void CanBus_DeltaTypeChanged(object? sender, EventArgs e)
        {
            if (pausedMessages != null)
            {
                foreach (var message in pausedMessages)
                {
                    if (message.DeltaAsMS != (bool)sender! && message.DeltaMS != 0)
                        message.DeltaMS = (1000.0 / message.DeltaMS);
                    message.DeltaAsMS = (bool)sender!;
                }
            }
            if ((bool)sender!)
                dataGridView_CanBus.Columns["DELTA"].HeaderText = "Δ ms";
            else
                dataGridView_CanBus.Columns["DELTA"].HeaderText = "Hz";
            RefreshReceiveDisplay();
        }

        /// <summary>
        /// sender carries the new ID format, applied to snapshots as with the data format.
        /// </summary>
        void CanBus_MessageIDRenderTypeChanged(object? sender, EventArgs e)
        {
            if (pausedMessages != null)
            {
                foreach (var message in pausedMessages)
                {
                    message.MessageIDRenderType = (CanBusDataType)sender!;
                }
            }
            RefreshReceiveDisplay();
        }




        void ApplyNotesFilter()
        {
            // Show or hide rows by the bound message's Notes. A row being hidden must not stay current,
            // so its edit is cancelled first.
            string text = notesFilter.Text.Trim();
            // An empty filter shows every row; rows without a message or Notes match as empty
            // text.
            bool Shown(DataGridViewRow row) => text.Length == 0 || ((row.DataBoundItem as CanRxMessage)?.Notes ?? "").Contains(text, StringComparison.OrdinalIgnoreCase);
            var manager = dataGridView_CanBus.DataSource == null ? null
                : dataGridView_CanBus.BindingContext?[dataGridView_CanBus.DataSource, dataGridView_CanBus.DataMember] as CurrencyManager;
            // Rows to show first: the row at the binding position cannot be hidden, so the position moves to a shown row.
            foreach (DataGridViewRow row in dataGridView_CanBus.Rows.Cast<DataGridViewRow>().OrderBy(r => !Shown(r)).ToArray())
            {
                bool visible = Shown(row);
                if (row.Visible == visible) continue;
                if (!visible && dataGridView_CanBus.CurrentCell?.RowIndex == row.Index)
                {
                    dataGridView_CanBus.CancelEdit();
                    dataGridView_CanBus.CurrentCell = null;
                }
                if (!visible && manager?.Position == row.Index)
                {
                    // If no row matches at all, the row at the binding position is left visible
                    // rather than hidden.
                    if (dataGridView_CanBus.Rows.Cast<DataGridViewRow>().FirstOrDefault(Shown) is not { } shown) continue;
                    manager.Position = shown.Index;
                }
                row.Visible = visible;
            }
        }

        /// <summary>
        /// Replaces the DATA cell text with each byte drawn separately, so each byte can carry its
        /// own fade color. The hex form looks like "01-02-03-04 - 05-06"; the decimal form looks
        /// like "001 002 003 004   005". Cell background, borders and selection still come from the
        /// grid's own painting.
        /// </summary>
        void PaintReceiveBytes(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || dataGridView_CanBus.Columns[e.ColumnIndex].Name != "DATA")
                return;
            if (dataGridView_CanBus.Rows[e.RowIndex].DataBoundItem is not CanRxMessage frame || frame.RawBytes == null)
                return;

            // Paint the ordinary grid chrome first, then replace only the textual payload.
            e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            // Saving state lets the clip set below be undone even if drawing throws.
            var graphicsState = e.Graphics.Save();
            try
            {
                e.Graphics.SetClip(Rectangle.Intersect(e.CellBounds, e.ClipBounds));
                var font = e.CellStyle.Font ?? dataGridView_CanBus.Font;
                int x = e.CellBounds.Left + e.CellStyle.Padding.Left + 2;
                // Vertically centered in the area above the bottom padding, so the bytes stay on
                // the message line when a detail strip is open.
                int y = e.CellBounds.Top
                    + (e.CellBounds.Height - e.CellStyle.Padding.Bottom - font.Height) / 2;
                bool decimalBytes = frame.DataRenderType == CanBusDataType.RawDec;
                const TextFormatFlags byteTextFlags = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                    | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping;
                for (int i = 0; i < frame.RawBytes.Length; i++)
                {
                    // Every fourth byte starts a group with a wider separator.
                    string separator = i == 0 ? "" : decimalBytes
                        ? (i % 4 == 0 ? "   " : " ")
                        : (i % 4 == 0 ? " - " : "-");
                    // Separators use the selection color when selected, the cell color in high
                    // contrast, and black otherwise.
                    var separatorColor = selected ? e.CellStyle.SelectionForeColor
                        : SystemInformation.HighContrast ? e.CellStyle.ForeColor : Color.Black;
                    if (separator.Length > 0)
                    {
                        TextRenderer.DrawText(e.Graphics, separator, font, new Point(x, y), separatorColor, byteTextFlags);
                        x += TextRenderer.MeasureText(e.Graphics, separator, font, Size.Empty, byteTextFlags).Width;
                    }

                    // "D3" pads decimal to three digits and "X2" gives two uppercase hex digits,
                    // which keeps columns aligned in the monospace font.
                    string value = frame.RawBytes[i].ToString(decimalBytes ? "D3" : "X2");
                    // Byte fade colors apply only to unselected cells outside high contrast.
                    var color = selected || SystemInformation.HighContrast
                        ? separatorColor
                        : ByteAgeColors[frame.GetByteFadeLevel(i)];
                    TextRenderer.DrawText(e.Graphics, value, font, new Point(x, y), color, byteTextFlags);
                    x += TextRenderer.MeasureText(e.Graphics, value, font, Size.Empty, byteTextFlags).Width;
                }
            }
            finally
            {
                e.Graphics.Restore(graphicsState);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Fade palette from black to light gray; fade levels from messages and signals index it
        /// directly, so they must lie between 0 and 4.
        /// </summary>
        internal static readonly Color[] ByteAgeColors =
        [
            Color.Black, Color.FromArgb(40, 40, 40), Color.FromArgb(76, 76, 76),
            Color.FromArgb(112, 112, 112), Color.FromArgb(148, 148, 148)
        ];

        /// <summary>
        /// Pause state is the checked state of the pause button.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool IsReceiveDisplayPaused => toolStripButton1.Checked;

        /// <summary>
        /// Setting Checked raises CheckedChanged only on a real change, which then performs the
        /// pause or resume.
        /// </summary>
        public void SetDisplayPaused(bool paused) => toolStripButton1.Checked = paused;

        /// <summary>
        /// Pausing copies every live message into a new list via CreateSnapshot and binds that
        /// list; resuming rebinds the bus's live list and drops the snapshots. Both paths end with
        /// a refresh, so child grids are retagged to the newly bound frames.
        /// </summary>
        private void ReceivePause_CheckedChanged(object sender, EventArgs e)
        {
            // Wireshark-style pause: only *display* is frozen. Reception keeps running underneath.
            dataGridView_CanBus.CancelEdit();
            if (toolStripButton1.Checked)
            {
                pausedMessages = new CanRxMessages();
                if (dataGridView_CanBus.DataSource is CanRxMessages live)
                    foreach (var m in live) pausedMessages.Add(m.CreateSnapshot());
                dataGridView_CanBus.DataSource = pausedMessages;
                toolStripButton1.Text = "Resume";
                TabText = "CAN Receive (paused)";
            }
            else
            {
                if (canBus != null) dataGridView_CanBus.DataSource = canBus.CanMessages;
                pausedMessages = null;
                toolStripButton1.Text = "Pause";
                TabText = "CAN Receive";
            }
            RefreshReceiveDisplay();
        }

        /// <summary>
        /// InitializeComponent must come first, since later steps use the grid and toolstrip it
        /// creates.
        /// </summary>
        public CanReceiveDockableWindow()
        {
            InitializeComponent();
            Common.PikaIcons.Watch(this);
            InitializeSignalDetails();

            // Notes filter: text box plus clear button; changing the text re-filters the rows.
            toolStrip1.Items.Add(new ToolStripSeparator());
            toolStrip1.Items.Add(new ToolStripLabel("Search notes:"));
            toolStrip1.Items.Add(notesFilter);
            var clearNotes = new ToolStripButton("Clear filter")
            {
                Name = "clearNotesFilter",
                ToolTipText = "Clear the Notes filter and show all receive rows"
            };
            toolStrip1.Items.Add(clearNotes);
            // Every keystroke re-filters through a full refresh, which also re-lays out detail
            // grids for the rows that are now hidden or shown.
            notesFilter.TextChanged += (s, e) => RefreshReceiveDisplay();
            // Escape empties the box, which re-filters to show all rows.
            notesFilter.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    notesFilter.Clear();
                    e.SuppressKeyPress = true;
                }
            };
            clearNotes.Click += (s, e) =>
            {
                notesFilter.Clear();
                notesFilter.Focus();
            };

            // Custom byte painting for the DATA column.
            dataGridView_CanBus.CellPainting += PaintReceiveBytes;

            toolStripButton1.CheckOnClick = true;
            toolStripButton1.ToolTipText = "Pause receive display for byte inspection (CAN reception continues)";
            toolStripButton1.CheckedChanged += ReceivePause_CheckedChanged;
            dataGridView_CanBus.AllowUserToAddRows = false;
            dataGridView_CanBus.AllowUserToDeleteRows = false;
            // EditOnEnter opens an editor as soon as a cell is entered, which is what lets DATA
            // bytes be selected and copied.
            dataGridView_CanBus.EditMode = DataGridViewEditMode.EditOnEnter;
            // The DATA editor is read-only; it lets the bytes be selected and copied.
            dataGridView_CanBus.EditingControlShowing += (sender, e) =>
            {
                if (e.Control is TextBoxBase text)
                    text.ReadOnly = dataGridView_CanBus.CurrentCell != null
                        && dataGridView_CanBus.CurrentCell.OwningColumn.Name == "DATA";
            };
            dataGridView_CanBus.AutoGenerateColumns = false;
            // Monospace font keeps byte groups and ID columns aligned across rows.
            dataGridView_CanBus.DefaultCellStyle.Font = new Font("Courier New", 8);
            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "TIMESTAMP",
                HeaderText = "Time",
                DefaultCellStyle = { Format = "MM/dd/yyyy HH:mm:ss.fff" },
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 170,
                DataPropertyName = "TimeStamp"
            });
            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "DELTA",
                HeaderText = "Δ ms",
                DefaultCellStyle = { Format = "n0" },
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 50,
                DataPropertyName = "DeltaMS"
            });

            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "TXRX",
                HeaderText = "IO",
                ToolTipText = "Local Transmit (Tx) or Received (Rx)",
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 25,
                DataPropertyName = "TxRx"
            });
            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "CHANNELNUMBER",
                HeaderText = "C",
                ToolTipText = "Channel Number",
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 25,
                DataPropertyName = "ChannelNumber",
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }

            });

            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "MESSAGEID",
                HeaderText = "ID",
                ToolTipText = "Message ID follows Settings > CAN Settings > Number format; trailing x denotes an extended ID",
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 75,
                DataPropertyName = "MessageIdAsString"
            });

            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "DLC",
                HeaderText = "DLC",
                ToolTipText = "Total number of Bytes",
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 35,
                DataPropertyName = "ByteCount"
            });
            // ReceiveBytesCell keeps the editor out of the detail strip. DataAsString supplies the
            // editable text, while PaintReceiveBytes draws the displayed cell.
            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                CellTemplate = new ReceiveBytesCell(),
                Name = "DATA",
                HeaderText = "Data",
                ToolTipText = "Raw Data Bytes",
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 250,
                DataPropertyName = "DataAsString"
            });

            dataGridView_CanBus.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "NOTES",
                HeaderText = "Notes",
                SortMode = DataGridViewColumnSortMode.Automatic,
                Width = 150,
                DataPropertyName = "Notes"
            });

            // Enable double buffering on dataGridView_CanBus to improve rendering performance and reduce flicker.
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(this.dataGridView_CanBus, true, null);
        }





        /// <summary>
        /// Mirrors the button's check state onto the bus's EnableRecording flag.
        /// </summary>
        private void toolStripButton_EnableRecording_CheckStateChanged(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button.Checked)
                canBus.EnableRecording = true;
            else
                canBus.EnableRecording = false;
        }

        /// <summary>
        /// Swaps the grid between the recorded log and the live list; the binding events then
        /// schedule a re-layout of the detail grids.
        /// </summary>
        private void toolStripButton_ShowRecordedData_CheckStateChanged(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if (button.Checked)
                dataGridView_CanBus.DataSource = canBus.CanMessagesLog;
            else
                dataGridView_CanBus.DataSource = canBus.CanMessages;
        }

        private void toolStripButton_Clear_Click(object sender, EventArgs e)
        {
            // While paused, Clear empties the frozen snapshot; reception is unaffected.
            if (IsReceiveDisplayPaused) { pausedMessages?.Clear(); return; }
            canBus?.ClearCanLiveMessages();
        }

        /// <summary>
        /// Reloads the descriptor files of both channels.
        /// </summary>
        private void toolStripButton_RefreshCanDiscFiles_Click(object sender, EventArgs e)
        {
            canBus.Channel1CanBusDescriptorFile.ReloadLoadFile();
            canBus.Channel2CanBusDescriptorFile.ReloadLoadFile();
        }



        private void toolStripComboBox_DeltaUnit_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Wired to the refresh toolbar button; reloads the descriptor files of both channels.
        /// </summary>
        private void toolStripButton_RefreshCanDiscFiles_Click_1(object sender, EventArgs e)
        {
            this.CanBus.Channel1CanBusDescriptorFile.ReloadLoadFile();

            this.CanBus.Channel2CanBusDescriptorFile.ReloadLoadFile();
        }


        /// <summary>
        /// A left press on a column header turns double buffering off; MouseUp or MouseLeave turns
        /// it back on.
        /// </summary>
        private void dataGridView_CanBus_MouseDown(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hitTest = ((DataGridView)sender).HitTest(e.X, e.Y);
            if (e.Button == MouseButtons.Left && hitTest.ColumnIndex >= 0 && hitTest.RowIndex == -1)
            {
                // Avoid smearing the header into the grid while its label is being dragged.
                typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue((DataGridView)sender, false, null);
            }
        }

        private void dataGridView_CanBus_MouseUp(object sender, MouseEventArgs e)
        {
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue((DataGridView)sender, true, null);
        }

        private void dataGridView_CanBus_MouseLeave(object sender, EventArgs e)
        {
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue((DataGridView)sender, true, null);
        }

        /// <summary>
        /// Closing only hides the window, so the same instance, bus link and grid state remain for
        /// later showing.
        /// </summary>
        private void CanReceiveDockableWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Unhooks the bus events first, so the bus no longer holds references to this disposed
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && canBus != null)
            {
                canBus.MessageIDRenderTypeChanged -= CanBus_MessageIDRenderTypeChanged;
                canBus.DeltaTypeChanged -= CanBus_DeltaTypeChanged;
                canBus.DataRenderTypeChanged -= CanBus_DataRenderTypeChanged;
                canBus.DescriptorNotesChanged -= CanBus_DescriptorNotesChanged;
                canBus = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.DataGridView dataGridView_CanBus;
        private System.Windows.Forms.ToolStripButton toolStripButton_Clear;
        private System.Windows.Forms.ToolStripButton toolStripButton_RefreshCanDiscFiles;
        private System.Windows.Forms.ToolStripButton toolStripButton1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;

        /// <summary>
        /// Toolbar at the top and the grid at y 23, anchored on all sides so it grows with the
        /// window; extra toolbar items and columns are added by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CanReceiveDockableWindow));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_Clear = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton_RefreshCanDiscFiles = new System.Windows.Forms.ToolStripButton();
            this.dataGridView_CanBus = new System.Windows.Forms.DataGridView();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_CanBus)).BeginInit();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton1,
            this.toolStripButton_Clear,
            this.toolStripSeparator2,
            this.toolStripButton_RefreshCanDiscFiles});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(0);
            this.toolStrip1.Size = new System.Drawing.Size(1078, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton1.Text = "Pause";
            // 
            // toolStripButton_Clear
            // 
            this.toolStripButton_Clear.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton_Clear.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton_Clear.Image")));
            this.toolStripButton_Clear.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton_Clear.Name = "toolStripButton_Clear";
            this.toolStripButton_Clear.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton_Clear.Text = "Clear";
            this.toolStripButton_Clear.Click += new System.EventHandler(this.toolStripButton_Clear_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButton_RefreshCanDiscFiles
            // 
            this.toolStripButton_RefreshCanDiscFiles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton_RefreshCanDiscFiles.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton_RefreshCanDiscFiles.Image")));
            this.toolStripButton_RefreshCanDiscFiles.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton_RefreshCanDiscFiles.Name = "toolStripButton_RefreshCanDiscFiles";
            this.toolStripButton_RefreshCanDiscFiles.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton_RefreshCanDiscFiles.Text = "Refresh descriptors";
            this.toolStripButton_RefreshCanDiscFiles.Click += new System.EventHandler(this.toolStripButton_RefreshCanDiscFiles_Click_1);
            // 
            // dataGridView_CanBus
            // 
            this.dataGridView_CanBus.AllowUserToAddRows = false;
            this.dataGridView_CanBus.AllowUserToDeleteRows = false;
            this.dataGridView_CanBus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridView_CanBus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dataGridView_CanBus.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView_CanBus.Location = new System.Drawing.Point(0, 23);
            this.dataGridView_CanBus.Name = "dataGridView_CanBus";
            this.dataGridView_CanBus.Size = new System.Drawing.Size(1078, 312);
            this.dataGridView_CanBus.TabIndex = 46;
            this.dataGridView_CanBus.MouseDown += new System.Windows.Forms.MouseEventHandler(this.dataGridView_CanBus_MouseDown);
            this.dataGridView_CanBus.MouseLeave += new System.EventHandler(this.dataGridView_CanBus_MouseLeave);
            this.dataGridView_CanBus.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dataGridView_CanBus_MouseUp);
            // 
            // CanReceiveDockableWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1078, 335);
            this.Controls.Add(this.dataGridView_CanBus);
            this.Controls.Add(this.toolStrip1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CanReceiveDockableWindow";
            this.Text = "CAN Receive";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CanReceiveDockableWindow_FormClosing);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_CanBus)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// DATA column cell whose editor is confined to the message line above the detail strip.
        /// </summary>
        sealed class ReceiveBytesCell : DataGridViewTextBoxCell
        {
            public override void PositionEditingControl(bool setLocation, bool setSize, Rectangle cellBounds, Rectangle cellClip,
                DataGridViewCellStyle cellStyle, bool singleVerticalBorderAdded, bool singleHorizontalBorderAdded,
                bool isFirstDisplayedColumn, bool isFirstDisplayedRow)
            {
                // Reserve the signal detail grid's strip below the parent row instead of letting the editor paint
                // over it. Row heights use integer pixels, so compensating padding is applied to an independent clone.
                cellBounds.Height = Math.Max(1, cellBounds.Height - cellStyle.Padding.Bottom);
                cellClip.Intersect(cellBounds);
                var reservedStyle = cellStyle.Clone();
                // Bottom padding is zeroed on the clone, so the base class does not subtract it a
                // second time, and the grid's shared style is left untouched.
                reservedStyle.Padding = new Padding(cellStyle.Padding.Left, cellStyle.Padding.Top, cellStyle.Padding.Right, 0);
                base.PositionEditingControl(setLocation, setSize, cellBounds, cellClip, reservedStyle,
                    singleVerticalBorderAdded, singleHorizontalBorderAdded, isFirstDisplayedColumn, isFirstDisplayedRow);
            }
        }
    }
}
