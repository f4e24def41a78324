namespace Valvilio.AMC.Operations
{
    /// <summary>
    /// Represents a Delete memcached command
    /// </summary>
    public class DeleteOperation : Operation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteOperation"/> class.
        /// </summary>
        public DeleteOperation()
            : base(OperationNames.Delete)
        {
            // A one-line flag marks that the reply is a single status line and not a value block.
            this.IsOneLine = true;
        }

        /// <summary>
        /// <see cref="object.ToString"/>
        /// </summary>
        public override string ToString()
        {
            // The command takes the form "delete <key>\r\n". ValidateKey rejects whitespace in
            // keys because a space would break this line into extra tokens.
            return this.Name + " " + this.Key + "\r\n";
        }
    }
}
