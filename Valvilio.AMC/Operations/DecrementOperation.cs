namespace Valvilio.AMC.Operations
{
    /// <summary>
    /// Represents a Decrement memcached command
    /// </summary>
    public class DecrementOperation : Operation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DecrementOperation"/> class.
        /// </summary>
        public DecrementOperation()
            : base(OperationNames.Decrement)
        {
            // The reply is a single line that carries either the new value or a status.
            this.IsOneLine = true;
        }

        /// <summary>
        /// Gets or Sets the decrement by value for the underlying value
        /// </summary>
        /// <value> <see cref="ulong"/></value>
        public ulong Data { get; set; }

        /// <summary>
        /// <see cref="object.ToString()"/>
        /// </summary>
        public override string ToString()
        {
            // For example, a key "hits" and Data 3 produce "decr hits 3\r\n".
            return string.Format("{0} {1} {2}\r\n", this.Name, this.Key, this.Data);
        }
    }
}
