/*
 * Carries the state server key for an evaluation and the disposition a caller chooses for that
 * object. The disposition is NoAction unless a caller sets it.
 */
using Sydavan.Client.MethodInvocation;
using System.Runtime.Serialization.Formatters.Binary;

namespace Sydavan.Client
{
    public sealed class EvalArgs : IEvalState
    {
        internal EvalArgs(StateServerKey key)
        {
            // The key is set once here, and the private setter keeps outside code from replacing
            // it.
            this.Key = key;
            this.ObjectDisposition = EvalObjectDisposition.NoAction;
        }        

        public EvalObjectDisposition ObjectDisposition
        {
            get;set;
        }

        public StateServerKey Key
        {
            get;
            private set;
        }
    }
}
