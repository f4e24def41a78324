/*
 * Implements an MSBuild task that fills a configuration template with setting values and writes
 * the result to OutputFile. Execute wires a ConfigReader and a KeyReader into a ConfigTransformer,
 * then hands the transformed text to a ConfigWriter. Every exception is caught and logged as a
 * build error, and the task then reports failure.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Valvilio.BuildExtensions.ConfigurationTransformation;
using Valvilio.BuildExtensions.Logging;

namespace Valvilio.BuildExtensions.BuildTasks
{
    /// <summary>
    /// MsBuild(C#) custom task to transform a config file into another config file with the value coming from another location
    /// </summary>
    public class ConfigTransformTask : Task
    {
        [Required]
        public string Configuration { get; set; }
        [Required]
        public string OutputFile { get; set; }
        [Required]
        public string ConfigTemplate { get; set; }
        public string ConfigBaseDir { get; set; }

        public override bool Execute()
        {
            var taskLogger = new LogWriter(Log);
            try
            {
                // With no ConfigBaseDir, files are looked up in the process's current directory.
                var baseDir = ConfigBaseDir ?? Environment.CurrentDirectory;
                taskLogger.LogMessage(new Message(MessageLevel.Info, "Doing configuration tranformation in directory:{0} for configuration:{1}", baseDir, Configuration));
                var configReader = new ConfigReader(baseDir, ConfigTemplate, Configuration);
                var keyReader = new KeyReader();
                var transformer = new ConfigTransformer(configReader, keyReader, taskLogger);
                // The whole transformation runs before the writer is created, so any exception
                // thrown here leaves OutputFile unwritten.
                var outputConfiguration = transformer.TransformConfiguration();
                var outputWriter = new ConfigWriter(OutputFile);
                outputWriter.WriteConfiguration(outputConfiguration);
            }
            catch(Exception ex)
            {
                // The exception text is passed as an argument rather than as the format string, so
                // braces inside it cannot break string.Format.
                taskLogger.LogMessage(new Message(MessageLevel.Error, "{0}", ex.ToString()));
                return false;
            }
            return true;
        }
    }
}
