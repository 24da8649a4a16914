/*
 * Builds, loads, queries, signals and unloads an invocation grid stored as objects in a shared
 * state server, and limits how many invoke calls run at once. The builder collects settings and a
 * set of assembly dependencies, keyed by assembly name and module version id. Load uploads each
 * dependency's bytes and then writes the grid object under a per-grid lock object. It then probes
 * the workers until all of them report ready. GetIfExists, TrySignal, SignalGrid and Unload use
 * the same lock pattern: create a locked object, do the work, and delete the lock in a finally
 * block. InvocationSemaphore caps concurrent invokes and returns the time left after waiting for a
 * slot.
 */
using Sydavan.Client.MethodInvocation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Sydavan.Client
{
	public sealed class InvocationGridBuilder
	{
		private const int MAX_GRID_NAME_LENGTH = 256;

		private const int MAX_APP_NAME_LEN = 280;

		private const uint MGTI_APPID_SYSTEM_INVGRID = 805306373u;

		private const uint MGTI_OBJID_DOTNET_DELEGATES = 1u;

		private const uint MGTI_OBJID_IGOBJ = 3183293749u;

		private const uint INVOCATION_GRID_ASSEMBLY_DEPENDENCY = 1u;

		private const int MaxDistributionRetries = 10;

		private static readonly TimeSpan DelayBetweenGridReadinessProbes = TimeSpan.FromSeconds(2.0);

		private static readonly byte[] AldaTorPublicKey = new byte[160];

		private static readonly TimeSpan InvokeOnceTimeout = TimeSpan.FromSeconds(20.0);

		/// <summary>
		/// Eleven times the 20-second invoke timeout, so 220 seconds to wait for another client's
		/// grid lock.
		/// </summary>
		private static readonly TimeSpan LockObjectWaitTimeout = TimeSpan.FromSeconds((int)InvokeOnceTimeout.TotalSeconds * 11);

		private static readonly TimeSpan DefaultLingerTime = TimeSpan.FromMinutes(10.0);

		internal static readonly TimeSpan MinLingerTime = TimeSpan.FromMinutes(1.0);

		private string _name;

		private TimeSpan _lingerTime;

		private int? _maxWorkerCacheKB;

		/// <summary>
		/// Maps each dependency's AssemblyName to its manifest module version id. Load turns each
		/// entry into one uploaded assembly object.
		/// </summary>
		private AssemblyDirectory _assemblyNameToMvidMap = new AssemblyDirectory();

		public TimeSpan LingerTime
		{
			get
			{
				return _lingerTime;
			}
			set
			{
				// A value equal to MinLingerTime is accepted; only shorter spans throw.
				if (value < MinLingerTime)
				{
					throw new ArgumentOutOfRangeException($"LingerTime must be greater or equal to {MinLingerTime}");
				}
				_lingerTime = value;
			}
		}

		public string GridName
		{
			get
			{
				return _name;
			}
			private set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value", "Invocation Grid name cannot be null");
				}
				// The limit is in UTF-8 bytes, not characters: 255 bytes passes, 256 throws. For
				// example, 128 two-byte characters give 256 bytes and are rejected.
				if (Encoding.UTF8.GetByteCount(value) >= MAX_GRID_NAME_LENGTH)
				{
					throw new ArgumentException("UTF-8 representation of Invocation Grid Name exceeds allowable length", "name");
				}
				int gridId = InvocationGridKeyHelper.GridNameToId(value);
				// A zero id from GridNameToId marks the name as invalid. GridId is assigned before
				// _name, so both are set only when every check passes.
				if (gridId == 0)
				{
					throw new ArgumentException($"\"{value}\" is not a valid grid name");
				}
				GridId = gridId;
				_name = value;
			}
		}

		public bool? AllowClientCachingInInvokeCallbacks
		{
			get;
			set;
		}

		public int? MaxInvokeWorkerThreads
		{
			get;
			set;
		}

		public bool? LockOnRead
		{
			get;
			set;
		}

		public bool? AllowFastReads
		{
			get;
			set;
		}

		public int? MaxWorkerCacheKB
		{
			get
			{
				return _maxWorkerCacheKB;
			}
			set
			{
				// A null value passes, because a lifted comparison with null is false; only
				// negative numbers throw.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("MaxWorkerCacheKB", StringResources.ERR_InvalidMaxWorkerCacheKB);
				}
				_maxWorkerCacheKB = value;
			}
		}

		internal int GridId
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the live map, not a copy, so callers that add to it change what Load uploads.
		/// </summary>
		internal AssemblyDirectory Dependencies => _assemblyNameToMvidMap;

		public Action<object> Initializer
		{
			get;
			set;
		}

		public InvocationGridBuilder(string name)
		{
			GridName = name;
			// Goes through the setter, so the default ten minutes is checked against MinLingerTime
			// like any value a user sets.
			LingerTime = DefaultLingerTime;
		}

		public InvocationGridBuilder(InvocationGrid invocationGrid)
		{
			GridName = invocationGrid.GridName;
			LingerTime = invocationGrid.LingerTime;
			AllowClientCachingInInvokeCallbacks = invocationGrid.AllowClientCachingInInvokeCallbacks;
			MaxWorkerCacheKB = invocationGrid.MaxWorkerCacheKB;
			MaxInvokeWorkerThreads = invocationGrid.MaxInvokeWorkerThreads;
			LockOnRead = invocationGrid.LockOnRead;
			AllowFastReads = invocationGrid.AllowFastReads;
			Initializer = invocationGrid.Initializer;
			InitializerArgument = invocationGrid.InitializerArgument;
			// Each assembly recorded in the existing grid is loaded again by name and walked as a
			// new dependency, which also picks up anything it references.
			foreach (AssemblyName key in invocationGrid.AssemblyDirectory.Keys)
			{
				AddDependency(Assembly.Load(key));
			}
		}

		/// <summary>
		/// Null is ignored. Otherwise the runtime type of the value is added, not T. For a
		/// delegate, the type that declares its target method is added too.
		/// </summary>
		public void AddDependency<T>(T dependency)
		{
			if (dependency == null)
			{
				return;
			}
			AddDependency(dependency.GetType());
			if (dependency is Delegate)
			{
				AddDependency(((Delegate)(object)dependency).Method.DeclaringType);
			}
		}

		public void AddDependency(Type dependency)
		{
			if (dependency == null)
			{
				return;
			}
			AddDependency(dependency.Assembly);
			// Recurses through generic arguments. For example, a List<Foo> adds the assembly of
			// List<> and also Foo's assembly.
			if (dependency.IsGenericType)
			{
				Type[] genericArguments = dependency.GetGenericArguments();
				foreach (Type genericArgument in genericArguments)
				{
					AddDependency(genericArgument);
				}
			}
		}

		public void AddDependency(Assembly dependency)
		{
			AddDependency(dependency.GetName(), dependency);
		}

		private void AddDependency(AssemblyName manifestAssemblyName, Assembly dependency)
		{
			// Assemblies from the global assembly cache, and those whose public key matches
			// AldaTorPublicKey, are skipped and never uploaded.
			if (dependency == null || dependency.GlobalAssemblyCache || IsAldaTorPublicKey(dependency.GetName().GetPublicKey()))
			{
				return;
			}
			Guid moduleVersionId;
			// The map entry is added before the references are walked, so an assembly already
			// present stops the recursion. This also ends cycles between assemblies that reference
			// each other.
			if (Dependencies.TryGetValue(manifestAssemblyName, out moduleVersionId))
			{
				return;
			}
			moduleVersionId = dependency.ManifestModule.ModuleVersionId;
			Dependencies.Add(manifestAssemblyName, moduleVersionId);
			AssemblyName[] referencedAssemblies = dependency.GetReferencedAssemblies();
			foreach (AssemblyName assemblyName in referencedAssemblies)
			{
				// References whose full name starts with System.Web.Mvc are neither checked nor
				// loaded, so their own references are not walked either.
				if (!assemblyName.FullName.StartsWith("System.Web.Mvc"))
				{
					// An older prirenix reference fails at build time rather than on the workers.
					if (string.CompareOrdinal(assemblyName.Name, "prirenix") == 0 && assemblyName.Version < InvocationGrid.NamedCacheRequiredVersion)
					{
						throw new MethodInvocationException("AldaTor Invocation Grid requires prirenix.dll of version " + InvocationGrid.NamedCacheRequiredVersion.ToString() + ". Make sure your project references the prirenix assembly of that version.");
					}
					// Loading the reference here means a reference that cannot be resolved makes
					// AddDependency throw.
					Assembly referencedAssembly = Assembly.Load(assemblyName);
					AddDependency(assemblyName, referencedAssembly);
				}
			}
		}

		public object InitializerArgument
		{
			get;
			set;
		}

		internal static bool IsAldaTorPublicKey(byte[] key)
		{
			if (key == null)
			{
				return false;
			}
			// Compares length first and then each byte in order, returning false at the first
			// difference. A null key never matches.
			if (key.Length != AldaTorPublicKey.Length)
			{
				return false;
			}
			for (int i = 0; i < AldaTorPublicKey.Length; i++)
			{
				if (key[i] != AldaTorPublicKey[i])
				{
					return false;
				}
			}
			return true;
		}

		public InvocationGrid Load()
		{
			if (Initializer != null)
			{
				// The initializer's declaring type must be registered before uploading, because
				// the uploaded set comes from the dependency map.
				AddDependency(Initializer.Method.DeclaringType);
			}
			// Shared by the assembly uploads, the lock object and the grid object, so all of them
			// linger for the builder's LingerTime.
			CreateInfo createInfo = new CreateInfo(LingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
			foreach (KeyValuePair<AssemblyName, Guid> item in _assemblyNameToMvidMap)
			{
				// Each assembly gets its own key, built from the grid id, the module version id
				// and the simple name. A rebuilt assembly with a new module version id gets a new
				// key instead of overwriting the old one.
				using (InvokeObjectAccessor invokeObjectAccessor = new InvokeObjectAccessor(InvocationGridKeyHelper.GetKey(GridId, item.Value, item.Key.Name), createInfo, lockWhenReading: false, null, null))
				{
					// The bytes are passed as a delegate rather than read up front.
					invokeObjectAccessor.CreateIfNotExists(() => GetAssemblyBytes(item.Key));
				}
			}
			InvocationGrid invocationGrid = new InvocationGrid(this);
			bool lockAcquired = false;
			using (InvokeObjectAccessor lockAccessor = new InvokeObjectAccessor(InvocationGridKeyHelper.GetLockObjectKey(GridId), createInfo, lockWhenReading: false, null, null))
			{
				try
				{
					// Waits up to LockObjectWaitTimeout to create the grid's lock object. Only
					// after this succeeds does the finally block delete the lock, so a failed
					// attempt never removes another client's lock.
					lockAccessor.CreateLockedObject(SydavanNull.Value, LockObjectWaitTimeout);
					lockAcquired = true;
					using (InvokeObjectAccessor gridAccessor = new InvokeObjectAccessor(invocationGrid.GridKey, createInfo, lockWhenReading: false, delegate(Stream stream, object obj)
					{
						((InvocationGrid)obj).Serialize(stream);
					}, (Stream stream) => InvocationGrid.Deserialize(stream)))
					{
						bool wasCreated;
						InvocationGrid result = gridAccessor.GetOrUpdateInvocationGrid(invocationGrid, out wasCreated);
						if (!wasCreated)
						{
							// An existing grid that already contains this builder's grid is
							// returned as stored. On this path no worker probe is done and
							// TrackInvocationGrid is not called.
							if (result.Contains(invocationGrid))
							{
								return result;
							}
							gridAccessor.CreateOrUpdateInvocationGrid(invocationGrid);
						}
						// Reached when the grid was just created or has just been updated. With an
						// initializer, the probe delegate also runs that initializer on each
						// worker.
						WaitForGridWorkerStartup(invocationGrid, gridAccessor, (Initializer == null) ? null : InitializeAndGetIgServerName(Initializer, InitializerArgument));
					}
				}
				finally
				{
					if (lockAcquired)
					{
						try
						{
							// Errors while deleting the lock are swallowed, so they cannot hide
							// the result or the exception from the try block.
							lockAccessor.Delete();
						}
						catch
						{
						}
					}
				}
			}
			InvocationGrid.TrackInvocationGrid(invocationGrid);
			return invocationGrid;
		}

		/// <summary>
		/// Takes the same grid lock as Load but never writes. It returns the stored grid object,
		/// not the builder's own instance, and returns null when no grid is stored. Lock timeouts
		/// and read errors propagate.
		/// </summary>
		public InvocationGrid GetIfExists()
		{
			InvocationGrid invocationGridInstance = new InvocationGrid(this);
			CreateInfo createInfo = new CreateInfo(LingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
			bool lockAcquired = false;
			using (InvokeObjectAccessor lockAccessor = new InvokeObjectAccessor(InvocationGridKeyHelper.GetLockObjectKey(GridId), createInfo, lockWhenReading: false, null, null))
			{
				try
				{
					lockAccessor.CreateLockedObject(SydavanNull.Value, LockObjectWaitTimeout);
					lockAcquired = true;
					using (InvokeObjectAccessor gridAccessor = new InvokeObjectAccessor(invocationGridInstance.GridKey, createInfo, lockWhenReading: false, delegate(Stream stream, object obj)
					{
						((InvocationGrid)obj).Serialize(stream);
					}, (Stream stream) => InvocationGrid.Deserialize(stream)))
					{
						InvocationGrid existingObject = gridAccessor.GetExistingObject<InvocationGrid>(readWithLock: false, out bool found);
						if (found && existingObject != null)
						{
							return existingObject;
						}
					}
				}
				finally
				{
					if (lockAcquired)
					{
						try
						{
							lockAccessor.Delete();
						}
						catch
						{
						}
					}
				}
			}
			return null;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool TrySignal(SignalingTrigger trigger)
		{
			InvocationGrid invocationGridInstance = new InvocationGrid(this);
			// The lock object here lingers only five seconds, while the grid object is touched
			// with MinLingerTime.
			TimeSpan lingerTime = TimeSpan.FromSeconds(5.0);
			CreateInfo createInfo = new CreateInfo(lingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
			bool lockAcquired = false;
			using (InvokeObjectAccessor lockAccessor = new InvokeObjectAccessor(InvocationGridKeyHelper.GetLockObjectKey(GridId), createInfo, lockWhenReading: false, null, null))
			{
				try
				{
					lockAccessor.CreateLockedObject(SydavanNull.Value, LockObjectWaitTimeout);
					lockAcquired = true;
					CreateInfo gridCreateInfo = new CreateInfo(MinLingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
					using (InvokeObjectAccessor gridAccessor = new InvokeObjectAccessor(invocationGridInstance.GridKey, gridCreateInfo, lockWhenReading: false, delegate(Stream stream, object obj)
					{
						((InvocationGrid)obj).Serialize(stream);
					}, (Stream stream) => InvocationGrid.Deserialize(stream)))
					{
						// The trigger is passed to GetAndUpdateInvocationGrid, and its bool result
						// is returned as it is.
						return gridAccessor.GetAndUpdateInvocationGrid<InvocationGrid>(trigger);
					}
				}
				finally
				{
					if (lockAcquired)
					{
						try
						{
							lockAccessor.Delete();
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Probes all workers through InvokeOnce on the InvokeOnce namespace cache. By default each
		/// worker reports its machine name, and the names are merged as a set.
		/// </summary>
		private static void WaitForGridWorkerStartup(InvocationGrid builderGrid, InvokeObjectAccessor igAccessor, Func<object, object, IEnumerable<string>> evalMethod = null, Func<IEnumerable<string>, IEnumerable<string>, IEnumerable<string>> mergeMethod = null)
		{
			NamedCache invokeOnceCache = CacheFactory.GetCache(ApplicationNamespace.InvokeOnceNamespace.AppId);
			if (evalMethod == null)
			{
				evalMethod = GetIgServerName;
			}
			if (mergeMethod == null)
			{
				mergeMethod = AggregateIgServerNames;
			}
			try
			{
				// Runs up to 11 probes (i from 0 to 10), each after a 2-second sleep, so about 22
				// seconds of sleeping plus up to 20 seconds per probe. The last attempt turns a
				// failure into InvocationGridTimeoutException.
				for (int i = 0; i <= 10; i++)
				{
					Thread.Sleep(DelayBetweenGridReadinessProbes);
					try
					{
						// The grid is passed as the InvokeOnce target and null as the parameter.
						// The default probe delegates ignore both.
						NamedCache.InvokeOnceResult<IEnumerable<string>> invokeOnceResult = invokeOnceCache.InvokeOnce<object, object, IEnumerable<string>>(builderGrid, null, evalMethod, mergeMethod, InvokeOnceTimeout);
						// Success means no worker reported a failure. Result then holds the merged
						// machine names.
						if (invokeOnceResult.FailureCount == 0)
						{
							break;
						}
						if (i == 10)
						{
							StringBuilder stringBuilder = new StringBuilder();
							if (invokeOnceResult.Result == null)
							{
								stringBuilder.Append("No workers started.");
							}
							else
							{
								stringBuilder.Append("One or more InvocationGrid workers failed to start. Workers started: ");
								// Joins the reported machine names with ", " after the fixed
								// prefix. Because the builder already holds the prefix, even the
								// first name is preceded by a comma.
								invokeOnceResult.Result.Aggregate(stringBuilder, (StringBuilder sb, string machineName) => sb.Append((sb.Length == 0) ? "" : ", ").Append(machineName));
							}
							throw new InvocationGridTimeoutException(stringBuilder.ToString());
						}
					}
					catch (NotReadyException innerException)
					{
						if (i == 10)
						{
							throw new InvocationGridTimeoutException("Timed out waiting for InvocationGrid to become ready", innerException);
						}
					}
				}
			}
			catch (Exception)
			{
				try
				{
					igAccessor.Delete();
				}
				catch
				{
				}
				throw;
			}
		}

		/// <summary>
		/// Takes the grid lock, detaches the grid from every NamedCache that references it, and
		/// then deletes each key the grid reports. Keys that are already gone are ignored.
		/// </summary>
		internal static void Unload(InvocationGrid grid)
		{
			using (InvokeObjectAccessor lockAccessor = new InvokeObjectAccessor(InvocationGridKeyHelper.GetLockObjectKey(grid.GridId), grid.LingerTime, lockWhenReading: false, null, null))
			{
				bool lockAcquired = false;
				try
				{
					lockAccessor.CreateLockedObject(SydavanNull.Value, LockObjectWaitTimeout);
					lockAcquired = true;
					// Copied to an array before the loop, so changing InvocationGrid on each cache
					// does not affect the search while it runs.
					NamedCache[] caches = CacheFactory.Find((NamedCache c) => c.InvocationGrid == grid).ToArray();
					foreach (NamedCache namedCache in caches)
					{
						namedCache.InvocationGrid = null;
					}
					StateServerKey[] keys = grid.GetKeys().ToArray();
					foreach (StateServerKey key in keys)
					{
						try
						{
							using (InvokeObjectAccessor keyAccessor = new InvokeObjectAccessor(key, grid.LingerTime, lockWhenReading: false, null, null))
							{
								keyAccessor.Delete();
							}
						}
						catch (ObjectNotFoundException)
						{
						}
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					if (lockAcquired)
					{
						try
						{
							lockAccessor.Delete();
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Loads the assembly and returns the contents of the first file stream from GetFiles, or
		/// an empty array when there are no files. Every stream is closed before returning.
		/// </summary>
		private byte[] GetAssemblyBytes(AssemblyName assemblyName)
		{
			Assembly assembly = Assembly.Load(assemblyName);
			FileStream[] files = assembly.GetFiles(getResourceModules: false);
			if (files == null || files.Length == 0)
			{
				return new byte[0];
			}
			byte[] buffer = new byte[files[0].Length];
			files[0].Read(buffer, 0, buffer.Length);
			for (int i = 0; i < files.Length; i++)
			{
				files[i].Close();
			}
			return buffer;
		}

		public static IEnumerable<string> GetIgServerName(object ignoredObject, object ignoredParam)
		{
			return new string[1]
			{
				Environment.MachineName
			};
		}

		/// <summary>
		/// A set union without duplicates. For example, {A, B} with {B, C} gives {A, B, C}.
		/// </summary>
		public static string[] AggregateIgServerNames(IEnumerable<string> r1, IEnumerable<string> r2)
		{
			return r1.Union(r2).ToArray();
		}

		/// <summary>
		/// Wraps the initializer and its argument in a serializable GridInitializer, whose
		/// InitAndGetIgServerName method serves as the readiness probe.
		/// </summary>
		public static Func<object, object, IEnumerable<string>> InitializeAndGetIgServerName(Action<object> igInitializer, object igInitializerParameter)
		{
			return new GridInitializer(igInitializer, igInitializerParameter).InitAndGetIgServerName;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void SendSignalToActiveGrids()
		{
			ActiveGridList activeGridList = new ActiveGridList();
			StateServerKey listIGKey = InvocationGridKeyHelper.GetListIGKey();
			CreateInfo createInfo = new CreateInfo(MinLingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
			try
			{
				using (InvokeObjectAccessor invokeObjectAccessor = new InvokeObjectAccessor(listIGKey, createInfo, lockWhenReading: false, null, delegate(Stream stream)
				{
					using (BinaryReader binaryReader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
					{
						ActiveGridList readList = new ActiveGridList();
						// Record layout: 4 bytes skipped, then a 4-byte count read with
						// BitConverter, then that many 40-byte object keys.
						binaryReader.ReadBytes(4);
						int count = BitConverter.ToInt32(binaryReader.ReadBytes(4), 0);
						for (int i = 0; i < count; i++)
						{
							byte[] key = binaryReader.ReadBytes(40);
							SydavanObjKey objKey = new SydavanObjKey(key);
							StateServerKey stateServerKey = new StateServerKey(objKey);
							readList.Add(stateServerKey);
						}
						return readList;
					}
				}))
				{
					// A missing list gives null, and nothing is signaled.
					activeGridList = invokeObjectAccessor.GetExistingObject<ActiveGridList>(readWithLock: false, out bool _);
					if (activeGridList != null)
					{
						foreach (StateServerKey item in activeGridList)
						{
							SignalGrid(item);
						}
					}
				}
			}
			catch
			{
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private static void SignalGrid(StateServerKey gridKey)
		{
			TimeSpan lingerTime = TimeSpan.FromSeconds(5.0);
			CreateInfo createInfo = new CreateInfo(lingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
			bool lockAcquired = false;
			// The lock id comes from the hash code of the grid's StorlibKey, not from a grid name.
			using (InvokeObjectAccessor lockAccessor = new InvokeObjectAccessor(InvocationGridKeyHelper.GetLockObjectKey(gridKey.StorlibKey.GetHashCode()), createInfo, lockWhenReading: false, null, null))
			{
				try
				{
					lockAccessor.CreateLockedObject(SydavanNull.Value, LockObjectWaitTimeout);
					lockAcquired = true;
					CreateInfo gridCreateInfo = new CreateInfo(MinLingerTime, autoVersion: false, ObjectPreemptionPriority.NotPreemptable, null, allowUpdateOnCall: true);
					using (InvokeObjectAccessor gridAccessor = new InvokeObjectAccessor(gridKey, gridCreateInfo, lockWhenReading: false, delegate(Stream stream, object obj)
					{
						((InvocationGrid)obj).Serialize(stream);
					}, (Stream stream) => InvocationGrid.Deserialize(stream)))
					{
						gridAccessor.GetAndUpdateInvocationGrid<InvocationGrid>(SignalingTrigger.UpdateIGObjectMetadata);
					}
				}
				finally
				{
					if (lockAcquired)
					{
						try
						{
							lockAccessor.Delete();
						}
						catch
						{
						}
					}
				}
			}
		}

		[Serializable]
		private class GridInitializer
		{
			/// <summary>
			/// Static, so it is shared by every GridInitializer in the process, whichever grid it
			/// belongs to.
			/// </summary>
			private static bool hasInitializerRun;

			private Action<object> _igInitializer;

			private object _igInitializerParameter;

			public GridInitializer(Action<object> igInitializer, object igInitializerParameter)
			{
				_igInitializer = igInitializer;
				_igInitializerParameter = igInitializerParameter;
			}

			public IEnumerable<string> InitAndGetIgServerName(object ignoredObject, object ignoredParam)
			{
				// The flag is set only after the initializer returns. If the initializer throws,
				// the flag stays false, so a later probe runs it again.
				if (!hasInitializerRun)
				{
					_igInitializer(_igInitializerParameter);
				}
				hasInitializerRun = true;
				return GetIgServerName(ignoredObject, ignoredParam);
			}
		}
	}
	internal static class InvocationSemaphore
	{
		/// <summary>
		/// Half of DataAccessor.ConcurrentRequests, rounded down. For example, 10 concurrent
		/// requests allow 5 concurrent invokes.
		/// </summary>
		private static readonly int MAX_CONCURRENT_INVOKES = DataAccessor.ConcurrentRequests >> 1;

		private static readonly System.Threading.SemaphoreSlim s_invokeSemaphore = new System.Threading.SemaphoreSlim(MAX_CONCURRENT_INVOKES, MAX_CONCURRENT_INVOKES);

		private static readonly TimeSpan InfiniteTimeSpan = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);

		/// <summary>
		/// Blocks until an invoke slot is free or the timeout ends, and returns the timeout that
		/// remains. A caller that gets a value back holds a slot and must call Release exactly
		/// once.
		/// </summary>
		public static TimeSpan Wait(TimeSpan invokeTimeout)
		{
			// A TimeSpan of Timeout.Infinite milliseconds is treated like
			// NamedCache.InfiniteInvokeTimeout, so both forms wait without limit and are not
			// reduced.
			if (invokeTimeout == InfiniteTimeSpan)
				invokeTimeout = NamedCache.InfiniteInvokeTimeout;
			// Finite timeouts are rounded up to whole milliseconds. For example, 1500.2 ms waits
			// up to 1501 ms.
			var timeoutInMs = (invokeTimeout == NamedCache.InfiniteInvokeTimeout) ? Timeout.Infinite : (int)Math.Ceiling(invokeTimeout.TotalMilliseconds);
			var stopwatch = System.Diagnostics.Stopwatch.StartNew();
			var semaphoreAcquired = s_invokeSemaphore.Wait(timeoutInMs);
			if (!semaphoreAcquired)
			{
				// Failing to get a slot also throws TimeoutException, with the
				// too-many-concurrent-invokes message.
				throw new TimeoutException(StringResources.ERR_TooManyConcurrentInvokes);
			}
			//reduce remaining time by how much we spent waiting for the semaphore
			if (invokeTimeout != NamedCache.InfiniteInvokeTimeout)
			{
				invokeTimeout -= stopwatch.Elapsed;
				// Rounding up to whole seconds means any positive remainder, even 1 ms, still
				// counts as time left; only zero or a negative remainder throws. The caller does
				// not reach Release after this throw, so the slot is given back here.
				if (Math.Ceiling(invokeTimeout.TotalSeconds) <= 0)
				{
					s_invokeSemaphore.Release();
					throw new TimeoutException(StringResources.ERR_TooManyConcurrentInvokes);
				}
			}
			return invokeTimeout;
		}

		public static void Release()
		{
			s_invokeSemaphore.Release();
		}
	}
}
