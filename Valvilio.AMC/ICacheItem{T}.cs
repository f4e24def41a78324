/*
 * Adds a typed Value that hides the untyped object Value of the base interface.
 */
namespace Valvilio.AMC
{
    public interface ICacheItem<T> : ICacheItem
    {
        new T Value { get; set; }
    }
}
