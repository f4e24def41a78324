/*
 * An Operation preset with the Gets command name and marked as a read.
 */
namespace Valvilio.AMC.Operations
{
    public class GetsOperation : Operation 
    {
        public GetsOperation() : base(OperationNames.Gets)
        {
            IsReadKind = true;
        }
    }
}
