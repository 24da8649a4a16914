using System;
using System.Collections.Generic;
using System.Reflection;
using Sydavan.Client.QuerySupport;

namespace Sydavan.Client.QuerySupport
{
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
