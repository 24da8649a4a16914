namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>Context used by Mapper and Reducer.</summary>
    public interface IContext<K, V>
    {
        /// <summary>Output key and value.</summary>
        void Emit(K key, V value);

        /// <summary>Parameter object passed to RunMapReduce.</summary>
        object ParameterObject { get; }
    }
}
