using System;
using Sydavan.Client.MethodInvocation;

namespace Sydavan.Client
{
    /// <summary>
    /// Represents a policy for maintaining client cache coherency by means of server notifications. 
    /// </summary>
    [Serializable]
    public class NotifyCoherencyPolicy : ICoherencyPolicy
    {
        /// <summary>
        /// Instantiates an instance.
        /// </summary>
        public NotifyCoherencyPolicy()
        {
        }
    }

    /// <summary>
    /// Represents a policy for maintaining client cache coherency by means of periodic polling of the server cache. 
    /// </summary>
    [Serializable]
    public class PollingCoherencyPolicy : ICoherencyPolicy
    {
        /// <summary>
        /// Instantiates an instance
        /// </summary>
        /// <param name="coherencyInterval">The coherency interval value</param>
        public PollingCoherencyPolicy(TimeSpan coherencyInterval)
        {
            if (coherencyInterval > CreatePolicy._maxTimeoutInterval || coherencyInterval < CreatePolicy._minTimeoutInterval)
            {
                throw new ArgumentOutOfRangeException("coherencyInterval", string.Format(StringResources.ERR_CoherencyIntervalOutOfRange, CreatePolicy._maxTimeoutInterval.TotalSeconds));
            }
            this._coherencyInterval = coherencyInterval;
        }

        /// <summary>
        /// The amount of time for which a client you can assume server updates should be reflected on the
        /// client.
        /// </summary>
        public TimeSpan CoherencyInterval
        {
            get
            {
                return _coherencyInterval;
            }
        }        

        private TimeSpan _coherencyInterval;        
    }
}
