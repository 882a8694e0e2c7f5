/*
 * View-side signal rows that mirror a DeviceObjectSignal held in Tag. Setting Value forwards to
 * Tag.SetValue unless StatusCommand is set, which lets device-reported updates be written without
 * being echoed back. DeviceEnumeratedSignal adds a combo list and keeps the selected index and the
 * value string in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALTEVAN
{
    public class DeviceSignal 
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool NotReadOnly { get; set; }


        string _value = "";
        public virtual string Value
        {
            get { return _value; }
            set 
            {
                // The forwarding below still runs when the value is unchanged.
                if (value != _value)
                    _value = value;

                if (StatusCommand) { }
                else
                {
                    if (Tag != null)
                    {
                        Tag.SetValue(_value);
                    }
                    
                }

            }
        }

        public bool StatusCommand { get; set; } //this to prevent recursion as status can change -> fire settervalue that calls again status
    
        public DeviceObjectSignal Tag { get; set; }

    }

    public class DeviceEnumeratedSignal : DeviceSignal
    {

        int _comboSelectedIndex;

        public List<string> ComboItems
        {
            get;
            set;
        }

        public int ComboSelectedIndex
        {
            get
            {
                return _comboSelectedIndex;
            }
            set
            {
                // Changing the index forwards the item at that index, or "" when the index is out
                // of range.
                _comboSelectedIndex = value;

                if (StatusCommand) { }
                else
                {
                    if (Tag != null)
                    {
                        Tag.SetValue(Value);
                    }

                }

            }
        }



        public override string Value
        {
            get
            {
                // Index -1, an index past the end of the list, or a null list all read as "".
                if (ComboItems != null)
                {
                    if (ComboSelectedIndex >= 0 && ComboSelectedIndex < ComboItems.Count)
                        return ComboItems[ComboSelectedIndex];
                }
                return "";
                

            }
            set
            {
                if (ComboItems != null)
                {
                    // Picks the first exact match; with items ["Cool","Heat"], setting "Heat"
                    // selects index 1, and an unknown value selects -1.
                    int i = 0;
                    bool found = false;
                    while (i < ComboItems.Count && !found)
                    {
                        if (ComboItems[i] == value)
                            found = true;
                        else
                            i++;

                    }
                    if (found)
                        ComboSelectedIndex = i;
                    else
                        ComboSelectedIndex = -1;
                }

                // Also stores the string in the base field; with StatusCommand false, both the
                // index setter and this call forward to Tag.
                base.Value = value;
            }
        }




    }
}
