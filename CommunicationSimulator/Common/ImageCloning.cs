/*
 * Copies settings objects by dispatching on their runtime type to copy constructors, or to an
 * array clone for byte arrays. It throws NotSupportedException for any other type.
 */
using System;

namespace Common
{
    internal static class ModelCloner
    {
        internal static T Clone<T>(T value)
        {
            // Null, or a default value of a reference type, returns default(T) without a type
            // check.
            if (value == null) return default(T);

            object source = value, item;
            // Enumerate representative collections explicitly; BinaryFormatter is obsolete and disabled.
            if (source is byte[]) item = ((byte[])source).Clone();
            else if (source is AutoResponseLines) item = new AutoResponseLines((AutoResponseLines)source);
            else if (source is AutoResponseLine) item = new AutoResponseLine((AutoResponseLine)source);
            else if (source is FilterRuleLines) item = new FilterRuleLines((FilterRuleLines)source);
            else if (source is FilterRuleLine) item = new FilterRuleLine((FilterRuleLine)source);
            else if (source is Sequences) item = new Sequences((Sequences)source);
            else if (source is Sequence) item = new Sequence((Sequence)source);
            else if (source is SequenceLines) item = new SequenceLines((SequenceLines)source);
            else if (source is SequenceLine) item = new SequenceLine((SequenceLine)source);
            else throw new NotSupportedException("DeepClone has no explicit copy implementation for " + source.GetType().FullName);
            // The is-tests also match subclasses, so an instance derived from a listed type is
            // copied as that listed type. The cast then fails if T is the subclass.
            return (T)item;
        }
    }
}
