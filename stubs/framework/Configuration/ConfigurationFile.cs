// Stand-in for the agent framework's configuration file base class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// Keeps the public fields that carry ConfigurationItem in the XML file that the subclass's
    /// ConfigurationFileAttribute names, one element per field.
    /// </summary>
    public abstract class ConfigurationFile
    {
        /// <summary>
        /// Loads the stored fields; a missing file or element leaves the field's default.
        /// </summary>
        protected ConfigurationFile()
        {
            if (!File.Exists(FilePath))
                return;

            XmlDocument document = new XmlDocument();
            document.Load(FilePath);
            foreach (FieldInfo field in ItemFields())
            {
                XmlElement element = document.DocumentElement[field.Name];
                if (element != null)
                    field.SetValue(this, Convert.ChangeType(element.InnerText, field.FieldType, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Writes the stored fields, creating the folder when it is missing.
        /// </summary>
        public void Save()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement(GetType().Name);
            document.AppendChild(root);
            foreach (FieldInfo field in ItemFields())
            {
                XmlElement element = document.CreateElement(field.Name);
                element.InnerText = Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture);
                root.AppendChild(element);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            document.Save(FilePath);
        }

        private String FilePath
        {
            get
            {
                ConfigurationFileAttribute file = (ConfigurationFileAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ConfigurationFileAttribute));
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file.Folder, file.FileName));
            }
        }

        private List<FieldInfo> ItemFields()
        {
            List<FieldInfo> fields = new List<FieldInfo>();
            foreach (FieldInfo field in GetType().GetFields())
            {
                if (field.IsDefined(typeof(ConfigurationItemAttribute), true))
                    fields.Add(field);
            }
            return fields;
        }
    }
}
