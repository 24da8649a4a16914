using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Sydavan.Client
{
  /// <summary>
  /// Provides information about an object's metadata.
  /// </summary>
  /// <remarks>
  /// <para>An instance of this class is returned by the <see
  /// cref="NamedCache.GetMetadata"/> method. It provides access to
  /// information about the cached object's properties.</para>
  /// </remarks>
  /// <seealso cref="NamedCache.GetMetadata"/>
  /// <seealso cref="NamedCache.Retrieve(CachedObjectId, RetrieveOptions)"/>
  /// <seealso cref="NamedCache.AddOrUpdate(CachedObjectId,object)"/>
  [ Serializable ]
  public class NamedCacheObjectMetadata
  {
    /// <summary>
    /// Every property of this class reads through this field on each access, so a metadata instance
    /// reflects whatever ExtendedObjectMetadata it currently holds; no value is cached on the
    /// wrapper.
    /// </summary>
    private ExtendedObjectMetadata _metadata;

    internal NamedCacheObjectMetadata( ExtendedObjectMetadata metadata )
    {
      _metadata = metadata;
    }

    /// <summary>
    /// The setter lets internal code swap the underlying metadata in place, which changes every
    /// public property of this instance at once, including those already read by a caller who keeps
    /// the reference.
    /// </summary>
    internal ExtendedObjectMetadata ExtendedObjectMetadata
    {
      get { return _metadata; }
      set { _metadata = value; }
    }

    /// <summary>
    /// The object allows access by remote clients.
    /// </summary>
    public bool AllowRemoteAccess
    {
      get { return _metadata.AllowRemoteAccess; }
    }

    /// <summary>
    /// Time interval during which a <see
    /// cref="BackingStoreAsyncPolicy.Asynchronous"/> store of a
    /// single cached object is aggregated.
    /// </summary>
    /// <value>Interval during which a set of asynchronous object
    /// store events are aggregated.</value>
    /// <remarks>
    /// <para>For more information see <see
    /// cref="BackingStoreAsyncPolicy.Asynchronous"/>.</para>
    /// </remarks>
    public TimeSpan BackingStoreInterval
    {
      get { return _metadata.BackingStoreInterval; }
    }

    /// <summary>
    /// Backing store behavior for this object.
    /// </summary>
    /// <value>For a list of backing store options, see
    /// <see cref="BackingStoreAsyncPolicy"/>.</value>
    public BackingStoreAsyncPolicy BackingStoreMode
    {
      get { return _metadata.BackingStoreMode; }
    }

    /// <summary>
    /// Indexing information for this object.
    /// </summary>
    public IndexCollection IndexCollection
    {
      get { return _metadata.IndexCollection; }
    }

    /// <summary>
    /// The cached object is eligible to remain in the distributed
    /// cache no longer than <see cref="Timeout"/> amount of
    /// time, after its creation time.
    /// </summary>
    public bool IsAbsoluteTimeout
    {
      get { return _metadata.IsAbsoluteTimeout; }
    }

    /// <summary>
    /// Cached object is eligible to remain in the distributed
    /// cache for no longer than <see cref="Timeout"/> amount of time,
    /// after its most recent read or creation time (whichever is
    /// later).
    /// </summary>
    public bool IsAbsoluteTimeoutOnRead
    {
      get { return _metadata.IsAbsoluteTimeoutOnRead; }
    }

    /// <summary>
    /// The object may be replicated to another GeoServer service if
    /// that server is currently up and running.
    /// </summary>
    public bool IsReplicationAllowed
    {
      get { return _metadata.IsReplicationAllowed; }
    }

    /// <summary>
    /// Number of bytes allocated for this object.
    /// </summary>
    public Int32 ObjectSize
    {
      get { return _metadata.ObjectSize; }
    }

    /// <summary>
    /// The cached object's preemption priority.
    /// </summary>
    public ObjectPreemptionPriority PreemptionPriority
    {
      get { return _metadata.PreemptionPriority; }
    }

    /// <summary>
    /// Length of time the cached object may remain in the
    /// distributed cache (a timeout of zero indicates that the
    /// value never expires.).
    /// </summary>
    public TimeSpan Timeout
    {
      get { return _metadata.TimeoutTimeSpan; }
    }

    /// <summary>
    /// Time when the object was created.
    /// </summary>
    public DateTime CreateTime
    {
      get { return _metadata.CreateTime; }
    }

    /// <summary>
    /// Time when the object was most recently updated.
    /// </summary>
    public DateTime UpdateTime
    {
      get { return _metadata.UpdateTime; }
    }

    /// <summary>
    /// Array of CachedObjectIDs that the object's removal dependson, if any.
    /// </summary>
    /// <value>Collection of parent cached objects.</value>
    public ICollection<CachedObjectId> Parents
    {
      get
      {
        // A new collection is built on every read, so each call returns a fresh snapshot and
        // changes to the server-side parent list are not seen by earlier results.
        Collection<CachedObjectId> parents = new Collection<CachedObjectId>();
        foreach ( StateServerKey k in _metadata.Parents )
        {
          // Each StateServerKey parent is wrapped as a CachedObjectId; an empty parent list yields
          // an empty collection, not null.
          parents.Add( new CachedObjectId( k ) );
        }
        // Wrapping in ReadOnlyCollection stops callers from adding or removing parents through the
        // returned value.
        return new ReadOnlyCollection<CachedObjectId>( parents );
      }
    }

    /// <summary>
    /// Default coherency policy for cached object.
    /// </summary>
    /// <remarks>
    /// <para>Coherency policy is not stored to the backing store and
    /// its value is only retrieved from the server that has the object
    /// loaded to its memory cache. When retrieving a cached object
    /// from the backing store to the memory of the initial <see
    /// cref="NamedCache"/> instance then this configured
    /// coherency policy will not be set to the initial <see
    /// cref="NamedCache"/> instance. To have a coherency
    /// policy applied to an object that is retrieved from the backing
    /// store a <see cref="CreateHandler"/> must be
    /// implemented and coherency policy must be explicitly set each
    /// time the object is retrieved.</para>
    /// </remarks>
    /// <value>One of the coherency policies defined by <see
    ///  cref="ICoherencyPolicy"/> interface.</value>
    public ICoherencyPolicy DefaultCoherencyPolicy
    {
      get
      {
        switch ( _metadata.DefaultCoherencyPolicy )
        {
          case GeoServerCoherencyPolicy.NoCoherency:
            // NoCoherency maps to null rather than to a policy object, so callers must treat null
            // as "no coherency".
            return null;
          case GeoServerCoherencyPolicy.PollingCoherency:
            // Only the polling policy carries an interval, taken from the server's
            // CoherencyInterval.
            return new PollingCoherencyPolicy(_metadata.CoherencyInterval);
          case GeoServerCoherencyPolicy.NotifyCoherency:
            return new NotifyCoherencyPolicy();
          default:
            // Any server value beyond the three known policies throws here instead of being
            // silently mapped to a default.
            throw new NotSupportedException("A coherency policy was returned "
              +"by the server that is not supported by this version of the "
              +"NamedCache API.");
        }
      }
    }

    /// <summary>
    /// Value of true indicates 
    /// that the returned object is a proxy object 
    /// (i.e. stored on backing store).
    /// </summary>
    public bool IsProxy
    {
      get { return _metadata.IsProxy; }
    }

    /// <summary>
    /// Value is the current number of reads of the object.
    /// </summary>
    public uint ReadCount
    {
      get { return _metadata.ReadCount; }
    }

    /// <summary>
    /// Value is the current number of updates of the object.
    /// </summary>
    public uint UpdateCount
    { 
      get { return _metadata.UpdateCount; }
    }
  }
}
