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
        internal static Bitmap AsciiTable => Table();
        internal static Bitmap StripChart => Blank();
        internal static Bitmap gotofolder => Blank();
        internal static Bitmap web => Blank();

        #region ASCII table
        // The ASCII table window's content: codes 0-127 in four columns of decimal, hex and character or control name.
        private static Bitmap Table()
        {
            var names = "NUL SOH STX ETX EOT ENQ ACK BEL BS HT LF VT FF CR SO SI DLE DC1 DC2 DC3 DC4 NAK SYN ETB CAN EM SUB ESC FS GS RS US SP".Split(' ');
            var table = new Bitmap(865, 642);
            using var g = Graphics.FromImage(table);
            using var font = new Font(FontFamily.GenericMonospace, 10);
            g.Clear(Color.White);
            for (int c = 0; c < 4; c++) g.DrawString("Dec Hex Char", font, Brushes.DimGray, 12 + c * 216, 4);
            for (int i = 0; i < 128; i++)
                g.DrawString($"{i,3}  {i:X2}  {(i < names.Length ? names[i] : i == 127 ? "DEL" : ((char)i).ToString())}", font, Brushes.Black, 12 + i / 32 * 216, 24 + i % 32 * 19);
            return table;
        }
        #endregion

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
