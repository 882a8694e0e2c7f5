/*
 * Models the editable settings shown for a device, each with a name, a text value and a read-only
 * flag. Values written through the base setter, or chosen by combo index in the enumerated
 * variant, are forwarded to the attached Tag object via SetValue. The enumerated variant keeps its
 * value as an index into a list of choices, and takes those choices from Tag.AllowedValues when a
 * Tag is attached. The other subclasses only add a description, or button text and a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace TALTEVAN
{
    public class DeviceConfigParameter:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the base PropertyChanged event; a subclass that redeclares PropertyChanged with
        /// new is not reached by this helper.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Name { get; set; }

        private string _value = null;
        /// <summary>
        /// Stores the text first and then forwards it to Tag.SetValue, so the Tag receives what the
        /// getter will return; the base setter raises no change notification.
        /// </summary>
        public virtual string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                if (Tag != null) Tag.SetValue(this.Value);
            }
        }

        public virtual bool ReadOnly { get; set; }

        /// <summary>
        /// Inverse view over the same storage as ReadOnly, so setting it to true makes ReadOnly
        /// false.
        /// </summary>
        public bool NotReadOnly { get { return !ReadOnly; } set { ReadOnly = !value; } }

        public DeviceObjectConfigParameter Tag { get; set; }
    }

    public class DeviceConfigEnumeratedParameter : DeviceConfigParameter,INotifyPropertyChanged
    {
        /// <summary>
        /// Hides the base event, so the ComboItems notification reaches only handlers attached
        /// through this type.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        private int _comboSelectedIndex = 0;
        private List<string> _comboItems =null;

        /// <summary>
        /// The text is derived from the selected index: -1 gives "&lt;Select&gt;", and an index at
        /// or past the end of the list gives an empty string.
        /// </summary>
        public override string Value
        {
            get
            {
                if (ComboItems != null)
                {
                    if (ComboSelectedIndex == -1) return "<Select>";
                    else 
                        if(ComboSelectedIndex < ComboItems.Count)   return ComboItems[ComboSelectedIndex];
                }
                return "";
            }

            set
            {
                if ( ComboItems != null)
                {
                    int q = 0;
                    bool done = false;
                    // Linear search for the first exact, case-sensitive match: with items None,
                    // Config Only, All, assigning "All" selects index 2 and unknown text selects
                    // -1. The Tag is updated through ComboSelectedIndex, not through the base
                    // setter.
                    while (q < ComboItems.Count && !done)
                    {
                        if (ComboItems[q] == value)
                            done = true;
                        else
                            q++;
                    }
                    if (done) ComboSelectedIndex = q;
                    else ComboSelectedIndex = -1;
                }
            }
        }

        public ObservableCollection<string> ComboItems
        {
            get
            {
                if (_comboItems == null) _comboItems = new List<string>();
                // Each read returns a fresh copy, so editing the returned collection leaves the
                // stored choices unchanged; with a Tag attached the choices come from
                // Tag.AllowedValues.
                if (Tag != null) return new ObservableCollection<string>(Tag.AllowedValues);
                else  return new ObservableCollection<string>(_comboItems);
            }
            set 
            {
                // With a Tag attached the assigned list is not kept, because the getter reads
                // Tag.AllowedValues instead.
                if (Tag == null) _comboItems = new List<string>(value.AsEnumerable()); 
                // Resets the selection to the first item by writing the field directly, so no
                // Tag.SetValue call happens here.
                _comboSelectedIndex = 0;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ComboItems"));
                }

            }
        }

        public int ComboSelectedIndex 
        { 
            get { return _comboSelectedIndex; }
            set 
            {
                _comboSelectedIndex = value;
                // Sends the text derived from the new index, so -1 sends "<Select>".
                if (Tag != null)
                {
                    Tag.SetValue(Value);
                }
            }
        }
    }

    public class DeviceConfigStringParameter : DeviceConfigParameter
    {
    }

    public class DeviceConfigPlainString : DeviceConfigParameter
    {
        public string Description { set; get; }
    }

    public class DeviceConfigStringUpdatableParameter : DeviceConfigStringParameter
    {
        public string ButtonText { get; set; }
        public System.Windows.Input.ICommand ButtonCmd { get; set; }
    }

    public class DeviceConfigButtonParameter : DeviceConfigParameter
    {
        public string ButtonText { get; set; }
        public System.Windows.Input.ICommand ButtonCmd { get; set; }
        public new bool NotReadOnly { get { return !ReadOnly; } set { ReadOnly = !value; } }
    }


}
