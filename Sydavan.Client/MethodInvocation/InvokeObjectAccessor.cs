/*
 * Reads and writes one StateServer object by key on top of DataAccessor, adding retry loops for
 * get-or-create, lock contention and create-if-missing. Null values are stored as SydavanNull so
 * they differ from a missing object, and a zero-length stored value reads back as
 * SydavanPseudoObject, marking an object created locked with no data yet. Callers may supply
 * serializer and deserializer delegates; without them the base serialization is used. Reads,
 * updates and creates also bump process-wide counters.
 */
using System.Diagnostics;
using System.Threading;
using System;
using System.IO;
using System.Reflection;

namespace Sydavan.Client.MethodInvocation
{
    internal class InvokeObjectAccessor : DataAccessor
    {
        protected readonly Serializer serializer;
        protected readonly Deserializer deserializer;

	/// <summary>
	/// Totals across all instances, incremented with Interlocked in the On... overrides and exposed
	/// through the static properties at the end.
	/// </summary>
	private static int _onReadingCount;

	private static int _onUpdatingCount;

	private static int _onCreatingCount;

	/// <summary>
	/// Milliseconds slept between retries after an ObjectLockedException or an IsLocked result.
	/// </summary>
	private int LOCK_RETRY_INTERVAL = 10;

	protected CreateInfo NewObjectCreateInfo
	{
	    get;
	    private set;
	}

	/// <summary>
	/// Integer timeouts are minutes; both int overloads convert with TimeSpan.FromMinutes and read
	/// with a lock.
	/// </summary>
	protected internal InvokeObjectAccessor(StateServerKey key, 
						int newObjectTimeout) :
	    this(key, 
		 TimeSpan.FromMinutes(newObjectTimeout), 
		 default(Serializer), 
		 default(Deserializer))
	{
	}

	protected internal InvokeObjectAccessor(StateServerKey key, 
						int newObjectTimeout, 
						Serializer serializer, 
						Deserializer deserializer) :
	    this(key, 
		 TimeSpan.FromMinutes(newObjectTimeout),
		 serializer, 
		 deserializer)
	{
	}

	protected internal InvokeObjectAccessor(StateServerKey key, 
						TimeSpan newObjectTimeout, 
						Serializer serializer, 
						Deserializer deserializer) : 
	    this(key, 
		 newObjectTimeout, 
		 true,
		 serializer,
		 deserializer)
	{
	}

	protected internal InvokeObjectAccessor(StateServerKey key, 
						TimeSpan newObjectTimeout,
						bool lockWhenReading,
						Serializer serializer, 
						Deserializer deserializer) : 
	    base(key, lockWhenReading, false)
	{
	    int timeoutMinutes;

	    // The timeout is rounded up to whole minutes: 90 seconds gives 2 and 30 seconds gives 1,
	    // while zero stays 0.
	    if (newObjectTimeout.Equals(TimeSpan.Zero)) 
	    {
		timeoutMinutes = 0;
	    } 
	    else 
	    {
		timeoutMinutes = (int)Math.Ceiling(newObjectTimeout.TotalMinutes);
	    }

	    // These create parameters are used by every Create here that gets no CreateInfo or a null
	    // one.
	    NewObjectCreateInfo = new CreateInfo(timeoutMinutes, true, 0, default(StateServerKey[]));

	    this.serializer = serializer;
	    this.deserializer = deserializer; 
	}

	protected internal InvokeObjectAccessor(StateServerKey key, 
						CreateInfo createInfo, 
						bool lockWhenReading, 
						Serializer serializer, 
						Deserializer deserializer) : base(key,lockWhenReading,false)
	{
	    NewObjectCreateInfo = createInfo;
	    
	    this.serializer = serializer;
	    this.deserializer = deserializer;
	}

