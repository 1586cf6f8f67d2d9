// Stand-in: starts one of the local servers that stand in for hosts that can't be reached here.
namespace StandInServers;

internal static class Program
{
    private static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "update-feed":
                return UpdateFeed.Run(args.Skip(1).ToArray());
            case "update-check":
                return UpdateCheckFeed.Run(args.Skip(1).ToArray());
            case "community":
                return Community.Run(args.Skip(1).ToArray());
            case "ai":
                return AiProviders.Run(args.Skip(1).ToArray());
            default:
                Console.Error.WriteLine("usage: StandInServers.exe update-feed --version a.b.c.d (--folder <dir> | --package <zip>) [--port 8443] [--settings <updater-settings.json>]\n" +
                    "       StandInServers.exe update-check --version a.b.c.d [--package <zip>] [--port 8444] [--config <CommunicationSimulator.exe.config>]\n" +
                    "       StandInServers.exe community --folder <dir> [--port 8080] [--config <CommunicationSimulator.exe.config>]\n" +
                    "       StandInServers.exe ai [--port 8090] [--config <CommunicationSimulator.exe.config>]");
                return 2;
        }
    }
}
