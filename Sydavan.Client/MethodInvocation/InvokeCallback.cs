/*
 * Receives the StateServer's method-invocation, merge and posted-event callbacks on one instance
 * subscribed to MethodInvocationCallbackHelper's events, and passes each request to a lazily
 * created single-object, multi-object or merge handler. Before invoking, the invoke handlers cache
 * the method map for the request's version and install the application's serializer pair on its
 * cache; GetSerializer, GetDeserializer and GetMethod all read that cached map. On failure the
 * innermost exception is appended to the shared exception-list object and a failed count is
 * signalled through SignalCallbackComplete. Posted events are passed to per-application and global
 * EventSource instances registered through RegisterForEventStreaming.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using Sydavan.Client.MethodInvocation;

#endregion

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    ///   Implements the methods that are called by the StateServer when
    ///   a MethodInvocation request is being processed.
    /// </summary>
    internal class InvokeCallback : MarshalByRefObject
    {
        /// <summary>
        /// Holds the instance created by InitializeCallbacks, whose handlers are subscribed to the
        /// helper's events.
        /// </summary>
        private static InvokeCallback runningInstance=null;

        public const string AllowClientCachingInInvokeCallbacksAppSettingName = "sydavan_AllowClientCachingInInvokeCallbacks";
        public const string MaxInvokeWorkerThreadsAppSettingName = "sydavan_MaxInvokeWorkerThreads";
        public const string LockOnReadAppSettingName = "sydavan_LockOnRead";
        public const string AllowFastReadsAppSettingName = "sydavan_AllowFastReads";

        /// <summary>
        /// Per-application event sources keyed by AppId; this dictionary is also the lock object
        /// that guards _globalEventSource.
        /// </summary>
        private static Dictionary<uint, SubjectRegistration> _eventSourceRegistrations = new Dictionary<uint,SubjectRegistration>();
	/// <summary>
	/// Shared source for registrations made with AppId 0; it receives posted events for any AppId.
	/// </summary>
	private static EventSource _globalEventSource=null;

	/// <summary>
	/// Creates the handler instance and attaches its five handlers to the helper's static events;
	/// posted events reach CallbackHelper_OnNextStreamedEvent only after this has run.
	/// </summary>
	internal static void InitializeCallbacks()
	{
	    runningInstance = new InvokeCallback();

	    MethodInvocationCallbackHelper.InvokeMethod +=
		new MethodInvocationCallbackHandler(runningInstance.CallbackHelper_InvokeMethod);

	    MethodInvocationCallbackHelper.InvokeMethodMoreKeys +=
		new MethodInvocationCallbackHandler(runningInstance.CallbackHelper_InvokeMethodMoreKeys);

	    MethodInvocationCallbackHelper.SingleObjectInvoke +=
		new MethodInvocationCallbackHandler(runningInstance.CallbackHelper_SingleObjectInvoke);

	    MethodInvocationCallbackHelper.InvokeMerge +=
		new MergeInvocationCallbackHandler(runningInstance.CallbackHelper_InvokeMerge);

	    MethodInvocationCallbackHelper.EventPosted +=
		new MethodInvocationCallbackHandler(runningInstance.CallbackHelper_OnNextStreamedEvent);
	}

        /// <summary>
        /// The unhandled-exception hook only logs the exception object; it does not handle or
        /// suppress it.
        /// </summary>
        public InvokeCallback()
	{
	    AppDomain.CurrentDomain.DomainUnload +=
		new EventHandler(CurrentDomain_DomainUnload);

	    AppDomain.CurrentDomain.UnhandledException +=
		new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

	/// <summary>
	/// AppId 0 maps to a single global source created on first use. Any other AppId gets one source
	/// per application: the first NamedCache registered for it is stored with the source, and later
	/// calls for the same AppId return the existing source and ignore their NamedCache.
	/// </summary>
	internal static EventSource RegisterForEventStreaming(NamedCache nc)
	{		
		lock(_eventSourceRegistrations)
		{
			if(nc.ApplicationNamespace.AppId==0)
			{
				if(_globalEventSource==null)
					_globalEventSource = new EventSource();
				return _globalEventSource;
			}
			else
			{
				SubjectRegistration subjectRegistration;
				if(_eventSourceRegistrations.TryGetValue(nc.ApplicationNamespace.AppId, out subjectRegistration))
					return subjectRegistration.EventSource;
				EventSource es = new EventSource();
				_eventSourceRegistrations.Add(nc.ApplicationNamespace.AppId, new SubjectRegistration(nc,es));
				return es;
			}
		}
	}

	private void CallbackHelper_OnNextStreamedEvent(MethodInvocationArgs invokeArgs)
	{
	    try
	    {
		SubjectRegistration sr;
		
		bool isregistered;
		EventSource genericSource;

		// Both lookups are taken under the lock as a snapshot, and OnNext is called after the lock
		// is released, so subscribers run without holding it.
		lock(_eventSourceRegistrations)
		{
		    isregistered = _eventSourceRegistrations.TryGetValue(invokeArgs.AppId, out sr);
		    genericSource = _globalEventSource;
		}			                                                    
		// Fails only when neither an application-specific nor a global source exists; the catch
		// below turns the throw into a failed-count signal.
		if(!isregistered && genericSource == null)
		    throw new MethodInvocationException(String.Format("The process receiving the event has not registered for event streaming. (Machine: {0}, PID {1}).", 
								      Environment.MachineName, Process.GetCurrentProcess().Id));

		// The payload is read from the invocation's parameter holder with the
		// PostedEventSerializer pair, yielding raw bytes that the Event carries unparsed.
		InvokeParamObjectAccessor eventParamAccessor = 
		    new InvokeParamObjectAccessor(invokeArgs.ParamHolder, true, TimeSpan.Zero, new Serializer(PostedEventSerializer.Serialize), new Deserializer(PostedEventSerializer.Deserialize));

		byte[] eventAsByteArray = eventParamAccessor.ReadObject() as byte[];
                
		CachedObjectId objid = new CachedObjectId(invokeArgs.FirstTargetKey);

		// A registered application uses the NamedCache stored at registration; otherwise the cache
		// is looked up by AppId for the global source.
		NamedCache namedcache = (isregistered) ? sr.NamedCache : CacheFactory.GetCache(invokeArgs.AppId);

		Event evt = new Event(objid, namedcache, eventAsByteArray);
                
		// sr is null when TryGetValue found nothing; when both sources exist the same Event goes
		// to each, application source first.
		if(sr!=null)
		    sr.EventSource.OnNext(evt);

		if(genericSource!=null)
		    genericSource.OnNext(evt);

                // Reports one success and no failures for the single event.
                MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, 1,0);
	    }
	    catch( Exception e )
	    {
		// The log shows the base exception, while the loop below unwraps only the
		// TargetInvocationException layers that reflection wraps around an error thrown by an
		// invoked method.
		Log("({0}) failed: {1}", invokeArgs.CallbackContext, e.GetBaseException());
		
		// walk to the inner most exception, for tracking the original error
		while(e.GetType()==typeof(TargetInvocationException) && e.InnerException!=null)
		    e = e.InnerException;

		// Every key of the request counts as failed; UpdateExceptionList adds one more if
		// recording the exception itself fails, so KeyCount 5 would signal 6.
		UInt32 failedCount = (uint)invokeArgs.KeyCount;
                
		UpdateExceptionList(invokeArgs.ExceptionListKey,
				    invokeArgs.InvokeTimeout,
				    new Exception[]{e},
				    invokeArgs.AppId,
				    ref failedCount);
                
		MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, 0, failedCount);
	    }		
	}

	private static void CurrentDomain_DomainUnload(object sender, System.EventArgs e)
	{
	}

	private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
	{
	    Log("InvokeCallback.UnhandledException: " + ((e.ExceptionObject!=null) ? e.ExceptionObject.ToString() : null));
	}

	private void CallbackHelper_SingleObjectInvoke(MethodInvocationArgs invokeArgs)
	{
	    try
	    {
		// The map for the request's version is cached first because GetSerializer and
		// GetDeserializer read that cached map.
		uint appId = invokeArgs.AppId;
		                                                                                       
		// Load the map associated with this invocation's appId                                                  
		MethodListAccessor.CacheMapForVersion(invokeArgs.MethodListVersion);                        
                                                                                           
		// Setup serialization                                                                                
		CacheFactory.GetCache(appId).SetCustomSerialization(GetSerializer(appId), GetDeserializer(appId));     
                                                                                          
		// No completion is signalled from this method on success; only the catch below calls
		// SignalCallbackComplete.
		SingleObjectInvokeCallback.SingleObjectInvoke(invokeArgs);

	    }
	    catch( Exception e )
	    {
		Log("({0}) failed: {1}", invokeArgs.CallbackContext, e.GetBaseException());
		
		// walk to the inner most exception, for tracking the original error
		while(e.GetType()==typeof(TargetInvocationException) && e.InnerException!=null)
		    e = e.InnerException;

		UInt32 failedCount = (uint)invokeArgs.KeyCount;
                
		UpdateExceptionList(invokeArgs.ExceptionListKey,
				    invokeArgs.InvokeTimeout,
				    new Exception[]{e},
				    invokeArgs.AppId,
				    ref failedCount);

		MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, 0, failedCount);
	    }	
	}
               
	private void CallbackHelper_InvokeMethod(MethodInvocationArgs invokeArgs)
	{
	    try
	    {		
		uint appId = invokeArgs.AppId;
                                                                                                             
		// Load the map associated with this invocation's appId                                                  
		MethodListAccessor.CacheMapForVersion(invokeArgs.MethodListVersion);                        
                                                                                           
		// Setup serialization                                                                                
		CacheFactory.GetCache(appId).SetCustomSerialization(GetSerializer(appId), GetDeserializer(appId));     
                                                                                          
		// A MergeMethodIndex of 0 takes the path without a merge step; any other value takes the
		// merge path.
		if (invokeArgs.MergeMethodIndex == 0) 
		{                                                                     
		    MultiObjectInvokeCallback.InvokeWithoutMerge(invokeArgs);                
		}
		else
		{                                                                                               
		    MultiObjectInvokeCallback.InvokeWithMerge(invokeArgs);                     
		}  
	    
	    }
	    catch( Exception e )
	    {
		Log("({0}) failed: {1}", invokeArgs.CallbackContext, e.GetBaseException());
		
		// walk to the inner most exception, for tracking the original error
		while(e.GetType()==typeof(TargetInvocationException) && e.InnerException!=null)
		    e = e.InnerException;

		UInt32 failedCount = (uint)invokeArgs.KeyCount;
                
		UpdateExceptionList(invokeArgs.ExceptionListKey,
				    invokeArgs.InvokeTimeout,
				    new Exception[]{e},
				    invokeArgs.AppId,
				    ref failedCount);

		MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, 0, failedCount);
	    }	    	        
	}

	/// <summary>
	/// A failure fails the keys of this batch: it is added to the exception list and signalled.
	/// </summary>
	private void CallbackHelper_InvokeMethodMoreKeys(MethodInvocationArgs invokeArgs)
	{
	    try
	    {	
		MultiObjectInvokeCallback.InvokeWithMoreKeys(invokeArgs);
	    }
	    catch( Exception e )
	    {
		Log("({0}) failed: {1}", invokeArgs.CallbackContext, e.GetBaseException());
		
		// walk to the inner most exception, for tracking the original error
		while(e.GetType()==typeof(TargetInvocationException) && e.InnerException!=null)
		    e = e.InnerException;		                

		// Only the keys of this batch count as failed, not the request's total KeyCount.
		UInt32 failedCount = (uint)invokeArgs.KeyCountInBatch;

		UpdateExceptionList(invokeArgs.ExceptionListKey,
				    invokeArgs.InvokeTimeout,
				    new Exception[]{e},
				    invokeArgs.AppId,
				    ref failedCount);

		MethodInvocationCallbackHelper.SignalCallbackComplete(invokeArgs, 0, failedCount);
	    }
	}

	private void CallbackHelper_InvokeMerge(MergeInvocationArgs mergeArgs)
	{
	    // Starts at zero so the finally block signals no failure unless the catch ran.
	    UInt32 mergeFailedCount = 0;
	    try
	    {
		MergeCallback.Merge(mergeArgs);		
	    }
	    catch( Exception e )
	    {
		// walk to the inner most exception, for tracking the original error
		while(e.GetType()==typeof(TargetInvocationException) && e.InnerException!=null)
		    e = e.InnerException;

		// Unlike the other handlers, this logs the unwrapped exception in full together with the
		// exception-list key.
		Log("({0}) failed - Updating ExceptionList via key: {2}: {1}", mergeArgs.CallbackContext, e, mergeArgs.ExceptionListKey);

		mergeFailedCount = 1;

		UpdateExceptionList(mergeArgs.ExceptionListKey,
				    mergeArgs.InvokeTimeout,
				    new Exception[]{e},
				    mergeArgs.AppId,
				    ref mergeFailedCount);
	    }
	    finally 
	    {	       		  
		// Runs on success and failure alike. The signalled failure count is capped at 1: if
		// recording the exception also fails, mergeFailedCount becomes 2 but 1 is still signalled.
		MethodInvocationCallbackHelper.SignalCallbackComplete(mergeArgs, 0, (mergeFailedCount != 0) ? (UInt32)1 : 0);
	    }
	}

	/// <summary>
	/// Handler instances are created on first use by the properties below and then reused for every
	/// request on this instance.
	/// </summary>
	SingleObjectInvokeCallback _singleObjectInvokeCallback;

	MultiObjectInvokeCallback _multiObjectInvokeCallback;

	MergeCallback _mergeCallback;

	private SingleObjectInvokeCallback SingleObjectInvokeCallback
	{
	    get
	    {
		// Two threads may each build an instance; CompareExchange stores only the first, and both
		// then return the stored one.
		if(_singleObjectInvokeCallback==null)
		    Interlocked.CompareExchange(ref _singleObjectInvokeCallback, 
						new SingleObjectInvokeCallback(),
						null);

		return _singleObjectInvokeCallback;
	    }
	}

	private MultiObjectInvokeCallback MultiObjectInvokeCallback
	{
	    get
	    {
		if(_multiObjectInvokeCallback==null)
		    Interlocked.CompareExchange(ref _multiObjectInvokeCallback, 
						new MultiObjectInvokeCallback(),
						null);

		return _multiObjectInvokeCallback;
	    }
	}

	private MergeCallback MergeCallback
	{
	    get
	    {
		if(_mergeCallback==null)
		    Interlocked.CompareExchange(ref _mergeCallback, 
						new MergeCallback(),
						null);

		return _mergeCallback;
	    }
	}

	/// <summary>
	/// Reads the exception list with a lock, creating an empty ExceptionList when none exists,
	/// appends the exceptions and writes it back with unlockAfterUpdate true, so failures from
	/// concurrent callbacks are applied one at a time on the same key. Any failure here is
	/// swallowed and only raises failedCount by one.
	/// </summary>
	protected static void UpdateExceptionList(StateServerKey exceptionListKey, TimeSpan invokeTimeout, IEnumerable<Exception> exceptionsToAdd, uint appId, ref UInt32 failedCount)
	{
	    try
	    {
		using(InvokeObjectAccessor exceptionListObjAcc = new InvokeObjectAccessor(
										   exceptionListKey,
										   invokeTimeout,
										   GetSerializer(appId),
										   GetDeserializer(appId)))
		{
		    ExceptionList exceptionList = exceptionListObjAcc.GetOrCreateObject<ExceptionList>(true);
		    
		    foreach(Exception ex in exceptionsToAdd)		
			exceptionList.Add(ex);

		    exceptionListObjAcc.Update(exceptionList, true);
		}
	    }
	    catch(Exception)
	    {
		failedCount++;
	    }
	}

	protected static Delegate GetMethod(uint context, int methodIndex)
	{
	    //We keep the cached map alive, which it is designed to do
	    //but we need to do that only if we detect a version change
	    //otherwise use the cached version
	    MethodList map = MethodListAccessor.GetCachedMap();

	    // An index past the cached map's end causes one fresh load of the map before indexing
	    // again.
	    if(methodIndex<map.Count)
		return map[methodIndex];

	    //if the index is out of range then reload the map
	    using(MethodListAccessor mla = new MethodListAccessor())               
		map = mla.GetMap(false);  
	    
	    return map[methodIndex];
	}

	/// <summary>
	/// Both lookups read the map from MethodListAccessor.GetCachedMap, which the invoke handlers
	/// set with CacheMapForVersion before calling them.
	/// </summary>
	protected static Serializer GetSerializer(uint appId)
	{
	    return MethodListAccessor.GetCachedMap().GetSerializerFor(appId);
	}

	protected static Deserializer GetDeserializer(uint appId)
	{
	    return MethodListAccessor.GetCachedMap().GetDeserializerFor(appId);
	}

	/// <summary>
	/// Conditional("DEBUG") removes calls, including evaluation of their arguments, from builds
	/// without DEBUG defined.
	/// </summary>
	[Conditional("DEBUG")]
	protected static void DebugLog()
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null));
	}

	[Conditional("DEBUG")]
	protected static void DebugLog(string msg)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null) + " " + msg);
	}

	[Conditional("DEBUG")]
	protected static void DebugLog(string format, params object[] args)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null) + " " + string.Format(format, args));
	}

	/// <summary>
	/// Prefixes the message with Type.Method of the code that called Log, found through
	/// GetMethodString.
	/// </summary>
	protected static void Log()
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null));
	}

	protected static void Log(string msg)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null) + " " + msg);
	}

	protected static void Log(string format, params object[] args)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null) + " " + string.Format(format, args));
	}

	private static string GetMethodString(System.Type t)
	{
	    try
	    {
		// Frame 0 is this method and frame 1 the Log overload, so frame 2 is the method that
		// called Log.
		MethodBase method = new StackFrame(2).GetMethod();
		
		if(method==null) 
		    return "<unknown>";

		return (t!=null)
		    ? method.DeclaringType.Name + "." + method.Name + "<" + t.Name + ">"
		    : method.DeclaringType.Name + "." + method.Name;				   
	    }
	    catch( Exception )
	    {
		// Any failure while naming the caller still lets the message be logged with a placeholder.
		return "<unknown>";
	    }
	}
    }
}
