/*
 * Deserializes a "settings" XML document into lists of value and section settings, and exposes
 * them as one combined list. Loading follows a ConfigSource attribute: a file that has one is
 * replaced by the file it points to. A list of visited paths is threaded through the recursion to
 * stop cycles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Valvilio.BuildExtensions.ConfigurationTransformation
{
    [XmlRoot(ElementName = "settings")]
    public class ConfigSettings
    {
        /// <summary>
        /// Building an XmlSerializer is costly, so one static instance is shared by every load.
        /// </summary>
        private static readonly XmlSerializer ConfigSerializer = new XmlSerializer(typeof(ConfigSettings));
        private List<ConfigSetting> configSettings;

        public ConfigSettings()
        {
            ValueSettings = new List<ValueSetting>();
            SectionSettings = new List<SectionSetting>();
        }

        /// <summary>
        /// Collection of Key value settings
        /// </summary>
        [XmlElement(ElementName = "add")]
        public List<ValueSetting> ValueSettings { get; set; }

        /// <summary>
        /// Collection of Key Entire Section Settings
        /// </summary>
        [XmlElement(ElementName = "addsection")]
        public List<SectionSetting> SectionSettings { get; set; }

        /// <summary>
        /// Allows config Source to be pointed at another configSettings source file
        /// </summary>
        [XmlAttribute(AttributeName = "ConfigSource")]
        public string ConfigSource { get; set; }

        [XmlIgnore]
        public List<ConfigSetting> Settings
        {
            // The combined list is built on first access and cached, so later changes to
            // ValueSettings or SectionSettings are not reflected in it.
            get { return configSettings ?? (configSettings = GetSettings()); }
        }

        private List<ConfigSetting> GetSettings()
        {
            var output = new List<ConfigSetting>();
            // Section settings come first, so a FirstOrDefault lookup by key returns a section
            // setting before a value setting with the same key.
            output.AddRange(SectionSettings);
            output.AddRange(ValueSettings);
            return output;
        }

        /// <summary>
        /// Loads the config settings from a file
        /// </summary>
        /// <param name="fileName">File to load config settings from</param>
        /// <returns>ConfigSettings that were loaded from the file</returns>
        public static ConfigSettings LoadFromFile(string fileName)
        {
            return RecursiveLoad(fileName, new List<string>());
        }

        private static ConfigSettings RecursiveLoad(string fileName, List<string> fileNames)
        {
            // Paths are compared as plain strings. For example, A pointing to B and B back to A
            // records A and then B, and throws when A comes up again.
            if(fileNames.Contains(fileName))
            {
                throw new InvalidOperationException("Cycle detected in ConfigSource");
            }
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var configFile = (ConfigSettings)ConfigSerializer.Deserialize(fs);

                // When ConfigSource is set, this file's own settings are discarded and only the
                // target file's settings are returned.
                if(configFile.ConfigSource == null)
                {
                    return configFile;
                }
                fileNames.Add(fileName);
                // The target path is resolved against the current file's directory, which is taken
                // as everything before the last separator. A fileName with no separator makes
                // Substring throw.
                var nextConfigSettingsFile = Path.Combine(fileName.Substring(0, fileName.LastIndexOf(Path.DirectorySeparatorChar)), configFile.ConfigSource);
                return RecursiveLoad(nextConfigSettingsFile, fileNames);
            }
        }
    }

}
