/*
 * Decides the reply to each received message. CheckForAutoResponse first lets a compiled user
 * script answer through PreAutoResponseHandler. If the script gives nothing, it walks the
 * auto-response rows in list order, testing Exact, StartsWith, HasSubstring and RegEx patterns,
 * and then falls back to the first NoMatch row. GenerateResponseBytes builds a matching row's
 * reply: it stores the row's static variables, expands tokens, waits the row's delay, and encodes
 * the result as text or hex. Other script hooks are looked up by name through reflection on the
 * compiled script object. An AutoResponseEditor works on a separate list and hands applied rows
 * back through ChangesApplied.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using WeifenLuo.WinFormsUI.Docking;
using Common;
using Common_DataTypes;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Linq;

namespace MessageHandlerSystem;

public class MessageHandler
{
    /// <summary>
    /// This holds the compiled user script; it stays null until CompiledScript is set. Each hook
    /// method finds its target method by name at call time, so the script only needs a public
    /// method with the expected name and parameters.
    /// </summary>
    private object? mCompiledAutoResponseScript = null;

    /// <summary>
    /// ISO-8859-1 maps each byte 0–255 to exactly one character. Received bytes therefore become a
    /// string of the same length, and hex patterns decoded with it compare byte for byte.
    /// </summary>
    private Encoding mEncoder = Encoding.GetEncoding("iso-8859-1");

    public BindingList<AutoResponseStaticVariable>? IntiVariables;
    private AutoResponseLines mAutoResponseLines = new AutoResponseLines();
    public SortedList<string, AutoResponseLine>? Responses;
    /// <summary>
    /// This store is written by SetVariableValue, which receives regex captures and static
    /// variables, and read by GetVariableValue. It is exposed as LocalVariables.
    /// </summary>
    public SyncList<AutoResponseStaticVariable> mVariableDictionary = new SyncList<AutoResponseStaticVariable>();
    public BracketDataType BracketDataType;
    public AutoResponseEditor? are;
    public SynchronizationContext? uiContext { get; set; }

    /// <summary>
    /// Raised with the new row set each time the editor applies its changes.
    /// </summary>
    public event AutoResponseLinesUpdatedEventArgs? AutoResponseUpdated;

    /// <summary>
    /// Both events start with an empty handler, so raising them works even when nothing has
    /// subscribed.
    /// </summary>
    public event Utilities.SendMesssageEventHandler? ScriptSendMessage = delegate { };
    public event Utilities.WriteToOutputWindowEventHandler? ScriptWriteToOutputWindow = delegate { };

    public MessageHandler(BracketDataType bracketDataType)
    {
        BracketDataType = bracketDataType;
    }

    /// <summary>
    /// Creates the editor on first use, loads it with the current rows and initial variables, and
    /// shows it docked at the bottom of the given panel.
    /// </summary>
    public void DisplayEditor(DockPanel panel)
    {
        if (are == null)
        {
            are = new AutoResponseEditor(BracketDataType);
        }

        if (mAutoResponseLines is not null && mAutoResponseLines.Count > 0)
        {
            // The editor gets a new AutoResponseLines object built from the current rows, not the
            // active list itself. Its working list only replaces mAutoResponseLines when
            // are_ChangesApplied runs.
            are.AutoResponseLines = new AutoResponseLines(mAutoResponseLines);
        }
        else
        {
            are.AutoResponseLines = new AutoResponseLines();
        }
        are.ChangesApplied += new AutoResponseLinesUpdatedEventArgs(are_ChangesApplied);
        are.IntiVariables = IntiVariables;
        are.Show(panel);
        are.DockState = DockState.DockBottom;
    }

    /// <summary>
    /// Does the same setup as DisplayEditor but does not show the editor, so it exists before
    /// anything is displayed.
    /// </summary>
    public void ConstructEditor()
    {
        if (are == null)
        {
            are = new AutoResponseEditor(BracketDataType);
        }

        if (mAutoResponseLines is not null && mAutoResponseLines.Count > 0)
        {
            are.AutoResponseLines = new AutoResponseLines(mAutoResponseLines);
        }
        else
        {
            are.AutoResponseLines = new AutoResponseLines();
        }
        are.ChangesApplied += new AutoResponseLinesUpdatedEventArgs(are_ChangesApplied);
        are.IntiVariables = IntiVariables;
    }

    /// <summary>
    /// The applied rows become the set that CheckForAutoResponse scans, and listeners are told of
    /// the change.
    /// </summary>
    void are_ChangesApplied(object sender, AutoResponseLines autoresponselines)
    {
        mAutoResponseLines = autoresponselines;
        if (AutoResponseUpdated is not null)
        {
            AutoResponseUpdated(this, autoresponselines);
        }
    }

    public SyncList<AutoResponseStaticVariable> LocalVariables
    {
        get { return mVariableDictionary; }
        set { mVariableDictionary = value; }
    }

    public AutoResponseLines AutoResponseLines
    {
        get { return mAutoResponseLines; }
        set { mAutoResponseLines = value; }
    }

    /// <summary>
    /// The getter can return null when no script has been set, despite the non-nullable type.
    /// </summary>
    public object CompiledScript
    {
        get { return mCompiledAutoResponseScript!; }
        set { mCompiledAutoResponseScript = value; }
    }

    private void SendMessageFromScript(byte[] message, bool includeTerminators)
    {
        ScriptSendMessage!(message, includeTerminators); // Send Message AS IF a user typed it into simulator
    }

    private void PrintMessageToOutputWindow(string message)
    {
        ScriptWriteToOutputWindow!(message);
    }

    /// <summary>
    /// Returns null both when the script returns null and when the call fails for any reason, such
    /// as no script, no such method, or an exception inside the script. CheckForAutoResponse takes
    /// null as "no script answer" and goes on to table matching.
    /// </summary>
    public byte[]? PreAutoResponseHandlerViaScript(MessagePacket messagePacket)
    {
        try
        {
            byte[]? buffer;
            object[] parametersArray = new object[] { messagePacket }; // Create the Parameters
            buffer = (byte[])mCompiledAutoResponseScript!.GetType().GetMethod("PreAutoResponseHandler").Invoke(mCompiledAutoResponseScript, parametersArray);
            return buffer;
        }
        catch
        {
            // Slection user script Error
        }
        return null;
    }
    
    /// <summary>
    /// The Utilities.EnterScriptSendCallback scope is disposed when the using block exits,
    /// including on the early return. Any failure gives null.
    /// </summary>
    public byte[]? SendBoxConverterViaScript(string text)
    {
        using (Utilities.EnterScriptSendCallback())
        {
            try
            {
                byte[]? buffer;
                object[] parametersArray = new object[] { text };
                buffer = (byte[])mCompiledAutoResponseScript!.GetType().GetMethod("SendBoxConverter").Invoke(mCompiledAutoResponseScript, parametersArray);
                return buffer;
            }
            catch
            {
                // Slection user script Error
            }
            return null;
        }
    }

    /// <summary>
    /// Failures are ignored, so a script without this method is simply not notified.
    /// </summary>
    public void UserPressedStartStopToolbarButtonViaScript(StartStopNotification notification)
    {
        try
        {
            object[] parametersArray = new object[] { notification }; // Create the Parameters
            mCompiledAutoResponseScript!.GetType().GetMethod("UserPressedStartStopToolbarButton").Invoke(mCompiledAutoResponseScript, parametersArray);
        }
        catch
        {
            // Slection user script Error
        }
    }

    /// <summary>
    /// Unlike the other hooks, this one checks that the method exists first and returns the message
    /// unchanged when it is missing. Exceptions thrown by the script itself are not caught here and
    /// reach the caller.
    /// </summary>
    public byte[] PostAutoResponseHandlerViaScript(byte[] Message)
    {
        MemberInfo[] members = mCompiledAutoResponseScript!.GetType().GetMethods();
        // List the Method members:
        foreach (MemberInfo member in members)
        {
            if (member.Name == "PostAutoResponseHandler")
            {
                byte[] buffer;
                object[] parametersArray = new object[] { Message }; // Create the Parameters
                buffer = (byte[])mCompiledAutoResponseScript.GetType().GetMethod("PostAutoResponseHandler").Invoke(mCompiledAutoResponseScript, parametersArray);     // invoke "PostAutoResponseHandler" and pass message and assign return message manpulated message
                return buffer;
            }
        }
        return Message; // no PostAutoResponseHandler Function
    }

    /// <summary>
    /// If the call fails, the original packet is returned, so the caller always gets a packet back.
    /// </summary>
    public MessagePacket? MessageReceivedScript(MessagePacket messagePacket)
    {
        try
        {
            MessagePacket? buffer;
            object[] parametersArray = new object[] { messagePacket }; // Create the Parameters
            buffer = (MessagePacket)mCompiledAutoResponseScript!.GetType().GetMethod("MessageReceived").Invoke(mCompiledAutoResponseScript, parametersArray);
            return buffer;
        }
        catch
        {
            // Script Call MessageReceived Error
        }
        return messagePacket;
    }

    /// <summary>
    /// This overwrites Data on the packet passed in and returns that same instance.
    /// </summary>
    public MessagePacket SendingBytesManipulationScript(MessagePacket messagePacket)
    {
        messagePacket.Data = SendingBytesManipulationScript(messagePacket.Data);
        return messagePacket;
    }

    /// <summary>
    /// If the script call fails, the input bytes are returned unchanged.
    /// </summary>
    public byte[] SendingBytesManipulationScript(byte[] data)
    {
        using (Utilities.EnterScriptSendCallback())
        {
            try
            {
                byte[]? buffer;
                object[] parametersArray = new object[] { data };
                buffer = (byte[])mCompiledAutoResponseScript!.GetType().GetMethod("SendingBytesManipulationScript").Invoke(mCompiledAutoResponseScript, parametersArray);
                return buffer;
            }
            catch
            {
                // Script Call SendingBytesManipulationScript Error
            }
            return data;
        }
    }

    /// <summary>
    /// The first matching row wins, so row order sets priority between patterns. NoMatch rows are
    /// considered only after a full pass finds nothing.
    /// </summary>
    public byte[]? CheckForAutoResponse(byte[] ReceivedMessageAsBytes, MessagePacket messagePacket, BracketDataType bdt, SendBoxConverter TextMode)
    {

        // PreAutoResponseHandlerViaScript
        byte[]? searchReturnBytes = PreAutoResponseHandlerViaScript(messagePacket);
        if (searchReturnBytes is not null)
        {
            return searchReturnBytes;
        }

        // The bytes are decoded once and reused for every comparison below.
        string ReceivedMessage = mEncoder.GetString(ReceivedMessageAsBytes);

        foreach (AutoResponseLine arl in mAutoResponseLines)
        {
            /* Try EXACT */
            if (arl.Mode == PatternMatchMode.Exact) // EXACT
            {
                string response;
                // Check if the test sendbox is text or hex
                if ((TextMode == SendBoxConverter.Text) || (TextMode == SendBoxConverter.Unicode))
                {
                    response = ReplaceAllTokensInString(arl.ReceivedMessagePattern!, bdt);
                }
                else if (arl.ReceivedMessagePattern!.Replace(" ", "").Replace("-", "").Length % 2 == 0 && Regex.IsMatch(arl.ReceivedMessagePattern!, @"^[A-Fa-f0-9 -]+$"))
                {
                    response = mEncoder.GetString(Utilities.HexStringToByteArray(arl.ReceivedMessagePattern!));
                }
                else
                {
                    continue;
                }

                if (String.Equals(response, ReceivedMessage))
                {
                    return GenerateResponseBytes(arl, TextMode, bdt);
                }
            }

            /* Try STARTS WITH */
            if (arl.Mode == PatternMatchMode.StartsWith && arl.ReceivedMessagePattern != "") // STARTS WITH
            {
                string response;
                // Check if the test sendbox is text or hex
                if ((TextMode == SendBoxConverter.Text) || (TextMode == SendBoxConverter.Unicode))
                {
                    response = ReplaceAllTokensInString(arl.ReceivedMessagePattern!, bdt);
                }
                else if (arl.ReceivedMessagePattern!.Replace(" ", "").Replace("-", "").Length % 2 == 0 && Regex.IsMatch(arl.ReceivedMessagePattern!, @"^[A-Fa-f0-9 -]+$"))
                {
                    response = mEncoder.GetString(Utilities.HexStringToByteArray(arl.ReceivedMessagePattern!));
                }
                else
                {
                    continue;
                }

                // The length test comes first so Substring never runs past the end of a message
                // shorter than the pattern.
                if (ReceivedMessage.Length >= response.Length && string.Equals(response, ReceivedMessage.Substring(0, response.Length)))
                {
                    return GenerateResponseBytes(arl, TextMode, bdt);
                }
            }

            /* Try HAS */
            if (arl.Mode == PatternMatchMode.HasSubstring && arl.ReceivedMessagePattern != "") // HAS
            {
                string contains;
                // Check if the test sendbox is text or hex
                if ((TextMode == SendBoxConverter.Text) || (TextMode == SendBoxConverter.Unicode))
                {
                    contains = ReplaceAllTokensInString(arl.ReceivedMessagePattern!, bdt);
                }
                else if (arl.ReceivedMessagePattern!.Replace(" ", "").Replace("-", "").Length % 2 == 0 && Regex.IsMatch(arl.ReceivedMessagePattern!, @"^[A-Fa-f0-9 -]+$"))
                {
                    contains = mEncoder.GetString(Utilities.HexStringToByteArray(arl.ReceivedMessagePattern!));
                }
                else
                {
                    continue;
                }

                if (ReceivedMessage.Contains(contains))
                {
                    return GenerateResponseBytes(arl, TextMode, bdt);
                }
            }

            /* Try REGEX */
            if (arl.Mode == PatternMatchMode.RegEx && arl.ReceivedMessagePattern != "") // Check REGEX
            {
                // This try also covers token expansion and hex decoding, so any failure, including
                // an invalid regular expression, just skips this row.
                try
                {
                    string response;
                    // Check if the test sendbox is text or hex
                    if ((TextMode == SendBoxConverter.Text) || (TextMode == SendBoxConverter.Unicode))
                    {
                        response = ReplaceAllTokensInString(arl.ReceivedMessagePattern!, bdt);
                    }
                    else if (arl.ReceivedMessagePattern!.Replace(" ", "").Replace("-", "").Length % 2 == 0 && Regex.IsMatch(arl.ReceivedMessagePattern!, @"^[A-Fa-f0-9 -]+$"))
                    {
                        response = mEncoder.GetString(Utilities.HexStringToByteArray(arl.ReceivedMessagePattern!));
                    }
                    else
                    {
                        continue;
                    }

                    // The prepared pattern is used as a regular expression. Group 0 is the whole
                    // match and is skipped. Group n is stored under the n-th name of
                    // RegexVariableNames, and groups without a name are ignored. For example, with
                    // the sample pattern, "ASTZ 21, 40, 9, 3, 7" sets Temp=21, RH=40, Time=9,
                    // Date=3 and Count=7.
                    Match match = Regex.Match(ReceivedMessage, response);
                    if (match.Captures.Count >= 1)
                    {
                        int count = 0;
                        foreach (Group group in match.Groups)
                        {
                            if (count > 0)
                            {
                                if (arl.RegexVariableNamesAsList.Count >= count)
                                {
                                    SetVariableValue(arl.RegexVariableNamesAsList[count - 1], group.Value.ToString());
                                }
                            }
                            count++;
                        }
                        return GenerateResponseBytes(arl, TextMode, bdt);
                    }
                }
                catch
                {
                    // Invalid REGEX
                }
            }
        }

        /* NO MATCH */
        foreach (AutoResponseLine arl in mAutoResponseLines)
        {
            // Only the first NoMatch row in list order is used, wherever it sits among the other
            // rows.
            if (arl.Mode == PatternMatchMode.NoMatch) // NO MATCH
            {
                return GenerateResponseBytes(arl, TextMode, bdt);
            }
        }

        // Null means no reply is sent.
        return null;

    }


    /// <summary>
    /// Static variables are stored before the response text is expanded, then any leftover
    /// {TerminatorsOnly} marker is removed. A ResponseDelayMs that does not parse as an int means
    /// no delay. Thread.Sleep blocks the calling thread; it treats -1 as an infinite wait and
    /// throws on other negative values.
    /// </summary>
    private byte[] GenerateResponseBytes(AutoResponseLine arl, SendBoxConverter TextMode, BracketDataType bdt)
    {
        UpdateVariablesFromStaticVariables(arl.StaticVariablesAsList);

        string test = ReplaceAllTokensInString(arl.ResponseMessage, bdt);

        /* Strip off {TerminatorsOnly} string if it was left in */
        test = test.Replace("{TerminatorsOnly}", "");

        /* Stall here if embedded delay commands are on :) */
        int milliSeconds;
        if (int.TryParse(arl.ResponseDelayMs, out milliSeconds))
        {
            System.Threading.Thread.Sleep(milliSeconds);
        }

        byte[] ResponseAsBytes;

        /* Check if the Simulator is in text or hex mode */
        if ((TextMode == SendBoxConverter.Text) || (TextMode == SendBoxConverter.Unicode))
        {
            ResponseAsBytes = mEncoder.GetBytes(test);
        }
        else
        {
            // In hex mode the expanded response must be a hex string that
            // Utilities.HexStringToByteArray accepts.
            ResponseAsBytes = Utilities.HexStringToByteArray(test);
        }

        return ResponseAsBytes;
    }

    /// <summary>
    /// Searches by exact, case-sensitive name and updates the first match. A new variable is added
    /// only when no match exists, so a name appears at most once through this method.
    /// </summary>
    public void SetVariableValue(string Name, string Value)
    {
        bool foundVariable = false;
        foreach (AutoResponseStaticVariable variable in mVariableDictionary)
        {
            if (variable.Name == Name)
            {
                variable.Value = Value;
                foundVariable = true;
                break;
            }
        }
        if (!foundVariable)
        {
            mVariableDictionary.Add(new AutoResponseStaticVariable()
            {
                Name = Name,
                Value = Value
            }
            );
        }
    }

    /// <summary>
    /// An unknown name gives "", so an unset variable looks the same as one set to empty.
    /// </summary>
    public string GetVariableValue(string Name)
    {
        foreach (AutoResponseStaticVariable variable in mVariableDictionary)
        {
            if (variable.Name == Name)
            {
                return variable.Value;
            }
        }
        return "";
    }

    /// <summary>
    /// The order matters because later steps see the text produced by earlier ones. A variable
    /// whose value contains a %Script(...)% call will have that call run, and bracket expansion
    /// comes last.
    /// </summary>
    public string ReplaceAllTokensInString(string message, BracketDataType bracketDataType)
    {
        message = Utilities.ReplaceVariablesNameWithValues(message);
        message = Utilities.ReplaceSpecialCommandsInString(message);
        message = ReplaceScriptCallsInString(message);
        message = Utilities.ReplaceBracketsInString(message, bracketDataType);

        return message;
    }

    private string ReplaceScriptCallsInString(string message)
    {
        if (!String.IsNullOrEmpty(message))
        {
            // The greedy ".*" spans from the first "%Script(" to the last ")%" on a line. So
            // "%Script(A)% x %Script(B)%" is one match whose name-and-arguments text is "A)% x
            // %Script(B".
            var ScriptCalls = Regex.Matches(message, @"%Script\((.*)\)%");
            if (ScriptCalls.Count > 0)
            {
                foreach (Match match in ScriptCalls)
                {
                    // Take the script call and split it using comma for possible parameters
                    List<string> commandAndArgList = match.Groups[1].Value.Split(',').ToList();

                    // Is there a user define method in the script with this name?
                    if (mCompiledAutoResponseScript!.GetType().GetMethods().Where(m => m.Name == commandAndArgList[0]).Count() > 0)
                    {
                        string response = "";
                        try
                        {
                            object[]? parametersArray = null;
                            if (commandAndArgList.Count > 1)
                            {
                                // Arguments are passed as strings exactly as split, spaces
                                // included: "Add,1, 2" gives "1" and " 2". A call with no comma
                                // passes null, which suits a method with no parameters. The method
                                // must return a string, or the cast fails and the call text is
                                // left in place.
                                parametersArray = (commandAndArgList.GetRange(1, commandAndArgList.Count - 1).ToArray());
                            }
                            response = (string)mCompiledAutoResponseScript!.GetType().GetMethod(commandAndArgList[0]).Invoke(mCompiledAutoResponseScript, parametersArray);

                            message = message.Remove(match.Index, match.Length);
                            message = message.Insert(match.Index, response);
                        }
                        catch
                        {
                            // Welp thats not good.
                        }
                    }
                }
            }
            return message;
        }
        else
        {
            return message;
        }
    }

    /// <summary>
    /// Values are expanded for variables and special commands only, not script calls or brackets.
    /// They are stored in list order, and a later entry with the same name overwrites an earlier
    /// one.
    /// </summary>
    private void UpdateVariablesFromStaticVariables(List<AutoResponseStaticVariable> arvList)
    {
        foreach (AutoResponseStaticVariable variable in arvList)
        {
            /*
             * Don't parse the Name just the Value, initial value of variable should
             * not be parsed.
             * 
             * Ex) 
             * Name: Value = %Foo%
             * will not be parsed
             * 
             * Name: Value = <13><10>
             * will be parsed
             */
            string valueProcessed = Utilities.ReplaceVariablesNameWithValues(variable.Value);
            valueProcessed = Utilities.ReplaceSpecialCommandsInString(valueProcessed);

            SetVariableValue(variable.Name, valueProcessed);
        }
    }

    /// <summary>
    /// Replaces the active rows with four sample rows: Exact, HasSubstring, RegEx with five named
    /// captures, and NoMatch.
    /// </summary>
    private void loadDummyData()
    {
        mAutoResponseLines = new AutoResponseLines();
        AutoResponseLine.PropertyChangedStatic += new System.ComponentModel.PropertyChangedEventHandler(AutoResponseLine_PropertyChangedStatic);

        /* ROW EXACT */
        AutoResponseLine arl = new AutoResponseLine();
        arl.Mode = PatternMatchMode.Exact;
        arl.ReceivedMessagePattern = "Hello";
        arl.ResponseMessage = "An Exact was found";
        arl.StaticVariables = "%Cool%=5, %Temp%=6, %CarColor%=<32>Red%CarColor%=<32>Red";
        mAutoResponseLines!.Add(arl);

        /* ROW HAS */
        arl = new AutoResponseLine();
        arl.Mode = PatternMatchMode.HasSubstring;
        arl.ReceivedMessagePattern = "cool";
        arl.ResponseMessage = "Found Message that contains cool";
        mAutoResponseLines.Add(arl);

        /* ROW REGEX */
        arl = new AutoResponseLine();
        arl.Mode = PatternMatchMode.RegEx;
        arl.ReceivedMessagePattern = "ASTZ ([0-9]*?), ([0-9]*?), ([0-9]*?), ([0-9]*?), ([0-9]*)";
        arl.ResponseMessage = "ASTZ OK";
        arl.RegexVariableNames = "Temp,RH,Time,Date,Count";
        mAutoResponseLines.Add(arl);

        /* NO MATCH MESSAGE */
        arl = new AutoResponseLine();
        arl.Mode = PatternMatchMode.NoMatch;
        arl.ReceivedMessagePattern = "";
        arl.ResponseMessage = "Error No Match Found";
        mAutoResponseLines.Add(arl);

    }

    /// <summary>
    /// This handler is empty, so property changes raised through
    /// AutoResponseLine.PropertyChangedStatic have no effect here.
    /// </summary>
    private void AutoResponseLine_PropertyChangedStatic(object sender, PropertyChangedEventArgs e)
    {
    }
}
