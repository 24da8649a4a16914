/*
 * Supplies the client's error-message strings, a typed handle to a cached object and the update
 * locking option, and it builds and prints the byte encoding that hash-index queries use.
 * StringResources loads its ResourceManager once, under a lock, and checks that a resource exists
 * for every message property before any caller can use it. Expression nodes write a hashtable
 * number, a property slot and a query-spec index into a HashQueryRepresentation. That
 * representation groups terms under a MatchOptions opcode and fills in each group's operand count
 * later. Checkpoints let the stream be rolled back. A nested Formatter reads the bytes back
 * through ByteCodeFormatterBase to produce readable text.
 */
namespace Sydavan.Client
{
    using System;
    using System.Collections;
    using System.Configuration.Provider;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Each public static property returns the resource whose key is exactly the property's own
    /// name, and the reflection check in ResourceManager depends on that match.
    /// </summary>
    internal class StringResources
    {
        /// <summary>
        /// Stays null until a manager has passed the check of every key, so a failed check leaves
        /// it null and the next access tries again.
        /// </summary>
        static private System.Resources.ResourceManager _resMgr;

        static private System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The outer test skips the lock once the manager is set, and the inner test stops
                // a second thread that waited on the lock from building and checking a second
                // manager.
                if (_resMgr == null)
                {
                    lock(typeof(StringResources))
                    {
                        if(_resMgr == null)
                        {
                            // Force a check of all resource definitions.
                            System.Resources.ResourceManager resMgr = new System.Resources.ResourceManager(typeof(StringResources));
                            // The local resMgr is queried here rather than
                            // StringResources.GetString, because that method reads this same
                            // property while _resMgr is still null and would recurse without end.
                            // A property added without a matching resource makes the first message
                            // lookup throw ApplicationException.
                            System.Reflection.PropertyInfo[] all = typeof(StringResources).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                            Array.ForEach(all, p => {if(resMgr.GetString(p.Name) == null) throw new ApplicationException("Internal application inconsistency: no resource definition for " + p.Name);});
                            // The barrier makes the finished manager visible before its reference
                            // is stored, so a thread on the unlocked path never sees a manager
                            // that is only partly set up.
                            Thread.MemoryBarrier();
                            _resMgr = resMgr;
                        }
                    }
                }
                return _resMgr;
            }
        }

        /// <summary>
        /// Every message property passes through here, and the first call of any of them triggers
        /// the check of all keys.
        /// </summary>
        static internal string GetString(string resourceName)
        {
            return ResourceManager.GetString(resourceName);
        }

        /// <summary>
        /// The property name and the key string must stay identical, since only the name is checked
        /// against the resources.
        /// </summary>
        static public string ERR_AcquireLockFailedNotFound { get { return GetString("ERR_AcquireLockFailedNotFound"); } }
        static public string ERR_AcquireLockFailedObjLocked { get { return GetString("ERR_AcquireLockFailedObjLocked"); } }
        static public string ERR_AcquireLockFailedSydavanUnavail { get { return GetString("ERR_AcquireLockFailedSydavanUnavail"); } }
        static public string ERR_AcquireLockFailedUnexpected { get { return GetString("ERR_AcquireLockFailedUnexpected"); } }
        static public string ERR_AppIdNamedCacheMismatch { get { return GetString("ERR_AppIdNamedCacheMismatch"); } }
        static public string ERR_BadDependencyKey { get { return GetString("ERR_BadDependencyKey"); } }
        static public string ERR_CantUseSessionKey { get { return GetString("ERR_CantUseSessionKey"); } }
        static public string ERR_ClearFailedUnexpected { get { return GetString("ERR_ClearFailedUnexpected"); } }
        static public string ERR_DelegateAlreadyEstablished { get { return GetString("ERR_DelegateAlreadyEstablished"); } }
        static public string ERR_DelegateNotSerialized { get { return GetString("ERR_DelegateNotSerialized"); } }
        static public string ERR_GetCacheFailedZeroLengthName { get { return GetString("ERR_GetCacheFailedZeroLengthName"); } }
        static public string ERR_InsertFailedObjAlreadyExists { get { return GetString("ERR_InsertFailedObjAlreadyExists"); } }
        static public string ERR_InsertFailedSydavanUnavail { get { return GetString("ERR_InsertFailedSydavanUnavail"); } }
        static public string ERR_InsertFailedUnexpected { get { return GetString("ERR_InsertFailedUnexpected"); } }
        static public string ERR_InternalPmiException { get { return GetString("ERR_InternalPmiException"); } }
        static public string ERR_InvalidAppId { get { return GetString("ERR_InvalidAppId"); } }
        static public string ERR_InvalidByteArrayKey { get { return GetString("ERR_InvalidByteArrayKey"); } }
        static public string ERR_InvalidHashtableKey { get { return GetString("ERR_InvalidHashtableKey"); } }
        static public string ERR_InvalidListOfKeys { get { return GetString("ERR_InvalidListOfKeys"); } }
        static public string ERR_LockRetryIntervalRange { get { return GetString("ERR_LockRetryIntervalRange"); } }
        static public string ERR_MaxDependenciesExceeded { get { return GetString("ERR_MaxDependenciesExceeded"); } }
        static public string ERR_MaxLockAttemptsRange { get { return GetString("ERR_MaxLockAttemptsRange"); } }
        static public string ERR_MergeCalledWithNothingToMerge { get { return GetString("ERR_MergeCalledWithNothingToMerge"); } }
        static public string ERR_MultiDimensionalArray { get { return GetString("ERR_MultiDimensionalArray"); } }
        static public string ERR_NamedCacheAlreadyExists { get { return GetString("ERR_NamedCacheAlreadyExists"); } }
        static public string ERR_BadTimeoutValue { get { return GetString("ERR_BadTimeoutValue"); } }
        static public string ERR_NoCurrentEnumPosition { get { return GetString("ERR_NoCurrentEnumPosition"); } }
        static public string ERR_NullDependency { get { return GetString("ERR_NullDependency"); } }
        static public string ERR_ObjExistsFailedUnavail { get { return GetString("ERR_ObjExistsFailedUnavail"); } }
        static public string ERR_ObjExistsFailedUnexpected { get { return GetString("ERR_ObjExistsFailedUnexpected"); } }
        static public string ERR_ObjLockedOnRetrieve { get { return GetString("ERR_ObjLockedOnRetrieve"); } }
        static public string ERR_ParamNotSerializable { get { return GetString("ERR_ParamNotSerializable"); } }
        static public string ERR_QueryFailedSydavanUnavail { get { return GetString("ERR_QueryFailedSydavanUnavail"); } }
        static public string ERR_QueryFailedUnexpected { get { return GetString("ERR_QueryFailedUnexpected"); } }
        static public string ERR_QueryFailedWrongFilter { get { return GetString("ERR_QueryFailedWrongFilter"); } }
        static public string ERR_ReleaseLockFailedSydavanUnavail { get { return GetString("ERR_ReleaseLockFailedSydavanUnavail"); } }
        static public string ERR_ReleaseLockFailedUnexpected { get { return GetString("ERR_ReleaseLockFailedUnexpected"); } }
        static public string ERR_RemoveFailedLockLost { get { return GetString("ERR_RemoveFailedLockLost"); } }
        static public string ERR_RemoveFailedSydavanUnavail { get { return GetString("ERR_RemoveFailedSydavanUnavail"); } }
        static public string ERR_RemoveFailedUnexpected { get { return GetString("ERR_RemoveFailedUnexpected"); } }
        static public string ERR_RetrieveFailedSydavanUnavail { get { return GetString("ERR_RetrieveFailedSydavanUnavail"); } }
        static public string ERR_RetrieveFailedUnexpected { get { return GetString("ERR_RetrieveFailedUnexpected"); } }
        static public string ERR_SerializerAndDeserializerBothNull { get { return GetString("ERR_SerializerAndDeserializerBothNull"); } }
        static public string ERR_TooManyConcurrentInvokes { get { return GetString("ERR_TooManyConcurrentInvokes"); } }
        static public string ERR_UnableToSerializeDelegate { get { return GetString("ERR_UnableToSerializeDelegate"); } }
        static public string ERR_UpdateFailedLockLost { get { return GetString("ERR_UpdateFailedLockLost"); } }
        static public string ERR_UpdateFailedNotFound { get { return GetString("ERR_UpdateFailedNotFound"); } }
        static public string ERR_UpdateFailedObjLocked { get { return GetString("ERR_UpdateFailedObjLocked"); } }
        static public string ERR_UpdateFailedSydavanUnavail { get { return GetString("ERR_UpdateFailedSydavanUnavail"); } }
        static public string ERR_UpdateFailedUnexpected { get { return GetString("ERR_UpdateFailedUnexpected"); } }
        static public string ERR_UserPmiException { get { return GetString("ERR_UserPmiException"); } }
        static public string ERR_UserPmiExceptions { get { return GetString("ERR_UserPmiExceptions"); } }
        static public string ERR_ZeroLengthStringKey { get { return GetString("ERR_ZeroLengthStringKey"); } }
        static public string ERR_BackingStoreAdapterNull { get { return GetString("ERR_BackingStoreAdapterNull"); } }
        static public string ERR_BackingStoreIntervalOutOfRange { get { return GetString("ERR_BackingStoreIntervalOutOfRange"); } }
        static public string ERR_BulkInsertAlreadyRunning { get { return GetString("ERR_BulkInsertAlreadyRunning"); } }
        static public string ERR_BulkInsertFailed { get { return GetString("ERR_BulkInsertFailed"); } }
        static public string ERR_OptimisticPessimisticConflict { get { return GetString("ERR_OptimisticPessimisticConflict"); } }
        static public string ERR_MissingVersionHolderInterface { get { return GetString("ERR_MissingVersionHolderInterface"); } }
        static public string ERR_CoherencyIntervalOutOfRange { get { return GetString("ERR_CoherencyIntervalOutOfRange"); } }
        static public string ERR_NoPmiResults { get { return GetString("ERR_NoPmiResults"); } }
        static public string ERR_InvalidMaxWorkerCacheKB { get { return GetString("ERR_InvalidMaxWorkerCacheKB"); } }
        static public string ERR_QueryByCachedObjectIDsNotSupported { get { return GetString("ERR_QueryByCachedObjectIDsNotSupported"); } }
    }

    /// <summary>
    /// Value does not keep a copy of the object: each read calls NamedCache.Get and casts the
    /// result to T. A stored object of another type makes the cast throw, and so does a null result
    /// when T is a value type.
    /// </summary>
    [Serializable]
    public sealed class CachedObjectId<T> : CachedObjectId
    {
        /// <summary>
        /// Only code in this assembly can create a handle, and it does so from an existing
        /// StateServerKey.
        /// </summary>
        internal CachedObjectId(StateServerKey key) : base(key) { }
        public T Value { get { return (T)NamedCache.Get(this); } }
    }

    /// <summary>
    /// As a struct, default(UpdateOptions) carries the zero value of UpdateLockingMode.
    /// </summary>
    public struct UpdateOptions
    {
        private UpdateLockingMode _lockingMode;

        public UpdateOptions(UpdateLockingMode lockingMode)
        {
            _lockingMode = lockingMode;
        }

        public UpdateLockingMode LockingMode 
        {
            get
            { return _lockingMode; }

            set
            {
                _lockingMode = value;
            }
        }
    }
}

