using System.Linq;
using Common_DataTypes;

namespace CommunicationSimulator
{
    /// <summary>
    /// Pairs each command (a sent or device-1 message) with the responses that follow it until the next command.
    /// Equal commands share one row and equal responses of a row share one entry (counts go up); a row keeps at most
    /// <see cref="MaxStoredResponseCountDefault"/> distinct responses, dropping its oldest unlocked one. Locked rows
    /// and responses survive <see cref="Clear"/>.
    /// </summary>
    public class CommandAndResponsesHandler
    {
        #region Fields
        private readonly object mLock = new object();
        private CommandsAndResponses mCommandsAndResponses = new CommandsAndResponses();
        private CommandAndResponses mCurrentRow;
        private MessagePacket mCurrentCommand;
        private MessagePacket mCurrentResponse;
        private int mVersion;
        #endregion

        #region Properties
        /// <summary>When false, messages are not recorded.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Distinct responses kept a command.</summary>
        public int MaxStoredResponseCountDefault { get; set; } = 10;

        /// <summary>Goes up with every change of the trace.</summary>
        public int Version => mVersion;

        internal object SyncRoot => mLock;

        public CommandsAndResponses CommandsAndResponses
        {
            get { return mCommandsAndResponses; }
            set
            {
                lock (mLock)
                {
                    mCommandsAndResponses = value ?? new CommandsAndResponses();
                    mCurrentRow = null;
                    mVersion++;
                }
            }
        }

        /// <summary>The last command; setting it records it and starts collecting its responses.</summary>
        public MessagePacket CurrentCommand
        {
            get { return mCurrentCommand; }
            set
            {
                lock (mLock)
                {
                    if (Enabled && mCurrentRow != null && mCurrentResponse == null) mCurrentRow.command.UnansweredCount++;
                    mCurrentCommand = value;
                    mCurrentResponse = null;
                    mCurrentRow = null;
                    if (!Enabled || value == null) return;
                    byte[] data = value.Data ?? new byte[0];
                    mCurrentRow = mCommandsAndResponses.CommandsAndResponsesList.FirstOrDefault(r => (r.command.data ?? new byte[0]).SequenceEqual(data));
                    if (mCurrentRow != null) mCurrentRow.command.Increment();
                    else
                    {
                        mCurrentRow = new CommandAndResponses { command = new Command(data) { STX = value.STX ?? new byte[0], ETX = value.ETX ?? new byte[0] } };
                        mCommandsAndResponses.CommandsAndResponsesList.Add(mCurrentRow);
                    }
                    mVersion++;
                }
            }
        }

        /// <summary>The last response; setting it records it under the current command.</summary>
        public MessagePacket CurrentResponse
        {
            get { return mCurrentResponse; }
            set
            {
                lock (mLock)
                {
                    mCurrentResponse = value;
                    if (!Enabled || value == null || mCurrentRow == null) return;
                    byte[] data = value.Data ?? new byte[0];
                    var responses = mCurrentRow.responses;
                    Response response = responses.FirstOrDefault(r => (r.data ?? new byte[0]).SequenceEqual(data));
                    if (response != null)
                    {
                        response.Increment();
                        response.delayMS = (int)(response.timestamp - mCurrentRow.command.timestamp).TotalMilliseconds;
                    }
                    else
                    {
                        if (responses.Count >= MaxStoredResponseCountDefault)
                        {
                            Response oldest = responses.Where(r => !r.locked).OrderBy(r => r.timestamp).FirstOrDefault();
                            if (oldest == null) return;
                            responses.Remove(oldest);
                        }
                        responses.Add(new Response(data, mCurrentRow.command.timestamp) { STX = value.STX ?? new byte[0], ETX = value.ETX ?? new byte[0] });
                    }
                    mVersion++;
                }
            }
        }
        #endregion

        /// <summary>Removes all but the locked rows (and their locked responses).</summary>
        public void Clear()
        {
            lock (mLock)
            {
                var list = mCommandsAndResponses.CommandsAndResponsesList;
                list.RemoveAll(r => !r.command.locked);
                foreach (var row in list) row.responses.RemoveAll(r => !r.locked);
                mCurrentRow = null;
                mCurrentCommand = null;
                mCurrentResponse = null;
                mVersion++;
            }
        }
    }
}
