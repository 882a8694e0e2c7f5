/*
 * Models device-side signals that hold a current value and push user changes to a
 * DeviceObjectModel. Each subclass has two write paths: Status stores a value reported by the
 * device without forwarding it, while SetValue checks the input, stores it and sends it through
 * Dom.SetSignalValue. Scalar signals clamp integers into a range, text signals accept anything,
 * and enumerated signals accept only members of their allowed list. DeviceObjectConfigParameter
 * uses the same store-then-forward pattern for configuration values through Dom.SetCfgValue.
 */
using System;
using System.Collections.Generic;


namespace TALTEVAN
{
    public abstract class DeviceObjectSignal
    {      
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Target of every SetValue forward; subclasses set it in their constructors, and nothing
        /// here checks it for null.
        /// </summary>
        protected DeviceObjectModel Dom { get; set; }

        public abstract string GetValue();
        public abstract bool SetValue(string v);
        public abstract void Status(string v);
        /// <summary>
        /// Scalar signals return [min, max], enumerated signals return their allowed values, and
        /// text signals return null.
        /// </summary>
        public abstract List<string> GetLimits();
        public abstract bool IsEnumerated();
        
    }

    public class DeviceObjectScalarSignal : DeviceObjectSignal
    {
        int _min, _max, _value;

        public DeviceObjectScalarSignal(DeviceObjectModel dom, string name, int min, int max, bool readOnly, string value, string description)
        {
            this.Dom = dom;
            this.Name = name;
            this.Description = description;
            this._min = min;
            this._max = max;
            this.ReadOnly = readOnly;
            // A null value leaves the signal at 0, while a non-numeric string makes
            // Convert.ToInt32 throw out of the constructor.
            if (value != null)
                _value = Convert.ToInt32(value);
        }

        public override string GetValue()
        {
            return _value.ToString();
        }

        public override void Status(string v)
        {
           
            // A value that fails to parse is ignored and the previous value is kept; reported
            // values get no range check.
            try
            {
                _value = int.Parse(v);
            }
            catch
            {}
            
        }

        public override bool SetValue(string v)
        {
            try
            {
                int nv = int.Parse(v);
                // Out-of-range input is clamped rather than rejected: with min 16 and max 30, "35"
                // stores 30, sends "30" to Dom and returns true. Only unparsable text returns
                // false, and it changes nothing.
                if (nv >= _min && nv <= _max)
                {
                    _value = nv;
                }
                else if (nv < _min)
                    _value = _min;
                else if (nv > _max)
                    _value = _max;
                else
                    return false;
                
                Dom.SetSignalValue(this.Name, _value.ToString());
                return true;
            }
            catch { return false; }
        }

        public override List<string> GetLimits()
        {
            List<string> ret = new List<string>();
            ret.Add(_min.ToString());
            ret.Add(_max.ToString());
            return ret;
        }

        public override bool IsEnumerated()
        {
            return false;
        }

        
    }

    public class DeviceObjectTextSignal : DeviceObjectSignal
    {
        string _value;

        public DeviceObjectTextSignal(DeviceObjectModel dom, string name,  bool readOnly, string value, string description)
        {
            this.Dom = dom;
            this.Name = name;
            this.Description = description;
            this.ReadOnly = readOnly;
            this._value = value;
        }

        public override List<string> GetLimits()
        {
            return null;
        }

        public override void Status(string v)
        {
           _value = v;
        }

        public override bool SetValue(string v)
        {
            // Any string, including null, is stored and forwarded.
            _value = v;
            Dom.SetSignalValue(this.Name, v);
            return true;
        }

        public override string GetValue()
        {
            return _value;
        }

        public override bool IsEnumerated()
        {
            return false;
        }
    }

    public class DeviceObjectEnumeratedSignal : DeviceObjectSignal
    {
        List<string> _allowedValues;
        /// <summary>
        /// Stays null until Status or SetValue assigns it, so GetValue can return null.
        /// </summary>
        string _value;

        public DeviceObjectEnumeratedSignal(DeviceObjectModel dom, string name, List<string> allowedValues, bool readOnly, string description)
        {
            this.Dom = dom;
            this.Name = name;
            this.Description = description;
            this._allowedValues = allowedValues;
            this.ReadOnly = readOnly;
        }

        public override string GetValue()
        {
            return _value;
        }

        public override void Status(string v)
        {
           
                _value = v;
        }

        public override bool SetValue(string v)
        {
            // The match is exact and case-sensitive; a value outside the list leaves the signal
            // unchanged and sends nothing.
            if (_allowedValues.Exists(x => x == v))
            {
                _value = v;
                Dom.SetSignalValue(this.Name, v);
                return true;
            }
            else
                return false;
        }

        public override List<string> GetLimits()
        {
            // Returns the stored list itself, so items a caller adds to it become accepted by
            // SetValue.
            return _allowedValues;
        }

        public override bool IsEnumerated()
        {
            return true;
        }
    }

    /// <summary>
    /// Does not derive from DeviceObjectSignal; SetValue forwards to Dom.SetCfgValue without
    /// checking AllowedValues and always returns true.
    /// </summary>
    public class DeviceObjectConfigParameter
    {

        string _value;
        public List<string> AllowedValues { get; set; }
        public DeviceConfigParameter DCP { get; set; }

        public DeviceObjectConfigParameter(DeviceObjectModel dom, List<string> allowedVals, string name, bool readOnly)
        {
            this.Dom = dom;
            // A null list is replaced by an empty one, so AllowedValues is not null after
            // construction.
            if (allowedVals != null)
                this.AllowedValues = allowedVals;
            else
                this.AllowedValues = new List<string>();
            this.Name = name;
            this.ReadOnly = readOnly;
        }

        protected DeviceObjectModel Dom { get; set; }

        public string GetValue()
        {
            return _value;
        }
        public bool SetValue(string v)
        {
            _value = v;
            Dom.SetCfgValue(Name, v);
            return true;
        }
        public string Name { get; set; }
        public bool ReadOnly { get; set; }
    }
}
