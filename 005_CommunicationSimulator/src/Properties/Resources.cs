using System.IO;

namespace CommunicationSimulator.Properties
{
    // The program's image resources; the art is missing, so every member is one embedded blank placeholder.
    internal static class Resources
    {
        internal static Bitmap RecordSmall => Blank();
        internal static Bitmap eraser => Blank();
        internal static Bitmap save => Blank();
        internal static Bitmap open => Blank();
        internal static Bitmap info => Blank();
        internal static Icon StripChartIcon => BlankIcon();
        internal static Bitmap AsciiTable => Blank();
        internal static Bitmap StripChart => Blank();
        internal static Bitmap gotofolder => Blank();
        internal static Bitmap web => Blank();

        #region Placeholder
        internal static Bitmap Blank()
        {
            using var stream = typeof(Resources).Assembly.GetManifestResourceStream("CommunicationSimulator.Blank.png");
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }

        // An .ico of 32-bit pixels written in memory (Mono's Icon reads no PNG entries and has no Icon.FromHandle).
        private static Icon BlankIcon()
        {
            using var image = Blank();
            int w = image.Width, h = image.Height, mask = (w + 31) / 32 * 4;
            var ico = new MemoryStream(); var o = new BinaryWriter(ico);
            o.Write((short)0); o.Write((short)1); o.Write((short)1);
            o.Write((byte)w); o.Write((byte)h); o.Write((short)0); o.Write((short)1); o.Write((short)32);
            o.Write(40 + w * h * 4 + mask * h); o.Write(22);
            o.Write(40); o.Write(w); o.Write(h * 2); o.Write((short)1); o.Write((short)32); o.Write(new byte[24]);
            for (int y = h - 1; y >= 0; y--) for (int x = 0; x < w; x++) o.Write(image.GetPixel(x, y).ToArgb());
            o.Write(new byte[mask * h]);
            ico.Position = 0;
            return new Icon(ico);
        }
        #endregion
    }
}
