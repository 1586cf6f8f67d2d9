/*
 * Holds two independent on/off switches, both false until set.
 */
namespace Common
{
    public class BufferProcessFlags
    {
        public bool SuppressAutoresponse { get; set; }

        public bool SuppressMessageDetection { get; set; }
    }
}
