// Stand-in for the agent framework's management server proxy type T_Config.
using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One settings entry from the management server: a key with its values, or a list of
    /// entries in complexValues.
    /// </summary>
    public class T_Config
    {
        private String _key1;
        public String key1
        {
            get
            {
                return _key1;
            }
            set
            {
                _key1 = value;
            }
        }

        private String[] _values;
        public String[] values
        {
            get
            {
                return _values;
            }
            set
            {
                _values = value;
            }
        }

        private T_Config[] _complexValues;
        public T_Config[] complexValues
        {
            get
            {
                return _complexValues;
            }
            set
            {
                _complexValues = value;
            }
        }
    }
}
