/*
 * Produces the output configuration text by repeatedly replacing key placeholders in the template
 * with setting values. For each key, the base settings take precedence, and the
 * build-configuration settings are used instead only where the base entry is overwritable, or for
 * keys the base file lacks. Because substituted values may themselves contain placeholders, keys
 * are re-scanned after each pass, for at most ten passes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Valvilio.BuildExtensions.Logging;

namespace Valvilio.BuildExtensions.ConfigurationTransformation
{
    public class ConfigTransformer
    {
        private readonly ConfigReader configReader;
        private readonly KeyReader keyReader;
        private readonly LogWriter logger;

        public ConfigTransformer(ConfigReader configReader, KeyReader keyReader, LogWriter logger)
        {
            this.configReader = configReader;
            this.keyReader = keyReader;
            this.logger = logger;
        }

        public string TransformConfiguration()
        {
            // The pass limit stops self-referencing values from looping forever. Any placeholders
            // still present after ten passes stay in the output.
            const int MaxDepth = 10;
            //find all values in config in $(ThisIsAKey) and replace with value
            var depthCounter = 0;
            //get Base Config
            var baseConfig = configReader.GetBaseConfig();
            ConfigSettings buildConfigSettings;
            if(!configReader.TryGetBuildConfigurationConfig(out buildConfigSettings))
            {
                logger.LogMessage(new Message(MessageLevel.Warn, "Settings file for configuration:{0} was not found", configReader.BuildConfiguration));
            }

            var outputConfiguration = configReader.GetConfigurationTemplate();

            var keys = keyReader.GetKeys(outputConfiguration);
            // Example: template "$(A)", base A = "x$(B)", B = "y". Pass one gives "x$(B)", pass
            // two gives "xy", and the next scan finds no keys, so the loop ends.
            while (keys.Count > 0 && depthCounter < MaxDepth)
            {
                foreach (string key in keys)
                {
                    string value;
                    // The first setting with a matching key wins, so duplicate keys after the
                    // first are ignored.
                    var baseValue = baseConfig.Settings.FirstOrDefault(s => s.Key == key);
                    var buildConfigurationValue = buildConfigSettings.Settings.FirstOrDefault(s => s.Key == key);

                    if (baseValue != null)
                    {
                        value = baseValue.Value;
                        if(baseValue.Overwritable && buildConfigurationValue != null) // if its the base config and it is overwriteable we can overide it with the alternative configuration setting
                        {
                            value = buildConfigurationValue.Value;
                        }
                    }
                    else if (buildConfigurationValue != null)
                    {
                        value = buildConfigurationValue.Value;
                    }
                    else
                    {
                        // An unresolved key stays in the text and is found again on the next scan,
                        // so this error is logged once per pass, up to ten times.
                        logger.LogMessage(new Message(MessageLevel.Error, "Setting for key:{0} not found in either base or configuration file for config:{1}#", key, configReader.BuildConfiguration));
                        continue;
                    }
                    // Every occurrence of the key is replaced in one call, together with any
                    // surrounding CDATA or comment wrapper the pattern matched.
                    outputConfiguration = ReplaceMatches(outputConfiguration, key, value);
                }
                depthCounter++;

                keys = keyReader.GetKeys(outputConfiguration);

            }
            return outputConfiguration;
        }

        //Replaces all Matches of key if there are any.
        private string ReplaceMatches(string configuration, string keyName, string value)
        {
            // Each match's Key group is compared exactly with keyName. Matches for other keys are
            // returned unchanged, so only the current key's placeholders are rewritten.
            return KeyReader.KeyRegex.Replace(configuration, delegate(Match match)
                                       {
                                           Group keyGroup = match.Groups["Key"];
                                           if (keyGroup.Value.Equals(keyName))
                                           {
                                               return value;
                                           }
                                           return match.Value;
                                       });
        }
    }
}
