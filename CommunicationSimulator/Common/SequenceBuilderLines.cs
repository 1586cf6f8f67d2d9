/*
 * Declares the callback that passes a changed SequenceLines collection, and the enum of step kinds
 * a sequence line can hold.
 */
using System;
using System.Xml.Serialization;

namespace Common
{
  public delegate void SequenceLinesUpdatedEventArgs(Object sender, SequenceLines sequenceLines);

  #region (SequenceLineMode) SequenceLineMode
  [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
  public enum SequenceLineMode
  {
    Send,
    Wait_Milliseconds,
    Wait_ResponseExact,
    Wait_ResponseContains,
    Wait_ResponseRegExMatch,
    Wait_ResponseStartsWith,
    WriteToMsgWindow,
    IfVarGreaterThan,
    IfVarEquals,
    IfVarLessThan,
    SetVar,
    IncrementVar,
    DecrementVar,
    SendMessage = Send, Wait = Wait_Milliseconds, Match = Wait_ResponseExact, Contains = Wait_ResponseContains, RegexCapture = Wait_ResponseRegExMatch,
    StartsWith = Wait_ResponseStartsWith, PrintToMessageFrame = WriteToMsgWindow, GOTOIfGreaterThan = IfVarGreaterThan, GOTOIfEquals = IfVarEquals,
    GOTOIfLessThan = IfVarLessThan, AssignVariable = SetVar, IncrementVariable = IncrementVar, DecrementVariable = DecrementVar,
    /// <summary>
    /// RxMsgCompare is a second alias of Wait_ResponseRegExMatch (4), so a member appended after it
    /// without an initializer would get 5 and alias Wait_ResponseStartsWith.
    /// </summary>
    RxMsgCompare = Wait_ResponseRegExMatch,
  }
  #endregion
}
