using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Sydavan.Client.QuerySupport;

namespace Sydavan.Client.QuerySupport
{
  /// <summary>
  /// Builds one accessor per slot for type T. A type slot holds a type signature and a property
  /// slot holds a property value. The slot numbers are the positions in metadataConverters, and
  /// they index the collection returned for each object.
  /// </summary>
  sealed class IndexedPropertiesManager<T> : IndexedPropertiesManager
  {
    private List<Func<T, TypedIndexValue>> metadataConverters = new List<Func<T, TypedIndexValue>>();
    private List<TypedIndexValue> typeSignatures = new List<TypedIndexValue>();
    private int[] hashedPropertiesIndexes;
    private List<System.Reflection.MemberInfo> propertySpecDisplayInfo = new List<System.Reflection.MemberInfo>( 4 );

    /// <summary>
    /// Walks the hierarchy from the root base class down to T, so base slots always get lower
    /// numbers than derived slots.
    /// </summary>
    private IndexedPropertiesManager()
    {
      TypeSignature typeSig = new TypeSignature();

      HashIndexCandidatesList hashIndexCandidatesList = new HashIndexCandidatesList();

      var entityParameter = System.Linq.Expressions.Expression.Parameter( typeof( T ), "e" );
      var typeEntityParameter = System.Linq.Expressions.Expression.Parameter( typeof( TypedIndexValue ), "iv" );
      Type lastType = null;

      // create a list of base types including T and all base classes of T
      foreach( var type in GetBaseTypes() )
      {
        // 1st pass - find properties annotated as SydavanIndex in the type, not in any of the
        // base classes. These will be evaluated in alphabetical order, followed by hashing
        // according to bucket sizes.
        var orderedProperties = GetFilteredAndSortedIndexProperties( type ).Where( pi =>
        {
          // A virtual property already registered by a base type keeps the base's slot instead of
          // taking a new one.
          return !IsInSomeBaseType( type, pi );
        } ).ToList();

        // Create the delegate for the type, but only if the type has properties
        // annotated as SydavanIndex, the type itself is annotated as SydavanIndex, or a base type was handled
        bool handleType = orderedProperties.Count > 0;
        if( !handleType )
        {
          handleType = type.IsDefined( typeof( SydavanIndexAttribute ), false );
        }
        // Once any type in the chain has a slot, every more derived type also gets one, so the
        // signature chain has no gaps.
        if( handleType || lastType != null )
        {
          if( lastType != null )
          {
            // The previous type's signature is fixed here, before this type adds itself, so it
            // holds only the entries seen up to that type.
            UpdateTypeSignature( lastType, typeSig );
          }
          // The type slot is added before its properties, so properties always follow the slot of
          // their declaring type.
          metadataConverters.Add( CreateConverter( entityParameter, type ) );
          int index = metadataConverters.Count - 1;
          PropertyDictionary.Add( type, index );

          HashIndexPriority hashPriority = hashIndexCandidatesList.Add( type, index );
          typeSig.Add( type, hashPriority );
          propertySpecDisplayInfo.Add( type );
          lastType = type;
        }

        // Remove index properties of base classes that are hidden in this type.
        foreach( var propertyInfo in  GetIndexPropertiesInBaseClasses( type ).Except( orderedProperties ) )
        {
          // A property that hides a base index property by name drops the base entry. If it is
          // annotated itself, it is added again below with a new slot.
          PropertyDictionary.Remove( propertyInfo.Name );
        }
        // Create the delegate for each annotated property.
        foreach( var propertyInfo in orderedProperties )
        {
          metadataConverters.Add( CreateConverter( entityParameter, propertyInfo ) );
          int index = metadataConverters.Count - 1;
          PropertyDictionary.Add( propertyInfo, index );

          HashIndexPriority hashPriority = hashIndexCandidatesList.Add( propertyInfo, index );
          typeSig.Add( propertyInfo, hashPriority );
          propertySpecDisplayInfo.Add( propertyInfo );
        }
      }

      // The most derived handled type has no later type to close its signature, so it is closed
      // here.
      if( lastType != null )
      {
        UpdateTypeSignature( lastType, typeSig );
      }

      // At most MAX_HASHED_PROPERTY_INDEXES (8) slots are chosen for hashing.
      this.hashedPropertiesIndexes = hashIndexCandidatesList.GetHashedIndexes( MAX_HASHED_PROPERTY_INDEXES );

      PropertyDictionary.UpdateIsHashed( hashedPropertiesIndexes );
    }

