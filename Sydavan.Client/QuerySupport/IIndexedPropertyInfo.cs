/*
 * Describes an indexed property: its slot, whether it is hashed and into which hashtable, its
 * typed index signature, and its reflection data.
 */
using System;
using System.Reflection;

namespace Sydavan.Client.QuerySupport
{
    interface IIndexedPropertyInfo
    {
        int PropertySlot { get; }
        bool IsHashed { get; }
        int HashtableNumber { get; }
        TypedIndexValue TypeSignature { get; }
        Type DeclaringType { get; }
        Type ReturnType { get; }
        PropertyInfo PropertyInfo { get; }
    }
}
