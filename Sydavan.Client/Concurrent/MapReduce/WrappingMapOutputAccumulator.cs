namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Generic wrapping map output accumulator abstract class.
    /// </summary>
    /// <typeparam name="IK">The type of input key</typeparam>
    /// <typeparam name="IV">The type of input value</typeparam>
    /// <typeparam name="MK">The type of key mapped to</typeparam>
    /// <typeparam name="MV">The type of value mapped to</typeparam>
    internal abstract class WrappingMapOutputAccumulator<IK, IV, MK, MV> : MapOutputAccumulator<IK, IV, MK, MV>
    {
        /// <summary>
        /// The reducer to use in the combiner step.
        /// </summary>
        protected IReducerWrapper<MK, MV> combinerWrapper;

        /// <summary>
        /// Creates a new wrapping map output accumulator.
        /// </summary>
        internal WrappingMapOutputAccumulator(RunMapContext<IK, IV, MK, MV> mapContext)
            : base(mapContext)
        {
            // Runs inside the base constructor, so GetCombiner receives this before any derived
            // constructor body has run. Derived field initializers have already run at this point.
            combinerWrapper = mapContext.MapperWrapper.GetCombiner(this, mapContext);
        }

        public abstract void MergeInKeyValuesFromAnotherCombiner(WrappingMapOutputAccumulator<IK, IV, MK, MV> anotherCombiner);
    }
}
