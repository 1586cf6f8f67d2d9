/*
 * Declares the callback for changed filter rules, which carries the filter mode with the rule
 * lines, and the enums for pattern matching and for whitelist or blacklist filtering.
 */
using System;
using System.Xml.Serialization;

namespace Common
{
  public delegate void FilterRuleLinesUpdatedEventArgs(Object sender, FilterSystemMode filterMode, FilterRuleLines filterRuleLines);

  #region (PatternMatchMode) PatternMatchMode
  [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
  public enum PatternMatchMode
  {
    Exact,
    Contains,
    NoMatchResponse,
    RegEx,
    StartsWith,
    HasSubstring = Contains, NoMatch = NoMatchResponse, REGEX = RegEx,
  }
  #endregion

  #region (FilterSystemMode) FilterSystemMode
  [System.ComponentModel.TypeConverter(typeof(CanonicalEnumConverter))]
  public enum FilterSystemMode
  {
    Whitelist,
    Blacklist,
    /// <summary>
    /// inOnly equals Whitelist (0), so a member appended after it without an initializer would get
    /// 1 and alias Blacklist.
    /// </summary>
    inOnly = Whitelist,
  }
  #endregion
}
