/*
 * Holds a log level and message text that is formatted once, when the message is built.
 */
namespace Valvilio.BuildExtensions.Logging
{
    public enum MessageLevel
    {
        Error,
        Warn,
        Info,
    }

    public class Message
    {
        public Message(MessageLevel level, string formatString, params object [] formatParams)
        {
            Level = level;
            // The format string is applied immediately, so a placeholder without a matching
            // argument throws FormatException at construction.
            MessageString = string.Format(formatString, formatParams);
        }

        public string MessageString { get; set; }
        public MessageLevel Level { get; set; }
    }
}
