using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// Draws vector toolbar icons at the toolbar's current DPI.
    ///
    /// Each icon is rendered fresh by PikaIcons.Create at the pixel size that matches the
    /// toolbar's DPI, and is redrawn whenever that DPI changes, so nothing is scaled at
    /// render time.
    /// </summary>
    public static class EditorToolbarIcons
    {
        /// <summary>
        /// Gives a toolbar vector icons that track its DPI and refresh whenever that changes.
        /// </summary>
        public static void Apply(ToolStrip toolbar)
        {
            // Each toolbar keeps its own binding state.
            new IconBinding(toolbar).Refresh();
        }

        private static Bitmap Draw(string kind, int size)
        {
            // Renders the icon for the kind directly at the requested size.
            return PikaIcons.Create( kind, size );
        }

        /// <summary>
        /// The live state for one toolbar instance: the icons currently attached to its items and
        /// the handlers keeping them matched to its current DPI.
        /// </summary>
        private sealed class IconBinding
        {
            private readonly ToolStrip toolbar;
            private int lastSize;

            /// <summary>
            /// The images attached to items, so each can be disposed when replaced or when the
            /// toolbar goes away.
            /// </summary>
            private readonly Dictionary<ToolStripItem, Bitmap> images = new Dictionary<ToolStripItem, Bitmap>();

            public IconBinding(ToolStrip toolbar)
            {
                this.toolbar = toolbar;

                // Refresh once the window handle exists and the toolbar reports its real DPI.
                toolbar.HandleCreated += RefreshOnEvent;

                // Covers every later DPI change.
                toolbar.WhenDpiChangedAfterParent(RefreshOnEvent);

                // Free the attached images when the toolbar is disposed.
                toolbar.Disposed += delegate
                {
                    foreach (Bitmap icon in images.Values)
                    {
                        icon.Dispose();
                    }

                    images.Clear();
                };
            }

            private void RefreshOnEvent(object sender, EventArgs args)
            {
                Refresh();
            }

            public void Refresh()
            {
                // A DPI change can reach a toolbar that is already disposed; its items are gone.
                if (toolbar.IsDisposed)
                {
                    return;
                }

                float dpi = 96f;
                dpi = toolbar.CurrentDpi;

                // Scale the 16 pixel base size in float and round, so a fractional DPI is not
                // truncated.
                int size = Math.Max( 16, (int) Math.Round( 16f * dpi / 96f ) );

                // The size is unchanged, so there is nothing to redraw.
                if (size == lastSize)
                {
                    return;
                }

                lastSize = size;

                // Match the toolbar's image size to the icons drawn below.
                toolbar.ImageScalingSize = new Size( size, size );

                foreach (ToolStripItem item in toolbar.Items)
                {
                    string icon = item.Name switch
                    {
                        "toolStripButton_InsertNew" or "toolStripButton_NewSeq" => "new",
                        "toolStripButton_Up" => "up",
                        "toolStripButton_Down" => "down",
                        "toolStripButton_Copy" => "copy",
                        "toolStripButton_Paste" => "paste",
                        "toolStripButton_Delete" or "toolStripButton_DelSeq" => "delete",
                        "toolStripButton_RenameSeq" => "rename",
                        "toolStripButton_Play" => "play",
                        "toolStripButton_Stop" => "stop",
                        _ => null,
                    };

                    if (icon == null)
                    {
                        continue;
                    }

                    // Remember the image attached so far, so it can be disposed once replaced.
                    images.TryGetValue( item, out Bitmap previous );

                    // Draw the icon at exactly the toolbar's image size, so no scaling is needed.
                    Bitmap drawn = Draw( icon, size );
                    item.ImageScaling = ToolStripItemImageScaling.None;

                    // Color.Empty keeps the image as rendered.
                    item.ImageTransparentColor = Color.Empty;
                    item.Image = drawn;
                    images[item] = drawn;

                    if (previous != null)
                    {
                        previous.Dispose();
                    }
                }
            }
        }
    }
}
