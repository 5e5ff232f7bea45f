// Stand-in for the agent framework's configuration file attribute.
using System;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// Names the XML file of a ConfigurationFile subclass and its folder, relative to the
    /// program's own folder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationFileAttribute : Attribute
    {
        private String _FileName;
        public String FileName
        {
            get
            {
                return _FileName;
            }
        }

        private String _Folder;
        public String Folder
        {
            get
            {
                return _Folder;
            }
        }

        public ConfigurationFileAttribute(String fileName, String folder)
        {
            _FileName = fileName;
            _Folder = folder;
        }
    }
}
