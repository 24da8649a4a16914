/*
 * Evaluates one keyed target by calling the work queue's delegate with the target, the queue's
 * parameter object and an EvalArgs built from the key. Any return value is discarded, and the data
 * accessor then updates or deletes as the delegate's chosen disposition says.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues {
    #region EvalWithArgsWorkItem Class

    /// <summary>
    /// A concrete eval work item that accepts a key argument
    /// </summary>
    internal class EvalWithArgsWorkItem : EvalWorkItem 
    {        
        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        public EvalWithArgsWorkItem(EvalWorkQueue queue, StateServerKey key) 
          : base(queue, key)
        {
        }
        #endregion

        #region WorkItem Methods
        /// <summary>
        /// Invokes the evaluation code
        /// </summary>
        protected override void Evaluate() 
        {
          try 
          {
            EvalArgs ea = new EvalArgs(ref this.key);

            this.WorkQueue.EvalMethod.DynamicInvoke(new object[] { this.target, this.WorkQueue.ParamObject, ea });

            // ObjectDisposition is read only after the call, so the delegate chooses it through
            // ea, and NoAction makes no accessor call.
            switch (ea.ObjectDisposition)
            {
              case EvalObjectDisposition.Update:
                this.dataAccessor.Update(this.target);
                break;
              case EvalObjectDisposition.Delete:
                this.dataAccessor.Delete();
                break;
              case EvalObjectDisposition.NoAction:
                break;
            }
          }
          finally
          {
            // Runs even if the delegate throws, so the accessor is always released, and the null
            // check tolerates an item with no accessor.
            if (this.dataAccessor != null)
              this.dataAccessor.Dispose();

            this.dataAccessor = null;
          }
        }
        #endregion
    }
    #endregion    
}
