namespace Sydavan.Client.Concurrent
{
    /// <summary>QueryCache behavior during a remove operation. Data structures that support atomic remove and return of old value
    /// will need the old value compared to determine whether it's necessary to actually serialize and transfer bytes 
    /// across. In such situations, DoNotReturnValue could improve the network bandwidth and performance. Values
    /// that doesn't support atomic remove and return may not work with this enum.</summary>
    public enum RemoveBehavior
    {
        /// <summary>Client receives the removed value.</summary>
        ReturnValue = 0,

        /// <summary>Value not sent to the client.</summary>
        DoNotReturnValue = 1,
    }
}
