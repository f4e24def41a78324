namespace Valvilio.AMC.Operations
{
    /// <summary>
    /// Contains names of all memcahced commands (you never really use them unless you'd like to write your own Operation...)
    /// </summary>
    public class OperationNames
    {
        /// <summary>
        /// Gets and MultiGet share the value "gets", so a switch can list only one of them as a
        /// case label.
        /// </summary>
        public const string Gets = "gets";
        public const string Delete = "delete";
        public const string Add = "add";
        public const string Replace = "replace";
        public const string Append = "append";
        public const string Prepend = "prepend";
        public const string CheckAndSet = "cas";
        public const string Increment = "incr";
        public const string Decrement = "decr";
        public const string Get = "get";
        public const string MultiGet = "gets";
        public const string Set = "set";
        public const string FlushAll = "flush_all";
        public const string Stats = "stats";
    }
}
