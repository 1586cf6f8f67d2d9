/*
 * Named sequences, each owning a SequenceLines list. Sequences is the BindingList of them. Its
 * copy constructor and Sequence's copy constructor together copy a sequence list down to its
 * individual lines.
 */
using Common; 
using System;
using System.ComponentModel;

namespace Common
{
    [Serializable]
    public  class Sequences : BindingList<Sequence>
    {
        public static T DeepClone<T>(T obj)
        {
            return ModelCloner.Clone<T>(obj);
        }

        /// <summary>
        /// Instance shortcut for cloning the whole list through ModelCloner.
        /// </summary>
        public Sequences DeepClone() => ModelCloner.Clone(this);

        public Sequences()
        {

        }

        public Sequences(Sequences o)
        {
            // Each sequence goes through the Sequence copy constructor, so lines are copied too.
            foreach (Sequence r in o)
            {
                this.Add(new Sequence(r));
            }
        }

        public override string ToString()
        {
            return "";
        }
    }

    [Serializable]
    public class Sequence
    {
        public static T DeepClone<T>(T obj)
        {
            return ModelCloner.Clone<T>(obj);
        }

        public Sequence()
        {
            // New sequences start named "New Sequence" with an empty, non-null line list.
            Name = "New Sequence";
            SequenceLines = new SequenceLines();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="o"></param>
        public Sequence(Sequence o)
        {
            this.Name = o.Name;
            // A null line list stays null in the copy; otherwise every line is copied into a new
            // SequenceLines.
            this.SequenceLines = o.SequenceLines == null ? null : new SequenceLines(o.SequenceLines);
        }

        string mName;
        SequenceLines mSequenceLines;

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        public SequenceLines SequenceLines
        {
            get { return mSequenceLines; }
            set { mSequenceLines = value; }
        }
    }
}
