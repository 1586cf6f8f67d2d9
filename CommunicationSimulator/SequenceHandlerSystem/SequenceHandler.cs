/*
 * Runs a user-built sequence one line per tick of a multimedia timer; each tick stops the timer,
 * so the step itself decides whether the next tick comes and after what delay. A step sends a
 * message through SendMessageEvent, waits, changes MessageHandler variables, jumps on a
 * comparison, prints, or arms a timeout for a match line. ReceivedMessage tests the current match
 * line against incoming packet text and, on a hit, moves currentLineIndex and restarts the timer.
 * The builder window gets deep clones of the sequence list, and its grid rows are coloured to show
 * progress. currentLineIndex, waitingOnMatch and sequenceStopped are shared by the timer path and
 * the receive path.
 */
using System;
using System.Linq;

namespace SequenceHandlerSystem
{
    #region using

    using Common;
    using Common_DataTypes;
    using MessageHandlerSystem;
    using Multimedia;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Text.RegularExpressions;
    using System.Timers;
    using System.Windows.Forms;
    using static CommunicationsHandlerSystem.CommunicationsHandler;
    using Timer = System.Timers.Timer;

    #endregion using

    /// <summary>
    /// Holds the sequences and the current selection, owns the step timer, and turns the builder
    /// window's Play, Stop, select and apply events into execution of the selected sequence's
    /// lines.
    /// </summary>
    public class SequenceHandler
    {
        /// <summary>
        /// When true, the next assignment to Sequences does not push a clone back to the builder
        /// window, and that assignment resets the flag to false. It is set just before taking the
        /// window's own edited list, so that copy is not sent straight back to the window.
        /// </summary>
        public bool LiveUpdate = false;

        /// <summary>
        /// Anonymous snapshot of the selected index, the current line, whether a match line is
        /// waiting, and the timer's running flag. A new object is built on each read, so it does
        /// not follow later changes.
        /// </summary>
        public object DiagnosticState
        {
            get { return new { mSelectedSeqIndex, currentLineIndex, waitingOnMatch, seqTimer.IsRunning }; }
        }

        /// <summary>
        /// Range check against Sequences.Count before the window handler indexes the list. For
        /// example, index 3 with two sequences throws ArgumentOutOfRangeException instead of
        /// starting anything.
        /// </summary>
        public void StartSequence(int index)
        {
            if (index < 0 || index >= Sequences.Count) 
                throw new ArgumentOutOfRangeException(nameof(index));
            SequenceBuilderDockableWindow_StartSequence(index);
        }

        /// <summary>
        /// The handler ignores the index passed to it and works only from currentLineIndex and
        /// waitingOnMatch, so this stops whatever run is in progress.
        /// </summary>
        public void StopSequence()
        {
            SequenceBuilderDockableWindow_StopSequence(mSelectedSeqIndex);
        }

        // Define the delegate type so we can explicitly name this delegate signature
        // This can then be used by other classes that need to subscribe to the event
        public delegate void SendMesssageEventHandler(byte[] message, bool includeTerminators);

        // Define the delegate type so we can explicitly name this delegate signature
        // This can then be used by other classes that need to subscribe to the event
        public delegate void SequenceTableUpdatedEventArgs(object sender);

        // Raised when the sequence builder applies its changes
        public event SequenceTableUpdatedEventArgs ChangesApplied;

        #region props

        /// <summary>
        /// The sequence that is executing, indexed by currentLineIndex. It is set by the Sequences
        /// and SelectedSeqIndex setters and by the window's select and start events, always to an
        /// element of mSequences.
        /// </summary>
        private Sequence mSequence; //will return the current seq based on index

        private Sequence Sequence
        {
            get { return mSequence; }
            set { mSequence = value; }
        }

        private Sequences mSequences;

        /// <summary>
        /// Replacing the list keeps three things in step: the list is never empty, the builder
        /// window exists and holds its own deep clone, and the selected index is clamped into range
        /// before Sequence is re-pointed.
        /// </summary>
        public Sequences Sequences
        {
            get => mSequences;

            set
            {
                mSequences = value;

                // An empty list gets one default Sequence, so the clamp below always has an
                // element 0 to land on.
                if (mSequences.Count == 0) mSequences.Add(new Sequence());

                    // The window is created on first use; its property setter wires the four
                    // window events to this handler.
                    if (mSequenceBuilderDockableWindow == null)
                    {
                        SequenceBuilderDockableWindow = new SequenceBuilderDockableWindow();
                    }

                // LiveUpdate true means the list came from the window itself, so nothing is cloned
                // back. The flag is consumed here, so the next assignment pushes to the window
                // again.
                if (!LiveUpdate)
                {
                    mSequenceBuilderDockableWindow.Sequences = mSequences.DeepClone(); // update the SB dockable window
                }
                else
                {
                    LiveUpdate = false;
                }

                // Keeps the index within 0..Count-1; for example, index 5 with three sequences
                // becomes 2. Count is at least 1 here because of the empty-list guard above.
                mSelectedSeqIndex = Math.Max(0, Math.Min(mSelectedSeqIndex, mSequences.Count - 1)); // won’t go below 0
                Sequence = mSequences[mSelectedSeqIndex]; // update the currently selected sequence
            }
        }

        private int mSelectedSeqIndex;

        /// <summary>
        /// Stores the value without a range check and mirrors it to the builder window. Sequence is
        /// re-pointed only when the index falls inside the list; an out-of-range value is kept, but
        /// the previous Sequence stays current.
        /// </summary>
        public int SelectedSeqIndex
        {
            get => mSelectedSeqIndex;
            set
            {
                mSelectedSeqIndex = value;

                // The window is created on demand here as well, because the mirror assignment just
                // below dereferences it.
                if (mSequenceBuilderDockableWindow == null)
                {
                    SequenceBuilderDockableWindow = new SequenceBuilderDockableWindow();
                }
                mSequenceBuilderDockableWindow.SelectedSeqIndex = mSelectedSeqIndex;   

                if (mSequences != null
                    && mSelectedSeqIndex >= 0
                    && mSelectedSeqIndex < mSequences.Count)
                {
                    Sequence = mSequences[mSelectedSeqIndex]; // update the currently selected sequence
                }
            }
        }

