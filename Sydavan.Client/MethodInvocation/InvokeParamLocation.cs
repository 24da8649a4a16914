namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// Where an invocation's parameter travels: as serialized bytes stored under the holder's
    /// key (RawBytes, ParamObject), or as the object itself (Object).
    /// </summary>
    internal enum InvokeParamLocation
    {
        RawBytes,
        Object,
        ParamObject = RawBytes
    }
}
