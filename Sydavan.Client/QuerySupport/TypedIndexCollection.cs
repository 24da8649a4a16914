using System.Collections.Generic;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Index values by slot, each with its attributes.
    /// </summary>
    internal class TypedIndexCollection
    {
        private readonly List<TypedIndexValue> _values = new List<TypedIndexValue>();
        private readonly List<IndexValueAttributes> _attributes = new List<IndexValueAttributes>();

        public TypedIndexCollection()
        {
        }

        /// <summary>
        /// Setting a slot past the end grows the collection to it.
        /// </summary>
        public TypedIndexValue this[int slot]
        {
            get { return _values[slot]; }
            set
            {
                while (_values.Count <= slot)
                {
                    _values.Add(null);
                    _attributes.Add(IndexValueAttributes.None);
                }
                _values[slot] = value;
            }
        }

        public int Count
        {
            get { return _values.Count; }
        }

        /// <summary>
        /// Appends a value and returns its slot.
        /// </summary>
        public int Add(TypedIndexValue value)
        {
            this[_values.Count] = value;
            return _values.Count - 1;
        }

        public void SetAttributes(int slot, IndexValueAttributes attributes)
        {
            _attributes[slot] = attributes;
        }

        public IndexValueAttributes GetAttributes(int slot)
        {
            return _attributes[slot];
        }
    }
}
