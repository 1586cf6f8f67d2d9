using System.CodeDom.Compiler;

namespace ScriptingHandlerSystem
{
    /// <summary>
    /// A compiled user script: the compiler's results (errors with line numbers) and the created script object.
    /// </summary>
    public class CompilerResult
    {
        public CompilerResults CompilerResults { get; set; }

        /// <summary>The script instance (null when compiling failed); MessageHandler invokes its methods.</summary>
        public object CompiledAssembly { get; set; }
    }
}
