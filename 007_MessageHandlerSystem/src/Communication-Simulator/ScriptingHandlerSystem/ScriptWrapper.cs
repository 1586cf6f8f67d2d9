namespace ScriptingHandlerSystem
{
    /// <summary>
    /// The simulator file's script source (XML-serialised with the settings).
    /// </summary>
    public class ScriptWrapper
    {
        public string ScriptCode { get; set; }
    }
}
