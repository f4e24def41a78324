/*
 * Implements ILogger by discarding every call. The message delegates are never invoked, so no
 * message text is built.
 */
using System;

namespace Valvilio.AMC.Logging
{
    /// <summary>
    /// Does nothing
    /// </summary>
    public class NullLogger : ILogger
    {
        public void Warn(System.Func<string> logStatement)
        {
        }

        public void Debug(System.Func<string> logStatement)
        {
        }

        public void Error(System.Func<string> logStatement)
        {
        }

        public void Exception(System.Func<string> logStatement)
        {
        }

        public void Info(System.Func<string> logStatement)
        {
        }
    }
};
