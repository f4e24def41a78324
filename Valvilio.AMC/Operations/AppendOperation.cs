/*
 * An Operation preset with the Append command name. It adds no members of its own.
 */
namespace Valvilio.AMC.Operations
{
    public class AppendOperation : Operation
    {
        public AppendOperation()
            : base(OperationNames.Append)
        {
        }
    }
}
