using System;
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Subclasses must be serializable.
    /// </summary>
    [Serializable]
    public abstract class Combiner<MK, MV>
	{
		/// <summary>
		/// Combines multiple input values that were emitted within a Map method for a given Key and emits single value.
        /// This method is designed to return null value when the result is not available on the first reduction and needs
        /// to be repeated. Such Combiners must save interim result outside reduction stack.
		/// </summary>
		/// <param name="key">Key of the values that were emitted</param>
        /// <param name="values">Values to reduce</param>
        public abstract MV Combine(MK key, IEnumerable<MV> values);
	}
}
