namespace Sydavan.Client
{
  /// <summary>
  /// Represents the options for the Get methods.
  /// </summary>
  public struct GetMetadataOptions
  {
    /// <summary>
    /// default(GetMetadataOptions) leaves both modes at the enum's zero value.
    /// </summary>
    private ReadLockingMode _lockingMode;
    private GeoServerReadMode _geosReadMode;

    /// <summary>
    /// Constructs a new GetMetadataOptions object.
    /// </summary>
    /// <param name="lockingMode"><see cref="ReadLockingMode"/></param>
    /// <param name="geoServerReadMode"><see cref="GeoServerReadMode"/></param>
    public GetMetadataOptions( ReadLockingMode lockingMode, GeoServerReadMode geoServerReadMode )
    {
      _lockingMode = lockingMode;
      _geosReadMode = geoServerReadMode;
    }

    /// <summary>
    /// Gets or sets the <see cref="ReadLockingMode"/> for the cached
    /// object
    /// </summary>
    public ReadLockingMode LockingMode { get { return _lockingMode; } set { _lockingMode = value; } }

    /// <summary>
    /// Gets or sets the GeoS object's <see cref="GeoServerReadMode"/>.
    /// </summary>
    /// <value>The <see cref="GeoServerReadMode"/> that describes the
    /// manner in which to read a GeoS object.</value>
    public GeoServerReadMode GeoServerReadMode { get { return _geosReadMode; } set { _geosReadMode = value; } }
  }
}
