/*
 * Each work item runs as a small state machine. The switch dispatches the Deserialize, Evaluate
 * and Merge steps, and NextState moves to the next PipelineState value until Done. A DataAccessor
 * is created lazily for the key and disposed after evaluation, on failure, and when Exec exits, so
 * later steps get a fresh one if they need it. An ObjectLockedException while reading hands the
 * item back to its queue for a retry. Every other exception is recorded through HandleException in
 * the queue's failure list. Only items that reach Done add to the queue's completed count.
 */
using System;
using System.Reflection;
using System.Threading;

namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    class InvokeWorkItem<Q> : WorkItem<Q>
        where Q : WorkQueue
    {
        PipelineState state;
        DataAccessor _dataAccessor;
        EvalArgs _evalArgs;
        protected StateServerKey key;
        protected object target;
        protected object cv;
        private Nullable<int> _fastReadVersion = null;

        public InvokeWorkItem(Q queue, StateServerKey key, Nullable<int> fastReadVersion) : base(queue) 
        {
            this.key = key;
            _fastReadVersion = fastReadVersion;
        }

        public override void Exec()
        {
            try
            {
                // state starts at the enum's default (zero) value, and each step ends by advancing
                // it.
                while (state != PipelineState.Done)
                {
                    switch (state)
                    {
                        case PipelineState.Deserialize:
                            {
                                try
                                {
                                    Deserialize();
                                }
                                catch (ObjectLockedException ex)
                                {
                                    if (WorkQueue.Retry(this) == false)
                                        this.HandleException(new RetriesExhaustedException("Too many retry attempts", key.ToString(), ex));
                                    // Returning leaves state at Deserialize, so a retried run of
                                    // this same item starts by reading again. When retries are
                                    // exhausted, HandleException has already set state to Error.
                                    return;
                                }
                                break;
                            }
                        case PipelineState.Evaluate:
                            {
                                InternalPerformEvaluate();
                                break;
                            }
                        case PipelineState.Merge:
                            {
                                Merge();
                                break;
                            }
                        default:
                            // This is caught by the general handler below and recorded as this
                            // item's failure.
                            throw new InvalidOperationException("Unexpected WorkItem state: " + state.ToString() + " for work item " + (_dataAccessor == null ? string.Empty : _dataAccessor.ToString()));
                    }
                    state = NextState();
                }
                // Items that were retried or failed return or throw before this line, so they
                // aren't counted.
                WorkQueue.IncrementCompletedCount();
            }
            catch (TargetInvocationException tie)
            {
                // The exception recorded is the one thrown inside the invoked code, not the
                // reflection wrapper.
                HandleException(tie.InnerException);
            }
            catch (ThreadAbortException tae)
            {
                MethodInvocationCallbackHelper.Log("InvokeWorkItem.Exec: ThreadAbortException");
                this.HandleException(tae);
                // After logging and recording the failure, the abort is rethrown so the runner
                // thread sees it.
                throw;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // This runs on every exit path, including the early return taken for a retry.
                if (_dataAccessor != null)
                {
                    _dataAccessor.Dispose();
                    _dataAccessor = null;
                }
            }
        }

        /// <summary>
        /// Evaluate runs first. Then, if it asked for EvalArgs, the requested disposition is
        /// applied: NoAction does nothing, Update writes the target back, and Delete removes the
        /// stored object. Disposing the accessor afterwards means Merge runs without it.
        /// </summary>
        void InternalPerformEvaluate()
        {
            try
            {
                this.Evaluate();
                if (_evalArgs != null)
                {
                    switch (_evalArgs.ObjectDisposition)
                    {
                        case EvalObjectDisposition.NoAction:
                            {
                                break;
                            }
                        case EvalObjectDisposition.Update:
                            {
                                // Update needs the real object, so it is allowed only when
                                // Deserialize actually read the target.
                                if (IsDeserialized)
                                    DataAccessor.Update(target,true);
                                else
                                    throw new NotSupportedException("Cannot update object: updated object is unavailable to Invoke infrastructure when Eval method target type is a CachedObjectId");
                                break;
                            }
                        case EvalObjectDisposition.Delete:
                            {
                                // For no-deserialize items, this is where an accessor is first
                                // created.
                                DataAccessor.Delete();
                                break;
                            }
                    }
                }
            }
            finally
            {
                if (_dataAccessor != null)
                {
                    _dataAccessor.Dispose();
                    _dataAccessor = null;
                }
            }
        }

        #region Protected methods

        /// <summary>
        /// Called from Exec's handlers and for exhausted retries, so a failed item ends in Error
        /// and is listed once in the queue's failures.
        /// </summary>
        public override void HandleException(Exception ex)
        {
            Exception = ex;
            WorkQueue.AddFailure(this);
            state = PipelineState.Error;
            if (_dataAccessor != null)
            {
                _dataAccessor.Dispose();
                _dataAccessor = null;
            }
        }

        /// <summary>
        /// override this method to change the pipeline order
        /// </summary>
        protected virtual PipelineState NextState()
        {
            // The default order is the declaration order of PipelineState. The compound assignment
            // also stores the new state.
            return state = state + 1;
        }

        protected virtual void Deserialize()
        {
            // The fast path needs a version and an accessor that doesn't lock on reads. It reads
            // without key check or locking, and a NotFound status becomes ObjectNotFoundException,
            // which is a plain failure and not a retry. Otherwise the object is read with
            // ReadObject(true).
            if (_fastReadVersion != null && DataAccessor.LockWhenReading == false)
            {
                ReadResult readResult;
                target = DataAccessor.ReadObject(ReadOptions.NoKeyCheck | ReadOptions.NoLocking, (int)_fastReadVersion, out readResult);
                if (readResult.Status == StateServerResult.NotFound)
                    throw new ObjectNotFoundException(key.GetKeyString());
            }

            else
            {
                target = DataAccessor.ReadObject(true);
            }
            IsDeserialized = true;
        } 

        protected virtual DataAccessor DataAccessor
        {
            // The accessor is created on first use and again after each disposal. Null keys get a
            // NullKeyDataAccessor without the caching and locking settings, while other keys take
            // both from WorkItem's process-wide settings.
            get
            {
                if (_dataAccessor == null)
                {
                    if (key.IsNullKey)
                        _dataAccessor = new NullKeyDataAccessor(key);
                    else
                    {
                        _dataAccessor = Client.DataAccessor.CreateDataAccessor(key);
                        _dataAccessor.AllowCaching = WorkItem.AllowClientCaching;
						_dataAccessor.LockWhenReading = WorkItem.LockOnRead;
                    }
                }
                return _dataAccessor;
            }
        }

        protected bool IsDeserialized
        {
            get;
            set;
        }

        /// <summary>
        /// Each call replaces the stored EvalArgs, so only the last one handed out has its
        /// disposition applied.
        /// </summary>
        protected EvalArgs GetEvalArgs()
        {
            _evalArgs = new EvalArgs(key);
            return _evalArgs;
        }


        protected virtual void Evaluate()
        {
        }

        protected virtual void Merge()
        { 
        }


        #endregion

        public override string ToString()
        {
            return key.ToString();
        }
    }

    /// <summary>
    /// This is raised with ObjectLockedException's code, so it carries the same code as a lock
    /// failure. The protected constructor supports the usual serialization pattern.
    /// </summary>
    [System.Serializable]
    class RetriesExhaustedException : StateServerException
    {
        public RetriesExhaustedException(string message, string key, Exception innerException)
            : base("retry", ObjectLockedException.Code, key, message, innerException) { }

        protected RetriesExhaustedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

    }
}
