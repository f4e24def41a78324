/*
 * Declares the five log levels. Each takes a Func<string>, so an implementation can skip building
 * the message when it discards it.
 */
using System;

namespace Valvilio.AMC.Logging
{
    public interface ILogger
    {
        void Warn(Func<string> logStatement);

        void Debug(Func<string> logStatement);

        void Error(Func<string> logStatement);

        void Exception(Func<string> logStatement);

        void Info(Func<string> logStatement);
    }
}
