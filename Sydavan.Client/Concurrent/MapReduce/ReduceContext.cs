/*
 * Passes reducer output straight to a bulk loader for the output map, and exposes the job's
 * parameter object read from the configuration on each access. The loader is required; a null one
 * is rejected with ArgumentNullException.
 */
using System;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Context given to reducers; Emit writes to the shared bulk loader of the output map.
    /// </summary>
    internal class ReduceContext<IK, IV, MK, MV, OK, OV> : IContext<OK, OV>
    {
        private BulkLoader<OK, OV> _loader;
        private MapReduceConfiguration<IK, IV, MK, MV, OK, OV> _config;

        public ReduceContext(BulkLoader<OK, OV> loader, MapReduceConfiguration<IK, IV, MK, MV, OK, OV> config)
        {
            if (loader == null)
            {
                throw new ArgumentNullException("loader", "The input BulkLoader parameter cannot be null.");
            }

            _loader = loader;
            _config = config;
        }

        public void Emit(OK key, OV value)
        {
            // No buffering happens here; the loader may be shared by several reduce tasks and is
            // closed by its owner.
            _loader.Put(key, value);
        }

        public object ParameterObject
        {
            get
            {
                return _config.ParameterObject;
            }
        }
    }
}
