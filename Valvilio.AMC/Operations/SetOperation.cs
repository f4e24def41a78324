/*
 * Storage command that only fixes its name; Operation supplies all formatting.
 */
namespace Valvilio.AMC.Operations
{
    public class SetOperation : Operation
    {
        public SetOperation()
            : base(OperationNames.Set)
        {
        }

    }
}