        /// <summary>
        /// Builder window whose control named dataGridView is recoloured row by row to show
        /// progress. Row indexes are taken directly from line indexes of the current Sequence.
        /// </summary>
        private SequenceBuilderDockableWindow mSequenceBuilderDockableWindow;

        // Raised whenever a sequence line sends a message
        public event SendMesssageEventHandler SendMessageEvent;

        /// <summary>
        /// Variable store read and written by assign, increment, decrement, compare and
        /// regex-capture lines. It is dereferenced without a null check, so it must be set before
        /// any such line runs.
        /// </summary>
        private MessageHandler mMessageHandler;

        public MessageHandler MessageHandler
        {
            get => mMessageHandler;
            set => mMessageHandler = value;
        }

        private CommunicationSimulatorSettings mCommunicationSimulatorSettings;

        /// <summary>
        /// Supplies Bracket_DataType for token expansion in send, assign and compare lines, and is
        /// read with no null check when those lines run.
        /// </summary>
        public CommunicationSimulatorSettings CommunicationSimulatorSettings
        {
            get => mCommunicationSimulatorSettings;
            set => mCommunicationSimulatorSettings = value;
        }

        /// <summary>
        /// Each assignment adds the four event subscriptions to the new window; none are removed
        /// from a window assigned earlier.
        /// </summary>
        public SequenceBuilderDockableWindow SequenceBuilderDockableWindow
        {
            get => mSequenceBuilderDockableWindow;
            set
            {
                mSequenceBuilderDockableWindow = value;

                mSequenceBuilderDockableWindow.StartSequence += SequenceBuilderDockableWindow_StartSequence;
                mSequenceBuilderDockableWindow.StopSequence += SequenceBuilderDockableWindow_StopSequence;
                mSequenceBuilderDockableWindow.SequenceSelected +=
                    MSequenceBuilderDockableWindow_SequenceSelected;
                mSequenceBuilderDockableWindow.ChangesApplied +=
                    MSequenceBuilderDockableWindow_ChangesApplied;
            }
        }

        #endregion props

        /// <summary>
        /// First raises this class's own ChangesApplied for its subscribers, then takes a deep
        /// clone of the window's list. LiveUpdate is set just before the Sequences assignment so
        /// the setter does not clone the same list back into the window.
        /// </summary>
        private void MSequenceBuilderDockableWindow_ChangesApplied(object sender)
        {
            ChangesApplied?.Invoke(this);

            LiveUpdate = true;
            // The setter also re-clamps the selected index and re-points Sequence. A run in
            // progress therefore carries on with the new copy from the same currentLineIndex,
            // because each tick reads Sequence afresh.
            Sequences = mSequenceBuilderDockableWindow.Sequences.DeepClone();
        }

        /// <summary>
        /// Only indexes up to Count-1 are taken; for example, with three sequences index 3 is
        /// ignored and the selection stays as it was. The field is written instead of
        /// SelectedSeqIndex, so the selection is not pushed back to the window that raised it.
        /// </summary>
        private void MSequenceBuilderDockableWindow_SequenceSelected(int index)
        {
            if (index <= Sequences.Count - 1)
            {
                Sequence = Sequences[index];
                mSelectedSeqIndex = index;
            }
        }

        /// <summary>
        /// Builds a log prefix of the local date, the time to milliseconds and the nickname,
        /// followed by a separator. For nickname Sequence it has the form "yyyy-MM-dd HH:mm:ss.fff
        /// Sequence :&gt; ".
        /// </summary>
        private string GenerateMessageHeader(string Nickname)
        {
            string retVal = "";

            // add date time and source id
            DateTime currentTime = System.DateTime.Now;
            string formattedDate = currentTime.ToString("yyyy-MM-dd");
            retVal += formattedDate + " ";

            string formattedTime = currentTime.ToString("HH:mm:ss.fff");
            retVal += formattedTime + " ";
            retVal += Nickname;

            // Trimming removes the space left after the time when Nickname is empty, so the
            // separator then follows the time with one space.
            if (retVal.Trim().Length == 0) return retVal.Trim();
            return retVal.Trim() + " :> ";
        }

        #region var

        /// <summary>
        /// Drives execution. Each step sets Period to the delay wanted before the next step and
        /// then calls Start; the Tick handler stops the timer again, so in periodic mode it still
        /// acts as a one-shot per Start.
        /// </summary>
        private Multimedia.Timer seqTimer = new Multimedia.Timer();

        /// <summary>
        /// True while a match-type line has armed its timeout. The next tick on that line is then
        /// handled as a timeout rather than as a fresh arming; other steps, hits, stops and starts
        /// clear it.
        /// </summary>
        private bool waitingOnMatch = false;

        // set by Stop (and before the first Play): received messages no longer step the sequence
        private bool sequenceStopped = true;

        #endregion var

        /// <summary>
        /// Starts with one empty sequence named New Sequence and sets the timer to 1 ms periodic
        /// ticks at 1 ms resolution, without starting it.
        /// </summary>
        public SequenceHandler()
        {
            Sequence = new Sequence() {Name = "New Sequence", SequenceLines = new SequenceLines()};

            Sequences ls = new Sequences();
            ls.Add(Sequence);
            // Going through the setter rather than the field creates and wires the builder window
            // and sends it a clone. Sequence is then re-pointed to ls[0], the same object added
            // above.
            Sequences = ls;
            seqTimer.Mode = TimerMode.Periodic;
            seqTimer.Period = 1;
            seqTimer.Resolution = 1;
            // The tick handler is attached only here; later Start and Stop calls only switch the
            // timer on and off.
            seqTimer.Tick += SeqTimer_Tick;
        }

        /// <summary>
        /// Stops the timer before running the step, so periodic ticks do not keep arriving. The
        /// step then chooses whether to Start the timer again and with what Period.
        /// </summary>
        private void SeqTimer_Tick(object sender, EventArgs e)
        {
            seqTimer.Stop();
            // The ElapsedEventArgs argument is passed as null; the step does not read it.
            SeqTimer_Elapsed_ProcessNextStep(sender, null);
        }