	/// <summary>
	/// Retries until it returns a value; besides the create race, only ObjectLockedException is
	/// caught and retried, and other exceptions propagate.
	/// </summary>
	public T GetOrCreateObject<T>(bool withLock) where T:new()
	{
	    LockWhenReading = withLock;

	    while(true)
		try
		{
		    object o = ReadObject(false);
		    
		    // A missing object is created from new T(); if another caller creates it first,
		    // ObjectExistsException restarts the loop and the next read sees their object.
		    if (o == null) 
		    {
			try
			{
			    // Object doesn't exist so we create one                
			    T t = new T();
			    
			    Create(NewObjectCreateInfo, t, withLock);
			    
			    return t;
			}
			catch(ObjectExistsException)
			{
			    // The object was created while we where trying to create it retry
			    continue;
			}
		    }
		
		    // A placeholder means the object exists but its creator has not written data. If this
		    // accessor already holds the lock it writes a fresh T, unlocking only when withLock is
		    // false; otherwise it takes the lock and reads again.
		    if (o.GetType() == typeof(SydavanPseudoObject)) 
		    {
			// Somebody already locked it, so we set what we have
			if (IsLocked)
			{
			    T t = new T();
			    
			    Update(t, !withLock);
			    
			    return t;
			}
			else // Lock and retry
			{
			    AcquireOrUpdateLock(true);
			    continue;
			}	    
		    }
		    
		    // We have an object
		    if (IsLocked && !withLock)
		    {
			// If we locked while reading and we don't want a lock
			// after the read, release it
			ReleaseLock();
		    }
		    
		    // A stored null comes back as default(T).
		    if (o.GetType() == typeof(SydavanNull)) 
			return default(T);                    
		    
		    // A stored value of another type makes this cast throw InvalidCastException, which the
		    // loop does not catch.
		    return (T)o;		
		}
		catch(ObjectLockedException)
		{
		    // Lock contention is retried without limit at LOCK_RETRY_INTERVAL.
		    Thread.Sleep(LOCK_RETRY_INTERVAL);
		}
	}

	/// <summary>
	/// Same flow as the overload above, but the caller supplies the value and separate lock flags
	/// for reading and creating; createdNewObject is also true when a placeholder was filled.
	/// </summary>
	public T GetOrCreateObject<T>(T valueIfCreated, bool readWithLock, bool createWithLock, out bool createdNewObject)
	{
	    createdNewObject = false;

	    LockWhenReading = readWithLock;

	    while(true)
		try
		{
		    object o = ReadObject(false);
		    
		    if (o == null) 
		    {
			try
			{
			    // Object doesn't exist so we create one                		
			    
			    Create(NewObjectCreateInfo, valueIfCreated, createWithLock);
			    
			    createdNewObject = true;

			    return valueIfCreated;
			}
			catch(ObjectExistsException)
			{
			    // The object was created while we where trying to create it retry
			    continue;
			}
		    }
		
		    if (o.GetType() == typeof(SydavanPseudoObject)) 
		    {
			// Somebody already locked it, so we set what we have
			if (IsLocked)
			{			    			   
			    Update(valueIfCreated, !createWithLock);

			    createdNewObject = true;
			    
			    return valueIfCreated;
			}
			else // Lock and retry
			{
			    AcquireOrUpdateLock(true);
			    continue;
			}	    
		    }
		   
		    // As in the overload above, the lock is released before the SydavanNull check, so a
		    // stored null does not leave the object locked.
		    if (IsLocked && !readWithLock)
		    {
			// If we locked while reading and we don't want a lock
			// after the read, release it
			ReleaseLock();
		    }
		    
		    if (o.GetType() == typeof(SydavanNull))
			return default(T);
		    
		    return (T)o;		
		}
		catch(ObjectLockedException)
		{
		    Thread.Sleep(LOCK_RETRY_INTERVAL);
		}
	}

	/// <summary>
	/// Reads without a lock; a missing object is written with a create-or-update put rather than
	/// Create, so no ObjectExistsException retry is needed.
	/// </summary>
	public T GetOrUpdateInvocationGrid<T>(T valueIfUpdated, out bool performedUpdate)
	{
	    performedUpdate = false;

	    ReadResult readResult;

	    const ReadOptions options = ReadOptions.IncrementalRead;

	    object o = ReadObject(options, out readResult);
		    
	    if (o == null) 
	    {
		CreateOrUpdateInvocationGrid(valueIfUpdated);

		performedUpdate = true;

		return valueIfUpdated;
	    }
		    
	    return (T)o;
	}

	/// <summary>
	/// For UpdateIGObjectMetadata it writes back the metadata just read; for UpdateIGObject it
	/// re-puts the object just read. It returns false when they are not found, and any other
	/// trigger does nothing and returns true.
	/// </summary>
	public bool GetAndUpdateInvocationGrid<T>(SignalingTrigger trigger)
	{
	    const ReadOptions options = ReadOptions.IncrementalRead;

	    if(trigger == SignalingTrigger.UpdateIGObjectMetadata)
	    {
		ReadMetadataResult readMetadataResult = ReadMetadata(options);

		if(readMetadataResult.Status!=StateServerResult.NotFound)
		    UpdateMetadata(readMetadataResult.Metadata, false);
		else 
		    return false;
	    }
	    else if(trigger==SignalingTrigger.UpdateIGObject)
	    {
		ReadResult readResult;

		object igobject = ReadObject(options, out readResult);
		
		if(igobject!=null)
		    CreateOrUpdateInvocationGrid(igobject);
		else 
		    return false;
	    }

	    return true;
	}

