namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Marks a type signature among index values.
    /// </summary>
    internal interface ITypeSignatureIndexValueType : IConvertibleToIndexValue
    {
    }
}
