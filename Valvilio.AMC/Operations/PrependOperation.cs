/*
 * Storage command that only fixes its name; Operation supplies all formatting.
 */
namespace Valvilio.AMC.Operations
{
    public class PrependOperation : Operation
    {
        public PrependOperation()
            : base(OperationNames.Prepend)
        {
        }
    }
}