    /// <summary>
    /// Get the IndexedProperties for an object based on the object's type.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    private PropertySpecCollection GetIndexedProperties( T entity )
    {
      // create return package
      var result = new PropertySpecCollection();

      // get values for all of the index properties on the type
      for( int i = 0; i < metadataConverters.Count; i++ )
      {
        // Assumes the collection indexer accepts slots 0 to Count-1 in this order.
        result[i] = metadataConverters[i]( entity );
      }

      // set attributes for hashed properties
      for( int i = 0; i < this.hashedPropertiesIndexes.Length; i++ )
      {
        result.SetAttributes( this.hashedPropertiesIndexes[i], IndexValueAttributes.Hashed );
      }

      return result;
    }

    /// <summary>
    /// Get the IndexedProperties for an object based on the object's type.
    /// 
    /// This method is used when we don't know the type at compile time. The generic
    /// method operates on objects with the exact type T.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    internal override PropertySpecCollection GetIndexedProperties( Object obj )
    {
      // The cast below throws InvalidCastException when obj is not a T.
      if( obj == null )
        throw new ArgumentNullException( "obj" );

      // Should throw an exception if "obj" is not castable to type "T"
      return GetIndexedProperties( (T)obj );
    }

    /// <summary>
    /// Builds a readable slot label, for example "3&lt;Prop:Name&gt;" or "0&lt;Type:Order&gt;". It
    /// relies on propertySpecDisplayInfo having one entry per slot, in the same order as
    /// metadataConverters.
    /// </summary>
    internal override string GetPropSpecDescription(int propSpecIndex)
    {
      var mi = propertySpecDisplayInfo[propSpecIndex];
      return string.Concat( propSpecIndex.ToString(),
                            "<", (mi.MemberType == System.Reflection.MemberTypes.Property ? "Prop:" : "Type:"),
                            mi.Name, ">" );
    }

    internal override string[] GetHashedProperties()
    {
      string[] result = new string[this.hashedPropertiesIndexes.Length];
      for( int i = 0; i < result.Length; i++ )
      {
        result[i] = GetPropSpecDescription( this.hashedPropertiesIndexes[i] );
      }
      return result;
    }

    /// <summary>
    /// The accessor reads typeSignatures at the current count, which is the position the next
    /// UpdateTypeSignature call will fill. The list is captured by reference, so the lookup works
    /// once that entry exists.
    /// </summary>
    private Func<T, TypedIndexValue> CreateConverter( System.Linq.Expressions.ParameterExpression entityParameter, Type type )
    {
      var typeSignaturesField = System.Linq.Expressions.Expression.Constant( this.typeSignatures );
      var expr = System.Linq.Expressions.Expression.Call( typeSignaturesField,
                                                          typeof( List<TypedIndexValue> ).GetProperty( "Item" ).GetGetMethod(),
                                                          System.Linq.Expressions.Expression.Constant( this.typeSignatures.Count ) );

      var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, TypedIndexValue>>( expr, entityParameter );
      return lambda.Compile();
    }

    /// <summary>
    /// Takes a copy of the signature built so far, so entries added later do not change this type's
    /// value.
    /// </summary>
    private void UpdateTypeSignature( Type type, TypeSignature typeSignature )
    {
      TypedIndexValue typeIndexValue = new TypedIndexValue( new TypeSignature( typeSignature ) );
      PropertyDictionary.Add( type, PropertyDictionary[type].PropertySlot, typeIndexValue );
      this.typeSignatures.Add( typeIndexValue );
    }

