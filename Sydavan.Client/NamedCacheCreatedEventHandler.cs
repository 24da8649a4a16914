namespace Sydavan.Client
{
    /// <summary>
    /// A delegate implemented by application code to respond to named cache events.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event's arguments.</param>
    /// <remarks>NamedCache events will run as threads under the IIS AppPool or other 
    /// available thread pool; hence the your event handler will need to account for 
    /// multi-threaded behaviors including synchronization blocks and possibly context.</remarks>
    public delegate void NamedCacheCreatedEventHandler(object sender, NamedCacheCreatedEventArgs e);
}
