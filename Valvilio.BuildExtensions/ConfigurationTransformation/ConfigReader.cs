/*
 * Finds and loads the three inputs of a transformation, all from one base directory. These are the
 * required base settings file "config.base.config", an optional settings file named after the
 * build configuration, and the template file. The two required files throw
 * InvalidOperationException when absent.
 */
using System;
using System.IO;
using System.Text;

namespace Valvilio.BuildExtensions.ConfigurationTransformation
{
    public class ConfigReader
    {
        private readonly string baseDir;
        private readonly string configTemplate;
        private readonly string buildConfiguration;

        public ConfigReader(string baseDir, string configTemplate, string buildConfiguration)
        {
            this.baseDir = baseDir;
            this.configTemplate = configTemplate;
            this.buildConfiguration = buildConfiguration;
        }

        public string BuildConfiguration { get { return buildConfiguration; } }

        /// <summary>
        /// Throws when the base settings file is missing. Unlike the build-specific file, the base
        /// file is required.
        /// </summary>
        public ConfigSettings GetBaseConfig()
        {
            const string BaseConfigFilename = "config.base.config";
            var baseSettingsFilename = Path.Combine(baseDir, BaseConfigFilename);

            if(!File.Exists(baseSettingsFilename))
            {
                throw new InvalidOperationException(string.Format("Base Configuration file with filename:{0} does not exist", baseSettingsFilename));
            }

            return ConfigSettings.LoadFromFile(baseSettingsFilename);
        }

        /// <summary>
        /// Tries to read configuration from a specific configuration file based on the build configuration.
        /// </summary>
        public bool TryGetBuildConfigurationConfig(out ConfigSettings configSettings)
        {
            // For example, BuildConfiguration "Release" looks for "config.Release.config" inside
            // baseDir.
            var configFilename = "config." + BuildConfiguration + ".config";
            var buildSettingsFilename = Path.Combine(baseDir, configFilename);
            if(!File.Exists(buildSettingsFilename))
            {
                // The out value is an empty ConfigSettings rather than null, so callers can still
                // search its Settings when this returns false.
                configSettings = new ConfigSettings();
                return false;
            }
            configSettings = ConfigSettings.LoadFromFile(buildSettingsFilename);
            return true;
        }

        public string GetConfigurationTemplate()
        {
            var configurationFilename = Path.Combine(baseDir, configTemplate);
            if (!File.Exists(configurationFilename))
            {
                throw new InvalidOperationException(string.Format("Configuration file with filename:{0} does not exist", configurationFilename));
            }
            // The template is read as UTF-8 and returned as raw text; keys are located in it later
            // by pattern matching, not XML parsing.
            return File.ReadAllText(configurationFilename, Encoding.UTF8);
        }
    }
}
