namespace Sydavan.Client.Concurrent
{
    /// <summary>Define Stream usage options.</summary>
    public enum AutoCorrectStreamPosition
    {
        /// <summary>Always the stream position will be automatically adjusted to account 
        /// for 32-bit length prefixes when reading or seeking.</summary>
        Always = 0,

        /// <summary>The caller is responsible for adjustments to stream position to 
        /// account for length prefixes.</summary>
        Never = 1,
    };
}
