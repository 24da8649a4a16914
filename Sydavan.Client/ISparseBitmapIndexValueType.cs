namespace Sydavan.Client
{
    /// <summary>
    /// Marks a tag bitmap among index values.
    /// </summary>
    internal interface ISparseBitmapIndexValueType : IConvertibleToIndexValue
    {
    }
}
