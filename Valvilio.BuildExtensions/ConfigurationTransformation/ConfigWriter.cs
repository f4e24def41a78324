/*
 * Writes the transformed text to the output path, creating or overwriting the file.
 */
using System.IO;

namespace Valvilio.BuildExtensions.ConfigurationTransformation
{
    public class ConfigWriter
    {
        private readonly string outputFileName;

        public ConfigWriter(string outputFileName)
        {
            this.outputFileName = outputFileName;
        }

        public void WriteConfiguration(string contents)
        {
            // The parent directory must already exist, or this call throws.
            File.WriteAllText(outputFileName, contents);
        }
    }
}
