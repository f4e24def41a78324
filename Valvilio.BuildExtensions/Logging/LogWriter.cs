/*
 * Routes a Message to the MSBuild task logger according to its level: errors and warnings become
 * build errors and warnings, and info becomes a high-importance message.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Valvilio.BuildExtensions.Logging
{
    public class LogWriter 
    {
        private readonly TaskLoggingHelper logger;

        public LogWriter(TaskLoggingHelper logger)
        {
            this.logger = logger;
        }

        public void LogMessage(Message m)
        {
            // The text is already fully formatted, so it is passed straight through. A level
            // without a case here is dropped silently.
            switch (m.Level)
            {
                case MessageLevel.Error:
                    logger.LogError(m.MessageString);
                    break;
                case MessageLevel.Warn:
                    logger.LogWarning(m.MessageString);
                    break;
                case MessageLevel.Info:
                    logger.LogMessage(MessageImportance.High, m.MessageString);
                    break;
            }
        }
    }
}
