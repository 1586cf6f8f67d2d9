using System;
using System.Globalization;

namespace CanCommunication.CommonForms
{
	/// <summary>
	/// Message IDs as the grids show and accept them. Stored IDs are decimal with "x" appended for an extended ID; shown in
	/// hex or decimal by the CAN number format; typed text may force hex with "h" or decimal with "d:".
	/// </summary>
	public static class CanMessageIdText
	{
		public static string Format(string messageId, CanBusDataType format)
		{
			string id = messageId ?? "";
			bool extended = id.EndsWith("x", StringComparison.Ordinal);
			if (format != CanBusDataType.RawHex || !uint.TryParse(extended ? id.Substring(0, id.Length - 1) : id, NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
				return id;
			return value.ToString(extended ? "X8" : "X3") + (extended ? "x" : "");
		}

		/// <summary>The stored form of typed text; text that is no ID is returned as typed (sending reports it).</summary>
		public static string ParseEditor(string text, CanBusDataType format)
		{
			string id = (text ?? "").Trim();
			bool extended = id.EndsWith("x", StringComparison.OrdinalIgnoreCase);
			string digits = extended ? id.Substring(0, id.Length - 1) : id;
			bool hex = format == CanBusDataType.RawHex;
			if (digits.StartsWith("d:", StringComparison.OrdinalIgnoreCase)) { hex = false; digits = digits.Substring(2); }
			else if (digits.StartsWith("h", StringComparison.OrdinalIgnoreCase)) { hex = true; digits = digits.Substring(1); }
			if (!uint.TryParse(digits, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
				return text;
			return value.ToString(CultureInfo.InvariantCulture) + (extended ? "x" : "");
		}
	}
}
