/*
 * Holds filter rules. Each FilterRuleLine has a match mode and pattern, two flags choosing which
 * side it applies to, and a disable flag. Every setter raises the line's PropertyChanged event.
 * FilterRuleLines is the BindingList of rules, and its copy constructor duplicates each rule into
 * a new object.
 */
using Common;
using System;
using System.ComponentModel;

namespace Common
{
    [Serializable]
    public class FilterRuleLines : BindingList<FilterRuleLine>
    {
        public static T DeepClone<T>(T obj)
        {            
            // Cloning is delegated wholly to ModelCloner.
            return ModelCloner.Clone<T>(obj);
        }

        public FilterRuleLines()
        {

        }

        public FilterRuleLines(FilterRuleLines o)
        {
            // Copies rule by rule, so the new list shares no FilterRuleLine objects with the
            // source.
            foreach (FilterRuleLine r in o)
            {
                this.Add(new FilterRuleLine(r));

            }
        }

        public override string ToString()
        {
            return "";
        }
    }


    [Serializable]
    public class FilterRuleLine
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private PatternMatchMode mMode;
        private string mMatchPattern;
        
        private bool mApplyToLocalOrDevice1;
        private bool mApplyToRemoteOrDevice2;
        private bool mDisable;
     

        //******   
        public FilterRuleLine()
        {
            // A new rule uses Contains matching with an empty pattern, applies to both sides and
            // is enabled.
            mMode = PatternMatchMode.Contains; 
            mMatchPattern = "";
         
            mApplyToLocalOrDevice1 = true;
            mApplyToRemoteOrDevice2 = true;
            mDisable = false;
        }

        //*******
        public FilterRuleLine(FilterRuleLine o)
        {
            // Assigns through the setters; no handler can be attached to the new instance yet, so
            // the notifications reach nobody.
            this.Mode = o.Mode;
            this.MatchPattern = o.MatchPattern;          
            this.ApplyToLocalOrDevice1 = o.ApplyToLocalOrDevice1;
            this.ApplyToRemoteOrDevice2 = o.ApplyToRemoteOrDevice2;
            this.Disable = o.Disable;
        }
		
          //----------------------------------
        public PatternMatchMode Mode
        {
            get
            {
                // Every setter below notifies on each assignment, whether or not the value
                // changed.
                return mMode;
            }
            set
            {
                mMode = value;
                NotifyPropertyChanged("Mode");
            }
        }
    
        //----------------------------------
        public string MatchPattern
        {
            get
            {
                return mMatchPattern;
            }
            set
            {
                mMatchPattern = value;
                NotifyPropertyChanged("MatchPattern");
            }
        }

        //----------------------------------
        public bool ApplyToLocalOrDevice1
        {
            get
            {
                return mApplyToLocalOrDevice1;
            }
            set
            {
                mApplyToLocalOrDevice1 = value;
                NotifyPropertyChanged("ApplyToLocalOrDevice1");
            }
        }

            //----------------------------------
        public bool ApplyToRemoteOrDevice2
        {
            get
            {
                return mApplyToRemoteOrDevice2;
            }
            set
            {
                mApplyToRemoteOrDevice2 = value;
                NotifyPropertyChanged("ApplyToRemoteOrDevice2");
            }
        }
      
        //----------------------------------
        public bool Disable
        {
            get
            {
                return mDisable;
            }
            set
            {
                mDisable = value;
                NotifyPropertyChanged("Disable");
            }
        }
     
        
        private void NotifyPropertyChanged(String name)
        {
            // Only the per-instance event is raised; unlike AutoResponseLine there is no
            // class-wide static event.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    
    }
}