namespace Sydavan.Client.QuerySupport
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Linq;

    /// <summary>
    /// Subclasses give byte access through the indexer. ptr is the read cursor that GetByte and
    /// GetShort move forward, indentLevel drives Indent, and Builder holds the text built so far.
    /// </summary>
    internal abstract class ByteCodeFormatterBase
    {
        protected int ptr;
        protected int indentLevel;

        protected ByteCodeFormatterBase(IndexedPropertiesManager propertiesManager, QuerySpecCollection querySpec)
        {
            PropertiesManager = propertiesManager;
            QuerySpec = querySpec;
            Builder = new StringBuilder();
        }

        protected IndexedPropertiesManager PropertiesManager { get; private set; }
        protected QuerySpecCollection QuerySpec { get; private set; }
        protected StringBuilder Builder { get; private set; }

        protected void Indent()
        {
            // Writes four spaces per level, so level 2 writes eight spaces.
            Builder.Append("".PadLeft(indentLevel * 4));
        }

        protected abstract int this[int index] { get; }

        protected int GetByte()
        {
            return this[ptr++];
        }

        /// <summary>
        /// Reads a little-endian 16-bit value, because C# evaluates the left operand first and that
        /// operand reads the low byte. Bytes 0x34 then 0x12 give 0x1234 (4660), and ptr moves
        /// forward by two.
        /// </summary>
        protected int GetShort()
        {
            return this[ptr++] + (this[ptr++] << 8);
        }
        /// <summary>
        /// With no properties manager, the slot prints as its plain number.
        /// </summary>
        protected string GetPropertyName(int slot)
        {
            if (PropertiesManager == null)
            {
                return slot.ToString();
            }
            else
            {
                return PropertiesManager.GetPropSpecDescription(slot);
            }
        }
        /// <summary>
        /// Without a query spec, only the slot number can be shown. With one, the value stored at
        /// that slot is printed in shortened form.
        /// </summary>
        protected string GetQuerySpecValue(int slot)
        {
            if (QuerySpec == null)
            {
                return "QuerySpec# " + slot.ToString();
            }
            else
            {
                return slot.ToString() + "<Value:" + GetString(QuerySpec[slot].Value) + ">";
            }
        }
        /// <summary>
        /// Turns a value into short one-line text. CR, LF and form feed become '~', and strings are
        /// quoted. A TypeSignature prints as its type name when the manager can resolve it, and
        /// otherwise as hex of its bytes. A byte array uses at most 16 bytes, which is 32 hex
        /// characters, so Trim then cuts it to 27 characters followed by "...".
        /// </summary>
        private string GetString(object o)
        {
            if (o == null)
            {
                return "null";
            }
            if (o is string)
            {
                return "\"" + Trim(Regex.Replace(o.ToString(), @"[\r\n\f]", "~")) + "\"";
            }
            if (o is TypeSignature)
            {
                if (PropertiesManager != null)
                {
                    Type t = PropertiesManager.GetTypeFor(((TypeSignature)o));
                    if (t != null)
                    {
                        return "TypeSig(" + Trim(t.Name) + ")";
                    }
                }
                return GetString(((TypeSignature)o).ToByteArray());
            }
            if (o is byte[])
            {
                byte[] b = (byte[])o;
                int iLen = Math.Min(b.Length, 16);
                StringBuilder s = new StringBuilder();
                for (int i = 0; i < iLen; i++)
                {
                    s.Append(b[i].ToString("x2"));
                }
                return Trim(s.ToString());
            }
            return Trim(o.ToString());
        }
        /// <summary>
        /// Text longer than 30 characters becomes its first 27 characters plus "...", which is 30
        /// characters in total. Shorter text is returned as it is.
        /// </summary>
        private string Trim(string s)
        {
            if (s.Length > 30) s = s.Substring(0, 27) + "...";
            return s;
        }
    }

    /// <summary>
    /// An equality comparison tied to one hashtable. Both promotion overrides write the same hash
    /// term and return this node unchanged.
    /// </summary>
    internal class HashableCompareExpression : CompareValuesExpression
    {
        int hashtableNumber;

        public HashableCompareExpression(int propertySlot, TypedIndexValue indexValue, int hashtableNumber)
            : base(ComparisonOperator.Equal, propertySlot, indexValue)
        {
            this.hashtableNumber = hashtableNumber;
        }

        internal override QueryExpression PromoteHashMatchAllCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            return EmitAsHashQuery(hashRepresentation, indexCollection);
        }

        internal override QueryExpression PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            return EmitAsHashQuery(hashRepresentation, indexCollection);
        }

        /// <summary>
        /// Writes one 6-byte term as three shorts: hashtable number, property slot, then the index
        /// that indexCollection.Add returns for the value. Formatter.DumpHashTerm reads the shorts
        /// back in this same order, and the operand count divides by 6 because of this size.
        /// </summary>
        QueryExpression EmitAsHashQuery(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            hashRepresentation.Emit(hashtableNumber);
            hashRepresentation.Emit(PropertySlot);
            hashRepresentation.Emit(indexCollection.Add(TypedIndexValue));
            return this;
        }
    }

    /// <summary>
    /// Keeps hashable candidates sorted by CandidateComparer, so GetHashedIndexes can take the best
    /// ones from the front.
    /// </summary>
    internal class HashIndexCandidatesList
    {
        public HashIndexPriority Add(System.Reflection.MemberInfo memberInfo, int slotIndex)
        {
            HashIndexCandidate candidate = new HashIndexCandidate(memberInfo, slotIndex);
            // Candidates that cannot be hashed are never stored, so they can never be returned by
            // GetHashedIndexes.
            if (candidate.HashPriority == HashIndexPriority.NotHashable)
            {
                return HashIndexPriority.NotHashable; // it's not even hashable
            }
            // A negative result is the complement of the insertion point. A non-negative result
            // means an equal candidate is already there, and the new one is inserted at that
            // position, so duplicates are kept.
            int pos = _hashCandidatesList.BinarySearch(candidate, candidateComparer);
            if (pos < 0)
            {
                pos = ~pos;
            }
            _hashCandidatesList.Insert(pos, candidate);
            return candidate.HashPriority; // >= Hashable
        }
        /// <summary>
        /// Returns slot indexes in sorted order. It returns fewer than countToTake when the list is
        /// shorter, and an empty array when countToTake is zero or negative.
        /// </summary>
        public int[] GetHashedIndexes(int countToTake)
        {
            return _hashCandidatesList.Select(c => c.SlotIndex).Take(countToTake).ToArray();
        }
        List<HashIndexCandidate> _hashCandidatesList = new List<HashIndexCandidate>();
        CandidateComparer candidateComparer = new CandidateComparer();

        /// <summary>
        /// Within one declaring type, a higher priority sorts first and the lower slot breaks ties,
        /// because y - x puts the larger priority first. For example, same type and same priority
        /// with slots 3 and 5 gives -2, so slot 3 sorts first. Candidates of different types are
        /// ordered by slot alone.
        /// </summary>
        class CandidateComparer : IComparer<HashIndexCandidate>
        {
            public int Compare(HashIndexCandidate x, HashIndexCandidate y)
            {
                if (x.Type == y.Type)
                {
                    // higher priority first, if same lower slot index first
                    int cmp = y.HashPriority - x.HashPriority;
                    return (cmp == 0) ? x.SlotIndex - y.SlotIndex : cmp;
                }
                // if types differ, sort by slot index;
                return x.SlotIndex - y.SlotIndex;
            }
        }
    }

    internal struct HashIndexCandidate : IEquatable<HashIndexCandidate>
    {
        HashIndexPriority _priority;
        int _slotIndex;
        Type _declaringType;

        /// <summary>
        /// For a property, Type is its declaring type. Any other member is cast to Type itself, so
        /// a member that is not a Type makes the cast throw.
        /// </summary>
        public HashIndexCandidate(MemberInfo memberInfo, int slotIndex)
        {
            this._slotIndex = slotIndex;
            this._priority = GetPriority(memberInfo);
            if (memberInfo.MemberType == MemberTypes.Property)
            {
                this._declaringType = memberInfo.DeclaringType;
            }
            else
            {
                this._declaringType = (Type)memberInfo;
            }
        }

        public HashIndexPriority HashPriority { get { return _priority; } }
        public int SlotIndex { get { return _slotIndex; } }
        public Type Type { get { return _declaringType; } }

        /// <summary>
        /// By default a property is NotHashable and a type is Hashable. A HashPriority set on the
        /// first SydavanIndexAttribute declared directly on the member replaces that default.
        /// </summary>
        static HashIndexPriority GetPriority(MemberInfo memberInfo)
        {
            HashIndexPriority defaultPriority = memberInfo.MemberType == MemberTypes.Property ? HashIndexPriority.NotHashable : HashIndexPriority.Hashable;
            object[] attributes = memberInfo.GetCustomAttributes(typeof(SydavanIndexAttribute), false);
            if (attributes.Length == 0)
            {
                return defaultPriority;
            }
            else
            {
                SydavanIndexAttribute attr = ((SydavanIndexAttribute)attributes[0]);
                // Only the first SydavanIndexAttribute is read, and inherited attributes are ignored
                // because inherit is false.
                return attr.HashPriority.HasValue ? attr.HashPriority.Value : defaultPriority;
            }
        }

        /// <summary>
        /// Equality looks only at the slot index, so priority and type play no part in it.
        /// </summary>
        public bool Equals(HashIndexCandidate other)
        {
            return other.SlotIndex == this._slotIndex;
        }
    }

    /// <summary>
    /// Byte layout: each clause is an opcode byte, an operand-count byte, then that many 6-byte
    /// terms made of three little-endian shorts. The count byte is written as 0 and filled in when
    /// the next clause starts or when GetBytes is called.
    /// </summary>
    internal class HashQueryRepresentation
    {
        List<byte> hashTermBytes = new List<byte>();
        /// <summary>
        /// -1 means no clause is open, so there is no count to fill in.
        /// </summary>
        int currentQueryClauseStart = -1;

        /// <summary>
        /// The previous clause is closed first, because the count is worked out from the bytes
        /// between that clause's start and the current end of the stream.
        /// </summary>
        public void Emit(MatchOptions matchOption)
        {
            UpdateQueryClauseOperandCount();
            currentQueryClauseStart = hashTermBytes.Count;
            hashTermBytes.Add((byte)matchOption);
            hashTermBytes.Add(0);
        }
        /// <summary>
        /// Writes the low byte, then the high byte. The ushort cast keeps the shift within 16 bits,
        /// so -1 becomes 0xFF 0xFF, and bits above bit 15 are dropped.
        /// </summary>
        public void Emit(int indexSlot)
        {
            hashTermBytes.Add((byte)(indexSlot & 0xff));
            hashTermBytes.Add((byte)((ushort)indexSlot >> 8));
        }
        internal byte[] GetBytes()
        {
            UpdateQueryClauseOperandCount();
            return hashTermBytes.ToArray();
        }
        /// <summary>
        /// Counts terms from the bytes after the 2-byte header. For example, a clause starting at 0
        /// with 14 bytes in the stream has 12 term bytes, so 2 operands, and byte 1 becomes 2. An
        /// empty clause has its header removed. More than 255 operands cannot fit in the count
        /// byte. Resetting to -1 keeps a second GetBytes call from changing the bytes again.
        /// </summary>
        private void UpdateQueryClauseOperandCount()
        {
            if (currentQueryClauseStart >= 0)
            {
                int queryClauseSize = hashTermBytes.Count - (currentQueryClauseStart + 2);
                int operandCount = queryClauseSize / 6;
                if (operandCount == 0)
                {
                    hashTermBytes.RemoveRange(currentQueryClauseStart, 2);
                }
                else if (operandCount > 255)
                {
                    throw new NotSupportedException("Query expression is too complex: no more than 255 AND'ed or OR'ed conditions in an expression");
                }
                else
                {
                    hashTermBytes[currentQueryClauseStart + 1] = (byte)operandCount;
                }
                currentQueryClauseStart = -1;
            }
        }

        /// <summary>
        /// Reads the stream back through the outer class's private indexer and builds the text only
        /// once per instance. The outer ToString methods create a new Formatter on every call.
        /// </summary>
        class Formatter : ByteCodeFormatterBase
        {
            HashQueryRepresentation hashRepresentation;

            public Formatter(HashQueryRepresentation hashRepresentation, IndexedPropertiesManager propManager, QuerySpecCollection querySpec)
                : base(propManager, querySpec)
            {
                this.hashRepresentation = hashRepresentation;
            }

            public override string ToString()
            {
                if (Builder.Length == 0)
                {
                    Dump();
                }
                return Builder.ToString();
            }

            protected override int this[int index]
            {
                get { return hashRepresentation[index]; }
            }

            void Dump()
            {
                Builder.Length = 0;
                this.indentLevel = 0;
                this.ptr = 0;
                // The loop is bounded by Count, which is 0 when only a 2-byte header is present,
                // so a lone empty header prints nothing.
                while (this.ptr < hashRepresentation.Count)
                {
                    DumpOpCode();
                }
            }
            /// <summary>
            /// Prints the opcode name and '(' followed by each term on its own line, with commas
            /// between the terms, then ')' on a line of its own. A clause with no operands prints
            /// as the name followed by "()". Term lines are indented both here and in DumpHashTerm,
            /// so at level 1 they start with eight spaces.
            /// </summary>
            void DumpOpCode()
            {
                Builder.Append(GetOpCode()).Append('(');
                this.indentLevel++;
                string prefix = "";
                int operandCount = GetOperandCount();
                for (int i = 0; i < operandCount; i++)
                {
                    Builder.AppendLine(prefix);
                    prefix = ",";
                    Indent();
                    DumpHashTerm();
                }
                this.indentLevel--;
                if (prefix != "")
                {
                    Builder.AppendLine();
                }
                Builder.AppendLine(")");
            }

            /// <summary>
            /// Reads the three shorts in the order EmitAsHashQuery writes them. The property and
            /// value are resolved to text when a manager and a query spec are present.
            /// </summary>
            private void DumpHashTerm()
            {
                int hashtableNumber = GetShort();
                int propIndex = GetShort();
                int queryIndex = GetShort();
                Indent();
                Builder.AppendFormat("(Hashtable# {0}, PropIndex={1}, QueryIndex={2})",
                    hashtableNumber,
                    GetPropertyName(propIndex),
                    GetQuerySpecValue(queryIndex));
            }
            MatchOptions GetOpCode()
            {
                return (MatchOptions)GetByte();
            }
            int GetOperandCount()
            {
                return GetByte();
            }
        }

        /// <summary>
        /// Records the current stream length, which Revert can cut back to later.
        /// </summary>
        internal HashRepresentationCheckpoint CreateCheckpoint()
        {
            return new HashRepresentationCheckpoint(hashTermBytes.Count);
        }

        /// <summary>
        /// Drops every byte written since the checkpoint. A checkpoint position beyond the current
        /// length makes RemoveRange throw.
        /// </summary>
        internal void Revert(HashRepresentationCheckpoint checkpoint)
        {
            hashTermBytes.RemoveRange(checkpoint.Position, hashTermBytes.Count - checkpoint.Position);
        }

        public int Count 
        { 
            get
            {
                // there might be a couple of empty opcode bytes:
                // one opcode and one operand count. If that is the
                // entire content of the lower-level query, we pretend
                // that the lowel-level query is empty
                return hashTermBytes.Count <= 2 ? 0 : hashTermBytes.Count;
            }
        }
        /// <summary>
        /// Private, but the nested Formatter reads bytes through it.
        /// </summary>
        int this[int index]
        {
            get { return hashTermBytes[index]; }
        }
        /// <summary>
        /// Without a manager or a query spec, the output shows plain slot numbers and "QuerySpec#
        /// n" labels.
        /// </summary>
        public override string ToString()
        {
            return new Formatter(this, null, null).ToString();
        }
        public string ToString(IndexedPropertiesManager propManager, QuerySpecCollection querySpec)
        {
            return new Formatter(this, propManager, querySpec).ToString();
        }
    }

    internal class HashRepresentationCheckpoint
    {
        public int Position { get; private set; }

        public HashRepresentationCheckpoint(int position)
        {
            Position = position;
        }
    }

    /// <summary>
    /// Writes the HasTags opcode, the property slot, then two query-spec indexes. The mask is added
    /// to the collection before the tag bits, so its index comes first.
    /// </summary>
    internal class HasTagsExpression : QueryExpression
    {
        public int PropertySlot { get; private set; }
        public TypedIndexValue MaskBitsValue { get; private set; }
        public TypedIndexValue TagBitsValue { get; private set; }

        public HasTagsExpression(int propertySlot, TypedIndexValue maskBitsValue, TypedIndexValue tagBitsValue)
        {
            PropertySlot = propertySlot;
            MaskBitsValue = maskBitsValue;
            TagBitsValue = tagBitsValue;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.HasTags);
            queryRepresentation.Emit(PropertySlot);
            queryRepresentation.Emit(indexCollection.Add(MaskBitsValue));
            queryRepresentation.Emit(indexCollection.Add(TagBitsValue));
        }
    }

    /// <summary>
    /// Writes the HasAllTags opcode, the property slot, and a single query-spec index for the tag
    /// value, into the expression stream rather than the hash stream.
    /// </summary>
    internal class HasAllTagsExpression : QueryExpression
    {
        public int PropertySlot { get; private set; }
        public TypedIndexValue TypedIndexValue { get; private set; }

        public HasAllTagsExpression(int propertySlot, TypedIndexValue indexValue)
        {
            PropertySlot = propertySlot;
            this.TypedIndexValue = indexValue;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.HasAllTags);
            queryRepresentation.Emit(PropertySlot);
            queryRepresentation.Emit(indexCollection.Add(TypedIndexValue));
        }
    }

    /// <summary>
    /// Same layout as HasAllTagsExpression, but it writes the HasAnyTag opcode.
    /// </summary>
    internal class HasAnyTagsExpression : QueryExpression
    {
        public int PropertySlot { get; private set; }
        public TypedIndexValue TypedIndexValue { get; private set; }

        public HasAnyTagsExpression(int propertySlot, TypedIndexValue indexValue)
        {
            PropertySlot = propertySlot;
            this.TypedIndexValue = indexValue;
        }

        internal override void GenerateExpression(ExpressionQueryRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.HasAnyTag);
            queryRepresentation.Emit(PropertySlot);
            queryRepresentation.Emit(indexCollection.Add(TypedIndexValue));
        }
    }
}
