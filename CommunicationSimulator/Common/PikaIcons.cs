/*
 * Loads embedded PNG icons by kind and size, scales them to the current DPI, and keeps toolbar
 * items and form title icons pointed at them. Watch hooks a form: once it is shown, each ToolStrip
 * in its control tree gets a Binding, and the title icon is chosen from the form text. A Binding
 * recognises an item's image either by the kind Create stored in its Tag or by a 16x16 pixel
 * fingerprint matched against an index built from the embedded 16-pixel resources. It then swaps
 * in a freshly sized copy. Bitmaps a Binding creates are disposed when replaced or when their
 * strip is disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace Common
{
    // Toolbar and title icons are the project's licensed Pika icons. They are
    // embedded instead of resolved from the current directory, so every EXE has
    // the same appearance when installed or launched elsewhere.
    public static class PikaIcons
    {
        /// <summary>
        /// Set only after Index finishes scanning, so a throw part-way leaves it false and the next
        /// Binding rescans.
        /// </summary>
        private static bool indexed;
        [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool DestroyIcon(IntPtr icon);
        public static string RoleKind(string title)
        {
            // Removes mnemonic ampersands. For example, "&TCP Server (port 502)" becomes "TCP
            // Server (port 502)" here and "TCP Server" after the cut below, which gives
            // "role-server".
            string label = (title ?? "").Replace("&", "").Trim();
            // The lambda captures the variable label, so it sees the truncated value assigned
            // below.
            Func<string, bool> Ends = (word) =>
                label.Equals(word, StringComparison.OrdinalIgnoreCase) ||
                label.EndsWith(" " + word, StringComparison.OrdinalIgnoreCase);
            int parenthesis = label.IndexOf(" (", StringComparison.Ordinal);
            if (parenthesis >= 0) label = label.Substring(0, parenthesis);
            if (Ends("Server")) return "role-server";
            // A word counts only when it is the whole label or follows a space, so "Multiserver"
            // matches nothing and returns null.
            if (Ends("Client") || Ends("Master")) return "role-client";
            if (Ends("Sniffer")) return "role-sniffer";
            return null;
        }

        public static Icon CreateWindowIcon(string kind, int size = 16)
        {
            using (var image = Create(kind, size))
            {
                // GetHicon allocates an unmanaged icon handle that has to be released with
                // DestroyIcon in the finally block.
                IntPtr handle = image.GetHicon();
                try
                {
                    // The icon wrapping the handle does not own it; hand the
                    // caller an independent copy before the handle is destroyed.
                    using (var icon = Icon.FromHandle(handle))
                    {
                        return (Icon)icon.Clone();
                    }
                }
                finally { try { DestroyIcon(handle); } catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException) { } } // no user32 on Mono
            }
        }

        public static Bitmap Create(string kind, int size = 16)
        {
            // Accepted sizes are 1 to 512. Larger requests are still served from the 256-pixel
            // source by upscaling.
            if (size < 1 || size > 512) throw new ArgumentOutOfRangeException("size");

            int[] Sizes = { 16, 20, 24, 32, 48, 64, 128, 256 };
            int source = Sizes[Sizes.Length - 1];
            // Picks the smallest stored size at least as large as requested. For example, 30 picks
            // 32 and is scaled down, while 300 finds none and keeps 256.
            foreach (int candidate in Sizes) if (candidate >= size) { source = candidate; break; }

            // Manifest names are explicit; do not derive from a directory path.
            string resourceName = "Common.Pikaicons." + kind + "." + source + ".png";
            var assembly = typeof(PikaIcons).Assembly;
            using (var resource = assembly.GetManifestResourceStream(resourceName) ??
                throw new InvalidOperationException("Missing licensed toolbar icon: " + kind))
            using (var bitmap = new Bitmap(resource))
            {
                // The returned bitmap is a copy, so it stays separate from the bitmap disposed
                // with the resource stream. Tag records the kind so Binding can recognise it
                // without fingerprinting.
                if (size == source) { var exact = (Bitmap)bitmap.Clone(); exact.Tag = kind; return exact; }
                var scaled = new Bitmap(size, size);
                using (var graphics = Graphics.FromImage(scaled)) {
                    // SourceCopy writes the scaled pixels, alpha included, without blending them
                    // onto the blank bitmap.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.DrawImage(bitmap, 0, 0, size, size);
                }
                scaled.Tag = kind; return scaled;
            }
        }

        /// <summary>
        /// Only 16x16 images get a key; any other size returns null and is never recognised this
        /// way.
        /// </summary>
        private static string Fingerprint(Bitmap image)
        {
            if (image.Width != 16 || image.Height != 16) return null;
            // 256 pixels at 4 bytes each give 1024 bytes, stored from the low byte of ToArgb up.
            // Because the key compares every pixel exactly, a single changed pixel gives no match.
            var raw = new byte[16 * 16 * 4]; int j = 0;
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) {
                int argb = image.GetPixel(x, y).ToArgb();
                raw[j++] = (byte)argb; raw[j++] = (byte)(argb >> 8);
                raw[j++] = (byte)(argb >> 16); raw[j++] = (byte)(argb >> 24);
            }
            return Convert.ToBase64String(raw);
        }

        /// <summary>
        /// Maps a fingerprint string to an icon kind. If two icons have identical pixels, the kind
        /// indexed later wins.
        /// </summary>
        private static readonly Dictionary<string, string> Fingerprints = new Dictionary<string, string>();
        private static void Index()
        {
            if (indexed) return;
            foreach (string resource in typeof(PikaIcons).Assembly.GetManifestResourceNames())
            {
                const string Prefix = "Common.Pikaicons.", Suffix = ".16.png";
                if (!resource.StartsWith(Prefix, StringComparison.Ordinal) ||
                    !resource.EndsWith(Suffix, StringComparison.Ordinal)) continue;
                // For example, "Common.Pikaicons.role-server.16.png" yields the kind
                // "role-server".
                string kind = resource.Substring(Prefix.Length, resource.Length - Prefix.Length - Suffix.Length);
                using (var image = Create(kind, 16)) {
                    Fingerprints[Fingerprint(image)] = kind;
                    using (var keyed = (Bitmap)image.Clone()) {
                        // A second key for a copy whose magenta pixels were made transparent maps
                        // that variant to the same kind.
                        keyed.MakeTransparent(Color.Magenta);
                        Fingerprints[Fingerprint(keyed)] = kind;
                    }
                }
            }
            indexed = true;
        }

        /// <summary>
        /// Shown is raised once, so Watch has to run before the form is first shown. Tool strips
        /// added after that are never visited.
        /// </summary>
        public static void Watch(Form form)
        {
            Icon ownedIcon = null;
            form.Shown += (sender, e) => { Visit(form); SetSmallPng_Icon(); };
            form.WhenDpiChanged((sender, e) => SetSmallPng_Icon());
            form.Disposed += (sender, e) => { if (ownedIcon != null) ownedIcon.Dispose(); };

            void SetSmallPng_Icon()
            {
                string kind = RoleKind(form.Text); if (kind == null) return;
                // Scales 16 by DPI over 96, with a floor of 16, so 144 DPI gives 24.
                var dpiSize = Math.Max(16, (int)Math.Round((double)16 * form.CurrentDpi / 96f));
                var icon = CreateWindowIcon(kind, dpiSize); if (icon == null) return;
                // The new icon is assigned before the old one is disposed, so the form never holds
                // a disposed icon.
                form.Icon = icon; if (ownedIcon != null) ownedIcon.Dispose(); ownedIcon = icon;
            }
        }

        private sealed class Binding
        {
            private readonly ToolStrip strip;
            /// <summary>
            /// Holds the bitmap this binding put on each item, used to detect replaced or wrongly
            /// sized images and to dispose them.
            /// </summary>
            private readonly Dictionary<ToolStripItem, Bitmap> owned = new Dictionary<ToolStripItem, Bitmap>();
            /// <summary>
            /// Ensures each menu gets only one DropDownOpening handler, although Refresh runs again
            /// on every DPI change and every opening.
            /// </summary>
            private readonly HashSet<ToolStripDropDownItem> menus = new HashSet<ToolStripDropDownItem>();
            public Binding(ToolStrip strip)
            {
                this.strip = strip;
                Index();
                Refresh(strip.Items);
                // Re-read the owner DPI whenever the parent's DPI changes.
                strip.WhenDpiChangedAfterParent((_, __) => Refresh(strip.Items));
                strip.Disposed += (_, __) =>
                {
                    foreach (var image in owned.Values) image.Dispose();
                    owned.Clear(); menus.Clear();
                };
            }
            // Bind to semantic PNG resources. Keep working images that already
            // belong to this strip, but replace recognised images at the current scale.
            private void Refresh(ToolStripItemCollection items)
            {
                // At 120 DPI this gives 20 pixels, and below 96 DPI it stays at 16.
                int scale = Math.Max(16, (int)Math.Round(16f * strip.CurrentDpi / 96f));
                strip.ImageScalingSize = new Size(scale, scale);
                foreach (ToolStripItem item in items)
                {
                    string kind = item.Image?.Tag as string;
                    if (kind == null && item.Image is Bitmap source)
                    {
                        string fingerprint = Fingerprint(source);
                        if (fingerprint != null) Fingerprints.TryGetValue(fingerprint, out kind);
                    }
                    // Replaces the image when the binding has not set it yet, when other code
                    // swapped it, or when its width no longer matches the scale.
                    if (kind != null && (!owned.TryGetValue(item, out Bitmap current)
                        || current != item.Image || current.Width != scale))
                    {
                        var replacement = Create(kind, scale);
                        // The PNG carries its own alpha, so no colour is keyed out.
                        item.ImageTransparentColor = Color.Empty;
                        // The image already has the real pixel size; do not let
                        // WinForms scale it a second time.
                        item.ImageScaling = ToolStripItemImageScaling.None;
                        item.Image = replacement;
                        // The previous owned bitmap is disposed only after the item already shows
                        // its replacement.
                        current?.Dispose(); owned[item] = replacement;
                    }
                    // Dropdown menus are populated lazily. Refresh each parent
                    // branch as it opens.
                    if (item is ToolStripDropDownItem menu)
                    {
                        if (menus.Add(menu)) menu.DropDownOpening += (_, __) => Refresh(menu.DropDownItems);
                        Refresh(menu.DropDownItems);
                    }
                }
            }
        }

        /// <summary>
        /// Each Binding stays reachable through the handlers it subscribes on its strip, so it is
        /// not stored here.
        /// </summary>
        private static void Visit(Control parent)
        {
            if (parent is ToolStrip strip) new Binding(strip);
            foreach (Control child in parent.Controls) Visit(child);
        }
    }
}
