/*
 * Storage command that only fixes its name; Operation supplies all formatting.
 */
namespace Valvilio.AMC.Operations
{
    public class ReplaceOperation : Operation
    {
        public ReplaceOperation()
            : base(OperationNames.Replace)
        {
        }
    }
}
