namespace Common
{
    /// <summary>
    /// Which port a send from the simulator goes to (the device number the send methods take).
    /// </summary>
    public enum SendSource
    {
        SIM_TO_PORT1 = 1,
        SIM_TO_PORT2 = 2,
    }
}