	public void CreateOrUpdateInvocationGrid<T>(T newValue)	    
	{
	    PutParams parms = new PutParams()
		{
		    CreateInfo = NewObjectCreateInfo,
		    PutOptions = PutOptions.CreateOrUpdate
		};

	    MemoryStream input = new MemoryStream();
            
	    Serialize(input, newValue);
            
	    // GetBuffer returns the stream's whole internal array, which can be longer than the data
	    // written, so the count passed to Put comes from input.Length.
	    byte[] buffer = input.GetBuffer();

	    Put(parms, newValue, buffer, 0, (int)input.Length);
	}

	/// <summary>
	/// Never creates; a missing object or an unfilled placeholder both set objectExists to false,
	/// while a stored null returns default(T) with objectExists still true.
	/// </summary>
	public T GetExistingObject<T>(bool readWithLock, out bool objectExists)
	{		
	    objectExists = true;

	    LockWhenReading = readWithLock;

	    while(true)
		try
		{                
		    object o = ReadObject(false);
		    
		    if (o == null) 
		    {
			objectExists = false;
			return default(T);			
		    }
		    
		    if (o.GetType() == typeof(SydavanPseudoObject)) 
		    {		    
			if (IsLocked && !readWithLock)
			{
			    // If we locked while reading and we don't want a lock
			    // after the read, release it
			    ReleaseLock();
			}
			
			objectExists = false;
			
			return default(T);
		    }
		    
		    if (o.GetType() == typeof(SydavanNull)) 
			return default(T);
		    
		    return (T)o;		
		}
		catch(ObjectLockedException)
		{
		    Thread.Sleep(LOCK_RETRY_INTERVAL);
		}
	}

	/// <summary>
	/// A null is stored as SydavanNull, so it can be told apart from a missing object, which reads
	/// back as null.
	/// </summary>
	public override void Update(object obj)
	{
	    base.Update(obj ?? SydavanNull.Value);
	}

	public override void Update(object obj, bool unlockAfterUpdate)
	{
	    base.Update(obj ?? SydavanNull.Value, unlockAfterUpdate);
	}

	public override void Create(CreateInfo createInfo, object obj)
	{
	    base.Create(createInfo ?? NewObjectCreateInfo, obj ?? SydavanNull.Value);
	}

	/// <summary>
	/// This overload alone passes obj through unchanged, without substituting SydavanNull.
	/// </summary>
	internal virtual void Create(object obj)
	{
	    base.Create(NewObjectCreateInfo, obj);
	}

	public override void Create(CreateInfo createInfo, object obj, bool lockAfterCreating)
	{
	    base.Create(createInfo ?? NewObjectCreateInfo, obj ?? SydavanNull.Value, lockAfterCreating);
	}
	
	protected override void Serialize(Stream stream, object obj)
	{
	    if (serializer == null) 
	    {
		base.Serialize(stream, obj);
		return;
	    }
	    
	    serializer(stream, obj);
	}
		
	protected override object Deserialize(Stream stream)
	{	                
            // Empty stream -> means object was locked as a result of a create. SYDAVAN creates a
	    // zero byte object to accomplish this.
	    if (stream.Length == 0) 
		return SydavanPseudoObject.Value;
            
	    if (deserializer == null)
		return base.Deserialize(stream);	    

	    return deserializer(stream);
	}
	
	/// <summary>
	/// If this accessor already holds the lock the value is written and the lock released at once;
	/// otherwise it polls for the lock.
	/// </summary>
	public void InsertOrUpdateObject<T>(T t)
	{
	    if(IsLocked)
	    {
		Update(t, true);
	    }
	    else
	    { 
		while(true)
		{
		    try
		    {
			switch(AcquireOrUpdateLock(false)) 
			{                            
			case StateServerResult.IsLocked:                    
			    Thread.Sleep(LOCK_RETRY_INTERVAL);                                        
			    continue;
			// Not found: the object is created unlocked, and a racing creator causes
			// ObjectExistsException and another pass.
			case StateServerResult.NotFound:						
			    Create(NewObjectCreateInfo, t, false);
			    return;
			case StateServerResult.Success:				
			    Update(t, true);
			    return;
			// Any other result retries at once without sleeping.
			default:
			    continue;
			}			    
		    }
		    catch(ObjectExistsException)
		    { 
			continue;
		    }
		}           
	    }
	}



