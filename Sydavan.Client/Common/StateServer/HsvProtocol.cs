using System;
using Sydavan.Client.Concurrent;

namespace Sydavan.Client.Common.StateServer
{
    /// <summary>
    /// The named map's wire protocol as the server transport names it.
    /// </summary>
    internal static class HsvProtocol
    {
        /// <summary>
        /// The same headers as Concurrent.Structures, with the flags of a single-entry put.
        /// </summary>
        internal class Structures : Concurrent.Structures
        {
            /// <summary>
            /// List header flags of a single-entry put. The entry's version slot alone picks the
            /// action (0 put, 1 insert, 2 update, else compare-and-set), so the server ignores
            /// NCSKVLIST_AVOID_VERSION_COMPARISON; NCSKVLIST_AVOID_UPDATE with no value removes the
            /// key.
            /// </summary>
            [Flags]
            internal enum _hsv_kvlist_flags : byte
            {
                NCSKVLIST_FIXED_VALUE_SIZE = NamedMapConstants.KVL_FLAG_FIXED_VALLEN,
                NCSKVLIST_AVOID_UPDATE = NamedMapConstants.KVL_FLAG_REMOVE_KVPS,
                NCSKVLIST_AVOID_VERSION_COMPARISON = 0x40,
            }
        }
    }
}
