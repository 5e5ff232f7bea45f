/*
 * Base for one managed value: it compares the live value, read by a subclass, with the matching
 * WUAConfigData field and writes the field's value through the subclass when they differ. The
 * field is read through its FieldInfo on WUAConfigData.Instance, so each Update sees the latest
 * data without rebuilding the object.
 */
using System;
using System.Reflection;

namespace WUAManager
{
    internal abstract class WUASetting
    {
        private String _LastErrorMsg = null;
        private String _LastValue = "";
        protected FieldInfo _FieldInfo;

        protected WUASetting(FieldInfo fi)
        {
            _FieldInfo = fi;
        }

        public String LastErrorMsg
        {
            get
            {
                return _LastErrorMsg;
            }
        }

        public String LastValue
        {
            get
            {
                return _LastValue;
            }
        }

        public String Name
        {
            get
            {
                return _FieldInfo.Name;
            }
        }

        protected abstract Object GetCurrentValue();
        protected abstract void SetCurrentValue(Object currValue);

        /// <summary>
        /// Wraps the protected reader so that any exception becomes a false return with
        /// currentValue left null.
        /// </summary>
        public Boolean GetCurrentValue(out Object currentValue)
        {
            currentValue = null;
            try
            {
                currentValue = GetCurrentValue();
            }
            catch (Exception) { return false; }

            return true;
        }

        /// <summary>
        /// Returns false with the reason in LastErrorMsg; needsUpdate is true once a differing
        /// value was found, even if writing it then failed.
        /// </summary>
        public Boolean Update(out Boolean needsUpdate)
        {
            needsUpdate = false;
            _LastErrorMsg = "Success";

            Object currValue = null;
            try
            {
                currValue = GetCurrentValue();
            }
            catch (Exception ex)
            {
                _LastErrorMsg = "Cannot get current value for :" + _FieldInfo.Name + ":" + ex.Message;
                return false;
            }

            Object dataValue = _FieldInfo.GetValue(WUAConfigData.Instance);
            // Registry reads return Int32 for Boolean fields, so the live value is converted
            // first: a stored 1 compares equal to true and 0 to false, avoiding a rewrite on every
            // pass.
            if ((dataValue.GetType() == typeof(Boolean)) && (currValue != null) && (currValue.GetType() != typeof(Boolean)))
            {
                currValue = Convert.ToBoolean(currValue);
            }

            // Example: live RebootWarningTimeout 5 against field value 10 gives 5.Equals(10)
            // false, so 10 is written and needsUpdate is set.
            if (!dataValue.Equals(currValue))
            {
                needsUpdate = true;
                try
                {
                    SetCurrentValue(dataValue);
                }
                catch (Exception ex)
                {
                    _LastErrorMsg = "Cannot set current value for :" + _FieldInfo.Name + ":" + ex.Message;
                    return false;
                }
            }

            // LastValue changes only when the whole update succeeds.
            _LastValue = Convert.ToString(dataValue);

            return true;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
