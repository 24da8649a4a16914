/*
 * Creates or opens one named cache and runs each operation in turn, printing values and counts
 * after the steps so their effects show.
 */
using System;
using Sydavan.Client;

namespace CacheExample
{
    /// <summary>
    /// Stores, reads, updates, locks and removes a few objects of a named cache.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            NamedCache cache = CacheFactory.GetCache("CacheExample");

            cache.Add("greeting", "Hello");
            cache["answer"] = 42;
            // The policy gives this entry a ten-minute timeout.
            cache.Insert("temperature", 21.5, new CreatePolicy(TimeSpan.FromMinutes(10)), false, false);
            Console.WriteLine("greeting = {0}, answer = {1}, temperature = {2}", cache["greeting"], cache["answer"], cache["temperature"]);

            // The lock on "answer" is taken before the update that follows.
            cache.AcquireLock("answer");
            cache.Update("answer", 43, true);
            Console.WriteLine("answer after a locked update = {0}", cache["answer"]);

            Console.WriteLine("objects in the cache = {0}", cache.Count);
            cache.Remove("greeting");
            // The ?? prints "(none)" when the read gives null.
            Console.WriteLine("greeting after remove = {0}", cache["greeting"] ?? "(none)");
            cache.Clear();
            // A count of zero here shows that Clear emptied the cache.
            Console.WriteLine("objects after clear = {0}", cache.Count);
        }
    }
}
