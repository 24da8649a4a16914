namespace Sydavan.Client.MethodInvocation.WorkQueues.Generic
{
	/// <summary>
	/// This is a work item that doesn't actually read the object from the cache.
	/// Evaluate will use CachedObjectId instead.
	/// </summary>
	internal class EvalNoDeserializeWorkItem<T, TT, P>
		: EvalWorkItem<T, P>
	{
		/// <summary>
		/// Passes null as the read version, because this item never reads the object and so has no
		/// version to check.
		/// </summary>
		public EvalNoDeserializeWorkItem
			(EvalWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key, null)
		{
		}

		/// <summary>
		/// Skips the store read and hands Evaluate a CachedObjectId&lt;TT&gt; built from the key,
		/// so the method sees an id wrapper and not the stored object.
		/// </summary>
		protected override void Deserialize()
		{
			// The cast to T in Evaluate only succeeds if T accepts CachedObjectId<TT>; otherwise
			// each item fails with an invalid cast.
			target = new CachedObjectId<TT>(key);
		}
	}


	/// <summary>
	/// This is a work item for PMIs that take an extra "EvalArgs" parameter.
	/// EvalArgs allows break and getting the index for list types.
	/// </summary>
	internal class EvalWithArgsWorkItem<T, P>
		: EvalWorkItem<T, P, EvalWithArgsWorkQueue<T, P>>
	{
		public EvalWithArgsWorkItem
			(EvalWithArgsWorkQueue<T, P> queue, StateServerKey key,
				int? fastReadVersion)
					: base(queue, key, fastReadVersion)
		{
		}

		/// <summary>
		/// Uses the queue's three-argument EvalMethod, which hides the base two-argument one that
		/// this queue leaves null.
		/// </summary>
		protected override void Evaluate()
		{
			// GetEvalArgs is called per item, so each call gets its own EvalArgs for that key.
			WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject, GetEvalArgs());
		}
	}


	/// <summary>
	/// This is a work item that doesn't actually read the object from the cache.
	/// Evaluate will use CachedObjectId instead.
	/// </summary>
	internal class EvalWithArgsNoDeserializeWorkItem<T, P>
		: EvalWithArgsWorkItem<T, P>
	{
		public EvalWithArgsNoDeserializeWorkItem
			(EvalWithArgsWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key, null)
		{
		}

		protected override void Deserialize()
		{
			// Wraps the key in the non-generic CachedObjectId, so T must accept that type for the
			// cast in Evaluate to succeed.
			target = new CachedObjectId(key);
		}
	}


	/// <summary>
	/// This is a work item that doesn't actually read the object from the cache.
	/// Evaluate will use CachedObjectId instead.
	/// </summary>
	internal class EvalWithArgsNoDeserializeWorkItem<T, TT, P>
		: EvalWithArgsWorkItem<T, P>
	{
		public EvalWithArgsNoDeserializeWorkItem
			(EvalWithArgsWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key, null)
		{
		}

		protected override void Deserialize()
		{
			target = new CachedObjectId<TT>(key);
		}
	}

	/// <summary>
	/// As a way to reduce the number of classes (and therefore jitting) we have created a
	/// set of simple work items that use certain modifiers.
	/// The NoDeserialize modifier creates a work item that doesn't actually read the target object,
	/// instead it passes key of the object which tells SYDAVAN not to deserialize the object.
	/// Type will always receive CachedObjectId&lt;T&gt; instead of T.
	/// 
	/// The "WithArgsWorkItem" modifier creates a work item that takes the additional
	/// EvalArgs parameter that allows break and gets you the index for list types.
	/// </summary>
	internal class EvalWorkQueue<T, P>
		: WorkQueues.EvalWorkQueue
	{
		/// <summary>
		/// Declared but not set by the work items in this file.
		/// </summary>
		public bool HasResult { get; set; }
		P _paramObject;
		System.Action<T, P> _evalMethod;

		public P ParamObject
		{ get { return _paramObject; } }
		public System.Action<T, P> EvalMethod
		{ get { return _evalMethod; } }

		public EvalWorkQueue(uint contextId, P paramObject, System.Action<T, P> evalMethod, object callbackState)
			: base(contextId, callbackState)
		{
			this._paramObject = paramObject;
			this._evalMethod = evalMethod;
		}

		/// <summary>
		/// The fast-read version is passed through only here and in the WithArgs queue; the
		/// NoDeserialize queues drop it.
		/// </summary>
		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new EvalWorkItem<T, P>(this, key, fastReadVersion);
		}
	}


	internal class EvalNoDeserializeWorkQueue<T, P>
		: EvalWorkQueue<T, P>
	{
		public EvalNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// Ignores fastReadVersion because nothing is read from the store.
			return new EvalNoDeserializeWorkItem<T, P>(this, key);
		}
	}


	internal class EvalNoDeserializeWorkQueue<T, TT, P>
		: EvalWorkQueue<T, P>
	{
		public EvalNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new EvalNoDeserializeWorkItem<T, TT, P>(this, key);
		}
	}

	/// <summary>
	/// Work queue for PMIs with an additional EvalArgs that allows
	/// break and gets the index of list types.
	/// </summary>
	internal class EvalWithArgsWorkQueue<T, P>
		: WorkQueues.Generic.EvalWorkQueue<T, P>
	{
		System.Action<T, P, EvalArgs> _evalMethod;

		/// <summary>
		/// Passes null as the base delegate; items built by this queue must call the hiding
		/// EvalMethod, because calling the base one would throw.
		/// </summary>
		public EvalWithArgsWorkQueue(uint contextId, P paramObject, System.Action<T, P, EvalArgs> evalMethod, object callbackState)
			: base(contextId, paramObject, null, callbackState)
		{
			this._evalMethod = evalMethod;
		}

		/// <summary>
		/// Hides the base property by name only, so code that holds this queue typed as
		/// EvalWorkQueue&lt;T, P&gt; still sees the null two-argument delegate.
		/// </summary>
		public new System.Action<T, P, EvalArgs> EvalMethod
		{ get { return _evalMethod; } }

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new EvalWithArgsWorkItem<T, P>(this, key, fastReadVersion);
		}
	}


	internal class EvalWithArgsNoDeserializeWorkQueue<T, P>
		: EvalWithArgsWorkQueue<T, P>
	{
		public EvalWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P, EvalArgs> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new EvalWithArgsNoDeserializeWorkItem<T, P>(this, key);
		}
	}


	internal class EvalWithArgsNoDeserializeWorkQueue<T, TT, P>
		: EvalWithArgsWorkQueue<T, P>
	{
		public EvalWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P, EvalArgs> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new EvalWithArgsNoDeserializeWorkItem<T, TT, P>(this, key);
		}
	}
}
