using Common;

namespace Common
{
    public class ConnectionArgs
    {
        public string Message { get; set; } // use the message to display info as string
        /// <summary>
        /// Stays 0 unless whoever raises the event sets it.
        /// </summary>
        public int errorCode = 0;
        public ConnectionEventTypes connectionEventTypes { get; set; }
    }
}
