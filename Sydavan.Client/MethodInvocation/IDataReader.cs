/*
 * Disposable reader returning a typed result for a key reference and version.
 */
using System;

namespace Sydavan.Client.MethodInvocation
{
    interface IDataReader : IDisposable
    {
        DataReaderResult<T> Read<T>(KeyRefAndVersion keyRefAndVersion);
    }
}
