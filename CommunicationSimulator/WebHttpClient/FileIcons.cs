using System.Drawing;

namespace WebHttpClient;

/// <summary>File command art of the Web Client. The original image is missing: the program's placeholder square stands in.</summary>
public static class FileIcons
{
    public static Image New() => CommunicationSimulator.Properties.Resources.Blank();
}
