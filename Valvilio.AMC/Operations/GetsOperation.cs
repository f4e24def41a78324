namespace Valvilio.AMC.Operations
{
    public class GetsOperation : Operation 
    {
        public GetsOperation() : base("gets")
        {
            IsReadKind = true;
        }
    }
}
