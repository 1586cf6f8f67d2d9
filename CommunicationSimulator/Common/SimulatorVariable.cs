/*
 * Holds named values that report changes. An AutoResponseStaticVariable raises PropertyChanged on
 * every Name or Value assignment. A Value assignment also records and raises a
 * VariableValueAssignedEventArgs carrying both a Stopwatch tick count and a UTC time. EventList
 * subscribes to each item it adds and re-raises that item's PropertyChanged as its own, and it
 * raises OnAdd after both Add and Clear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;


namespace Common
{
    /// <summary>
    /// Add and Clear are hidden with new, not overridden, so calls made through a List&lt;T&gt; or
    /// IList reference run the base methods, raising no event and subscribing to nothing. Other
    /// members such as Remove, Insert and AddRange raise no event either.
    /// </summary>
    public class EventList : List<AutoResponseStaticVariable>, INotifyPropertyChanged
    {
        #region Add member that will fire off Event

        public new void Add(AutoResponseStaticVariable item)
        {
            // The subscription is made before the item is stored, so changes made by OnAdd
            // handlers are already forwarded.
            item.PropertyChanged += new PropertyChangedEventHandler(item_PropertyChanged);
            base.Add(item);

            if (OnAdd != null)
            {
                // EventArgs is passed as null, so handlers must not read from it.
                OnAdd(this, null);
            }
        }

        #endregion

        #region Add cleaer function that will fire off Event
        public new void Clear()
        {
            base.Clear();

            // Clear reuses OnAdd; handlers cannot tell an addition from a clear by the event
            // alone.
            if (OnAdd != null)
            {
                OnAdd(this, null);
            }
        }

        #endregion

        #region Hanndle events from Contained Item
        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                // The list, not the item, becomes the sender; the original property name passes
                // through in e.
                PropertyChanged(this, e);
            }
        }
        #endregion

        #region Handle OnAdd Event
        public event EventHandler OnAdd;
        #endregion
         
        #region Implement INotifyPropertyChanged Interface to pass through ContainerClass
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }



    /// <summary>
    /// Provides information about a variable value assignment, including name, value, timestamp, and UTC time.
    /// </summary>
    /// <remarks>This class is sealed and cannot be inherited. All properties are read-only and reflect the
    /// state at the time of assignment.</remarks>
    [Serializable]
    public sealed class VariableValueAssignedEventArgs : EventArgs
    {
        public string Name { get; }
        public string Value { get; }
        /// <summary>
        /// Raw Stopwatch ticks: intervals between two assignments are their difference divided by
        /// Stopwatch.Frequency.
        /// </summary>
        public long Timestamp { get; }
        public DateTime UtcTime { get; }

        public VariableValueAssignedEventArgs(string name, string value)
        {
            Name = name;
            Value = value;
            // Both times are taken at construction, which happens inside the Value setter, so they
            // mark the assignment moment.
            Timestamp = Stopwatch.GetTimestamp();
            UtcTime = DateTime.UtcNow;
        }
    }



    /// <summary>
    /// Value assignments are recorded and announced through ValueAssigned as well as
    /// PropertyChanged.
    /// </summary>
    [Serializable]
    public class AutoResponseStaticVariable : INotifyPropertyChanged
    {   


        private string _Name;
        private string _Value;

        /// <summary>
        /// Excluded from serialization, so it is null after deserialization, and also null until
        /// Value is first set through the property.
        /// </summary>
        [NonSerialized]
        private VariableValueAssignedEventArgs lastValueAssignment;

        /// <summary>
        /// Occurs each time a value is assigned to <see cref="Value"/>.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<VariableValueAssignedEventArgs> ValueAssigned;


        public VariableValueAssignedEventArgs GetLastValueAssignment()
        {
            return lastValueAssignment;
        }

        //-------------------------------            
        public AutoResponseStaticVariable()
        {            
            _Name = "";
            _Value = "";
        }


        //-------------------------------
        public AutoResponseStaticVariable(AutoResponseStaticVariable o)
        {            
            // Fields are copied directly: no events fire, and the copy has no recorded last
            // assignment.
            this._Name = o._Name;
            this._Value = o._Value;
        }

        //------------------------------
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                // Notifies on every assignment, even an unchanged name.
                _Name = value;

                PropertyChangedEventHandler eventHandler = this.PropertyChanged;

                if (eventHandler != null)
                    eventHandler(this, new PropertyChangedEventArgs("Name"));
            }
        }

        //---------------------------------
        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {

                // Stored before the events, so handlers reading Value see the new value.
                _Value = value;

                // mark the variable as having its value assigned
                var assignmentInfo = new VariableValueAssignedEventArgs(_Name, value);
                // Every assignment counts, including one that repeats the current value. The
                // recorded name is whatever Name held at this moment.
                this.lastValueAssignment = assignmentInfo;

                // Raise event when the AssignedValue is changed
                ValueAssigned?.Invoke(this, assignmentInfo );

                // notify the UI that the variable value has been changed
                PropertyChangedEventHandler eventHandler = this.PropertyChanged;

                // PropertyChanged fires after ValueAssigned, so ValueAssigned subscribers run
                // first.
                if (eventHandler != null)
                    eventHandler(this, new PropertyChangedEventArgs("Value"));

            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

    }




}
