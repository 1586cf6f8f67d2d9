using System.Runtime.CompilerServices;

namespace CommunicationSimulator.Tests;

static class TestSetup
{
    // Many tests wait on sockets, timers and windows at once; Mono's thread pool grows slowly, so timer and
    // socket callbacks would otherwise queue behind blocked waits and miss their timing.
    [ModuleInitializer]
    internal static void Init() => ThreadPool.SetMinThreads(64, 64);
}
