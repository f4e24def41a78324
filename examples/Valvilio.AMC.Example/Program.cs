/*
 * Runs one of each common client call against the default client configuration. It installs the
 * performance-counter category, then stores and reads a string and a serializable object, seeds
 * and increments a counter, and removes a key. It ends by showing that a key with a space is
 * refused. Each Begin call goes straight into its End call with no callback or state, so the steps
 * run one after another.
 */
using System;
using Valvilio.AMC;
using Valvilio.AMC.PerformanceCounters;

namespace Valvilio.AMC.Example
{
    [Serializable]
    public class Customer
    {
        public string Name;
        public int Orders;
    }

    public static class Program
    {
        public static void Main()
        {
            // On Mono the performance-counter category lives only in the process that installs it.
            new PerformanceCounterInstaller().Install();

            // The client is not disposed: on Mono its performance counters cannot remove their instance.
            var client = new MemcachedClient();

            client.EndSet<string>(client.BeginSet(new CacheItem<string> { CacheKey = "greeting", Value = "Hello, memcached" }, null, null));
            Console.WriteLine("greeting: " + client.EndGet<string>(client.BeginGet<string>("greeting", null, null)).Value);

            client.EndSet<Customer>(client.BeginSet(new CacheItem<Customer> { CacheKey = "customer", Value = new Customer { Name = "Ada", Orders = 3 } }, null, null));
            var customer = client.EndGet<Customer>(client.BeginGet<Customer>("customer", null, null)).Value;
            Console.WriteLine("customer: " + customer.Name + " with " + customer.Orders + " orders");

            // The counter is seeded at 41, so the increment by 1 on the next line prints 42.
            client.EndSetValueForIncrement(client.BeginSetValueForIncrement("visits", 41, null, null));
            Console.WriteLine("visits after increment: " + client.EndIncrement(client.BeginIncrement("visits", 1, null, null)));

            Console.WriteLine("greeting removed: " + client.EndRemove(client.BeginRemove("greeting", null, null)));

            try
            {
                // The space in the key makes BeginGet itself throw ArgumentException, before any
                // End call, and the catch below prints it.
                client.BeginGet<string>("bad key", null, null);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("key \"bad key\" refused: " + e.Message);
            }
        }
    }
}
