namespace Valvilio.AMC.Operations
{
    /// <summary>
    /// Represents a get memcached command
    /// </summary>
    public class GetOperation : Operation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetOperation"/> class.
        /// </summary>
        public GetOperation()
            : base(OperationNames.Get)
        {
            // The read-kind flag is set so that the response is parsed as a value-bearing reply.
            this.IsReadKind = true;
        }
    }
}