	/// <summary>
	/// getBytes is called only when the object is missing, so the payload is never built for an
	/// existing object.
	/// </summary>
	public void CreateIfNotExists(Func<byte[]> getBytes)
	{
	    while(true)
	    {
		try
		{		    
		    var readRes = Read(ReadOptions.DataUpdate | ReadOptions.MetadataRead);
		    
		    switch(readRes.Status)
		    {
			// A locked object counts as existing, so the method returns without waiting for the
			// lock.
			case StateServerResult.Success:			
			case StateServerResult.IsLocked:
			    return;
			
			case StateServerResult.NotFound:
			    byte[] buffer = getBytes();
			    Create(NewObjectCreateInfo, buffer, buffer, 0, buffer.Length, false);			    
			    return;
		    }
		}
		catch(ObjectExistsException)
		{
		    continue;
		}
		// Reached when the read returns a status other than the three handled, ending the loop
		// without creating.
		break;
	    }
	}

	/// <summary>
	/// Keeps trying to create the object locked, polling every 200 ms while it exists; a 1-second
	/// waitTimeout allows about five extra attempts, and a zero timeout throws TimeoutException
	/// after the first failure.
	/// </summary>
	internal virtual void CreateLockedObject(object obj, TimeSpan waitTimeout)
	{	   
	    obj = obj ?? SydavanNull.Value;

	    DateTime deadline = DateTime.UtcNow + waitTimeout;
	    
	    while(true)
	    {
		try
		{
		    base.Create(NewObjectCreateInfo, obj, true);
		}
		catch(ObjectExistsException)
		{
		    // Poll until we get it or we time out
		    if (DateTime.UtcNow >= deadline)
			throw new TimeoutException();
		    
		    Thread.Sleep(200);

		    continue;
		}	     
		break;
	    }	    
	}
	
	/// <summary>
	/// These hide DataAccessor's Log members and, being Conditional("DEBUG"), vanish with their
	/// arguments from non-DEBUG builds; the generic forms append the type name in angle brackets.
	/// </summary>
	[Conditional("DEBUG")]
	protected new void Log<T>()
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(typeof(T)));
	}
	
	[Conditional("DEBUG")]
	protected new void Log<T>(string msg)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(typeof(T)) + " " + msg);
	}
	
	[Conditional("DEBUG")]
	protected new void Log<T>(string format, params object[] args)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(typeof(T)) + " " + string.Format(format, args));
	}
	
	[Conditional("DEBUG")]
	protected new void Log()
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null));
	}
	
	[Conditional("DEBUG")]
	protected new void Log(string msg)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null) + " " + msg);
	}
	
	[Conditional("DEBUG")]
	protected new void Log(string format, params object[] args)
	{
	    MethodInvocationCallbackHelper.Log(GetMethodString(null) + " " + string.Format(format, args));
	}
	
	protected override void OnReading()
	{	    
	    Interlocked.Increment(ref _onReadingCount);
	    
	    base.OnReading();
	}
	
	protected override void OnUpdating() 
	{	    
	    Interlocked.Increment(ref _onUpdatingCount);
	    
	    base.OnUpdating();
	}
	
	protected override void OnCreating() 
	{	    
	    Interlocked.Increment(ref _onCreatingCount);
	    
	    base.OnCreating();
	}
	
	internal static int ReadingCount
	{
	    get
	    {
		return _onReadingCount;
	    }
	}
	
	internal static int UpdatingCount
	{
	    get
	    {
		return _onUpdatingCount;
	    }
	}
	
	internal static int CreatingCount
	{
	    get
	    {
		return _onCreatingCount;
	    }
	}
	
	private string GetMethodString(System.Type t)
	{
	    try
	    {
		// Frame 2 skips this method and the Log overload, naming the method that called Log.
		MethodBase method = new StackFrame(2).GetMethod();
		
		if(method==null) 
		    return "<unknown>";

		return (t!=null)
		    ? method.DeclaringType.Name + "." + method.Name + "<" + t.Name + ">"
		    : method.DeclaringType.Name + "." + method.Name;				   
	    }
	    catch( Exception )
	    {
		return "<unknown>";
	    }
	}
    }
}    