        private void SequenceBuilderDockableWindow_StartSequence(int index)
        {
            Sequence = Sequences[index];
            // Writes the field rather than the property, so the window is not told about a
            // selection it has just made.
            mSelectedSeqIndex = index;

            PrintToMessageWindow("START OF SEQUENCE");
            // A run already in progress is halted before its state is reset below, so its pending
            // tick cannot step the new run.
            seqTimer.Stop();

            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).ClearSelection();
            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).CurrentCell = null;

            // Stop is enabled and Play disabled for the run; each end path in the step processor
            // reverses both.
            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                SequenceBuilderDockableWindow.StopButton, true);

            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                SequenceBuilderDockableWindow.PlayButton, false);

            // Clears colours left by an earlier run, such as a green end row or a pink stop row.
            foreach (DataGridViewRow row in ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows)
            {
                row.DefaultCellStyle.BackColor = Color.White;
            }

            // State is reset after the UI work. Clearing sequenceStopped lets ReceivedMessage
            // evaluate packets again.
            currentLineIndex = 0;
            waitingOnMatch = false;
            sequenceStopped = false;
            seqTimer.Period = 1;
            seqTimer.Start();
        }

        /// <summary>
        /// Handles a user stop: it flags the run stopped so that incoming packets are ignored,
        /// halts the timer, and marks the row where execution stood in pink.
        /// </summary>
        private void SequenceBuilderDockableWindow_StopSequence(int index)
        {
            PrintToMessageWindow("STOP OF SEQUENCE - User Request");
            sequenceStopped = true;
            seqTimer.Stop();
            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).ClearSelection();
            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).CurrentCell = null;

            foreach (DataGridViewRow row in ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows)
            {
                row.DefaultCellStyle.BackColor = Color.White;
            }

            // After an action line currentLineIndex already points past that line, so the last
            // executed row, index-1, is marked. While a match line waits, or before any line has
            // advanced, the current row is marked. For example, stopping after index 2 has sent
            // and moved to 3 marks row 2; stopping while index 4 waits marks row 4.
            if (currentLineIndex > 0 & waitingOnMatch == false)
            {
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                    .DefaultCellStyle
                    .BackColor = Color.LightPink;
            }
            else if (currentLineIndex == 0 | waitingOnMatch)
            {
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex].DefaultCellStyle
                    .BackColor = Color.LightPink;
            }

            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                SequenceBuilderDockableWindow.StopButton, false);

            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                SequenceBuilderDockableWindow.PlayButton, true);

            // Cleared only after the colour choice above has read it.
            waitingOnMatch = false;
            // Period goes back to 1 ms but the timer is not started; only Play restarts execution.
            seqTimer.Period = 1;
        }

        /// <summary>
        /// Used for send, assign and compare lines, which have no packet to draw on.
        /// ReplaceAllTokensInString below runs the same three helpers with brackets last instead of
        /// first, so the two can give different text when one replacement produces another kind of
        /// token.
        /// </summary>
        public String ReplaceMostTokensInString(string message, BracketDataType bdt)
        {
            // replace tokens with bracket settings first so other token replacements can operate on replaced bracket values.
            message = Utilities.ReplaceBracketsInString(message, bdt);

            //  Replace Mappings in the command
            message = Utilities.ReplaceVariablesNameWithValues(message);

            message = Utilities.ReplaceSpecialCommandsInString(message);

            // all tokens that don't rely on a received packet
            return message;
        }

        /// <summary>
        /// Zero-based index of the line to run next, or of the match line being waited on. Jump
        /// targets are one-based, so target N sets it to N-1; for example, IfPassGoto "5" gives
        /// index 4.
        /// </summary>
        private int currentLineIndex = 0;

        /// <summary>
        /// Runs the line at currentLineIndex; within this class only the timer tick calls it. Each
        /// branch ends in one of three ways: it sets Period and starts the timer for the next line,
        /// it leaves a match line waiting for ReceivedMessage, or it ends the run by re-enabling
        /// Play, disabling Stop and colouring a row.
        /// </summary>
        private void SeqTimer_Elapsed_ProcessNextStep(Object sender, ElapsedEventArgs e)
        {
            // An empty sequence ends at once with Play re-enabled; the tick has already stopped
            // the timer.
            if (Sequence.SequenceLines.Count == 0)
            {
                PrintToMessageWindow("SEQUENCE EMPTY - No rows to execute!");
                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.StopButton, false);

                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.PlayButton, true);

                return;
            }

            // A negative index, such as one produced by a jump target of 0 or less, is raised to 0
            // here, so that jump restarts at the first line.
            if (currentLineIndex < 0) currentLineIndex = 0;
            // Each path that starts the timer first checks the index against Count, so the index
            // read here is below Count.
            SequenceLine l = Sequence.SequenceLines[currentLineIndex];

            // Repaints every row white and then the current row light blue, so only the active
            // line is highlighted. The grid must have at least as many rows as the sequence has
            // lines.
            for (int i = 0; i < Sequence.SequenceLines.Count; i++)
            {
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[i].DefaultCellStyle
                    .BackColor = Color.White;
            }

            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex]
                .DefaultCellStyle.BackColor = Color.LightBlue;

            // if mode 0 Send: , send packet
            if (l.Mode == SequenceLineMode.SendMessage)
            {
                // Tokens are expanded at send time, so variables set by earlier lines already
                // appear in the text.
                string messageToSend = ReplaceMostTokensInString(l.Command, CommunicationSimulatorSettings.Bracket_DataType);

                // The expanded text becomes bytes through Utilities.StringToByteArray, and true
                // asks the subscribers to add terminators. With no subscriber, the line is still
                // counted as done.
                if (SendMessageEvent != null) SendMessageEvent(Utilities.StringToByteArray(messageToSend), true);
                seqTimer.Period = 1; // 1 ms
                waitingOnMatch = false;
                currentLineIndex++;

                if (currentLineIndex < Sequence.SequenceLines.Count) //  if sequence not done run the rest of the script
                {
                    seqTimer.Start(); //  run next line
                }
                else // if you get here the script went to the end
                {
                    // currentLineIndex is already one past the last line, so the number printed
                    // equals the one-based number of the line just sent, and row index-1 is the
                    // one coloured green.
                    PrintToMessageWindow("END OF SEQUENCE @ Line: " + currentLineIndex);
                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                        SequenceBuilderDockableWindow.StopButton, false);

                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                        SequenceBuilderDockableWindow.PlayButton, true);

                    ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                        .DefaultCellStyle
                        .BackColor = Color.LightGreen;
                }
            }
            // if mode 1 is Wait:, sleep for the number of milliseconds before processing the next sequence line
            else if (l.Mode == SequenceLineMode.Wait)
            {
                // The delay defaults to 1000 ms when Command is not an integer; for example, "250"
                // waits 250 ms and "abc" waits 1000 ms.
                int delay_time_ms = 1000;
                if (Int32.TryParse(l.Command, out int sleep_time_ms)) delay_time_ms = sleep_time_ms;
                seqTimer.Period = delay_time_ms; // x ms
                waitingOnMatch = false;
                currentLineIndex++;

                if (currentLineIndex < Sequence.SequenceLines.Count) //  if sequence not done run the rest of the script
                {
                    // The delay applies before the next line runs. The printed number is the next
                    // line's index, which is the one-based number of the wait line itself; a wait
                    // at index 1 prints Line: 2.
                    PrintToMessageWindow("SLEEP for " + delay_time_ms + "ms @ Line: " + currentLineIndex);
                    seqTimer.Start(); //  run next line
                }
                else // if you get here the script went to the end
                {
                    // A wait on the final line ends the run at once; its delay is not applied,
                    // because the timer is not started again.
                    PrintToMessageWindow("END OF SEQUENCE @ Line: " + (currentLineIndex + 1));
                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                        SequenceBuilderDockableWindow.StopButton, false);

                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                        SequenceBuilderDockableWindow.PlayButton, true);
                    ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                        .DefaultCellStyle
                        .BackColor = Color.LightGreen;
                }
            }
            // if mode 10 is AssignVariable:, Assign the right-hand value to the left-hand variable
            else if (l.Mode == SequenceLineMode.AssignVariable)
            {
                // The right-hand side in Arguments is expanded first, so what gets stored is the
                // expanded text of any tokens or variables it contains.
                string expansionVal = ReplaceMostTokensInString(l.Arguments, CommunicationSimulatorSettings.Bracket_DataType);

                // The trimmed Command is the variable name, and the value is stored as a string.
                MessageHandler.SetVariableValue(l.Command.Trim(), expansionVal);

                waitingOnMatch = false;
                seqTimer.Period = 1;
                currentLineIndex++;
                // If this was the last line, the run ends without a log line: Play is re-enabled
                // and the row turns green.
                if (currentLineIndex < Sequence.SequenceLines.Count)
                {
                    seqTimer.Start();
                    return;
                }
                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.StopButton, false);

                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.PlayButton, true);
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                    .DefaultCellStyle
                    .BackColor = Color.LightGreen;
            }
            // if mode 11 is IncrementVariable:, increment the left-hand variable by 1
            else if (l.Mode == SequenceLineMode.IncrementVariable)
            {
                // An empty value is treated as unset and first stored as "0", so incrementing a
                // variable that does not exist yet gives 1.
                string expansionVal = MessageHandler.GetVariableValue(l.Command.Trim()); // get the variable

                if(expansionVal == "")
                {
                    MessageHandler.SetVariableValue(l.Command.Trim(), "0");
                    expansionVal = MessageHandler.GetVariableValue(l.Command.Trim());
                }

                // Text that is not an integer, such as "abc", is left unchanged and the line still
                // advances. At Int32.MaxValue the addition wraps to Int32.MinValue in C#'s default
                // unchecked context.
                if (int.TryParse(expansionVal, out int left_int))
                {
                    left_int = left_int + 1;
                    MessageHandler.SetVariableValue(l.Command.Trim(), left_int.ToString());
                }

                waitingOnMatch = false;
                seqTimer.Period = 1;
                currentLineIndex++;
                if (currentLineIndex < Sequence.SequenceLines.Count)
                {
                    seqTimer.Start();
                    return;
                }
                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.StopButton, false);

                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.PlayButton, true);
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                    .DefaultCellStyle
                    .BackColor = Color.LightGreen;
            }
            // if mode 12 is DecrementVariable:, decrement the left-hand variable by 1
            else if (l.Mode == SequenceLineMode.DecrementVariable)
            {
                // Same rules as increment: an empty value becomes "0" first, so decrementing a new
                // variable gives -1, and text that is not an integer is left alone.
                string expansionVal = MessageHandler.GetVariableValue(l.Command.Trim()); // get the variable

                if (expansionVal == "")
                {
                    MessageHandler.SetVariableValue(l.Command.Trim(), "0");
                    expansionVal = MessageHandler.GetVariableValue(l.Command.Trim());
                }
                if (int.TryParse(expansionVal, out int left_int))
                {
                    left_int = left_int - 1;
                    MessageHandler.SetVariableValue(l.Command.Trim(), left_int.ToString());
                }

                waitingOnMatch = false;
                seqTimer.Period = 1;
                currentLineIndex++;
                if (currentLineIndex < Sequence.SequenceLines.Count)
                {
                    seqTimer.Start();
                    return;
                }

                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.StopButton, false);

                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.PlayButton, true);
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                    .DefaultCellStyle
                    .BackColor = Color.LightGreen;
            } // if mode 7 is GOTOIfGreaterThan, check lhs > rhs and jump if true
            else if (l.Mode == SequenceLineMode.GOTOIfGreaterThan)
            {
                // The left side is passed to GetVariableValue by name, while the right side goes
                // through token expansion as text. Both results must then parse as integers.
                string lhs = l.Command.Trim();
                string lhs_eval = MessageHandler.GetVariableValue(lhs);  // lhs can be variable

                string rhs = l.Arguments.Trim();
                string rhs_eval = ReplaceMostTokensInString(rhs, CommunicationSimulatorSettings.Bracket_DataType);
                string gotoFalse = l.IfFailGoto.Trim();
                string gotoTrue = l.IfPassGoto.Trim();
                // The mode is already known here, so the when clause decides the outcome: if both
                // sides parse, the case runs; otherwise default stops the run through
                // StopOnNonIntegerCompare.
                switch (l.Mode)
                {
                    default:
                        StopOnNonIntegerCompare(l);
                        break;
                    // For example, a left variable holding 7 and a right side "5" takes the
                    // greater-than path; a left value "x" fails parsing and drops to default.
                    case SequenceLineMode.GOTOIfGreaterThan when int.TryParse(lhs_eval, out int left_int) && int.TryParse(rhs_eval, out int right_int):
                        if (left_int > right_int)
                        {
                            // A one-based IfPassGoto target N continues at index N-1. An empty or
                            // non-numeric target falls through to the next line instead.
                            if (int.TryParse(gotoTrue, out int jumpTo))
                            {
                                currentLineIndex = jumpTo - 1;
                                waitingOnMatch = false;
                                seqTimer.Period = 1;
                                // A target past the last line ends the run instead of jumping.
                                if (currentLineIndex < Sequence.SequenceLines.Count)
                                {
                                    seqTimer.Start();
                                    break;
                                }

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.StopButton, false);

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.PlayButton, true);
                                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                    .Rows[currentLineIndex - 1].DefaultCellStyle
                                    .BackColor = Color.LightGreen;
                                break;
                            }

                            // With no usable pass target, execution simply steps to the next line.
                            currentLineIndex++;
                            waitingOnMatch = false;
                            seqTimer.Period = 1;
                            if (currentLineIndex < Sequence.SequenceLines.Count)
                            {
                                seqTimer.Start();
                                break;
                            }

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                        }
                        else
                        {
                            // The not-greater path mirrors the pass path but reads IfFailGoto.
                            if (int.TryParse(gotoFalse, out int jumpTo))
                            {
                                currentLineIndex = jumpTo - 1;
                                waitingOnMatch = false;
                                seqTimer.Period = 1;
                                if (currentLineIndex < Sequence.SequenceLines.Count)
                                {
                                    seqTimer.Start();
                                    break;
                                }

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.StopButton, false);

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.PlayButton, true);
                                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                    .Rows[currentLineIndex - 1].DefaultCellStyle
                                    .BackColor = Color.LightGreen;
                                break;
                            }

                            // With no usable fail target, execution steps to the next line.
                            currentLineIndex++;
                            waitingOnMatch = false;
                            seqTimer.Period = 1;
                            if (currentLineIndex < Sequence.SequenceLines.Count)
                            {
                                seqTimer.Start();
                                break;
                            }

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                        }

                        break;
                }
            }
            // if mode 9 is GOTOIfLessThan, check lhs < rhs and jump if true
            else if (l.Mode == SequenceLineMode.GOTOIfLessThan)
            {
                // Same layout as greater-than but uses the < test; for example, a left value of 3
                // and a right side "5" takes IfPassGoto.
                string lhs = l.Command.Trim();
                string lhs_eval = MessageHandler.GetVariableValue(lhs);  // lhs can be variable

                string rhs = l.Arguments.Trim();
                string rhs_eval = ReplaceMostTokensInString(rhs, CommunicationSimulatorSettings.Bracket_DataType);
                string gotoFalse = l.IfFailGoto.Trim();
                string gotoTrue = l.IfPassGoto.Trim();
                // If either side fails to parse as an integer, default stops the run with a pink
                // row.
                switch (l.Mode)
                {
                    default:
                        StopOnNonIntegerCompare(l);
                        break;
                    case SequenceLineMode.GOTOIfLessThan when int.TryParse(lhs_eval, out int left_int) && int.TryParse(rhs_eval, out int right_int):
                        if (left_int < right_int)
                        {
                            // A numeric pass target jumps to index N-1; otherwise the code below
                            // steps to the next line.
                            if (int.TryParse(gotoTrue, out int jumpTo))
                            {
                                currentLineIndex = jumpTo - 1;
                                waitingOnMatch = false;
                                seqTimer.Period = 1;
                                if (currentLineIndex < Sequence.SequenceLines.Count)
                                {
                                    seqTimer.Start();
                                    break;
                                }
                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.StopButton, false);

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.PlayButton, true);
                                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                    .Rows[currentLineIndex - 1].DefaultCellStyle
                                    .BackColor = Color.LightGreen;
                                break;
                            }
                            currentLineIndex++;
                            waitingOnMatch = false;
                            seqTimer.Period = 1;
                            if (currentLineIndex < Sequence.SequenceLines.Count)
                            {
                                seqTimer.Start();
                                break;
                            }

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                        }
                        else
                        {
                            // The not-less path uses IfFailGoto in the same way.
                            if (int.TryParse(gotoFalse, out int jumpTo))
                            {
                                currentLineIndex = jumpTo - 1;
                                waitingOnMatch = false;
                                seqTimer.Period = 1;
                                if (currentLineIndex < Sequence.SequenceLines.Count)
                                {
                                    seqTimer.Start();
                                    break;
                                }

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.StopButton, false);

                                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                    SequenceBuilderDockableWindow.PlayButton, true);
                                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                    .Rows[currentLineIndex - 1].DefaultCellStyle
                                    .BackColor = Color.LightGreen;
                                break;
                            }

                            currentLineIndex++;
                            waitingOnMatch = false;
                            seqTimer.Period = 1;
                            if (currentLineIndex < Sequence.SequenceLines.Count)
                            {
                                seqTimer.Start();
                                break;
                            }

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                        }

                        break;
                }
            }

            // if mode 2 Match:, keep processing lines until IC, then next line
            // if mode 3 Contains:, keep processing lines until IC, then next line
            // if mode 5 StartsWith:, keep processing lines until IC, then next line
            // if mode 4 RegexCapture:, keep processing lines until IC, then next line
            else if ((l.Mode == SequenceLineMode.Match) // 2
                     | (l.Mode == SequenceLineMode.Contains) // 3
                     | (l.Mode == SequenceLineMode.StartsWith) // 5
                     | (l.Mode == SequenceLineMode.RegexCapture)) //4 
            {
                // timer expired without a match
                if (waitingOnMatch)
                {
                    // Reaching here with waitingOnMatch set means the timeout passed without
                    // ReceivedMessage moving on. A numeric IfFailGoto then redirects; without one,
                    // the run stops with the line in pink.
                    if (Int32.TryParse(l.IfFailGoto.Trim(), out int gotoLine))
                    {
                        seqTimer.Stop();
                        seqTimer.Period = 1;
                        // Only the upper bound is checked. A target of 0 or less gives a negative
                        // index, which the top of this method raises to 0; for example, IfFailGoto
                        // "2" continues at index 1.
                        if (gotoLine - 1 < Sequence.SequenceLines.Count)
                        {
                            PrintToMessageWindow("TIMEOUT-JUMP for mode " + l.Mode + " @ Line: " + (currentLineIndex + 1) +
                                                 " Jump To line: " + gotoLine);
                            currentLineIndex = gotoLine - 1;
                            seqTimer.Start();
                        } // sequence done
                        else
                        {
                            // A fail target past the last line ends the run and marks the
                            // timed-out line green, not pink.
                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                            PrintToMessageWindow("END OF SEQUENCE @ Line: " + (currentLineIndex + 1));
                        }
                    } // stop timer, highlight in red
                    else
                    {
                        // With no numeric fail target, the timeout ends the run here and the timer
                        // stays stopped.
                        PrintToMessageWindow("TIMEOUT-STOP for mode " + l.Mode + " @ Line: " + (currentLineIndex + 1));
                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                            SequenceBuilderDockableWindow.StopButton, false);

                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                            SequenceBuilderDockableWindow.PlayButton, true);
                        ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex]
                            .DefaultCellStyle.BackColor = Color.LightPink;
                        seqTimer.Stop();
                        waitingOnMatch = false;
                    }
                }
                else //if (!waitingonMatch), so just wait for the timeout period and check for match, then goto next line
                {
                    // The first tick on a match line arms the wait. Timeout is in milliseconds, so
                    // "2000" waits two seconds; any non-numeric value waits 5000 ms. The timer
                    // serves as the deadline, and ReceivedMessage stops it on a hit.
                    if (Int32.TryParse(l.Timeout, out int t))
                        seqTimer.Period = t;
                    else
                        seqTimer.Period = 5000; // use 5 sec default times

                    // Set before Start, so the deadline tick is recognised as a timeout and not as
                    // a new arming.
                    waitingOnMatch = true;
                    seqTimer.Start(); // wait for time X and check
                }
            }
            else if (l.Mode == SequenceLineMode.PrintToMessageFrame)
            {
                // Only variable names are replaced here, not brackets or special commands, before
                // the text is logged with the Sequence header.
                string m = Utilities.ReplaceVariablesNameWithValues(l.Command);
                PrintToMessageWindow(m);

                currentLineIndex++;
                waitingOnMatch = false;
                seqTimer.Period = 1;
                if (currentLineIndex < Sequence.SequenceLines.Count)
                {
                    seqTimer.Start();
                    return;
                }
                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.StopButton, false);

                ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                    SequenceBuilderDockableWindow.PlayButton, true);
                ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex - 1]
                    .DefaultCellStyle
                    .BackColor = Color.LightGreen;
            }
            // if mode 8 is GOTOIfEquals, check lhs == rhs and jump if true
            else if (l.Mode == SequenceLineMode.GOTOIfEquals)
            {
                // Equality compares the looked-up and expanded strings exactly, so "5" and "05"
                // differ, unlike the integer comparisons of the greater-than and less-than modes.
                string lhsRaw = l.Command.Trim();
                string lhsVal = MessageHandler.GetVariableValue(lhsRaw);

                string rhsRaw = l.Arguments.Trim();
                string rhsVal = ReplaceMostTokensInString(rhsRaw, CommunicationSimulatorSettings.Bracket_DataType);

                string gotoFalse = l.IfFailGoto.Trim();
                string gotoTrue = l.IfPassGoto.Trim();

                // The when clause sends equal values to the pass case. Anything else reaches
                // default, which jumps to IfFailGoto or falls through to the next line.
                switch (l.Mode)
                {
                    case SequenceLineMode.GOTOIfEquals when lhsVal == rhsVal:
                        // A numeric pass target jumps to index N-1; otherwise execution steps to
                        // the next line below.
                        if (Int32.TryParse(gotoTrue, out int jumpTo))
                        {
                            currentLineIndex = jumpTo - 1;
                            waitingOnMatch = false;
                            seqTimer.Period = 1;
                            if (currentLineIndex < Sequence.SequenceLines.Count)
                            {
                                seqTimer.Start();
                                break;
                            }

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                            break;
                        }

                        currentLineIndex++;
                        waitingOnMatch = false;
                        seqTimer.Period = 1;
                        if (currentLineIndex < Sequence.SequenceLines.Count)
                        {
                            seqTimer.Start();
                            break;
                        }

                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                            SequenceBuilderDockableWindow.StopButton, false);

                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                            SequenceBuilderDockableWindow.PlayButton, true);
                        ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                            .Rows[currentLineIndex - 1].DefaultCellStyle.BackColor
                            = Color.LightGreen;
                        break;

                    default:
                    {
                        // A numeric fail target jumps to index N-1; an empty or non-numeric one
                        // steps to the next line.
                        if (Int32.TryParse(gotoFalse, out int jumpsTo))
                        {
                            currentLineIndex = jumpsTo - 1;
                            waitingOnMatch = false;
                            seqTimer.Period = 1;
                            if (currentLineIndex < Sequence.SequenceLines.Count)
                            {
                                seqTimer.Start();
                                break;
                            }

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.StopButton, false);

                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                SequenceBuilderDockableWindow.PlayButton, true);
                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                .BackColor = Color.LightGreen;
                            break;
                        }

                        currentLineIndex++;
                        waitingOnMatch = false;
                        seqTimer.Period = 1;
                        if (currentLineIndex < Sequence.SequenceLines.Count)
                        {
                            seqTimer.Start();
                            break;
                        }

                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                            SequenceBuilderDockableWindow.StopButton, false);

                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                            SequenceBuilderDockableWindow.PlayButton, true);
                        ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                            .Rows[currentLineIndex - 1].DefaultCellStyle
                            .BackColor = Color.LightGreen;
                    }
                        break;
                }
            }
        }

        /// <summary>
        /// Expands variables, then special commands, then bracket tokens using the packet's
        /// BracketDataType. ReceivedMessage uses it for regex patterns, and bracket tokens inside a
        /// variable's value are expanded in the last step.
        /// </summary>
        public string ReplaceAllTokensInString(string message, BracketDataType bracketDataType)
        {
            //  Replace Mappings in the command first, and update the mask size to match
            message = Utilities.ReplaceVariablesNameWithValues(message);

            // expand special variables to include random numbers, epoch seconds and DateTime.Now etc.
            message = Utilities.ReplaceSpecialCommandsInString(message);
            // replace all the <TEXT> with values
            message = Utilities.ReplaceBracketsInString(message, bracketDataType);
            return message;
        }

        #region Acquire Pkt and setting stuff

        /// <summary>
        /// Ends the run when a greater-than or less-than line has a side that is not an integer. It
        /// logs the one-based line number, restores Play and marks the row pink; the timer stays
        /// stopped because the tick stopped it and nothing here restarts it.
        /// </summary>
        private void StopOnNonIntegerCompare(SequenceLine l)
        {
            PrintToMessageWindow("COMPARE-STOP non-integer value for mode " + l.Mode + " @ Line: " + (currentLineIndex + 1));
            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                SequenceBuilderDockableWindow.StopButton, false);

            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                SequenceBuilderDockableWindow.PlayButton, true);
            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"]).Rows[currentLineIndex]
                .DefaultCellStyle.BackColor = Color.LightPink;
            waitingOnMatch = false;
        }

        /// <summary>
        /// Every log line from this class goes through here, prefixed with the header built for the
        /// nickname Sequence.
        /// </summary>
        private void PrintToMessageWindow(string message)
        {
            // Generate message header
            message = GenerateMessageHeader("Sequence") + message;
            Utilities.WriteToOutputWindow(message);
        }

        /// <summary>
        /// Check the currently identified expect, if there is one and check packet for match
        /// </summary>
        /// <param name="messagePacket"></param>
        public void ReceivedMessage(Common_DataTypes.MessagePacket messagePacket, BracketDataType bdt,
            MessageSource DeviceID)
        {
            // Packets are ignored before the first Play and after a user Stop. Otherwise the
            // packet is tested against whichever line is current; lines of other modes ignore it.
            if (sequenceStopped) return;
            // Together, these nested checks skip the packet when the index is past the last line,
            // as it is after a run has finished.
            if (Sequence.SequenceLines != null)
                if (currentLineIndex <= Sequence.SequenceLines.Count - 1) // no problem
                    if (Sequence.SequenceLines[currentLineIndex] != null)
                    {
                        // Matching uses the packet text with terminators removed, so a Match
                        // command must equal the payload alone.
                        string dataInMessage = messagePacket.DataAsStringWithOutTerminators();
                        SequenceLine l = Sequence.SequenceLines[currentLineIndex];


                        // ----------------------------Mode = 2, MATCH CHECK. -----RECEIVED PACKET DATA EVALUATION SECTION.
                        if (l.Mode == SequenceLineMode.Match)
                        {
                            // Match needs exact, case-sensitive string equality. A packet that
                            // does not match changes nothing, and the armed timeout keeps running.
                            string gotoTrue = l.IfPassGoto.Trim();
                            if (dataInMessage == l.Command)
                            {
                                // Halting the timer cancels the pending timeout tick before the
                                // index moves.
                                seqTimer.Stop();
                                waitingOnMatch = false;

                                // A numeric IfPassGoto redirects, and the log line shows both line
                                // numbers; otherwise the next line runs after 1 ms.
                                if (int.TryParse(gotoTrue, out int jumpTo))
                                {
                                    PrintToMessageWindow("MATCH was met for mode " + l.Mode + " @ line: " +
                                                         (currentLineIndex + 1) +
                                                         " but JUMP to Line: " + jumpTo);
                                    currentLineIndex = jumpTo - 1;
                                    seqTimer.Period = 1;
                                    if (currentLineIndex < Sequence.SequenceLines.Count)
                                    {
                                        seqTimer.Start();
                                        return;
                                    }

                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.StopButton, false);

                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.PlayButton, true);
                                    ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                        .Rows[currentLineIndex - 1].DefaultCellStyle
                                        .BackColor = Color.LightGreen;
                                }
                                else
                                {
                                    // On a plain hit, the next line in order runs after 1 ms, or
                                    // the run ends if this was the last line.
                                    currentLineIndex = currentLineIndex + 1;
                                    seqTimer.Period = 1;
                                    if (currentLineIndex < Sequence.SequenceLines.Count)
                                    {
                                        seqTimer.Start(); //  next line without delay
                                        return;
                                    }
                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.StopButton, false);

                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.PlayButton, true);

                                    ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                        .Rows[currentLineIndex - 1].DefaultCellStyle
                                        .BackColor = Color.LightGreen;
                                }
                            }
                        } // ---------------------Mode = 4, Regex.MATCH CHECK. -----
                        else if (l.Mode == SequenceLineMode.RegexCapture) // handle regex mapping
                        {
                            // An exception anywhere in this block, such as one from an invalid
                            // pattern, is caught and leaves the line as it was, so its timeout
                            // still applies.
                            try
                            {
                                // The pattern is Command with all tokens expanded using the
                                // packet's bracket type, so it can include current variable
                                // values.
                                string expression = ReplaceAllTokensInString(l.Command, bdt);
                                Match m = Regex.Match(dataInMessage, expression);

                                string gotoFalse = l.IfFailGoto.Trim();
                                string gotoTrue = l.IfPassGoto.Trim();


                                switch (l.Mode)
                                {
                                    // Only a successful match has a case. A failed match does
                                    // nothing and waits for another packet or the timeout.
                                    case SequenceLineMode.RegexCapture when m.Success:
                                    {
                                        seqTimer.Stop();
                                        // MATCH MET, let's stop the timer, create map's from captured group name to group value
                                        // update the mappings , go to next sequence line if true
                                        // we don't need want to validate variable names before we use them, they are not prefixed with $ until the last second.
                                        waitingOnMatch = false;

                                        // Group 0 is the whole match, so names map from group 1
                                        // onward. With names [a, b] and pattern (\d+)-(\d+) on
                                        // "12-34", a gets "12" and b gets "34"; groups beyond the
                                        // number of names are skipped, and names beyond the number
                                        // of groups are left untouched.
                                        if (m.Captures.Count >= 1)
                                        {
                                            List<string>
                                                captureNames = l.RegexVariableNamesAsList;
                                            int varCount = 0; // first one will be the entire matched string - not useful
                                            foreach (Group grp in m.Groups)
                                            {
                                                if (varCount > 0 && captureNames.Count >= varCount)
                                                {
                                                    MessageHandler.SetVariableValue(captureNames[varCount - 1], grp.Value);
                                                        // groups index starts at 1
                                                }

                                                varCount++;
                                            }
                                        }

                                        // Variables are stored before the jump, so the target line
                                        // can already use the captured values.
                                        if (int.TryParse(gotoTrue, out int jumpTo))
                                        {
                                            PrintToMessageWindow("MATCH was met for mode " + l.Mode + " @ line: " +
                                                                 (currentLineIndex + 1) +
                                                                 " but JUMP to Line: " + jumpTo);
                                            currentLineIndex = jumpTo - 1;
                                            seqTimer.Period = 1;
                                            if (currentLineIndex < Sequence.SequenceLines.Count)
                                            {
                                                seqTimer.Start();
                                                break;
                                            }

                                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                                SequenceBuilderDockableWindow.StopButton, false);

                                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                                SequenceBuilderDockableWindow.PlayButton, true);
                                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                                .BackColor = Color.LightGreen;
                                        }
                                        else
                                        {
                                            // With no numeric pass target, the line after the
                                            // regex line runs after 1 ms, or the run ends if none
                                            // remains.
                                            currentLineIndex = currentLineIndex + 1;
                                            seqTimer.Period = 1;
                                            if (currentLineIndex < Sequence.SequenceLines.Count)
                                            {
                                                seqTimer.Start(); //  next line without delay
                                                break;
                                            }

                                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                                SequenceBuilderDockableWindow.StopButton, false);

                                            ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                                SequenceBuilderDockableWindow.PlayButton, true);
                                            ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                                .Rows[currentLineIndex - 1].DefaultCellStyle
                                                .BackColor = Color.LightGreen;
                                        }

                                        break;
                                    }
                                }
                            }
                            catch
                            {
                                //  error in expression string - fail match or regex pattern, or something else...
                            }
                        }
                            // ---------------------Mode = 3, CONTAINS CHECK. ----- 
                        else if (l.Mode == SequenceLineMode.Contains)
                        {
                            // Contains is an ordinal, case-sensitive substring test; for example,
                            // command "OK" hits on "STATUS OK" but not on "ok".
                            string gotoFalse = l.IfFailGoto.Trim();
                            string gotoTrue = l.IfPassGoto.Trim();

                            // The when clause is the only case, so a packet without the substring
                            // leaves the wait running.
                            switch (l.Mode)
                            {
                                case SequenceLineMode.Contains when dataInMessage.Contains(l.Command):
                                    seqTimer.Stop();
                                    waitingOnMatch = false;
                                    if (Int32.TryParse(gotoTrue, out int jumpTo))
                                    {
                                        PrintToMessageWindow("MATCH was met for mode " + l.Mode + " @ line: " +
                                                             (currentLineIndex + 1) +
                                                             " but JUMP to Line: " + jumpTo);
                                        // The jump index is N-1, checked against Count like the
                                        // other jumps before the timer restarts.
                                        currentLineIndex = jumpTo - 1;
                                        seqTimer.Period = 1;
                                        if (currentLineIndex < Sequence.SequenceLines.Count)
                                        {
                                            seqTimer.Start();
                                            break;
                                        }

                                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                            SequenceBuilderDockableWindow.StopButton, false);

                                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                            SequenceBuilderDockableWindow.PlayButton, true);

                                        ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                            .Rows[currentLineIndex - 1].DefaultCellStyle
                                            .BackColor = Color.LightGreen;
                                    }
                                    else
                                    {
                                        currentLineIndex = currentLineIndex + 1;
                                        seqTimer.Period = 1;
                                        if (currentLineIndex < Sequence.SequenceLines.Count)
                                        {
                                            seqTimer.Start(); //  next line without delay
                                            break;
                                        }

                                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                            SequenceBuilderDockableWindow.StopButton, false);

                                        ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                            SequenceBuilderDockableWindow.PlayButton, true);
                                        ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                            .Rows[currentLineIndex - 1].DefaultCellStyle
                                            .BackColor = Color.LightGreen;
                                    }

                                    break;
                            }
                        }
                        else if (l.Mode == SequenceLineMode.StartsWith)
                        {
                            // StartsWith with a single string argument uses the current culture,
                            // unlike the ordinal tests of Match and Contains.
                            string gotoFalse = l.IfFailGoto.Trim();
                            string gotoTrue = l.IfPassGoto.Trim();

                            // A packet whose start differs leaves the line waiting for another
                            // packet or its timeout.
                            if (dataInMessage.StartsWith(l.Command))
                            {
                                seqTimer.Stop();
                                waitingOnMatch = false;
                                seqTimer.Period = 1;
                                // A numeric IfPassGoto redirects to index N-1; otherwise execution
                                // steps to the next line.
                                if (Int32.TryParse(gotoTrue, out int jumpTo))
                                {
                                    PrintToMessageWindow("MATCH was met for mode " + l.Mode + " @ line: " +
                                                         (currentLineIndex + 1) +
                                                         " but JUMP to Line: " + jumpTo);
                                    currentLineIndex = jumpTo - 1;
                                    seqTimer.Period = 1;
                                    if (currentLineIndex < Sequence.SequenceLines.Count)
                                    {
                                        seqTimer.Start();
                                        return;
                                    }

                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.StopButton, false);

                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.PlayButton, true);
                                    ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                        .Rows[currentLineIndex - 1].DefaultCellStyle
                                        .BackColor = Color.LightGreen;
                                }
                                else
                                {
                                    // With no numeric pass target, the following line runs after 1
                                    // ms, or the run ends green on this row if it was the last
                                    // line.
                                    currentLineIndex = currentLineIndex + 1;
                                    seqTimer.Period = 1;
                                    if (currentLineIndex < Sequence.SequenceLines.Count)
                                    {
                                        seqTimer.Start(); //  next line without delay
                                        return;
                                    }
                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.StopButton, false);

                                    ThreadHelpers.EnableToolStripItem(SequenceBuilderDockableWindow,
                                        SequenceBuilderDockableWindow.PlayButton, true);
                                    ((DataGridView) SequenceBuilderDockableWindow.Controls["dataGridView"])
                                        .Rows[currentLineIndex - 1].DefaultCellStyle
                                        .BackColor = Color.LightGreen;
                                }
                            }
                        }
                    }
        }

        #endregion
    }
}
