/*
 * Tracks, for one named cache's application id, the reasons the client is subscribed to server
 * events, and dispatches the events that arrive. Register and Unregister keep a set of reason
 * flags. They contact the server only when that set goes from empty to non-empty or back, so the
 * subscription stays open while any reason remains. Adding the first ObjectExpired handler
 * registers one reason, and removing the last handler unregisters it. FireEvent routes each event
 * by its code either to the user handlers or to the cache's backing store adapter. It reports
 * failures through the cache's delivery-error event and then rethrows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using Sydavan.Client.MethodInvocation;
using System.IO;

namespace Sydavan.Client
{
    /// <summary>
    /// Only pairs a named cache with an event source; it has no behavior of its own.
    /// </summary>
    internal class SubjectRegistration
    {
        internal NamedCache NamedCache
        {
            get;
        }

        internal Sydavan.Client.MethodInvocation.EventSource EventSource
        {
            get;
        }

        internal SubjectRegistration(NamedCache nc, Sydavan.Client.MethodInvocation.EventSource src)
        {
            this.NamedCache = nc;
            this.EventSource = src;
        }
    }

    // Event registration for a named cache, indexed by its application id.
    // Holds the registration state with the server and fires the C# event.
    internal class EventRegistration
    {
        /// <summary>
        /// Application id used for the server subscribe and unsubscribe calls.
        /// </summary>
        private uint appId;
        private NamedCache namedCache;
        /// <summary>
        /// Bit set of active registration reasons; None means no server subscription is held.
        /// </summary>
        private EventRegistrationReasons reasons;
        /// <summary>
        /// Multicast list of user handlers, changed only under the lock in the event accessors.
        /// </summary>
        private NamedCache.ObjectExpiredEventHandler handlers;

        /// ctors
        internal EventRegistration(uint appId, NamedCache namedCache)
        {
            this.appId = appId;
            this.namedCache = namedCache;
        }

        /// Properties
        /// <summary>
        /// IsRegistered describes whether or not we are currently subscribed to the server for events.
        /// </summary>
        internal bool IsRegistered
        {
            get
            {
                return reasons != EventRegistrationReasons.None;
            }
        }

        /// <summary>
        /// Register with the server for events with the scope associated with the reason.
        /// </summary>
        internal void Register(EventRegistrationReasons registrationReason)
        {            
            lock (this)
            {
                // Only the first reason causes a server call, so registering a second reason while
                // subscribed just adds its bit.
                if (reasons == EventRegistrationReasons.None)
                {
                    StateServerKey.RegisterForEvents(appId);
                }
                reasons |= registrationReason;
            }
        }

        /// <summary>
        /// Removing the scope of events associated with the reason.
        /// this method ignores unbalanced Register/Unregister calls.
        /// </summary>
        internal void Unregister(EventRegistrationReasons registrationReason)
        {
            lock (this)
            {
                // With nothing registered this returns early and makes no server call, so extra
                // Unregister calls are harmless.
                if (reasons == EventRegistrationReasons.None)
                {
                    return;
                }
                // Example: with reasons A|B, Unregister(A) leaves B and makes no server call. A
                // later Unregister(B) reaches None and unsubscribes. Clearing a bit that was never
                // set leaves the set unchanged.
                reasons &= ~registrationReason;
                if (reasons == EventRegistrationReasons.None)
                {
                    StateServerKey.UnregisterForEvents(appId);
                }
            }
        }

        /// <summary>
        /// Namedcache handlers for per namedcache per item coherency events
        /// </summary>        
        internal event NamedCache.ObjectExpiredEventHandler ObjectExpired
        {
            add
            {
                // Register takes the same lock while this one is held; Monitor locks are
                // reentrant, so the nested lock does not block.
                lock (this)
                {
                    NamedCache.ObjectExpiredEventHandler oldHandler = handlers;
                    NamedCache.ObjectExpiredEventHandler newHandler = (NamedCache.ObjectExpiredEventHandler)Delegate.Combine(oldHandler, value);
                    handlers = newHandler;
                    // Only the change from no handlers to some handlers registers; adding a second
                    // handler just combines delegates.
                    if (oldHandler == null && newHandler != null)
                    {
                        Register(EventRegistrationReasons.RegisteredEventHandlers);
                    }
                }
            }
            remove
            {
                lock (this)
                {
                    NamedCache.ObjectExpiredEventHandler oldHandler = handlers;
                    NamedCache.ObjectExpiredEventHandler newHandler = (NamedCache.ObjectExpiredEventHandler)Delegate.Remove(oldHandler, value);
                    handlers = newHandler;
                    // Removing a delegate that is not in the list leaves the handlers unchanged
                    // and makes no server call; only removing the last one unregisters.
                    if (oldHandler != null && newHandler == null)
                    {
                        Unregister(EventRegistrationReasons.RegisteredEventHandlers);
                    }
                }
            }
        }

        /// <summary>
        /// Fire the event
        /// </summary>
        /// <param name="daArgs">native event arguments from the partition server</param>
        internal void FireEvent(ObjectExpiredEventArgs daArgs)
        {
            try
            {
                object rehydratedObject;
                // Expired, Removed and Replaced_Invalid go to user handlers. Updated_Valid,
                // LoadByKey and EraseByKey go to the backing store adapter. Any other code does
                // nothing.
                switch (daArgs.EventCode)
                {
                    case StateServerEventCode.Expired:
                    case StateServerEventCode.Removed:
                    case StateServerEventCode.Replaced_Invalid:
                        {
                            // Reading the field once into a local means a concurrent removal
                            // cannot turn it null between the check and the call.
                            NamedCache.ObjectExpiredEventHandler eventHandler = this.handlers;
                            if (eventHandler != null)
                            {
                                NamedCacheObjExpiredEventArgs cacheEventArgs = new NamedCacheObjExpiredEventArgs(daArgs.Key, daArgs.AppId, daArgs.EventCode);
                                try
                                {
                                    // Handlers may set a disposition on the args. It is copied
                                    // back to daArgs below even if a handler threw, because that
                                    // exception is swallowed here.
                                    eventHandler(namedCache, cacheEventArgs);
                                }
                                catch // exceptions from handler delegates are ignored
                                {                                    
                                }
                                daArgs.ObjectDisposition = cacheEventArgs.NamedCacheObjDisposition;
                            }
                            break;
                        }
                    case StateServerEventCode.Updated_Valid:
                        {
                            // Reloads the object from the backing store and writes it to the
                            // server; a null load writes nothing.
                            CachedObjectId key = new CachedObjectId(daArgs.Key);
                            rehydratedObject = namedCache.BackingStoreAdapter.Load(key);
                            if (rehydratedObject != null)
                            {
                                try
                                {
                                    // Update throws ObjectNotFoundException when the server has no
                                    // such object, and the catch below then creates it.
                                    daArgs.DataAccessor.Update(rehydratedObject);
                                }
                                catch (ObjectNotFoundException)
                                {
                                    // Create if it doesn't exist.
                                    try
                                    {
                                        // A per-key policy from the adapter wins; the cache's
                                        // default policy is used only when the adapter returns
                                        // null.
                                        var defaultPolicy = namedCache.BackingStoreAdapter.GetCreatePolicy(key);
                                        if (defaultPolicy == null)
                                        {
                                            defaultPolicy = namedCache.DefaultCreatePolicy;
                                        }
                                        // If the object appears between the failed update and this
                                        // create, the ObjectExistsException is swallowed and the
                                        // case ends without error.
                                        daArgs.DataAccessor.Create(defaultPolicy.GenerateCreateInfo(daArgs.AppId), rehydratedObject, false);
                                    }
                                    catch (ObjectExistsException)
                                    {
                                    }
                                }
                            }
                            break;
                        }
                    case StateServerEventCode.LoadByKey:
                        {
                            // Read locking is turned off before this read. The object read from
                            // the server goes into the backing store only when it is not null.
                            daArgs.DataAccessor.LockWhenReading = false;
                            rehydratedObject = daArgs.DataAccessor.ReadObject(false);
                            // only store if there is a server object
                            if (rehydratedObject != null)
                            {
                                namedCache.BackingStoreAdapter.Store(new CachedObjectId(daArgs.Key), rehydratedObject);                                
                            }
                            break;
                        }
                    case StateServerEventCode.EraseByKey:
                        {
                            namedCache.BackingStoreAdapter.Erase(new CachedObjectId(daArgs.Key));
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Every exception that escapes the switch is first passed to the cache's
                // delivery-error event with the key. It is then rethrown with its original stack.
                // Handler exceptions and ObjectExistsException on create never get here.
                EventDeliveryExceptionEventArgs errorArgs = new EventDeliveryExceptionEventArgs(ex, new CachedObjectId(daArgs.Key));
                namedCache.OnEventDeliveryError(errorArgs);
                throw;
            }
        }
    }

    /// <summary>
    /// Arguments given to the named cache's delivery-error notification: the exception raised while
    /// handling an event and the id of the object it concerned.
    /// </summary>
    public class EventDeliveryExceptionEventArgs : EventArgs
    {
        internal EventDeliveryExceptionEventArgs(Exception ex, CachedObjectId id)            
        {
            Exception = ex;
            CachedObjectId = id;
        }

        public Exception Exception
        {
            get;
            private set;
        }

        public CachedObjectId CachedObjectId
        {
            get;
            private set;
        }
    }
}