    private Func<T, TypedIndexValue> CreateConverter( System.Linq.Expressions.ParameterExpression entityParameter, System.Reflection.PropertyInfo pi )
    {
      System.Linq.Expressions.Expression src = entityParameter;

      // A property declared on an interface needs the entity cast to that interface before it can
      // be read.
      if (pi.DeclaringType.IsInterface)
        src = System.Linq.Expressions.Expression.Convert(src, pi.DeclaringType);

      src = System.Linq.Expressions.Expression.Property( src, pi );

      // Find the ctor in TypedIndexValue which takes the property type - if the property type is
      // derived from IConvertible we can use the IConvertible ctor because the types we actually
      // support include: byte, ushort, uint, ulong, sbyte, short, int, long, char, float, double,
      // decimal, bool, string and DateTime. Otherwise if the ctor isn't found (which is the common
      // case) arbitrarily select the first ctor that takes an interface as a parameter. Currently
      // IList and IDictionary are the only interfaces (other than IConvertible) that this code
      // path will see.
      System.Type type = typeof( TypedIndexValue );
      // An exact constructor match is tried first. Otherwise the first non-public constructor that
      // takes one of the property type's interfaces is used, and the order of GetInterfaces
      // decides which one.
      System.Reflection.ConstructorInfo ci = type.GetConstructor( new[] { pi.PropertyType } );
      if( ci == null )
      {
        foreach( var iface in pi.PropertyType.GetInterfaces() )
        {
          ci = type.GetConstructor( System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                                    null, new[] { iface }, null );

          if( ci != null )
            break;
        }

        if( ci == null )
        {
          throw
            new NotSupportedException( string.Format( "Property \"{0}\" cannot be a SydavanIndex property because it returns a value of type \"{1}\" which is not currently supported as an indexed value.",
                                                      pi.Name,
                                                      pi.PropertyType.FullName ) );
        }
      }

      // Get the arguments to the ctor. Should be just one but keeping it general. Just pick the
      // first one.
      System.Type ctorArgsType = ci.GetParameters().First().ParameterType;

      // Adds a conversion, such as boxing or an upcast to an interface, when the property type
      // differs from the constructor parameter.
      if( ctorArgsType != src.Type )
      {
        src = System.Linq.Expressions.Expression.Convert( src, ctorArgsType );
      }

      var value = System.Linq.Expressions.Expression.New( ci, src );
      var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, TypedIndexValue>>( value, entityParameter );
      return lambda.Compile();
    }

    /// <summary>
    /// Returns the properties declared directly on t that are readable, not indexers, and either
    /// annotated or implementing an annotated interface property. They are sorted by name, so slot
    /// order does not depend on reflection order.
    /// </summary>
    private IEnumerable<System.Reflection.PropertyInfo> GetFilteredAndSortedIndexProperties( Type t )
    {
      HashSet<System.Reflection.PropertyInfo> propertiesForInterfaces = new HashSet<System.Reflection.PropertyInfo>();
      foreach( var iface in t.GetInterfaces() )
      {
        foreach( var p in GetFilteredAndSortedIndexProperties( iface ) )
        {
          propertiesForInterfaces.Add( p );
        }
      }

      HashSet<System.Reflection.PropertyInfo> propsImplementingAnnotatedInterfaceProps =
                                          new HashSet<System.Reflection.PropertyInfo>();

      // t can be a class or an interface

      // Find properties in t which are implemented for properties in interfaces
      if( !t.IsInterface && ( propertiesForInterfaces.Count > 0 ) )
      {
        foreach( var pi in propertiesForInterfaces )
        {
          Type declaringTypeForGetMethod = pi.DeclaringType;
          var ifaceMapping = t.GetInterfaceMap( declaringTypeForGetMethod );
          // is this property implemented in t
          int ifaceMethodIndex = Array.FindIndex( ifaceMapping.InterfaceMethods, m => m == pi.GetGetMethod() );
          if( ifaceMethodIndex >= 0 )
          {
            var targetMethodInfo = ifaceMapping.TargetMethods[ifaceMethodIndex];
            // Only implementations declared on t itself count here. Those inherited from a base
            // class are handled when that base is processed.
            if( targetMethodInfo.DeclaringType == t )
            {
              // We found an interface which is implemented in t
              var implementedPropInfo = t.GetProperties( System.Reflection.BindingFlags.NonPublic |
                                                         System.Reflection.BindingFlags.Instance |
                                                         System.Reflection.BindingFlags.Public )
                                    .Where( prop => prop.GetGetMethod( true ) == targetMethodInfo ).FirstOrDefault();

              if( implementedPropInfo != null )
              {
                propsImplementingAnnotatedInterfaceProps.Add( implementedPropInfo );
              }
            }
          }
        }
      }

      // only properties annotated as SydavanIndex are candidates to be returned as an IndexProperty
      return t.GetProperties( System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.DeclaredOnly |
                                        System.Reflection.BindingFlags.Public |
                                        System.Reflection.BindingFlags.Instance )
        .Where( pi => ( ( pi.IsDefined( typeof( SydavanIndexAttribute ), true ) ) ||
                        propsImplementingAnnotatedInterfaceProps.Contains( pi ) ) &&
                     ( pi.CanRead ) &&
                     ( pi.GetIndexParameters().Length == 0 ) )
        .OrderBy( pi => pi.Name );
    }

