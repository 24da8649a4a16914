namespace Sydavan.Client
{
    /// <summary>Defines the signature of a delegate called to create an object
    /// on demand, if it doesn't exist.</summary>
    /// <param name="id">Id of the object to be created.</param>
    /// <param name="argument">A contextual argument specific to the create calls
    /// that have been defined.</param>
    /// <remarks>Should the create handler return a null, the object reference specified
    /// will be considered null and no cache insertion will be made.</remarks>
    public delegate object CreateHandler(CachedObjectId id, object argument);
}
