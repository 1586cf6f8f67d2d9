/*
 * Holds the steps of a sequence. Each SequenceLine has a mode (Send by default) and text fields
 * for command, arguments, pass and fail jump targets and timeout. Every setter raises
 * PropertyChanged. The %name% variable names are not stored separately; they are parsed from
 * Arguments on each read. SequenceLines is the BindingList of steps, and its copy constructor
 * copies them one by one. SimulatorVariables adds nothing to EventList.
 */
using Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Common
{
    [Serializable]
    public class SequenceLines : BindingList<SequenceLine>
    {

        public static T DeepClone<T>(T obj)
        {
            return ModelCloner.Clone<T>(obj);
        }

        public SequenceLines()
        {

        }

        public SequenceLines(SequenceLines o)
        {
            // Copies line by line, so the new list shares no SequenceLine objects with the source.
            foreach (SequenceLine r in o)
            {
                this.Add(new SequenceLine(r));
            }
        }

        public override string ToString()
        {
            return "";
        }
    }


    [Serializable]
    public class SequenceLine
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private SequenceLineMode mMode;
        private string mCommand;
        private string mArguments;
        private string mIfPassGoto;
        private string mIfFailGoto;
        private string mTimeout;


        //******   
        public SequenceLine()
        {
            // All text fields start empty rather than null, so string checks on a new line do not
            // have to handle null.
            mMode = SequenceLineMode.Send;
            mCommand = "";
            mArguments = "";
            mIfPassGoto = "";
            mIfFailGoto = "";
            mTimeout = "";
        }

        //*******
        public SequenceLine(SequenceLine o)
        {
            // Each field is copied through its setter; with no subscribers on a fresh object, the
            // notifications go nowhere.
            this.Mode = o.Mode;
            this.Command = o.Command;        
            this.Arguments = o.Arguments;
            this.IfPassGoto = o.IfPassGoto;
            this.IfFailGoto = o.IfFailGoto;
            this.Timeout = o.Timeout;
        }

        //----------------------------------
        public SequenceLineMode Mode
        {
            get
            {
                // Every setter here notifies on each assignment, even for an unchanged value.
                return mMode;
            }
            set
            {
                mMode = value;
                NotifyPropertyChanged("Mode");
            }
        }

        //----------------------------------
        public string Command
        {
            get
            {
                return mCommand;
            }
            set
            {
                mCommand = value;
                NotifyPropertyChanged("Command");
            }
        }

        //---------
        [XmlIgnore]
        public List<string> RegexVariableNamesAsList
        {
            get
            {
                // Parsed fresh on every read, so changes to the returned list are not kept.
                // Arguments "%x%; %y%" gives [x, y], and empty or null Arguments gives an empty
                // list.
                return RegexVariablesNamesAsStringToList(mArguments);
            }
        }

        //---------------------------
        string RegexVariableListToString(List<string> DynaimcVariableNamesAsList)
        {
            // Formats names as "%a%; %b%", the same text shape the parser below reads.
            string v = "";
            int count = 0;
            foreach (string s in DynaimcVariableNamesAsList)
            {
                if (count != 0)
                {
                    v += "; ";
                }
                v += "%" + s + "%";
                count++;
            }
            return v;
        }



        //----------------------------------
        public string Arguments
        {
            get
            {
                // Arguments is the only source of the variable names reported by
                // RegexVariableNamesAsList.
                return mArguments;
            }
            set
            {
                mArguments = value;
                NotifyPropertyChanged("Arguments");
            }
        }

        //----------------------------------
        public string IfPassGoto
        {
            get
            {
                return mIfPassGoto;
            }
            set
            {
                mIfPassGoto = value;
                NotifyPropertyChanged("IfPassGoto");
            }
        }

        //----------------------------------
        public string IfFailGoto
        {
            get
            {
                return mIfFailGoto;
            }
            set
            {
                mIfFailGoto = value;
                NotifyPropertyChanged("IfFailGoto");
            }
        }

        //----------------------------------
        public string Timeout
        {
            get
            {
                // Timeout is stored as text; no parsing or unit check happens here.
                return mTimeout;
            }
            set
            {
                mTimeout = value;
                NotifyPropertyChanged("Timeout");
            }
        }

      
        private void NotifyPropertyChanged(String name)
        {
            // Only the per-instance event is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }


        //---------------------------------
        List<string> RegexVariablesNamesAsStringToList(string VariablesAsString)
        {
            List<string> vars = new List<string>();

            if (String.IsNullOrEmpty(VariablesAsString) == false)
            {
                // The trailing ";" and space are optional parts of each match. "%a%;%b%" and "%a%
                // %b%" both yield [a, b]; text without percent signs is ignored.
                string pattern = "%([a-zA-Z0-9_]*)%;? ?";
                MatchCollection matches = Regex.Matches(VariablesAsString, pattern);

                // REGULAR EXPRESSION TESTER
                // https://regexr.com/39mub

                foreach (Match match in matches)
                {
                    vars.Add(match.Groups[1].Value);
                }
            }

            return vars;
        }
    }





    /// <summary>
    /// Inherits EventList's Add and Clear notifications unchanged.
    /// </summary>
    public class SimulatorVariables : EventList
    {
    }


    
}
