/*
 * Storage command that only fixes its name; Operation supplies all formatting.
 */
namespace Valvilio.AMC.Operations
{
    public class AddOperation : Operation
    {
        public AddOperation()
            : base(OperationNames.Add)
        {
        }
    }
}
