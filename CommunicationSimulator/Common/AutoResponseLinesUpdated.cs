/*
 * Declares the callback type that hands a changed AutoResponseLines collection to its subscribers.
 */
using System;

namespace Common
{
  public delegate void AutoResponseLinesUpdatedEventArgs(Object sender, AutoResponseLines autoresponselines);
}
