using System;

namespace Sydavan.Client.Concurrent
{
    ///<summary>Defines the choice of transport during parallel operations.</summary>
    public enum ParallelOperationTransport 
    {
        /// <summary>Use Sockets.</summary>
        UseSockets = 0,

        /// <summary>Use Shared Memory.</summary>
        UseSharedMemory = 1,
    }
}
