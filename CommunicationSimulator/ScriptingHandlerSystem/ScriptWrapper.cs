namespace ScriptingHandlerSystem
{
    /// <summary>
    /// The user's C# script as saved in the simulator file.
    /// </summary>
    public class ScriptWrapper
    {
        public string ScriptCode { get; set; }
    }
}
