using System.Diagnostics;

namespace CommunicationSimulatorUpdater;

/// <summary>Mono: <see cref="Process.MainModule"/> is the mono runtime, not the program it runs.</summary>
internal static class MonoProcess
{
    /// <summary>The program file a process runs; under Mono the first .exe mapped into it (/proc/PID/maps).</summary>
    internal static string? ProgramPath(this Process process) =>
        Type.GetType("Mono.Runtime") is null
            ? process.MainModule!.FileName
            : File.ReadLines($"/proc/{process.Id}/maps")
                .Select(line => line.IndexOf('/') is var at and >= 0 ? line.Substring(at) : "")
                .FirstOrDefault(path => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
}
