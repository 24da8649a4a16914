/*
 * Work items and queues that run a caller-supplied Action on one target object and keep no result.
 * A queue holds the parameter object and the delegate, and its CreateWorkItem picks which item
 * class to build. That item's Evaluate casts target to T and calls the queue's delegate with the
 * parameter. NoDeserialize items override Deserialize to store a CachedObjectId built from the key
 * in target. WithArgs queues keep a three-argument delegate that also receives GetEvalArgs().
 */
using System;

namespace Sydavan.Client.MethodInvocation.WorkQueues.Generic
{
	/// <summary>
	/// PMI with single target object and no result returned.
	/// </summary>
	internal class SingleObjectNoResultWorkItem<T, P, Q>
		: InvokeWorkItem<Q>
		where Q : SingleObjectNoResultWorkQueue<T, P>
	{
		/// <summary>
		/// Passes null as the third base argument, so these items carry no fast-read version,
		/// whatever CreateWorkItem was given.
		/// </summary>
		public SingleObjectNoResultWorkItem
			(Q queue, StateServerKey key)
				: base(queue, key, null)
		{
		}

		protected override void Evaluate()
		{
			// The cast assumes target holds a T; the NoDeserialize items put a CachedObjectId
			// there, so T must accept that object or the cast throws InvalidCastException.
			WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject);
		}
	}


	/// <summary>
	/// Fixes Q to the plain queue, so WorkQueue.EvalMethod resolves to the two-argument
	/// Action&lt;T, P&gt;.
	/// </summary>
	internal class SingleObjectNoResultWorkItem<T, P>
		: SingleObjectNoResultWorkItem<T, P, SingleObjectNoResultWorkQueue<T, P>>
	{
		public SingleObjectNoResultWorkItem
			(SingleObjectNoResultWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key)
		{
		}
	}


	internal class SingleObjectNoResultNoDeserializeWorkItem<T, P>
		: SingleObjectNoResultWorkItem<T, P>
	{
		public SingleObjectNoResultNoDeserializeWorkItem
			(SingleObjectNoResultWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			// Wraps the key in an untyped CachedObjectId in place of a loaded object.
			target = new CachedObjectId(key);
		}
	}


	internal class SingleObjectNoResultNoDeserializeWorkItem<T, TT, P>
		: SingleObjectNoResultWorkItem<T, P>
	{
		public SingleObjectNoResultNoDeserializeWorkItem
			(SingleObjectNoResultWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			// Same as the untyped form, but the id carries TT, which is chosen independently of T.
			target = new CachedObjectId<TT>(key);
		}
	}


	/// <summary>
	/// Fixes Q to the WithArgs queue, so WorkQueue.EvalMethod resolves to that queue's
	/// three-argument property rather than the base delegate, which is null for that queue.
	/// </summary>
	internal class SingleObjectNoResultWithArgsWorkItem<T, P>
		: SingleObjectNoResultWorkItem<T, P, SingleObjectNoResultWithArgsWorkQueue<T, P>>
	{
		public SingleObjectNoResultWithArgsWorkItem
			(SingleObjectNoResultWithArgsWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Evaluate()
		{
			// The EvalArgs from GetEvalArgs goes in as the third delegate argument.
			WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject, GetEvalArgs());
		}
	}


	internal class SingleObjectNoResultWithArgsNoDeserializeWorkItem<T, P>
		: SingleObjectNoResultWithArgsWorkItem<T, P>
	{
		public SingleObjectNoResultWithArgsNoDeserializeWorkItem
			(SingleObjectNoResultWithArgsWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			target = new CachedObjectId(key);
		}
	}


	internal class SingleObjectNoResultWithArgsNoDeserializeWorkItem<T, TT, P>
		: SingleObjectNoResultWithArgsWorkItem<T, P>
	{
		public SingleObjectNoResultWithArgsNoDeserializeWorkItem
			(SingleObjectNoResultWithArgsWorkQueue<T, P> queue, StateServerKey key)
				: base(queue, key)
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
	/// 
	/// In this case the PMI returns no value
	/// </summary>
	internal class SingleObjectNoResultWorkQueue<T, P>
		: WorkQueues.SingleObjectNoResultWorkQueue
	{
		P _paramObject;
		System.Action<T, P> _evalMethod;
		/// <summary>
		/// Declared with new, so code that holds the queue as the non-generic base type reads the
		/// base HasResult, not this property.
		/// </summary>
		new public bool HasResult { get; set; }

		public P ParamObject
		{ get { return _paramObject; } }
		public System.Action<T, P> EvalMethod
		{ get { return _evalMethod; } }

		public SingleObjectNoResultWorkQueue(uint contextId, P paramObject, System.Action<T, P> evalMethod, object callbackState)
			: base(contextId, callbackState)
		{
			this._paramObject = paramObject;
			this._evalMethod = evalMethod;
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// fastReadVersion is not forwarded, because the item constructor has no slot for it.
			return new SingleObjectNoResultWorkItem<T, P>(this, key);
		}
	}


	internal class SingleObjectNoResultNoDeserializeWorkQueue<T, P>
		: SingleObjectNoResultWorkQueue<T, P>
	{
		public SingleObjectNoResultNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// Same queue state, but its items replace the loaded target with an untyped
			// CachedObjectId.
			return new SingleObjectNoResultNoDeserializeWorkItem<T, P>(this, key);
		}
	}


	internal class SingleObjectNoResultNoDeserializeWorkQueue<T, TT, P>
		: SingleObjectNoResultWorkQueue<T, P>
	{
		public SingleObjectNoResultNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new SingleObjectNoResultNoDeserializeWorkItem<T, TT, P>(this, key);
		}
	}


	internal class SingleObjectNoResultWithArgsWorkQueue<T, P>
		: SingleObjectNoResultWorkQueue<T, P>
	{
		/// <summary>
		/// Holds the three-argument delegate; the base two-argument field stays null because the
		/// constructor passes null.
		/// </summary>
		System.Action<T, P, EvalArgs> _evalMethod;

		public SingleObjectNoResultWithArgsWorkQueue(uint contextId, P paramObject, System.Action<T, P, EvalArgs> evalMethod, object callbackState)
			: base(contextId, paramObject, null, callbackState)
		{
			this._evalMethod = evalMethod;
		}

		/// <summary>
		/// Hides the base property, so callers typed as SingleObjectNoResultWorkQueue&lt;T, P&gt;
		/// get the null two-argument delegate instead.
		/// </summary>
		new public System.Action<T, P, EvalArgs> EvalMethod
		{ get { return _evalMethod; } }

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// The WithArgs item reads EvalMethod through this queue type, so it reaches the
			// three-argument delegate.
			return new SingleObjectNoResultWithArgsWorkItem<T, P>(this, key);
		}
	}


	internal class SingleObjectNoResultWithArgsNoDeserializeWorkQueue<T, P>
		: SingleObjectNoResultWithArgsWorkQueue<T, P>
	{
		public SingleObjectNoResultWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P, EvalArgs> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new SingleObjectNoResultWithArgsNoDeserializeWorkItem<T, P>(this, key);
		}
	}


	internal class SingleObjectNoResultWithArgsNoDeserializeWorkQueue<T, TT, P>
		: SingleObjectNoResultWithArgsWorkQueue<T, P>
	{
		public SingleObjectNoResultWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, System.Action<T, P, EvalArgs> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// Combines both modifiers: the delegate gets EvalArgs, and the target is a
			// CachedObjectId<TT> built from the key.
			return new SingleObjectNoResultWithArgsNoDeserializeWorkItem<T, TT, P>(this, key);
		}
	}
}
