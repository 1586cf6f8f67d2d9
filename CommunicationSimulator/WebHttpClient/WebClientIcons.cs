using System.Drawing;

namespace WebHttpClient;

/// <summary>Toolbar art of the Web Client editor. The original images are missing: a blank placeholder stands in.</summary>
public static class WebClientIcons
{
    public static Image Load(string name) => new Bitmap(16, 16);
}
