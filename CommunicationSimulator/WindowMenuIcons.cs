/*
 * Puts icons on menu items and their nested drop-downs, keeping every bitmap that Apply creates in
 * one list that Dispose frees. Apply picks a kind for each item: a Calculator title first, then
 * "window-group" for items that have children, then whatever PikaIcons.RoleKind returns. It sizes
 * the icon to the owner's DPI and skips items whose current image already matches. Items left
 * without an image get a bitmap from Draw. Draw uses a PikaIcons kind when the title maps to one,
 * and otherwise hand-draws a 16×16 icon chosen by keywords in the title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Common;

namespace CommunicationSimulator
{
    internal sealed class WindowMenuIcons : IDisposable
    {
        /// <summary>
        /// Holds the bitmaps created by Apply, which Dispose releases.
        /// </summary>
        private readonly List<Image> owned = new List<Image>();

        internal void Apply(ToolStripItemCollection items)
        {
            foreach (object item in items)
            {
                ToolStripMenuItem menu = item as ToolStripMenuItem;
                if (menu != null)
                {
                    // Ampersands are stripped only for the Calculator test, so a title like
                    // "&Calculator" still matches.
                    string kind = menu.Text.Replace("&", "").StartsWith("Calculator", StringComparison.OrdinalIgnoreCase) ? "calculator" : menu.HasDropDownItems ? "window-group" : PikaIcons.RoleKind(menu.Text);
                    if (kind != null)
                    {
                        // The size is 16 scaled by DPI/96 and never less than 16, for example 144
                        // DPI → 24 px, no owner → 96 → 16 px, and 72 DPI → 12 → clamped to 16.
                        int px = Math.Max(16, (int)Math.Round(16 * ((menu.Owner != null ? (float?)menu.Owner.CurrentDpi : null) ?? 96f) / 96f));
                        // An image whose Tag equals the kind and whose width equals px is kept, so
                        // calling Apply again at the same DPI adds no new bitmaps.
                        if (!(menu.Image != null && menu.Image.Tag as string == kind && menu.Image.Width == px))
                        {
                            Bitmap icon = PikaIcons.Create(kind, px);
                            owned.Add(icon);
                            menu.ImageTransparentColor = Color.Empty;
                            // Scaling is off because the bitmap is already drawn at the DPI size.
                            menu.ImageScaling = ToolStripItemImageScaling.None;
                            menu.Image = icon;
                        }
                    }
                    // This runs after the kind step, so only items still without any image get a
                    // fallback.
                    if (menu.Image == null)
                    {
                        Bitmap fallback = Draw(menu.Text);
                        owned.Add(fallback);
                        menu.Image = fallback;
                    }
                    // Recursion covers every nested level of the menu.
                    Apply(menu.DropDownItems);
                }
            }
        }

        internal static Bitmap Draw(string title)
        {
            string pika = PikaIcons.RoleKind(title);
            if (pika != null)
            {
                return PikaIcons.Create(pika, 16);
            }
            string value = (title ?? "").Replace("&", "").ToLowerInvariant();
            // A title with none of these keywords gets a PikaIcons kind: community, then reset,
            // then "open all", and otherwise a single window.
            if (!value.Contains("client") && !value.Contains("server") && !value.Contains("gain") &&
                !value.Contains("offset") && !value.Contains("modbus") && !value.Contains("opc") &&
                !value.Contains("fdx") && !value.Contains("profinet") && !value.Contains("ethercat"))
            {
                return PikaIcons.Create(value.Contains("community") ? "community" : value.Contains("reset") ? "layout-reset" : value.Contains("open all") ? "window" : "window-single", 16);
            }
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen p = new Pen(Color.FromArgb(42, 101, 161), 1.3f))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(228, 240, 251)))
            using (Pen arrow = new Pen(Color.FromArgb(35, 143, 85), 1.5f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
                string lower = (title ?? "").Replace("&", "").ToLowerInvariant();
                // The branches are tested in order and the first match wins, so "Reset Modbus
                // Server" draws the reset icon rather than the server icon.
                if (lower.Contains("community"))
                {
                    g.DrawLine(p, 4, 6, 8, 11); g.DrawLine(p, 12, 6, 8, 11); g.DrawLine(p, 4, 5, 12, 5);
                    foreach (Point n in new[] { new Point(4, 4), new Point(12, 4), new Point(8, 11) })
                    {
                        g.FillEllipse(fill, n.X - 2, n.Y - 2, 4, 4); g.DrawEllipse(p, n.X - 2, n.Y - 2, 4, 4);
                    }
                }
                else if (lower.Contains("gain") || lower.Contains("offset"))
                {
                    g.DrawLines(p, new[] { new Point(2, 2), new Point(2, 13), new Point(14, 13) });
                    g.DrawLine(arrow, 4, 11, 13, 3); g.DrawLine(p, 7, 12, 7, 14); g.DrawLine(p, 1, 7, 3, 7);
                }
                else if (lower.Contains("reset"))
                {
                    Window(g, p, fill, 4, 3, 10, 10); g.DrawArc(arrow, 1, 7, 8, 7, 20, 250);
                    g.DrawLines(arrow, new[] { new Point(1, 10), new Point(1, 6), new Point(5, 7) });
                }
                else if (lower.Contains("client") || lower.Contains("server"))
                {
                    bool server = lower.Contains("server");
                    // The first of modbus, fdx or opc in the title sets the pen colour, and any
                    // other title (for example profinet or ethercat) gets the orange pen.
                    using (Pen type = new Pen(lower.Contains("modbus") ? Color.FromArgb(36, 132, 86) : lower.Contains("fdx") ? Color.FromArgb(126, 76, 171) : lower.Contains("opc") ? Color.FromArgb(42, 117, 179) : Color.FromArgb(207, 110, 34), 1.4f))
                    {
                        g.FillRectangle(fill, 1, 2, 9, 10); g.DrawRectangle(type, 1, 2, 9, 10);
                        if (server) { g.DrawLine(type, 3, 5, 8, 5); g.DrawLine(type, 3, 8, 8, 8); g.DrawEllipse(type, 3, 10, 1, 1); }
                        else { g.DrawLine(type, 3, 5, 5, 7); g.DrawLine(type, 5, 7, 3, 9); g.DrawLine(type, 6, 9, 8, 9); }
                        // Server arrows run from x 14 to 10, pointing toward the box, and client
                        // arrows run from 10 to 14; the arrowhead is drawn at x2 with arms 2 px
                        // back.
                        int x1 = server ? 14 : 10, x2 = server ? 10 : 14;
                        g.DrawLine(arrow, x1, 13, x2, 13); g.DrawLines(arrow, new[] { new Point(x2 + (server ? 2 : -2), 11), new Point(x2, 13), new Point(x2 + (server ? 2 : -2), 15) });
                    }
                }
                else if (lower.Contains("open all"))
                {
                    Window(g, p, fill, 1, 1, 8, 7); Window(g, p, fill, 6, 7, 8, 7);
                }
                else
                {
                    Window(g, p, fill, 2, 2, 12, 11);
                }
                return bmp;
            }
        }
        private static void Window(Graphics g, Pen outline, Brush fill, int x, int y, int width, int height)
        {
            g.FillRectangle(fill, x, y, width, height); g.DrawRectangle(outline, x, y, width, height); g.DrawLine(outline, x, y + 3, x + width, y + 3);
        }
        /// <summary>
        /// The list is cleared after disposal, so a second Dispose does nothing.
        /// </summary>
        public void Dispose() { foreach (Image image in owned) { image.Dispose(); } owned.Clear(); }
    }
}
