/*
 * Data reader whose underlying handle can be freed and later re-acquired.
 */
using System;

namespace Sydavan.Client.MethodInvocation
{
    interface IStoreReader : IDataReader, IDisposable
    {
         void FreeHandle();

         void ReAcquireHandle();
    }
}
