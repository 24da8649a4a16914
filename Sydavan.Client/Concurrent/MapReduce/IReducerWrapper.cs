/*
 * Reduces each map-output key with its grouped values, or runs the reducer as a whole.
 */
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    interface IReducerWrapper<MK, MV>
    {
        void RunReducer();
        void Reduce(MK key, IEnumerable<MV> values);
    }
}
