namespace Sydavan.Client
{
    /// <summary>
    /// A value that can be stored as an index value in its byte form.
    /// </summary>
    internal interface IConvertibleToIndexValue
    {
        byte[] ToByteArray();
    }
}
