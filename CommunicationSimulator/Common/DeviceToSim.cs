/*
 * Holds editable auto-response rules. Each AutoResponseLine pairs a received-message pattern and
 * match mode with a response text, a delay kept as text, a list of static name/value variables and
 * a list of regex variable names. Both lists can also be read and written as single strings
 * ("%name%=value" or "%name%" entries joined by "; "), and their setters parse the text back into
 * fresh lists. Mode, pattern, response, delay and static-variable setters raise both the instance
 * PropertyChanged event and the static PropertyChangedStatic event shared by all lines.
 * AutoResponseLines is the BindingList holding the lines and can copy itself line by line.
 */
using Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace Common
{
    [Serializable]
    public class AutoResponseLines : BindingList<AutoResponseLine>
    {
        public static T DeepClone<T>(T obj)
        {
            // Cloning is left entirely to ModelCloner; the copy constructor below is the
            // hand-written alternative.
            return ModelCloner.Clone<T>(obj);
        }

        public AutoResponseLines()
        {

        }

        public AutoResponseLines(AutoResponseLines o)
        {
            // Each line goes through the AutoResponseLine copy constructor, so the new list shares
            // no line or variable objects with the source.
            foreach (AutoResponseLine r in o)
            {
                this.Add(new AutoResponseLine( r ));
            }
        }

        public override string ToString()
        {
            return "";
        }
    }

    [Serializable]
    public class AutoResponseLine
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private PatternMatchMode mMode;
        private string mReceivedMessagePattern;
        private string mResponseMessage;
       
        /// <summary>
        /// Backing list for both StaticVariablesAsList (live) and the StaticVariables text form.
        /// </summary>
        private List<AutoResponseStaticVariable> mStaticVariablesKeyValuePairs;
        /// <summary>
        /// Backing list for both RegexVariableNamesAsList (live) and the RegexVariableNames text
        /// form.
        /// </summary>
        private List<string> mRegexVariableNames;

        /// <summary>
        /// Kept as text, not a number; nothing here parses or range-checks it.
        /// </summary>
        private string mResponseDelayMs;


        //--------------------------------------
        public AutoResponseLine()
        {
            // Defaults: Contains matching, empty pattern and response, no variables, delay "0".
            mMode = PatternMatchMode.Contains;
            mReceivedMessagePattern = "";
            mResponseMessage = "";
            
            mStaticVariablesKeyValuePairs = new List<AutoResponseStaticVariable>();

            mRegexVariableNames = new List<string>();

            mResponseDelayMs = "0";
        }
         
        //--------------------------------------
        public AutoResponseLine(AutoResponseLine o)
        {
            // These assignments go through the property setters, so each one raises
            // PropertyChangedStatic for the new line even though no instance handler can be
            // attached yet.
            this.Mode = o.Mode;
            this.ReceivedMessagePattern = o.ReceivedMessagePattern;
            this.ResponseMessage = o.ResponseMessage;
            mStaticVariablesKeyValuePairs = new List<AutoResponseStaticVariable>();
            foreach (AutoResponseStaticVariable r in o.mStaticVariablesKeyValuePairs)
            {
                // Static variables are recreated one by one, so the copy and the source never
                // share variable objects.
                mStaticVariablesKeyValuePairs.Add( new AutoResponseStaticVariable () { Name = r.Name, Value = r.Value } );
            }

            mRegexVariableNames = new List<string>(o.mRegexVariableNames);
            this.ResponseDelayMs = o.ResponseDelayMs;
        }

        //---------------------------------------
        [XmlIgnore]
        public string RegexVariableNames
        {
            get
            {
                // Formats the current list; for names [a, b] this returns "%a%; %b%".
                return RegexVariableListToString(mRegexVariableNames);
            }
            set
            {
                // Replaces the whole list; a list obtained earlier from RegexVariableNamesAsList
                // is no longer attached to this line.
                mRegexVariableNames = RegexVariablesNamesAsStringToList(value);
            }
        }

        //---------
        public List<string> RegexVariableNamesAsList
        {
            get
            {
                // Returns the live list, so adding or removing names here changes what
                // RegexVariableNames reports.
                return mRegexVariableNames;
            }
        }
       

          //---------
        public List<AutoResponseStaticVariable> StaticVariablesAsList
        {
            get
            {
                // Returns the live list; changes to it show up in the StaticVariables text.
                return mStaticVariablesKeyValuePairs;
            }
        }


        //----------------------------------
        [XmlIgnore]
        public  string StaticVariables
        {
            get
            {
                // For variables (font1, LARGE) and (x, 5) this returns "%font1%=LARGE; %x%=5".
                return AutoResponseStaticVariableListToString(mStaticVariablesKeyValuePairs);
            }


            set
            {
                // Parsing builds new variable objects, so any previously held variable instance is
                // detached from this line.
                mStaticVariablesKeyValuePairs = AutoResponseStaticVariablesAsStringToList(value);
                NotifyPropertyChanged("StaticVariables");   
                
                // for updating datagridview
           }
        }
    
    

        //---------------------------

        string AutoResponseStaticVariableListToString(List<AutoResponseStaticVariable> Variables)
        {
            // Entries are joined with "; " before every entry but the first; an empty list yields
            // "".
            string v = "";
            int count = 0;
            foreach (AutoResponseStaticVariable s in Variables)
            {
                if (count != 0)
                {
                    v += "; ";
                }
                v += "%" + s.Name + "%=" + s.Value;
                count++;   
            }
            return v;
        }



        //---------------------------------
        List<AutoResponseStaticVariable> AutoResponseStaticVariablesAsStringToList(string VariablesAsString)
        {
            // Null or empty text yields an empty list rather than null.
            List<AutoResponseStaticVariable> vars = new List<AutoResponseStaticVariable>();

            if ( String.IsNullOrEmpty( VariablesAsString ) == false )
            {
                // for looking for strings like "%font1%=FONT_HEIGHT_LARGE; Normal = xxx"
                string pattern = "%([a-zA-Z0-9_]*)%=([^;]*)";
                // Text outside %name%=value matches is skipped. The value runs up to the next ';',
                // so "%a%=1; %b%=two" gives (a, "1") and (b, "two"), while a value that itself
                // contains ';' is cut short.
                MatchCollection matches = Regex.Matches(VariablesAsString, pattern);

                // REGULAR EXPRESSION TESTER
                // https://regexr.com/39mub

                foreach (Match match in matches)
                {
                    AutoResponseStaticVariable sv = new AutoResponseStaticVariable();
                    sv.Name = match.Groups[1].Value;
                    sv.Value = match.Groups[2].Value;
                    vars.Add(sv);
                }                              
            }

            return vars;
        }


        //---------------------------
        string RegexVariableListToString(List<string> DynaimcVariableNamesAsList)
        {
            // Inverse of the parser below: names [a, b] become "%a%; %b%".
            string v = "";
            int count = 0;
            foreach (string s in DynaimcVariableNamesAsList)
            {
                if (count != 0)
                {
                    v += "; ";
                }
                v += "%" + s + "%" ;
                count++;
            }
            return v;
        }


        //---------------------------------
        List<string> RegexVariablesNamesAsStringToList(string VariablesAsString)
        {
            List<string> vars = new List<string>();

            if (String.IsNullOrEmpty(VariablesAsString) == false)
            {
                // The optional "; " after each name is consumed inside the match, so "%a%; %b%"
                // yields [a, b]. Only letters, digits and underscores are accepted between the
                // percent signs.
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




       //----------------------------------
        public PatternMatchMode Mode
        {
            get
            {
                // Each setter in this class notifies on every assignment, even when the value is
                // unchanged.
                return mMode;
            }
            set
            {
                mMode = value;
                NotifyPropertyChanged("Mode");
            }
        }
    
        //----------------------------------
        public string ReceivedMessagePattern
        {
            get
            {
                return mReceivedMessagePattern;
            }
            set
            {
                mReceivedMessagePattern = value;
                NotifyPropertyChanged("ReceivedMessagePattern");
            }
        }

        //------------------------------------
        public string ResponseDelayMs
        {
            get
            {
                // Returned as stored text; callers must convert it to milliseconds themselves.
                return mResponseDelayMs;

            }
            set
            {
                mResponseDelayMs = value;

                NotifyPropertyChanged("ResponseDelayMs");
            }
        }

        //----------------------------------
        public string ResponseMessage
        {
            get
            {
                return mResponseMessage;
            }
            set
            {
                mResponseMessage = value;
                NotifyPropertyChanged("ResponseMessage");
            }
        }


        private void NotifyPropertyChanged(String name)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }

            // Also raises the class-wide event, passing this instance as sender so listeners can
            // tell which line changed.
            PropertyChangedEventHandler handlerForAllInstances = PropertyChangedStatic;
            if (handlerForAllInstances != null)
            {
                handlerForAllInstances(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Static, so one subscription receives changes from every AutoResponseLine and keeps its
        /// handler's target reachable until it is removed.
        /// </summary>
        public static event PropertyChangedEventHandler PropertyChangedStatic;
        
    }
}
