/*
 * Describes an invocation grid: a named, id-tagged set of assembly dependencies plus worker
 * settings and an optional initializer delegate, copied from an InvocationGridBuilder and not
 * changed afterwards. Serialize writes a fixed-size header and then the BinaryFormatter image of
 * the whole object. The header holds the padded UTF-8 name, the grid id, a reserved zero block and
 * the dependency count, and Deserialize skips it. A process-wide dictionary keyed by grid name
 * records grids loaded from this process; TrackInvocationGrid adds to it and Unload removes from
 * it. The ContainsCodeDependency overloads decide whether a value, type or assembly is covered by
 * the grid's assembly directory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sydavan.Client.MethodInvocation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.Collections.Concurrent;

namespace Sydavan.Client
{
    /// <summary>
    /// Immutable container for global invocation-grid declarations from which one can extract the <see cref="Dependency"/>s that will be loaded.
    /// </summary>
    [Serializable]
    public sealed class InvocationGrid
    {
        /// <summary>
        /// One entry per grid name, so tracking a second grid with the same name replaces the
        /// first. All access locks on the dictionary itself.
        /// </summary>
        static Dictionary<string,InvocationGrid> _locallyLoadedInvocationGrids = new Dictionary<string,InvocationGrid>();

        /// <summary>
        /// Width in bytes of the name field in the serialized header; the UTF-8 name must fit in
        /// it.
        /// </summary>
        internal const int MAX_GRID_NAME_LENGTH = 256;
        internal const int MAX_APP_NAME_LEN = 280;

        // JVM_PARAMS for JVM and additional (future) reserved sections
        internal const int JVM_PARAMS_LENGTH = 1024;

        internal static Version NamedCacheRequiredVersion = new Version(6, 1, 0, 0);

        //Key: AssemblyName, Value: ModuleVersionId
        internal AssemblyDirectory AssemblyDirectory { get; private set; }

        /// <summary>
        /// This is the only serialized form of the initializer. The delegate and argument fields
        /// are NonSerialized, so after deserialization they are null and get rebuilt lazily from
        /// these bytes.
        /// </summary>
        internal byte [] _serializedInitializer;

        [NonSerialized]
        internal Action<object> _initializer;
        internal Action<object> Initializer
        {
            get
            {
                // Decodes on first read and fills both the delegate and the argument. Whichever
                // getter runs first does the work for both.
                if (_initializer == null && _serializedInitializer != null && _serializedInitializer.Length != 0)
                {
                    var holder = ActionHolder.FromBytes(_serializedInitializer);
                    _initializer = holder.Action;
                    _initializerArgument = holder.ActionParameter;
                }
                return _initializer;
            }
            private set
            {
                _initializer = value;
            }
        }

        /// <summary>
        /// The single argument passed to the <see cref="Sydavan.Client.InvocationGrid.Initializer"/>. Typically serialized data.
        /// </summary>
        [NonSerialized]
        internal object _initializerArgument;
        /// <summary>
        /// The single argument passed to the <see cref="Sydavan.Client.InvocationGrid.Initializer"/>. Typically serialized data.
        /// </summary>
        public object InitializerArgument {
            get
            {
                // Same lazy decode as Initializer; when no initializer was stored the bytes are
                // null and this returns null.
                if (_initializerArgument == null && _serializedInitializer != null && _serializedInitializer.Length != 0)
                {
                    var holder = ActionHolder.FromBytes(_serializedInitializer);
                    _initializer = holder.Action;
                    _initializerArgument = holder.ActionParameter;
                }
                return _initializerArgument;
            }
            private set
            {
                _initializerArgument = value;
            }
        }

        internal InvocationGrid(InvocationGridBuilder builder)
        {
            this.GridName = builder.GridName;
            this.LingerTime = builder.LingerTime;
            this.AllowClientCachingInInvokeCallbacks = builder.AllowClientCachingInInvokeCallbacks;
            this.MaxWorkerCacheKB = builder.MaxWorkerCacheKB;
            this.MaxInvokeWorkerThreads = builder.MaxInvokeWorkerThreads;
            this.LockOnRead = builder.LockOnRead;
            this.AllowFastReads = builder.AllowFastReads;
            this.GridId = builder.GridId;
            this.AssemblyDirectory = builder.Dependencies;
            // The argument and delegate are set first so the ActionHolder below can pack both.
            // With no initializer, ToBytes returns null and no bytes are kept.
            this.InitializerArgument = builder.InitializerArgument;
            this.Initializer = builder.Initializer;
            this._serializedInitializer = new ActionHolder(this.Initializer, this.InitializerArgument).ToBytes();
        }

        internal static InvocationGrid Deserialize(Stream stream)
        {
            // Skips the header Serialize writes: 256 name bytes + 4 id bytes + 1024 reserved bytes
            // + 4 count bytes = 1288 bytes. The stream must be positioned at the header's start.
            stream.Position += InvocationGrid.MAX_GRID_NAME_LENGTH + 4 + InvocationGrid.JVM_PARAMS_LENGTH + 4;
            
            var bf = new BinaryFormatter();
            return (InvocationGrid)bf.Deserialize(stream);
        }
        internal void Serialize(Stream stream)
        {
            var bw = new BinaryWriter(stream);
            var bytes = System.Text.Encoding.UTF8.GetBytes(this.GridName);
            bw.Write(bytes, 0, bytes.Length);
            // One zero buffer sized to the larger width (1024) serves both padding writes.
            var padding = new byte[Math.Max(MAX_GRID_NAME_LENGTH, JVM_PARAMS_LENGTH)];
            // Pads the name out to 256 bytes; for example, a 4-byte name is followed by 252 zero
            // bytes.
            bw.Write(padding, 0, MAX_GRID_NAME_LENGTH - bytes.Length);
            // BinaryWriter writes the int id as 4 bytes, matching the 4 that Deserialize skips.
            bw.Write(this.GridId);
            bw.Write(padding, 0, JVM_PARAMS_LENGTH);
            bw.Write(this.AssemblyDirectory.Count);
            // Flushes so the header bytes reach the stream before BinaryFormatter writes to the
            // same stream directly.
            bw.Flush();
            var bf = new BinaryFormatter();
            bf.Serialize(stream, this);
        }

        internal static void TrackInvocationGrid(InvocationGrid ig)
        {
            lock (_locallyLoadedInvocationGrids)
            {
                // Keyed by name, so an earlier grid under this name is replaced.
                _locallyLoadedInvocationGrids[ig.GridName] = ig;
            }
            
            // Called after the lock is released, each time a grid is tracked.
            InvocationGridKeepAliveAgent.RunKeepAliveAgent();
        }

        /// <summary>
        /// Name of the grid.
        /// </summary>
        public string GridName { get; private set; }

        /// <summary>
        /// <see cref="T:System.TimeSpan"/> for which to preserve dependencies after last client has terminated.
        /// </summary>
        public TimeSpan LingerTime { get; private set; }

        /// <summary>
        /// Whether client caching is allowed in invoke callbacks, or null if not set.
        /// </summary>
        public bool? AllowClientCachingInInvokeCallbacks { get; private set; }

        /// <summary>
        /// Maximum number of invoke worker threads, or null if not set.
        /// </summary>
        public int? MaxInvokeWorkerThreads { get; private set; }

        /// <summary>
        /// Whether objects are locked on read, or null if not set.
        /// </summary>
        public bool? LockOnRead { get; private set; }

        /// <summary>
        /// Whether fast reads are allowed, or null if not set.
        /// </summary>
        public bool? AllowFastReads { get; private set; }

        /// <summary>
        /// Maximum worker cache size in KB, or null if not set.
        /// </summary>
        public int? MaxWorkerCacheKB { get; private set; }

        /// <summary>
        /// Boolean check if the invocation grid has been removed. 
        /// </summary>
        public bool IsUnloaded
        {
            get
            {
                // Opens an accessor on the grid's own key and reads its metadata; a Removed status
                // means unloaded.
                using (var accessor = new InvokeObjectAccessor(this.GridKey, this.LingerTime, false, null, null))
                {
                    try
                    {
                        var metadataResult = accessor.ReadMetadata(ReadOptions.UnloadImageIfRemoved);
                        return metadataResult.Status == StateServerResult.Removed;
                    }
                    catch { return false; }
                }
            }
        }

        /// <summary>
        /// Returns bool indicating whether an invcocation-grid has been locally loaded.
        /// </summary>
        internal bool IsLocallyLoaded
        {
            get
            {
                lock (_locallyLoadedInvocationGrids)
                {
                    InvocationGrid ig;
                    // True only if the tracked entry under this name has the same GridId. A
                    // different grid that replaced it under the same name gives false.
                    if( _locallyLoadedInvocationGrids.TryGetValue( GridName, out ig ) )
                        return ig.GridId == GridId;
                    else
                        return false;
                }
            }
        }

        internal bool ContainsCodeDependency<T>(T dependency)
        {
            // A null value needs no code, so it counts as contained.
            if (dependency == null)
                return true;
            if (!ContainsCodeDependency(dependency.GetType()))
                return false;

            // For a delegate, the delegate type alone is not enough; the type declaring its target
            // method must also be covered.
            var del = dependency as Delegate;
            if (del == null)
                return true;
            return ContainsCodeDependency(del.Method.DeclaringType);
        }

        internal bool ContainsCodeDependency(Type dependency)
        {
            // The type's assembly is checked first, then each generic argument recursively. For
            // example, List<MyType> passes on its framework assembly and then needs MyType's
            // assembly in the directory.
            if (!ContainsCodeDependency(dependency.Assembly))
                return false;
            if (dependency.IsGenericType)
            {
                foreach (var typeArgument in dependency.GetGenericArguments())
                {
                    if (!ContainsCodeDependency(typeArgument))
                        return false;
                }
            }
            return true;
        }

        internal bool ContainsCodeDependency(Assembly dependency)
        {
            // Assemblies in the global assembly cache, or signed with the public key
            // InvocationGridBuilder recognizes, pass without a directory entry.
            if (dependency.GlobalAssemblyCache)
                return true;
            if (InvocationGridBuilder.IsAldaTorPublicKey(dependency.GetName().GetPublicKey()))
                return true;

            Guid moduleVersionId;
            var assemblyName = dependency.GetName();
            // Matching the name is not enough; the module version id must match too, so a rebuilt
            // assembly with the same name is rejected.
            return (AssemblyDirectory.TryGetValue(assemblyName, out moduleVersionId)
                     && moduleVersionId == dependency.ManifestModule.ModuleVersionId);
        }

        /// <summary>
        /// Unloads the invocation grid.
        /// </summary>        
        public void Unload()
        {
            // Unloads through the builder first, then drops the local entry by name whatever its
            // GridId.
            InvocationGridBuilder.Unload(this);

            lock (_locallyLoadedInvocationGrids)
                _locallyLoadedInvocationGrids.Remove(GridName);
        }

        /// <summary>
        /// Returns a list of invocation grids loaded locally.
        /// </summary>
        public static IList<InvocationGrid> LoadedInvocationGrids
        {
            get
            {
                lock (_locallyLoadedInvocationGrids)
                    return _locallyLoadedInvocationGrids.Values.ToList();
            }
        }

        /// <summary>
        /// Unload all locally loaded invocation grids.
        /// </summary>
        public static void UnloadAll()
        {
            List<InvocationGrid> igs = null;
            lock (_locallyLoadedInvocationGrids)
            {
                if (_locallyLoadedInvocationGrids.Count == 0)
                    return;
                // Copies under the lock and unloads afterwards. Each Unload removes its own entry,
                // which would break enumeration of the live Values collection.
                igs = _locallyLoadedInvocationGrids.Values.ToList();
            }
            foreach (var ig in igs)
            {
                ig.Unload();
            }
        }

        /// <summary>
        /// Gets the complete list of dependencies represented by this grid.
        /// </summary>
        public IList<Dependency> Dependencies
        {
            // Builds a new list on every read, pairing each assembly name with its module version
            // id.
            get { return AssemblyDirectory.Select(kvp => new Dependency(kvp.Key, kvp.Value)).ToList(); }
        }

        internal int GridId { get; private set; }

        internal StateServerKey GridKey
        {
            // Derived from the id and name on each call rather than stored.
            get { return InvocationGridKeyHelper.GetKey(GridId, GridName); }
        }

        internal IEnumerable<StateServerKey> GetKeys()
        {
            // The grid key comes first, then one key per dependency built from the grid id, module
            // version id and simple assembly name. Keys are produced lazily as the caller
            // enumerates.
            yield return GridKey;
            foreach(var kvp in AssemblyDirectory)
                yield return InvocationGridKeyHelper.GetKey(GridId, kvp.Value, kvp.Key.Name);
        }

        /// <summary>
        /// Boolean to test equality of invocation grid structures. Checks grid-id, grid-name, AssemblyDirectory contents and values
        /// of Linger, etc.
        /// </summary>
        /// <param name="obj">Object to test.</param>
        /// <returns>Bool indicating equality</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Exact type match, so a null or any other type compares unequal.
            if (obj.GetType() != typeof(InvocationGrid))
                return false;
            var rhs = (InvocationGrid)obj;
            if (!HasSameFieldValues(rhs))
                return false;
            return rhs.AssemblyDirectory.Equals(this.AssemblyDirectory);
        }

        /// <summary>
        /// Hash code of the grid.
        /// </summary>
        /// <returns>The grid id</returns>
        public override int GetHashCode()
        {
            // Equal grids must share a GridId, so hashing on it alone agrees with Equals.
            return GridId;
        }

        internal bool Contains(InvocationGrid other)
        {
            if (!HasSameFieldValues(other))
                return false;
            // After the same settings check as Equals, whether the dependencies are covered is
            // left to AssemblyDirectory.Contains with the other grid's directory.
            return this.AssemblyDirectory.Contains(other.AssemblyDirectory);
        }

        private bool HasSameFieldValues(InvocationGrid other)
        {
            if (other == null)
                return false;
            if (other.GridId != this.GridId)
                return false;
            if (other.GridName != this.GridName)
                return false;
            if (other.LingerTime != this.LingerTime)
                return false;
            if (other.AllowClientCachingInInvokeCallbacks != this.AllowClientCachingInInvokeCallbacks)
                return false;
            if (other.MaxWorkerCacheKB != this.MaxWorkerCacheKB)
                return false;
            if (other.MaxInvokeWorkerThreads != this.MaxInvokeWorkerThreads)
                return false;
            if (other.LockOnRead != this.LockOnRead)
                return false;
            if (other.AllowFastReads != this.AllowFastReads)
                return false;
            // Two null initializer images count as equal, and a null never equals a non-null one.
            // Two non-null images are compared byte by byte, so initializers match by serialized
            // form.
            if (other._serializedInitializer == null && _serializedInitializer != null)
                return false;
            if (other._serializedInitializer != null && _serializedInitializer == null)
                return false;
            if (other._serializedInitializer != null && _serializedInitializer != null && !other._serializedInitializer.SequenceEqual(_serializedInitializer))
                return false;
            return true;
        }
    }
    /// <summary>
    /// Utility internal type for initializing remote objects
    /// </summary>
    [Serializable]
    internal class ActionHolder
    {
        /// <summary>
        /// Carries the initializer delegate and its argument together so they can be turned into
        /// one byte array and back.
        /// </summary>
        public ActionHolder(Action<object> action, object actionParameter)
        {
            this.Action = action;
            this.ActionParameter = actionParameter;
        }
        public Action<object> Action { get; }
        public object ActionParameter { get; }
        public byte[] ToBytes()
        {
            // With no action this returns null, and the parameter is dropped even if one was
            // given.
            if (Action == null)
                return null;
            var bf = new BinaryFormatter();
            var ms = new MemoryStream();
            // Serializes the holder itself, so the delegate's target and the parameter must be
            // serializable or BinaryFormatter throws.
            bf.Serialize(ms, this);
            return ms.ToArray();
        }
        public static ActionHolder FromBytes(byte[] bytes)
        {
            // Null or empty input yields null, matching what ToBytes returns when there is no
            // action.
            if (bytes == null || bytes.Length == 0)
                return null;
            var bf = new BinaryFormatter();
            var ms = new MemoryStream(bytes);
            var ah = bf.Deserialize(ms);
            // Rejects streams that decode to any other type, naming the type found.
            if (!(ah is ActionHolder))
                throw new ArgumentException("Stream was not a serialized Sydavan.Client.ActionHolder. Deserialized as a " + ah.GetType().Name + " instead.");

            return ah as ActionHolder;
        }
    }
}
