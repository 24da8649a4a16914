namespace Sydavan.Client
{
    public interface ITaggable
    {
        /// <summary>
        /// Gets and sets a bitmap representing the enumerated tag values
        /// associated with this cache entry.
        /// </summary>
        [SydavanIndex]
        SparseBitmap TagHolder { get; set; }
        /// <summary>
        /// Read-only, unlike the tag bitmap above.
        /// </summary>
        NamedCache NamedCache { get; }
    }
}
