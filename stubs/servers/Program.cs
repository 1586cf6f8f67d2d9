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
            default:
                Console.Error.WriteLine("usage: StandInServers.exe update-feed --version a.b.c.d (--folder <dir> | --package <zip>) [--port 8443] [--settings <updater-settings.json>]");
                return 2;
        }
    }
}
