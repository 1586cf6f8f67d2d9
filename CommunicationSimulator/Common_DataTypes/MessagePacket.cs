using System;
using System.Collections.Generic;
using System.Linq;

namespace Common_DataTypes
{
    /// <summary>
    /// Models a single message being sent to or received from a device.
    /// </summary>
    public class MessagePacket
    {
        #region Properties

        /// <summary>
        /// Raw data.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// If this packet was tranmitted from here, this is the response we recieved.
        /// </summary>
        public Common.DataPacket DataPacket { get; set; }

        /// <summary>
        /// Time the packet was received and tokenized.
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Indicates message has been filtered for review.
        /// </summary>
        public bool MarkAsFiltered;

        /// <summary>
        /// Indicates that communication with serial device started with an
        /// STX that was stripped off when performing a synchronous read.
        /// </summary>
        public byte[] STX { get; set; }
        public bool SynchronousResponse { get; set; }

        /// <summary>
        ///  Indicates that communication with serial device ended with an
        /// ETX that was stripped off when performing a synchronous read.
        /// </summary>
        public byte[] ETX { get; set; }

        /// <summary>
        /// returns data as a byte[] without the terminators..
        /// </summary>
        public byte[] DataWithOutTerminators()
        {
            byte[] result = (byte[])this.Data.Clone();
            if (
                (this.STX != null) &&
                result.Length >= this.STX.Length &&
                Common.Utilities.ByteArrayCompare(Common.Utilities.ByteArraySubset(result, 0, this.STX.Length), this.STX))
            {
                result = Common.Utilities.ByteArraySubset(result, this.STX.Length, result.Length - this.STX.Length);
            }
            if (
                (this.ETX != null) &&
                result.Length >= this.ETX.Length &&
                Common.Utilities.ByteArrayCompare(Common.Utilities.ByteArraySubset(result, result.Length - this.ETX.Length, this.ETX.Length), this.ETX))
            {
                result = Common.Utilities.ByteArraySubset(result, 0, result.Length - this.ETX.Length);
            }
            return result;
        }

        /// <summary>
        /// Returns the raw.Data as a string.
        /// </summary>
        public string DataAsString()
        {
            return Common.Utilities.ByteArrayToString(this.Data);
        }

        /// <summary>
        /// Returns the raw.Data as a string without the terminators..
        /// </summary>
        public string DataAsStringWithOutTerminators()
        {
            return Common.Utilities.ByteArrayToString(this.DataWithOutTerminators());
        }

        /// <summary>
        /// If TreatAsPureAscii is set then rather than parse the data as being STX Data ETX 
        /// everthing will be considered data.
        /// </summary>
        public bool TreatAsPureAscii { get; set; }


        #endregion Properties
    }

    public class CommandsAndResponses
    {
        #region Properties

        public List<CommandAndResponses> CommandsAndResponsesList;

        #endregion Properties

        #region Constructors

        public CommandsAndResponses()
        {
            CommandsAndResponsesList = new List<CommandAndResponses>();
        }
        public CommandsAndResponses(CommandsAndResponses o)
        {
            this.CommandsAndResponsesList = o.CommandsAndResponsesList;
        }

        #endregion Constructors
    }

    public class CommandAndResponses
    {
        #region Fields

        public Command command;
        public List<Response> responses;

        #endregion Fields

        #region Constructors

        public CommandAndResponses()
        {
            this.command = new Command();
            this.responses = new List<Response>();
        }

        public CommandAndResponses(CommandAndResponses o)
        {
            this.command = o.command;
            this.responses = o.responses;
        }

        #endregion Constructors
    }
    public class Command
    {
        #region Fields


        public int UnansweredCount;
        public bool locked;
        public byte[] data = new byte[0];
        public byte[] STX = new byte[0];

        public byte[] ETX = new byte[0];

        #endregion Fields

        #region Properties

        /// <summary>
        /// holds notes. Set as editable but not displayed anywhere. To be used as needed.
        /// </summary>
        [System.ComponentModel.Category("Notes")]
        [System.ComponentModel.Description("Notes.")]
        public string notes;

        public System.Int32 count;

        public System.DateTime timestamp;
        #endregion

        #region Constructors
        public Command()
        {
            this.data = new byte[0];
            this.timestamp = new System.DateTime();
            this.count = 0;
            this.locked = false;
            this.notes = "";
            this.STX = new byte[0];
            this.ETX = new byte[0];
        }

        public Command(byte[] data)
        {
            this.data = data;
            this.timestamp = System.DateTime.Now;
            this.count = 1;
        }

