/*
 * Tracks indexed members in one dictionary with object keys: each property is keyed by its name
 * and each indexed type by its Type, and each entry records the slot of its value converter.
 * Adding a property whose name is already present replaces the old entry, so a later (derived)
 * declaration shadows the earlier one. A type entry can have a type signature attached once, and
 * GetTypeFor searches these signatures to map one back to its Type. UpdateIsHashed marks the
 * entries whose slots were chosen for hashing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Sydavan.Client.QuerySupport
{
  internal class IndexedPropertyDictionary
  {
    private class IndexedPropertyInfo : IIndexedPropertyInfo
    {
      public int PropertySlot { get; private set; }
      public bool IsHashed { get; set; }
      public int HashtableNumber { get; set; }

      public IndexedPropertyInfo( PropertyInfo propInfo, int index )
      {
        _propInfo = propInfo;
        PropertySlot = index;
      }
      public IndexedPropertyInfo( Type type, int index )
      {
        _type = type;
        PropertySlot = index;
      }

      public Type ReturnType => _propInfo == null ? null : _propInfo.PropertyType;
      public Type DeclaringType => _propInfo == null ? null : _propInfo.DeclaringType;
      public Type PropertyType => _type;
      public PropertyInfo PropertyInfo => _propInfo;

      PropertyInfo _propInfo;
      Type _type;

      // This type signature will be null for types that don't implement INSCopyObj
      public TypedIndexValue TypeSignature
      {
        get { return _typeSignature; }
        set
        {
          // The signature can be set only once; any second assignment throws, even with an equal
          // value.
          if( _typeSignature == null )
            _typeSignature = value;
          else
            throw new InvalidOperationException( "Attempted to replace TypeSignature for existing Type" );
        }
      }
      TypedIndexValue _typeSignature;
    }

    public int Count => _dictionary.Count;

    public void Add( PropertyInfo property, int index )
    {
      IndexedPropertyInfo ipi;
      string propertyName = property.Name;
      var exists = _dictionary.TryGetValue( property.Name, out ipi );
      // An existing entry is replaced, not updated, so its IsHashed, HashtableNumber and signature
      // are dropped.
      if( exists ) // already exists, typically inherits from another entity
      {
        var newProp = new IndexedPropertyInfo( property, index );
        _dictionary[propertyName] = newProp;
      }
      else // doesn't exist yet, need a new key
      {
        _dictionary.Add( property.Name, new IndexedPropertyInfo( property, index ) );
      }
    }

    public void Add( Type type, int index )
    {
      IndexedPropertyInfo typeProp = new IndexedPropertyInfo( type, index );

      // Unlike the property overload, Dictionary.Add throws if this type is already registered.
      _dictionary.Add( type, typeProp );
    }

    public void Add( Type type, int index, TypedIndexValue signature )
    {
      IndexedPropertyInfo typeProp;
      // An existing type entry keeps its slot, and index is ignored; only a missing type gets a
      // new entry.
      if( !_dictionary.TryGetValue( type, out typeProp ) )
      {
        Add( type, index );
        typeProp = _dictionary[type];
      }

      typeProp.TypeSignature = signature;
    }

    public void Remove( string propertyName )
    {
      _dictionary.Remove( propertyName );
    }

    public void CreateAlias( Type alias, Type existingType )
    {
      // The alias key shares the same entry object, so later changes made through either key show
      // through both.
      _dictionary[alias] = _dictionary[existingType];
    }

    public bool Contains( string propertyName )
    {
      return _dictionary.ContainsKey( propertyName );
    }

    internal IIndexedPropertyInfo this[ string propertyName ]
    {
      get
      {
        IndexedPropertyInfo ipi;
        if( _dictionary.TryGetValue( propertyName, out ipi ) )
          return ipi;
        return null;
      }
    }
    internal IIndexedPropertyInfo this[ Type type ]
    {
      get
      {
        IndexedPropertyInfo ipi;
        if( _dictionary.TryGetValue( type, out ipi ) )
          return ipi;
        return null;
      }
    }

    internal Type GetTypeFor( TypeSignature typeSignature )
    {
      // This is a linear scan, and entries without a signature compare against null; when nothing
      // matches, the default pair's null key yields null.
      return _dictionary.FirstOrDefault(
        kvp => typeSignature.Equals( (TypeSignature)( kvp.Value.TypeSignature == null ? null : kvp.Value.TypeSignature.Value ) ) ).Key as Type;
    }

    /// <summary>
    /// The constant only sets the initial capacity; the dictionary still grows beyond it.
    /// </summary>
    Dictionary<object,IndexedPropertyInfo> _dictionary = new Dictionary<object, IndexedPropertyInfo>( IndexedPropertiesManager.MAX_HASHED_PROPERTY_INDEXES );

    internal void UpdateIsHashed( int[] hashedPropertiesIndexes )
    {
      var slotToHashtableNumber = new Dictionary<int, int>();
      // The sort works on a copy, so the caller's array keeps its order; hashtable numbers follow
      // slot order, e.g. slots {7, 2, 5} give 2→0, 5→1, 7→2.
      var sortedHashedPropertiesIndexes = (int[])hashedPropertiesIndexes.Clone();
      Array.Sort( sortedHashedPropertiesIndexes );
      for( int i = 0; i < sortedHashedPropertiesIndexes.Length; i++ )
      {
        slotToHashtableNumber.Add( sortedHashedPropertiesIndexes[i], i );
      }

      foreach( var ipi in this._dictionary.Values.Where( i => slotToHashtableNumber.ContainsKey( i.PropertySlot ) ) )
      {

        ipi.IsHashed = true;
        ipi.HashtableNumber = slotToHashtableNumber[ipi.PropertySlot];
      }
    }
  }
}
