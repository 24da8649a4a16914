using System.IO;

namespace Sydavan.Client
{
    /// <summary>
    /// Defines the signature of a delegate which serializes an object into the 
    /// specified stream.
    /// </summary>
    /// <seealso cref="Sydavan.Client.Deserializer"/>

    public delegate void Serializer(Stream stream, object obj);

    /// <summary>
    /// Defines the signature of a delegate which deserializes an object from a 
    /// memory stream.
    /// </summary>
    /// <seealso cref="Sydavan.Client.Serializer"/>
    public delegate object Deserializer(Stream stream);
}
