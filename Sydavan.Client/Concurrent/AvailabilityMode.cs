namespace Sydavan.Client.Concurrent
{
    /// <summary>Defines order of read strategy. By design, aldator by default use secondary copies (replicas) 
    /// to help manually distribute the method evals. Occasionally there will be situations where replicas 
    /// could possibly have stale data due to updates that came from a different process during the replication 
    /// period. In that case, it becomes necessary to work around replicas and eval using primary applying 
    /// locks if needed.</summary>
    public enum AvailabilityMode
    {
        /// <summary>Use replica store.</summary>
        UseReplicas = 0,

        /// <summary>Execute eval in a switchover mode that doesn't take replica into account.</summary>
        NoReplicas = 1,
    }
}
