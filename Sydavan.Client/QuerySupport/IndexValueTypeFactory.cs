namespace Sydavan.Client.QuerySupport
{
    /// <summary>
    /// Rebuilds an index value of a registered type from its byte form.
    /// </summary>
    internal delegate object IndexValueTypeFactory(byte[] bytes);
}