    /// <summary>
    /// Finds properties declared on t whose names are already indexed by a base type and which hide
    /// that base property instead of overriding it.
    /// </summary>
    private IEnumerable<System.Reflection.PropertyInfo> GetIndexPropertiesInBaseClasses( Type t )
    {
      return t.GetProperties( System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.DeclaredOnly |
                                        System.Reflection.BindingFlags.Public |
                                        System.Reflection.BindingFlags.Instance )
                          .Where( pi => ( PropertyDictionary.Contains( pi.Name ) &&
                                        IsHidingMember( pi ) &&
                                        pi.CanRead  &&
                                        pi.GetIndexParameters().Length == 0 ) );
    }

    /// <summary>
    /// Returns true when the already indexed property with the same name comes from another
    /// declaring type and has a different base definition. That is the case for a new member, not
    /// an override.
    /// </summary>
    public bool IsHidingMember( System.Reflection.PropertyInfo propInfo )
    {
      Type baseClassType = propInfo.DeclaringType.BaseType;
      System.Reflection.PropertyInfo overriddenProperty = null;
      var indexedPropinfo = this.PropertyDictionary[propInfo.Name];
      if( propInfo != null )
      {
        overriddenProperty = indexedPropinfo.PropertyInfo;
      }
      if( overriddenProperty == null )
      {
        return false;
      }

      // if declaringType is the same - return false
      if ( overriddenProperty.DeclaringType == propInfo.DeclaringType )
      {
        return false;
      }

      // finally if the base type's property's definition differs from the derived type's property's definition, return true, else, false!
      System.Reflection.MethodInfo baseMethod = overriddenProperty.GetGetMethod().GetBaseDefinition();
      System.Reflection.MethodInfo derivedMethod = propInfo.GetGetMethod().GetBaseDefinition();

      // shouldn't be needed to match property names since they're obviously the same
      return baseMethod.DeclaringType != derivedMethod.DeclaringType;
    }

    /// <summary>
    /// A stack turns the walk from T up to its bases into the order from the root down to T.
    /// </summary>
    private IEnumerable<Type> GetBaseTypes()
    {
      // walk through the inheritance hierarchy - start from base classes and work down to
      // T.
      var inheritenceHierarchy = new Stack<Type>( 5 );
      for( Type type = typeof( T ); type != null; type = type.BaseType )
      {
        inheritenceHierarchy.Push( type );
      }

      while( inheritenceHierarchy.Count > 0 )
      {
        Type type = inheritenceHierarchy.Pop();
        yield return type;
      }
    }

