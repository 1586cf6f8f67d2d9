/*
 * The mouse-up handler of the CAN receive grid's in-cell text editor turns a selection of hex or
 * decimal byte values into a "Watch As" context menu. It widens the selection to whole byte tokens
 * found by a regular expression and parses them into bytes. It then builds a menu whose entries
 * depend on whether 1, 2, 4, 8 or some other number of bytes was selected, each previewing the
 * bytes through ConvertBytesToString or ByteArrayToString. Each selectable entry routes its click
 * to WatchAsDataType. The menu's Tag carries a CanByteSelection with the row's message and a bit
 * offset and length. Each mouse-up disposes the menu from the previous one, so at most one such
 * menu is attached at a time.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using TimeoutException = System.TimeoutException;
using CanCommunication;
using static CanCommunication.CanRxMessages;
using static Common.Utilities;
using Common;
using System.Drawing.Design;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Text.RegularExpressions;
using DynamicTypeDescriptor;
using CommunicationsHandlerSystem;

namespace CommunicationSimulator
{
    //************************************************************************************************************************
    // Windows Form
    //************************************************************************************************************************

    public partial class ChromeForm : Form
    {
        /// <summary>
        /// Runs after every mouse-up in the editing text box, whether or not text was selected. It
        /// rebuilds the context menu from the current selection, attaches it to the control, and
        /// shows it at once only for a right click.
        /// </summary>
        void TextBox1_MouseUp(object sender, MouseEventArgs e)
        {
            // EditingControl is null when no cell is in edit mode, and a cast of null gives null,
            // so the check below catches that case. A non-null editing control that is not a
            // TextBoxBase would make this cast throw InvalidCastException.
            var EditControl = (TextBoxBase)mCanReceiveDockableWindow.DataGridView.EditingControl;

            // Both the editor and a current row are needed, because the selected bytes are read
            // from the editor and the message they belong to is read from the row.
            if (EditControl is null || mCanReceiveDockableWindow.DataGridView.CurrentRow is null) return;

            var selected = EditControl.SelectedText;
            var selstart = EditControl.SelectionStart;
            // This cast assumes the grid rows are bound to CanRxMessage items. The message's
            // DataRenderType later decides how the text is tokenized.
            var message = (CanRxMessage)mCanReceiveDockableWindow.DataGridView.CurrentRow.DataBoundItem;
            // Starts empty and is replaced by the parsed bytes once at least one byte token
            // overlaps the selection.
            byte[] selBytes = Array.Empty<byte>();

            // Remove Popup Menu
            if (EditControl.ContextMenuStrip is not null)
            {
                // The menu from the previous mouse-up is detached before it is disposed, so the
                // control never holds a disposed menu. This runs before the empty-selection check,
                // so a click with no selection leaves the control with no menu at all.
                var menu = EditControl.ContextMenuStrip;
                EditControl.ContextMenuStrip = null;
                menu.Dispose();
            }

            // No text selected
            if (string.IsNullOrWhiteSpace(selected))
                return;

            // Get Message Type
            bool HexString = message.DataRenderType == CanBusDataType.Hex;

            // If not Hex or Decimal, return
            if (!HexString && message.DataRenderType != CanBusDataType.Decimal) return;

            // Find the byte values in the text
            var types = Regex.Matches(EditControl.Text, HexString ? @"[0-9A-Fa-f]{2}" : @"[0-9]{3}").Cast<Match>().ToArray();
            // selend is one past the last selected character. For example, a selection starting at
            // 1 with length 3 gives selend 4.
            var selend = (selstart + EditControl.SelectionLength);
            // A token overlaps the selection when it ends after selstart and begins before selend.
            // For text "1A 2B 3C" the tokens sit at 0, 3 and 6. A selection of "A 2" (start 1,
            // selend 4) matches tokens 0 and 3, so firstmatch is 0 and lastmatch is 1. A selection
            // that only partly covers a byte still takes the whole byte.
            var firstmatch = Array.FindIndex(types, t => t.Index + t.Length > selstart && t.Index < selend);
            // Searching from the end gives the last overlapping token. The overlapping tokens are
            // contiguous, so every token from firstmatch to lastmatch is inside the range.
            var lastmatch = Array.FindLastIndex(types, t => t.Index + t.Length > selstart && t.Index < selend);
            // firstmatch is -1 when the selection touches no token, for example when only
            // separator characters are selected. In that case no menu is built.
            if (firstmatch < 0 || lastmatch < firstmatch) return;

            // Get the start and length to highlight, and selected bytes
            var selBitOffset = firstmatch;
            // Hex tokens are parsed with NumberStyles.HexNumber, so "1A" becomes 26. Decimal
            // tokens use NumberStyles.None (0), so "026" becomes 26. The decimal pattern needs
            // exactly three digits, so only zero-padded values are found. A three-digit value
            // above 255, such as "300", makes byte.Parse throw OverflowException.
            selBytes = types.Skip(firstmatch).Take(lastmatch - firstmatch + 1).Select(t => byte.Parse(t.Value, HexString ? NumberStyles.HexNumber : 0, CultureInfo.InvariantCulture)).ToArray();

            // select the corect bytes
            EditControl.Select(types[firstmatch].Index, types[lastmatch].Index + types[lastmatch].Length - types[firstmatch].Index);

            // The byte count picks the menu layout. Exactly 8, 4, 2 or 1 bytes get numeric
            // interpretations of that width, and any other count falls through to the
            // binary-and-ASCII-only branch.
            var bytes = selBytes.Length;

            // Create Popup Menu
            ContextMenuStrip menu1 = new();

            // 8 Byte Data Type's
            if (bytes == 8)
            {
                // The 8-byte layout offers raw views, then Float64, Int64 and UInt64, each in a
                // big-endian (MSB) and a little-endian (LSB) form, then ASCII in both byte orders.
                ToolStripMenuItem menuitem;
                menuitem = new ToolStripMenuItem();
                // This header has no Tag and no Click handler, so it only serves as a label above
                // the choices.
                menuitem.Text = "Watch As:";
                menu1.Items.Add(menuitem);
                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                // Every preview in brackets is computed now, from the bytes as they stand when the
                // menu is built. The raw views always use big-endian order, which keeps the bytes
                // in the order they appear in the text.
                menuitem.Text = "RawHex [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Hex) + "]";
                menuitem.Tag = CanBusDataType.Hex;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawDec [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Decimal) + "]";
                menuitem.Tag = CanBusDataType.Decimal;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                // In menu text a single ampersand marks a mnemonic, so the doubled "&&" shows one
                // literal "&".
                menuitem.Text = "RawBin [1's && 0's]";
                menuitem.Tag = CanBusDataType.Binary;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                // The MSB entry uses CanBusByteOrder.Big and the LSB entry uses
                // CanBusByteOrder.Little. Both entries carry the same Tag, and their conversions
                // differ only in the byte order passed.
                menuitem.Text = "Float 64 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Float64) + "]";
                menuitem.Tag = CanBusDataType.Float64;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Float 64 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.Float64) + "]";
                menuitem.Tag = CanBusDataType.Float64;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Signed Integer 64 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Int64) + "]";
                menuitem.Tag = CanBusDataType.Int64;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Signed Integer 64 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.Int64) + "]";
                menuitem.Tag = CanBusDataType.Int64;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Integer 64 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.UInt64) + "]";
                menuitem.Tag = CanBusDataType.UInt64;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Integer 64 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.UInt64) + "]";
                menuitem.Tag = CanBusDataType.UInt64;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                // ByteArrayReplaceByte is called with 0 and 32 (the space code) and works on a
                // clone. This way neither the replacement nor the Array.Reverse further down
                // alters selBytes, which is still used for the Tag length. Trim then drops the
                // spaces at both ends of the preview.
                var asciibytes = ByteArrayReplaceByte((byte[])selBytes.Clone(), 0, 32);

                menuitem = new ToolStripMenuItem();
                // The MSB preview shows the bytes in the order they appear in the text.
                menuitem.Text = "Ascii (MSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                // Array.Reverse works in place on asciibytes, so the LSB preview built next shows
                // the same characters in reverse order. For example, bytes [x, y] preview as x,y
                // for MSB and as y,x for LSB.
                Array.Reverse(asciibytes);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (LSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);
            }
            else if (bytes == 4)
            {
                // The 4-byte layout matches the 8-byte one, with Float32, Int32 and UInt32 in
                // place of the 64-bit types.
                ToolStripMenuItem menuitem;
                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Watch As:";
                menu1.Items.Add(menuitem);
                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawHex [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Hex) + "]";
                menuitem.Tag = CanBusDataType.Hex;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawDec [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Decimal) + "]";
                menuitem.Tag = CanBusDataType.Decimal;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawBin [1's && 0's]";
                menuitem.Tag = CanBusDataType.Binary;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Float 32 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Float32) + "]";
                menuitem.Tag = CanBusDataType.Float32;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Float 32 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.Float32) + "]";
                menuitem.Tag = CanBusDataType.Float32;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Signed Integer 32 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Int32) + "]";
                menuitem.Tag = CanBusDataType.Int32;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Signed Integer 32 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.Int32) + "]";
                menuitem.Tag = CanBusDataType.Int32;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Integer 32 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.UInt32) + "]";
                menuitem.Tag = CanBusDataType.UInt32;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Integer 32 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.UInt32) + "]";
                menuitem.Tag = CanBusDataType.UInt32;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                var asciibytes = ByteArrayReplaceByte((byte[])selBytes.Clone(), 0, 32);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (MSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                Array.Reverse(asciibytes);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (LSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);
            }
            else if (bytes == 2)
            {
                // The 2-byte layout has no floating-point pair. It offers Int16 and UInt16 in both
                // byte orders, along with the raw and ASCII views.
                ToolStripMenuItem menuitem;
                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Watch As:";
                menu1.Items.Add(menuitem);
                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawHex [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Hex) + "]";
                menuitem.Tag = CanBusDataType.Hex;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawDec [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Decimal) + "]";
                menuitem.Tag = CanBusDataType.Decimal;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawBin [1's && 0's]";
                menuitem.Tag = CanBusDataType.Binary;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Signed Word 16 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Int16) + "]";
                menuitem.Tag = CanBusDataType.Int16;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Signed Word 16 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.Int16) + "]";
                menuitem.Tag = CanBusDataType.Int16;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Word 16 (MSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.UInt16) + "]";
                menuitem.Tag = CanBusDataType.UInt16;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Word 16 (LSB) [" + ConvertBytesToString(selBytes, CanBusByteOrder.Little, CanBusDataType.UInt16) + "]";
                menuitem.Tag = CanBusDataType.UInt16;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                var asciibytes = ByteArrayReplaceByte((byte[])selBytes.Clone(), 0, 32);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (MSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                Array.Reverse(asciibytes);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (LSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);
            }
            else if (bytes == 1)
            {
                // A single byte has no byte order, so its numeric entries appear once each. This
                // layout adds a submenu for picking a single bit, plus signed and unsigned byte
                // views.
                ToolStripMenuItem menuitem;
                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Watch As:";
                menu1.Items.Add(menuitem);
                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawHex [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Hex) + "]";
                menuitem.Tag = CanBusDataType.Hex;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawDec [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Decimal) + "]";
                menuitem.Tag = CanBusDataType.Decimal;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawBin [1's && 0's]";
                menuitem.Tag = CanBusDataType.Binary;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                // The "RawBit" parent item has no Tag and no Click handler. It only opens the
                // eight bit entries added to its DropDownItems.
                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawBit";
                menu1.Items.Add(menuitem);

                var submenu = new ToolStripMenuItem();
                // All eight bit entries carry the same Bit tag and differ only in their text. In
                // the pattern the X moves from the rightmost position (RawBit 1) to the leftmost
                // (RawBit 8), and the nibbles are split by a space.
                submenu.Text = "RawBit 1 - [oooo oooX]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 2 - [oooo ooXo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 3 - [oooo oXoo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 4 - [oooo Xooo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 5 - [oooX oooo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 6 - [ooXo oooo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 7 - [oXoo oooo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                submenu = new ToolStripMenuItem();
                submenu.Text = "RawBit 8 - [Xooo oooo]";
                submenu.Tag = CanBusDataType.Bit;
                submenu.Click += WatchAsDataType;
                menuitem.DropDownItems.Add(submenu);

                // This separator goes into the top-level menu, not the bit submenu, and divides
                // the raw views from the byte-value entries.
                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                // The signed preview uses CanBusDataType.Byte and the unsigned one uses UByte.
                // Both use big-endian order, which makes no difference for one byte.
                menuitem.Text = "Signed Byte 8 [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.Byte) + "]";
                menuitem.Tag = CanBusDataType.Byte;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "UnSigned Byte 8 [" + ConvertBytesToString(selBytes, CanBusByteOrder.Big, CanBusDataType.UByte) + "]";
                menuitem.Tag = CanBusDataType.UByte;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                var asciibytes = ByteArrayReplaceByte((byte[])selBytes.Clone(), 0, 32);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (MSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                Array.Reverse(asciibytes);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (LSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);
            }
            else
            {
                // Any count other than 1, 2, 4 or 8 reaches this branch, including 3, 5, 6, 7 and
                // more than 8 bytes. No fixed-width number is offered here, only the binary view
                // and the two ASCII orderings.
                ToolStripMenuItem menuitem;
                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Watch As:";
                menu1.Items.Add(menuitem);
                menu1.Items.Add(new ToolStripSeparator());

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "RawBin [1's && 0's]";
                menuitem.Tag = CanBusDataType.Binary;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                menu1.Items.Add(new ToolStripSeparator());

                var asciibytes = ByteArrayReplaceByte((byte[])selBytes.Clone(), 0, 32);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (MSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);

                Array.Reverse(asciibytes);

                menuitem = new ToolStripMenuItem();
                menuitem.Text = "Ascii (LSB) [" + ByteArrayToString(asciibytes).Trim() + "]";
                menuitem.Tag = CanBusDataType.Ascii;
                menuitem.Click += WatchAsDataType;
                menu1.Items.Add(menuitem);
            }
            // Offset and Length are stored in bits, taken from the token index and the byte count.
            // Selecting the third and fourth tokens (firstmatch 2, two bytes) gives Offset 16 and
            // Length 16. The offset counts every regex match in the text before the selection, so
            // it equals the byte position only when every match is a data byte.
            menu1.Tag = new CanByteSelection { Message = message, Offset = selBitOffset * 8, Length = selBytes.Length * 8 };
            // The menu stays attached to the control until the next mouse-up replaces it. A
            // left-button selection therefore attaches the menu without showing it, and a later
            // right-click brings it up. A right-button mouse-up shows it at once at the cursor
            // position given by e.X and e.Y.
            EditControl.ContextMenuStrip = menu1;

            // Show Popup Menu
            if (e.Button == MouseButtons.Right)
                menu1.Show(EditControl, new(e.X, e.Y));

        }
    }
}
