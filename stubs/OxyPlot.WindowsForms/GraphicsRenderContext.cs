// Stand-in for OxyPlot.WindowsForms (not served): an OxyPlot render context drawing with System.Drawing.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace OxyPlot.WindowsForms
{
    /// <summary>Draws OxyPlot primitives on a <see cref="Graphics"/>.</summary>
    public class GraphicsRenderContext : RenderContextBase
    {
        private readonly Graphics mGraphics;
        private readonly Stack<GraphicsState> mClips = new();
        private static readonly StringFormat mFormat = CreateFormat();

        public GraphicsRenderContext(Graphics graphics) => mGraphics = graphics;

        public override int ClipCount => mClips.Count;

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness,
            EdgeRenderingMode edgeRenderingMode, double[] dashArray = null, LineJoin lineJoin = LineJoin.Miter)
        {
            if (points.Count < 2 || !stroke.IsVisible() || thickness <= 0) return;
            using var pen = CreatePen(stroke, thickness, dashArray, lineJoin);
            Smooth(ShouldUseAntiAliasingForLine(edgeRenderingMode, points));
            mGraphics.DrawLines(pen, ToPoints(points));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness,
            EdgeRenderingMode edgeRenderingMode, double[] dashArray = null, LineJoin lineJoin = LineJoin.Miter)
        {
            if (points.Count < 2) return;
            var pts = ToPoints(points);
            Smooth(ShouldUseAntiAliasingForLine(edgeRenderingMode, points));
            if (fill.IsVisible()) { using var brush = new SolidBrush(ToColor(fill)); mGraphics.FillPolygon(brush, pts); }
            if (!stroke.IsVisible() || thickness <= 0) return;
            using var pen = CreatePen(stroke, thickness, dashArray, lineJoin);
            mGraphics.DrawPolygon(pen, pts);
        }

        public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            Smooth(ShouldUseAntiAliasingForRect(edgeRenderingMode));
            var r = new RectangleF((float)rect.Left, (float)rect.Top, (float)rect.Width, (float)rect.Height);
            if (fill.IsVisible()) { using var brush = new SolidBrush(ToColor(fill)); mGraphics.FillRectangle(brush, r); }
            if (!stroke.IsVisible() || thickness <= 0) return;
            using var pen = CreatePen(stroke, thickness, null, LineJoin.Miter);
            mGraphics.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }

        public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            Smooth(ShouldUseAntiAliasingForEllipse(edgeRenderingMode));
            var r = new RectangleF((float)rect.Left, (float)rect.Top, (float)rect.Width, (float)rect.Height);
            if (fill.IsVisible()) { using var brush = new SolidBrush(ToColor(fill)); mGraphics.FillEllipse(brush, r); }
            if (!stroke.IsVisible() || thickness <= 0) return;
            using var pen = CreatePen(stroke, thickness, null, LineJoin.Miter);
            mGraphics.DrawEllipse(pen, r);
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily = null, double fontSize = 10,
            double fontWeight = 500, double rotate = 0, HorizontalAlignment halign = HorizontalAlignment.Left,
            VerticalAlignment valign = VerticalAlignment.Top, OxySize? maxSize = null)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible()) return;
            using var font = CreateFont(fontFamily, fontSize, fontWeight);
            var size = mGraphics.MeasureString(text, font, PointF.Empty, mFormat);
            if (maxSize is { } max) size = new SizeF(Math.Min(size.Width, (float)max.Width), Math.Min(size.Height, (float)max.Height));
            float dx = halign == HorizontalAlignment.Center ? -size.Width / 2 : halign == HorizontalAlignment.Right ? -size.Width : 0;
            float dy = valign == VerticalAlignment.Middle ? -size.Height / 2 : valign == VerticalAlignment.Bottom ? -size.Height : 0;
            var state = mGraphics.Save();
            mGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            mGraphics.TranslateTransform((float)p.X, (float)p.Y);
            if (rotate != 0) mGraphics.RotateTransform((float)rotate);
            using (var brush = new SolidBrush(ToColor(fill)))
                mGraphics.DrawString(text, font, brush, new RectangleF(dx, dy, size.Width, size.Height), mFormat);
            mGraphics.Restore(state);
        }

        public override OxySize MeasureText(string text, string fontFamily = null, double fontSize = 10, double fontWeight = 500)
        {
            if (string.IsNullOrEmpty(text)) return OxySize.Empty;
            using var font = CreateFont(fontFamily, fontSize, fontWeight);
            var size = mGraphics.MeasureString(text, font, PointF.Empty, mFormat);
            return new OxySize(size.Width, size.Height);
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            mClips.Push(mGraphics.Save());
            mGraphics.SetClip(new RectangleF((float)clippingRectangle.Left, (float)clippingRectangle.Top,
                (float)clippingRectangle.Width, (float)clippingRectangle.Height), CombineMode.Intersect);
        }

        public override void PopClip() => mGraphics.Restore(mClips.Pop());

        #region Helpers
        private void Smooth(bool antiAlias) => mGraphics.SmoothingMode = antiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;

        private static Color ToColor(OxyColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

        private static PointF[] ToPoints(IList<ScreenPoint> points) => points.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();

        private static Pen CreatePen(OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            var pen = new Pen(ToColor(stroke), (float)thickness)
            {
                LineJoin = lineJoin == LineJoin.Round ? System.Drawing.Drawing2D.LineJoin.Round
                    : lineJoin == LineJoin.Bevel ? System.Drawing.Drawing2D.LineJoin.Bevel : System.Drawing.Drawing2D.LineJoin.Miter
            };
            if (dashArray is { Length: > 1 } && dashArray.All(d => d > 0)) pen.DashPattern = dashArray.Select(d => (float)d).ToArray();
            return pen;
        }

        private static Font CreateFont(string fontFamily, double fontSize, double fontWeight)
        {
            var style = fontWeight >= FontWeights.Bold ? FontStyle.Bold : FontStyle.Regular;
            var family = string.IsNullOrEmpty(fontFamily) ? FontFamily.GenericSansSerif.Name : fontFamily;
            return new Font(family, (float)Math.Max(1, fontSize), style, GraphicsUnit.Pixel);
        }

        private static StringFormat CreateFormat()
        {
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return format;
        }
        #endregion
    }
}