        public Command(
            Command o)
        {
            UnansweredCount = o.UnansweredCount;
            this.data = o.data;
            this.timestamp = o.timestamp;
            this.count = o.count;
            this.locked = o.locked;
            this.notes = o.notes;
            this.STX = o.STX;
            this.ETX = o.ETX;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Increment the count of fetched messages.
        /// </summary>
        public void Increment()
        {
            this.timestamp = System.DateTime.Now;
            this.count++;
        }
        public byte[] DataWithoutTerminators()
        {
            var result = (byte[])this.data.Clone();
            if (
                (this.STX != null) &&
                this.STX.Length > 0 &&
                (result.Length >= this.STX.Length) &&
                Common.Utilities.ByteArrayCompare(Common.Utilities.ByteArraySubset(result, 0, this.STX.Length), this.STX))
            {
                result = Common.Utilities.ByteArraySubset(result, this.STX.Length, result.Length - this.STX.Length);
            }
            if (
                (this.ETX != null) &&
                this.ETX.Length > 0 &&
                (result.Length >= this.ETX.Length) &&
                Common.Utilities.ByteArrayCompare(Common.Utilities.ByteArraySubset(result, result.Length - this.ETX.Length, this.ETX.Length), this.ETX))
            {
                result = Common.Utilities.ByteArraySubset(result, 0, result.Length - this.ETX.Length);
            }
            return result;
        }
        #endregion Methods


    }

    public class Response
    {
        #region Fields

        /// <summary>
        /// Indicates that communication with serial device started with an
        /// STX that was stripped off when performing a synchronous read.
        /// </summary>
        public byte[] STX = new byte[0];
        /// <summary>
        ///  Indicates that communication with serial device ended with an
        /// ETX that was stripped off when performing a synchronous read.
        /// </summary>
        public byte[] ETX = new byte[0];

        public bool locked;

        #endregion Fields

        #region Properties

        /// <summary>
        /// holds notes. Set as editable but not displayed anywhere. To be used as needed.
        /// </summary>
        [System.ComponentModel.Category("Notes")]
        [System.ComponentModel.Description("Notes.")]
        public string notes;

        public System.Int32 count;

        public byte[] data;

        /// <summary>
        /// Time between command arrived and this response arrived.
        /// </summary>
        public int delayMS;

        public System.DateTime timestamp;
        #endregion Properties

        #region Constructors

        public Response()
        {
            this.data = new byte[0];
            this.timestamp = new System.DateTime();
            this.count = 0;
            this.locked = false;
            this.notes = "";
            this.STX = new byte[0];
            this.ETX = new byte[0];
            this.delayMS = 0;
        }
        public Response(
            byte[] data)
        {
            this.data = data;
            this.timestamp = System.DateTime.Now;
            this.count = 1;
        }

        public Response(
            byte[] data,
            System.DateTime commandTimestamp)
        {
            this.data = data;
            this.timestamp = System.DateTime.Now;
            this.count = 1;

            this.delayMS = (int)(this.timestamp - commandTimestamp).TotalMilliseconds;
        }
        public Response(
            Response o)
        {
            this.data = o.data;
            this.timestamp = o.timestamp;
            this.count = o.count;
            this.locked = o.locked;
            this.notes = o.notes;
            this.STX = o.STX;
            this.ETX = o.ETX;
            this.delayMS = o.delayMS;
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Increment the count of fetched messages.
        /// </summary>
        public void Increment()
        {
            this.timestamp = System.DateTime.Now;
            this.count++;
        }
        public byte[] DataWithoutTerminators()
        {
            var result = (byte[])this.data.Clone();
            if (
                (this.STX != null) &&
                this.STX.Length > 0 &&
                (result.Length >= this.STX.Length) &&
                Common.Utilities.ByteArrayCompare(Common.Utilities.ByteArraySubset(result, 0, this.STX.Length), this.STX))
            {
                result = Common.Utilities.ByteArraySubset(result, this.STX.Length, result.Length - this.STX.Length);
            }
            if (
                (this.ETX != null) &&
                this.ETX.Length > 0 &&
                (result.Length >= this.ETX.Length) &&
                Common.Utilities.ByteArrayCompare(Common.Utilities.ByteArraySubset(result, result.Length - this.ETX.Length, this.ETX.Length), this.ETX))
            {
                result = Common.Utilities.ByteArraySubset(result, 0, result.Length - this.ETX.Length);
            }
            return result;
        }
        #endregion Methods
    }

    public sealed class AiConversationState
    {
        public int Version { get; set; } = 1;
        public string ConversationId { get; set; }
        public string Provider { get; set; }
        public string Model { get; set; }
        public string HistoryJson { get; set; }
        public string TranscriptJson { get; set; }
        public bool HadSharedContext { get; set; }
        public bool UseWebSearch { get; set; }
    }
}
