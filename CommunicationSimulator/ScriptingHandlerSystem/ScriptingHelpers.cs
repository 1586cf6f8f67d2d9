using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace ScriptingHandlerSystem
{
    /// <summary>
    /// Compiles the user's C# script at run time (Roslyn) against the framework and this program.
    /// </summary>
    public static class ScriptingHelpers
    {
        #region Compile
        public static CompilerResult CompileAndCreateScript(string sourceString, string className, bool debug, string tempDirectory)
        {
            CompilerResults results = CompileScript(sourceString, debug, tempDirectory);
            return new CompilerResult
            {
                CompilerResults = results,
                CompiledAssembly = results.Errors.HasErrors ? null : CreateScriptInstance(results, className)
            };
        }

        public static CompilerResults CompileScript(string code, bool debug, string tempFolder)
        {
            var results = new CompilerResults(new TempFileCollection(tempFolder ?? Path.GetTempPath()));
            CSharpCompilation compilation = CSharpCompilation.Create("SimulatorScript_" + Guid.NewGuid().ToString("N"),
                new[] { CSharpSyntaxTree.ParseText(code ?? "", new CSharpParseOptions(LanguageVersion.Latest)) },
                References(),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: debug ? OptimizationLevel.Debug : OptimizationLevel.Release));
            using (var assembly = new MemoryStream())
            using (var symbols = new MemoryStream())
            {
                var emitted = compilation.Emit(assembly, debug ? symbols : null,
                    options: new Microsoft.CodeAnalysis.Emit.EmitOptions(debugInformationFormat: Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb));
                foreach (Diagnostic d in emitted.Diagnostics.Where(d => d.Severity >= DiagnosticSeverity.Warning))
                {
                    var position = d.Location.GetLineSpan().StartLinePosition;
                    results.Errors.Add(new CompilerError("Script", position.Line + 1, position.Character + 1, d.Id, d.GetMessage())
                    {
                        IsWarning = d.Severity == DiagnosticSeverity.Warning
                    });
                }
                if (emitted.Success)
                    results.CompiledAssembly = Assembly.Load(assembly.ToArray(), debug ? symbols.ToArray() : null);
            }
            return results;
        }

        public static object CreateScriptInstance(CompilerResults results, string className)
        {
            Type type = results.CompiledAssembly?.GetType(className);
            return type == null ? null : Activator.CreateInstance(type);
        }
        #endregion

        #region References
        private static MetadataReference[] mReferences;

        private static MetadataReference[] References()
        {
            if (mReferences == null)
            {
                string runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
                mReferences = new[] { typeof(object), typeof(Uri), typeof(Enumerable), typeof(Form), typeof(Point), typeof(ScriptingHelpers) }
                    .Select(t => t.Assembly.Location)
                    .Concat(new[] { Path.Combine(runtime, "Facades", "netstandard.dll"), Path.Combine(runtime, "netstandard.dll") }.Where(File.Exists).Take(1))
                    .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
                    .ToArray();
            }
            return mReferences;
        }
        #endregion
    }
}
