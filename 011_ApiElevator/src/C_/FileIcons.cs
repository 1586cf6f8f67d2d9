using System.Drawing;

namespace WebHttpClient;

/// <summary>File command art of the Web Client. The original image is missing: a blank placeholder stands in.</summary>
public static class FileIcons
{
    public static Image New() => new Bitmap(16, 16);
}
