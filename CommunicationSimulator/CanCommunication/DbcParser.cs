/*
 * Turns DBC text into message descriptors in two passes. The line scan builds messages from BO_
 * lines and signals from SG_ lines. At the same time it buffers CM_, SIG_VALTYPE_, SG_MUL_VAL_ and
 * VAL_ statements, which can span lines, until an unquoted semicolon ends each one. The buffered
 * statements are applied only after every message exists, so they can name messages defined later
 * in the file. A final pass per message checks float lengths and multiplexer types, adds implicit
 * conditions for mN signals, and walks each signal's selector chain. Failures surface as
 * FormatException prefixed with the source line.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CanCommunication;

/// <summary>
/// An inclusive range of selector values. A plain mN signal gets a single range with Minimum equal
/// to Maximum, and SG_MUL_VAL_ rejects ranges written backwards.
/// </summary>
public sealed class DbcMultiplexRange
{
    public ulong Minimum { get; set; }
    public ulong Maximum { get; set; }
}

/// <summary>
/// Ties a signal to one selector signal and the value ranges of that selector. ApplyMetadata allows
/// at most one condition per selector on a signal, and ValidateGraph checks the ranges against the
/// selector's bit width.
/// </summary>
public sealed class DbcMultiplexCondition
{
    public DbcSignalDescriptor Selector { get; set; } = null!;
    public List<DbcMultiplexRange> Ranges { get; set; } = new();
}

internal static class DbcParser
{
    /// <summary>
    /// Matches an optional sign, then an integer, a decimal or a leading-dot fraction, then an
    /// optional exponent, for example "-1.5e3" or ".25". The same pattern is repeated inside the
    /// tokenizer in ApplyMetadata.
    /// </summary>
    const string Number = @"[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?";
    /// <summary>
    /// Matches a double-quoted string in which a backslash escapes the next character, so "a\"b" is
    /// read as one token.
    /// </summary>
    const string Quoted = @"""(?:\\.|[^""\\])*""";
    /// <summary>
    /// Every regex here is capped at one second. A timeout raises RegexMatchTimeoutException, which
    /// Parse converts into a line-numbered FormatException.
    /// </summary>
    static System.Text.RegularExpressions.Match Match(string text, string pattern) => Regex.Match(text, pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Expects the text to be wrapped in quote characters and drops its first and last character
    /// without checking them. Only \n, \r, \t, \" and \\ are decoded. Any other escape keeps its
    /// backslash, so "a\qb" becomes a\qb, and a lone backslash just before the closing quote is
    /// kept as it is.
    /// </summary>
    internal static string Unquote(string text)
    {
        var builder = new StringBuilder();
        for (int i = 1; i < text.Length - 1; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length - 1)
            {
                char e = text[++i];
                if (e == 'n') builder.Append('\n'); else if (e == 'r') builder.Append('\r'); else if (e == 't') builder.Append('\t');
                else if (e == '"' || e == '\\') builder.Append(e); else { builder.Append('\\'); builder.Append(e); }
            }
            else builder.Append(c);
        }
        return builder.ToString();
    }
    static double Numeric(string value)
    {
        // A literal too large for a double either parses to infinity, which the next check
        // rejects, or throws OverflowException, which Parse also turns into a line-numbered error.
        var result = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (double.IsNaN(result) || double.IsInfinity(result)) throw new FormatException("Non-finite numeric definition.");
        // An underflow to zero from a non-zero literal is invalid, while a written zero is allowed.
        if (result == 0 && Match(value.Split('e', 'E')[0], "[1-9]").Success) throw new FormatException("Numeric definition underflows the supported range.");
        return result;
    }
    /// <summary>
    /// The key is the decimal identifier, with an "x" suffix for extended frames. For example,
    /// 2364540158 minus bit 31 is 217056510, so the key is "217056510x", while 100 stays "100".
    /// NumberStyles.None accepts digits only, and values above uint range throw OverflowException.
    /// </summary>
    internal static string MessageKey(string value)
    {
        // DBC encodes extended message IDs as their 29-bit value with bit 31
        // set, for example 2364540158.
        var parsed = uint.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
        // 0xC0000000 maps to the Vector__XXX key. Its signals get only a loose layout check, and
        // Parse removes the message from its result.
        if (parsed == 0xC0000000) return "Vector__XXX";
        bool extended = (parsed & 0x80000000) != 0;
        uint id = parsed & 0x7FFFFFFF;
        // Standard identifiers must fit in 11 bits and extended ones in 29. A value of 2048
        // without bit 31 is therefore rejected.
        if (id > 0x1FFFFFFF || (!extended && id > 0x7FF)) throw new FormatException("Invalid CAN message identifier (extended IDs require bit 31).");
        return id.ToString(CultureInfo.InvariantCulture) + (extended ? "x" : "");
    }
    internal static List<DbcMessageDescriptor> Parse(string contents)
    {
        var messages = new List<DbcMessageDescriptor>();
        var byKey = new Dictionary<string, DbcMessageDescriptor>(StringComparer.Ordinal);
        // Each buffered metadata statement is stored with the line it started on, so errors found
        // later in ApplyMetadata still point at the source.
        var statements = new List<Tuple<int, string>>();
        DbcMessageDescriptor? current = null;
        var pending = new StringBuilder();
        int pendingLine = 0;
        // The quote and escape state persists across lines, so a semicolon inside a multi-line
        // comment string does not end the statement.
        bool quoted = false, escaped = false, skipNamespace = false;
        var lines = contents.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // A byte-order mark is removed only when it leads the trimmed line.
            string line = lines[i].Trim().TrimStart('\uFEFF');
            try
            {
                if (pending.Length == 0)
                {
                    // Everything from NS_ up to the next BS_ line is skipped. The check is made
                    // only between statements, so a buffered statement is never cut off by it.
                    if (line.StartsWith("NS_", StringComparison.Ordinal)) { skipNamespace = true; continue; }
                    if (skipNamespace && line.StartsWith("BS_", StringComparison.Ordinal)) skipNamespace = false;
                    if (skipNamespace) continue;
                }
                // While a statement is pending, every line is appended to it whatever its prefix.
                // Other keywords outside a statement fall through and are ignored unless they are
                // BO_ or SG_.
                if (pending.Length > 0 || Match(line, @"^(?:CM_\s+(?:BO_|SG_)(?:\s|$)|SIG_VALTYPE_(?:\s|$)|SG_MUL_VAL_(?:\s|$)|VAL_(?:\s|$))").Success)
                {
                    if (pending.Length == 0) pendingLine = i + 1;
                    foreach (char c in line)
                    {
                        pending.Append(c);
                        if (escaped) escaped = false;
                        else if (quoted && c == '\\') escaped = true;
                        else
                        {
                            if (c == '"') quoted = !quoted;
                            if (c == ';' && !quoted)
                            {
                                // Any text after the semicolon on the same line starts the next
                                // pending statement. If its keyword is unrecognized, ApplyMetadata
                                // discards it.
                                statements.Add(Tuple.Create(pendingLine, pending.ToString().Trim()));
                                pending.Clear();
                            }
                        }
                    }
                    // The newline is kept so that comment strings spanning several lines keep
                    // their line breaks.
                    if (pending.Length > 0) pending.Append('\n');
                    continue;
                }
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
                if (Match(line, @"^BO_(?:\s|$)").Success)
                {
                    // Captures the identifier, the message name, the payload length in bytes and
                    // the transmitting node.
                    var matchValue = Match(line, @"^BO_\s+(\d+)\s+(\w+)\s*:\s*(\d+)\s+(\w+)\s*$");
                    if (!matchValue.Success) throw new FormatException("Malformed BO_ message definition.");
                    string key = MessageKey(matchValue.Groups[1].Value);
                    int dlc = int.Parse(matchValue.Groups[3].Value, CultureInfo.InvariantCulture);
                    // The 64-byte limit allows CAN FD payloads.
                    if (dlc > 64) throw new FormatException("Message payload exceeds 64 bytes.");
                    if (byKey.ContainsKey(key)) throw new FormatException("Duplicate message ID " + key + ".");
                    current = new DbcMessageDescriptor { MessageID = key, MessageName = matchValue.Groups[2].Value, Dlc = dlc, Node = matchValue.Groups[4].Value };
                    messages.Add(current); byKey.Add(key, current);
                    continue;
                }
                if (Match(line, @"^SG_(?:\s|$)").Success)
                {
                    // Each SG_ line belongs to the most recent BO_ above it.
                    if (current == null) throw new FormatException("SG_ has no preceding message.");
                    // The groups are: name, multiplex indicator (M, mN or mNM), start bit, length,
                    // byte order, sign, factor, offset, minimum, maximum and quoted unit. A
                    // receiver list after the unit is accepted but not stored.
                    var matchValue = Match(line, @"^SG_\s+(\w+)(?:\s+(M|m\d+M?))?\s*:\s*(\d+)\s*\|\s*(\d+)\s*@\s*([01])\s*([+-])\s*\(\s*(" + Number + @")\s*,\s*(" + Number + @")\s*\)\s*\[\s*(" + Number + @")\s*\|\s*(" + Number + @")\s*\]\s*(" + Quoted + @")(?:\s+[\w,\s]+)?\s*$");
                    if (!matchValue.Success) throw new FormatException("Malformed SG_ signal definition.");
                    string name = matchValue.Groups[1].Value;
                    if (current.SignalDescriptors.Any(s => s.SignalName == name)) throw new FormatException("Duplicate signal " + name + ".");
                    string multiplex = matchValue.Groups[2].Value;
                    var signal = new DbcSignalDescriptor
                    {
                        MessageDescriptor = current,
                        SignalName = name,
                        StartBit = int.Parse(matchValue.Groups[3].Value, CultureInfo.InvariantCulture),
                        Length = int.Parse(matchValue.Groups[4].Value, CultureInfo.InvariantCulture),
                        ByteOrder = matchValue.Groups[5].Value == "1" ? "LSB" : "MSB",
                        Signed = matchValue.Groups[6].Value == "-",
                        Factor = Numeric(matchValue.Groups[7].Value),
                        Offset = Numeric(matchValue.Groups[8].Value),
                        Min = Numeric(matchValue.Groups[9].Value),
                        Max = Numeric(matchValue.Groups[10].Value),
                        FactorLiteral = matchValue.Groups[7].Value,
                        OffsetLiteral = matchValue.Groups[8].Value,
                        Unit = Unquote(matchValue.Groups[11].Value),
                        IsMultiplexer = multiplex.EndsWith("M", StringComparison.Ordinal)
                    };
                    // For example, "m3M" is trimmed to "m3" and gives the value 3. Such a signal
                    // is both multiplexed and a multiplexer.
                    if (multiplex.StartsWith("m", StringComparison.Ordinal)) signal.MultiplexerValue = ulong.Parse(multiplex.TrimEnd('M').Substring(1), CultureInfo.InvariantCulture);
                    if (signal.Min > signal.Max) throw new FormatException("Signal minimum exceeds maximum: " + name + ".");
                    // For the Vector__XXX placeholder only the length range and start bit are
                    // checked. Any other message is checked by DbcDecoder.Fits against its DLC.
                    if (current.MessageID == "Vector__XXX" ? signal.Length < 1 || signal.Length > 64 || signal.StartBit < 0 : !DbcDecoder.Fits(signal, current.Dlc)) throw new FormatException("Signal bit layout exceeds its message: " + name + ".");
                    current.SignalDescriptors.Add(signal);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is RegexMatchTimeoutException) { throw new FormatException("Line " + (i + 1) + ": " + ex.Message, ex); }
        }
        // Leftover non-blank text means the statement never reached a closing semicolon. The error
        // reports the line where that statement began.
        if (pending.ToString().Trim().Length > 0) throw new FormatException("Line " + pendingLine + ": unterminated metadata statement.");
        foreach (var statement in statements)
        {
            // Metadata is applied only after all BO_ and SG_ lines are read, so statements may
            // refer to messages defined further down the file.
            try { ApplyMetadata(statement.Item2, byKey); }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is RegexMatchTimeoutException) { throw new FormatException("Line " + statement.Item1 + ": " + ex.Message, ex); }
        }
        foreach (var message in messages)
        {
            // Plain multiplexers are M signals that have neither an mN value nor explicit
            // SG_MUL_VAL_ conditions. Only these can serve as implicit selectors.
            var multiplexers = message.SignalDescriptors.Where(s => s.IsMultiplexer && !s.MultiplexerValue.HasValue && s.MultiplexConditions.Count == 0).ToList();
            foreach (var signal in message.SignalDescriptors)
            {
                // SIG_VALTYPE_ 1 marks an IEEE single-precision float, which must be exactly 32
                // bits long; type 2 is a double and must be 64 bits.
                if (signal.DataType == 1 && signal.Length != 32 || signal.DataType == 2 && signal.Length != 64) throw new FormatException("Message " + message.MessageID + ": floating signal has wrong bit length: " + signal.SignalName + ".");
                if (signal.IsMultiplexer && (signal.Signed || signal.DataType != 0)) throw new FormatException("Multiplexer must be an unsigned integer: " + signal.SignalName + ".");
                // An mN signal with no SG_MUL_VAL_ condition is tied to the message's single plain
                // multiplexer. For example, m3 becomes the range 3 to 3. If there are zero or
                // several candidates, parsing fails.
                if (signal.MultiplexerValue.HasValue && signal.MultiplexConditions.Count == 0)
                {
                    if (multiplexers.Count != 1) throw new FormatException("Ambiguous or missing multiplexer for " + signal.SignalName + ".");
                    signal.MultiplexConditions.Add(new DbcMultiplexCondition { Selector = multiplexers[0], Ranges = new List<DbcMultiplexRange> { new DbcMultiplexRange { Minimum = signal.MultiplexerValue.Value, Maximum = signal.MultiplexerValue.Value } } });
                }
                // This first check covers chains as they stand while implicit conditions are still
                // being added.
                ValidateGraph(signal, new HashSet<DbcSignalDescriptor>());
            }
            // The check is repeated because a selector checked earlier may have received its own
            // implicit condition after that check.
            foreach (var signal in message.SignalDescriptors) ValidateGraph(signal, new HashSet<DbcSignalDescriptor>());
        }
        // The placeholder message has been used for validation and is now left out of the result.
        return messages.Where(m => m.MessageID != "Vector__XXX").ToList();
    }
    /// <summary>
    /// Does a depth-first walk from a signal through its selectors. The path holds only the current
    /// chain and each signal is removed on the way back, so two signals sharing a selector are not
    /// reported as a cycle. Chains are limited to 64 levels.
    /// </summary>
    static void ValidateGraph(DbcSignalDescriptor signal, HashSet<DbcSignalDescriptor> path)
    {
        if (path.Count >= 64) throw new FormatException("Multiplexer nesting exceeds 64 levels.");
        if (!path.Add(signal)) throw new FormatException("Cyclic multiplexing at " + signal.SignalName + ".");
        foreach (var condition in signal.MultiplexConditions)
        {
            if (!condition.Selector.IsMultiplexer) throw new FormatException("Selector is not a multiplexer: " + condition.Selector.SignalName + ".");
            // This special case is needed because a C# shift of a ulong by 64 wraps to a shift by
            // 0. A 4-bit selector gives a limit of 15, so the range 0-20 is rejected.
            ulong limit = condition.Selector.Length == 64 ? ulong.MaxValue : (1UL << condition.Selector.Length) - 1;
            if (condition.Ranges.Any(r => r.Maximum > limit)) throw new FormatException("Multiplexer range exceeds selector width.");
            ValidateGraph(condition.Selector, path);
        }
        path.Remove(signal);
    }
    static void ApplyMetadata(string text, Dictionary<string, DbcMessageDescriptor> messages)
    {
        // Splits the statement into quoted strings, numbers, words and single punctuation
        // characters such as ":" and ";".
        var tokens = Regex.Matches(text, @"""(?:\\.|[^""\\])*""|[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?|\w+|[^\s]", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();
        string kind = tokens[0];
        if (kind != "CM_" && kind != "SIG_VALTYPE_" && kind != "SG_MUL_VAL_" && kind != "VAL_") return;
        if (kind == "CM_" && tokens.Length > 1 && tokens[1] != "BO_" && tokens[1] != "SG_") return;
        // A VAL_ statement whose second token is not a numeric message identifier is skipped.
        if (kind == "VAL_" && tokens.Length > 1 && !Match(tokens[1], @"^\d+$").Success) return;
        // In CM_ BO_ and CM_ SG_ the message identifier is the third token. For the other kinds it
        // is the second.
        int index = kind == "CM_" ? 2 : 1;
        if (tokens.Length <= index + 1) throw new FormatException("Malformed " + kind + " metadata.");
        if (!messages.TryGetValue(MessageKey(tokens[index]), out var message)) throw new FormatException("Metadata references an undefined message.");
        if (kind == "CM_" && tokens[1] == "BO_")
        {
            // The expected tokens are CM_, BO_, the identifier, the quoted text and ";".
            if (tokens.Length != 5 || !tokens[3].StartsWith("\"") || tokens[4] != ";") throw new FormatException("Malformed message comment.");
            message.Comment = Unquote(tokens[3]);
            return;
        }
        int signalIndex = index + 1;
        var signal = message.SignalDescriptors.FirstOrDefault(s => s.SignalName == tokens[signalIndex]);
        if (signal == null) throw new FormatException("Metadata references undefined signal " + tokens[signalIndex] + ".");
        if (kind == "CM_")
        {
            // The expected tokens are CM_, SG_, the identifier, the signal name, the quoted text
            // and ";".
            if (tokens.Length != 6 || !tokens[4].StartsWith("\"") || tokens[5] != ";") throw new FormatException("Malformed signal comment.");
            signal.Comment = Unquote(tokens[4]);
        }
        else if (kind == "SIG_VALTYPE_")
        {
            // The expected tokens are SIG_VALTYPE_, the identifier, the signal name, ":", the type
            // and ";".
            if (tokens.Length != 6 || tokens[3] != ":" || tokens[5] != ";") throw new FormatException("Malformed signal type.");
            signal.DataType = int.Parse(tokens[4], CultureInfo.InvariantCulture);
            if (signal.DataType < 0 || signal.DataType > 2) throw new FormatException("Unsupported signal type.");
        }
        else if (kind == "VAL_")
        {
            // Value and description pairs start at the fourth token and stop before the closing
            // ";". For example, VAL_ 100 S 0 "Off" 1 "On" ; gives the keys 0 and 1.
            for (int i = 3; i < tokens.Length - 1; i += 2)
            {
                if (i + 1 >= tokens.Length - 1 || !tokens[i + 1].StartsWith("\"")) throw new FormatException("Malformed value description.");
                // Keys are stored in canonical decimal form, so "01" and "1" collide as
                // duplicates. Negative values are parsed as long and all others as ulong.
                string key = tokens[i].StartsWith("-", StringComparison.Ordinal) ? long.Parse(tokens[i], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : ulong.Parse(tokens[i], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                if (signal.ValueDescriptions.ContainsKey(key)) throw new FormatException("Duplicate value description.");
                signal.ValueDescriptions.Add(key, Unquote(tokens[i + 1]));
            }
        }
        else if (kind == "SG_MUL_VAL_")
        {
            // This kind is matched against the raw text because the tokenizer would split a range
            // such as 3-5 into the two numbers 3 and -5.
            var m = Match(text, @"^SG_MUL_VAL_\s+\d+\s+\w+\s+(\w+)\s+(.+);\s*$");
            if (!m.Success) throw new FormatException("Malformed extended multiplexing.");
            var selector = message.SignalDescriptors.FirstOrDefault(s => s.SignalName == m.Groups[1].Value);
            if (selector == null) throw new FormatException("Undefined multiplex selector.");
            if (signal.MultiplexConditions.Any(c => c.Selector == selector)) throw new FormatException("Duplicate multiplex condition.");
            var ranges = new List<DbcMultiplexRange>();
            foreach (string range in m.Groups[2].Value.Split(','))
            {
                var rm = Match(range, @"^\s*(\d+)\s*-\s*(\d+)\s*$");
                if (!rm.Success) throw new FormatException("Invalid multiplex range.");
                ulong a = ulong.Parse(rm.Groups[1].Value, CultureInfo.InvariantCulture), b = ulong.Parse(rm.Groups[2].Value, CultureInfo.InvariantCulture);
                if (a > b) throw new FormatException("Reversed multiplex range.");
                ranges.Add(new DbcMultiplexRange { Minimum = a, Maximum = b });
            }
            // Once a signal has an explicit condition, Parse no longer adds an implicit one for
            // its mN value.
            signal.MultiplexConditions.Add(new DbcMultiplexCondition { Selector = selector, Ranges = ranges });
        }
    }
}
