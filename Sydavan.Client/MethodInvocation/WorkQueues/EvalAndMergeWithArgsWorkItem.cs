/*
 * Evaluates one keyed target by calling the work queue's delegate with the target, the queue's
 * parameter object and an EvalArgs built from the key. It keeps the delegate's return value, then
 * acts on the disposition the delegate chose.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues {
    #region EvalAndMergeWithArgsWorkItem Class

    /// <summary>
    /// A concrete eval work item that accepts a key argument
    /// </summary>
    internal class EvalAndMergeWithArgsWorkItem : EvalAndMergeWorkItem   
    {
        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        public EvalAndMergeWithArgsWorkItem(EvalAndMergeWorkQueue queue, StateServerKey key) 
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

            // DynamicInvoke passes the array elements to the delegate as its arguments in order,
            // and the return value is kept in result.
            this.result = this.WorkQueue.EvalMethod.DynamicInvoke(new object[] { this.target, this.WorkQueue.ParamObject, ea });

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
            // Runs even if the delegate or an accessor call throws, so the accessor is disposed
            // and then cleared on every path.
            if (this.dataAccessor != null)
              this.dataAccessor.Dispose();

            this.dataAccessor = null;
          }
        }
        #endregion
    }
    #endregion    
}
