using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// One index value: a property value, a query literal, a type signature or a tag bitmap.
    /// Plain values (numbers, strings, dates, enums, bools) are kept as they are; values that
    /// convert to bytes are turned into their byte form at once and compare by it.
    /// </summary>
    internal class TypedIndexValue : IEquatable<TypedIndexValue>
    {
        private static readonly Dictionary<Type, IndexValueTypeFactory> _factories = new Dictionary<Type, IndexValueTypeFactory>();

        private readonly object _value;
        private readonly byte[] _bytes;

        public TypedIndexValue(IConvertible value)
        {
            _value = value;
        }

        internal TypedIndexValue(IConvertibleToIndexValue value)
        {
            _value = value;
            // The byte form is taken now: a type signature shares its builder with copies made
            // from it, so a later conversion could see entries added after this value was made.
            _bytes = value == null ? null : value.ToByteArray();
        }

        /// <summary>
        /// The original object: the property value, literal, TypeSignature or SparseBitmap.
        /// </summary>
        public object Value
        {
            get { return _value; }
        }

        /// <summary>
        /// The byte form of a value that has one, else null.
        /// </summary>
        internal byte[] Bytes
        {
            get { return _bytes; }
        }

        /// <summary>
        /// A literal of an expression's static type. Null, plain values and byte-convertible
        /// values are accepted.
        /// </summary>
        public static TypedIndexValue Create(Type staticType, object value)
        {
            if (value == null)
            {
                return new TypedIndexValue((IConvertible)null);
            }
            if (value is IConvertibleToIndexValue)
            {
                return new TypedIndexValue((IConvertibleToIndexValue)value);
            }
            if (value is IConvertible)
            {
                return new TypedIndexValue((IConvertible)value);
            }
            throw new NotSupportedException(string.Format("A value of type \"{0}\" cannot be used in a query.", value.GetType().FullName));
        }

        /// <summary>
        /// This literal as a value of an indexed property's type, so that equal values compare
        /// and hash alike: numbers are widened or narrowed, integers become enums, and a nullable
        /// type stands for its underlying type.
        /// </summary>
        public TypedIndexValue ConvertTo(Type propertyType)
        {
            if (_value == null || _bytes != null || propertyType == null)
            {
                return this;
            }
            Type target = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (target == _value.GetType() || !(_value is IConvertible))
            {
                return this;
            }
            try
            {
                if (target.IsEnum)
                {
                    return new TypedIndexValue((IConvertible)Enum.ToObject(target, _value));
                }
                if (typeof(IConvertible).IsAssignableFrom(target))
                {
                    return new TypedIndexValue((IConvertible)Convert.ChangeType(_value, target, CultureInfo.InvariantCulture));
                }
            }
            catch (OverflowException)
            {
                // A literal outside the property's range keeps its own type and compares by value.
            }
            catch (InvalidCastException)
            {
            }
            catch (FormatException)
            {
            }
            return this;
        }

        /// <summary>
        /// Registers how a byte-convertible value type is rebuilt from its bytes.
        /// </summary>
        public static void RegisterIndexValueTypeFactory(Type type, IndexValueTypeFactory factory)
        {
            lock (_factories)
            {
                _factories[type] = factory;
            }
        }

        /// <summary>
        /// A byte-convertible value rebuilt from its byte form by the factory registered for its
        /// type; a plain value as it is.
        /// </summary>
        internal object Rebuild()
        {
            if (_bytes == null)
            {
                return _value;
            }
            IndexValueTypeFactory factory;
            lock (_factories)
            {
                _factories.TryGetValue(_value.GetType(), out factory);
            }
            return factory == null ? _value : factory(_bytes);
        }

        public bool Equals(TypedIndexValue other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (_bytes != null || other._bytes != null)
            {
                return _bytes != null && other._bytes != null && _bytes.SequenceEqual(other._bytes);
            }
            return Equals(_value, other._value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TypedIndexValue);
        }

        public override int GetHashCode()
        {
            if (_bytes != null)
            {
                return _bytes.Aggregate(17, (hash, b) => hash * 31 + b);
            }
            return _value == null ? 0 : _value.GetHashCode();
        }

        public override string ToString()
        {
            return _value == null ? "null" : _value.ToString();
        }
    }
}
