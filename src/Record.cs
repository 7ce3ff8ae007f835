using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace LANTEBEX.CRM
{
    public delegate void PropertyChangingHandler(object sender, PropertyChangingEventArgs e);

    /// <summary>
    /// Carries a field's change to the PropertyChanging handlers, which may replace NewValue with
    /// the typed value to store, or throw to reject it.
    /// </summary>
    public class PropertyChangingEventArgs : EventArgs
    {
        public string PropertyName { get; set; }

        public object OldValue { get; set; }

        public object NewValue { get; set; }

        public bool RaisePropertyChanged { get; set; }
    }

    /// <summary>
    /// A client-side record of an entity: its attributes and relationship collections by name.
    /// </summary>
    public class Record : INotifyPropertyChanged
    {
        Dictionary<string, object> properties = new Dictionary<string, object>();

        public string EntityName { get; set; }

        public Guid Id { get; set; }

        public IDictionary<string, object> Properties
        {
            get { return properties; }
        }

        public event PropertyChangingHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setter stores what the PropertyChanging handlers leave in NewValue. When a handler
        /// throws, the value stays as it was and the exception reaches the caller.
        /// </summary>
        public object this[string PropertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(PropertyName, out value);
                return value;
            }
            set
            {
                var e = new PropertyChangingEventArgs() { PropertyName = PropertyName, OldValue = this[PropertyName], NewValue = value };
                if (PropertyChanging != null)
                    PropertyChanging(this, e);

                properties[PropertyName] = e.NewValue;

                if (e.RaisePropertyChanged && PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
    }
}
