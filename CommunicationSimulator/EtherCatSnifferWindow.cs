/*
 * A dockable window for a passive EtherCAT capture that shows recent frames and decoded process
 * signals. Capture code pushes frames through Append into a concurrent queue capped at 250
 * entries. A 250 ms UI timer drains that queue, asks the owner's callbacks for connection,
 * recording and signal state, and reports a status line only when it changes. Grid rows are built
 * only for the visible, unpaused tab. RetainSignals and BeginCapture let the owner keep the last
 * signals after a disconnect or clear everything for a new capture.
 */
using System.Runtime.Versioning;
using System.Collections.Concurrent;
namespace CommunicationSimulator;

internal sealed class EtherCatSnifferWindow:WeifenLuo.WinFormsUI.Docking.DockContent
{
    /// <summary>
    /// queued tracks how many frames sit in pending: it is incremented before each enqueue and
    /// decremented after each dequeue, so the cap can be checked without counting the queue.
    /// </summary>
    private readonly ConcurrentQueue<EtherCatCommunication.CaptureFrame>pending=new();
    /// <summary>
    /// A Forms timer, so Tick runs on the UI thread and can touch the grids directly.
    /// </summary>
    private int queued;readonly System.Windows.Forms.Timer poll=new(){Interval=250};
    private readonly System.Windows.Forms.DataGridView frames=Grid(),signals=Grid();
        /// <summary>
        /// stateSummary holds the last reported status so repeats are suppressed; captureActive,
        /// set on each tick, decides whether signal rows get the stale marker.
        /// </summary>
        internal System.Action<string>? StatusMessage;string? stateSummary;bool captureActive;
    private readonly System.Windows.Forms.ToolTip tips=new();private readonly System.Windows.Forms.ToolStripButton pauseView=new("Pause view"){CheckOnClick=true,ToolTipText="Freeze the visible frames and decoded values for browsing. Passive capture, decoding and recording continue; uncheck to show current values."};
        /// <summary>
        /// signalRows maps each MappingId to its grid row so refreshes update cells in place
        /// instead of rebuilding the grid.
        /// </summary>
        private readonly Dictionary<string,System.Windows.Forms.DataGridViewRow>signalRows=new(StringComparer.Ordinal);EtherCatCommunication.LiveProcessSignal[]retainedSignals=Array.Empty<EtherCatCommunication.LiveProcessSignal>();
    private static System.Windows.Forms.DataGridView Grid()=>new(){Dock=System.Windows.Forms.DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill};
        /// <summary>
        /// The window never holds capture state itself; it reads and drives it through these
        /// owner-supplied callbacks.
        /// </summary>
        internal EtherCatSnifferWindow(Action connect,Action disconnect,Action<bool>record,Func<bool>recording,Func<bool>connected,Func<EtherCatCommunication.LiveProcessSignal[]>snapshot,Func<string>folder,Action<string>saveFolder,Action chart,Action openRecordingFolder)
    {
        Common.PikaIcons.Watch(this);
        Text=TabText="EtherCAT Sniffer";HideOnClose=true;
                var logging=new System.Windows.Forms.ToolStripButton("Record sessions",CommunicationSimulator.Properties.Resources.RecordSmall){CheckOnClick=true,ToolTipText="Record raw EtherCAT frames and INIT session segments using Message Window recording."};
                var openLogFolder=new System.Windows.Forms.ToolStripButton("Open Log File Folder",CommunicationSimulator.Properties.Resources.gotofolder){DisplayStyle=System.Windows.Forms.ToolStripItemDisplayStyle.Image,ImageTransparentColor=System.Drawing.Color.Magenta,ToolTipText="Open Log File Folder"};
                openLogFolder.Click+=(_,_)=>openRecordingFolder();
                var plot=new System.Windows.Forms.ToolStripButton("Strip Chart / replay",CommunicationSimulator.Properties.Resources.StripChart){DisplayStyle=System.Windows.Forms.ToolStripItemDisplayStyle.Image,ToolTipText="Open Strip Chart to plot live EtherCAT signals or load a recorded PCAP."};
                logging.DisplayStyle=pauseView.DisplayStyle=plot.DisplayStyle=System.Windows.Forms.ToolStripItemDisplayStyle.Image;pauseView.Image=CreatePauseIcon();
                var toolbar=new System.Windows.Forms.ToolStrip{GripStyle=System.Windows.Forms.ToolStripGripStyle.Hidden};toolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[]{logging,pauseView,plot,openLogFolder});
                foreach(var c in new[]{"Sequence","Capture UTC","ET2000 ns","Port","Bytes","Datagrams","Evidence"})frames.Columns.Add(c,c);
        foreach(var c in new[]{"Device / channel","Object","Raw value","Sample UTC","Mapping"})signals.Columns.Add(c,c);
        foreach(System.Windows.Forms.DataGridViewColumn column in signals.Columns)column.SortMode=System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
        var tabs=new System.Windows.Forms.TabControl{Dock=System.Windows.Forms.DockStyle.Fill};
        var framePage=new System.Windows.Forms.TabPage("Recent frames");var signalPage=new System.Windows.Forms.TabPage("Decoded signals");
        framePage.Controls.Add(frames);signalPage.Controls.Add(signals);tabs.TabPages.AddRange(new[]{framePage,signalPage});
        Controls.Add(tabs);Controls.Add(toolbar);tips.SetToolTip(frames,"Recent captured frame timing and integrity. Raw recordings retain all frames independently of this bounded display.");
        tips.SetToolTip(signals,"Browse live ESI and CoE decoded signals without losing scroll or selection. Pause view freezes values; Disconnect retains the last captured values as stale. A new capture or simulator file clears them.");
        // CheckOnClick has already toggled Checked when Click fires, so record receives the new
        // state.
        logging.Click+=(_,_)=>record(logging.Checked);plot.Click+=(_,_)=>chart();
        poll.Tick+=(_,_)=>
        {
            // Stopping the timer keeps a slow tick from overlapping the next; the finally block
            // restarts it unless the window is being disposed.
            poll.Stop();
            try
            {
                // The record button is resynced each tick, so recording toggled elsewhere shows
                // here too.
                var isConnected=connected();captureActive=isConnected;logging.Checked=recording();
                // A snapshot is taken only while connected; after a disconnect the last one stays
                // and is labelled stale.
                if(isConnected)retainedSignals=snapshot().Take(2048).ToArray();
                // For example, connected with recording off and no signals gives "Passive capture
                // active | Recording off | 0 decoded signals | Waiting for initialization/mapping
                // evidence.".
                var summary=(isConnected?"Passive capture active":"Disconnected")+" | "+(recording()?"Recording enabled":"Recording off")+(pauseView.Checked?" | View paused":"")+(!isConnected&&retainedSignals.Length>0?" | Last captured values (stale)":"")+" | "+retainedSignals.Length+" decoded signals"+(isConnected&&retainedSignals.Length==0?" | Waiting for initialization/mapping evidence.":"");if(summary!=stateSummary){stateSummary=summary;StatusMessage?.Invoke("EtherCAT sniffer: "+summary);}
                // Frames are dequeued even when no rows are built, so a paused or hidden view
                // discards them and the 250-frame cap keeps admitting new ones. A missing hardware
                // time shows "PC timestamp", and the Evidence column prefers the frame's error
                // text.
                var rows=new List<System.Windows.Forms.DataGridViewRow>(250);const int maxUiFrames=250;var materialize=!pauseView.Checked&&Visible&&!IsHidden&&tabs.SelectedTab==framePage;var uiLimit=Math.Min(maxUiFrames,Volatile.Read(ref queued));while(uiLimit-->0&&pending.TryDequeue(out var frame)){Interlocked.Decrement(ref queued);if(materialize){var row=new System.Windows.Forms.DataGridViewRow();row.CreateCells(frames,frame.Sequence,frame.CaptureUtc.ToString("O"),frame.HardwareNanoseconds?.ToString()??"PC timestamp",frame.ProbePort?.ToString()??"",frame.Raw.Length,frame.Datagrams.Count,frame.Error??(frame.IsValid?"Valid":"Probe integrity error"));rows.Add(row);} }
                // The grid is replaced by the latest batch rather than appended to; with no new
                // frames the previous rows stay.
                if(rows.Count>0){frames.Rows.Clear();frames.Rows.AddRange(rows.ToArray());}
                if(!pauseView.Checked&&Visible&&!IsHidden&&tabs.SelectedTab==signalPage)RefreshSignalRows();
            }
            finally{if(!IsDisposed&&!Disposing)poll.Start();}
        };poll.Start();FormClosing+=(_,e)=>{if(e.CloseReason==System.Windows.Forms.CloseReason.UserClosing){e.Cancel=true;Hide();}};
        }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke.
    /// </summary>
    internal void RetainSignals(EtherCatCommunication.LiveProcessSignal[]snapshot)
    {
        if(IsDisposed||Disposing)return;
        if(InvokeRequired){BeginInvoke(()=>RetainSignals(snapshot));return;}
        retainedSignals=snapshot.Take(2048).ToArray();
    }

    /// <summary>
    /// Touches the grids, so it must run on the UI thread. Draining adjusts queued for each frame
    /// so the counter matches the emptied queue.
    /// </summary>
    internal void BeginCapture()
    {
        retainedSignals=Array.Empty<EtherCatCommunication.LiveProcessSignal>();
        pauseView.Checked=false;signalRows.Clear();signals.Rows.Clear();frames.Rows.Clear();
        while(pending.TryDequeue(out _))Interlocked.Decrement(ref queued);
    }

    private void RefreshSignalRows()
    {
        // Captures the key of the top visible row and the horizontal offset so they can be
        // restored after rows are removed or added.
        var first=signals.FirstDisplayedScrollingRowIndex;if(first>=signals.Rows.Count)first=-1;/* Mono: 0 on an empty grid */var selectedKey=first>=0?signals.Rows[first].Tag as string:null;var horizontal=signals.HorizontalScrollingOffset;
        var active=new HashSet<string>(retainedSignals.Select(s=>s.Signal.MappingId),StringComparer.Ordinal);
        // Rows whose mapping is absent from the latest snapshot are removed.
        foreach(var stale in signalRows.Keys.Where(k=>!active.Contains(k)).ToArray()){signals.Rows.Remove(signalRows[stale]);signalRows.Remove(stale);}
        foreach(var signal in retainedSignals)
        {
            // Object index 0x6000 with subindex 1 formats as "0x6000:01".
            var key=signal.Signal.MappingId;var values=new object[]{signal.Signal.ShortName,$"0x{signal.Signal.ObjectIndex:X4}:{signal.Signal.SubIndex:X2}",signal.LastSample.RawValue,signal.LastSample.CaptureUtc.ToString("O"),key+(captureActive?"":" [stale]")};
            if(!signalRows.TryGetValue(key,out var row))
            {
                // The key tag lets the scroll restore find this row again after others move.
                var index=signals.Rows.Add(values);row=signals.Rows[index];row.Tag=key;signalRows.Add(key,row);
        }
            else for(var i=0;i<values.Length;i++)if(!object.Equals(row.Cells[i].Value,values[i]))row.Cells[i].Value=values[i];
        }
        if(first>=0&&signals.Rows.Count>0)
        {
            // Scrolls back to the same signal at its new index, or else clamps the old index; a
            // top row of 10 in a grid now holding 8 rows becomes 7.
            var target=selectedKey!=null&&signalRows.TryGetValue(selectedKey,out var selected)?selected.Index:Math.Min(first,signals.Rows.Count-1);
            // Assigning only on change avoids needless scroll jumps.
            if(signals.FirstDisplayedScrollingRowIndex!=target)signals.FirstDisplayedScrollingRowIndex=target;
        }
        if(signals.HorizontalScrollingOffset!=horizontal)signals.HorizontalScrollingOffset=horizontal;
    }

    internal void Append(EtherCatCommunication.CaptureFrame frame)
    {
        // The increment reserves a slot atomically, so several producers share the cap; the 251st
        // concurrent frame is undone and dropped.
        if(Interlocked.Increment(ref queued)<=250)pending.Enqueue(frame);else Interlocked.Decrement(ref queued);
    }

    private static System.Drawing.Bitmap CreatePauseIcon()=>Common.PikaIcons.Create("pause",16);

    /// <summary>
    /// The timer is disposed first so no tick runs during teardown.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){poll.Dispose();tips.Dispose();var pauseIcon=pauseView.Image;pauseView.Dispose();pauseIcon?.Dispose();/* Mono: off the toolbar before its image goes */}base.Dispose(disposing);}
}
