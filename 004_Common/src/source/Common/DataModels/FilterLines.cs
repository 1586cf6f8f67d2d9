using System;
using System.Xml.Serialization;

namespace Common
{
  public delegate void FilterRuleLinesUpdatedEventArgs(Object sender, FilterSystemMode filterMode, FilterRuleLines filterRuleLines);

  #region (PatternMatchMode) PatternMatchMode
  public enum PatternMatchMode
  {
    Exact,
    Contains,
    NoMatchResponse,
    RegEx,
    StartsWith,
  }
  #endregion

  #region (FilterSystemMode) FilterSystemMode
  public enum FilterSystemMode
  {
    Whitelist,
    Blacklist,
  }
  #endregion
}
