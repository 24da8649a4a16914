/*
 * User base class whose Reduce gets each intermediate key with its values and writes output
 * through the context; Setup and Cleanup default to no-ops.
 */
using System;
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    [Serializable]
    public abstract class Reducer<MK, MV, OK, OV>
    {
        public abstract void Reduce(MK key, IEnumerable<MV> values, IContext<OK, OV> context);

        public virtual void Setup(IContext<OK, OV> context)
        {
        }

        public virtual void Cleanup(IContext<OK, OV> context)
        {
        }
    }
}
