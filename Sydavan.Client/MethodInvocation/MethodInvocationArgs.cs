using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// One batch of target keys of a method invocation, with the indexes of its delegates in the
    /// method list, its parameter, and where its result goes.
    /// </summary>
    internal class MethodInvocationArgs : InvocationArgs
    {
        private SydavanObjKeyRef[] _keyRefs = new SydavanObjKeyRef[0];
        private int[] _versions;

        public int EvalMethodIndex { get; internal set; }
        public int MergeMethodIndex { get; internal set; }
        public int LocalInitMethodIndex { get; internal set; }
        public int MethodListVersion { get; internal set; }
        /// <summary>
        /// The number of target keys of the whole invocation.
        /// </summary>
        public int KeyCount { get; internal set; }
        /// <summary>
        /// The number of target keys in this batch.
        /// </summary>
        public int KeyCountInBatch
        {
            get { return _keyRefs.Length; }
        }
        public InvokeParamHolder ParamHolder { get; internal set; }
        public StateServerKey ResultObjectKey { get; internal set; }
        public StateServerKey FirstTargetKey { get; internal set; }
        public SydavanObjKeyRef FirstTargetKeyRef
        {
            get { return _keyRefs.Length == 0 ? new SydavanObjKeyRef(FirstTargetKey) : _keyRefs[0]; }
        }
        /// <summary>
        /// True when each key of the batch comes with the version it was selected at.
        /// </summary>
        public bool VersionNumberSupplied
        {
            get { return _versions != null; }
        }
        public bool IsPmiFilterOp { get; internal set; }
        /// <summary>
        /// Set when the grid cancels the invocation.
        /// </summary>
        public StateServerException CancelReason { get; internal set; }

        /// <summary>
        /// A copy of these arguments that carries one batch of keys and, when known, their
        /// versions.
        /// </summary>
        internal MethodInvocationArgs ForBatch(IList<StateServerKey> keys, IList<int> versions)
        {
            MethodInvocationArgs batch = (MethodInvocationArgs)MemberwiseClone();
            batch._keyRefs = keys.Select(k => new SydavanObjKeyRef(k)).ToArray();
            batch._versions = versions == null ? null : versions.ToArray();
            return batch;
        }

        public IEnumerable<SydavanObjKeyRef> GetKeyRefs()
        {
            return _keyRefs;
        }

        public IEnumerable<KeyRefAndVersion> GetKeyRefAndVersions()
        {
            return _keyRefs.Select((k, i) => new KeyRefAndVersion(k, _versions == null ? 0 : _versions[i]));
        }
    }
}