    /// <summary>
    /// Only the name and the getter being virtual are checked here. The declaring type is not
    /// compared.
    /// </summary>
    private bool IsInSomeBaseType( Type t, System.Reflection.PropertyInfo pi )
    {
      if( this.PropertyDictionary.Contains( pi.Name ) )
      {
        System.Reflection.MethodInfo mi = pi.GetGetMethod( true );
        if( mi.IsVirtual )
        {
          return true;
        }
        return false;
      }
      return false;
    }
  }

  abstract class IndexedPropertiesManager
  {
    /// <summary>
    /// Upper bound on hashed slots, and also the starting capacity of the property dictionary.
    /// </summary>
    internal const int MAX_HASHED_PROPERTY_INDEXES = 8;

    internal abstract PropertySpecCollection GetIndexedProperties( Object obj );

    // This is a static list of IndexedPropertiesManager instances that's created once
    // for a running process.
    internal static IndexedPropertiesManager GetManager( Type type )
    {
      if( type == null )
        throw new ArgumentNullException( "type" );

      if( type.IsInterface )
      {
        throw new NotSupportedException( "Linq query cannot return an interface type" );
      }

      // quickly check the case of a singleton type we already know
      lock( _typeToPropertiesManager )
      {
        IndexedPropertiesManager mgr;
        if( _typeToPropertiesManager.TryGetValue( type, out mgr ) )
          return mgr;
      }

      // The manager is built outside the lock, so two threads may both build one. The second check
      // below keeps only the first result.
      IndexedPropertiesManager mgrNew = null;
      try
      {
        mgrNew = (IndexedPropertiesManager)Activator.CreateInstance( typeof( IndexedPropertiesManager<> ).MakeGenericType( new[] { type } ), true );
      }
      catch( TargetInvocationException tie )
      {
        // Tries to keep the inner exception's original stack trace, which rethrowing would
        // otherwise lose. If the field lookup fails, the finally block still rethrows.
        try // wrapped in try/finally because the field may not be settable
        {
          // fixup the stack trace so it's more useful to visualize the cause of the ctor
          // failure for further triage and potential debugging.
          FieldInfo fi = typeof( Exception ).GetField( "_remoteStackTraceString",
                                                       BindingFlags.Instance | BindingFlags.NonPublic );
          fi.SetValue( tie.InnerException, tie.InnerException.StackTrace + Environment.NewLine );
        }
        finally // make sure not to "eat" the InnerException
        {
          // throw the inner exception to avoid complexity with TargetInvocationExceptions
          // - TIE is only a wrapper from the reflection invocation
          throw tie.InnerException;
        }
      }

      // A type with no indexed types or properties gets the shared no-op manager.
      if( mgrNew.PropertyDictionary.Count == 0 )
      {
        mgrNew = NopIndexedPropertiesManager.Instance;
      }

      lock( _typeToPropertiesManager )
      {
        // must check again to avoid exceptions from Dictionary.Add
        IndexedPropertiesManager mgrCurrent;
        if( _typeToPropertiesManager.TryGetValue( type, out mgrCurrent ) )
        {
          // another thread got here right before us!
          return mgrCurrent;
        }
        _typeToPropertiesManager.Add( type, mgrNew );

        return mgrNew;
      }
    }
    private static Dictionary<Type, IndexedPropertiesManager>
                _typeToPropertiesManager = new Dictionary<Type, IndexedPropertiesManager>();

    protected IndexedPropertyDictionary PropertyDictionary { get; private set; }
    protected IndexedPropertiesManager()
    {
      PropertyDictionary = new IndexedPropertyDictionary();
    }

    internal IIndexedPropertyInfo this[string propertyName] => PropertyDictionary[propertyName];
    internal IIndexedPropertyInfo this[Type type] => PropertyDictionary[type];

    internal virtual string GetPropSpecDescription( int propSpecIndex )
    {
      return string.Concat( "prop_", propSpecIndex );
    }
    internal virtual string[] GetHashedProperties()
    {
      return new string[0];
    }

    internal Type GetTypeFor( TypeSignature typeSignature )
    {
      return PropertyDictionary.GetTypeFor( typeSignature );
    }
  }
}
