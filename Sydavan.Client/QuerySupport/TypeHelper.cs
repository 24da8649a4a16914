using System;
using System.Collections.Generic;

namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Type questions asked while building and translating queries.
    /// </summary>
    internal static class TypeHelper
    {
        /// <summary>
        /// Returns X when the type is or implements IEnumerable&lt;X&gt;, and the type itself
        /// otherwise. Strings are treated as scalars, not as sequences of char. When a type
        /// implements several IEnumerable&lt;X&gt;, the first one found is used.
        /// </summary>
        internal static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);
            if (ienum == null)
            {
                return seqType;
            }
            return ienum.GetGenericArguments()[0];
        }

        /// <summary>
        /// True for Nullable&lt;X&gt; of any value type X.
        /// </summary>
        internal static bool IsNullableType(Type type)
        {
            return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Looks for IEnumerable&lt;X&gt; among, in this order: the array element type, the type's
        /// own generic arguments, its interfaces and its base classes. Returns null when there is
        /// none.
        /// </summary>
        private static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType == typeof(string))
            {
                return null;
            }
            if (seqType.IsArray)
            {
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            }
            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }
            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null)
                    {
                        return ienum;
                    }
                }
            }
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }
    }
}
