/*
 * Carries one keyed object through an eval step. ReadObjectFromStore loads the target through the
 * data reader and records that it may be written back, and the Eval overloads then call the user
 * delegate. Overloads whose delegate takes an EvalArgs or BodyState create that state just before
 * the call and apply its ObjectDisposition afterwards. The disposition state and the updatable
 * flag are instance fields, so the read must come before the eval whenever an update may be
 * requested.
 */
using System;

namespace Sydavan.Client.MethodInvocation.Dataflow
{
     internal class WorkItem
    {
        KeyRefAndVersion _keyRefAndVersion;
        ReadOptions _readOptions;
        IDataReader _dataReader;
        IEvalState _evalArgs;
        /// <summary>
        /// Set only by a successful ReadObjectFromStore and never reset.
        /// </summary>
        bool _targetIsUpdatable;

        /// <summary>
        /// One NullDataReader instance is shared by every WorkItem built for a null key.
        /// </summary>
        private static IDataReader SharedNullDataReader = new NullDataReader();

        /// <summary>
        /// The chained constructor runs first and stores the given reader, and for a null key it is
        /// then replaced by the shared reader, so the caller's reader goes unused.
        /// </summary>
        public WorkItem(IDataReader dataReader, SydavanObjKeyRef key, ReadOptions readOptions) : this(dataReader, new KeyRefAndVersion(key), readOptions)
        {
            if (key.IsNullKey)
            {
                _dataReader = SharedNullDataReader;
            }
        }

        public WorkItem(IDataReader dataReader, KeyRefAndVersion keyRefAndVersion, ReadOptions readOptions)
        {
            _keyRefAndVersion = keyRefAndVersion;
            _readOptions = readOptions;
            _dataReader = dataReader;
        }

        internal T GetCachedObjectID<T>() 
        {
            // The cast through object moves the type check to run time; a T that cannot hold a
            // CachedObjectId throws InvalidCastException.
            return (T) (object) new CachedObjectId(_keyRefAndVersion.SskFromKeyRef);
        }

        internal T GetCachedObjectID<T, TT>() 
        {
            return (T) (object) new CachedObjectId<TT>(_keyRefAndVersion.SskFromKeyRef);
        }

        public T ReadObjectFromStore<T>() 
        {
            // Results are checked in order: a valid read returns the target; a captured exception
            // is rethrown; not-found and locked statuses map to their own exceptions; any other
            // status becomes ObjectLockedException carrying the FAILURE code.
            var readResult = _dataReader.Read<T>(_keyRefAndVersion);

            if (readResult.IsValidResult)
            {
                _targetIsUpdatable = true;
                return readResult.Target;
            }
            else if (readResult.Exception != null)
            {
                throw readResult.Exception;
            }
            else if (readResult.ReadResult.Status == StateServerResult.ObjectNotFound)
            {
                throw new ObjectNotFoundException("read", ObjectNotFoundException.Code, _keyRefAndVersion.SskFromKeyRef.GetKeyString() );
            }
            else if (readResult.ReadResult.Status == StateServerResult.ObjectLocked)
            {
                throw new ObjectLockedException("read", ObjectLockedException.Code, _keyRefAndVersion.SskFromKeyRef.GetKeyString());
            }
            else
            {
                throw new ObjectLockedException("read", (int)StateServerResult.FAILURE, _keyRefAndVersion.SskFromKeyRef.GetKeyString());
            }
        }

        public R Eval<T,P,R>(Func<T, P, R, R> evalMethod, T t, P p, R r)
        {
            return evalMethod(t, p, r);
        }

        public R Eval<T, P, R>(Func<T, P, EvalArgs, R, R> evalMethod, T t, P p, R r) 
        {
            // The finally block applies the disposition even when the delegate throws.
            try
            {
                return evalMethod(t, p, GetEvalArgs(), r);
            }
            finally
            {
                HandleObjectDisposition(t);
            }
        }

        public R Eval<T, P, R>(Func<T, P, BodyState, R, R> evalMethod, T t, P p, R r)
        {
            try
            {
                return evalMethod(t, p, GetBodyState(), r);
            }
            finally
            {
                HandleObjectDisposition(t);
            }
        }

        /// <summary>
        /// Overloads without an EvalArgs or BodyState parameter never apply a disposition, so
        /// nothing is updated or deleted for them.
        /// </summary>
        public R Eval<T, P, R>(Func<T, P, R> evalMethod, T t, P p) 
        {
            return evalMethod(t, p);
        }

        public R Eval<T, P, R>(Func<T, P, EvalArgs, R> evalMethod, T t, P p)
        {
            try
            {
                return evalMethod(t, p, GetEvalArgs());
            }
            finally
            {
                HandleObjectDisposition(t);
            }
        }

        public void Eval<T, P>(Action<T, P, EvalArgs> evalMethod, T t, P p)
        {
            try
            {
                evalMethod(t, p, GetEvalArgs());
            }
            finally
            {
                HandleObjectDisposition(t);
            }
        }

        public void Eval<T, P>(Action<T, P> evalMethod, T t, P p)
        {
            evalMethod(t, p);
        }

        /// <summary>
        /// Reads the _evalArgs set by GetEvalArgs or GetBodyState during the same Eval call. Update
        /// needs the object to have been read by ReadObjectFromStore; when the target was a
        /// CachedObjectId no read happened, so it throws. Delete needs no prior read.
        /// </summary>
        private void HandleObjectDisposition<T>(T t)
        {
            switch (_evalArgs.ObjectDisposition)
            {
                case EvalObjectDisposition.Update:
                    if (_targetIsUpdatable)
                    {
                        var updater = DataAccessor.CreateDataAccessor(_evalArgs.Key);
                        updater.AllowCaching = Pipeline.AllowClientCaching;
                        updater.Update(t, true);
                        break;
                    }
                    else
                    {
                        throw new NotSupportedException("Cannot update object: updated object is unavailable to Invoke infrastructure when Eval method target type is a CachedObjectId");
                    }
                case EvalObjectDisposition.Delete:
                    var deleter = DataAccessor.CreateDataAccessor(_evalArgs.Key);
                    deleter.Delete();
                    break;
                case EvalObjectDisposition.NoAction:
                default:
                    break;
            }
        }

        /// <summary>
        /// Each call replaces _evalArgs, so the disposition follows the most recently created state
        /// object.
        /// </summary>
        internal EvalArgs GetEvalArgs()
        {
            var evalArgs = new EvalArgs(_keyRefAndVersion.SskFromKeyRef);
            _evalArgs = evalArgs;
            return evalArgs;
        }

        internal BodyState GetBodyState()
        {
            var bodyState = new BodyState(_keyRefAndVersion.SskFromKeyRef);
            _evalArgs = bodyState;
            return bodyState;
        }

    }
}
